/*
 * Decides where each game version lives and shows the dialog that picks a version and a folder.
 * Ask builds a WPF window in code, checks the typed folder (rooted, valid characters, enough free
 * space unless a game is already there), creates it and returns the version with the full path, or
 * null on cancel. Apply stores a chosen folder in LauncherConfig, writing null when it equals
 * DefaultDir so the root rule keeps deciding, then calls ApplyVersionDirs. S2 locations come from
 * Versions and S5 locations from cfg in CurrentDir, IsInstalled and Apply alike.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GCLauncher;

/// <summary>
/// 挑版本 + 指定安裝位置。把這兩件事收在一起，精靈和「切換版本」用同一套畫面。
/// 重點是：使用者選的是**資料夾**，不是檔名。
/// </summary>
internal static class VersionSetup
{
    /// <summary>
    /// S2 gets its own folder name; S5 uses WelbeLor.
    /// </summary>
    private static string FolderName(GameVersion v) => v == GameVersion.S2 ? "GrandChaseS2" : "WelbeLor";

    /// <summary>
    /// The default folder sits under Updater.Root, named by FolderName: GrandChaseS2 for S2,
    /// WelbeLor for every other version.
    /// </summary>
    public static string DefaultDir(GameVersion v) => Path.Combine(Updater.Root, FolderName(v));

    /// <summary>這台電腦上目前設定的位置。</summary>
    public static string CurrentDir(LauncherConfig cfg, GameVersion v) => v == GameVersion.S2 ? Versions.S2Dir : cfg.GameDir;

    /// <summary>
    /// Installed means both that the exe file exists and that IsGameDir accepts its folder.
    /// </summary>
    public static bool IsInstalled(LauncherConfig cfg, GameVersion v) =>
        v == GameVersion.S2
            ? File.Exists(Versions.S2Exe) && LauncherConfig.IsGameDir(Versions.S2Dir)
            : File.Exists(cfg.GameExe) && LauncherConfig.IsGameDir(cfg.GameDir);

    /// <summary>把選到的資料夾寫進設定。選到預設位置就照舊寫 null（走根目錄規則）。</summary>
    public static void Apply(LauncherConfig cfg, GameVersion v, string dir)
    {
        // Both sides go through Norm, so "D:\Games\WelbeLor\" and "d:\games\welbelor" count as the
        // default; choosing the default stores null so the root rule keeps applying.
        var auto = string.Equals(Norm(dir), Norm(DefaultDir(v)), StringComparison.OrdinalIgnoreCase);
        // S2 stores only its folder, while S5 also sets GameDir and GameExe, which CurrentDir and
        // IsInstalled read for S5.
        if (v == GameVersion.S2)
        {
            cfg.S2Dir = auto ? null : Norm(dir);
        }
        else
        {
            cfg.S5Dir = auto ? null : Norm(dir);
            cfg.GameDir = Norm(dir);
            // For the default folder, GameExe is main.exe directly under Updater.Root rather than
            // inside GameDir.
            cfg.GameExe = auto ? Path.Combine(Updater.Root, "main.exe") : Path.Combine(cfg.GameDir, "main.exe");
        }
        // Runs last, so it sees the S2Dir or S5Dir just written.
        cfg.ApplyVersionDirs();
    }

    /// <summary>
    /// GetFullPath resolves relative parts and throws on malformed input; trimming the trailing
    /// backslash makes "C:\X\" compare equal to "C:\X". A drive root like "D:\" keeps its backslash,
    /// since "D:" would mean that drive's current folder.
    /// </summary>
    private static string Norm(string p) => Path.GetFullPath(p) is var f && f == Path.GetPathRoot(f) ? f : f.TrimEnd('\\');

    /// <summary>
    /// Shown in the note under the path box and matches the sizes in the radio button labels.
    /// </summary>
    private static string SizeText(GameVersion v) => v == GameVersion.S2 ? "約 1.6 GB" : "約 5 GB";

    /// <summary>
    /// 顯示選擇視窗。fixedVersion 有值時版本選項鎖死（給「先下載版本」用）。
    /// 回傳 null 代表使用者按取消。
    /// </summary>
    public static (GameVersion version, string dir)? Ask(Window? owner, GameVersion? fixedVersion, LauncherConfig cfg)
    {
        // A locked version wins; otherwise the dialog opens on the configured version.
        var selected = fixedVersion ?? cfg.Version;

        var s5 = new RadioButton
        {
            Content = "S5 第五季（Season V EP2，約 5 GB）",
            GroupName = "SetupVersion", Margin = new Thickness(0, 8, 0, 0), IsChecked = selected == GameVersion.S5
        };
        var s2 = new RadioButton
        {
            Content = "S2 第二季（約 1.6 GB）",
            GroupName = "SetupVersion", Margin = new Thickness(0, 6, 0, 0), IsChecked = selected == GameVersion.S2
        };

        // Starts at the folder currently set for that version, which may be the default.
        var path = new TextBox
        {
            Text = CurrentDir(cfg, selected),
            Padding = new Thickness(6, 4, 6, 4), VerticalContentAlignment = VerticalAlignment.Center
        };
        var browse = new Button { Content = "瀏覽…", Width = 80, Margin = new Thickness(8, 0, 0, 0) };
        var note = new TextBlock { Margin = new Thickness(0, 10, 0, 0), Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };

        // Once true, a version switch no longer overwrites the path box.
        var edited = false;
        // Only changes made while the box has keyboard focus count, so text set by refresh or by
        // code does not set edited.
        path.TextChanged += (_, _) => { if (path.IsKeyboardFocused) edited = true; };

        // 換版本時：沒手動改過路徑就跟著換成對應預設位置。
        RoutedEventHandler refresh = (_, _) =>
        {
            if (!edited) path.Text = CurrentDir(cfg, Selected());
            Note();
        };
        s5.Checked += refresh;
        s2.Checked += refresh;
        // Fills the note for the starting selection, because the Checked handlers were attached
        // after IsChecked was already set.
        Note();

        var go = new Button { Content = "開始下載", Width = 100, IsDefault = true };
        var cancel = new Button { Content = "取消", Width = 90, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };

        var pathRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Browse is added first and docked right, so the text box, added last, fills the remaining
        // width.
        DockPanel.SetDock(browse, Dock.Right);
        pathRow.Children.Add(browse);
        pathRow.Children.Add(path);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        buttons.Children.Add(go);
        buttons.Children.Add(cancel);

        var body = new StackPanel { Margin = new Thickness(20) };
        // With a locked version the radio buttons are never shown, and Selected() returns
        // fixedVersion regardless of them.
        if (fixedVersion == null)
        {
            body.Children.Add(new TextBlock { Text = "選擇要下載的版本：", FontSize = 14 });
            body.Children.Add(s5);
            body.Children.Add(s2);
            body.Children.Add(new TextBlock
            {
                Text = "只會下載選的版本，之後可以在登入器切換（切換時才下載另一版）。",
                Margin = new Thickness(0, 6, 0, 0), Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap
            });
            body.Children.Add(new TextBlock { Text = "安裝位置：", FontSize = 14, Margin = new Thickness(0, 16, 0, 0) });
        }
        else
        {
            body.Children.Add(new TextBlock
            {
                Text = $"{Versions.Title((GameVersion)fixedVersion)}（{(fixedVersion == GameVersion.S2 ? "S2 第二季" : "S5 第五季")}）還沒下載，請選擇安裝位置：",
                FontSize = 14, TextWrapping = TextWrapping.Wrap
            });
        }
        body.Children.Add(pathRow);
        body.Children.Add(note);
        body.Children.Add(buttons);

        // Width is fixed and height follows the content, which differs with and without the
        // version choice.
        var win = new Window
        {
            Title = fixedVersion == null ? "選擇要下載的版本" : "選擇安裝位置",
            Content = body,
            Width = 520,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            FontFamily = new FontFamily("Microsoft JhengHei UI, Segoe UI"),
            Owner = owner, ShowInTaskbar = false
        };

        browse.Click += (_, _) =>
        {
            // The picker opens at the root of the current path, or with an empty start when the
            // text has no root.
            var dir = Installer.PickFolder(win, Path.GetPathRoot(path.Text) ?? "");
            if (dir == null) return;
            // 選父資料夾時自動接上對應名字；真的選到該版本資料夾就不多接一層。
            var name = FolderName(Selected());
            // If the picked folder is already named, for example, WelbeLor, it is used as is;
            // otherwise WelbeLor is added to it as a subfolder.
            var leaf = Path.GetFileName(dir.TrimEnd('\\')).Equals(name, StringComparison.OrdinalIgnoreCase);
            // Example: for S5, picking D:\Games gives D:\Games\WelbeLor, while picking
            // D:\Games\welbelor\ keeps that folder as it is.
            path.Text = leaf ? dir : Path.Combine(dir, name);
            // Marks the path as the user's, so a later version switch keeps the browsed folder.
            edited = true;
        };

        go.Click += (_, _) =>
        {
            // Surrounding spaces and quote marks are removed first, so a pasted path wrapped in
            // quotes is accepted.
            var dir = path.Text.Trim().Trim('"');
            // Rejects anything shorter than a drive root such as D:\ (3 characters), unrooted text
            // and invalid characters before the disk is touched.
            if (dir.Length < 3 || !Path.IsPathRooted(dir) || dir.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                MessageBox.Show(win, "請輸入完整的資料夾路徑，例如 D:\\WelbeLor。", "路徑不正確",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                var full = Path.GetFullPath(dir);
                var need = Installer.NeedBytes(Selected());
                // Free space is read from the drive of the resolved path; a folder IsGameDir
                // already accepts skips the check.
                var free = new DriveInfo(Path.GetPathRoot(full)!).AvailableFreeSpace;
                if (!IsInstalledAt(full) && free < need)
                {
                    // GB figures use integer division, so a need of 6,000,000,000 bytes shows as 5
                    // GB.
                    MessageBox.Show(win,
                        $"{Path.GetPathRoot(full)} 的空間不足，需要約 {need / (1024 * 1024 * 1024)} GB，目前剩 {free / (1024 * 1024 * 1024)} GB。",
                        "空間不足", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Creating the folder here means a location that cannot be created fails inside
                // the dialog, through the catch below.
                Directory.CreateDirectory(full);
                // The box now holds the absolute path, which is what Ask returns.
                path.Text = full;
            }
            catch (Exception ex)
            {
                MessageBox.Show(win, "無法使用這個位置：" + ex.Message, "路徑不正確", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Setting DialogResult closes the window and makes ShowDialog return true.
            win.DialogResult = true;
        };

        // Cancel, Esc or closing the window leaves the result not true, which gives null.
        return win.ShowDialog() == true ? (Selected(), path.Text) : null;

        // Reads the radio buttons at call time, so it always reflects the current choice.
        GameVersion Selected() => fixedVersion ?? (s2.IsChecked == true ? GameVersion.S2 : GameVersion.S5);

        void Note() => note.Text = $"會下載到這個資料夾（{SizeText(Selected())}），之後自動更新也會更新這裡。";

        // Only the folder contents are checked here, not which version they belong to.
        static bool IsInstalledAt(string dir) => LauncherConfig.IsGameDir(dir);
    }
}
