/*
 * Starts the WinForms application and programs a native traffic-redirection driver. Main sets the
 * working directory to the executable's folder and deletes a fixed list of leftover files. It then
 * either runs a self-test and returns its code, or installs global exception handlers and UI
 * settings and opens the main window. Every unhandled-exception path leads to WriteCrashLog, which
 * appends to a size-capped temp file under a lock. ConfigureProxy builds rules between
 * srn_startRule and srn_endRule calls, bracketed by srn_replaceRulesMode(1) and (0), and only then
 * switches the driver on with srn_enable(1).
 */
using System;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

namespace PRIDENOR
{
    internal static class Program
    {
        /// <summary>
        /// Static so the UI-thread exception handler can reach the live window; it stays null until
        /// Main creates the window, and the handler checks for that.
        /// </summary>
        private static MainWindow mainWindow;

        [STAThread]
        static int Main(string[] args)
        {
            // Makes relative paths resolve against the executable's folder instead of the launch
            // directory; a failure is ignored and startup continues.
            try { System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory); } catch (Exception) { }
            // Runs before the argument check, so the self-test path also removes the old files.
            CleanupLegacyDnsFiles();
            // Only an exact first argument matches; anything else falls through to the normal UI
            // start.
            if (args != null && args.Length > 0 && args[0] == "--self-test")
            {
                // Returns before any handler or UI setting below is installed, so the exit code
                // comes straight from SelfTest.Run.
                return SelfTest.Run();
            }
            // WinForms throws if this mode is set after a window exists, so it must come before
            // MainWindow is built; the catch keeps startup going either way.
            try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); } catch { }
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            AntdUI.Localization.DefaultLanguage = "zh-CN";
            AntdUI.Config.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            AntdUI.Config.SetCorrectionTextRendering("Microsoft YaHei UI");
            Application.EnableVisualStyles();
            // Both calls must come before the first window is created;
            // SetCompatibleTextRenderingDefault throws otherwise.
            Application.SetCompatibleTextRenderingDefault(false);
            mainWindow = new MainWindow();
            // Blocks until the main window closes; the normal path then exits with code 0.
            Application.Run(mainWindow);
            return 0;
        }

        /// <summary>清理旧版 DnsHelper 留下的过期文件（仅依赖 Host，不再使用）</summary>
        private static void CleanupLegacyDnsFiles()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // Two names sit next to the executable and one in the user's temp folder.
                string[] legacy = {
                    Path.Combine(baseDir, "auto_domains.config"),
                    Path.Combine(baseDir, "pridenor_dns_response.config"),
                    Path.Combine(Path.GetTempPath(), "auto_domains.txt"),
                };
                // Each file gets its own try, so one file that cannot be deleted does not stop the
                // rest; missing files are skipped by the Exists check.
                foreach (string file in legacy)
                {
                    try
                    {
                        if (File.Exists(file))
                        {
                            // 设为普通属性后删除，避免只读/隐藏造成异常
                            try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
                            File.Delete(file);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>UI 线程未处理异常（已通过 SetUnhandledExceptionMode.CatchException 让 WinForms 不自动停止）</summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // Logging comes first, so the exception is recorded even if showing the notification
            // fails.
            WriteCrashLog("UI线程异常", e.Exception);
            try
            {
                // Skips the popup when the window was never created or is already disposed.
                if (mainWindow != null && !mainWindow.IsDisposed)
                {
                    AntdUI.Notification.error(mainWindow, "UI 线程异常（已自动恢复）", e.Exception.Message ?? "", AntdUI.TAlignFrom.TR, null, 3);
                }
            }
            catch { }
        }

        /// <summary>非 UI 线程未处理异常（事件回调、定时器线程、GC 等）</summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; the cast then yields null and the entry
            // holds only its header. IsTerminating is logged because the runtime may end the
            // process after this handler returns.
            WriteCrashLog($"非UI线程异常 (IsTerminating={e.IsTerminating})", e.ExceptionObject as Exception);
        }

        /// <summary>未观察 Task 异常（async/await 中没人 catch 的异常）</summary>
        private static void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            WriteCrashLog("未观察 Task 异常", e.Exception);
            // Marks the exception handled so the runtime does not escalate it after logging.
            e.SetObserved();
        }

        /// <summary>把异常写到 %TEMP%\pridenor_crash.log（超过 5MB 时清空），便于定位问题。</summary>
        private static readonly object _crashLogLock = new object();
        private static readonly string CrashLogPath = Path.Combine(Path.GetTempPath(), "pridenor_crash.log");

        /// <summary>
        /// Called from all three handlers, possibly on several threads at once; the lock serializes
        /// the size check and append so entries never interleave and the file is not deleted
        /// mid-write.
        /// </summary>
        private static void WriteCrashLog(string category, Exception ex)
        {
            try
            {
                lock (_crashLogLock)
                {
                    // 简易循环：超 5MB 就清空
                    try
                    {
                        FileInfo fi = new FileInfo(CrashLogPath);
                        // The limit is 5 * 1024 * 1024 = 5,242,880 bytes; a 5,300,000-byte file is
                        // deleted and the append below recreates it holding only the new entry, so
                        // older entries are lost rather than rotated.
                        if (fi.Exists && fi.Length > 5 * 1024 * 1024) File.Delete(CrashLogPath);
                    }
                    catch { }
                    // Each entry is a millisecond timestamp and category, then ex.ToString() with
                    // message and stack trace (empty for null), then a ---- separator.
                    string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{category}]\r\n{ex}\r\n----\r\n";
                    File.AppendAllText(CrashLogPath, line);
                }
            }
            catch { /* 写日志本身不能再抛异常 */ }
        }
    }



    internal class Proxy_game
    {
        /// <summary>
        /// With no CharSet set, string arguments marshal as ANSI, and bool returns marshal as
        /// 4-byte Win32 BOOL values.
        /// </summary>
        [DllImport("pridenor_api_new_net", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool srn_init();

        /// <summary>
        /// Each call appends one option to the rule opened by the latest srn_startRule; the return
        /// value is not checked anywhere here.
        /// </summary>
        [DllImport("pridenor_api_new_net", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool srn_addOption(Proxy_game.eOPTION_TYPE optionType, string optionValue);

        [DllImport("pridenor_api_new_net", CallingConvention = CallingConvention.Cdecl)]
        public static extern void srn_startRule();

        [DllImport("pridenor_api_new_net", CallingConvention = CallingConvention.Cdecl)]
        public static extern void srn_endRule();

        [DllImport("pridenor_api_new_net", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool srn_enable(int start);

        [DllImport("pridenor_api_new_net", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool srn_replaceRulesMode(int start);

        /// <summary>
        /// Values are implicit, 0 through 9 in declaration order, and cross to native code as ints,
        /// so inserting or reordering members changes what the library receives.
        /// </summary>
        public enum eOPTION_TYPE : int
        {
            OT_NONE,
            OT_DRIVER_NAME,
            OT_PROTOCOL,
            OT_PROCESS_NAME,
            OT_REMOTE_ADDRESS,
            OT_REMOTE_PORT,
            OT_ACTION,
            OT_PROXY_ADDRESS,
            OT_PROXY_USER_NAME,
            OT_PROXY_PASSWORD
        };
        /// <summary>
        /// The arrays are enumerated without null checks; a null one throws NullReferenceException
        /// midway, after earlier rules were already sent.
        /// </summary>
        public static void ConfigureProxy(string[] games_ProcessName, string[] normalPorts, string[] advancedPorts,
            bool enableDnsCapture = true, string serverUrl = null)
        {
            // 主代理：127.0.0.1:61996 (SOCKS5) - 处理高级端口流量
            // 辅助代理：127.0.0.1:61997 - 处理普通端口流量
            string primaryProxy = "127.0.0.1:61996";
            string dnsProxy = "127.0.0.1:61997";

            // A failed init throws before any rule is sent; init runs again on every call.
            if (!srn_init())
            {
                throw new Exception("驱动接口初始化失败，请尝试重新安装驱动或重启电脑");
            }
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_DRIVER_NAME, "20240214_2");
            srn_replaceRulesMode(1);
            srn_startRule();
            //加入本地地址排除，不然会还回自己
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_REMOTE_ADDRESS, "127.0.0.0/8");
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_REMOTE_ADDRESS, "10.0.0.0/8");
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_REMOTE_ADDRESS, "172.16.0.0/12");
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_REMOTE_ADDRESS, "192.168.0.0/16");
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_ACTION, "bypass");
            srn_endRule();

            srn_startRule();
            foreach (string item in normalPorts)
            {
                srn_addOption(Proxy_game.eOPTION_TYPE.OT_REMOTE_PORT, item);
            }
            foreach (string item in games_ProcessName)
            {
                srn_addOption(Proxy_game.eOPTION_TYPE.OT_PROCESS_NAME, item);
            }
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_REMOTE_ADDRESS, "0.0.0.0/0");
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_ACTION, "redirect");
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_PROXY_ADDRESS, dnsProxy);
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_PROXY_USER_NAME, "");
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_PROXY_PASSWORD, "");
            srn_endRule();

            srn_startRule();
            // Same shape as the rule above, but advanced ports go to 61996; a port listed in both
            // arrays ends up in both rules.
            foreach (string item in advancedPorts)
            {
                srn_addOption(Proxy_game.eOPTION_TYPE.OT_REMOTE_PORT, item);
            }
            foreach (string item in games_ProcessName)
            {
                srn_addOption(Proxy_game.eOPTION_TYPE.OT_PROCESS_NAME, item);
            }
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_REMOTE_ADDRESS, "0.0.0.0/0");
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_ACTION, "redirect");
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_PROXY_ADDRESS, primaryProxy);
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_PROXY_USER_NAME, "");
            srn_addOption(Proxy_game.eOPTION_TYPE.OT_PROXY_PASSWORD, "");
            srn_endRule();

            // When false, neither the self-bypass rule nor the port-53 rule is added.
            if (enableDnsCapture)
            {

                // 规则 3：本程序自身的流量全部放通
                srn_startRule();
                srn_addOption(Proxy_game.eOPTION_TYPE.OT_PROCESS_NAME, "pridenor.exe");

                // Covers the full port range, with an empty string for the address option.
                srn_addOption(Proxy_game.eOPTION_TYPE.OT_REMOTE_PORT, "1-65535");
                srn_addOption(Proxy_game.eOPTION_TYPE.OT_REMOTE_ADDRESS, "");
                srn_addOption(Proxy_game.eOPTION_TYPE.OT_ACTION, "bypass");
                srn_endRule();

                // 规则 4：启用自定义 DNS 时，发往公共 DNS 的 53 端口查询重定向到主代理
                if (Shadowsocks.Util.DnsHelper.IsCustomDnsActive())
                {
                    // Added only when that check returns true; all three addresses share one rule.
                    srn_startRule();
                    srn_addOption(Proxy_game.eOPTION_TYPE.OT_REMOTE_PORT, "53");
                    srn_addOption(Proxy_game.eOPTION_TYPE.OT_REMOTE_ADDRESS, "8.8.8.8");
                    srn_addOption(Proxy_game.eOPTION_TYPE.OT_REMOTE_ADDRESS, "1.1.1.1");
                    srn_addOption(Proxy_game.eOPTION_TYPE.OT_REMOTE_ADDRESS, "223.6.6.6");
                    srn_addOption(Proxy_game.eOPTION_TYPE.OT_ACTION, "redirect");
                    srn_addOption(Proxy_game.eOPTION_TYPE.OT_PROXY_ADDRESS, primaryProxy);
                    srn_addOption(Proxy_game.eOPTION_TYPE.OT_PROXY_USER_NAME, "");
                    srn_addOption(Proxy_game.eOPTION_TYPE.OT_PROXY_PASSWORD, "");
                    srn_endRule();
                }


            }

            // Closes the rule-building window opened by srn_replaceRulesMode(1) before the driver
            // is switched on.
            srn_replaceRulesMode(0);
            // Failing here throws after every rule has already been sent to the driver.
            if (!srn_enable(1))
            {
                throw new Exception("驱动规则启用失败，请尝试重新安装驱动或重启电脑");
            }
        }

    }

}
