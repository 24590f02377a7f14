/*
 * Holds the launcher's settings, which are stored as key=value lines in launcher.ini beside the
 * executable. The constructor picks default game paths from Updater. Load then overlays values
 * read from the file, skipping blank lines, comments and paths that cannot be used. Load ends by
 * calling ApplyVersionDirs, which pushes the chosen client folders into static overrides on
 * Updater and Versions, so loading also changes those globals. Derived properties combine the
 * stored choices with SystemProfile detection to decide performance mode and the renderer, and
 * Save writes the fields back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GCLauncher
{
    // 登入器自己寫的設定檔 launcher.ini,寫到執行檔旁。
    public class LauncherConfig
    {
        public string GameExe;           // main.exe 路徑
        public string GameDir;           // 遊戲客戶端資料夾
        public GameVersion Version;      // 要玩的版本(五/二代)
        public string Voice;             // GC 客戶端 voice 目錄名,null = 中文
        public bool? PerformanceChoice;  // 使用者的選擇:null = 自動(偵測),true/false = 強制開關
        public bool PerformanceAutoFailed;
        public bool FirewallDeclined;    // 使用者按過「不開放防火牆」
        public bool? S2FullScreen;
        public Renderer? AltRenderer;    // 使用者手動選的替代渲染(null = 走自動推薦)
        public bool VersionChosen;       // 設定檔裡是否已有版本選擇
        public string S5Dir;             // 使用者指定的五代客戶端資料夾(null = 預設)
        public string S2Dir;             // 使用者指定的二代客戶端資料夾

        public bool CloseOnLaunch = true;  // 啟動遊戲時關閉登入器(預設開啟;使用者可關)
        public string S2WindowSize = "auto"; // S2 窗口大小模式

        // 遊戲內文字大小,預設 12。
        public int S5FontSize = 12;

        // 效能模式是否生效:需支援 Vulkan;自動模式下依偵測結果決定
        public bool PerformanceOn
        {
            get
            {
                // Without Vulkan, performance mode is off even when the user forced it on. In auto
                // mode it turns on only if no earlier auto attempt failed and AutoReason returns a
                // non-null reason.
                if (!SystemProfile.VulkanAvailable) return false;
                if (PerformanceChoice == null)
                    return !PerformanceAutoFailed && SystemProfile.AutoReason() != null;
                return PerformanceChoice.Value;
            }
        }

        public bool PerformanceIsAuto
        {
            // Only true when the choice is left on auto and the auto logic currently enables
            // performance mode, so a forced "on" reports false here.
            get { return PerformanceChoice == null && PerformanceOn; }
        }

        // 實際使用的渲染:手動選擇優先,否則依效能模式
        public Renderer Renderer
        {
            get
            {
                if (AltRenderer != null) return AltRenderer.Value;
                // For example, a null AltRenderer with PerformanceOn true gives Dxvk. Any manual
                // AltRenderer wins even when performance mode is on.
                return PerformanceOn ? Renderer.Dxvk : Renderer.Default;
            }
        }

        public LauncherConfig()
        {
            // 若登入器被放在某個已安裝客戶端裡 → 以它為遊戲目錄
            string root = Updater.Root;
            GameExe = Path.Combine(root, "main.exe");
            string ourDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // The launcher's own folder counts as the game folder only if it has stage and texture
            // subfolders and is not Updater.Root itself. Otherwise GameDir falls back to
            // Updater.GameDataDir.
            bool inGameDir = IsGameDir(ourDir) && !string.Equals(ourDir, root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            GameDir = inGameDir ? ourDir : Updater.GameDataDir;
        }

        /// <summary>
        /// A folder counts as a client folder when it has both stage and texture subdirectories. A
        /// null or empty path gives false.
        /// </summary>
        public static bool IsGameDir(string dir)
        {
            return !string.IsNullOrEmpty(dir)
                && Directory.Exists(Path.Combine(dir, "stage"))
                && Directory.Exists(Path.Combine(dir, "texture"));
        }

        private static string BaseDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        private static string FilePath
        {
            get { return Path.Combine(BaseDir, "launcher.ini"); }
        }

        public static LauncherConfig Load()
        {
            var cfg = new LauncherConfig();
            // With no file, the constructor defaults are returned and ApplyVersionDirs is not
            // called, so the static overrides are left unchanged.
            if (!File.Exists(FilePath)) return cfg;

            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                int eq = line.IndexOf('=');
                // Lines with no '=' or with '=' first (an empty key) are skipped. A repeated key
                // overwrites its earlier value, and keys match case-insensitively.
                if (eq <= 0) continue;
                kv[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }

            string v;
            if (kv.TryGetValue("GameExe", out v) && v.Length > 0 && File.Exists(v))
            {
                cfg.GameExe = v;
                string d = Path.GetDirectoryName(v);
                if (IsGameDir(d)) cfg.GameDir = d;   // GameExe 真在客戶端裡 → 推得 GameDir
            }
            // This runs after the GameExe step, so a valid explicit GameDir wins over the one
            // inferred from GameExe.
            if (kv.TryGetValue("GameDir", out v) && v.Length > 0 && IsGameDir(v)) cfg.GameDir = v;
            if (kv.TryGetValue("CloseOnLaunch", out v)) cfg.CloseOnLaunch = (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
            if (kv.TryGetValue("Version", out v)) cfg.Version = Versions.Parse(v);
            if (kv.TryGetValue("Voice", out v) && v.Length > 0) cfg.Voice = v;       // 舊檔沒此鍵 → null = 中文
            if (kv.TryGetValue("PerformanceMode", out v) && v == "1") cfg.PerformanceChoice = true;   // 舊開關 = 強制開
            // Read after the older PerformanceMode key, so this key overrides it. Any value other
            // than on or off, such as "auto", gives null.
            if (kv.TryGetValue("Performance", out v)) cfg.PerformanceChoice = v == "on" ? (bool?)true : (v == "off" ? (bool?)false : null);
            // An unrecognised renderer name gives null, which means the automatic choice.
            if (kv.TryGetValue("Renderer", out v))
                cfg.AltRenderer = v.Equals("dgvoodoo", StringComparison.OrdinalIgnoreCase) ? (Renderer?)Renderer.DgVoodoo
                    : (v.Equals("legacy", StringComparison.OrdinalIgnoreCase) ? (Renderer?)Renderer.LegacyD3D9 : null);
            if (kv.TryGetValue("PerformanceAutoFailed", out v)) cfg.PerformanceAutoFailed = (v == "1");
            if (kv.TryGetValue("FirewallDeclined", out v)) cfg.FirewallDeclined = (v == "1");
            if (kv.TryGetValue("S2FullScreen", out v)) cfg.S2FullScreen = (v == "1");
            // "original" maps to "800". Other values are lowercased and passed through
            // S2Window.Normalize.
            if (kv.TryGetValue("S2Window", out v)) cfg.S2WindowSize = v.Equals("original", StringComparison.OrdinalIgnoreCase) ? "800" : S2Window.Normalize(v.ToLowerInvariant());
            int fz;
            // A FontSize that is not an integer is ignored, so the default of 12 stays.
            if (kv.TryGetValue("FontSize", out v) && int.TryParse(v, out fz)) cfg.S5FontSize = GameFont.Normalize(fz);
            // Set only from whether the key is present, not from what its value parses to.
            cfg.VersionChosen = kv.ContainsKey("Version");
            if (kv.TryGetValue("S5Dir", out v) && UsableDir(v)) cfg.S5Dir = v;
            if (kv.TryGetValue("S2Dir", out v) && UsableDir(v)) cfg.S2Dir = v;
            cfg.ApplyVersionDirs();
            return cfg;
        }

        // 路徑可能來自舊版或手改檔:不能存取就當沒設定
        private static bool UsableDir(string dir)
        {
            // Only checks that the path is rooted and that its root exists, not the folder itself.
            // An exception from a malformed path counts as unusable.
            try { return Path.IsPathRooted(dir) && Directory.Exists(Path.GetPathRoot(dir)); }
            catch { return false; }
        }

        // 把已存的目錄指定套用到全域
        public void ApplyVersionDirs()
        {
            Updater.S5DirOverride = S5Dir;
            Versions.S2DirOverride = S2Dir;
            // A set S5Dir replaces GameDir and GameExe, overriding anything taken from the GameExe
            // and GameDir keys.
            if (S5Dir != null) { GameDir = S5Dir; GameExe = Path.Combine(S5Dir, "main.exe"); }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine("# WelbeLor 登入器設定");
            sb.AppendLine("GameExe=" + GameExe);
            sb.AppendLine("GameDir=" + GameDir);
            sb.AppendLine("CloseOnLaunch=" + (CloseOnLaunch ? "1" : "0"));
            sb.AppendLine("Version=" + Versions.Id(Version));
            if (S5Dir != null) sb.AppendLine("S5Dir=" + S5Dir);
            if (S2Dir != null) sb.AppendLine("S2Dir=" + S2Dir);
            if (Voice != null) sb.AppendLine("Voice=" + Voice);
            // 三態:auto / on / off
            sb.AppendLine("Performance=" + (PerformanceChoice == null ? "auto" : (PerformanceChoice == true ? "on" : "off")));
            // Any value other than DgVoodoo is written as "legacy".
            if (AltRenderer != null) sb.AppendLine("Renderer=" + (AltRenderer == Renderer.DgVoodoo ? "dgvoodoo" : "legacy"));
            // These flags are written only when true, and Load treats a missing key as false.
            if (PerformanceAutoFailed) sb.AppendLine("PerformanceAutoFailed=1");
            if (FirewallDeclined) sb.AppendLine("FirewallDeclined=1");
            sb.AppendLine("S2Window=" + S2WindowSize);
            // Written only when not 12, which matches the default Load keeps when the key is
            // missing.
            if (S5FontSize != 12) sb.AppendLine("FontSize=" + S5FontSize);
            if (S2FullScreen != null) sb.AppendLine("S2FullScreen=" + (S2FullScreen == true ? "1" : "0"));
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
