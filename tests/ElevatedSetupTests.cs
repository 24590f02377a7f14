/*
 * Checks the exit codes of the elevated setup helpers without real elevation, and how the network
 * helper turns exit codes into user messages.
 */
using System.IO;
using GCLauncher;
using Xunit;

public class ElevatedSetupTests
{
    [Fact]
    public void FirewallSetupNeedsTheGameExe()
    {
        // An empty path and a path in a folder that does not exist both return 2.
        Assert.Equal(2, LantaVel.Firewall.RunElevatedSetup(""));
        Assert.Equal(2, LantaVel.Firewall.RunElevatedSetup(Path.Combine(Path.GetTempPath(), "no-such-dir", "cstrike-online.exe")));
    }

    [Fact]
    public void NetworkSetupInstallsOnlyAPackageSignedByZeroTier()
    {
        // GetTempFileName creates an empty file, which is not a signed package, so installing it
        // fails.
        var msi = Path.GetTempFileName();
        try { Assert.Equal(ZeroTier.ExitInstallFailed, ZeroTier.RunElevatedSetup(msi)); }
        finally { File.Delete(msi); }
    }

    [Fact]
    public void NetworkSetupCodesBecomeMessages()
    {
        // MsiFailedBase plus 1618 gets its own text. Other installer codes such as 1 get a generic
        // text that still shows the code, and unknown codes such as 42 fall back to "代碼 42".
        Assert.Equal("連線元件安裝失敗：有其他程式正在安裝，請稍後再試（錯誤碼 1618）", ZeroTier.ExitCodeMessage(ZeroTier.MsiFailedBase + 1618));
        Assert.Equal("連線元件安裝失敗：請把錯誤碼回報給管理員（錯誤碼 1）", ZeroTier.ExitCodeMessage(ZeroTier.MsiFailedBase + 1));
        Assert.Equal("找不到連線服務的授權檔", ZeroTier.ExitCodeMessage(ZeroTier.ExitNoAuthToken));
        Assert.Equal("加入遊戲網路失敗（代碼 42）", ZeroTier.ExitCodeMessage(42));
    }
}
