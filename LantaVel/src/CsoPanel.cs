/*
 * Runs the launcher panel hosted by a window. On load it joins the game network through the
 * ZeroTier helper, then probes the game server over TCP and fetches the maintenance note on a
 * timer, and runs the updater until one update reaches the server. A single play button installs,
 * retries the network or launches the game, depending on shared flags (networkReady, serverOnline,
 * updating, launching, networkBusy) that RefreshPlayButton reads. While updating, launching or
 * networkBusy is set, RefreshPlayButton leaves the button as the running operation set it. A
 * settings overlay edits the shared LauncherConfig and GameOptions, and toasts and a staged
 * progress box report each step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using IO = System.IO;
using Path = System.IO.Path;
using Task = System.Threading.Tasks.Task;
using GCLauncher;

namespace LantaVel
{
    /// <summary>
    /// 嵌入式面板：由登入器視窗承載，設定與訊息保留在本體內顯示。
    /// </summary>
    public partial class CsoPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Looked up from the visual tree on every access, so it is null until the panel sits
        /// inside a window; the snapshot, dialogs and window buttons all run after that.
        /// </summary>
        private Window HostWindow => Window.GetWindow(this);

        /// <summary>缺檔不啟動，導回 GrandChase（由原視窗代管）。</summary>
        public Action ReturnToGrandChase;
        /// <summary>
        /// True when the configured folder fails the game-folder check or the command line carries
        /// the uninstalled flag; index 0 is the executable path, so only later arguments count. It
        /// is re-evaluated on each read, so it changes as soon as cfg.GameDir changes.
        /// </summary>
        private bool MissingGame => !LauncherConfig.IsGameDir(cfg.GameDir)
            || Array.IndexOf(Environment.GetCommandLineArgs(), "--cso-uninstalled") > 0;
        /// <summary>
        /// Does nothing if the host never assigned the callback.
        /// </summary>
        private void OnGrandChase(object sender, RoutedEventArgs e) => ReturnToGrandChase?.Invoke();

        private static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Loaded once per panel; settings, installs and the firewall decline all mutate this same
        /// instance before saving it.
        /// </summary>
        private readonly LauncherConfig cfg = LauncherConfig.Load();
        /// <summary>
        /// Poll period; CheckServerAsync rewrites it to 15 s when the server answers and 5 s
        /// otherwise, and forces 5 s while no update has reached the server.
        /// </summary>
        private readonly DispatcherTimer statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Toast lifetime; ShowToast restarts it so each new message gets the full 3.2 s before
        /// fading out.
        /// </summary>
        private readonly DispatcherTimer toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.2) };
        private readonly Random rng = new Random();
        /// <summary>
        /// loaded stops OnLoaded running twice; checking stops overlapping probes; firstCheck makes
        /// the next probe show the grey checking state; networkBusy, launching and updating tell
        /// RefreshPlayButton to leave the button alone.
        /// </summary>
        private bool loaded, checking, firstCheck = true, networkReady, networkBusy, serverOnline, launching;
        /// <summary>
        /// Last network failure text, used as the hint while networkReady is false; cleared at the
        /// start of each network attempt.
        /// </summary>
        private string networkError;
        /// <summary>
        /// Maintenance text from the latest check; null means no maintenance.
        /// </summary>
        private string maintenanceNote;
        private bool updating;
        /// <summary>
        /// Set only from an update whose server was reachable; while false, each status check tries
        /// the update again.
        /// </summary>
        private bool updateChecked;

        public CsoPanel()
        {
            InitializeComponent();
            VersionText.Text = LauncherVersion();
            Loaded += OnLoaded;
            // The timer stops itself on its first tick so the fade-out runs once per message.
            toastTimer.Tick += (s, e) => { toastTimer.Stop(); Fade(Toast, 0, 0.3); };
            RuntimeSupport.Attach(this);
        }

        private static string LauncherVersion()
        {
            return "Launcher v1.3.8";
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-parented; this keeps the starfield,
            // frost hooks and timer handler from being added twice.
            if (loaded) return;
            loaded = true;
            // Clips to rounded 18-px corners using the size at load time; the clip is not rebuilt
            // on resize.
            Root.Clip = new RectangleGeometry(new Rect(0, 0, Root.ActualWidth, Root.ActualHeight), 18, 18);
            LoadBanner();
            LoadNotices();
            RefreshInfo();
            BuildStarField();
            // Forces a layout pass so the panels have real positions and sizes before ApplyFrost
            // maps them onto the banner.
            UpdateLayout();
            ApplyFrost(ServerPanel, ServerFrost, 20);
            ApplyFrost(NewsPanel, NewsFrost, 16);
            // The frost viewbox is in absolute banner coordinates, so it is re-mapped whenever a
            // panel's size changes.
            ServerPanel.SizeChanged += (_, __) => ApplyFrost(ServerPanel, ServerFrost, 20);
            NewsPanel.SizeChanged += (_, __) => ApplyFrost(NewsPanel, NewsFrost, 16);

            // Snapshot mode skips networking and server checks entirely, shows fixed preview text
            // and captures the window.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--snap") > 0)
            {
                StatusText.Text = "介面預覽";
                HintText.Text = "經典版主視覺";
                RefreshPlayButton();
                await SnapIfRequested();
            }
            else
            {
                // Subscribed here but started only after the network is ready, so no probes run
                // while the game is missing or the network has failed.
                statusTimer.Tick += async (_, __) => await CheckServerAsync();
                // With no game present the panel shows a grey not-installed state and the button
                // offers installation instead of connecting.
                if (MissingGame) { SetStatus("尚未安裝", System.Windows.Media.Colors.Gray, "— ms"); RefreshPlayButton(); }
                else await StartAfterNetworkAsync();
            }
        }

        private async Task StartAfterNetworkAsync()
        {
            // On failure the timer stays stopped; the play or refresh button calls this again to
            // retry.
            if (!await EnsureNetworkAsync()) return;
            statusTimer.Start();
            await CheckServerAsync();
        }

        private async Task<bool> EnsureNetworkAsync()
        {
            // Marks the step busy so RefreshPlayButton won't re-enable the button mid-way; the
            // finally block clears it and recomputes the button on every exit path.
            networkBusy = true;
            networkError = null;
            PlayButton.IsEnabled = false;
            PlayLabel.Text = "準備中…";
            HintText.Text = "";
            try
            {
                ShowStage("檢查遊戲網路…");
                // Already connected means no download and no elevation prompt.
                if (await Task.Run(ZeroTier.IsConnected)) return NetworkReady();
                // Stays empty when the component is already installed, so the elevated join then
                // receives an empty path.
                string msi = "";
                if (!await Task.Run(ZeroTier.IsInstalled))
                {
                    ShowStage("下載連線元件…");
                    // Reports bytes as MB; with an unknown total (0) a fixed 12.0 is shown as the
                    // total and the fraction is null, hiding the bar. E.g. 3145728 of 6291456
                    // bytes shows "3.0 / 6.0 MB" and a 50% bar.
                    var progress = new Progress<(long done, long total)>(p => ShowStage(
                        $"下載連線元件… {p.done / 1048576.0:0.0} / {(p.total > 0 ? p.total / 1048576.0 : 12.0):0.0} MB",
                        p.total > 0 ? (double)p.done / p.total : (double?)null));
                    msi = await ZeroTier.DownloadMsiAsync(progress);
                }
                else
                {
                    // 已安裝但未連上，多半是服務還在啟動；直接輪詢網路位址，不要卡在「檢查元件狀態」。
                    ShowStage("等待取得遊戲網路位址…");
                    // A short 8 s wait covers a service that is still starting; on timeout the
                    // code falls through to the elevated join.
                    if (await ZeroTier.WaitForConnectedAsync(TimeSpan.FromSeconds(8))) return NetworkReady();
                }
                ShowStage("加入遊戲網路… 請在 Windows 視窗按「是」");
                ShowToast("請在 Windows 視窗按「是」", false);
                // A non-zero exit code is turned into a readable message and ends the attempt.
                int code = await ZeroTier.RunElevatedAsync(msi);
                if (code != 0) return NetworkFailed(ZeroTier.ExitCodeMessage(code));
                ShowStage("等待取得遊戲網路位址…");
                // After joining, the address may take a while to appear, so this waits up to 90 s.
                if (await ZeroTier.WaitForConnectedAsync(TimeSpan.FromSeconds(90))) return NetworkReady();
                return NetworkFailed("已加入遊戲網路，但還沒取得位址，請確認主機已開啟");
            }
            catch (ZeroTier.ElevationCanceledException) { return NetworkFailed("需要管理員權限才能加入遊戲網路"); }
            catch (Exception ex) { return NetworkFailed("連線元件下載失敗：" + ex.Message); }
            finally { networkBusy = false; HideStage(); RefreshPlayButton(); }
        }

        /// <summary>
        /// Returns the bool so callers can end with a single return NetworkReady().
        /// </summary>
        private bool NetworkReady()
        {
            networkReady = true;
            return true;
        }

        /// <summary>
        /// Leaves networkReady false, which makes RefreshPlayButton offer a retry with this message
        /// as the hint.
        /// </summary>
        private bool NetworkFailed(string message)
        {
            networkReady = false;
            networkError = message;
            SetStatus("未連線", System.Windows.Media.Color.FromRgb(156, 163, 175), "— ms");
            ShowToast(message, true);
            return false;
        }

        // ---------- 啟動測試 ----------

        private void ShowStage(string text, double? fraction = null)
        {
            // One progress box serves network, update and download steps; a null fraction shows
            // the text alone, with no bar and no percent.
            UpdateBox.Visibility = Visibility.Visible;
            UpdateText.Text = text;
            // E.g. fraction 0.427 shows "43%" and scales the bar to 0.427 of its width.
            UpdatePercent.Text = fraction is null ? "" : $"{fraction.Value * 100:0}%";
            UpdateBar.Visibility = fraction is null ? Visibility.Collapsed : Visibility.Visible;
            UpdateScale.ScaleX = fraction ?? 0;
        }
        private void HideStage() => UpdateBox.Visibility = Visibility.Collapsed;

        /// <summary>帶 --snap 路徑啟動時：截圖成 PNG 後關閉（供截圖驗證用，一般使用不會觸發）。</summary>
        private async Task SnapIfRequested()
        {
            var args = Environment.GetCommandLineArgs();
            int si = Array.IndexOf(args, "--snap");
            // Needs an output path after --snap; si must be positive because index 0 is the
            // executable.
            if (si <= 0 || si + 1 >= args.Length) return;
            // Either flag opens settings on a tab before capture; with both, the advanced tab wins
            // because it is opened last.
            if (Array.IndexOf(args, "--settings") > 0) OpenSettings(advanced: false);
            if (Array.IndexOf(args, "--advanced") > 0) OpenSettings(advanced: true);
            int delay = Array.IndexOf(args, "--snapdelay");
            // Waits --snapdelay milliseconds if given, otherwise 3500 ms, so fades and animations
            // settle first.
            await Task.Delay(delay > 0 && delay + 1 < args.Length ? int.Parse(args[delay + 1]) : 3500);
            var host = (FrameworkElement)HostWindow.Content;
            // The bitmap takes this panel's size at 96 DPI, while the host window's content is
            // what gets rendered into it.
            var bmp = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(host);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // Writes the PNG to the given path, then closes the host window, ending the snapshot
            // run.
            using (var fs = File.Create(args[si + 1])) enc.Save(fs);
            HostWindow.Close();
        }

        // ---------- 畫面初始化 ----------
        private void LoadBanner()
        {
            // Tries the JPEG name first, then PNG; the first file that decodes wins, a failed
            // decode moves on to the next name, and if neither loads the banner keeps its XAML
            // source.
            foreach (var n in new[] { "cso-banner.jpg", "cso-banner.png" })
            {
                string p = Path.Combine(BaseDir, n);
                if (!File.Exists(p)) continue;
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad decodes the whole file during EndInit, so the file is not held open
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

        /// <summary>毛玻璃：把背景對應部分的圖片作成 VisualBrush 塞進磨砂層。</summary>
        private void ApplyFrost(FrameworkElement panel, System.Windows.Controls.Grid frost, double radius)
        {
            // Assumes the frost grid's first child is the Rectangle to paint.
            var r = (Rectangle)frost.Children[0];
            // Maps the panel's corner, padded 30 px outward, into banner coordinates; with the 60
            // px added to each size, the crop extends 30 px past every edge so blurred edges still
            // have source pixels.
            var origin = panel.TranslatePoint(new Point(-30, -30), BannerImage);
            r.Fill = new VisualBrush(BannerImage)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(origin, new Size(panel.ActualWidth + 60, panel.ActualHeight + 60)),
                Stretch = Stretch.Fill,
            };
            // The clip radius is one less than the panel's so the frost stays inside the border's
            // curve.
            frost.Clip = new RectangleGeometry(new Rect(0, 0, frost.ActualWidth, frost.ActualHeight), radius - 1, radius - 1);
        }

        private void BuildStarField()
        {
            // Uses Root's current size, so it must run after layout.
            double w = Root.ActualWidth, h = Root.ActualHeight;
            // 90 twinkling white dots, 0.6 to 2.4 px wide, kept to the top 85%; each pulses
            // between its own random opacities with a random start delay so they don't blink in
            // step.
            for (int i = 0; i < 90; i++)
            {
                double d = rng.NextDouble() * 1.8 + 0.6;
                var s = new Ellipse { Width = d, Height = d, Fill = System.Windows.Media.Brushes.White, Opacity = 0.2 };
                Canvas.SetLeft(s, rng.NextDouble() * w);
                Canvas.SetTop(s, rng.NextDouble() * h * 0.85);
                StarField.Children.Add(s);
                s.BeginAnimation(OpacityProperty, new DoubleAnimation(0.1 + rng.NextDouble() * 0.2, 0.5 + rng.NextDouble() * 0.5,
                    TimeSpan.FromSeconds(1.5 + rng.NextDouble() * 3)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                        BeginTime = TimeSpan.FromSeconds(rng.NextDouble() * 3) });
            }
            // 28 orange embers start in the bottom 60 px of the left three quarters, then rise 200
            // to 500 px and drift up to 35 px sideways over 6 to 12 s, repeating forever.
            for (int i = 0; i < 28; i++)
            {
                double d = rng.NextDouble() * 3 + 1.5;
                var s = new Ellipse { Width = d, Height = d, Opacity = 0, Fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(255, (byte)rng.Next(120, 190), 60)) };
                var tt = new TranslateTransform();
                s.RenderTransform = tt;
                Canvas.SetLeft(s, rng.NextDouble() * w * 0.75);
                Canvas.SetTop(s, h - rng.NextDouble() * 60);
                StarField.Children.Add(s);
                var dur = TimeSpan.FromSeconds(6 + rng.NextDouble() * 6);
                var delay = TimeSpan.FromSeconds(rng.NextDouble() * 8);
                tt.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -(200 + rng.NextDouble() * 300), dur)
                    { BeginTime = delay, RepeatBehavior = RepeatBehavior.Forever });
                tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, rng.NextDouble() * 70 - 35, dur)
                    { BeginTime = delay, RepeatBehavior = RepeatBehavior.Forever });
                // Opacity fades in to 0.85 over the first 20% of each cycle and back to 0 by its
                // end; it shares duration and delay with the motion so each trip fades in step.
                var op = new DoubleAnimationUsingKeyFrames { Duration = dur, BeginTime = delay, RepeatBehavior = RepeatBehavior.Forever };
                op.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
                op.KeyFrames.Add(new LinearDoubleKeyFrame(0.85, KeyTime.FromPercent(0.2)));
                op.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
                s.BeginAnimation(OpacityProperty, op);
            }
        }

        /// <summary>
        /// Server text replaces the local file when given; otherwise the local notice file is read
        /// as UTF-8, or nothing when it is absent.
        /// </summary>
        private void LoadNotices(string serverText = null)
        {
            var lines = new List<string>();
            string path = Path.Combine(BaseDir, "cso-notice.txt");
            IEnumerable<string> src = serverText != null ? serverText.Split('\n')
                : File.Exists(path) ? File.ReadAllLines(path, System.Text.Encoding.UTF8) : Enumerable.Empty<string>();
            // Only trimmed lines with a '|' that don't start with '#' count; "更新|New map|" splits
            // into tag, title and an empty date.
            lines.AddRange(src.Select(l => l.Trim()).Where(l => l.Contains("|") && !l.StartsWith("#")));
            // With no usable lines one built-in notice is added, so the list is never empty.
            if (lines.Count == 0) lines.Add("公告|開啟登入器即可自動連線遊玩|");
            // Only the first three notices are shown.
            NoticeList.ItemsSource = lines.Take(3).Select(l =>
            {
                var p = l.Split('|');
                var c = TagColor(p[0].Trim());
                return new NoticeItem
                {
                    Tag = p[0].Trim(),
                    Title = p.Length > 1 ? p[1].Trim() : "",
                    Date = p.Length > 2 ? p[2].Trim() : "",
                    TagFg = new System.Windows.Media.SolidColorBrush(Lerp(c, System.Windows.Media.Colors.White, 0.45)),
                    TagBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(48, c.R, c.G, c.B)),
                    TagBorder = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(112, c.R, c.G, c.B)),
                };
            }).ToList();
        }

        /// <summary>公告分類 → 標籤配色。</summary>
        private static System.Windows.Media.Color TagColor(string tag) => tag switch
        {
            "公告" => System.Windows.Media.Color.FromRgb(139, 108, 255),
            "活動" => System.Windows.Media.Color.FromRgb(255, 138, 61),
            "更新" => System.Windows.Media.Color.FromRgb(43, 196, 138),
            "維護" => System.Windows.Media.Color.FromRgb(229, 72, 77),
            _ => System.Windows.Media.Color.FromRgb(142, 135, 184),
        };

        /// <summary>
        /// Blends each channel linearly and truncates; R 139 toward 255 at t 0.45 gives 139 + 116 ×
        /// 0.45 = 191.2, stored as 191.
        /// </summary>
        private static System.Windows.Media.Color Lerp(System.Windows.Media.Color a, System.Windows.Media.Color b, double t) =>
            System.Windows.Media.Color.FromRgb(
                (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

        private void RefreshInfo()
        {
            FooterPath.Text = "遊戲資料夾：" + cfg.GameDir;
            // Needs both the exe file and a valid folder to show green "found"; otherwise orange.
            bool hasGame = File.Exists(cfg.GameExe) && LauncherConfig.IsGameDir(cfg.GameDir);
            SetInfo(GameText, hasGame ? "已找到" : "尚未下載", hasGame);
        }

        private static void SetInfo(System.Windows.Controls.TextBlock tb, string text, bool ok)
        {
            tb.Text = text;
            tb.Foreground = new System.Windows.Media.SolidColorBrush(ok
                ? System.Windows.Media.Color.FromRgb(94, 224, 160) : System.Windows.Media.Color.FromRgb(255, 176, 92));
        }

        // ---------- 伺服器狀態 ----------
        private void SetStatus(string text, System.Windows.Media.Color color, string ping)
        {
            StatusText.Text = text;
            StatusDot.Fill = new System.Windows.Media.SolidColorBrush(color);
            StatusRing.Fill = new System.Windows.Media.SolidColorBrush(color);
            PingText.Text = ping;
        }

        private async Task CheckServerAsync()
        {
            // A probe already running makes overlapping timer ticks or refresh clicks return at
            // once.
            if (checking) return;
            checking = true;
            // The grey checking state shows only on the first probe or after a refresh, so
            // periodic polls don't flicker.
            if (firstCheck) SetStatus("檢查中", System.Windows.Media.Color.FromRgb(156, 163, 175), "— ms");
            var sw = Stopwatch.StartNew();
            bool online = false;
            try
            {
                using var client = new TcpClient();
                // Liveness is a TCP connect to Updater.Server raced against 2.5 s; a slower server
                // counts as offline, and the stopwatch time becomes the displayed ping.
                var connect = client.ConnectAsync(Updater.Server, 30002);
                if (await Task.WhenAny(connect, Task.Delay(2500)) == connect) { await connect; online = client.Connected; }
            }
            catch { online = false; }
            sw.Stop();
            // Fetched on every check, even when the TCP probe failed; null means no maintenance.
            maintenanceNote = await Updater.FetchMaintenanceAsync();
            bool maintenance = maintenanceNote != null;
            // The host check runs only under maintenance, off the UI thread.
            bool hostBypass = maintenance && await Task.Run(IsServerHost);
            // Cleared before the update step, so timer ticks can probe again while an update runs.
            checking = false;
            // The label shows maintenance whenever the server is unreachable or under maintenance,
            // yet serverOnline still lets the host play through maintenance when the server
            // answers.
            if (online && !maintenance) SetStatus("伺服器開放中", System.Windows.Media.Color.FromRgb(52, 211, 153), $"{sw.ElapsedMilliseconds} ms");
            else SetStatus("伺服器維修中", System.Windows.Media.Color.FromRgb(248, 113, 113), "— ms");
            serverOnline = online && (!maintenance || hostBypass);
            statusTimer.Interval = TimeSpan.FromSeconds(online ? 15 : 5);
            firstCheck = false;
            RefreshPlayButton();
            // Runs the updater once the game is present and no update has reached the server yet;
            // updating stops a later tick re-entering.
            if (!MissingGame && !updateChecked && !updating) await RunUpdateAsync();
            // Keeps polling every 5 s until an update reaches the server, overriding the interval
            // set above.
            if (!updateChecked) statusTimer.Interval = TimeSpan.FromSeconds(5);
        }

        /// <summary>本機是否為伺服器主機（有 10.147.233.1）。主機被維修鎖擋掉就無法上線開房間，因此例外放行。</summary>
        private static bool IsServerHost()
        {
            try
            {
                // Compares each adapter's unicast addresses as exact strings against one fixed
                // address; any enumeration error counts as not the host.
                return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                    n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == "10.147.233.1"));
            }
            catch { return false; }
        }

        private void RefreshPlayButton()
        {
            // While an operation owns the button, leave it as that operation set it.
            if (updating || launching || networkBusy) return;
            // Checks run in priority order: missing game, then network, then server state.
            if (MissingGame) { PlayButton.IsEnabled = true; PlayLabel.Text = "安裝遊戲"; HintText.Text = "選擇安裝資料夾，下載 CSO2014"; return; }
            if (!networkReady)
            {
                PlayButton.IsEnabled = true;
                PlayLabel.Text = "重試連線";
                HintText.Text = networkError ?? "尚未加入遊戲網路";
                return;
            }
            // serverOnline already includes the host's maintenance bypass, so the host can still
            // press play.
            PlayButton.IsEnabled = serverOnline;
            PlayLabel.Text = serverOnline ? "開始遊戲" : "伺服器維修中";
            if (maintenanceNote != null)
                HintText.Text = serverOnline ? "維修中（主機可進入測試）：" + maintenanceNote
                                             : "伺服器維修中，" + maintenanceNote;
            else HintText.Text = serverOnline ? "按下後自動連線至 CydaNo 伺服器" : "伺服器維修中，開放後會自動恢復";
        }

        private async Task RunUpdateAsync()
        {
            // Set first so timer ticks and OnPlay skip while files change.
            updating = true;
            PlayButton.IsEnabled = false;
            PlayLabel.Text = "檢查更新…";
            // Server notices replace the local list when the fetch returns text.
            string serverNotice = await Updater.FetchNoticeAsync();
            if (serverNotice != null) LoadNotices(serverNotice);
            var speedWatch = Stopwatch.StartNew();
            long speedBaseBytes = 0;
            double speed = 0;
            var result = await Updater.RunAsync(new Progress<UpdateProgress>(p =>
            {
                // Ignores reports that arrive after the update has finished.
                if (!updating) return;

                PlayLabel.Text = "更新中…";
                double sec = speedWatch.Elapsed.TotalSeconds;
                // Samples speed at most once per elapsed second, then smooths it as 70% old plus
                // 30% new; old 10 MB/s and new 20 MB/s give 13 MB/s.
                if (sec >= 1)
                {
                    double inst = (p.DoneBytes - speedBaseBytes) / sec;
                    speed = speed <= 0 ? inst : speed * 0.7 + inst * 0.3;
                    speedBaseBytes = p.DoneBytes;
                    speedWatch.Restart();
                }
                // Totals of 200 MB or more are shown as a full download with GB, speed and ETA;
                // smaller runs show the file name and index.
                if (p.TotalBytes >= 200 * 1048576L)
                {
                    string stage = $"{p.DoneBytes / 1073741824.0:0.00} / {p.TotalBytes / 1073741824.0:0.00} GB";
                    if (speed > 0) stage += $"・{speed / 1048576.0:0.0} MB/s";
                    ShowStage(stage, p.Fraction);
                    HintText.Text = speed > 0
                        ? "正在下載遊戲，約剩 " + FormatEta((p.TotalBytes - p.DoneBytes) / speed)
                        : "正在下載遊戲…";
                }
                else ShowStage($"正在更新 {p.FileName}（{p.Index}/{p.Count}）", p.Fraction);
            }));
            updating = false;
            // Only a reachable server marks the update done; otherwise CheckServerAsync tries
            // again on a later tick.
            updateChecked = result.ServerReachable;
            // A replaced launcher triggers a restart: the 1 s delay lets the toast show, then the
            // new launcher starts and this app shuts down.
            if (result.LauncherReplaced)
            {
                ShowToast("登入器已更新，正在重新啟動", false);
                await Task.Delay(1000);
                Updater.RestartLauncher();
                System.Windows.Application.Current.Shutdown();
                return;
            }
            HideStage();
            RefreshInfo();
            // The toast is the error if any, else the updated count with an optional cleanup note,
            // else cleanup only; nothing shows when nothing changed.
            string cleaned = result.Removed > 0 ? $"，已移除 {result.Removed} 個舊版多餘檔案" : "";
            if (result.Error != null) ShowToast(result.Error, true);
            else if (result.Updated > 0) ShowToast($"更新完成，共 {result.Updated} 個檔案{cleaned}", false);
            else if (result.Removed > 0) ShowToast($"已移除 {result.Removed} 個舊版多餘檔案", false);
            RefreshPlayButton();
        }

        /// <summary>把「剩餘幾秒」轉成「約剩 X 分 / X 小時 Y 分」。</summary>
        private static string FormatEta(double seconds)
        {
            // A non-finite estimate shows the calculating text.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return "計算中";
            if (seconds < 60) return "不到 1 分鐘";
            var t = TimeSpan.FromSeconds(seconds);
            // Under an hour, minutes round up: 61 s gives 2 minutes.
            if (t.TotalHours < 1) return $"{(int)Math.Ceiling(t.TotalMinutes)} 分鐘";
            // An hour or more truncates: 5430 s gives 1 hour 30 minutes.
            return $"{(int)t.TotalHours} 小時 {t.Minutes} 分";
        }

        // ---------- 開始遊戲 ----------
        private async void OnPlay(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while any operation is running.
            if (updating || networkBusy || launching) return;
            if (MissingGame)
            {
                // The same button installs the game when it is missing.
                await InstallGameAsync();
                return;
            }
            if (!networkReady)
            {
                // Without the network, the button retries the network and server check instead of
                // launching.
                if (!networkBusy) await StartAfterNetworkAsync();
                return;
            }
            if (!serverOnline || updating) return;
            string exe = cfg.GameExe, dir = cfg.GameDir;
            if (!File.Exists(exe) || !LauncherConfig.IsGameDir(dir))
            {
                // A missing exe in the updater's default folder triggers a re-download; any other
                // folder sends the user to settings to locate the exe.
                if (cfg.GameDir.Equals(Updater.GameDataDir, StringComparison.OrdinalIgnoreCase))
                {
                    // 自動下載（預設路徑）的檔案不完整：補下，不把不知情的新手丟去找檔。
                    ShowToast("遊戲檔案不完整，重新下載中", true);
                    // Cleared so this run's result decides again whether polling keeps retrying
                    // the update.
                    updateChecked = false;
                    await RunUpdateAsync();
                    return;
                }
                ShowToast("找不到遊戲主程式，請在設定裡選擇 cstrike-online.exe", true);
                OpenSettings(advanced: true);
                return;
            }
            // Each process named like the game exe is checked: a responsive one with a window
            // stops the launch, others are killed and given up to 3 s to exit. Per-process errors
            // are ignored.
            foreach (var proc in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
            {
                try
                {
                    if (proc.MainWindowHandle != IntPtr.Zero && proc.Responding) { ShowToast("遊戲已經開著了", true); return; }
                    // 殭屍行程（視窗消失但行程沒結束）會讓遊戲開不起來，直接結束後再啟動。
                    // 沒視窗的遊戲行程全部要結束，不能只處理第一個。
                    proc.Kill();
                    proc.WaitForExit(3000);
                }
                catch (Exception) { }
                finally { proc.Dispose(); }
            }
            // 裝了其他 VPN 網卡時，遊戲可能帶到虛擬網卡位址，導致進房間無法連線。
            var risky = await Task.Run(ZeroTier.AdaptersBeforeGameIp);
            if (risky.Count > 0)
                ShowToast("偵測到 " + string.Join("、", risky.Select(a => a.Name)) + "，若進房間無法連線，請先停用這個 VPN 網卡", true);

            // The firewall fix is offered until it is declined once; a decline is stored in cfg,
            // and a failed save is ignored, so the stored decline may not persist.
            if (!cfg.FirewallDeclined && Firewall.NeedsFix(exe))
            {
                PlayButton.IsEnabled = false;
                PlayLabel.Text = "設定防火牆…";
                ShowToast("需要允許遊戲通過 Windows 防火牆，請在權限視窗按「是」", false);
                bool fixedOne = await Firewall.FixElevatedAsync(exe);
                RefreshPlayButton();
                if (!fixedOne)
                {
                    cfg.FirewallDeclined = true;
                    try { cfg.Save(); } catch (Exception) { }
                    ShowToast("沒有設定防火牆，別人進你的房間若連線失敗，請在 Windows 防火牆允許 cstrike-online.exe", true);
                }
            }

            // Game options are written before every launch; a failure aborts it.
            try { GameOptions.Apply(cfg); }
            catch (Exception ex) { ShowToast("遊戲設定寫入失敗：" + ex.Message, true); return; }

            // 直接啟動遊戲，不要求管理員權限（避免 UAC 阻斷）。
            if (!RuntimeSupport.Ready(this)) return;
            Process game;
            try
            {
                // Starts through the shell with the server, port and language on the command line
                // and the game folder as working directory.
                game = Process.Start(HostDiagnostics.Prepare(new ProcessStartInfo(exe,
                    "-ip " + Updater.Server + " -port 30002 -lang tw " +
                    "--legacy-cbox-status-test --basic-rank-test --bot-menu-test --normal-bot-test --normal-bot-server-namespace")
                { WorkingDirectory = dir, UseShellExecute = true }));
                RuntimeSupport.Observe(game);
            }
            catch (Win32Exception ex) { ShowToast("遊戲啟動失敗：" + ex.Message, true); return; }

            // launching blocks clicks and button refreshes until the watch ends.
            launching = true;
            PlayButton.IsEnabled = false;
            PlayLabel.Text = "啟動中…";
            // Waits 2.5 s so the starting state is visible before minimizing.
            await Task.Delay(2500);
            HostWindow.WindowState = WindowState.Minimized;
            // 短時間監控遊戲是否很快結束：若結束（例如卡在啟動診斷對話框），還原視窗並提示修復方式。
            if (await WatchStartupAsync(game) == Startup.ExitedEarly)
            {
                HostWindow.WindowState = WindowState.Normal;  // 先還原，確保後續 UI 一定看得到
                HostWindow.Activate();
                ShowToast("遊戲啟動後已結束，請至遊戲設定的進階頁開啟「修復元件／啟動診斷」", true);
                // Cleared so the next status check reruns the update, which can restore damaged
                // files.
                updateChecked = false;
                launching = false;
                RefreshPlayButton();
                return;
            }
            // Closes the host only after the game survived the startup watch.
            if (cfg.CloseOnLaunch) { HostWindow.Close(); return; }
            launching = false;
            RefreshPlayButton();
        }

        /// <summary>選擇安裝資料夾後直接下載 CSO2014。</summary>
        private async Task InstallGameAsync()
        {
            string selectedDir;
            using (var dlg = new Forms.FolderBrowserDialog
            {
                Description = "選擇 CSO2014 安裝資料夾（遊戲檔案會直接下載到此處）",
                ShowNewFolderButton = true,
            })
            {
                // Opens the picker at the current game folder when it exists; cancelling changes
                // nothing.
                if (IO.Directory.Exists(cfg.GameDir)) dlg.SelectedPath = cfg.GameDir;
                if (dlg.ShowDialog() != Forms.DialogResult.OK) return;
                selectedDir = dlg.SelectedPath;
            }
            try
            {
                // Normalises and drops a trailing backslash so a root such as "D:\" becomes "D:",
                // equals its trimmed root and is rejected.
                selectedDir = Path.GetFullPath(selectedDir).TrimEnd('\\');
                if (selectedDir.Equals(Path.GetPathRoot(selectedDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("請選擇遊戲專用資料夾，不要直接選磁碟根目錄。");
                // A folder holding main.exe is refused as another game's folder.
                if (IO.File.Exists(Path.Combine(selectedDir, "main.exe")))
                    throw new IOException("這是永恆冒險的遊戲資料夾，請為 CSO2014 選擇另一個資料夾。");
                // The 3 GiB free-space check is skipped for a folder that already passes the
                // game-folder check, so a resumed install isn't blocked.
                if (!LauncherConfig.IsGameDir(selectedDir))
                {
                    var drive = new DriveInfo(Path.GetPathRoot(selectedDir));
                    if (drive.AvailableFreeSpace < 3L * 1024 * 1024 * 1024) throw new IOException("安裝 CSO2014 至少需要 3 GB 可用空間。");
                }
                Directory.CreateDirectory(selectedDir);
                // Config and the updater override are set before the network and update steps, so
                // the download lands in the chosen folder.
                cfg.GameDir = selectedDir;
                cfg.GameExe = Path.Combine(selectedDir, LauncherConfig.ExeName);
                cfg.Save();
                Updater.GameDirOverride = selectedDir;
                RefreshInfo();
                // Joins the network first if needed; on failure the install stops with the folder
                // already saved.
                if (!networkReady && !await EnsureNetworkAsync()) return;
                // 玩家按「安裝遊戲」已表明意圖；附屬更新旗標只用於首次安裝階段。
                Updater.AllowHostGameInstall = true;
                try { await RunUpdateAsync(); }
                finally { Updater.AllowHostGameInstall = false; }
                // When the game is now present, polling starts; otherwise pressing install again
                // resumes.
                if (!MissingGame) { await CheckServerAsync(); statusTimer.Start(); }
                else ShowToast("安裝尚未完成，可再按安裝遊戲繼續下載", true);
            }
            catch (Exception ex) { ShowToast("安裝失敗：" + ex.Message, true); }
            finally { RefreshPlayButton(); }
        }

        private enum Startup { Ok, ExitedEarly }

        /// <summary>監控遊戲啟動約 25 秒：若很快結束回傳 ExitedEarly，否則 Ok。</summary>
        private static Task<Startup> WatchStartupAsync(Process game) => Task.Run(() =>
        {
            // Process.Start can return null when the shell starts no new process; that case counts
            // as Ok.
            if (game == null) return Startup.Ok;
            // Polls once a second for 25 s on a pool thread; an exit in that window is early, and
            // an error reading HasExited counts as Ok.
            for (int i = 0; i < 25; i++)
            {
                Thread.Sleep(1000);
                try { if (game.HasExited) return Startup.ExitedEarly; }
                catch { return Startup.Ok; }
            }
            return Startup.Ok;
        });

        // ---------- 設定 ----------
        private void OnOpenSettings(object sender, RoutedEventArgs e) => OpenSettings();

        /// <summary>
        /// Each radio's Tag holds the resolution string that settings compare and store.
        /// </summary>
        private IEnumerable<System.Windows.Controls.RadioButton> ResolutionRadios =>
            ResolutionGrid.Children.OfType<System.Windows.Controls.RadioButton>();

        private void OpenSettings(bool advanced = false)
        {
            ExeBox.Text = cfg.GameExe;
            DirBox.Text = cfg.GameDir;
            CloseBox.IsChecked = cfg.CloseOnLaunch;
            // 只反映遊戲目前真正使用的設定值，絕不把「未設定」誤當成「視窗」。
            var cur = GameOptions.Read();
            // A saved config value wins; when unset, the game's current value is shown.
            bool windowed = cfg.Windowed ?? cur.Windowed;
            WindowedRadio.IsChecked = windowed;
            FullScreenRadio.IsChecked = !windowed;
            string res = cfg.Resolution ?? cur.Resolution;
            bool found = false;
            // Checks the radio whose Tag equals the current resolution; if none matches, all stay
            // unchecked and the hint names the value with x shown as ×, or default when it is
            // null.
            foreach (var rb in ResolutionRadios)
            {
                rb.IsChecked = (string)rb.Tag == res;
                found |= rb.IsChecked == true;
            }
            ResolutionHint.Text = found ? "" : $"目前遊戲裡用的是 {res?.Replace("x", "×") ?? "預設"}，不選就維持不變。";
            // A null language counts as tw.
            bool tw = (cfg.Language ?? "tw") == "tw";
            LangTw.IsChecked = tw;
            LangEn.IsChecked = !tw;
            (advanced ? TabAdv : TabGame).IsChecked = true;
            // Starts transparent and visible, then fades in over 0.18 s.
            SettingsOverlay.Opacity = 0;
            SettingsOverlay.Visibility = Visibility.Visible;
            Fade(SettingsOverlay, 1, 0.18);
            // 彈窗：從 0.95 展開到 1 後回彈一次（ease-out+overshoot）。
            var pop = new DoubleAnimation(0.95, 1, TimeSpan.FromSeconds(0.22))
            { EasingFunction = new BackEase { Amplitude = 0.3, EasingMode = EasingMode.EaseOut } };
            // One animation drives both axes, so the dialog scales uniformly.
            DialogScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, pop);
            DialogScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, pop);
        }

        private void CloseSettings()
        {
            // Fades from the current opacity and collapses only when the fade completes, so the
            // overlay keeps covering the panel meanwhile.
            var fade = new DoubleAnimation(0, TimeSpan.FromSeconds(0.15));
            fade.Completed += (_, __) => SettingsOverlay.Visibility = Visibility.Collapsed;
            SettingsOverlay.BeginAnimation(OpacityProperty, fade);
        }

        private void OnCancelSettings(object sender, RoutedEventArgs e) => CloseSettings();

        /// <summary>讓兩個分頁在同一個位置切換：各自在原點 Hidden/Visible。</summary>
        private void OnTabChanged(object sender, RoutedEventArgs e)
        {
            // Tab events can arrive before both panels exist; the guard skips them.
            if (GamePanel == null || AdvPanel == null) return;
            bool main = TabGame.IsChecked == true;
            // Hidden rather than Collapsed keeps both panels' layout space, so the dialog size
            // doesn't jump between tabs.
            GamePanel.Visibility = main ? Visibility.Visible : Visibility.Hidden;
            AdvPanel.Visibility = main ? Visibility.Hidden : Visibility.Visible;
        }

        private void OnSaveSettings(object sender, RoutedEventArgs e)
        {
            // The folder loses spaces, surrounding quotes and a trailing backslash; the exe path
            // only loses spaces and quotes.
            string dir = DirBox.Text.Trim().Trim('"').TrimEnd('\\');
            string exe = ExeBox.Text.Trim().Trim('"');
            // An invalid folder switches to the advanced tab and keeps the dialog open; the exe
            // path itself is not checked.
            if (!LauncherConfig.IsGameDir(dir))
            {
                TabAdv.IsChecked = true;
                ShowToast("遊戲資料夾裡要有 cstrike-online.exe 和 hw.dll", true);
                return;
            }
            cfg.GameExe = exe;
            cfg.GameDir = dir;
            cfg.CloseOnLaunch = CloseBox.IsChecked == true;
            cfg.Windowed = WindowedRadio.IsChecked == true;
            var res = ResolutionRadios.Where(rb => rb.IsChecked == true).Select(rb => (string)rb.Tag).FirstOrDefault();
            // With no resolution checked, the previous config value is kept.
            if (res != null) cfg.Resolution = res;
            cfg.Language = LangEn.IsChecked == true ? "en" : "tw";
            // Saves, then applies to the game; a failure keeps the dialog open.
            try { cfg.Save(); GameOptions.Apply(cfg); }
            catch (Exception ex) { ShowToast("設定儲存失敗：" + ex.Message, true); return; }
            CloseSettings();
            RefreshInfo();
            ShowToast("設定已儲存，下次開遊戲時生效", false);
        }

        private void OnBrowseExe(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "選擇遊戲主程式",
                Filter = "遊戲主程式 (cstrike-online.exe)|cstrike-online.exe|執行檔 (*.exe)|*.exe",
            };
            // Starts in the exe box's folder; an unusable path is ignored.
            try { dlg.InitialDirectory = Path.GetDirectoryName(ExeBox.Text.Trim()); } catch { }
            if (dlg.ShowDialog(HostWindow) != true) return;
            ExeBox.Text = dlg.FileName;
            string dir = Path.GetDirectoryName(dlg.FileName);
            // The folder box follows only when the chosen exe sits in a valid game folder.
            if (LauncherConfig.IsGameDir(dir)) DirBox.Text = dir;
        }

        private void OnBrowseDir(object sender, RoutedEventArgs e)
        {
            using (var dlg = new Forms.FolderBrowserDialog
            {
                Description = "選擇遊戲資料夾（裡面有 cstrike-online.exe、hw.dll）",
            })
            {
                if (IO.Directory.Exists(DirBox.Text.Trim())) dlg.SelectedPath = DirBox.Text.Trim();
                if (dlg.ShowDialog() == Forms.DialogResult.OK)
                {
                    DirBox.Text = dlg.SelectedPath;
                    // Picking a folder also sets the exe path to ExeName inside it, without
                    // checking that the file exists.
                    ExeBox.Text = Path.Combine(dlg.SelectedPath, LauncherConfig.ExeName);
                }
            }
        }

        private void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            string dir = cfg.GameDir;
            // Quotes the path so folders with spaces open correctly.
            if (Directory.Exists(dir)) Process.Start("explorer.exe", "\"" + dir + "\"");
            else ShowToast("找不到遊戲資料夾", true);
        }

        private void OnOpenDiscord(object sender, RoutedEventArgs e)
        {
            // Opens the community invite through the shell's default handler.
            try { Process.Start(new ProcessStartInfo("https://discord.gg/invite-example") { UseShellExecute = true }); }
            catch (Exception ex) { ShowToast("無法開啟 Discord：" + ex.Message, true); }
        }

        private async void OnRefresh(object sender, RoutedEventArgs e)
        {
            // Re-reads local install state, retries the network when not ready, otherwise forces a
            // visible check (skipped if one is already running).
            RefreshInfo();
            if (!networkReady)
            {
                if (!networkBusy) await StartAfterNetworkAsync();
                return;
            }
            firstCheck = true;
            await CheckServerAsync();
        }

        // ---------- Toast ----------
        private void ShowToast(string message, bool error)
        {
            // The border colour marks errors red and other messages green.
            ToastText.Text = message;
            Toast.BorderBrush = new System.Windows.Media.SolidColorBrush(error
                ? System.Windows.Media.Color.FromArgb(153, 248, 113, 113) : System.Windows.Media.Color.FromArgb(153, 94, 224, 160));
            Fade(Toast, 1, 0.2);
            // Stop then Start restarts the countdown for every message.
            toastTimer.Stop();
            toastTimer.Start();
        }

        /// <summary>
        /// Animates from the current value and replaces any running opacity animation on the
        /// element.
        /// </summary>
        private static void Fade(UIElement el, double to, double seconds) =>
            el.BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromSeconds(seconds)));

        // ---------- 視窗控制 ----------
        private void OnDragWindow(object sender, MouseButtonEventArgs e)
        { if (e.ButtonState == MouseButtonState.Pressed) HostWindow.DragMove(); }

        /// <summary>
        /// Both window buttons act on the host window, not on this panel.
        /// </summary>
        private void OnMinimize(object sender, RoutedEventArgs e) => HostWindow.WindowState = WindowState.Minimized;
        private void OnClose(object sender, RoutedEventArgs e) => HostWindow.Close();
    }
}
