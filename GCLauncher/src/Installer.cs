/*
 * Shows the WinForms folder picker on top of a WPF window and gives the disk space that each
 * version needs. PickFolder borrows the WPF window's handle for the length of the dialog and then
 * releases it.
 */
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace GCLauncher;

/// <summary>
/// 安裝位置的選擇視窗與各版本需要的空間。
/// </summary>
internal static class Installer
{
    /// <summary>回傳選到的資料夾；按取消回傳 null。</summary>
    public static string? PickFolder(Window owner, string start)
    {
        using var dlg = new Forms.FolderBrowserDialog { Description = "選擇安裝位置", SelectedPath = start, ShowNewFolderButton = true };
        // FolderBrowserDialog wants a WinForms owner, so a NativeWindow borrows the WPF window's
        // handle to keep the picker modal to it. ReleaseHandle in finally detaches the borrowed
        // handle without destroying the WPF window.
        var parent = new Forms.NativeWindow();
        parent.AssignHandle(new WindowInteropHelper(owner).Handle);
        try { return dlg.ShowDialog(parent) == Forms.DialogResult.OK ? dlg.SelectedPath : null; }
        finally { parent.ReleaseHandle(); }
    }

    /// <summary>五代約 5 GB、二代約 1.6 GB（與 VersionSetup 顯示的大小一致）。</summary>
    public static long NeedBytes(GameVersion v) => v == GameVersion.S2 ? 1717986918L : 5L * 1024 * 1024 * 1024;
}
