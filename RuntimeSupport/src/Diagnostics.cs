/*
 * Builds crash and launch diagnostics for a game folder, saves them locally, and can upload them
 * after the user agrees. Before a launch, HostDiagnostics.Prepare records the size and first-bytes
 * fingerprint of each console log and adds -condebug to the arguments. After a failed run,
 * CrashDiagnostics.OnFailure calls Collect, which merges file hashes, recent Windows Application
 * crash events, Defender detections, the console-log lines written since Prepare, and session data
 * into one JSON report. UpdateSafety reuses the Defender query to stop a download of one
 * protection file that Defender has already flagged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Xml;

public static class CrashDiagnostics
{
    /// <summary>
    /// Send refuses any value whose scheme is not https or whose host differs from the one written
    /// here, so reassigning this field only works within that host.
    /// </summary>
    public static string Endpoint = "https://www.launcher-support.example/api/cso-diagnostics";
    /// <summary>
    /// Set by OnFailure before collection starts, so it still holds the last attempt even when
    /// collection or saving fails.
    /// </summary>
    public static string LastFolder = "";
    public static int LastExitCode = -1;

    /// <summary>
    /// Reduces a value to its final path segment and keeps it only if it is 1 to 100 letters,
    /// digits, underscores, dots, spaces or hyphens. For example, "C:\Games\hw.dll" becomes
    /// "hw.dll", and a null or empty value becomes "unknown".
    /// </summary>
    private static string SafeName(string value)
    {
        string name = Path.GetFileName(value ?? "");
        return Regex.IsMatch(name, @"\A[A-Za-z0-9_. -]{1,100}\z") ? name : "unknown";
    }

    /// <summary>
    /// Returns the SHA-256 of the whole file as 64 lowercase hex characters. Open or read errors
    /// propagate to the caller.
    /// </summary>
    private static string Hash(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Returns a status and up to 5 Defender detections from the last hour that touch one of the
    /// known game files. Any failure, such as a missing log or denied access, is reported as the
    /// exception type name in status, together with the detections gathered so far.
    /// </summary>
    public static Dictionary<string, object> SecurityEvidence()
    {
        List<object> detections = new List<object>();
        string status = "ok";
        try
        {
            // timediff is in milliseconds, so 3600000 limits the query to the last hour.
            // ReverseDirection makes the newest records come first.
            EventLogQuery query = new EventLogQuery(
                "Microsoft-Windows-Windows Defender/Operational",
                PathType.LogName,
                "*[System[(EventID=1116 or EventID=1117) and TimeCreated[timediff(@SystemTime) <= 3600000]]]"
            ) { ReverseDirection = true };
            using (EventLogReader reader = new EventLogReader(query))
            {
                // At most 80 records are examined even if fewer than 5 of them match, which bounds
                // the time spent on a busy log.
                for (int scanned = 0; scanned < 80; scanned++)
                using (EventRecord record = reader.ReadEvent())
                {
                    // ReadEvent returns null once the query has no more records.
                    if (record == null) break;
                    XmlDocument document = new XmlDocument();
                    document.LoadXml(record.ToXml());
                    XmlNamespaceManager namespaces = new XmlNamespaceManager(document.NameTable);
                    namespaces.AddNamespace("e", "http://schemas.microsoft.com/win/2004/08/events/event");
                    Dictionary<string, string> data = new Dictionary<string, string>();
                    // EventData fields are collected by their Name attribute. A later field with
                    // the same name overwrites an earlier one.
                    foreach (XmlNode node in document.SelectNodes("//e:EventData/e:Data", namespaces))
                    {
                        XmlAttribute nameAttribute = node.Attributes["Name"];
                        if (nameAttribute != null) data[nameAttribute.Value] = node.InnerText;
                    }
                    string path;
                    // Records without a Path field cannot be tied to a game file and are skipped.
                    if (!data.TryGetValue("Path", out path)) continue;
                    string file = null;
                    string[] names = new string[] {
                        "cstrike-online.exe", "hw.dll", "mp.dll", "client.dll", "Core.dll",
                        "hshield/ehsvc.dll", "hshield/HSUpdate.exe", "hshield/HSUpdate.env",
                        "hshield/Update/ahnupctl.dll", "hshield/Update/autoup.exe", "NGClient.aes"
                    };
                    foreach (string candidate in names)
                    {
                        // Slashes are normalised before a case-insensitive substring match, so
                        // only the matched relative name from this list is reported, never the
                        // full local path.
                        if (path.Replace('\\', '/').IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                        { file = candidate; break; }
                    }
                    if (file == null) continue;
                    string threat;
                    // The threat name is read under either key spelling. A missing name or one
                    // containing characters outside the allowed set is replaced with
                    // "unavailable".
                    if (!data.TryGetValue("Threat Name", out threat)) data.TryGetValue("ThreatName", out threat);
                    if (threat == null || !Regex.IsMatch(threat, @"\A[A-Za-z0-9_:.!/-]{1,100}\z")) threat = "unavailable";
                    detections.Add(new Dictionary<string, object> {
                        { "source", "MicrosoftDefender" },
                        { "eventId", record.Id },
                        { "file", file },
                        { "threat", threat },
                        { "time", record.TimeCreated.HasValue ? record.TimeCreated.Value.ToUniversalTime().ToString("o") : "unknown" }
                    });
                    if (detections.Count == 5) break;
                }
            }
        }
        catch (Exception exception)
        {
            status = exception.GetType().Name;
        }
        return new Dictionary<string, object> { { "status", status }, { "detections", detections } };
    }

    /// <summary>
    /// Builds the full report as a JSON string. It lists each expected file with its size and hash,
    /// adds up to 5 Application crash events from the last 15 minutes whose faulting application is
    /// the game executable, and attaches the Defender evidence, the console-log findings and any
    /// session record.
    /// </summary>
    public static string Collect(string folder, int exitCode, bool runtimePresent)
    {
        // The 32-character hex id also names the saved file in OnFailure.
        string reportId = Guid.NewGuid().ToString("N");
        List<object> inventory = new List<object>();
        string[] names = new string[] {
            "cstrike-online.exe", "hw.dll", "mp.dll", "client.dll", "Core.dll",
            "hshield/ehsvc.dll", "hshield/HSUpdate.exe", "hshield/HSUpdate.env",
            "hshield/Update/ahnupctl.dll", "hshield/Update/autoup.exe", "NGClient.aes"
        };
        foreach (string name in names)
        {
            string path = Path.Combine(folder, name);
            Dictionary<string, object> item = new Dictionary<string, object> { { "name", name }, { "present", File.Exists(path) } };
            if (File.Exists(path))
            {
                // A file that exists but cannot be read keeps present=true and gets readable=false
                // instead of a size and hash.
                try { item["size"] = new FileInfo(path).Length; item["sha256"] = Hash(path); }
                catch { item["readable"] = false; }
            }
            inventory.Add(item);
        }
        List<object> events = new List<object>();
        string eventStatus = "ok";
        try
        {
            EventLogQuery query = new EventLogQuery(
                "Application", PathType.LogName,
                "*[System[(EventID=1000 or EventID=1002) and TimeCreated[timediff(@SystemTime) <= 900000]]]"
            ) { ReverseDirection = true };
            using (EventLogReader reader = new EventLogReader(query))
            {
                for (int scanned = 0; scanned < 80; scanned++)
                using (EventRecord record = reader.ReadEvent())
                {
                    if (record == null) break;
                    XmlDocument document = new XmlDocument();
                    document.LoadXml(record.ToXml());
                    XmlNamespaceManager namespaces = new XmlNamespaceManager(document.NameTable);
                    namespaces.AddNamespace("e", "http://schemas.microsoft.com/win/2004/08/events/event");
                    Dictionary<string, string> data = new Dictionary<string, string>();
                    foreach (XmlNode node in document.SelectNodes("//e:EventData/e:Data", namespaces))
                    {
                        XmlAttribute name = node.Attributes["Name"];
                        if (name != null) data[name.Value] = node.InnerText;
                    }
                    string appName;
                    data.TryGetValue("AppName", out appName);
                    // SafeName strips directories before the comparison, so a full path in AppName
                    // still matches, while an AppName with disallowed characters becomes "unknown"
                    // and the event is skipped.
                    if (!string.Equals(SafeName(appName), "cstrike-online.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    Dictionary<string, object> item = new Dictionary<string, object> {
                        { "eventId", record.Id },
                        { "time", record.TimeCreated.HasValue ? record.TimeCreated.Value.ToUniversalTime().ToString("o") : "unknown" }
                    };
                    string value;
                    if (data.TryGetValue("ModuleName", out value)) item["module"] = SafeName(value);
                    foreach (string key in new string[] { "ExceptionCode", "FaultingOffset" })
                        if (data.TryGetValue(key, out value) && Regex.IsMatch(value, @"\A(?:0x)?[0-9a-fA-F]{1,16}\z")) item[key] = value;
                    events.Add(item);
                    if (events.Count == 5) break;
                }
            }
        }
        catch (Exception exception) { eventStatus = exception.GetType().Name; }
        Dictionary<string, object> report = new Dictionary<string, object> {
            { "schema", 1 }, { "reportId", reportId },
            { "launcherVersion", RuntimeSupport.CompatEnabled(Path.Combine(folder, "cstrike-online.exe")) ? "1.3.8.7" : "1.3.8" },
            { "createdAt", DateTime.UtcNow.ToString("o") },
            { "exitCode", "0x" + ((uint)exitCode).ToString("X8") },
            { "os64", Environment.Is64BitOperatingSystem },
            { "runtimePresent", runtimePresent },
            { "files", inventory }, { "events", events },
            { "eventReadStatus", eventStatus },
            { "security", SecurityEvidence() }
        };
        report["host"] = HostDiagnostics.Collect(folder);
        Dictionary<string, object> session = SessionTracker.Read(folder);
        if (session != null)
        {
            report["session"] = session;
            object state;
            object code;
            // When session data exists, it replaces the process exit code. The session's own
            // exitCode is used only if its state is exactly "exited" and it stores one; otherwise
            // the value becomes "0xFFFFFFFF".
            report["exitCode"] = session.TryGetValue("state", out state) && Convert.ToString(state) == "exited"
                && session.TryGetValue("exitCode", out code)
                ? code
                : "0xFFFFFFFF";
        }
        return new JavaScriptSerializer().Serialize(report);
    }

    /// <summary>
    /// Uploads the report and returns the receipt from the server. Every failure, including the
    /// host check, the size limit, network errors and a malformed reply, ends in an exception.
    /// </summary>
    public static string Send(string json)
    {
        Uri endpoint = new Uri(Endpoint);
        if (endpoint.Scheme != "https" || endpoint.Host != "www.launcher-support.example") throw new InvalidOperationException("診斷接收端尚未開放");
        byte[] body = Encoding.UTF8.GetBytes(json);
        // The limit applies to UTF-8 bytes, not characters, so 32768 bytes may hold fewer
        // characters when the text contains multi-byte characters.
        if (body.Length > 32768) throw new InvalidOperationException("診斷資料過大");
        // The OR adds TLS 1.2 to the process-wide protocol set and keeps any protocols that are
        // already enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
        request.Method = "POST"; request.ContentType = "application/json";
        // Redirects are not followed, so a 3xx reply is not sent on to another host and instead
        // fails the receipt check below.
        request.Timeout = 10000; request.ReadWriteTimeout = 10000; request.AllowAutoRedirect = false;
        request.ContentLength = body.Length;
        using (Stream requestStream = request.GetRequestStream()) requestStream.Write(body, 0, body.Length);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
            Dictionary<string, object> result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            // The receipt must be "CSO-" followed by exactly 16 lowercase hex digits, or the reply
            // is rejected.
            if (!result.ContainsKey("receipt") || !Regex.IsMatch(Convert.ToString(result["receipt"]), @"\ACSO-[a-f0-9]{16}\z"))
                throw new InvalidOperationException("診斷回覆無效");
            return Convert.ToString(result["receipt"]);
        }
    }

    /// <summary>
    /// Collects and saves the report first, then asks the user on the UI thread whether to upload
    /// it. The upload runs on a worker thread so the window does not freeze during the network call
    /// of up to 10 seconds.
    /// </summary>
    public static void OnFailure(string folder, int code, bool runtimePresent)
    {
        string report;
        Dictionary<string, object> data;
        try
        {
            LastFolder = folder; LastExitCode = code;
            report = Collect(folder, code, runtimePresent);
            // The JSON is parsed back only to get reportId for the file name.
            data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(report);
            Directory.CreateDirectory(RuntimeSupport.LogDirectory);
            File.WriteAllText(Path.Combine(RuntimeSupport.LogDirectory, "diagnostic-" + Convert.ToString(data["reportId"]) + ".json"), report, Encoding.UTF8);
        }
        catch { return; }
        // Without a running WPF application there is no dispatcher for the prompt, so the report
        // stays on disk only.
        if (Application.Current == null) return;
        Application.Current.Dispatcher.BeginInvoke(new Action(async delegate
        {
            MessageBoxResult choice = MessageBox.Show("已自動檢查遊戲退出碼、必要檔案、執行元件、Windows 故障模組及可讀取的檔案隔離紀錄。\n\n送出技術診斷供管理員查詢？不包含帳密、電腦名稱、完整路徑或啟動參數。", "CydaNo 啟動診斷", MessageBoxButton.YesNo, MessageBoxImage.Information);
            // Declining leaves the saved file in place and sends nothing.
            if (choice != MessageBoxResult.Yes) return;
            try
            {
                // Send is run on a thread pool thread, and the await returns to the dispatcher
                // thread, so the message boxes are shown from the UI thread.
                string receipt = await System.Threading.Tasks.Task.Run(delegate { return Send(report); });
                MessageBox.Show("診斷已送出，回報編號：" + receipt, "CydaNo 啟動診斷");
            }
            catch { MessageBox.Show("目前無法送出，診斷已保存在本機。可稍後從啟動診斷資料夾回報。", "CydaNo 啟動診斷"); }
        }));
    }
}

public static class HostDiagnostics
{
    /// <summary>
    /// Console log locations relative to the game folder. Prepare and Collect walk this same list,
    /// so the saved offsets and prefixes line up by name.
    /// </summary>
    static string[] Names = new string[] { "qconsole.log", "cstrike/qconsole.log", "cstrike_main/qconsole.log" };
    /// <summary>
    /// Fingerprints a log by hashing its first min(size, 256) bytes as base64 SHA-256. The share
    /// flags allow reading while the game still has the file open for writing or deleting.
    /// </summary>
    static string Prefix(string path, long size)
    {
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (SHA256 sha = SHA256.Create())
        {
            byte[] buffer = new byte[(int)Math.Min(size, 256)];
            int read = stream.Read(buffer, 0, buffer.Length);
            return Convert.ToBase64String(sha.ComputeHash(buffer, 0, read));
        }
    }
    /// <summary>
    /// Builds the path of the per-folder state file by hashing the upper-cased full path. Different
    /// casings or relative forms of the same folder therefore map to the same state file.
    /// </summary>
    static string State(string folder)
    {
        using (SHA256 sha = SHA256.Create())
            return Path.Combine(SessionTracker.Root, "host-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(folder).ToUpperInvariant()))).Replace("-", "") + ".json");
    }
    /// <summary>
    /// Must run before the game starts, because Collect only reads log text written after the
    /// offsets recorded here.
    /// </summary>
    public static ProcessStartInfo Prepare(ProcessStartInfo info)
    {
        // Without a working directory, the folder of the executable is used instead.
        string folder = Path.GetFullPath(string.IsNullOrEmpty(info.WorkingDirectory)
            ? Path.GetDirectoryName(Path.GetFullPath(info.FileName))
            : info.WorkingDirectory);
        Dictionary<string, object> prefixes = new Dictionary<string, object>();
        Dictionary<string, object> offsets = new Dictionary<string, object>();
        foreach (string name in Names)
        {
            string path = Path.Combine(folder, name);
            // A missing log gets offset 0 and an empty prefix, so Collect later reads it from the
            // start.
            long size = File.Exists(path) ? new FileInfo(path).Length : 0;
            offsets[name] = size;
            prefixes[name] = size > 0 ? Prefix(path, size) : "";
        }
        SessionTracker.Save(State(folder), new Dictionary<string, object> { { "startedAt", DateTime.UtcNow.ToString("o") }, { "offsets", offsets }, { "prefixes", prefixes } });
        // The option is appended only when it is not already present as its own token. For
        // example, "-game cstrike" becomes "-game cstrike -condebug", while "-condebug -x" is left
        // unchanged.
        if (!Regex.IsMatch(info.Arguments ?? "", @"(?:^|\s)-condebug(?:\s|$)", RegexOptions.IgnoreCase))
            info.Arguments = (info.Arguments ?? "") + " -condebug";
        return info;
    }

    /// <summary>
    /// Turns a log line into a short, anonymised ASCII text of at most 400 characters. The text
    /// starts at Host_Error or Sys_Error when one of them appears.
    /// </summary>
    public static string ErrorDetail(string line)
    {
        int index = line.IndexOf("Host_Error", StringComparison.OrdinalIgnoreCase);
        if (index < 0) index = line.IndexOf("Sys_Error", StringComparison.OrdinalIgnoreCase);
        string value = index >= 0 ? line.Substring(index) : line;
        // Control characters are turned into spaces first. Because of this, the drive-path rule
        // below replaces everything from the drive letter to the end of the string, e.g.
        // "Host_Error: C:\x\y.mdl missing" becomes "Host_Error: <path>".
        value = Regex.Replace(value, @"[\x00-\x1f\x7f]", " ");
        value = Regex.Replace(value, @"(?:https?|ftp)://[^\s]+", "<url>", RegexOptions.IgnoreCase);
        value = Regex.Replace(value, @"[A-Za-z]:[/\\][^\r\n]*", "<path>");
        value = Regex.Replace(value, @"\\\\[^\s]+", "<path>");
        value = Regex.Replace(value, @"\b(?:\d{1,3}\.){3}\d{1,3}(?::\d{1,5})?\b", "<address>");
        value = Regex.Replace(value, @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", "<email>");
        // Catches home-directory paths that have no drive letter, including ones that start after
        // a quote or a space.
        value = Regex.Replace(value, @"['"" ]?((?:Users|home)[/\\][^\s]+)", " <path>", RegexOptions.IgnoreCase);
        // Any remaining non-ASCII character becomes "?" so the result is plain printable ASCII.
        value = Regex.Replace(value, @"[^\x20-\x7e]", "?");
        value = Regex.Replace(value, @"\s+", " ").Trim();
        return value.Length > 400 ? value.Substring(0, 400) : value;
    }

    /// <summary>
    /// Returns null for lines that look like credentials or chat, or that match no category.
    /// Otherwise it returns the first matching code in list order, so a line containing both
    /// Host_Error and "no free edicts" is reported as host_error.
    /// </summary>
    public static object Classify(string line)
    {
        if (Regex.IsMatch(line, @"/login|password|token|credential|say\b|say_team\b", RegexOptions.IgnoreCase)) return null;
        string[][] codes = new string[][] {
            new string[] { "host_error", "Host_Error" }, new string[] { "sys_error", "Sys_Error" },
            new string[] { "precache_error", @"precache.*(?:error|limit|bad|not found)|not precached" },
            new string[] { "model_error", @"(?:model|Mod_Load|SV_ModelIndex).*(?:not found|not present|failed|error|bad)" },
            new string[] { "entity_limit", @"ED_Alloc|no free edicts" },
            new string[] { "weapon_error", @"(?:chainsaw|weapon_193).*(?:error|failed|invalid|unknown|missing)|(?:error|failed|invalid|unknown|missing).*chainsaw" }
        };
        string code = null;
        foreach (string[] candidate in codes)
        {
            if (Regex.IsMatch(line, candidate[1], RegexOptions.IgnoreCase)) { code = candidate[0]; break; }
        }
        if (code == null) return null;
        string resource = "none";
        // A named resource is reported only for these specific names. For every other line the
        // resource stays "none".
        Match match = Regex.Match(line, @"\b(?:[vpw]_chainsaw\.mdl|weapon_chainsaw|ammo_chainsaw|chainsaw\.sc)\b", RegexOptions.IgnoreCase);
        if (match.Success) resource = match.Value.ToLowerInvariant();
        return new Dictionary<string, object> { { "code", code }, { "resource", resource }, { "detail", ErrorDetail(line) } };
    }

    /// <summary>
    /// Reads each console log from the offset that Prepare saved and keeps the last 24 classified
    /// lines across all logs. The status is notStarted (no state file), logMissing, tailOnly, ok,
    /// or unavailable on any error.
    /// </summary>
    public static Dictionary<string, object> Collect(string folder)
    {
        Dictionary<string, object> report = new Dictionary<string, object> {
            { "status", "notStarted" }, { "collectedAt", DateTime.UtcNow.ToString("o") }, { "events", new List<object>() }
        };
        try
        {
            string state = State(folder);
            if (!File.Exists(state)) return report;
            Dictionary<string, object> saved = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(state));
            report["startedAt"] = saved["startedAt"];
            Dictionary<string, object> prefixes = (Dictionary<string, object>)saved["prefixes"];
            Dictionary<string, object> offsets = (Dictionary<string, object>)saved["offsets"];
            List<object> events = (List<object>)report["events"];
            bool found = false;
            bool tail = false;
            foreach (string name in Names)
            {
                string path = Path.Combine(folder, name);
                if (!File.Exists(path)) continue;
                found = true;
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long offset = Convert.ToInt64(offsets[name]);
                    // If the log is now shorter than the saved offset, or its first bytes changed,
                    // it was replaced or truncated, so reading starts again from 0.
                    if (stream.Length < offset || (offset > 0 && Prefix(path, offset) != Convert.ToString(prefixes[name])))
                        offset = 0;
                    // At most 256 KiB is read per log. For example, with offset 0 and a
                    // 1,000,000-byte file, reading starts at byte 737,856 and the status becomes
                    // tailOnly.
                    bool tailed = stream.Length - offset > 262144;
                    if (tailed) { offset = stream.Length - 262144; tail = true; }
                    stream.Position = offset;
                    using (StreamReader reader = new StreamReader(stream, Encoding.Default, true, 4096))
                    {
                        // After jumping into the middle of this file, the first ReadLine usually
                        // returns a line fragment, so it is discarded; files read from their start
                        // keep their first line.
                        if (tailed) reader.ReadLine();
                        string value;
                        while ((value = reader.ReadLine()) != null)
                        {
                            object item = Classify(value);
                            // Removing index 0 drops the oldest entry, so the newest 24 events
                            // survive across all logs in list order.
                            if (item != null) { events.Add(item); if (events.Count > 24) events.RemoveAt(0); }
                        }
                    }
                }
            }
            report["status"] = found ? (tail ? "tailOnly" : "ok") : "logMissing";
        }
        catch { report["status"] = "unavailable"; }
        return report;
    }
}
public static class UpdateSafety
{
    /// <summary>
    /// True only for absolute URLs whose decoded path ends with the protection DLL. Unescaping
    /// first means percent-encoded separators such as %2F or %5C still match.
    /// </summary>
    public static bool IsProtectionFile(string url)
    {
        Uri source;
        if (!Uri.TryCreate(url, UriKind.Absolute, out source)) return false;
        string path = Uri.UnescapeDataString(source.AbsolutePath).Replace('\\', '/');
        return path.EndsWith("/hshield/ehsvc.dll", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Accepts the SecurityEvidence shape and also the same shape after a JSON round trip. Entries
    /// with missing keys, non-numeric ids or other files are skipped rather than rejected.
    /// </summary>
    public static bool HasDefenderEvidence(Dictionary<string, object> evidence)
    {
        if (evidence == null) return false;
        object values;
        if (!evidence.TryGetValue("detections", out values)) return false;
        IEnumerable detections = values as IEnumerable;
        if (detections == null) return false;
        foreach (object item in detections)
        {
            Dictionary<string, object> detection = item as Dictionary<string, object>;
            if (detection == null) continue;
            object source;
            object file;
            object eventId;
            if (!detection.TryGetValue("source", out source) || !detection.TryGetValue("file", out file)
                || !detection.TryGetValue("eventId", out eventId)) continue;
            int numericEventId;
            // Going through a string accepts both an int id and a deserialized numeric or text id.
            if (!int.TryParse(Convert.ToString(eventId), out numericEventId)) continue;
            if (Convert.ToString(source) == "MicrosoftDefender"
                && Convert.ToString(file).Replace('\\', '/').Equals("hshield/ehsvc.dll", StringComparison.OrdinalIgnoreCase)
                && (numericEventId == 1116 || numericEventId == 1117))
                return true;
        }
        return false;
    }
    /// <summary>
    /// Throws only when the URL targets the protection DLL and Defender evidence for that same file
    /// is present. Every other download passes without error.
    /// </summary>
    public static void Check(string url, Dictionary<string, object> evidence)
    {
        if (!IsProtectionFile(url) || !HasDefenderEvidence(evidence)) return;
        throw new InvalidOperationException("CSO-UPD-SECURITY: Windows Defender 已攔截 ehsvc.dll，已暫停重複下載。請按「自動檢查並送出診斷」回報，等待管理員提供來源可信且相容的元件；重裝 Visual C++ 無法解決這項問題。");
    }

    public static WebRequest CreateDownloadRequest(string url)
    {
        // The event log is queried only for the protection DLL, so ordinary downloads skip that
        // cost. The exception from Check propagates to the caller before any request is created.
        if (IsProtectionFile(url)) Check(url, CrashDiagnostics.SecurityEvidence());
        return WebRequest.Create(url);
    }
}
