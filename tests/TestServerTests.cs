/*
 * Tests the test-server client against a local UpdateServer that serves a temporary root, with
 * requests going under its 9556 folder. ClosedReasonAsync reads status.txt, ManifestAsync fetches
 * a password-specific manifest and filters its lines, and SyncAsync fills TestServer.GameDir by
 * copying from the production game folder or downloading. Sync writes under TestServer.Root, so
 * Dispose deletes that folder too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GCLauncher;
using Xunit;

public class TestServerTests : IDisposable
{
    readonly string root = Support.TempDir(), production = Support.TempDir();

    public void Dispose()
    {
        Support.Delete(root);
        Support.Delete(production);
        Support.Delete(TestServer.Root);
    }

    [Fact]
    public async Task StatusTellsOpenOrTheReason()
    {
        // "open" with a trailing newline gives null, and "closed|reason" gives the text after the
        // bar. The file is rewritten while the server runs, so the status is read on each call.
        Support.Write(root, "9556/status.txt", "open\n");
        using (UpdateServer.Serve(root))
        {
            Assert.Null(await TestServer.ClosedReasonAsync());
            Support.Write(root, "9556/status.txt", "closed|下午三點開放");
            Assert.Equal("下午三點開放", await TestServer.ClosedReasonAsync());
        }
    }

    [Fact]
    public async Task ManifestNeedsFiftyEntriesAndDropsUnsafeLines()
    {
        // 48 data lines and main.exe make 49 kept entries; the traversal path and a top-level
        // tool.exe are dropped. Fewer than 50 entries throws, and adding tool.exe under
        // GrandChaseDragon brings the count to exactly 50.
        var lines = Enumerable.Range(0, 48).Select(i => "GrandChaseDragon/data" + i + ".kom|1|AA").ToList();
        lines.Add("main.exe|1|aa");
        lines.Add("..\\evil.txt|1|aa");
        lines.Add("tool.exe|1|aa");
        var manifest = Support.Write(root, "9556/t/pw/manifest.txt", string.Join("\n", lines));
        List<TestServer.Entry> list;
        using (UpdateServer.Serve(root))
        {
            await Assert.ThrowsAsync<IOException>(() => TestServer.ManifestAsync("pw"));
            File.AppendAllText(manifest, "\nGrandChaseDragon/tool.exe|1|aa\n");
            list = await TestServer.ManifestAsync("pw");
        }
        Assert.Equal(50, list.Count);
        // Forward slashes become backslashes, and the hash is lowercased, so "AA" becomes "aa".
        Assert.Equal("GrandChaseDragon\\data0.kom", list[0].Path);
        Assert.Equal("aa", list[0].Md5);
        Assert.DoesNotContain(list, e => e.Path.Contains("..") || e.Path == "tool.exe");
    }

    [Fact]
    public async Task WrongPasswordIsForbidden()
    {
        Directory.CreateDirectory(Path.Combine(root, "9556", "t", "pw"));
        Exception error;
        // A password with no matching folder on the server causes a WebException, which
        // IsForbidden recognises.
        using (UpdateServer.Serve(root)) error = await Assert.ThrowsAsync<WebException>(() => TestServer.ManifestAsync("wrong"));
        Assert.True(TestServer.IsForbidden(error));
    }

    [Fact]
    public async Task SyncCopiesFromProductionDownloadsTheRestAndKeepsOnceFiles()
    {
        // new.kom exists only on the server, and same.kom is already in the production folder with
        // a matching hash. event.kom is already in the test folder and is marked Once.
        Support.Write(root, "9556/t/pw/files/GrandChaseDragon/new.kom", "fresh");
        Support.Write(production, "same.kom", "shared");
        var once = Support.Write(TestServer.Root, "GrandChaseDragon/event.kom", "mine");
        var cfg = new LauncherConfig { GameDir = production };
        var entries = new List<TestServer.Entry>
        {
            new TestServer.Entry { Path = "GrandChaseDragon\\same.kom", Size = 6, Md5 = Support.Md5("shared") },
            new TestServer.Entry { Path = "GrandChaseDragon\\new.kom", Size = 5, Md5 = Support.Md5("fresh") },
            new TestServer.Entry { Path = "GrandChaseDragon\\event.kom", Size = 3, Md5 = Support.Md5("new"), Once = true },
        };
        TestServer.SyncResult result;
        // With no progress reporter, one file is copied and one is downloaded. The Once file keeps
        // its "mine" text even though its hash does not match.
        using (UpdateServer.Serve(root)) result = await TestServer.SyncAsync(cfg, "pw", entries, null);
        Assert.Null(result.Error);
        Assert.Equal(1, result.Copied);
        Assert.Equal(1, result.Downloaded);
        // The files are read back from TestServer.GameDir without the GrandChaseDragon prefix that
        // the entry paths carry.
        Assert.Equal("shared", File.ReadAllText(Path.Combine(TestServer.GameDir, "same.kom")));
        Assert.Equal("fresh", File.ReadAllText(Path.Combine(TestServer.GameDir, "new.kom")));
        Assert.Equal("mine", File.ReadAllText(once));
    }
}
