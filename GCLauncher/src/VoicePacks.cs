/*
 * Switches the game's voice language by copying one language folder under voice_packs over the
 * same four .kom files in sound. Available checks that a pack has all four files, Detect finds
 * which pack matches the files in use by comparing file sizes, and Apply overwrites the files in
 * sound.
 */
using System.IO;
using System.Linq;

namespace GCLauncher;

/// <summary>
/// 語音語言包。三種語音的檔名完全相同，切換時把 voice_packs 底下對應語言的檔案蓋到 sound 資料夾。
/// </summary>
public static class VoicePacks
{
    public static readonly (string Id, string Name)[] All =
        { ("korean", "韓語"), ("english", "英語"), ("portuguese", "巴西葡語") };

    /// <summary>預設是韓語。</summary>
    public const string Default = "korean";

    private static readonly string[] Files = { "sound_brazil.kom", "sound_brazil2.kom", "sound_brazil3.kom", "sound_brazil4.kom" };

    private static string PackFile(string gameDir, string id, string f) =>
        Path.Combine(gameDir, "voice_packs", id, f);

    private static string SoundFile(string gameDir, string f) => Path.Combine(gameDir, "sound", f);

    public static bool Available(string gameDir, string id) => Files.All(f => File.Exists(PackFile(gameDir, id, f)));

    // 檔名都一樣，只能靠大小分辨是哪一種；兩邊大小不一樣就絕不能當成已裝好。
    public static string? Detect(string gameDir)
    {
        // Packs are tried in All's order, so if two packs had the same sizes the earlier one is
        // reported.
        foreach (var (id, _) in All)
        {
            if (!Available(gameDir, id)) continue;
            var applied = Files.All(f =>
            {
                var inUse = new FileInfo(SoundFile(gameDir, f));
                // A missing sound file counts as not applied rather than throwing.
                return inUse.Exists && inUse.Length == new FileInfo(PackFile(gameDir, id, f)).Length;
            });
            if (applied) return id;
        }
        return null;
    }

    public static void Apply(string gameDir, string id)
    {
        // File.Copy throws when a pack file is missing, so Available(gameDir, id) being true is
        // the precondition.
        foreach (var f in Files) File.Copy(PackFile(gameDir, id, f), SoundFile(gameDir, f), true);
    }

    /// <summary>
    /// For an unknown id, the default tuple has a null Name, so the id itself is returned.
    /// </summary>
    public static string NameOf(string id) => All.FirstOrDefault(v => v.Id == id).Name ?? id;
}
