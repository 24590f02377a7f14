/*
 * Downloads the files of the selected version from the update server. It reads the manifest,
 * compares each entry with the local file (helped by launcher.cache), then downloads each
 * differing file to a temporary file, verifies it and swaps it in. Progress covers all pending
 * bytes, and the first failure stops the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GCLauncher;

/// <summary>
/// 登入器的位置、五代客戶端資料夾，以及選定版本的下載／更新。
/// </summary>
internal static class Updater
{
    /// <summary>登入器所在資料夾，結尾不帶反斜線。</summary>
    public static string Root => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');

    /// <summary>使用者指定的五代資料夾（LauncherConfig.ApplyVersionDirs 設定）；null = 預設位置。</summary>
    public static string? S5DirOverride;

    /// <summary>
    /// Other S5 paths are built from this folder. A null override falls back to the default folder.
    /// </summary>
    public static string GameDataDir => S5DirOverride ?? VersionSetup.DefaultDir(GameVersion.S5);

    /// <summary>
    /// 下載／更新選的版本。清單與測試服同格式（TestServer.ParseManifest）；五代的檔案對到正式版位置，
    /// 二代的檔案放進二代資料夾。大小、修改時間沒變的檔案靠 launcher.cache 跳過 MD5。
    /// </summary>
    public static async Task<UpdateResult> RunAsync(LauncherConfig cfg, GameVersion version, IProgress<UpdateProgress>? progress)
    {
        // ServerReachable starts false, so an early return reports the server as unreachable.
        var result = new UpdateResult();
        string baseUrl = string.Format("http://{0}:{1}/{2}/", ServerInfo.Host, ServerInfo.UpdatePort, Versions.Id(version));
        List<TestServer.Entry> entries;
        try
        {
            // A failure to fetch or to parse both count as an unreachable server.
            entries = TestServer.ParseManifest(Encoding.UTF8.GetString(await TestServer.GetBytesAsync(baseUrl + "manifest.txt", 15000)));
            result.ServerReachable = true;
        }
        catch { return result; }   // 連不到更新伺服器：照舊離線

        string cacheFile = Path.Combine(Root, "launcher.cache");
        var pending = new List<(TestServer.Entry e, string local)>();
        await Task.Run(() =>
        {
            // TestServer.cache is shared static state. Clearing it before loading drops entries
            // from an earlier run.
            TestServer.cache.Clear();
            TestServer.LoadCache(cacheFile);
            foreach (var e in entries)
            {
                string local = version == GameVersion.S2 ? Path.Combine(Versions.S2Dir, e.Path) : TestServer.ProductionPath(cfg, e.Path);
                // A "once" entry is never replaced once the file exists, whatever its content.
                if (e.Once && File.Exists(local)) continue;   // 只寫入一次的檔案，已存在就不覆蓋
                if (!TestServer.SameFile(local, e)) pending.Add((e, local));
            }
        });

        // Max(1) keeps the fraction finite when every pending file is 0 bytes.
        long total = Math.Max(1, pending.Sum(p => p.e.Size));
        long done = 0;
        for (int i = 0; i < pending.Count; i++)
        {
            var (e, local) = pending[i];
            // The temporary file sits beside its target, so Move stays on the same volume.
            string temp = local + ".download";
            string name = Path.GetFileName(e.Path);
            // The fraction is (before+b)/total. For pending files of 100 and 300 bytes, 50 bytes
            // into the second one gives (100+50)/400 = 0.375.
            long before = done;
            bool replacing = false;   // 下載並驗證完、開始取代本機檔案之後才可能是被遊戲占用
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                // Each path segment is URL-escaped and the segments are joined with '/'.
                await TestServer.DownloadAsync(baseUrl + "files/" + string.Join("/", e.Path.Split('\\').Select(Uri.EscapeDataString)), temp,
                    b => progress?.Report(new UpdateProgress
                    {
                        FileName = name, Index = i + 1, Count = pending.Count,
                        Fraction = (double)(before + b) / total, DoneBytes = before + b, TotalBytes = total
                    }));
                // The temporary file is checked against the manifest before the real file is
                // touched.
                if (!TestServer.SameFile(temp, e)) throw new IOException("下載的檔案不完整");
                replacing = true;
                // The two-argument File.Move throws if the target exists, so the old file is
                // deleted first.
                if (File.Exists(local)) File.Delete(local);
                File.Move(temp, local);
                var inf = new FileInfo(local);
                // The new size, time and hash are cached so the next run can skip hashing this
                // file.
                lock (TestServer.cache) TestServer.cache[local] = (inf.Length, inf.LastWriteTimeUtc.Ticks, e.Md5);
                result.Updated++;
            }
            catch (Exception ex)
            {
                try { File.Delete(temp); } catch { }
                // Access denied, or an IOException while replacing a file that still exists, is
                // reported as the file being in use.
                result.Error = ex is UnauthorizedAccessException || ex is IOException && replacing && File.Exists(local)
                    ? name + " 正在使用中，請先關閉遊戲"
                    : name + " 下載失敗：" + ex.Message;
                // Files replaced before the failure stay in place and keep their cache entries.
                break;
            }
            done += e.Size;
        }
        // The cache is saved even after a failure.
        TestServer.SaveCache(cacheFile, false);
        return result;
    }
}
