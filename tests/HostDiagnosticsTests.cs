/*
 * Tests how host diagnostics gather crash evidence from the game's qconsole.log. Prepare adds
 * -condebug to the start info and marks the log's state before launch. Collect later reports a
 * status and the event codes found only in text written after that mark. Collect must follow
 * Prepare; without Prepare it reports notStarted. Classify and ErrorDetail are checked on single
 * lines for which code is chosen and what text is redacted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class HostDiagnosticsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, and the constructor adds a cstrike subfolder because
    /// one test writes a second log there.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "diag-" + Guid.NewGuid().ToString("N"));

    public HostDiagnosticsTests() => Directory.CreateDirectory(Path.Combine(dir, "cstrike"));

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// report["events"] is a List&lt;object&gt; of dictionaries; this takes the "code" entry of
    /// each one, in order.
    /// </summary>
    static List<string> Codes(Dictionary<string, object> report) =>
        ((List<object>)report["events"]).Select(e => (string)((Dictionary<string, object>)e)["code"]).ToList();

    [Fact]
    public void LogAfterATailedOneKeepsItsFirstLine()
    {
        HostDiagnostics.Prepare(new ProcessStartInfo(Path.Combine(dir, "cstrike-online.exe")) { WorkingDirectory = dir });
        // The root log is a single 300000-character line, and Collect reports tailOnly. The first
        // line of the cstrike log is still classified.
        File.WriteAllText(Path.Combine(dir, "qconsole.log"), new string('a', 300000) + "\n");
        File.WriteAllText(Path.Combine(dir, "cstrike", "qconsole.log"), "Host_Error: bad entity\nnormal\n");
        var report = HostDiagnostics.Collect(dir);
        Assert.Equal("tailOnly", report["status"]);
        // Only the Host_Error line yields an event; the "normal" line adds nothing.
        Assert.Equal(new[] { "host_error" }, Codes(report));
    }

    ProcessStartInfo Start() => new ProcessStartInfo(Path.Combine(dir, "cstrike-online.exe"), "-ip 127.0.0.1") { WorkingDirectory = dir };

    [Fact]
    public void CollectReadsOnlyWhatTheSessionWrote()
    {
        var log = Path.Combine(dir, "qconsole.log");
        // This line is written before Prepare, so it must not appear in the report.
        File.WriteAllText(log, "Host_Error: before launch\n");
        var info = HostDiagnostics.Prepare(Start());
        // Prepare appends -condebug after the existing arguments, and running it again on its own
        // result does not append the flag twice.
        Assert.Equal("-ip 127.0.0.1 -condebug", info.Arguments);
        Assert.Equal("-ip 127.0.0.1 -condebug", HostDiagnostics.Prepare(info).Arguments);
        File.AppendAllText(log, "Sys_Error: during the session\n");
        var report = HostDiagnostics.Collect(dir);
        // Only the Sys_Error line appended after Prepare produces an event; the Host_Error line
        // written earlier is skipped.
        Assert.Equal("ok", report["status"]);
        Assert.Equal(new[] { "sys_error" }, Codes(report));
    }

    [Fact]
    public void CollectReadsAReplacedLogFromItsStart()
    {
        var log = Path.Combine(dir, "qconsole.log");
        File.WriteAllText(log, "first session line\n");
        HostDiagnostics.Prepare(Start());
        // The log is rewritten after Prepare, and Collect reads the new file from its start, so
        // both codes appear in file order.
        File.WriteAllText(log, "Host_Error: new file\nSys_Error: and more text\n");
        Assert.Equal(new[] { "host_error", "sys_error" }, Codes(HostDiagnostics.Collect(dir)));
    }

    [Fact]
    public void CollectTellsMissingLogsAndUnpreparedFolders()
    {
        // Before Prepare the folder reports notStarted; after Prepare with no log file present, it
        // reports logMissing.
        Assert.Equal("notStarted", HostDiagnostics.Collect(dir)["status"]);
        HostDiagnostics.Prepare(Start());
        Assert.Equal("logMissing", HostDiagnostics.Collect(dir)["status"]);
    }

    [Fact]
    public void ClassifyDropsPrivateLinesAndTakesTheFirstCode()
    {
        // A line starting with say and a line mentioning a password both return null despite
        // containing Host_Error, as does a line with no known marker.
        Assert.Null(HostDiagnostics.Classify("say Host_Error is funny"));
        Assert.Null(HostDiagnostics.Classify("Host_Error: bad password"));
        Assert.Null(HostDiagnostics.Classify("an ordinary line"));
        var item = (Dictionary<string, object>)HostDiagnostics.Classify("Host_Error: Mod_Load model not found");
        Assert.Equal("host_error", item["code"]);
        // A weapon_ name followed by "failed to load" gives weapon_error, and the weapon name is
        // returned in resource.
        item = (Dictionary<string, object>)HostDiagnostics.Classify("weapon_chainsaw failed to load");
        Assert.Equal("weapon_error", item["code"]);
        Assert.Equal("weapon_chainsaw", item["resource"]);
    }

    [Fact]
    public void ErrorDetailRedactsPrivateText()
    {
        // Text before Host_Error is dropped, and everything from the Windows path onward becomes
        // <path>, including the trailing word.
        Assert.Equal("Host_Error: <path>", HostDiagnostics.ErrorDetail("map: Host_Error: C:\\Users\\bob\\maps\\x.bsp missing"));
        // An IP with its port becomes <address> and a mail address becomes <email>. A URL becomes
        // <url> while the status code and retry count remain. Each of the two non-ASCII characters
        // becomes a question mark.
        Assert.Equal("Host_Error: server <address> from <email>",
            HostDiagnostics.ErrorDetail("Host_Error: server 192.168.1.20:27015 from bob@mail.example"));
        Assert.Equal("Host_Error: can't download <url> (404) retry 3",
            HostDiagnostics.ErrorDetail("Host_Error: can't download http://cdn.example.com/maps/de_dust2.bsp (404) retry 3"));
        Assert.Equal("Sys_Error: ??", HostDiagnostics.ErrorDetail("Sys_Error: 錯誤"));
    }
}
