/*
 * Holds the fixed values the launcher shares for reaching the game: the server address and ports,
 * the first argument for main.exe, community links, and the ZeroTier network id, address prefix
 * and installer downloads.
 */
namespace GCLauncher;

/// <summary>
/// 伺服器 IP、埠號與連線相關的固定值。
/// </summary>
internal static class ServerInfo
{
    /// <summary>
    /// ZeroTier.IsConnected and AdaptersBeforeGameIp compare adapter IPv4 strings to this exact
    /// text.
    /// </summary>
    public const string Ip = "10.147.233.1";

    /// <summary>連線與下載用的伺服器位址：環境變數 LAUNCHER_SERVER，未設定時就是 Ip。</summary>
    public static readonly string Host = System.Environment.GetEnvironmentVariable("LAUNCHER_SERVER") ?? Ip;
    public const int Port = 9501;
    public const int S2Port = 12501;

    public const int UpdatePort = 9555;

    /// <summary>
    /// main.exe 的第一個參數（正式版與測試服的啟動都用它）。沒有任何檔案寫出它的值，部署時要填入。
    /// </summary>
    public const string ServiceArg = "SERVICE_ARG";

    /// <summary>網站與社群連結。</summary>
    public const string WebsiteUrl = "https://www.gameserver.example/";
    public const string DiscordUrl = "https://discord.gg/INVITE_CODE";

    /// <summary>
    /// Matched with StartsWith against adapter IPv4 strings to spot a game-network address.
    /// </summary>
    public const string ZtSubnetPrefix = "10.147.";
    /// <summary>
    /// Put into the local API path /network/{id} when joining.
    /// </summary>
    public const string ZtNetworkId = "ZT_NETWORK_ID";
    public const string ZtMsiUrl = "https://download.zerotier.com/dist/ZeroTier%20One.msi";
    /// <summary>
    /// Chosen only when Windows reports a version below 6.3.
    /// </summary>
    public const string ZtMsiUrlLegacy = "https://download.zerotier.com/RELEASES/1.6.6/dist/ZeroTier%20One.msi";
}
