/*
 * Round-trips two launcher configs through ini files in the test binaries' folder: the LantaVel
 * config uses cso-launcher.ini and the GCLauncher config uses launcher.ini. Load normalises values
 * it reads or drops those it does not accept. Because Save and Load use these shared files and set
 * static folder overrides, Dispose deletes both files and clears the overrides.
 */
using System;
using System.IO;
using GCLauncher;
using Xunit;

public class LauncherConfigTests : IDisposable
{
    readonly string dir = Support.TempDir();
    /// <summary>
    /// The ini files sit in the application base directory, where the tests write files for Load to
    /// read.
    /// </summary>
    static string Ini(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

    public void Dispose()
    {
        File.Delete(Ini("cso-launcher.ini"));
        File.Delete(Ini("launcher.ini"));
        LantaVel.Updater.GameDirOverride = null;
        Updater.S5DirOverride = null;
        Versions.S2DirOverride = null;
        Support.Delete(dir);
    }

    [Fact]
    public void CsoSettingsSurviveSaveAndLoad()
    {
        // A real file is written so that the saved exe path points at something on disk.
        var exe = Support.Write(dir, "cstrike-online.exe", "x");
        var cfg = new LantaVel.LauncherConfig
        {
            GameDir = dir, GameExe = exe, CloseOnLaunch = false, FirewallDeclined = true,
            Windowed = false, Resolution = "1920x1080", Language = "en"
        };
        cfg.Save();
        var back = LantaVel.LauncherConfig.Load();
        Assert.Equal(dir, back.GameDir);
        Assert.Equal(exe, back.GameExe);
        Assert.False(back.CloseOnLaunch);
        Assert.True(back.FirewallDeclined);
        Assert.False(back.Windowed);
        Assert.Equal("1920x1080", back.Resolution);
        Assert.Equal("en", back.Language);
    }

    [Fact]
    public void CsoSettingsIgnoreABadResolutionOrLanguage()
    {
        // A 100x100 resolution and the fr language are not accepted and come back null. An empty
        // Windowed value also reads as null rather than false.
        File.WriteAllText(Ini("cso-launcher.ini"), "Resolution=100x100\nLanguage=fr\nWindowed=\n");
        var cfg = LantaVel.LauncherConfig.Load();
        Assert.Null(cfg.Resolution);
        Assert.Null(cfg.Language);
        Assert.Null(cfg.Windowed);
    }

    [Fact]
    public void GcSettingsSurviveSaveAndLoad()
    {
        var game = Path.Combine(dir, "game");
        Directory.CreateDirectory(Path.Combine(game, "stage"));
        Directory.CreateDirectory(Path.Combine(game, "texture"));
        // The game folder gets stage, texture and main.exe, the same client layout the install
        // check looks for.
        var exe = Support.Write(game, "main.exe", "x");
        var cfg = new LauncherConfig
        {
            GameExe = exe, GameDir = game, Version = GameVersion.S2, S2Dir = dir, Voice = "english",
            PerformanceChoice = false, AltRenderer = Renderer.DgVoodoo, PerformanceAutoFailed = true,
            FirewallDeclined = true, S2FullScreen = true, CloseOnLaunch = false, S2WindowSize = "1024", S5FontSize = 16
        };
        cfg.Save();
        var back = LauncherConfig.Load();
        Assert.Equal(exe, back.GameExe);
        Assert.Equal(game, back.GameDir);
        Assert.Equal(GameVersion.S2, back.Version);
        // The saved version is read back and also counts as chosen.
        Assert.True(back.VersionChosen);
        Assert.Equal(dir, back.S2Dir);
        // Loading an S2 folder also sets the static Versions.S2Dir, which Dispose clears again.
        Assert.Equal(dir, Versions.S2Dir);
        // S5Dir was never set, so it stays null after the round trip.
        Assert.Null(back.S5Dir);
        Assert.Equal("english", back.Voice);
        Assert.False(back.PerformanceChoice);
        Assert.Equal(Renderer.DgVoodoo, back.AltRenderer);
        Assert.True(back.PerformanceAutoFailed);
        Assert.True(back.FirewallDeclined);
        Assert.True(back.S2FullScreen);
        Assert.False(back.CloseOnLaunch);
        Assert.Equal("1024", back.S2WindowSize);
        Assert.Equal(16, back.S5FontSize);
    }

    [Fact]
    public void GcSettingsNormaliseWhatTheyRead()
    {
        // Lines starting with # or ; and blank lines are skipped. Performance=on gives true,
        // S2Window=Original gives "800", FontSize 99 is capped at 20, and a relative S5Dir is
        // dropped.
        File.WriteAllText(Ini("launcher.ini"),
            "# comment\n\n; another\nPerformanceMode=1\nPerformance=on\nS2Window=Original\nFontSize=99\nS5Dir=relative\\dir\nVersion=S2\n");
        var cfg = LauncherConfig.Load();
        Assert.True(cfg.PerformanceChoice);
        Assert.Equal("800", cfg.S2WindowSize);
        Assert.Equal(20, cfg.S5FontSize);
        Assert.Null(cfg.S5Dir);
        Assert.Equal(GameVersion.S2, cfg.Version);

        // An unknown Performance value gives null, a window width of 639 gives "auto", FontSize 3
        // is raised to 10, and an unknown version falls back to S5 while still counting as chosen.
        File.WriteAllText(Ini("launcher.ini"), "Performance=whatever\nS2Window=639\nFontSize=3\nVersion=s9\n");
        cfg = LauncherConfig.Load();
        Assert.Null(cfg.PerformanceChoice);
        Assert.Equal("auto", cfg.S2WindowSize);
        Assert.Equal(10, cfg.S5FontSize);
        Assert.Equal(GameVersion.S5, cfg.Version);
        Assert.True(cfg.VersionChosen);
    }
}
