/*
 * Tests the session records that SessionTracker writes as JSON files under its static Root. Watch
 * records a live process as running, then as exited with its exit code in hex. End writes an
 * exited record even when none exists yet. Read returns one record for a folder and rejects
 * unexpected content, and Prune keeps the 100 most recently written files. Because Root is shared,
 * tests draw distinct start ticks from a static counter so their record files do not collide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class SessionTrackerTests : IDisposable
{
    readonly string folder = Support.TempDir();
    /// <summary>
    /// Seeded from the current time and incremented with Interlocked, so each test gets its own
    /// start value even when tests run in parallel.
    /// </summary>
    static long ticks = DateTime.UtcNow.Ticks;

    public void Dispose() => Support.Delete(folder);

    /// <summary>
    /// Record files end in a hyphen and the ticks padded to 19 digits; Single also asserts that
    /// exactly one file matches.
    /// </summary>
    static string RecordPath(long t) => Directory.GetFiles(SessionTracker.Root, "*-" + t.ToString("D19") + ".json").Single();

    [Fact]
    public async Task WatchRecordsRunningThenTheExitCode()
    {
        // Runs /bin/sh, so it needs a system with a shell at that path. The child sleeps 2
        // seconds, then exits with code 3.
        using (var child = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"sleep 2; exit 3\"") { UseShellExecute = false }))
        {
            var watch = Task.Run(() => SessionTracker.Watch(child.Id, child.StartTime.ToUniversalTime().Ticks, folder));
            Dictionary<string, object> seen = null;
            // Polls up to 40 times at 50 ms intervals, about 2 seconds, so the running record is
            // seen before the child exits.
            for (int i = 0; i < 40 && seen == null; i++) { Thread.Sleep(50); seen = SessionTracker.Read(folder); }
            Assert.Equal("running", seen["state"]);
            await watch;
        }
        var record = SessionTracker.Read(folder);
        Assert.Equal("exited", record["state"]);
        // The exit code is written as 0x followed by eight uppercase hex digits.
        Assert.Equal("0x00000003", record["exitCode"]);
    }

    [Fact]
    public void EndWithoutARecordRebuildsTheStart()
    {
        long t = Interlocked.Increment(ref ticks);
        // An exit code of -1 is written as its 32-bit two's-complement form, 0xFFFFFFFF. startedAt
        // is rebuilt from the ticks in the round-trip "o" format.
        SessionTracker.End(folder, t, -1);
        var record = SessionTracker.Read(folder);
        Assert.Equal(new DateTime(t, DateTimeKind.Utc).ToString("o"), record["startedAt"]);
        Assert.Equal("exited", record["state"]);
        Assert.Equal("0xFFFFFFFF", record["exitCode"]);
        Assert.Equal(0, record["unresponsiveSamples"]);
    }

    [Fact]
    public void ReadTakesTheNewestRecordAndRefusesOddOnes()
    {
        long older = Interlocked.Increment(ref ticks), newer = Interlocked.Increment(ref ticks);
        // The newer record is written first and the older one last, so Read's choice does not
        // follow write order.
        SessionTracker.End(folder, newer, 2);
        SessionTracker.End(folder, older, 1);
        Assert.Equal("0x00000002", SessionTracker.Read(folder)["exitCode"]);

        // An extra key, or a state string of 4100 characters, makes Read return null instead of
        // falling back to the older record.
        File.WriteAllText(RecordPath(newer), "{\"state\":\"exited\",\"extra\":1}");
        Assert.Null(SessionTracker.Read(folder));
        File.WriteAllText(RecordPath(newer), "{\"state\":\"" + new string('x', 4100) + "\"}");
        Assert.Null(SessionTracker.Read(folder));
    }

    [Fact]
    public void PruneKeepsTheNewestHundred()
    {
        Directory.CreateDirectory(SessionTracker.Root);
        // Records left by other tests are removed first, so the count below is exact.
        foreach (var old in Directory.GetFiles(SessionTracker.Root, "*.json")) File.Delete(old);
        for (int i = 0; i < 105; i++)
        {
            var path = Path.Combine(SessionTracker.Root, "record-" + i + ".json");
            File.WriteAllText(path, "{}");
            // record-i is i minutes old, so records 0 to 99 are the newest hundred and records 100
            // to 104 are pruned.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-i));
        }
        SessionTracker.Prune();
        var left = Directory.GetFiles(SessionTracker.Root, "*.json").Select(Path.GetFileName).ToList();
        Assert.Equal(100, left.Count);
        Assert.Contains("record-99.json", left);
        Assert.DoesNotContain("record-100.json", left);
    }
}
