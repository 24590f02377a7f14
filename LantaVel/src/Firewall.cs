/*
 * Checks, without admin rights, whether the game executable needs a firewall repair, and performs
 * the repair by relaunching the current entry executable elevated with SetupArg and the game path.
 * NeedsFix creates the Windows Firewall policy COM object by ProgID and reads it through
 * late-bound property reads in Get. It compares each rule's expanded, normalised program path with
 * the game's full path. RunElevatedSetup does the work inside the elevated process through two
 * netsh calls and returns 0, 1 or 2 like a process exit code. FixElevatedAsync counts only exit
 * code 0 as success.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;

namespace LantaVel
{
    // 遊戲連線所需的防火牆規則：偵測是否需要修復，並以管理員身分用 netsh 加入允許入站規則。
    internal static class Firewall
    {
        /// <summary>
        /// FixElevatedAsync places this before the quoted full game path on the elevated command
        /// line.
        /// </summary>
        public const string SetupArg = "--cso-fw-setup";   // 自我提權後用這個參數執行
        private const string RuleName = "CydaNo Game";
        /// <summary>
        /// These match the firewall COM enumerations: Direction 1 is inbound, Action 0 is block and
        /// 1 is allow.
        /// </summary>
        private const int DirIn = 1, ActionBlock = 0, ActionAllow = 1;

        // ---- 偵測：INetFwPolicy2 唯讀，不需管理員 ----
        // 要修：有啟用的封鎖規則 / 沒有啟用的入站允許規則。
        public static bool NeedsFix(string gameExe)
        {
            try
            {
                // Normalising here and on each rule path makes the comparison below work on equal
                // forms; a relative argument resolves against the current directory.
                var exe = Path.GetFullPath(gameExe);
                if (!File.Exists(exe)) return false;   // 遊戲不存在就不修
                // 機台沒有 10.147.233.1 這塊網卡時，防火牆規則用不到
                var hasAdapter = NetworkInterface.GetAllNetworkInterfaces()
                    .Any(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == "10.147.233.1"));
                if (!hasAdapter) return false;
                // Late binding through the ProgID means no interop types are needed; every
                // property is then read by name through Get.
                var fw  = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                var pol = Activator.CreateInstance(fw);
                object rules = Get(pol, "Rules");
                bool hasAllow = false, hasBlock = false;
                foreach (object r in (IEnumerable)rules)
                {
                    var app = Get(r, "ApplicationName") as string;
                    if (string.IsNullOrEmpty(app)) continue;
                    // Rule paths may hold environment variables such as %ProgramFiles%, so they
                    // are expanded before normalising.
                    var p = Path.GetFullPath(Environment.ExpandEnvironmentVariables(app));
                    if (!string.Equals(p, exe, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!(bool)Get(r, "Enabled")) continue;
                    int action = (int)Get(r, "Action");
                    if (action == ActionBlock) hasBlock = true;
                    else if (action == ActionAllow && (int)Get(r, "Direction") == DirIn) hasAllow = true;
                }
                // One enabled inbound allow and no block gives false; an enabled block in either
                // direction gives true even with an allow; no matching rule gives true.
                return hasBlock || !hasAllow;
            }
            catch { return false; }   // 偵測失敗就當沒事，別連累啟動
        }

        /// <summary>
        /// InvokeMember with GetProperty reaches COM properties through IDispatch; a missing
        /// property throws, and NeedsFix swallows that.
        /// </summary>
        private static object Get(object o, string name) =>
            o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null);

        // ---- 修復：跳 UAC 以管理員執行 exe --cso-fw-setup "<game exe>" ----
        public static Task<bool> FixElevatedAsync(string gameExe) => Task.Run(() =>
        {
            var self = Assembly.GetEntryAssembly().Location;
            try
            {
                // Quoting keeps spaces in the path intact; runas with UseShellExecute is what
                // raises the UAC prompt.
                var psi = new ProcessStartInfo(self,
                    SetupArg + " \"" + Path.GetFullPath(gameExe) + "\"")
                {
                    Verb = "runas",
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(self)
                };
                using (var p = Process.Start(psi))
                {
                    // Blocks only the thread-pool thread started by Task.Run, not the caller.
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch (System.ComponentModel.Win32Exception) { return false; }   // 使用者取消 UAC
        });

        public static int RunElevatedSetup(string gameExe)
        {
            // Code 2 separates a missing executable from code 1, a failed netsh add.
            if (string.IsNullOrEmpty(gameExe) || !File.Exists(gameExe)) return 2;
            // Deleting first keeps repeated setups from stacking duplicate rules and also removes
            // block rules for this program.
            Netsh("advfirewall firewall delete rule name=all program=\"" + gameExe + "\"");   // 刪除此程式既有的規則，不存在也無所謂
            int r = Netsh("advfirewall firewall add rule name=\"" + RuleName + "\" dir=in action=allow " +
                          "program=\"" + gameExe + "\" enable=yes profile=any");
            return r == 0 ? 0 : 1;
        }

        private static int Netsh(string args)
        {
            // Runs without a shell or window; output is not captured, so only the exit code is
            // reported.
            var psi = new ProcessStartInfo("netsh.exe", args) { UseShellExecute = false, CreateNoWindow = true };
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
