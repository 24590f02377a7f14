using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

public class RepairAndSelfUpdateTests : IDisposable
{
    static readonly string[] Core = { "cstrike-online.exe", "hw.dll", "client.dll", "Core.dll" };
    readonly string root = Support.TempDir(), game = Support.TempDir();

    public void Dispose()
    {
        Support.Delete(root);
        Support.Delete(game);
    }

    /// <summary>Serves the sample root's core files, which core-files.txt pins.</summary>
    string ServeSampleCoreFiles()
    {
        var files = Path.Combine(root, "30055", "files", "CydaNo");
        Directory.CreateDirectory(files);
        foreach (var name in Core)
            File.Copy(Path.Combine(Support.Repo, "stubs", "server", "30055", "files", "CydaNo", name), Path.Combine(files, name));
        return files;
    }

    // CoreRepair's own download, called as Program.cs calls private members.
    static byte[] Download(string name) =>
        (byte[])typeof(CoreRepair).GetMethod("Download", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { name });

    [Fact]
    public void RepairRestoresTheCoreFilesFromTheServer()
    {
        ServeSampleCoreFiles();
        File.WriteAllText(Path.Combine(game, "hw.dll"), "");
        using (UpdateServer.Serve(root)) CoreRepair.Repair(game, Download);
        Assert.Empty(CoreRepair.Missing(game));
    }

    [Fact]
    public void RepairRefusesAServerFileThatDoesNotMatchThePinnedSize()
    {
        File.AppendAllText(Path.Combine(ServeSampleCoreFiles(), "cstrike-online.exe"), "changed");
        IOException error;
        using (UpdateServer.Serve(root)) error = Assert.Throws<IOException>(() => CoreRepair.Repair(game, Download));
        Assert.Equal("下載檔案大小驗證失敗", error.Message);
        Assert.Equal(Core, CoreRepair.Missing(game));
    }

    [Fact]
    public void SelfUpdateStopsWhenTheRunningFileMatchesTheManifest()
    {
        // The entry assembly here is the test runner's copy; no CydaNo.exe is served, so nothing
        // could replace it even if the comparison failed.
        var current = Assembly.GetEntryAssembly().Location;
        string md5;
        using (var hash = MD5.Create()) md5 = BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(current))).Replace("-", "");
        Support.Write(root, "30055/manifest.txt", "other.dll|1|00\nCydaNo.exe|" + new FileInfo(current).Length + "|" + md5 + "\n");
        int before = LogLines();
        using (UpdateServer.Serve(root)) Assert.False(RuntimeSupport.MaybeUpdate());
        Assert.Equal(before, LogLines());
    }

    [Fact]
    public void SelfUpdateRefusesADownloadWithoutTheLaunchersSignature()
    {
        // The runner's own bytes plus one: integrity checks pass and the version is not newer, so
        // only the signature check refuses it (an IOException in the log); nothing is replaced.
        var current = Assembly.GetEntryAssembly().Location;
        Directory.CreateDirectory(Path.Combine(root, "30055", "files"));
        File.WriteAllBytes(Path.Combine(root, "30055", "files", "CydaNo.exe"), File.ReadAllBytes(current).Concat(new byte[] { 0 }).ToArray());
        int before = LogLines("Bootstrap update unavailable=IOException");
        using (UpdateServer.Serve(root)) Assert.False(RuntimeSupport.MaybeUpdate());
        Assert.Equal(before + 1, LogLines("Bootstrap update unavailable=IOException"));
    }

    static int LogLines(string text = "Bootstrap update unavailable") => Directory.Exists(RuntimeSupport.LogDirectory)
        ? Directory.GetFiles(RuntimeSupport.LogDirectory).SelectMany(File.ReadAllLines).Count(l => l.Contains(text))
        : 0;
}
