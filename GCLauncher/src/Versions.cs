/*
 * Maps the two versions to their stored codes and locates the S2 client. S2Dir follows the user's
 * override or the default folder, and S2Exe is main.exe inside it.
 */
using System;
using System.IO;

namespace GCLauncher;

/// <summary>
/// 版本的代號、顯示名稱與二代客戶端的位置。
/// </summary>
internal static class Versions
{
    /// <summary>使用者指定的二代資料夾；null = 預設位置。</summary>
    public static string? S2DirOverride;

    public static string S2Dir => S2DirOverride ?? VersionSetup.DefaultDir(GameVersion.S2);

    public static string S2Exe => Path.Combine(S2Dir, "main.exe");

    /// <summary>寫進設定檔的代號。</summary>
    public static string Id(GameVersion v) => v == GameVersion.S2 ? "s2" : "s5";

    /// <summary>Id 的反向；認不得的一律當五代。</summary>
    public static GameVersion Parse(string text) =>
        string.Equals(text, Id(GameVersion.S2), StringComparison.OrdinalIgnoreCase) ? GameVersion.S2 : GameVersion.S5;

    /// <summary>
    /// Gives the same text for every version.
    /// </summary>
    public static string Title(GameVersion v) => "遊戲";
}
