/*
 * Runs the launcher's main window. On load it shows the banner, notices and version state, runs
 * the first-run wizard if needed, joins the game network and then checks for updates. The busy
 * flag is shared by the update, network and test-server flows, so only one of them runs at a time
 * and the Play button belongs to whichever is running. The refreshing flag stops RefreshInfo's own
 * control changes from firing OnSeason and OnVoice. Every change to cfg is saved right away and
 * then redrawn through RefreshInfo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GCLauncher;

/// <summary>
/// 登入器主視窗：首頁（公告、版本、下載與開始遊戲、語音）與測試服頁。
/// 建構式只建畫面；精靈、更新與遊戲網路都在 Loaded 才開始。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The banner and notice.txt are read from the folder of the running exe.
    /// </summary>
    private static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Loaded once per window. Choose and OnVoice change this object and save it.
    /// </summary>
    private readonly LauncherConfig cfg = LauncherConfig.Load();
    /// <summary>
    /// Restarted by every ShowToast, so a toast fades 3.2 s after the latest message.
    /// </summary>
    private readonly DispatcherTimer toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.2) };
    /// <summary>
    /// busy is set while an update, the network setup or a test-server start runs. networkReady
    /// caches a successful join, so later calls skip every check. refreshing is true only inside
    /// RefreshInfo's control updates.
    /// </summary>
    private bool busy, networkReady, refreshing;

    public MainWindow()
    {
        InitializeComponent();
        // The timer stops itself, so each toast fades out once.
        toastTimer.Tick += (_, _) => { toastTimer.Stop(); Toast.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromSeconds(0.3))); };
    }

    /// <summary>
    /// The order is screen first, then the wizard, then the network, then the update. A failed
    /// network step leaves the update for a later Play click.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        LoadBanner();
        LoadNotices();
        RefreshInfo();
        // Starts true when the chosen version is already installed, so an installed game gets an
        // update check on every launch. The wizard branch replaces it with whether a folder was
        // picked.
        bool download = VersionSetup.IsInstalled(cfg, cfg.Version);
        // 第一次開：還沒選過版本、兩版都沒裝 → 精靈
        if (!cfg.VersionChosen && !download && !VersionSetup.IsInstalled(cfg, GameVersion.S2))
        {
            var pick = VersionSetup.Ask(this, null, cfg);
            // Cancelling the wizard returns before any network or download work.
            if (pick == null) return;
            download = Choose(pick.Value.version, pick.Value.dir);
        }
        if (!await EnsureNetworkAsync()) return;
        if (download) await UpdateAsync();
    }

    /// <summary>套用選到的版本與位置並存檔；回傳 true 表示要接著下載。</summary>
    private bool Choose(GameVersion version, string? dir)
    {
        // A null dir means the version is already installed, so its stored folder is kept.
        if (dir != null) VersionSetup.Apply(cfg, version, dir);
        cfg.Version = version;
        cfg.VersionChosen = true;
        // A failed save keeps the choice in memory for this session and only shows a toast.
        try { cfg.Save(); }
        catch (Exception ex) { ShowToast("設定儲存失敗：" + ex.Message, true); }
        RefreshInfo();
        return dir != null;
    }

    // ---------- 畫面 ----------
    private void LoadBanner()
    {
        // The jpg is tried before the png, and the first one that loads wins. If neither loads,
        // the banner is left unchanged.
        foreach (var n in new[] { "banner.jpg", "banner.png" })
        {
            string p = Path.Combine(BaseDir, n);
            if (!File.Exists(p)) continue;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole image at EndInit, so the file is not held open
                // afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(p);
                bmp.EndInit();
                BannerImage.Source = bmp;
            }
            catch { continue; }
            return;
        }
    }

    /// <summary>notice.txt：每行 分類|標題|日期，最多顯示三則。</summary>
    private void LoadNotices()
    {
        string path = Path.Combine(BaseDir, "notice.txt");
        // Lines are trimmed, lines starting with # are skipped, and lines without a '|' are
        // dropped. A missing or empty file falls back to one welcome line.
        var lines = (File.Exists(path) ? File.ReadAllLines(path, System.Text.Encoding.UTF8) : new string[0])
            .Select(l => l.Trim()).Where(l => l.Contains("|") && !l.StartsWith("#")).ToList();
        if (lines.Count == 0) lines.Add("公告|歡迎回來，選好版本即可開始遊戲|");
        NoticeList.ItemsSource = lines.Take(3).Select(l =>
        {
            var p = l.Split('|');
            var c = p[0].Trim() switch
            {
                "活動" => Color.FromRgb(255, 138, 61),
                "更新" => Color.FromRgb(43, 196, 138),
                "維護" => Color.FromRgb(229, 72, 77),
                _ => Color.FromRgb(139, 108, 255),
            };
            // TagFg mixes the category color 45% toward white. For 255,138,61 that gives 255,
            // 138+117*0.45=190 and 61+194*0.45=148. The background and border use the same color
            // at alpha 48 and alpha 112.
            return new NoticeItem
            {
                Tag = p[0].Trim(),
                Title = p.Length > 1 ? p[1].Trim() : "",
                Date = p.Length > 2 ? p[2].Trim() : "",
                TagFg = new SolidColorBrush(Color.FromRgb((byte)(c.R + (255 - c.R) * 0.45), (byte)(c.G + (255 - c.G) * 0.45), (byte)(c.B + (255 - c.B) * 0.45))),
                TagBg = new SolidColorBrush(Color.FromArgb(48, c.R, c.G, c.B)),
                TagBorder = new SolidColorBrush(Color.FromArgb(112, c.R, c.G, c.B)),
            };
        }).ToList();
    }

    /// <summary>選的版本、它的資料夾與是否已安裝、語音選單和開始鈕。</summary>
    private void RefreshInfo()
    {
        // Setting IsChecked and the voice items below raises OnSeason and OnVoice. This flag makes
        // both handlers ignore those events.
        refreshing = true;
        S5Radio.IsChecked = cfg.Version == GameVersion.S5;
        S2Radio.IsChecked = cfg.Version == GameVersion.S2;
        bool installed = VersionSetup.IsInstalled(cfg, cfg.Version);
        FooterPath.Text = "遊戲資料夾：" + VersionSetup.CurrentDir(cfg, cfg.Version);
        GameText.Text = installed ? "已安裝" : "尚未下載";
        GameText.Foreground = new SolidColorBrush(installed ? Color.FromRgb(94, 224, 160) : Color.FromRgb(255, 176, 92));

        // Voice packs apply only to S5, and only packs that are Available in the game folder are
        // listed. S2 gets an empty list, which hides the voice row.
        var packs = cfg.Version == GameVersion.S5 ? VoicePacks.All.Where(v => VoicePacks.Available(cfg.GameDir, v.Id)).ToList() : new List<(string Id, string Name)>();
        VoiceBox.ItemsSource = packs.Select(v => new ComboBoxItem { Content = v.Name, Tag = v.Id }).ToList();
        var current = packs.Count > 0 ? VoicePacks.Detect(cfg.GameDir) : null;
        // If the detected pack is not in the list, the selection becomes null.
        VoiceBox.SelectedItem = VoiceBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == current);
        VoiceRow.Visibility = packs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        refreshing = false;

        // While busy, the running task owns the Play button and its texts.
        if (busy) return;
        PlayButton.IsEnabled = true;
        PlayLabel.Text = installed ? "開始遊戲" : "下載遊戲";
        HintText.Text = installed ? "按下後自動連線至遊戲伺服器" : "選擇安裝位置後開始下載";
    }

    // ---------- 版本 ----------
    private async void OnSeason(object sender, RoutedEventArgs e)
    {
        // Ignores the Checked events raised by RefreshInfo itself.
        if (refreshing) return;
        var version = sender == S2Radio ? GameVersion.S2 : GameVersion.S5;
        // No switching while busy. RefreshInfo puts the radio buttons back to cfg.Version.
        if (busy) { RefreshInfo(); return; }
        string? dir = null;
        // An installed version switches without asking. Otherwise the wizard opens with that
        // version preselected.
        if (!VersionSetup.IsInstalled(cfg, version))
        {
            var pick = VersionSetup.Ask(this, version, cfg);
            // 取消 → 回到原本的選擇
            if (pick == null) { RefreshInfo(); return; }
            dir = pick.Value.dir;
        }
        // Only a freshly picked folder leads to the network step and a download.
        if (Choose(version, dir) && await EnsureNetworkAsync()) await UpdateAsync();
    }

    private void OnVoice(object sender, SelectionChangedEventArgs e)
    {
        // Skips the events raised when RefreshInfo fills or selects VoiceBox.
        if (refreshing || VoiceBox.SelectedItem is not ComboBoxItem item) return;
        var id = (string)item.Tag;
        try
        {
            // The pack is applied before cfg records it, so a failed switch is never saved.
            VoicePacks.Apply(cfg.GameDir, id);
            cfg.Voice = id;
            cfg.Save();
            ShowToast("語音已切換為" + VoicePacks.NameOf(id), false);
        }
        catch (Exception ex) { ShowToast("語音切換失敗，請先關閉遊戲：" + ex.Message, true); }
        // Resyncs the combo box to the detected pack, which also undoes a failed selection.
        RefreshInfo();
    }

    // ---------- 下載與更新 ----------
    private async Task UpdateAsync()
    {
        busy = true;
        PlayButton.IsEnabled = false;
        PlayLabel.Text = "檢查更新…";
        // The Progress is created on the UI thread, so its callback updates controls on that
        // thread.
        var result = await Updater.RunAsync(cfg, cfg.Version, new Progress<UpdateProgress>(p =>
        {
            // Reports that arrive after busy was cleared are dropped, so they cannot reopen
            // UpdateBox.
            if (!busy) return;
            PlayLabel.Text = "更新中…";
            ShowStage($"正在更新 {p.FileName}（{p.Index}/{p.Count}）", p.Fraction);
        }));
        busy = false;
        UpdateBox.Visibility = Visibility.Collapsed;
        RefreshInfo();
        // Only one toast is shown: an unreachable server first, then an error, then the file
        // count. A run that updated nothing shows no toast.
        if (!result.ServerReachable) ShowToast("連不到更新伺服器，請確認遊戲網路後再試", true);
        else if (result.Error != null) ShowToast(result.Error, true);
        else if (result.Updated > 0) ShowToast($"更新完成，共 {result.Updated} 個檔案", false);
    }

    /// <summary>
    /// A null fraction shows text only and hides the bar. A fraction of 0.5 shows "50%" and fills
    /// half the bar.
    /// </summary>
    private void ShowStage(string text, double? fraction = null)
    {
        UpdateBox.Visibility = Visibility.Visible;
        UpdateText.Text = text;
        UpdatePercent.Text = fraction is null ? "" : $"{fraction.Value * 100:0}%";
        UpdateBar.Visibility = fraction is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateBar.Value = fraction ?? 0;
    }

    // ---------- 遊戲網路（與 CSO 面板同樣的步驟）----------
    private async Task<bool> EnsureNetworkAsync()
    {
        // Steps: already connected returns at once. If the component is missing, the installer is
        // downloaded. If it is installed, the code waits 8 s for an address. Otherwise it runs the
        // elevated join and then waits up to 90 s.
        if (networkReady) return true;
        busy = true;
        PlayButton.IsEnabled = false;
        PlayLabel.Text = "準備中…";
        try
        {
            ShowStage("檢查遊戲網路…");
            // The checks run on the thread pool so the window stays responsive.
            if (await Task.Run(ZeroTier.IsConnected)) return networkReady = true;
            // Stays empty when the component is already installed, and RunElevatedAsync gets that
            // empty string.
            string msi = "";
            if (!await Task.Run(ZeroTier.IsInstalled))
            {
                ShowStage("下載連線元件…");
                // got/1048576 gives MB, so 3145728 bytes shows 3.0 MB. A total of 0 means the size
                // is unknown and the bar is hidden.
                msi = (await ZeroTier.DownloadMsiAsync(new Progress<(long got, long total)>(p => ShowStage(
                    $"下載連線元件… {p.got / 1048576.0:0.0} MB", p.total > 0 ? (double)p.got / p.total : null))))!;
            }
            else
            {
                ShowStage("等待取得遊戲網路位址…");
                // If 8 s pass without an address, the code falls through to the elevated join.
                if (await ZeroTier.WaitForConnectedAsync(TimeSpan.FromSeconds(8))) return networkReady = true;
            }
            ShowStage("加入遊戲網路… 請在 Windows 視窗按「是」");
            ShowToast("請在 Windows 視窗按「是」", false);
            int code = await ZeroTier.RunElevatedAsync(msi);
            // Any non-zero exit code is turned into a message by ExitCodeMessage.
            if (code != 0) return NetworkFailed(ZeroTier.ExitCodeMessage(code));
            ShowStage("等待取得遊戲網路位址…");
            if (await ZeroTier.WaitForConnectedAsync(TimeSpan.FromSeconds(90))) return networkReady = true;
            return NetworkFailed("已加入遊戲網路，但還沒取得位址，請確認主機已開啟");
        }
        catch (ZeroTier.ElevationCanceledException) { return NetworkFailed("需要管理員權限才能加入遊戲網路"); }
        catch (Exception ex) { return NetworkFailed("連線元件下載失敗：" + ex.Message); }
        finally
        {
            // RefreshInfo runs after busy is cleared so it restores the Play button. The hint is
            // written after it so it is not overwritten.
            busy = false;
            UpdateBox.Visibility = Visibility.Collapsed;
            RefreshInfo();
            if (!networkReady) HintText.Text = "尚未加入遊戲網路，按開始遊戲重試";
        }
    }

    private bool NetworkFailed(string message)
    {
        ShowToast(message, true);
        return false;
    }

    // ---------- 開始遊戲 ----------
    private async void OnPlay(object sender, RoutedEventArgs e)
    {
        // The network comes first even when the click leads to a download.
        if (busy || !await EnsureNetworkAsync()) return;
        if (!VersionSetup.IsInstalled(cfg, cfg.Version))
        {
            await UpdateAsync();
            return;
        }
        bool s2 = cfg.Version == GameVersion.S2;
        try
        {
            // S2 starts from the Versions paths and S5 from cfg. The arguments are "{ServiceArg}
            // -ip {Host} {port}", with the port chosen per version.
            Process.Start(new ProcessStartInfo(s2 ? Versions.S2Exe : cfg.GameExe,
                string.Format("{0} -ip {1} {2}", ServerInfo.ServiceArg, ServerInfo.Host, s2 ? ServerInfo.S2Port : ServerInfo.Port))
            { WorkingDirectory = s2 ? Versions.S2Dir : cfg.GameDir, UseShellExecute = true });
        }
        catch (Win32Exception ex) { ShowToast("遊戲啟動失敗：" + ex.Message, true); return; }
        if (cfg.CloseOnLaunch) Close();
    }

    // ---------- 測試服 ----------
    private void OnHome(object sender, RoutedEventArgs e)
    {
        TestPage.Visibility = Visibility.Collapsed;
        HomePage.Visibility = Visibility.Visible;
    }

    private async void OnTestServer(object sender, RoutedEventArgs e)
    {
        HomePage.Visibility = Visibility.Collapsed;
        TestPage.Visibility = Visibility.Visible;
        // Prefills the password that was saved after the last accepted manifest.
        TestPassword.Password = TestServer.SavedPassword ?? "";
        TestStatus.Text = "檢查測試服狀態…";
        // Entry stays disabled until the status is known. It also stays disabled if the status
        // check throws.
        TestEnter.IsEnabled = false;
        try
        {
            var reason = await TestServer.ClosedReasonAsync();
            TestStatus.Text = reason ?? "測試服開放中，輸入密碼後進入";
            TestEnter.IsEnabled = reason == null;
        }
        catch (Exception ex) { TestStatus.Text = "無法連線到測試服：" + ex.Message; }
    }

    private async void OnTestStart(object sender, RoutedEventArgs e)
    {
        string pw = TestPassword.Password.Trim();
        // An empty password is rejected before any network work.
        if (pw.Length == 0) { ShowToast("請輸入測試服密碼", true); return; }
        if (busy || !await EnsureNetworkAsync()) return;
        busy = true;
        TestEnter.IsEnabled = false;
        try
        {
            List<TestServer.Entry> entries;
            // A forbidden reply means a wrong password. The return still runs finally, which
            // clears busy and re-enables entry.
            try { entries = await TestServer.ManifestAsync(pw); }
            catch (Exception ex) when (TestServer.IsForbidden(ex))
            {
                TestPassword.Password = "";
                TestStatus.Text = "測試服密碼錯誤，請重新輸入";
                TestPassword.Focus();
                return;
            }
            // The password is saved only after the server has accepted it for the manifest.
            TestServer.SavePassword(pw);
            var result = await TestServer.SyncAsync(cfg, pw, entries,
                new Progress<(string label, double frac)>(p => TestStatus.Text = $"{p.label}（{p.frac * 100:0}%）"));
            // A sync error stops before launch and leaves the message in TestStatus.
            if (result.Error != null) { TestStatus.Text = result.Error; return; }
            TestServer.Launch(ServerInfo.ServiceArg);
            if (cfg.CloseOnLaunch) Close();
        }
        catch (Exception ex) { TestStatus.Text = "測試服啟動失敗：" + ex.Message; }
        finally { busy = false; TestEnter.IsEnabled = true; }
    }

    // ---------- 連結 ----------
    private void OnWebsite(object sender, RoutedEventArgs e) => OpenLink(ServerInfo.WebsiteUrl);

    private void OnDiscord(object sender, RoutedEventArgs e) => OpenLink(ServerInfo.DiscordUrl);

    /// <summary>
    /// UseShellExecute hands the URL to the default browser.
    /// </summary>
    private void OpenLink(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { ShowToast("無法開啟瀏覽器：" + ex.Message, true); }
    }

    // ---------- 提示訊息 ----------
    private void ShowToast(string message, bool error)
    {
        ToastText.Text = message;
        // A red border marks an error and a green border marks success.
        Toast.BorderBrush = new SolidColorBrush(error ? Color.FromArgb(153, 248, 113, 113) : Color.FromArgb(153, 94, 224, 160));
        Toast.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(0.2)));
        // Stop then Start restarts the countdown, so quick messages each get the full 3.2 s.
        toastTimer.Stop();
        toastTimer.Start();
    }

    // ---------- 視窗控制 ----------
    private void OnDragWindow(object sender, MouseButtonEventArgs e)
    { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
