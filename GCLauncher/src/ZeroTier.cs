/*
 * Gets the PC onto the game's virtual network and reports whether it is on it. The normal process
 * checks with IsConnected and AdaptersBeforeGameIp, fetches the installer with DownloadMsiAsync,
 * then calls RunElevatedAsync, which starts this same executable as administrator with SetupArg
 * and the installer path. RunElevatedSetup installs the package when a path is given, starts the
 * service, reads the local auth token and port, and joins the network through the local API,
 * returning one of the Exit constants or MsiFailedBase plus the msiexec code. RunElevatedAsync
 * returns the elevated process's exit code, and ExitCodeMessage turns such codes into
 * player-facing text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GCLauncher;

/// <summary>
/// 遊戲走虛擬網路：裝 ZeroTier、加入遊戲的虛擬網路，連線目標就是 10.147.233.1（伺服器）。
/// 安裝與加入的流程跑在已經提權的啟動器底下。
/// </summary>
public static class ZeroTier
{
    /// <summary>
    /// Command-line switch that RunElevatedAsync puts before the quoted installer path.
    /// </summary>
    public const string SetupArg = "--zt-setup";

    /// <summary>
    /// Looked up by IsInstalled and started by EnsureServiceRunning.
    /// </summary>
    private const string ServiceName = "ZeroTierOneService";

    /// <summary>ZeroTier 裝在 %ProgramData%\ZeroTier\One。</summary>
    private static string ProgramData =>
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    /// <summary>
    /// Holds authtoken.secret and zerotier-one.port, which RunElevatedSetup reads.
    /// </summary>
    private static string ZtHome => Path.Combine(ProgramData, "ZeroTier", "One");

    /// <summary>偵測用：啟用中的網卡拿到伺服器 IP，或 ZeroTier 網卡拿到遊戲網段的 IP，就算已加入。</summary>
    public static bool IsConnected()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are not up are skipped, even if they still hold a matching
                // address.
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                var ips = nic.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString())
                    .ToList();

                // Holding the server address itself on any adapter is enough.
                if (ips.Contains(ServerInfo.Ip))
                    return true;

                // An adapter is treated as ZeroTier's when its name or description contains
                // ZeroTier, ignoring case.
                var isZt = nic.Name.IndexOf("ZeroTier", StringComparison.OrdinalIgnoreCase) >= 0
                    || nic.Description.IndexOf("ZeroTier", StringComparison.OrdinalIgnoreCase) >= 0;
                if (isZt && ips.Any(ip => ip.StartsWith(ServerInfo.ZtSubnetPrefix)))
                    return true;
            }
        }
        catch { }
        // Any failure while enumerating adapters counts as not connected.
        return false;
    }

    /// <summary>偵測用：列出 IP 清單裡排在遊戲網段之前的 VPN 網卡（顯示名稱, IP），
    /// 例如 Radmin VPN。判斷「排得早」用相對順序、不寫死設定碼。</summary>
    public static List<(string Name, string Ip)> AdaptersBeforeGameIp()
    {
        var result = new List<(string, string)>();
        try
        {
            // The method relies on the order in which the host addresses come back to tell which
            // addresses are listed ahead of the game address.
            var ips = Dns.GetHostAddresses(Dns.GetHostName())
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString())
                .ToList();

            // If this machine holds the server address itself, nothing is reported.
            if (ips.Contains(ServerInfo.Ip))
                return result;

            int gamePos = ips.FindIndex(ip => ip.StartsWith(ServerInfo.ZtSubnetPrefix));
            if (gamePos <= 0) return result;

            // Maps each IPv4 address to the name of the VPN-like adapter that owns it, so
            // addresses of ordinary adapters, such as the LAN, are never reported.
            var owner = new Dictionary<string, string>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!IsVpnAdapter(nic))
                    continue;
                foreach (var u in nic.GetIPProperties().UnicastAddresses)
                    if (u.Address.AddressFamily == AddressFamily.InterNetwork)
                        owner[u.Address.ToString()] = nic.Name;
            }

            foreach (var ip in ips.Take(gamePos))
                if (owner.TryGetValue(ip, out var name))
                    result.Add((name, ip));
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Matched case-insensitively against the adapter name plus its description.
    /// </summary>
    private static readonly string[] VpnKeywords =
        { "Radmin", "Hamachi", "VPN", "TAP-Windows", "Tailscale", "WireGuard", "OpenVPN", "SoftEther", "Wintun" };

    private static bool IsVpnAdapter(NetworkInterface nic)
    {
        var key = nic.Name + " " + nic.Description;
        // ZeroTier adapters are excluded first, even when they also contain a keyword such as VPN.
        if (key.IndexOf("ZeroTier", StringComparison.OrdinalIgnoreCase) >= 0)
            return false;
        return VpnKeywords.Any(k => key.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>找不到服務代表連線元件沒裝過。</summary>
    public static bool IsInstalled()
    {
        try
        {
            // Any error while listing services is read as not installed.
            return ServiceController.GetServices().Any(s => s.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    public static async Task<bool> WaitForConnectedAsync(TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            // IsConnected blocks on adapter queries, so it runs on the thread pool, and the loop
            // polls about once a second.
            if (await Task.Run(IsConnected)) return true;
            await Task.Delay(1000);
        }
        // One last check after the deadline, so a connection that appeared during the final delay
        // still counts.
        return await Task.Run(IsConnected);
    }

    // ===== 安裝與加入（已提權 UAC 程序內執行）=====
    //
    // 這台電腦若是 Win7/Win8，連線用**舊鏡像**舊版安裝檔；否則用**最新鏡像**新版安裝檔。
    // 下載時回報 (已下載 bytes, 總 bytes)；總數未知時 total<=0。
    /// <summary>版本 &lt; 6.3 走舊檔，其餘走新檔。</summary>
    private static bool IsOldWindows
    {
        get
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                // A missing key or an unparsable value means not old, so the current installer is
                // used.
                return Version.TryParse(key?.GetValue("CurrentVersion") as string, out var v) && v < new Version(6, 3);
            }
            catch { return false; }
        }
    }

    public static async Task<string?> DownloadMsiAsync(IProgress<(long got, long total)>? progress)
    {
        // .NET Framework 預設不一定開 TLS1.2，會連不到。
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        // The download goes to a .part file and is renamed only after a full read, so dest never
        // holds a partial download.
        var dir = Path.Combine(Path.GetTempPath(), "WelbeLor");
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, "ZeroTierOne.msi");
        var part = dest + ".part";

        // 固定網址：ZeroTier 不改檔名也不換網址，靜默安裝是它的標準用法。
        var url = IsOldWindows ? ServerInfo.ZtMsiUrlLegacy : ServerInfo.ZtMsiUrl;

        // Timeout 管連線，ReadWriteTimeout 管收到一半斷線；非同步請求不會套用它們，改由 watchdog 逾時中止請求。
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 15000;
        req.ReadWriteTimeout = 30000;
        // The watchdog first covers the 15 s connection phase; when it fires, req.Abort makes the
        // pending call throw.
        using var watchdog = new CancellationTokenSource(req.Timeout);
        using var abort = watchdog.Token.Register(req.Abort);

        using (var http = (HttpWebResponse)await req.GetResponseAsync())
        {
            using var netStream = http.GetResponseStream()!;
            using var fs = new FileStream(part, FileMode.Create, FileAccess.Write);

            var total = http.ContentLength;
            var got = 0L;
            var buf = new byte[81920];
            var sw = Stopwatch.StartNew();

            int n;
            // Re-armed to 30 s before the first read and after every chunk, so the download aborts
            // only after 30 s without data.
            watchdog.CancelAfter(req.ReadWriteTimeout);
            while ((n = await netStream.ReadAsync(buf, 0, buf.Length)) > 0)
            {
                watchdog.CancelAfter(req.ReadWriteTimeout);
                await fs.WriteAsync(buf, 0, n);
                got += n;
                // Progress is reported at most about every 100 ms, plus once after the last read.
                if (sw.ElapsedMilliseconds > 100)
                {
                    progress?.Report((got, total));
                    sw.Restart();
                }
            }
            progress?.Report((got, total));

            // ContentLength is -1 when the server sends none; only a known length is checked
            // against the bytes read.
            if (total > 0 && got != total) throw new IOException("連線元件下載不完整");
        }

        // File.Move does not overwrite, so an earlier installer is removed first.
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(part, dest);
        return dest;
    }

    // 安裝＋加入網路需管理員權限，可能再跳一次 UAC。
    public static async Task<int> RunElevatedAsync(string msiPath)
    {
        // Restarts this same executable; the runas verb with shell execute is what brings up the
        // elevation prompt.
        var exe = System.Reflection.Assembly.GetEntryAssembly()!.Location;
        var psi = new ProcessStartInfo(exe, $"{SetupArg} \"{msiPath}\"")
        {
            Verb = "runas",
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(exe)!
        };

        Process p;
        // Win32 error 1223 is the cancelled result when the user declines the prompt; it becomes
        // ElevationCanceledException so callers can tell it apart from other failures.
        try { p = Process.Start(psi)!; }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new ElevationCanceledException();
        }
        using (p)
        {
            // The wait runs on the thread pool, so the caller's thread is not blocked.
            await Task.Run(p.WaitForExit);
            return p.ExitCode;
        }
    }

    public class ElevationCanceledException : Exception { }

    // 回傳 0=成功、其他=失敗；100000+x = msiexec 結束碼 x。
    public const int ExitOk = 0;
    public const int ExitInstallFailed = 10;
    public const int ExitServiceFailed = 11;
    public const int ExitNoAuthToken = 12;
    public const int ExitJoinFailed = 13;
    /// <summary>
    /// Example: msiexec exit code 1603 is returned as 101603, and ExitCodeMessage subtracts the
    /// base to show 1603.
    /// </summary>
    public const int MsiFailedBase = 100000;

    /// <summary>
    /// 安裝＋加入遊戲網路（以「管理員」程序執行，僅用於從啟動器 UAC 提權後）。
    ///
    /// 1. msiexec /qn /i 靜默安裝並留下安裝紀錄。
    /// 2. 啟動 ZeroTier 服務。
    /// 3. 等 authtoken.secret 出現。
    /// 4. 讀服務埠號（預設 9993）。
    /// 5. 對本機服務 POST 加入網路。
    /// </summary>
    public static int RunElevatedSetup(string? msiPath)
    {
        // 1. 先把客戶端裝起來。
        if (!string.IsNullOrEmpty(msiPath) && File.Exists(msiPath))
        {
            // The installer sits in the user's writable temp folder: it is held open against changes
            // until msiexec is done, and only a package whose signature Windows verifies as ZeroTier's
            // is installed.
            using var held = new FileStream(msiPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // An unknown publisher, or one whose name lacks ZeroTier, stops before msiexec runs.
            var publisher = RuntimeSupport.Publisher(msiPath);
            if (publisher == null || publisher.IndexOf("ZeroTier", StringComparison.OrdinalIgnoreCase) < 0)
                return ExitInstallFailed;
            // The verbose log is written next to the installer, and a retry writes to the same
            // path.
            var log = Path.Combine(Path.GetDirectoryName(msiPath)!, "zt_install.log");
            var code = RunMsiexec(msiPath, log);

            // 1618 = 另一個安裝程式正在跑；等它跑完再裝一次。
            if (code == 1618)
            {
                // Only one retry after 30 s; a second 1618 becomes MsiFailedBase plus 1618.
                Thread.Sleep(30000);
                code = RunMsiexec(msiPath, log);
            }

            // msiexec：0=成功；3010=需要重開機---客戶端仍會執行，繼續往下。
            if (code != 0 && code != 3010)
                return MsiFailedBase + code;
        }

        // 2. 啟動服務；起不來就回報失敗。
        if (!EnsureServiceRunning(TimeSpan.FromSeconds(30)))
            return ExitServiceFailed;

        // 3. 授權檔＝本機客戶端 API 的密鑰；等它出現。
        var authToken = WaitForFile(Path.Combine(ZtHome, "authtoken.secret"), TimeSpan.FromSeconds(60));
        // WaitForFile gives the trimmed contents or null after 60 s; both null and empty end here.
        if (string.IsNullOrEmpty(authToken)) return ExitNoAuthToken;

        // 4. 服務實際聽的埠。
        var port = 9993;
        try
        {
            // A missing or unreadable port file keeps 9993.
            if (int.TryParse(File.ReadAllText(Path.Combine(ZtHome, "zerotier-one.port")).Trim(), out var p)) port = p;
        }
        catch { }

        // 5. 加入遊戲的虛擬網路。本機 API 只認授權檔（X-ZT1-Auth），目標是 127.0.0.1:埠。
        //    只開 allowManaged，其他會動到路由或 DNS 的開關維持關閉。
        //    服務還沒準備好時請求會失敗，重試到成功或次數用完。
        var url = $"http://127.0.0.1:{port}/network/{ServerInfo.ZtNetworkId}";
        var body = Encoding.UTF8.GetBytes("{\"allowManaged\":true,\"allowGlobal\":false,\"allowDefault\":false,\"allowDNS\":false}");

        // Up to 40 attempts about one second apart before ExitJoinFailed.
        for (int i = 0; i < 40; i++)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                // No proxy, so the loopback request goes straight to the local service.
                req.Proxy = null;
                req.Timeout = 5000;
                req.ContentType = "application/json";
                req.Headers["X-ZT1-Auth"] = authToken!;
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                // Only 200 counts as joined; an error status throws inside GetResponse and leads
                // to the next attempt.
                using (var resp = (HttpWebResponse)req.GetResponse())
                    if (resp.StatusCode == HttpStatusCode.OK) return ExitOk;
            }
            catch
            {
            }
            Thread.Sleep(1000); // 服務起來之前連線會被拒，等它
        }
        return ExitJoinFailed;
    }

    private static int RunMsiexec(string msiPath, string logPath)
    {
        var psi = new ProcessStartInfo("msiexec.exe",
            $"/i \"{msiPath}\" /qn /norestart /l*v \"{logPath}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Blocks until msiexec exits and hands back its exit code unchanged.
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        return p.ExitCode;
    }

    private static bool EnsureServiceRunning(TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            // 每輪重建：ServiceController 內部快取狀態，固定實例在 Start() 之後不會刷新。
            try
            {
                using var sc = new ServiceController(ServiceName);
                sc.Refresh();
                if (sc.Status == ServiceControllerStatus.Running) return true;
                // Start is called only from Stopped; a pending state is just waited on.
                if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();

                var left = timeout - sw.Elapsed;
                // Waits only for what is left of the overall timeout; when it runs out,
                // WaitForStatus throws the timeout caught below.
                if (left > TimeSpan.Zero) sc.WaitForStatus(ServiceControllerStatus.Running, left);
                if (sc.Status == ServiceControllerStatus.Running) return true;
            }
            catch (InvalidOperationException) { }   // 服務還沒登錄
            catch (System.ServiceProcess.TimeoutException) { }

            Thread.Sleep(1000);
        }
        return false;
    }

    private static string? WaitForFile(string path, TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            try
            {
                if (File.Exists(path))
                {
                    // A file that is still empty, or that cannot be read yet, is tried again after
                    // a second.
                    var s = File.ReadAllText(path).Trim();
                    if (s.Length > 0) return s;
                }
            }
            catch { }
            Thread.Sleep(1000);
        }
        return null;
    }

    // 依 exit code 給玩家看得懂的原因。
    public static string ExitCodeMessage(int code)
    {
        // Codes above the base are msiexec results; the rest are this class's own constants.
        if (code > MsiFailedBase)
        {
            var x = code - MsiFailedBase;
            var hint = x switch
            {
                1618 => "有其他程式正在安裝，請稍後再試",
                1603 => "可能是舊版 ZeroTier 沒移除乾淨",
                1638 => "電腦裡已安裝其他版本的 ZeroTier",
                1625 => "被系統原則擋下",
                _ => "請把錯誤碼回報給管理員"
            };
            return $"連線元件安裝失敗：{hint}（錯誤碼 {x}）";
        }
        // An unrecognized code falls to the last text, which shows the number.
        return code switch
        {
            ExitInstallFailed => "連線元件安裝失敗",
            ExitServiceFailed => "連線服務無法啟動",
            ExitNoAuthToken => "找不到連線服務的授權檔",
            ExitJoinFailed => "加入遊戲網路失敗",
            _ => $"加入遊戲網路失敗（代碼 {code}）"
        };
    }
}
