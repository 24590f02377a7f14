/*
 * Keeps a game launcher's executable current, checks that the 32-bit C++ runtime libraries the
 * game needs are present, and adds a repair and diagnostics window to the launcher's UI.
 * MaybeUpdate reads a manifest from an internal server and then a public one, checks size, hashes
 * and Authenticode publisher, and swaps the running executable for the download. The launcher
 * panel is reached only through reflection on its private fields and methods, and is held by a
 * weak reference that Attach sets, so the panel-dependent buttons work only after Attach has run.
 * Ready gates game start on the runtime check and starts either a package download or an elevated
 * install, with the static repairing flag blocking overlapping installs. Observe records the
 * started game, and its exit feeds the session tracker and crash diagnostics, while Log appends to
 * one per-run file under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;


public static class RuntimeSupport
{
    public const string RuntimeRelativePath = @"_Runtime\VCppAIO-Nov2026";
    public const string DownloadUrl = "https://www.techpowerup.com/download/visual-c-redistributable-runtime-package-all-in-one/";

    static readonly object Gate = new object();
    /// <summary>
    /// Computed once when the type initializes, so every Log call in one launcher process appends
    /// to the same timestamped file.
    /// </summary>
    static readonly string LogName = "cso-startup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log";
    /// <summary>啟動器選到的遊戲 exe（供相容模式按鈕使用）</summary>
    public static string LastGameExe = "";
    /// <summary>
    /// Set only while InstallKnown runs an install, so Ready and a second InstallKnown call return
    /// early instead of starting another elevated installer.
    /// </summary>
    static bool repairing;
    /// <summary>
    /// Weak, so this static class does not keep a closed launcher panel alive. Target turns null
    /// once the panel is collected, and callers fall back to LastGameExe or
    /// CrashDiagnostics.LastFolder.
    /// </summary>
    static WeakReference currentPanel;
    /// <summary>內網更新伺服器位址：環境變數 LAUNCHER_SERVER，未設定時用 203.0.113.10。</summary>
    internal static readonly string Server = Environment.GetEnvironmentVariable("LAUNCHER_SERVER") ?? "203.0.113.10";

    // ---------------- 啟動器自我更新 ----------------

    /// <summary>清單格式：每行「檔名|檔案大小(bytes)|MD5」，可選第 4 欄 SHA256。</summary>
    public static bool MaybeUpdate()
    {
        // Skips the self-update when the launcher is started with "--snap" or with any argument
        // ending in "-setup".
        if (Environment.GetCommandLineArgs().Any(x => x == "--snap" || x.EndsWith("-setup", StringComparison.Ordinal))) return false;
        string current = Assembly.GetEntryAssembly().Location;
        Version running = Assembly.GetEntryAssembly().GetName().Version;
        // 內網先試；公開清單兜底。
        string[,] sources = {
            {"http://" + Server + ":30055/manifest.txt", "http://" + Server + ":30055/files/CydaNo.exe"},
            {"https://launcher.example/download/launcher-manifest.txt", "https://launcher.example/download/CydaNo.exe"},
        };
        // Tries each source in order. An exception moves on to the next source, while finding the
        // current file already matching returns false at once without trying the rest.
        for (int s = 0; s < sources.GetLength(0); s++)
            try
            {
                // The download goes beside the running executable, so the later File.Move stays on
                // the same volume; the catch block deletes it on any failure.
                string temp = current + ".bootstrap-download";
                var request = (HttpWebRequest)WebRequest.Create(sources[s, 0]);
                request.Proxy = null; request.Timeout = 3000; request.ReadWriteTimeout = 3000;
                string manifest;
                using (WebResponse response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream())) manifest = reader.ReadToEnd();
                // Picks the first manifest row with at least three fields whose name matches the
                // executable. Each row is trimmed first, so "\r\n" line endings still parse.
                var fields = manifest.Split('\n').Select(x => x.Trim().Split('|'))
                    .FirstOrDefault(x => x.Length >= 3 && x[0].Equals("CydaNo.exe", StringComparison.OrdinalIgnoreCase));
                long wantBytes;
                // A missing row, an unparsable size, or a size outside 100000–20000000 bytes skips
                // this source. For example "15360000" passes, while "50000" moves on to the next
                // server.
                if (fields == null || !long.TryParse(fields[1], out wantBytes) || wantBytes < 100000 || wantBytes > 20000000) continue;
                using (MD5 md5 = MD5.Create())
                using (FileStream cur = File.OpenRead(current))
                    if (cur.Length == wantBytes && BitConverter.ToString(md5.ComputeHash(cur)).Replace("-", "").Equals(fields[2], StringComparison.OrdinalIgnoreCase)) return false;
                request = (HttpWebRequest)WebRequest.Create(sources[s, 1]);
                request.Proxy = null; request.Timeout = 10000; request.ReadWriteTimeout = 10000;
                using (WebResponse response = request.GetResponse())
                using (var output = File.Create(temp)) response.GetResponseStream().CopyTo(output);
                using (MD5 md5 = MD5.Create())
                using (FileStream download = File.OpenRead(temp))
                    if (download.Length != wantBytes || !BitConverter.ToString(md5.ComputeHash(download)).Replace("-", "").Equals(fields[2], StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Launcher update integrity mismatch");
                // 清單若帶第 4 欄 SHA256，再校驗一次。
                if (fields.Length >= 4 && fields[3].Length == 64)
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream download = File.OpenRead(temp))
                        if (!BitConverter.ToString(sha.ComputeHash(download)).Replace("-", "").Equals(fields[3], StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Launcher SHA256 mismatch");
                // 清單與檔案走同一條未驗證的連線：新檔還要有 Windows 驗證有效的簽章，且發行者與執行中的登入器相同。
                string publisher = Publisher(temp);
                // Publisher returns null for unsigned or unverifiable files, so a download with no
                // valid signature fails here even if the running file is also unsigned.
                if (publisher == null || publisher != Publisher(current)) throw new IOException("Launcher signature mismatch");
                // Refuses to replace the running file with an equal or older assembly version,
                // which prevents a downgrade from a stale manifest.
                if (AssemblyName.GetAssemblyName(temp).Version <= running) { File.Delete(temp); return false; }
                string old = current + ".old";
                // File.Move throws when the destination exists, so a .old file left from an
                // earlier update is removed first.
                if (File.Exists(old)) File.Delete(old);
                // The running executable is renamed rather than overwritten. If moving the
                // download into place fails, the original is moved back before rethrowing, so the
                // launcher path keeps a working file.
                File.Move(current, old);
                try { File.Move(temp, current); }
                catch { File.Move(old, current); throw; }
                // Starts the replaced executable through the shell. Returning true tells the
                // caller that a new instance is running.
                Process.Start(new ProcessStartInfo(current) { WorkingDirectory = Path.GetDirectoryName(current), UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                Log("Bootstrap update unavailable=" + ex.GetType().Name);
                try { string temp = current + ".bootstrap-download"; if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        return false;
    }

    /// <summary>
    /// Managed mirror of the native WINTRUST_FILE_INFO. cbStruct is filled from its own marshaled
    /// size, which the native call uses to tell the structure version.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    class WinTrustFileInfo
    {
        public int cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo));
        public IntPtr pcwszFilePath, hFile, pgKnownSubject;
    }

    /// <summary>
    /// Managed mirror of WINTRUST_DATA, and the field order must match the native layout exactly.
    /// As a class it is marshaled by reference, which supplies the pointer that WinVerifyTrust
    /// expects. The fields that are not set stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    class WinTrustData
    {
        public int cbStruct = Marshal.SizeOf(typeof(WinTrustData));
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public int dwUIChoice = 2, fdwRevocationChecks, dwUnionChoice = 1;   // WTD_UI_NONE、WTD_CHOICE_FILE
        public IntPtr pFile;
        public int dwStateAction;
        public IntPtr hWVTStateData;
        public string pwszURLReference;
        public int dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, WinTrustData data);

    /// <summary>檔案的 Authenticode 簽章經 Windows 驗證有效時，回傳簽署者（憑證的 Subject）；沒簽、簽章無效或無法驗證時回傳 null。</summary>
    public static string Publisher(string file)
    {
        // The path string and the structure both live in unmanaged memory because WinTrustFileInfo
        // stores raw pointers. The finally block frees both allocations.
        WinTrustFileInfo info = new WinTrustFileInfo { pcwszFilePath = Marshal.StringToHGlobalUni(file) };
        IntPtr pointer = Marshal.AllocHGlobal(info.cbStruct);
        try
        {
            // fDeleteOld is false because the freshly allocated block holds no earlier structure
            // to release.
            Marshal.StructureToPtr(info, pointer, false);
            // WINTRUST_ACTION_GENERIC_VERIFY_V2
            if (WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE"), new WinTrustData { pFile = pointer }) != 0) return null;
            // This runs only after WinVerifyTrust returned 0, meaning success. Any exception, such
            // as one raised for a file without a signature, falls to the catch and yields null.
            return X509Certificate.CreateFromSignedFile(file).Subject;
        }
        catch { return null; }
        finally { Marshal.FreeHGlobal(pointer); Marshal.FreeHGlobal(info.pcwszFilePath); }
    }


    /// <summary>
    /// Reads the embedded "runtime-files.txt" resource as lines of "relative name|sha256" and drops
    /// blank lines. Names are keyed case-insensitively, so a duplicate name or a line without '|'
    /// throws, and PackageValid turns that into false.
    /// </summary>
    static Dictionary<string,string> Hashes()
    {
        using (Stream stream = typeof(RuntimeSupport).Assembly.GetManifestResourceStream("runtime-files.txt"))
        using (StreamReader reader = new StreamReader(stream))
        return reader.ReadToEnd().Split(new[]{'\r','\n'}, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('|'))
            .ToDictionary(x => x[0], x => x[1], StringComparer.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Takes the folder paths as parameters so the check can be run against any directory pair.
    /// Installed passes the real 32-bit system folder and WinSxS.
    /// </summary>
    public static bool RuntimeFilesPresent(string system, string winsxs)
    {
        // All nine of these must sit directly in the system folder; if any one is missing, the
        // check fails without looking further.
        string[] required = {"msvcr100.dll","msvcp100.dll","msvcr110.dll","msvcp110.dll","msvcr120.dll","msvcp120.dll","vcruntime140.dll","msvcp140.dll","ucrtbase.dll"};
        if (required.Any(x => !File.Exists(Path.Combine(system, x)))) return false;
        // The 8.0 and 9.0 runtimes may live only in side-by-side storage. For "80", both DLLs in
        // the system folder pass; otherwise some x86_microsoft.vc80.crt_* folder under WinSxS must
        // hold both msvcr80.dll and msvcp80.dll.
        foreach (string major in new[]{"80","90"})
        {
            if (File.Exists(Path.Combine(system, "msvcr" + major + ".dll")) && File.Exists(Path.Combine(system, "msvcp" + major + ".dll"))) continue;
            if (!Directory.Exists(winsxs) || !Directory.EnumerateDirectories(winsxs, "x86_microsoft.vc" + major + ".crt_*").Any(d => File.Exists(Path.Combine(d, "msvcr" + major + ".dll")) && File.Exists(Path.Combine(d, "msvcp" + major + ".dll")))) return false;
        }
        return true;
    }

    public static bool Installed()
    {
        try
        {
            // SystemX86 is SysWOW64 on 64-bit Windows and System32 on 32-bit Windows, which
            // matches the 32-bit runtimes the game loads.
            string system = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
            string winsxs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "WinSxS");
            return RuntimeFilesPresent(system, winsxs);
        }
        catch { return false; }
    }

    /// <summary>執行階段已齊全時，從更新清單略過修復套件的檔案。</summary>
    public static string FilterForInstalled(string manifest, bool installed)
    {
        // When the runtime is missing, the manifest is returned unchanged, so the update pass also
        // downloads the repair package.
        if (!installed) return manifest;
        // Slashes are normalized to backslashes and leading spaces are trimmed before the prefix
        // test, so both "a/b" and "a\b" manifest paths under the package folder are dropped. Other
        // lines keep their order.
        return string.Join("\n", manifest.Split('\n')
            .Where(line => !line.Replace('/', '\\').TrimStart().StartsWith("CydaNo\\_Runtime\\VCppAIO-Nov2026\\", StringComparison.OrdinalIgnoreCase)));
    }

    public static string FilterManifest(string manifest)
    {
        return FilterForInstalled(manifest, Installed());
    }

    static string GameDir(object panel)
    {
        // Reads the panel's private "cfg" field and then its "GameDir" field. A missing field
        // yields null and a NullReferenceException that the caller must handle.
        object cfg = panel.GetType().GetField("cfg", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(panel);
        return (string)cfg.GetType().GetField("GameDir", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(cfg);
    }

    /// <summary>Windows 相容性設定（目前使用者）的登錄路徑。</summary>
    public const string CompatKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

    public static bool PackageValid(string directory)
    {
        // Every file listed in the resource must exist under directory, and its lowercase SHA256
        // hex must equal the listed value exactly. A missing file throws and returns false, and an
        // empty list returns true.
        try { foreach (var file in Hashes()) using (SHA256 sha=SHA256.Create()) using (FileStream stream=File.OpenRead(Path.Combine(directory,file.Key))) if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant()!=file.Value) return false; return true; }
        catch { return false; }
    }

    /// <summary>執行階段齊全才放行開始遊戲；否則下載或安裝修復套件。</summary>
    public static bool Ready(object panel)
    {
        // CoreRepair's own check runs first. Ready returns true only when it passes and
        // Installed() also holds; every repair path returns false, so the user presses start again
        // afterwards.
        if (!CoreRepair.Ready(panel, GameDir(panel))) return false;
        if (Installed()) return true;
        if (repairing) return false;
        string directory = Path.Combine(GameDir(panel), RuntimeRelativePath);
        Window owner = Window.GetWindow((DependencyObject)panel);
        if (!PackageValid(directory))
        {
            MessageBox.Show(owner, "偵測到缺少 Visual C++ 執行階段，將檢查並下載修復元件。完成後請再按開始遊戲。", "CydaNo 修復元件");
            // Clearing the panel's private updateChecked flag before invoking its RunUpdateAsync
            // makes the update run again. Because Installed() is false at this point,
            // FilterForInstalled keeps the package lines in the manifest.
            panel.GetType().GetField("updateChecked", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(panel, false);
            panel.GetType().GetMethod("RunUpdateAsync", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel, null);
            return false;
        }
        InstallKnown(owner, directory);
        return false;
    }

    /// <summary>
    /// async void so Ready can return at once. Work after the await resumes on the UI thread, which
    /// lets MessageBox use owner.
    /// </summary>
    static async void InstallKnown(Window owner, string directory)
    {
        // Checks the flag again because the confirmation dialog runs a message loop. The flag is
        // set only after the user confirms, and the finally block clears it.
        if (repairing || MessageBox.Show(owner, "偵測到缺少 Visual C++ 執行階段。修復套件已下載到遊戲資料夾，是否現在以管理員權限安裝？安裝完成後請再按開始遊戲。", "CydaNo 修復元件", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
        repairing = true;
        try
        {
            // Hashes the package again just before running it, because files may have changed
            // since Ready checked them.
            if (!PackageValid(directory)) throw new IOException("修復套件驗證失敗，請重新檢查更新。");
            // The "runas" verb raises the Windows elevation prompt and works only with
            // UseShellExecute set to true.
            var psi = new ProcessStartInfo(Path.Combine(directory, "install_all.bat")) { WorkingDirectory = directory, UseShellExecute = true, Verb = "runas" };
            var process = Process.Start(psi);
            if (process == null) throw new IOException("未能啟動安裝程式。");
            using (process)
            {
                // Waits on a pool thread so the launcher window keeps responding while the
                // installer runs.
                await Task.Run(process.WaitForExit);
                // Success is judged by the file check rather than the exit code, and the exit code
                // is only logged.
                bool ok = Installed();
                Log("AIO finished; exitCode=" + process.ExitCode + "; runtimeFilesPresent=" + ok);
                MessageBox.Show(owner, ok ? "執行階段檢查通過，請再按開始遊戲。" : "安裝程序已結束，但執行階段檢查尚未通過。請查看安裝結果；若要求重開機，請儲存工作後自行重開。", "CydaNo 修復元件");
            }
        }
        catch (System.ComponentModel.Win32Exception error) { MessageBox.Show(owner, error.NativeErrorCode == 1223 ? "已取消管理員權限要求。" : error.Message); }
        catch (Exception error) { MessageBox.Show(owner, error.Message); }
        finally { repairing = false; }
    }

    // ---------------- 啟動診斷 ----------------

    public static string Describe(Exception error)
    {
        // GetBaseException walks InnerException down to the innermost error, whose message is
        // usually the most specific. The full chain with stack traces goes to the log.
        Exception focus = error.GetBaseException();
        Log("Launcher exception=" + error);
        return focus.Message + "\n\n詳細紀錄：" + LogDirectory;
    }

    public static string LogDirectory {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelbeLor", "CSO", "啟動診斷"); }
    }

    public static void Log(string text)
    {
        try
        {
            // Gate serializes appends from the UI thread and from Observe's background watcher.
            // Any I/O failure is swallowed so logging cannot break the caller.
            lock (Gate)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(Path.Combine(LogDirectory, LogName), DateTimeOffset.Now.ToString("o") + " " + text + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }

    public static void Observe(Process game)
    {
        // A null process gets logged and the method returns, so no watcher starts and no
        // LastFolder or LastExitCode is recorded.
        if (game == null) { Log("Process.Start returned null"); return; }
        CrashDiagnostics.LastFolder = Path.GetDirectoryName(game.StartInfo.FileName);
        // Relative start paths are resolved against the start info's working directory, so
        // CompatEnabled and SetCompat look up the same full path that the registry value uses.
        try { LastGameExe = Path.IsPathRooted(game.StartInfo.FileName) ? game.StartInfo.FileName : Path.Combine(game.StartInfo.WorkingDirectory, game.StartInfo.FileName); }
        catch { }
        Log("Launcher=1.3.8; game PID=" + game.Id + "; OS=" + Environment.OSVersion.VersionString + "; OS64=" + Environment.Is64BitOperatingSystem + "; compat=" + (CompatEnabled(LastGameExe) ? "WIN7RTM" : "off"));
        // Stays at -1 until the watcher stores the real exit code, so button ④ can report on a
        // game that is still running.
        CrashDiagnostics.LastExitCode = -1;
        long sessionTicks = game.StartTime.ToUniversalTime().Ticks;
        try { SessionTracker.Launch(game, CrashDiagnostics.LastFolder); }
        catch (Exception ex) { Log("Session watcher unavailable=" + ex.GetType().Name); }
        // The watcher runs on a pool thread and blocks there until the game exits. Its exceptions
        // are only logged, because nothing awaits this task.
        Task.Run(() =>
        {
            try
            {
                game.WaitForExit();
                CrashDiagnostics.LastExitCode = game.ExitCode;
                SessionTracker.End(Path.GetDirectoryName(game.StartInfo.FileName), sessionTicks, game.ExitCode);
                // The cast to uint prints negative codes as unsigned hex. For example, an exit
                // code of -1 is logged as 0xFFFFFFFF.
                Log("Game session ended; exitCode=0x" + ((uint)game.ExitCode).ToString("X8"));
                // Only non-zero exits go to the crash diagnostics, along with a fresh runtime
                // check.
                if (game.ExitCode != 0) CrashDiagnostics.OnFailure(Path.GetDirectoryName(game.StartInfo.FileName), game.ExitCode, Installed());
            }
            catch (Exception ex) { Log("Startup observation error=" + ex.GetType().Name); }
        });
    }

    static bool IsWin7Token(string t) { return t.Equals("WIN7RTM", StringComparison.OrdinalIgnoreCase); }

    /// <summary>查目前這個 exe 是否已設 Windows 7 相容模式。</summary>
    public static bool CompatEnabled(string exe)
    {
        try
        {
            if (string.IsNullOrEmpty(exe)) return false;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(CompatKey))
            {
                // The value name is the executable's full path, and its data is space-separated
                // tokens. For example, "~ WIN7RTM HIGHDPIAWARE" splits into three tokens and
                // returns true.
                string v = key == null ? null : key.GetValue(Path.GetFullPath(exe)) as string;
                return v != null && v.Split(' ').Any(IsWin7Token);
            }
        }
        catch { return false; }
    }

    /// <summary>設定/移除 Windows 相容性「以 Windows 7 相容方式執行」（HKCU，不碰 HKLM）。</summary>
    public static bool SetCompat(string exe, bool on)
    {
        // Fails early with a readable message. ActionButton shows it to the user instead of
        // letting it escape.
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) throw new IOException("找不到遊戲執行檔，請先選擇遊戲資料夾或按一次開始遊戲。");
        exe = Path.GetFullPath(exe);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(CompatKey))
        {
            string old = key.GetValue(exe) as string;
            string[] parts = (old ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Keeps the other compatibility flags and drops "~" and any existing Windows 7 token,
            // so that token is never duplicated. When turned on it goes to the front. For example,
            // "~ HIGHDPIAWARE" becomes "~ WIN7RTM HIGHDPIAWARE", and turning off "~ WIN7RTM"
            // leaves nothing, so the value is deleted.
            List<string> kept = parts.Where(t => t != "~" && !IsWin7Token(t)).ToList();
            if (on) kept.Insert(0, "WIN7RTM");
            if (kept.Count == 0) { if (old != null) key.DeleteValue(exe, false); }
            else key.SetValue(exe, "~ " + string.Join(" ", kept), RegistryValueKind.String);
            Log("Compat mode " + (on ? "on" : "off") + "; previous=" + (old ?? "none"));
        }
        // Reads the registry back, so the caller gets the state actually stored rather than the
        // state it asked for.
        return CompatEnabled(exe);
    }

    /// <summary>取目前的遊戲 exe：優先啟動器面板的 GameExe，其次 LastGameExe。</summary>
    static string CompatTarget()
    {
        try
        {
            object p = currentPanel == null ? null : currentPanel.Target;
            if (p != null)
            {
                // The panel's cfg.GameExe may be relative, in which case it is combined with
                // GameDir. Any reflection failure falls through to the exe recorded by Observe.
                object cfg = p.GetType().GetField("cfg", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p);
                string rel = (string)cfg.GetType().GetField("GameExe", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(cfg);
                if (!string.IsNullOrEmpty(rel)) return Path.IsPathRooted(rel) ? rel : Path.Combine(GameDir(p), rel);
            }
        }
        catch { }
        return LastGameExe;
    }

    static string CompatLabel(bool on) { return "⑤ 相容模式（Windows 7）：" + (on ? "已開啟　→ 按此關閉" : "已關閉　→ 按此開啟"); }

    public static void Attach(object instance)
    {
        try
        {
            currentPanel = new WeakReference(instance);
            // The field is looked up by name. If the field or its Panel is missing, no repair
            // button is added, but the registration link is still tried below.
            FieldInfo advPanel = instance.GetType().GetField("AdvPanel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Panel panel = advPanel == null ? null : advPanel.GetValue(instance) as Panel;
            // Compares by button Name, so calling Attach again on the same panel does not add a
            // second button.
            if (panel == null || panel.Children.OfType<Button>().Any(b => b.Name == "CsoRuntimeRepair")) return;

            var repair = new Button { Name = "CsoRuntimeRepair", Content = "修復元件／啟動診斷", Height = 34, Margin = new Thickness(0, 0, 0, 12) };
            repair.Click += (object s, RoutedEventArgs e) => Show(Window.GetWindow((DependencyObject)instance));
            // Inserting at index 0 places the button at the top of the advanced panel.
            panel.Children.Insert(0, repair);
            Log("CSO runtime support initialized.");
        }
        catch (Exception ex) { Log("Repair UI unavailable=" + ex.GetType().Name); }
        // Runs outside the try, so the link is attempted even when adding the repair button
        // failed.
        AttachRegisterLink(instance);
    }

    /// <summary>官網註冊帳號頁。</summary>
    public const string RegisterUrl = "https://launcher.example/#register";

    static void AttachRegisterLink(object instance)
    {
        try
        {
            FrameworkElement play = instance.GetType().GetField("PlayButton", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(instance) as FrameworkElement;
            Panel host = play == null ? null : play.Parent as Panel;
            // The link goes into the panel that contains the play button. A missing host or an
            // existing element with the same Name stops this step, which keeps repeated calls from
            // adding duplicates.
            if (host == null || host.Children.OfType<FrameworkElement>().Any(c => c.Name == "CsoRegisterLink")) return;

            var link = new Hyperlink(new Run("還沒有帳號？到官網註冊 →")) { Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xC4, 0x78)), TextDecorations = null, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "CSO 使用官網帳號登入\nhttps://launcher.example/#register" };
            link.Click += (object s, RoutedEventArgs e) =>
            {
                // Opening a URL needs UseShellExecute so the default browser handles it. On
                // failure the address is shown for copying.
                try { Process.Start(new ProcessStartInfo(RegisterUrl) { UseShellExecute = true }); Log("Register link opened."); }
                catch (Exception ex) { MessageBox.Show("無法開啟瀏覽器，請自行前往：\n" + RegisterUrl + "\n\n" + ex.Message, "CydaNo 註冊帳號"); }
            };
            link.MouseEnter += (object s, System.Windows.Input.MouseEventArgs e) => link.TextDecorations = TextDecorations.Underline;
            link.MouseLeave += (object s, System.Windows.Input.MouseEventArgs e) => link.TextDecorations = null;

            var label = new TextBlock(link) { Name = "CsoRegisterLink", FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
            // Inserting at the play button's index plus one puts the link directly below it in the
            // host panel.
            host.Children.Insert(host.Children.IndexOf(play) + 1, label);
        }
        catch (Exception ex) { Log("Register link unavailable=" + ex.GetType().Name); }
    }

    static Button ActionButton(string text, Action action)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 5, 0, 5), HorizontalContentAlignment = HorizontalAlignment.Left };
        // Exceptions from the action become a warning box instead of escaping the click handler.
        button.Click += delegate { try { action(); } catch (Exception ex) { MessageBox.Show(ex.Message, "CydaNo 修復元件", MessageBoxButton.OK, MessageBoxImage.Warning); } };
        return button;
    }

    public static void Show(Window owner)
    {
        var w = new Window { Title = "CydaNo｜修復元件與啟動診斷", Width = 570, SizeToContent = SizeToContent.Height, MaxHeight = 680, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = owner, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(28, 33, 39)), Foreground = System.Windows.Media.Brushes.White };
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "遊戲無法開啟或啟動後結束", FontSize = 21, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { Text = "登入器會自動檢查 CSO 所需的 32 位元執行階段；缺少時才下載 AIO 到遊戲資料夾的 _Runtime 內。按開始遊戲時可確認安裝，並顯示 Windows 管理員權限提示。\n\n這是執行階段修復方式；無法保證解決所有連線或閃退問題。", TextWrapping = TextWrapping.Wrap, LineHeight = 23 });
        // Uses the panel from Attach. If the panel has been collected or Attach never ran, the
        // user is sent back to the settings page instead of calling Ready.
        panel.Children.Add(ActionButton("① 自動檢查／下載並安裝 Visual C++", delegate { var csoPanel = currentPanel == null ? null : currentPanel.Target; if (Installed()) MessageBox.Show(w, "執行階段檔案已齊全，本次略過下載。若仍閃退，請回報啟動診斷檔。"); else if (csoPanel != null) Ready(csoPanel); else MessageBox.Show(w, "請回到 CSO 的進階設定後再試。"); }));
        panel.Children.Add(ActionButton("TechPowerUp 原始下載頁（手動修復）", delegate { Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true }); }));
        panel.Children.Add(ActionButton("② 手動安裝已解壓的 AIO 套件（install_all.bat）", delegate { RunInstaller(w); }));
        panel.Children.Add(ActionButton("③ 開啟啟動診斷資料夾", delegate { Directory.CreateDirectory(LogDirectory); Process.Start(new ProcessStartInfo("explorer.exe", "\"" + LogDirectory + "\"") { UseShellExecute = true }); }));
        panel.Children.Add(ActionButton("④ 自動檢查並送出診斷", delegate
        {
            // Falls back to the folder Observe recorded when no live panel is available. An empty
            // folder means neither source has a path yet.
            var csoPanel = currentPanel == null ? null : currentPanel.Target; string gameDir = csoPanel == null ? CrashDiagnostics.LastFolder : GameDir(csoPanel);
            if (string.IsNullOrEmpty(gameDir)) MessageBox.Show(w, "請先選擇遊戲資料夾或按一次開始遊戲。");
            else CrashDiagnostics.OnFailure(gameDir, CrashDiagnostics.LastExitCode, Installed());
        }));
        // Declared before its creation so the click handler can capture the variable and relabel
        // this same button.
        Button compat = null;
        compat = ActionButton(CompatLabel(CompatEnabled(CompatTarget())), delegate
        {
            string target = CompatTarget();
            // Reads the current state before toggling, so the button reflects the registry even if
            // the state was changed elsewhere.
            bool on = !CompatEnabled(target);
            bool now = SetCompat(target, on);
            compat.Content = CompatLabel(now);
            MessageBox.Show(w, now ? "已設定 cstrike-online.exe 以 Windows 7 相容模式執行。\n請關閉此視窗後按「開始遊戲」再試。\n\n若沒有改善，可再按一次關閉。" : "已關閉相容模式，遊戲會用一般方式開啟。", "CydaNo 相容模式");
        });
        panel.Children.Add(compat);
        panel.Children.Add(new TextBlock { Text = "仍無法啟動：按「④ 自動檢查並送出診斷」，確認送出後把回報編號交給管理員。會檢查退出碼、必要檔案與 Windows 故障模組；不收帳密、電腦名稱、完整路徑或遊戲啟動參數。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 10), LineHeight = 22 });
        panel.Children.Add(new TextBlock { Text = "若懷疑 Windows 系統檔損毀，可自行以管理員開啟命令提示字元，執行 sfc /scannow。依掃描結果決定是否重新啟動電腦。", TextWrapping = TextWrapping.Wrap, LineHeight = 22 });
        panel.Children.Add(ActionButton("關閉", delegate { w.Close(); }));
        w.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Shown modally with its owner, so the launcher window stays blocked until this dialog
        // closes.
        w.ShowDialog();
    }

    /// <summary>手動選擇已解壓的 AIO 套件，以管理員權限執行 install_all.bat。</summary>
    static async void RunInstaller(Window owner)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "選擇剛從 TechPowerUp 下載並解壓的 install_all.bat", Filter = "AIO 安裝檔 (install_all.bat)|install_all.bat", CheckFileExists = true, Multiselect = false };
        if (dialog.ShowDialog(owner) != true) return;
        string file = Path.GetFullPath(dialog.FileName);
        if (!string.Equals(Path.GetFileName(file), "install_all.bat", StringComparison.OrdinalIgnoreCase)) { MessageBox.Show(owner, "請選擇 install_all.bat。"); return; }
        // At least one .exe must sit beside the script, which catches a ZIP that was opened but
        // never fully extracted.
        if (!Directory.EnumerateFiles(Path.GetDirectoryName(file), "*.exe").Any()) { MessageBox.Show(owner, "找不到套件內的安裝程式，請先完整解壓縮 ZIP。"); return; }
        if (MessageBox.Show(owner, "請確認這是剛從 TechPowerUp 下載的原始 AIO 套件。接下來會顯示 Windows 管理員權限提示並執行 install_all.bat。請先結束遊戲，依安裝程式畫面操作。", "安裝 Visual C++ 執行階段", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
        // Disabled only after every check has passed, so the early returns above leave the window
        // usable. The finally block re-enables it after the installer ends or fails.
        owner.IsEnabled = false;
        try
        {
            var psi = new ProcessStartInfo(file) { WorkingDirectory = Path.GetDirectoryName(file), UseShellExecute = true, Verb = "runas" };
            Process process = Process.Start(psi);
            if (process == null) throw new IOException("未能啟動安裝程式。");
            using (process)
            {
                await Task.Run(process.WaitForExit);
                // Unlike InstallKnown, this path does not run Installed() after the script, so the
                // log and message make no claim that the install succeeded.
                Log("AIO script finished; exitCode=" + process.ExitCode + "; package installation not independently verified.");
                MessageBox.Show(owner, "安裝視窗已結束。請確認套件安裝結果，重新開啟登入器再試。若安裝程式要求重開機，請先儲存工作再自行重開。", "CydaNo 修復元件");
            }
        }
        catch (System.ComponentModel.Win32Exception error) { if (error.NativeErrorCode == 1223) MessageBox.Show(owner, "已取消管理員權限要求，未安裝元件。"); else MessageBox.Show(owner, error.Message); }
        catch (Exception error) { MessageBox.Show(owner, error.Message); }
        finally { owner.IsEnabled = true; }
    }
}
