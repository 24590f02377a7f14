/*
 * Tests core-file repair, runtime detection, manifest filtering, the runtime package check, the
 * compatibility registry toggle and the download guard. CoreRepair.Missing lists core files that
 * are absent or empty. Repair fills them from a supplied download function and checks each result
 * against pinned values that the repository's sample server files satisfy. The runtime check is
 * given its system and WinSxS folders directly. The registry test writes under the current user
 * and removes its value in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class RuntimeSupportTests : IDisposable
{
    readonly string dir = Support.TempDir();

    public void Dispose() => Support.Delete(dir);

    /// <summary>
    /// Path into the repository's sample server files, whose bytes pass the pinned checks used by
    /// repair and the package test.
    /// </summary>
    static string Sample(string relative) => Path.Combine(Support.Repo, "stubs", "server", "30055", "files", "CydaNo", relative);

    [Fact]
    public void MissingCountsEmptyFiles()
    {
        // All four core files get content, then hw.dll is emptied; an empty file counts as
        // missing.
        foreach (var name in new[] { "cstrike-online.exe", "hw.dll", "client.dll", "Core.dll" }) File.WriteAllText(Path.Combine(dir, name), "x");
        File.WriteAllText(Path.Combine(dir, "hw.dll"), "");
        Assert.Equal(new[] { "hw.dll" }, CoreRepair.Missing(dir));
    }

    [Fact]
    public void RepairChecksEachDownloadAgainstThePinnedHash()
    {
        // The sample bytes pass the check, so all four files are written and none remain missing.
        CoreRepair.Repair(dir, name => File.ReadAllBytes(Sample(name)));
        Assert.Empty(CoreRepair.Missing(dir));

        var other = Path.Combine(dir, "other");
        // Flipping the low bit of the first byte keeps each file's size but changes its hash.
        // Repair therefore throws IOException with the hash message, and all four files are still
        // missing afterwards.
        var error = Assert.Throws<IOException>(() => CoreRepair.Repair(other, name =>
        {
            var data = File.ReadAllBytes(Sample(name));
            data[0] ^= 1;
            return data;
        }));
        Assert.Equal("下載檔案雜湊驗證失敗", error.Message);
        Assert.Equal(4, CoreRepair.Missing(other).Length);
    }

    [Fact]
    public void RuntimeFilesFallBackToWinSxSFor80And90()
    {
        var system = Path.Combine(dir, "system");
        var winsxs = Path.Combine(dir, "WinSxS");
        // The system folder gets twelve files: the 100, 110, 120 and 140 pairs, ucrtbase, both 80
        // files and msvcp90, but not msvcr90.
        foreach (var f in new[] { "msvcr100.dll", "msvcp100.dll", "msvcr110.dll", "msvcp110.dll", "msvcr120.dll", "msvcp120.dll",
                                  "vcruntime140.dll", "msvcp140.dll", "ucrtbase.dll", "msvcr80.dll", "msvcp80.dll", "msvcp90.dll" })
            Support.Write(system, f, "x");
        // With msvcr90 absent the check fails. It still fails with only msvcr90 in WinSxS, and
        // passes once both 90 files are there.
        Assert.False(RuntimeSupport.RuntimeFilesPresent(system, winsxs));
        // The WinSxS copies are found inside a subfolder, not at the folder's top level.
        Support.Write(winsxs, "x86_microsoft.vc90.crt_1fc8b3b9a1e18e3b/msvcr90.dll", "x");
        Assert.False(RuntimeSupport.RuntimeFilesPresent(system, winsxs));
        Support.Write(winsxs, "x86_microsoft.vc90.crt_1fc8b3b9a1e18e3b/msvcp90.dll", "x");
        Assert.True(RuntimeSupport.RuntimeFilesPresent(system, winsxs));
        // Removing ucrtbase from system fails the check again, since this layout has no other copy
        // of it.
        File.Delete(Path.Combine(system, "ucrtbase.dll"));
        Assert.False(RuntimeSupport.RuntimeFilesPresent(system, winsxs));
    }

    [Fact]
    public void InstalledRuntimeDropsTheRepairPackageFromTheManifest()
    {
        // Lines take the form path|size|hash and mix both separators. With installed true, both
        // lines under _Runtime are dropped whichever separator they use; with false, the text
        // comes back unchanged.
        var manifest = "CydaNo\\hw.dll|1|a\nCydaNo/_Runtime/VCppAIO-Nov2026/install_all.bat|1|b\nCydaNo\\_Runtime\\VCppAIO-Nov2026\\x.exe|1|c";
        Assert.Equal("CydaNo\\hw.dll|1|a", RuntimeSupport.FilterForInstalled(manifest, true));
        Assert.Equal(manifest, RuntimeSupport.FilterForInstalled(manifest, false));
    }

    [Fact]
    public void PackageMustMatchRuntimeFiles()
    {
        // An empty folder fails, and a copy of the sample install_all.bat passes. Appending text
        // to that copy makes it fail.
        Assert.False(RuntimeSupport.PackageValid(dir));
        var bat = Path.Combine(dir, "install_all.bat");
        File.Copy(Sample("_Runtime/VCppAIO-Nov2026/install_all.bat"), bat);
        Assert.True(RuntimeSupport.PackageValid(dir));
        File.AppendAllText(bat, "rem changed");
        Assert.False(RuntimeSupport.PackageValid(dir));
    }

    [Fact]
    public void CompatToggleKeepsOtherFlags()
    {
        var exe = Support.Write(dir, "cstrike-online.exe", "x");
        // A value with existing flags is put in place first, so the test can check that toggling
        // leaves those flags intact.
        using (var key = Registry.CurrentUser.CreateSubKey(RuntimeSupport.CompatKey)) key.SetValue(exe, "~ HIGHDPIAWARE");
        try
        {
            // SetCompat returns the resulting state: true after turning it on and false after
            // turning it off. Turning it off restores the original string exactly.
            Assert.True(RuntimeSupport.SetCompat(exe, true));
            Assert.True(RuntimeSupport.CompatEnabled(exe));
            Assert.False(RuntimeSupport.SetCompat(exe, false));
            using (var key = Registry.CurrentUser.OpenSubKey(RuntimeSupport.CompatKey)) Assert.Equal("~ HIGHDPIAWARE", key.GetValue(exe));
        }
        finally
        {
            // Passing false means no exception if the value is already gone.
            using (var key = Registry.CurrentUser.CreateSubKey(RuntimeSupport.CompatKey)) key.DeleteValue(exe, false);
        }
    }

    [Fact]
    public void DownloadGuardStopsOnlyTheDetectedProtectionFile()
    {
        // The evidence holds one Defender detection naming hshield/ehsvc.dll.
        var evidence = new Dictionary<string, object>
        {
            { "detections", new List<object> { new Dictionary<string, object> { { "source", "MicrosoftDefender" }, { "file", "hshield/ehsvc.dll" }, { "eventId", "1116" } } } }
        };
        // Check throws for that file's URL, also when the dot is percent-encoded and a query
        // string is added. Another file passes, and an empty detection list lets the same file
        // through.
        Assert.Throws<InvalidOperationException>(() => UpdateSafety.Check("http://127.0.0.1:30055/files/CydaNo/hshield/ehsvc.dll", evidence));
        Assert.Throws<InvalidOperationException>(() => UpdateSafety.Check("http://127.0.0.1:30055/files/CydaNo/hshield/ehsvc%2Edll?v=2", evidence));
        UpdateSafety.Check("http://127.0.0.1:30055/files/CydaNo/hw.dll", evidence);
        UpdateSafety.Check("http://127.0.0.1:30055/files/CydaNo/hshield/ehsvc.dll", new Dictionary<string, object> { { "detections", new List<object>() } });
    }
}
