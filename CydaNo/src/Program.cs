/*
 * Starts a launcher from assemblies embedded as manifest resources, then grafts a second panel
 * into its main window. Main loads the support assembly and stops with exit code 0 when its update
 * check returns true; otherwise it loads the other assemblies. If a setup flag is present, Main
 * calls the matching method and returns its result; if not, it runs the WPF application. A
 * class-level Loaded handler takes the first main window, wraps its content in a Grid shared with
 * the CSO panel, and adds a button that switches between the two by visibility. With --snap the
 * window is saved as a PNG and closed, and with --verify-integration a series of checks writes a
 * JSON result file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal static class Program
{
    static Assembly gc, cso;
    static bool preview;
    static string[] args;
    static Window main;
    static Grid modes;
    static UIElement gcView;
    static FrameworkElement csoView;
    static Assembly runtimeSupport;

    /// <summary>
    /// Copies the whole named resource into memory and loads the assembly from those bytes. If the
    /// resource is absent, s is null and CopyTo throws, which Main's catch writes to the log.
    /// </summary>
    static Assembly Resource(string name)
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        using var m = new MemoryStream();
        s.CopyTo(m);
        return Assembly.Load(m.ToArray());
    }

    [STAThread]
    static int Main(string[] argv)
    {
        args = argv;
        preview = Array.Exists(args, arg => arg == "--snap");
        try
        {
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            {
                var name = new AssemblyName(e.Name).Name;
                if (name == "RuntimeSupport") return runtimeSupport ??= Resource("RuntimeSupport.dll");
                if (name == "GrandChaseDragon") return gc;
                if (name == "CydaNoIntegration") return cso ??= Resource("CydaNoIntegration.dll");
                return null;
            };
            runtimeSupport = Resource("RuntimeSupport.dll");
            // A true result ends the process with exit code 0 before any launcher assembly loads.
            if ((bool)runtimeSupport.GetType("RuntimeSupport").GetMethod("MaybeUpdate").Invoke(null, null)) return 0;
            gc = Resource("GrandChaseOriginal.exe");
            cso = Resource("CydaNoIntegration.dll");
            Resource("InstallerUI.dll").GetType("InstallerUI").GetMethod("Initialize").Invoke(null, null);
            cso.GetType("LantaVel.Updater").GetMethod("CleanupOldLauncher").Invoke(null, null);
            // Each entry is flag, full type name in the gc or cso assembly, method name; the argument
            // after the flag is passed on, or an empty string when the flag is last, and the
            // method's int becomes the exit code.
            foreach (var request in new[] { new[] { "--zt-setup", "GCLauncher.ZeroTier", "RunElevatedSetup" }, new[] { "--cso-fw-setup", "LantaVel.Firewall", "RunElevatedSetup" } })
            {
                // For example, args {"--zt-setup", "x"} gives i = 0 and passes "x", while args
                // {"--zt-setup"} passes "".
                int i = Array.IndexOf(args, request[0]);
                // The type is looked up in gc first, then in cso. If neither has it, the null
                // dereference throws, and the catch below logs it and returns 1.
                if (i >= 0) return (int)(gc.GetType(request[1]) ?? cso.GetType(request[1])).GetMethod(request[2], BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static).Invoke(null, new object[] { i + 1 < args.Length ? args[i + 1] : "" });
            }

            // Passing true means OnWindowLoaded runs even when another handler has already marked
            // Loaded as handled. It is registered before Run, so it sees the first window.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded), true);
            if (preview)
            {
                // Preview builds a bare Application and shows MainWindow directly, skipping the
                // launcher's own App setup.
                var wpfApp = new Application();
                var gcWindow = (Window)Activator.CreateInstance(gc.GetType("GCLauncher.MainWindow"));
                wpfApp.Run(gcWindow);
            }
            else
            {
                var app = (Application)Activator.CreateInstance(gc.GetType("GCLauncher.App"));
                app.GetType().GetMethod("InitializeComponent").Invoke(app, null);
                app.Run();
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Writes the exception next to the executable, shows a message box only outside
            // preview, and returns exit code 1.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "integration-error.log"), ex.ToString());
            if (!preview) MessageBox.Show("登入器啟動失敗，請查看 integration-error.log", "Dragon 登入器");
            return 1;
        }
    }

    static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        var window = sender as Window;
        // main is assigned before the try, so a window whose setup throws is not processed again.
        if (window == null || window.GetType().FullName != "GCLauncher.MainWindow" || main != null) return;
        main = window;
        if (preview)
        {
            // Instance handlers that ignore handled events skip this Loaded in preview, so the
            // loaders are started by hand below instead.
            e.Handled = true;
        }
        try
        {
            // The content is detached before being added to the Grid, because an element cannot
            // have two logical parents.
            gcView = (UIElement)window.Content;
            window.Content = null;
            modes = new Grid();
            modes.Children.Add(gcView);
            window.Content = modes;

            // The Home button is found by its text, and its parent StackPanel is treated as the
            // nav bar. The new button copies Home's style and goes in at index 1.
            var home = Find<Button>(gcView, b => b.Content as string == "首頁");
            var nav = home?.Parent as StackPanel;
            if (nav == null) throw new InvalidOperationException("找不到首頁導覽列");
            var csoButton = new Button { Content = "CSO2014", Style = home.Style, ToolTip = "CSO2014 經典戰場" };
            csoButton.Click += (_, __) => ShowCso();
            nav.Children.Insert(1, csoButton);
            if (window.FindName("VersionText") is TextBlock v) v.Text = "Launcher v1.2.2 · CSO2014";

            if (preview)
            {
                foreach (var methodName in new[] { "LoadBanner", "LoadNotices", "RefreshInfo" })
                {
                    var starter = window.GetType().GetMethod(methodName, BindingFlags.Instance|BindingFlags.NonPublic);
                    if (starter != null)
                    {
                        // Each starter gets its default parameter values, or null where none
                        // exist. Exceptions are swallowed so that one failing loader does not
                        // block the others or the snapshot.
                        try { starter.Invoke(window, starter.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue : null).ToArray()); } catch { }
                    }
                }
            }

            // Clicks the new button, checks that the panel is shown, then calls its return action.
            // It checks that the same GC view object is visible again and that both season buttons
            // exist, then switches back to CSO. The JSON written at the end uses fixed values.
            if (Array.Exists(args, a => a == "--verify-integration"))
            {
                var originalView = gcView;
                var s5 = Find<RadioButton>(gcView, b => b.Content as string == "S5 第五季");
                var s2 = Find<RadioButton>(gcView, b => b.Content as string == "S2 第二季");
                csoButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if (csoView == null || gcView.Visibility != Visibility.Collapsed) throw new Exception("CSO switch failed");
                ((Action)csoView.GetType().GetField("ReturnToGrandChase").GetValue(csoView)).Invoke();
                if (gcView != originalView || gcView.Visibility != Visibility.Visible || s5 == null || s2 == null) throw new Exception("GC return failed");
                ShowCso();
                string installPath = (string)cso.GetType("LantaVel.Updater").GetMethod("LocalPathFor", BindingFlags.NonPublic|BindingFlags.Static).Invoke(null, new object[] { @"C:\Launcher", @"E:\MyCSO", @"CydaNo\cstrike-online.exe" });
                // Worked example: base C:\Launcher, custom root E:\MyCSO and relative
                // CydaNo\cstrike-online.exe must map to E:\MyCSO\cstrike-online.exe.
                if (installPath != @"E:\MyCSO\cstrike-online.exe") throw new Exception("Install target mapping failed");
                string configPath = cso.GetType("LantaVel.LauncherConfig").GetProperty("FilePath", BindingFlags.NonPublic|BindingFlags.Static).GetValue(null).ToString();
                // The CSO config file name must end with cso-launcher.ini, which keeps it separate
                // from the GC launcher's settings.
                if (!configPath.EndsWith("cso-launcher.ini")) throw new Exception("Config isolation failed");
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "integration-checks.json"), "{\"same_window_switch\":true,\"gc_s5_s2_retained\":true,\"return_preserves_original_view\":true,\"custom_install_path_mapping\":true,\"cso_config_isolated\":true,\"gameplay_tested\":false}");
            }

            if (Array.Exists(args, a => a == "--cso")) ShowCso();
            if (preview)
            {
                // Queued at ApplicationIdle with an extra 900 ms delay so late content can render.
                // The window is drawn at 96 dpi, with its size rounded up. The output path is the
                // argument after --snap; if --snap is last, the index is out of range and the
                // error goes to preview-error.log. The window closes in every case.
                window.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        await Task.Delay(900);
                        window.UpdateLayout();
                        var target = (FrameworkElement)window.Content;
                        var bitmap = new RenderTargetBitmap(
                            (int)Math.Ceiling(window.ActualWidth),
                            (int)Math.Ceiling(window.ActualHeight),
                            96, 96, PixelFormats.Pbgra32);
                        bitmap.Render(target);
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bitmap));
                        using var file = File.Create(args[Array.IndexOf(args, "--snap") + 1]);
                        encoder.Save(file);
                    }
                    catch (Exception ex)
                    {
                        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preview-error.log"), ex.ToString());
                    }
                    finally
                    {
                        window.Close();
                    }
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "integration-error.log"), ex.ToString());
            // Closing in preview stops the run from waiting forever. In normal mode the launcher
            // stays open unchanged.
            if (preview) window.Close();
        }
    }

    /// <summary>
    /// Creates the panel on the first call and adds it to the Grid once. Its ReturnToGrandChase
    /// field gets an action that hides the panel and shows the GC view again. It needs modes and
    /// gcView, so it only works after OnWindowLoaded has set them.
    /// </summary>
    static void ShowCso()
    {
        if (csoView == null)
        {
            var type = cso.GetType("LantaVel.CsoPanel");
            csoView = (FrameworkElement)Activator.CreateInstance(type);
            type.GetField("ReturnToGrandChase").SetValue(csoView, (Action)(() =>
            {
                csoView.Visibility = Visibility.Collapsed;
                gcView.Visibility = Visibility.Visible;
            }));
            modes.Children.Add(csoView);
        }
        gcView.Visibility = Visibility.Collapsed;
        csoView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Searches the visual tree depth-first, testing a parent before its children, and returns the
    /// first match or null. Elements whose templates are not applied yet are not in the visual
    /// tree.
    /// </summary>
    static T Find<T>(DependencyObject parent, Func<T, bool> predicate) where T : DependencyObject
    {
        if (parent is T typed && predicate(typed)) return typed;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var found = Find<T>(VisualTreeHelper.GetChild(parent, i), predicate);
            if (found != null) return found;
        }
        return null;
    }
}
