using System;

namespace GCLauncher;

/// <summary>
/// 登入器的位置與五代客戶端資料夾。
/// </summary>
internal static class Updater
{
    /// <summary>登入器所在資料夾，結尾不帶反斜線。</summary>
    public static string Root => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');

    /// <summary>使用者指定的五代資料夾（LauncherConfig.ApplyVersionDirs 設定）；null = 預設位置。</summary>
    public static string? S5DirOverride;

    public static string GameDataDir => S5DirOverride ?? VersionSetup.DefaultDir(GameVersion.S5);
}
