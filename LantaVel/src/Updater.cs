using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LantaVel
{
    public class UpdateProgress
    {
        public string FileName;
        public int Index;
        public int Count;
        public double Fraction;   // 0..1 overall (by bytes)
        public long DoneBytes, TotalBytes;
    }

    public class UpdateResult
    {
        public bool ServerReachable;
        public int Updated;
        public int Removed;
        public bool LauncherReplaced;
        public string Error;
    }

    /// <summary>
    /// Client-side updater. Downloads the server manifest, and replaces any local
    /// file whose MD5 differs. The server host (holding the master copy) is skipped.
    /// </summary>
    public static class Updater
    {
        public const string LauncherFileName = "CydaNo.exe";
        private const string GameFolderName = "CydaNo";

        public static bool AllowHostGameInstall;

        // The game server's address: the LAUNCHER_SERVER environment variable, or 10.147.233.1.
        internal static readonly string Server = Environment.GetEnvironmentVariable("LAUNCHER_SERVER") ?? "10.147.233.1";

        private static string BaseUrl
        {
            get { return string.Format("http://{0}:{1}/", Server, 30055); }
        }

        private static string BaseDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        private static string SelfPath
        {
            get { return Assembly.GetEntryAssembly().Location; }
        }

        // The root folder (holds the launcher and, if present, the "CydaNo" game folder).
        public static string Root
        {
            get { return BaseDir.TrimEnd('\\'); }
        }
        public static string GameDirOverride;

        // Where the game files live. Resolution order:
        //   1) an explicit override,
        //   2) a "CydaNo" game folder beside the launcher,
        //   3) a truly portable layout with the game in the exe folder itself.
        public static string GameDataDir
        {
            get
            {
                if (GameDirOverride != null) return GameDirOverride;
                string root = Root;
                string child = Path.Combine(root, GameFolderName);
                if (LauncherConfig.IsGameDir(child)) return child;
                if (LauncherConfig.IsGameDir(root)) return root;
                return child; // brand-new install: files will be downloaded here
            }
        }

        // Server paths are relative to the folder holding the launcher, e.g.
        // "CydaNo\fpdd.exe". Files under "CydaNo\" live in the data folder.
        private static string LocalPathFor(string root, string gameDir, string rel)
        {
            string prefix = GameFolderName + "\\";
            if (rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(gameDir, rel.Substring(prefix.Length));
            return Path.Combine(root, rel);
        }

        // ---- MD5 cache: files are re-hashed only when their size/mtime changes ----
        private static string CachePath
        {
            get { return Path.Combine(Root, "cso-launcher.cache"); }
        }
        private static readonly Dictionary<string, Tuple<long, long, string>> cache =
            new Dictionary<string, Tuple<long, long, string>>(StringComparer.OrdinalIgnoreCase);

        private static void LoadCache()
        {
            cache.Clear();
            try
            {
                foreach (var l in File.ReadAllLines(CachePath, Encoding.UTF8))
                {
                    var p = l.Split('|');
                    long size, ticks;
                    if (p.Length == 4 && long.TryParse(p[1], out size) && long.TryParse(p[2], out ticks))
                        cache[p[0]] = Tuple.Create(size, ticks, p[3]);
                }
            }
            catch { }
        }
        private static void SaveCache()
        {
            try
            {
                File.WriteAllLines(CachePath,
                    cache.Select(c => string.Format("{0}|{1}|{2}|{3}", c.Key, c.Value.Item1, c.Value.Item2, c.Value.Item3)),
                    Encoding.UTF8);
            }
            catch { }
        }

        // ---------- startup housekeeping ----------

        // After a launcher update the running exe is renamed to <name>.old; once it
        // exits it can be deleted. Call at startup. Retries briefly in case the old
        // process is still releasing the file right after it exits.
        public static void CleanupOldLauncher()
        {
            string old = SelfPath + ".old";
            for (int i = 0; i < 10 && File.Exists(old); i++)
            {
                try { File.Delete(old); }
                catch { Thread.Sleep(300); }
            }
        }

        // Fetch the announcement text from the server; null when it can't be read.
        public static async Task<string> FetchNoticeAsync()
        {
            try
            {
                var bytes = await GetBytesAsync(BaseUrl + "notice.txt", 3000);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return null; }
        }

        // Non-null while the server is in maintenance: "" -> default message,
        // otherwise the file's content. Null when open (or unreachable).
        public static async Task<string> FetchMaintenanceAsync()
        {
            try
            {
                var bytes = await GetBytesAsync(BaseUrl + "maintenance.txt", 3000);
                var body = Encoding.UTF8.GetString(bytes).Trim();
                return body.Length > 0 ? body : "維修中";
            }
            catch { return null; }
        }

        // ---------- update ----------

        public static async Task<UpdateResult> RunAsync(IProgress<UpdateProgress> progress)
        {
            var result = new UpdateResult();
            string root = Root;
            string gameDir = GameDataDir;

            List<Entry> entries;
            try
            {
                string text = Encoding.UTF8.GetString(
                    await GetBytesAsync(BaseUrl + "manifest.txt", 15000));
                entries = ParseManifest(text);
                result.ServerReachable = true;
            }
            catch
            {
                return result; // server unreachable -> just run offline
            }
            // The server machine holds the master copy: only the launcher itself is updated there.
            if (IsServerHost() && !AllowHostGameInstall)
                entries = entries.Where(e => IsSelf(LocalPathFor(root, gameDir, e.Path))).ToList();

            // The manifest carries the whole client tree; only files under "CydaNo\" and the launcher
            // itself are taken.
            entries = entries.Where(e => IsSelf(LocalPathFor(root, gameDir, e.Path)) ||
                e.Path.StartsWith(GameFolderName + "\\", StringComparison.OrdinalIgnoreCase)).ToList();

            var pending = new List<Tuple<Entry, string>>();
            Entry self = null;
            await Task.Run(delegate
            {
                LoadCache(); // skip hashing files that haven't changed since the last run
                foreach (var e in entries)
                {
                    var local = LocalPathFor(root, gameDir, e.Path);
                    if (IsSelf(local))
                    {
                        // The running exe can't be downloaded over itself; replace via rename.
                        if (!SameFile(SelfPath, e)) self = e;
                        continue;
                    }
                    if (e.Once && File.Exists(local)) continue; // seasonal asset kept after its event
                    if (!SameFile(local, e)) pending.Add(Tuple.Create(e, local));
                }
                SaveCache();
            });
            if (self != null) pending.Add(Tuple.Create(self, SelfPath));
            if (pending.Count == 0) return result;

            long total = Math.Max(1L, pending.Sum(p => p.Item1.Size));
            long done = 0;
            for (int i = 0; i < pending.Count; i++)
            {
                var entry = pending[i].Item1;
                var local = pending[i].Item2;
                bool isSelf = entry == self;
                string name = isSelf ? "登入器" : Path.GetFileName(entry.Path);
                string temp = local + ".download";
                long before = done;
                bool replacing = false;   // set once the download is verified and the local file is being replaced
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                    await DownloadAsync(FileUrl(entry), temp, bytes =>
                    {
                        if (progress != null)
                            progress.Report(new UpdateProgress
                            {
                                FileName = name,
                                Index = i + 1,
                                Count = pending.Count,
                                Fraction = (double)(before + bytes) / total,
                                DoneBytes = before + bytes,
                                TotalBytes = total
                            });
                    });
                    if (!SameFile(temp, entry)) throw new IOException("下載的檔案不完整");
                    if (isSelf)
                    {
                        // The manifest and the file come over the same unauthenticated connection, so the
                        // new launcher must also carry a signature that Windows verifies, from the running
                        // launcher's publisher.
                        string publisher = RuntimeSupport.Publisher(temp);
                        if (publisher == null || publisher != RuntimeSupport.Publisher(local)) throw new IOException("登入器的數位簽章驗證失敗");
                        replacing = true;
                        File.Delete(local + ".old");
                        File.Move(local, local + ".old");
                        File.Move(temp, local);
                        result.LauncherReplaced = true;
                    }
                    else
                    {
                        replacing = true;
                        if (File.Exists(local)) File.Delete(local);
                        File.Move(temp, local);
                        lock (cache)
                            cache[local] = Tuple.Create(entry.Size, new FileInfo(local).LastWriteTimeUtc.Ticks, entry.Md5);
                    }
                    result.Updated++;
                    if ((i & 31) == 0) SaveCache();
                }
                catch (Exception ex)
                {
                    try { File.Delete(temp); } catch { }
                    result.Error = ex is UnauthorizedAccessException || (ex is IOException && replacing && File.Exists(local))
                        ? name + " 正在使用中，請關閉遊戲後重開登入器"
                        : name + " 更新失敗：" + ex.Message;
                    return result;
                }
                done += entry.Size;
            }
            SaveCache();
            return result;
        }

        public static void RestartLauncher()
        {
            Process.Start(new ProcessStartInfo(SelfPath) { WorkingDirectory = BaseDir, UseShellExecute = true });
        }

        private static bool IsServerHost()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                    n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == "10.147.233.1"));
            }
            catch { return false; }
        }

        private static bool IsSelf(string local)
        {
            return string.Equals(Path.GetFullPath(local), Path.GetFullPath(SelfPath), StringComparison.OrdinalIgnoreCase);
        }

        // Manifest lines: path|size|md5[|once]
        private static List<Entry> ParseManifest(string text)
        {
            text = RuntimeSupport.FilterManifest(text);
            var list = new List<Entry>();
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var p = line.Split('|');
                long size;
                if (p.Length < 3 || p.Length > 4 || !long.TryParse(p[1], out size)) continue;
                var path = p[0].Replace('/', '\\');
                if (path.Contains("..") || path.Contains(":") || path.StartsWith("\\")) continue; // never write outside the install
                list.Add(new Entry
                {
                    Path = path,
                    Size = size,
                    Md5 = p[2].ToLowerInvariant(),
                    Once = p.Length == 4 && p[3] == "once"
                });
            }
            return list;
        }

        private static bool SameFile(string path, Entry e)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length != e.Size) return false;
                long ticks = fi.LastWriteTimeUtc.Ticks;
                Tuple<long, long, string> cached;
                lock (cache)
                {
                    if (cache.TryGetValue(path, out cached) && cached.Item1 == fi.Length && cached.Item2 == ticks)
                        return cached.Item3 == e.Md5;
                }
                string md5 = Md5(path);
                lock (cache)
                    cache[path] = Tuple.Create(fi.Length, ticks, md5);
                return md5 == e.Md5;
            }
            catch { return false; }
        }

        private static string Md5(string file)
        {
            using (var md5 = MD5.Create())
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        private static string FileUrl(Entry e)
        {
            return BaseUrl + "files/" + string.Join("/", e.Path.Split('\\').Select(Uri.EscapeDataString));
        }

        private static async Task<byte[]> GetBytesAsync(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Proxy = null;
            var call = req.GetResponseAsync();
            if (await Task.WhenAny(call, Task.Delay(timeoutMs)) != call)
            {
                req.Abort();
                throw new TimeoutException();
            }
            using (var resp = (HttpWebResponse)await call)
            using (var s = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                await s.CopyToAsync(ms);
                return ms.ToArray();
            }
        }

        private static async Task DownloadAsync(string url, string dest, Action<long> onBytes)
        {
            var req = (HttpWebRequest)UpdateSafety.CreateDownloadRequest(url);
            req.Timeout = 10000;
            req.ReadWriteTimeout = 30000;
            req.Proxy = null;
            // Asynchronous requests ignore both timeouts above, so a watchdog aborts the request instead.
            using (var watchdog = new CancellationTokenSource(req.Timeout))
            using (watchdog.Token.Register(req.Abort))
            using (var resp = (HttpWebResponse)await req.GetResponseAsync())
            using (var s = resp.GetResponseStream())
            using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write))
            {
                var buffer = new byte[81920];
                long got = 0;
                var sw = Stopwatch.StartNew();
                int n;
                watchdog.CancelAfter(req.ReadWriteTimeout);
                while ((n = await s.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    watchdog.CancelAfter(req.ReadWriteTimeout);
                    await fs.WriteAsync(buffer, 0, n);
                    got += n;
                    if (sw.ElapsedMilliseconds > 80)
                    {
                        onBytes(got);
                        sw.Restart();
                    }
                }
                onBytes(got);
            }
        }

        private class Entry
        {
            public string Path;
            public long Size;
            public string Md5;
            public bool Once;
        }
    }
}
