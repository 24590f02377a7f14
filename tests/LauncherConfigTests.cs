using System;
using System.IO;
using Xunit;

public class LauncherConfigTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "cfg-" + Guid.NewGuid().ToString("N"));
    static string CsoIni => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cso-launcher.ini");

    public LauncherConfigTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        File.Delete(CsoIni);
        LantaVel.Updater.GameDirOverride = null;
        Directory.Delete(dir, true);
    }

    [Fact]
    public void CsoSettingsSurviveSaveAndLoad()
    {
        var exe = Path.Combine(dir, "cstrike-online.exe");
        File.WriteAllText(exe, "x");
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
}
