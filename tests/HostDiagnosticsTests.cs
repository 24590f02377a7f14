using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class HostDiagnosticsTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "diag-" + Guid.NewGuid().ToString("N"));

    public HostDiagnosticsTests() => Directory.CreateDirectory(Path.Combine(dir, "cstrike"));

    public void Dispose() => Directory.Delete(dir, true);

    static List<string> Codes(Dictionary<string, object> report) =>
        ((List<object>)report["events"]).Select(e => (string)((Dictionary<string, object>)e)["code"]).ToList();

    [Fact]
    public void LogAfterATailedOneKeepsItsFirstLine()
    {
        HostDiagnostics.Prepare(new ProcessStartInfo(Path.Combine(dir, "cstrike-online.exe")) { WorkingDirectory = dir });
        File.WriteAllText(Path.Combine(dir, "qconsole.log"), new string('a', 300000) + "\n");
        File.WriteAllText(Path.Combine(dir, "cstrike", "qconsole.log"), "Host_Error: bad entity\nnormal\n");
        var report = HostDiagnostics.Collect(dir);
        Assert.Equal("tailOnly", report["status"]);
        Assert.Equal(new[] { "host_error" }, Codes(report));
    }
}
