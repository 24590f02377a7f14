/*
 * Restores four required game files when they are absent or empty. Ready is the entry point: it
 * returns true when nothing is missing, and otherwise starts Repair on a background task. Repair
 * downloads each missing name, checks its length and SHA-256 against an embedded list, and moves
 * it into place through a temporary file. A per-folder marker file allows one automatic attempt
 * per hour, and the static working flag blocks a second attempt while one is running. Back on the
 * UI thread, a failure is passed to diagnostics; on success the panel's OnPlay is called again.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
public static class CoreRepair {
    /// <summary>
    /// Set on the caller's thread before the task starts and cleared only in the dispatcher
    /// callback, so Ready returns false for the whole repair.
    /// </summary>
    private static bool working;
    private static string StateRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelbeLor", "CSO", "repair-state");
    private static string Fingerprint(string value) {
        using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
    }
    /// <summary>
    /// A zero-length file counts as missing, so a truncated file is fetched again; names come back
    /// in this fixed order.
    /// </summary>
    public static string[] Missing(string folder) { return new[] { "cstrike-online.exe", "hw.dll", "client.dll", "Core.dll" }.Where(n => !File.Exists(Path.Combine(folder, n)) || new FileInfo(Path.Combine(folder, n)).Length == 0).ToArray(); }
    /// <summary>
    /// Each resource line is split as name|length|hash and keyed by its first field; a duplicate
    /// name makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string[]> Pinned() {
        using (Stream stream = typeof(CoreRepair).Assembly.GetManifestResourceStream("core-files.txt"))
        using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('|')).ToDictionary(a => a[0]);
    }
    public static void Repair(string folder, Func<string, byte[]> download) {
        Dictionary<string, string[]> pinned = Pinned();
        Directory.CreateDirectory(folder);
        foreach (string name in Missing(folder)) {
            // A missing name absent from the list throws KeyNotFoundException, which Ready reports
            // by its type name.
            string[] expected = pinned[name];
            byte[] data = download(name);
            if (data.LongLength != long.Parse(expected[1])) throw new IOException("下載檔案大小驗證失敗");
            // The computed hash is lowercased before comparing, so the listed hashes must be
            // lowercase hex.
            using (SHA256 hash = SHA256.Create()) if (BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLowerInvariant() != expected[2]) throw new IOException("下載檔案雜湊驗證失敗");
            string destination = Path.Combine(folder, name);
            // The GUID suffix together with FileMode.CreateNew keeps this write from ever opening
            // a leftover file.
            string temporary = destination + ".repair-" + Guid.NewGuid().ToString("N");
            try {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.Write(data, 0, data.Length);
                // If a non-empty file appeared after Missing ran, the download is dropped and the
                // finally block removes the temporary file.
                if (File.Exists(destination) && new FileInfo(destination).Length > 0) continue;
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(temporary, destination);
                if (!File.Exists(destination)) throw new IOException("檔案寫入後無法讀取");
            } finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch {} }
        }
        // A file can still vanish after it was moved, so the folder is checked once more.
        if (Missing(folder).Length != 0) throw new IOException("必要檔案仍然缺少");
    }
    private static byte[] Download(string name) {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + RuntimeSupport.Server + ":30055/files/CydaNo/" + Uri.EscapeDataString(name));
        request.Proxy = null; request.Timeout = 20000; request.ReadWriteTimeout = 20000;
        using (WebResponse response = request.GetResponse()) using (Stream input = response.GetResponseStream()) using (MemoryStream output = new MemoryStream()) {
            byte[] buffer = new byte[65536]; int read;
            // The limit is checked before each write, so a body over 20,000,000 bytes fails
            // without being fully buffered.
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { if (output.Length + read > 20000000) throw new IOException("下載超過大小限制"); output.Write(buffer, 0, read); }
            return output.ToArray();
        }
    }
    public static bool Ready(object panel, string folder) {
        if (working) return false;
        if (Missing(folder).Length == 0) return true;
        Directory.CreateDirectory(StateRoot);
        // The marker is named by the hash of the lowercased full path, so differently cased
        // spellings of one folder share a marker.
        string markerPath = Path.Combine(StateRoot, Fingerprint(Path.GetFullPath(folder).ToLowerInvariant()) + ".txt");
        if (File.Exists(markerPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(markerPath) < TimeSpan.FromHours(1)) {
            MessageBox.Show("必要檔案在修復後仍然缺少，已停止重複下載。接下來可送出診斷，管理員會檢查可能的隔離或存取阻擋，不需要關閉防毒。", "CydaNo 自動修復");
            CrashDiagnostics.OnFailure(folder, CrashDiagnostics.LastExitCode, RuntimeSupport.Installed());
            return false;
        }
        // The marker is written before the repair starts, so another call within the hour shows
        // the message above instead of downloading again.
        File.WriteAllText(markerPath, DateTime.UtcNow.ToString("o")); working = true;
        // OnPlay is looked up by reflection and is invoked only if it takes two parameters, with
        // the panel passed as the sender; otherwise the user is asked to press start again.
        Task.Run(() => { string failure=null; try{Repair(folder,Download);}catch(Exception ex){failure=ex.GetType().Name;} Application.Current.Dispatcher.BeginInvoke(new Action(() => { working = false; if (failure!=null||Missing(folder).Length!=0) { RuntimeSupport.Log("Core repair failed; category="+failure); MessageBox.Show("自動補檔未完成，可能是下載失敗、檔案無法寫入或被其他程式移除。請送出診斷讓管理員查詢；不會更改防毒設定。", "CydaNo 自動修復"); CrashDiagnostics.OnFailure(folder, CrashDiagnostics.LastExitCode, RuntimeSupport.Installed()); return; } RuntimeSupport.Log("Missing core files restored and verified; retrying game start."); MethodInfo method = panel.GetType().GetMethod("OnPlay", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (method != null && method.GetParameters().Length == 2) method.Invoke(panel, new object[] { panel, new RoutedEventArgs() }); else MessageBox.Show("必要檔案已修復，請再按開始遊戲。", "CydaNo 自動修復"); })); });
        // The repair finishes asynchronously, so the caller is always told not to start yet.
        return false;
    }
}
