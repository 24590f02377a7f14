/*
 * Holds small checks and value clamps for game options. It tests for the Vulkan loader in the
 * system folder, normalizes the S2 window width to a number or "auto", and clamps the game font
 * size.
 */
using System;
using System.Globalization;
using System.IO;

namespace GCLauncher;

/// <summary>
/// 這台電腦能不能跑效能模式。
/// </summary>
internal static class SystemProfile
{
    /// <summary>系統資料夾裡有 Vulkan 載入器 vulkan-1.dll。</summary>
    public static bool VulkanAvailable =>
        File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "vulkan-1.dll"));

    // 沒有任何檔案說明自動偵測要找什麼，所以自動模式不提出理由，效能模式只能手動開。
    public static string? AutoReason() => null;
}

/// <summary>S2 視窗大小：auto，或 640～7680 的寬度數字。</summary>
internal static class S2Window
{
    /// <summary>
    /// NumberStyles.None accepts digits only, so " 800", "-800" and values that overflow all give
    /// "auto". "1920" stays "1920", "639" becomes "auto" and "01024" becomes "1024".
    /// </summary>
    public static string Normalize(string text) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var w) && w >= 640 && w <= 7680
            ? w.ToString(CultureInfo.InvariantCulture) : "auto";
}

/// <summary>遊戲內文字大小，限制在 10～20。</summary>
internal static class GameFont
{
    /// <summary>
    /// 8 becomes 10, 25 becomes 20, and 14 stays 14.
    /// </summary>
    public static int Normalize(int size) => Math.Max(10, Math.Min(20, size));
}
