/*
 * Exercises per-version folder setup and voice-pack handling against a fresh temporary folder for
 * each test. VersionSetup.Apply changes static values on Updater and Versions as well as the
 * config, so Dispose clears the S5 and S2 folder overrides; otherwise one test's chosen folder
 * would carry into the next. The voice-pack test builds packs under voice_packs and checks
 * applying them, detecting them by file size and their availability.
 */
using System;
using System.IO;
using GCLauncher;
using Xunit;

public class GcVersionTests : IDisposable
{
    readonly string dir = Support.TempDir();

    public void Dispose()
    {
        // Updater and Versions hold static state shared by every test, so it is reset before the
        // folder is deleted.
        Updater.S5DirOverride = null;
        Versions.S2DirOverride = null;
        Support.Delete(dir);
    }

    /// <summary>
    /// Builds the smallest layout the install check accepts: stage and texture folders and a
    /// non-empty main.exe.
    /// </summary>
    static void MakeClient(string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, "stage"));
        Directory.CreateDirectory(Path.Combine(folder, "texture"));
        File.WriteAllText(Path.Combine(folder, "main.exe"), "x");
    }

    [Fact]
    public void ApplyStoresOnlyAChosenFolder()
    {
        var cfg = new LauncherConfig();
        // Applying the default folder leaves S5Dir null, yet the exe still resolves under
        // Updater.Root and the data folder follows the default.
        VersionSetup.Apply(cfg, GameVersion.S5, VersionSetup.DefaultDir(GameVersion.S5));
        Assert.Null(cfg.S5Dir);
        Assert.Equal(Path.Combine(Updater.Root, "main.exe"), cfg.GameExe);
        Assert.Equal(VersionSetup.DefaultDir(GameVersion.S5), Updater.GameDataDir);

        var chosen = Path.Combine(dir, "S5");
        // A folder other than the default is stored, and it becomes GameDir, the exe's folder and
        // Updater.GameDataDir.
        VersionSetup.Apply(cfg, GameVersion.S5, chosen);
        Assert.Equal(chosen, cfg.S5Dir);
        Assert.Equal(chosen, cfg.GameDir);
        Assert.Equal(Path.Combine(chosen, "main.exe"), cfg.GameExe);
        Assert.Equal(chosen, Updater.GameDataDir);

        VersionSetup.Apply(cfg, GameVersion.S2, dir);
        Assert.Equal(dir, cfg.S2Dir);
        Assert.Equal(Path.Combine(dir, "main.exe"), Versions.S2Exe);
    }

    [Fact]
    public void InstalledNeedsTheExeInAClientFolder()
    {
        var cfg = new LauncherConfig();
        var s5 = Path.Combine(dir, "S5");
        VersionSetup.Apply(cfg, GameVersion.S5, s5);
        VersionSetup.Apply(cfg, GameVersion.S2, Path.Combine(dir, "S2"));
        // The folders have been applied but not yet created, so neither version counts as
        // installed.
        Assert.False(VersionSetup.IsInstalled(cfg, GameVersion.S5));
        Assert.False(VersionSetup.IsInstalled(cfg, GameVersion.S2));
        MakeClient(s5);
        Assert.True(VersionSetup.IsInstalled(cfg, GameVersion.S5));
        Assert.False(VersionSetup.IsInstalled(cfg, GameVersion.S2));
        MakeClient(Path.Combine(dir, "S2"));
        Assert.True(VersionSetup.IsInstalled(cfg, GameVersion.S2));
        // Removing only main.exe makes the folder count as not installed again, even though stage
        // and texture remain.
        File.Delete(Path.Combine(s5, "main.exe"));
        Assert.False(VersionSetup.IsInstalled(cfg, GameVersion.S5));
    }

    /// <summary>
    /// The four sound files a pack must hold. Pack gives all four the same text, so the pack can be
    /// recognised by file length.
    /// </summary>
    static readonly string[] Sounds = { "sound_brazil.kom", "sound_brazil2.kom", "sound_brazil3.kom", "sound_brazil4.kom" };

    void Pack(string id, string content)
    {
        foreach (var f in Sounds) Support.Write(dir, Path.Combine("voice_packs", id, f), content);
    }

    [Fact]
    public void VoicePacksApplyAndDetectBySize()
    {
        Directory.CreateDirectory(Path.Combine(dir, "sound"));
        Pack("korean", "ko");
        Pack("english", "english");
        Assert.True(VoicePacks.Available(dir, "english"));
        // Detect returns null because the sound folder is still empty.
        Assert.Null(VoicePacks.Detect(dir));

        VoicePacks.Apply(dir, "english");
        // Apply copies the pack's files into sound, so sound_brazil3.kom now holds the pack's
        // text.
        Assert.Equal("english", File.ReadAllText(Path.Combine(dir, "sound", "sound_brazil3.kom")));
        Assert.Equal("english", VoicePacks.Detect(dir));
        VoicePacks.Apply(dir, "korean");
        // The two packs differ in size ("ko" is 2 bytes and "english" is 7), so detection can tell
        // them apart.
        Assert.Equal("korean", VoicePacks.Detect(dir));

        // One installed file of another size (10 bytes) is enough for Detect to match no pack.
        File.WriteAllText(Path.Combine(dir, "sound", "sound_brazil4.kom"), "other size");
        Assert.Null(VoicePacks.Detect(dir));
        // A pack that lacks any one of its four files is no longer available.
        File.Delete(Path.Combine(dir, "voice_packs", "english", "sound_brazil2.kom"));
        Assert.False(VoicePacks.Available(dir, "english"));
    }
}
