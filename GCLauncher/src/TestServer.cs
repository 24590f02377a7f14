/*
 * Keeps a test-server copy of the game client in sync with an HTTP file server and then launches
 * it. ClosedReasonAsync checks whether the server is open, ManifestAsync fetches the
 * password-protected file list that ParseManifest filters, and SyncAsync checks each entry against
 * the test folder and then against the production install. Files that match production are
 * hard-linked or copied, and the rest are downloaded through a temporary file and verified. The
 * static cache dictionary holds size, modification time and MD5 per full path, so SameFile can
 * skip rehashing. SyncAsync reloads the cache from both cache files, and SaveCache persists only
 * entries under the test folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GCLauncher
{
    internal static class TestServer
    {
        public const int DownloadPort = 9556;   // 檔案下載
        public const int CenterPort   = 9503;   // 遊戲登入

        static readonly string Server = ServerInfo.Host;
        /// <summary>
        /// The trailing slash lets callers append relative paths such as "status.txt" or
        /// "t/&lt;password&gt;/manifest.txt".
        /// </summary>
        static string BaseUrl => string.Format("http://{0}:{1}/", Server, DownloadPort);
        const string FolderName     = "TestServer";
        const string GameFolderName = "GrandChaseDragon";

        public static string Root     => Path.Combine(Updater.Root, FolderName);
        public static string GameDir  => Path.Combine(Root, GameFolderName);
        public static string Exe      => Path.Combine(Root, "main.exe");
        static string PasswordFile    => Path.Combine(Root, "password.txt");

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateHardLink(string newFile, string existingFile, IntPtr security);

        /// <summary>
        /// Files of at least 4 MiB (4,194,304 bytes) are hard-linked from production. Smaller files
        /// are copied.
        /// </summary>
        const long LinkMinBytes = 4L * 1024 * 1024;

        // path|size|mtime|md5 的速查表，同大小+同修改時間就跳過 MD5
        internal static readonly Dictionary<string, (long len, long mtime, string md5)> cache = new Dictionary<string, (long, long, string)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// SaveCache() writes here, while SyncAsync also reads the launcher.cache in Updater.Root
        /// so production hashes can be reused.
        /// </summary>
        static string CachePath       => Path.Combine(Root, "launcher.cache");

        // ---- 儲存的密碼 ----
        public static string SavedPassword
        {
            // Any read failure, including a missing file, yields null, and surrounding whitespace
            // or a trailing newline is trimmed.
            get { try { return File.ReadAllText(PasswordFile).Trim(); } catch { return null; } }
        }
        public static void SavePassword(string pw)
        {
            // Failures are swallowed, so the caller gets no signal that the password was not
            // stored.
            try { Directory.CreateDirectory(Root); File.WriteAllText(PasswordFile, pw); } catch { }
        }

        // ---- 狀態檢查（密碼前先問是否開放）----
        public static async Task<string> ClosedReasonAsync()
        {
            var s = Encoding.UTF8.GetString(await GetBytesAsync(BaseUrl + "status.txt", 8000)).Trim();
            if (s == "open") return null;
            // For example, "closed|Maintenance" returns "Maintenance", while "closed" or "closed|"
            // returns the default message. Any text other than exactly "open" counts as closed.
            int i = s.IndexOf('|');
            return i >= 0 && i + 1 < s.Length ? s.Substring(i + 1) : "測試服目前沒有開放";
        }

        /// <summary>True：伺服器回應 403 Forbidden。</summary>
        public static bool IsForbidden(Exception ex)
        {
            var wex = ex as WebException;
            // Only a WebException carrying an HTTP response qualifies, so timeouts or connection
            // failures without a response return false.
            return wex != null && (wex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Forbidden;
        }

        /// <summary>
        /// Path is relative with backslashes and Md5 is lowercase. When Once is set, the file is
        /// written only if it does not exist yet.
        /// </summary>
        public class Entry { public string Path; public long Size; public string Md5; public bool Once; }

        /// <summary>
        /// A non-null Error means the sync stopped at that point, and the counters cover only the
        /// work done before it.
        /// </summary>
        public class SyncResult { public int Downloaded; public int Linked; public int Copied; public string Error; }

        public static async Task<List<Entry>> ManifestAsync(string pw)
        {
            // The password is escaped as a single path segment, and the manifest gets a 60-second
            // timeout because it can be large.
            var list = ParseManifest(Encoding.UTF8.GetString(await GetBytesAsync(BaseUrl + "t/" + Uri.EscapeDataString(pw) + "/manifest.txt", 60000)));
            // 清單過少代表下載被中途截斷
            if (list.Count < 50) throw new IOException("測試服清單不完整，請稍後再試");
            return list;
        }

        // 清單每行 path|size|md5[|once]；正式版更新（Updater.RunAsync）用同一套規則
        internal static List<Entry> ParseManifest(string s)
        {
            var list = new List<Entry>();
            // Trimming each line also strips the '\r' of CRLF endings, and blank or '#' lines are
            // skipped.
            foreach (string raw in s.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var p = line.Split('|');
                long size;
                // Lines with fewer than 3 or more than 4 fields, or with a non-numeric size, are
                // dropped silently. For example, "GrandChaseDragon/data/a.kom|1234|ABCD" becomes
                // Path "GrandChaseDragon\data\a.kom" with Md5 "abcd".
                if (p.Length >= 3 && p.Length <= 4 && long.TryParse(p[1], out size))
                {
                    // 清單不可信：封鎖路徑穿越；.exe 只允許 main.exe 或遊戲資料夾內的檔案
                    string rel = p[0].Replace('/', '\\');
                    // Rejecting "..", colons and a leading backslash keeps Path.Combine(Root, rel)
                    // and ProductionPath inside their base folders.
                    if (rel.Contains("..") || rel.Contains(":") || rel.StartsWith("\\")) continue;
                    // For example, "tools\x.exe" is dropped, while "main.exe" and
                    // "GrandChaseDragon\game.exe" are kept.
                    if (rel.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        && !rel.Equals("main.exe", StringComparison.OrdinalIgnoreCase)
                        && !rel.StartsWith(GameFolderName + "\\", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The fourth field must be exactly "once", compared case-sensitively, to set
                    // Once.
                    list.Add(new Entry { Path = rel, Size = size, Md5 = p[2].ToLowerInvariant(),
                                         Once = p.Length == 4 && p[3] == "once" });
                }
            }
            return list;
        }

        // 跟正式版對位的本機位置：客戶端資料在 GrandChaseDragon，其餘在更新根目錄
        internal static string ProductionPath(LauncherConfig cfg, string rel)
        {
            // For example, "GrandChaseDragon\data\a.kom" maps to cfg.GameDir\data\a.kom, or to
            // Updater.GameDataDir when GameDir is null. "main.exe" maps to cfg.GameExe or
            // Updater.Root\main.exe, and anything else maps to Updater.Root\rel.
            const string dataPrefix = GameFolderName + "\\";
            if (rel.StartsWith(dataPrefix, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(cfg.GameDir ?? Updater.GameDataDir, rel.Substring(dataPrefix.Length));
            if (rel.Equals("main.exe", StringComparison.OrdinalIgnoreCase))
                return cfg.GameExe ?? Path.Combine(Updater.Root, rel);
            return Path.Combine(Updater.Root, rel);
        }

        // ---- 同步：檢查測試服檔案，必要時下載 ----
        public static async Task<SyncResult> SyncAsync(LauncherConfig cfg, string pw,
            List<Entry> entries, IProgress<(string label, double frac)> progress)
        {
            var result = new SyncResult();
            // Collects the entries that match neither the test copy nor production. These are
            // downloaded after checking finishes.
            var pending = new List<(Entry e, string local)>();

            progress?.Report(("檢查測試服檔案…", 0));
            try
            {
            // Hashing blocks, so the check runs on the thread pool. It reports progress from 0 to
            // 0.3, and downloads fill 0.3 to 1.
            await Task.Run(() =>
            {
                cache.Clear();
                LoadCache(Path.Combine(Updater.Root, "launcher.cache"));
                // The test-folder cache loads second, so its entries override production entries
                // for the same path.
                LoadCache(CachePath);
                int checkedCount = 0;
                foreach (var e in entries)
                {
                    if ((++checkedCount & 0x3F) == 0)   // 每 64 筆更新一次進度
                        progress?.Report(("檢查測試服檔案… " + checkedCount + "/" + entries.Count, 0.3 * checkedCount / entries.Count));
                    string local = Path.Combine(Root, e.Path);
                    // An existing Once file is left alone even if its content differs from the
                    // manifest.
                    if (e.Once && File.Exists(local)) continue;   // 只寫入一次的檔案，已存在就不覆蓋
                    if (SameFile(local, e)) continue;

                    // 檔案與正式版相同：大檔改用硬連結，磁碟不會多佔空間；其餘直接複製
                    string production = ProductionPath(cfg, e.Path);
                    if (SameFile(production, e))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(local));
                        // The old file is removed first because creating a hard link fails when
                        // the target path already exists.
                        if (File.Exists(local)) File.Delete(local);
                        // A hard link shares data with the production file, so writes through
                        // either path appear in both. Once entries, small files and a failed link
                        // call all fall back to a plain copy.
                        if (!e.Once && e.Size >= LinkMinBytes && CreateHardLink(local, production, IntPtr.Zero))
                            result.Linked++;
                        else
                        {
                            File.Copy(production, local, true);
                            result.Copied++;
                        }
                        var inf = new FileInfo(local);
                        // Recording the new file's length, time and manifest MD5 lets the next
                        // SameFile call skip hashing it.
                        lock (cache) cache[local] = (inf.Length, inf.LastWriteTimeUtc.Ticks, e.Md5);
                        continue;
                    }
                    pending.Add((e, local));
                }
                // Only keys under the test folder are written, so production hashes computed in
                // this pass are not persisted here.
                SaveCache();
            });
            }
            catch (Exception ex)
            {
                // 使用者往往正掛著遊戲，先告知客戶端占用
                result.Error = ex is UnauthorizedAccessException || ex is IOException
                    ? "測試服檔案無法寫入，請先關閉測試服遊戲再試：" + ex.Message
                    : "檢查測試服檔案失敗：" + ex.Message;
                return result;
            }

            // Math.Max(1, …) avoids dividing by zero when nothing is pending. For example, with
            // files of 10, 20 and 30 MB, the second file reports 0.3 + 0.7·(10 MB + b)/60 MB.
            long total = Math.Max(1, pending.Sum(p => p.e.Size));
            long done = 0;
            for (int i = 0; i < pending.Count; i++)
            {
                var (e, local) = pending[i];
                string temp = local + ".download";   // 下載失敗時直接刪掉，不污染正式檔
                long before = done;
                string name = Path.GetFileName(e.Path);
                bool replacing = false;   // 下載並驗證完、開始取代本機檔案之後才可能是被遊戲占用
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                    // Each path segment is escaped separately and joined with '/'. For example,
                    // "GrandChaseDragon\data\a b.kom" becomes "GrandChaseDragon/data/a%20b.kom".
                    await DownloadAsync(BaseUrl + "t/" + Uri.EscapeDataString(pw) + "/files/"
                        + string.Join("/", e.Path.Split('\\').Select(Uri.EscapeDataString)),
                      temp, b =>
                        progress?.Report((string.Format("下載 {0}（{1}/{2}）", name, i + 1, pending.Count),
                                          0.3 + 0.7 * (before + b) / total)));
                    // SameFile checks both the size and the MD5 of the temporary file before it
                    // may replace anything.
                    if (!SameFile(temp, e)) throw new IOException("下載的檔案不完整");
                    replacing = true;
                    // File.Move throws if the destination exists, hence the delete.
                    if (File.Exists(local)) File.Delete(local);
                    File.Move(temp, local);
                    var inf = new FileInfo(local);
                    lock (cache) cache[local] = (inf.Length, inf.LastWriteTimeUtc.Ticks, e.Md5);
                    result.Downloaded++;
                }
                catch (Exception ex)
                {
                    try { File.Delete(temp); } catch { }
                    // The && binds tighter than ||, so "in use" is reported for any
                    // UnauthorizedAccessException. It is also reported for an IOException raised
                    // after replacement started while the local file still exists. A 403 is
                    // checked first.
                    result.Error = IsForbidden(ex) ? "測試服密碼已更換，請重新輸入"
                        : ex is UnauthorizedAccessException || ex is IOException && replacing && File.Exists(local)
                            ? name + " 正在使用中，請先關閉測試服遊戲"
                            : name + " 下載失敗：" + ex.Message;
                    // Saving keeps the hashes verified so far. The sync then stops, and the
                    // remaining pending files are not attempted.
                    SaveCache();
                    return result;
                }
                // Progress advances by the manifest size, not by the bytes actually received.
                done += e.Size;
            }
            SaveCache();
            progress?.Report(("測試服檔案已是最新", 1));
            return result;
        }

        /// <summary>
        /// Each line is "path|len|mtime|md5". Malformed lines are skipped, entries are merged over
        /// existing keys, and a missing or unreadable file leaves the cache unchanged.
        /// </summary>
        internal static void LoadCache(string file)
        {
            try
            {
                foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    var f = line.Split('|');
                    long len, time;
                    if (f.Length == 4 && long.TryParse(f[1], out len) && long.TryParse(f[2], out time))
                        cache[f[0]] = (len, time, f[3]);
                }
            }
            catch { }
        }

        static void SaveCache() => SaveCache(CachePath, true);

        // testFiles：true 只存測試服資料夾裡的檔案，false 只存其餘（正式版）的檔案
        internal static void SaveCache(string file, bool testFiles)
        {
            try
            {
                string root = Path.GetFullPath(Root);
                File.WriteAllLines(file, cache
                    .Where(c => c.Key.StartsWith(root, StringComparison.OrdinalIgnoreCase) == testFiles)
                    .Select(c => c.Key + "|" + c.Value.len + "|" + c.Value.mtime + "|" + c.Value.md5), Encoding.UTF8);
            }
            catch { }
        }

        // 大小相同時，速查表中大小與修改時間皆符合就直接比對 MD5，否則重新計算
        internal static bool SameFile(string path, Entry e)
        {
            try
            {
                var fi = new FileInfo(path);
                // A missing file or a size mismatch is decided without reading any content.
                if (!fi.Exists || fi.Length != e.Size) return false;
                long time = fi.LastWriteTimeUtc.Ticks;
                // For example, if the cache holds the same length and ticks for the path, the
                // stored MD5 is compared without reading the file. Any change in either value
                // forces a rehash.
                lock (cache)
                    if (cache.TryGetValue(path, out var hit) && hit.len == fi.Length && hit.mtime == time)
                        return hit.md5 == e.Md5;
                string md5;
                using (var md = MD5.Create())
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    md5 = BitConverter.ToString(md.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                // The computed hash is stored even when it does not match, so a differing file is
                // not rehashed next time. Any exception makes the file count as different.
                lock (cache) cache[path] = (fi.Length, time, md5);
                return md5 == e.Md5;   // Md5 已在清單解析時轉成小寫
            }
            catch { return false; }
        }

        // ---- 啟動 ----
        public static Process Launch(string serviceArg)
        {
            try { File.Delete(Path.Combine(GameDir, "LoginServerIP.stg")); } catch { }
            // For example, serviceArg "x" produces "x -ip <Server> 9503", and the game's folder is
            // used as the working directory.
            return Process.Start(new ProcessStartInfo(Exe,
                string.Format("{0} -ip {1} {2}", serviceArg, Server, CenterPort))
            { WorkingDirectory = GameDir, UseShellExecute = true });
        }

        // ---- HTTP ----

        internal static async Task<byte[]> GetBytesAsync(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs; req.Proxy = null;
            var call = req.GetResponseAsync();
            // The Timeout properties do not apply to the async call, so a delay task races the
            // response. If the delay wins, the request is aborted and a TimeoutException is
            // thrown. HTTP error statuses surface as the WebException that IsForbidden inspects.
            if (await Task.WhenAny(call, Task.Delay(timeoutMs)) != call) { req.Abort(); throw new TimeoutException(); }
            using (var resp = (HttpWebResponse)await call)
            using (var s = resp.GetResponseStream())
            using (var ms = new MemoryStream()) { await s.CopyToAsync(ms); return ms.ToArray(); }
        }

        internal static async Task DownloadAsync(string url, string dest, Action<long> onBytes)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            // The values allow 10 seconds to receive the response and 30 seconds of silence
            // between reads. The watchdog below enforces both.
            req.Timeout = 10000; req.ReadWriteTimeout = 30000; req.Proxy = null;
            // 非同步請求不套用上面兩個逾時：改由 watchdog 逾時中止請求
            using (var watchdog = new CancellationTokenSource(req.Timeout))
            using (watchdog.Token.Register(req.Abort))
            using (var resp = (HttpWebResponse)await req.GetResponseAsync())
            using (var s = resp.GetResponseStream())
            using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write))
            {
                var buf = new byte[81920];
                long got = 0, last = 0;
                int n;
                watchdog.CancelAfter(req.ReadWriteTimeout);
                while ((n = await s.ReadAsync(buf, 0, buf.Length)) > 0)
                {
                    // Restarting the timer after every chunk makes 30 seconds an idle limit rather
                    // than a total limit.
                    watchdog.CancelAfter(req.ReadWriteTimeout);
                    await fs.WriteAsync(buf, 0, n);
                    got += n;
                    // With full 80 KiB reads, the first report comes after 7 reads (573,440
                    // bytes), because 6 reads (491,520 bytes) do not exceed 512 KiB.
                    if (got - last > 512 * 1024) { last = got; onBytes(got); }
                }
                // The final call reports the full byte count, so progress reaches the end of the
                // file.
                onBytes(got);
            }
        }
    }

    /// <summary>
    /// Holds one progress snapshot: the current file, its Index within Count, an overall 0–1
    /// fraction, and the running byte totals.
    /// </summary>
    public class UpdateProgress
    {
        public string FileName;
        public int Index;
        public int Count;
        public double Fraction;     // 0~1
        public long DoneBytes;      // 累積已下載位元組
        public long TotalBytes;     // 累積總位元組
    }

    /// <summary>
    /// Holds an update outcome: whether the server answered, the counts of updated and removed
    /// files, whether the launcher was replaced, and any error text.
    /// </summary>
    public class UpdateResult
    {
        public bool ServerReachable;
        public int Updated;
        public bool LauncherReplaced;
        public string Error;
        public bool Closed;           // 伺服器停止服務
        public int Removed;
    }
}
