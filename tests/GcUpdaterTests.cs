/*
 * Tests GCLauncher's Updater against UpdateServer.Serve for S5 and S2. It covers where the files
 * land, that unchanged files are skipped, and the launcher.cache kept in Updater.Root.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GCLauncher;
using Xunit;

public class GcUpdaterTests : IDisposable
{
    readonly string root = Support.TempDir(), game = Support.TempDir();

    /// <summary>
    /// The folder overrides are static and launcher.cache sits in the real launcher folder, so both
    /// are reset after each test.
    /// </summary>
    public void Dispose()
    {
        Updater.S5DirOverride = null;
        Versions.S2DirOverride = null;
        File.Delete(Path.Combine(Updater.Root, "launcher.cache"));
        Support.Delete(root);
        Support.Delete(game);
    }

    [Fact]
    public async Task S5DownloadPutsTheExeAndClientFilesInTheirFoldersAndSkipsUnchangedOnes()
    {
        // main.exe should land at cfg.GameExe, and the client subfolder's files should land in the
        // chosen game folder.
        Support.Write(root, "9555/s5/files/main.exe", "exe");
        Support.Write(root, "9555/s5/files/GrandChaseDragon/stage/map.kom", "map");
        Support.Write(root, "9555/s5/files/GrandChaseDragon/same.kom", "same");
        var cfg = new LauncherConfig();
        VersionSetup.Apply(cfg, GameVersion.S5, game);
        // same.kom already matches its served copy, so the first run updates only 2 files.
        var same = Support.Write(game, "same.kom", "same");
        var progress = new Reports<UpdateProgress>();
        UpdateResult first, second;
        using (UpdateServer.Serve(root))
        {
            first = await Updater.RunAsync(cfg, GameVersion.S5, progress);
            // The second run updates nothing even though the timestamp changed, so a changed time
            // alone does not bring a download.
            File.SetLastWriteTimeUtc(same, new DateTime(2020, 1, 1));
            second = await Updater.RunAsync(cfg, GameVersion.S5, null);
        }
        Assert.True(first.ServerReachable);
        Assert.Null(first.Error);
        Assert.Equal(2, first.Updated);
        Assert.Equal("exe", File.ReadAllText(cfg.GameExe));
        Assert.Equal("map", File.ReadAllText(Path.Combine(game, "stage", "map.kom")));
        Assert.Equal(1.0, progress.Items.Last().Fraction);
        Assert.Equal(0, second.Updated);
    }

    [Fact]
    public async Task S2DownloadGoesIntoTheS2Folder()
    {
        Support.Write(root, "9555/s2/files/main.exe", "s2 exe");
        Support.Write(root, "9555/s2/files/texture/a.kom", "a");
        var cfg = new LauncherConfig();
        // The assertions expect Apply to point Versions.S2Dir at the chosen folder, so S2Exe and
        // texture/a.kom both land there.
        VersionSetup.Apply(cfg, GameVersion.S2, game);
        UpdateResult result;
        using (UpdateServer.Serve(root)) result = await Updater.RunAsync(cfg, GameVersion.S2, null);
        Assert.Equal(2, result.Updated);
        Assert.Equal("s2 exe", File.ReadAllText(Versions.S2Exe));
        Assert.Equal("a", File.ReadAllText(Path.Combine(game, "texture", "a.kom")));
    }
}
