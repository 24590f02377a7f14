namespace GCLauncher;

/// <summary>遊戲版本。</summary>
public enum GameVersion
{
    /// <summary>第五季。</summary>
    S5 = 0,

    /// <summary>第二季。</summary>
    S2 = 1,
}

/// <summary>
/// 目前選的那一種畫面效果。
/// </summary>
public enum Renderer
{
    /// <summary>遊戲自己的繪圖路徑，不動。</summary>
    Default = 0,

    /// <summary>DXVK 翻譯層。</summary>
    Dxvk = 1,

    /// <summary>dgVoodoo2 翻譯層。</summary>
    DgVoodoo = 2,

    /// <summary>舊版 d3d9.dll 放在遊戲旁邊。</summary>
    LegacyD3D9 = 3,
}
