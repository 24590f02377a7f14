/*
 * Holds the launcher's settings. The constructor sets default directories, Load overrides them
 * from a key=value ini file beside the launcher, and Save writes them back. Load and Save also
 * push the chosen game directory into Updater.GameDirOverride. NoticeItem is a separate data
 * holder for one notice with its tag colours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media;

namespace LantaVel
{
    // 登入器設定，存在登入器所在目錄的 cso-launcher.ini。
    // 遊戲目錄預設為登入器所在目錄（裡面要有 cstrike-online.exe + hw.dll），ini 可覆寫。
    public class LauncherConfig
    {
        public const string ExeName = "cstrike-online.exe";
        public string GameExe;
        public string GameDir;
        /// <summary>
        /// Written to the file only when true.
        /// </summary>
        public bool FirewallDeclined;
        public bool CloseOnLaunch = true;   // 啟動後結束登入器

        // 啟動遊戲前寫進登錄的選項（GameOptions.Apply）：
        // Windowed 視窗模式開關；Resolution "寬x高"；Language 介面語言（tw 或 en）。
        public bool? Windowed;
        public string Resolution;
        public string Language;

        // 目錄判定：需同時存在 cstrike-online.exe 與 hw.dll
        public static bool IsGameDir(string dir) =>
            !string.IsNullOrEmpty(dir) &&
            File.Exists(Path.Combine(dir, ExeName)) &&
            File.Exists(Path.Combine(dir, "hw.dll"));

        /// <summary>
        /// BaseDirectory usually ends with a backslash, which is why the constructor trims it.
        /// </summary>
        private static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;
        private static string FilePath => Path.Combine(BaseDir, "cso-launcher.ini");

        // 預設值 = 登入器所在目錄；所在目錄不像遊戲目錄時才退回 Updater.GameDataDir
        public LauncherConfig()
        {
            var self = BaseDir.TrimEnd('\\');
            GameDir = IsGameDir(self) ? self : Updater.GameDataDir;
            GameExe = Path.Combine(GameDir, ExeName);
        }

        public static LauncherConfig Load()
        {
            var cfg = new LauncherConfig();   // 所在目錄預設
            if (!File.Exists(FilePath)) return cfg;

            // Keys match case-insensitively, and a repeated key keeps its last value.
            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                int eq = line.IndexOf('=');
                // Splits at the first '=', so values may contain '='; "GameDir = D:\Games" gives
                // key "GameDir" and value "D:\Games". Lines without '=' or starting with it are
                // dropped.
                if (eq > 0) kv[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            // Only an existing directory is taken, and GameExe is reset from it; a valid GameExe
            // entry below is applied afterwards and wins.
            if (kv.TryGetValue("GameDir", out var gd) && Directory.Exists(gd))
            {
                cfg.GameDir = gd;
                cfg.GameExe = Path.Combine(gd, ExeName);
                // The override is set only when the directory differs from Updater.GameDataDir,
                // ignoring case and a trailing backslash.
                if (!string.Equals(gd.TrimEnd('\\'), Updater.GameDataDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    Updater.GameDirOverride = gd;
            }
            if (kv.TryGetValue("GameExe", out var ge) && File.Exists(ge)) cfg.GameExe = ge;
            // "1" or "true" give true; any other value, such as "yes", gives false.
            if (kv.TryGetValue("CloseOnLaunch", out var cl)) cfg.CloseOnLaunch = cl == "1" || cl.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (kv.TryGetValue("FirewallDeclined", out var fd)) cfg.FirewallDeclined = fd == "1";
            // An empty value keeps null, so Apply leaves the registry value alone.
            if (kv.TryGetValue("Windowed", out var wm) && wm.Length > 0) cfg.Windowed = (wm == "1");
            // Invalid resolutions are dropped, leaving Resolution null.
            if (kv.TryGetValue("Resolution", out var rs) && GameOptions.ParseResolution(rs).HasValue) cfg.Resolution = rs;
            // Only lowercase "tw" or "en" are accepted exactly.
            if (kv.TryGetValue("Language", out var ln) && (ln == "tw" || ln == "en")) cfg.Language = ln;
            return cfg;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            // Starts with '#', so Load skips it.
            sb.AppendLine("# CydaNo 登入器設定");
            sb.AppendLine("GameExe=" + GameExe);
            sb.AppendLine("GameDir=" + GameDir);
            sb.AppendLine("CloseOnLaunch=" + (CloseOnLaunch ? "1" : "0"));
            if (FirewallDeclined) sb.AppendLine("FirewallDeclined=1");
            if (Windowed.HasValue) sb.AppendLine("Windowed=" + (Windowed.Value ? "1" : "0"));
            if (Resolution != null) sb.AppendLine("Resolution=" + Resolution);
            if (Language != null) sb.AppendLine("Language=" + Language);
            // Written as UTF-8 without a BOM.
            File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
            if (Directory.Exists(GameDir))
            {
                // Unlike Load, this sets the override even when GameDir equals
                // Updater.GameDataDir.
                Updater.GameDirOverride = GameDir;   // 不用重啟也套用新目錄
            }
        }
    }

    /// <summary>
    /// Display data for one notice: tag text plus the brushes for the tag's text, background and
    /// border.
    /// </summary>
    public class NoticeItem
    {
        public string Tag { get; set; }
        public string Title { get; set; }
        public string Date { get; set; }
        public Brush TagFg { get; set; }
        public Brush TagBg { get; set; }
        public Brush TagBorder { get; set; }
    }
}
