/*
 * Tests a LantaVel Updater that has a static GameDirOverride and a RunAsync taking only progress,
 * using UpdateServer.Serve on a temporary root. The tests cover which served files reach the game
 * folder, "once" entries, paths that leave the folder, the launcher signature check, offline runs
 * and the notice and maintenance texts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LantaVel;
using Xunit;

public class CsoUpdaterTests : IDisposable
{
    readonly string root = Support.TempDir(), game = Support.TempDir();

    /// <summary>
    /// The override is static, so Dispose resets it before the temporary folders are deleted.
    /// </summary>
    public CsoUpdaterTests() => Updater.GameDirOverride = game;

    public void Dispose()
    {
        Updater.GameDirOverride = null;
        Support.Delete(root);
        Support.Delete(game);
    }

    /// <summary>
    /// Files go under root/30055/files/. Without a manifest.txt, UpdateServer builds one from them.
    /// </summary>
    string Served(string relative, string text) => Support.Write(root, Path.Combine("30055", "files", relative), text);

    [Fact]
    public async Task UpdateFetchesMissingAndChangedGameFilesOnly()
    {
        Served("CydaNo/changed.txt", "new text");
        Served("CydaNo/sub/missing.txt", "missing");
        Served("CydaNo/same.txt", "same");
        // This file is outside the game's prefix and must not be copied into the game folder.
        Served("Other/outside.txt", "not the game's");
        Support.Write(game, "changed.txt", "old text");
        var same = Support.Write(game, "same.txt", "same");
        // A fixed timestamp lets the check at 672 show that same.txt was never rewritten.
        File.SetLastWriteTimeUtc(same, new DateTime(2020, 1, 1));
        var progress = new Reports<UpdateProgress>();
        UpdateResult result;
        using (UpdateServer.Serve(root)) result = await Updater.RunAsync(progress);
        Assert.True(result.ServerReachable);
        Assert.Null(result.Error);
        Assert.Equal(2, result.Updated);
        Assert.Equal("new text", File.ReadAllText(Path.Combine(game, "changed.txt")));
        Assert.Equal("missing", File.ReadAllText(Path.Combine(game, "sub", "missing.txt")));
        Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(same));
        Assert.False(File.Exists(Path.Combine(game, "outside.txt")));
        // The last report ends at a fraction of 1.0 and counts only the 2 changed files.
        Assert.Equal(1.0, progress.Items.Last().Fraction);
        Assert.Equal(2, progress.Items.Last().Count);
    }

    [Fact]
    public async Task UpdateKeepsOnceFilesAndIgnoresPathsLeavingTheFolder()
    {
        Served("CydaNo/event.txt", "new");
        Served("CydaNo/fresh.txt", "new");
        // This manifest replaces the generated one. 3 is the byte length of "new", and "|once"
        // marks an entry that is written only once.
        Support.Write(root, "30055/manifest.txt",
            "CydaNo\\event.txt|3|" + Support.Md5("new") + "|once\n" +
            "CydaNo\\fresh.txt|3|" + Support.Md5("new") + "|once\n" +
            "CydaNo\\..\\escape.txt|3|" + Support.Md5("new") + "\n");
        Support.Write(game, "event.txt", "kept");
        UpdateResult result;
        using (UpdateServer.Serve(root)) result = await Updater.RunAsync(null);
        // Only fresh.txt counts. event.txt already exists and escape.txt leaves the folder.
        Assert.Equal(1, result.Updated);
        Assert.Equal("kept", File.ReadAllText(Path.Combine(game, "event.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(game, "fresh.txt")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(game), "escape.txt")));
    }

    [Fact]
    public async Task UpdateFetchesTheLauncherButKeepsItWithoutItsPublishersSignature()
    {
        // The launcher sits at the root beside the game folder; here the running exe is the runner.
        var self = System.Reflection.Assembly.GetEntryAssembly().Location;
        long size = new FileInfo(self).Length;
        // The served file has the running exe's name, but its content has no signature.
        Served(Path.GetFileName(self), "unsigned launcher");
        UpdateResult result;
        using (UpdateServer.Serve(root)) result = await Updater.RunAsync(null);
        Assert.Equal("登入器 更新失敗：登入器的數位簽章驗證失敗", result.Error);
        Assert.False(result.LauncherReplaced);
        // The running exe keeps its original size, so it was not replaced.
        Assert.Equal(size, new FileInfo(self).Length);
    }

    [Fact]
    public async Task UpdateWithoutAServerRunsOffline()
    {
        // With no Serve running, nothing answers and the run is offline.
        var result = await Updater.RunAsync(null);
        Assert.False(result.ServerReachable);
        Assert.Equal(0, result.Updated);
    }

    [Fact]
    public async Task NoticeAndMaintenanceTexts()
    {
        Support.Write(root, "30055/notice.txt", "公告|開放|2026-12-13");
        using (UpdateServer.Serve(root))
        {
            Assert.Equal("公告|開放|2026-12-13", await Updater.FetchNoticeAsync());
            Assert.Null(await Updater.FetchMaintenanceAsync());
            // An empty maintenance.txt still switches to maintenance and gives the default "維修中"
            // text.
            Support.Write(root, "30055/maintenance.txt", "");
            Assert.Equal("維修中", await Updater.FetchMaintenanceAsync());
        }
    }
}
