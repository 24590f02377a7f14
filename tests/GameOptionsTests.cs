/*
 * Tests GameOptions against the settings key under HKEY_CURRENT_USER. Passing false to
 * DeleteSubKeyTree means no error when the key is missing, so each test starts and ends without
 * the key.
 */
using System;
using LantaVel;
using Microsoft.Win32;
using Xunit;

public class GameOptionsTests : IDisposable
{
    const string KeyPath = @"SOFTWARE\Nexon\CStrike-Online\Settings";

    public GameOptionsTests() => Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);

    public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);

    [Fact]
    public void ApplyWritesWhatReadReturns()
    {
        // When the key is new, Apply writes the given values and fills EngineDLL with "hw.dll".
        GameOptions.Apply(new LauncherConfig { Windowed = false, Resolution = "1280x720", Language = "en" });
        var cur = GameOptions.Read();
        Assert.False(cur.Windowed);
        Assert.Equal("1280x720", cur.Resolution);
        using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
        {
            Assert.Equal("en", key.GetValue("Language"));
            Assert.Equal("hw.dll", key.GetValue("EngineDLL"));
        }
    }

    [Fact]
    public void ApplyKeepsTheWindowModeAndEngineWhenSet()
    {
        // Existing values are written first so the test can show that Apply keeps them.
        using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
        {
            key.SetValue("ScreenWindowed", 0, RegistryValueKind.DWord);
            key.SetValue("EngineDLL", "custom.dll", RegistryValueKind.String);
        }
        // A null Windowed leaves ScreenWindowed as it was, and "bad" is not stored as a
        // resolution.
        GameOptions.Apply(new LauncherConfig { Windowed = null, Resolution = "bad" });
        Assert.False(GameOptions.Read().Windowed);
        Assert.Null(GameOptions.Read().Resolution);
        using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
        {
            Assert.Equal("custom.dll", key.GetValue("EngineDLL"));
            // Language was never given, so "tw" is the default.
            Assert.Equal("tw", key.GetValue("Language"));
        }
    }

    [Fact]
    public void ResolutionBoundsAndSeparators()
    {
        // Width must be 640 to 7680 and height 480 to 4320, both inclusive. The separator must be
        // x or X, there must be exactly two parts, and null gives null.
        Assert.Equal((640, 480), GameOptions.ParseResolution("640x480"));
        Assert.Equal((7680, 4320), GameOptions.ParseResolution("7680X4320"));
        Assert.Null(GameOptions.ParseResolution("639x480"));
        Assert.Null(GameOptions.ParseResolution("640x479"));
        Assert.Null(GameOptions.ParseResolution("7681x4320"));
        Assert.Null(GameOptions.ParseResolution("7680x4321"));
        Assert.Null(GameOptions.ParseResolution("1920*1080"));
        Assert.Null(GameOptions.ParseResolution("1920x1080x2"));
        Assert.Null(GameOptions.ParseResolution(null));
    }
}
