using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using Microsoft.Win32;
using Xunit;

namespace PRIDENOR.Tests
{
    public class AccelerationTests
    {
        private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        /// <summary>
        /// Each call sends the driver log to a fresh temp file; SRN_FAIL names a driver call that
        /// should fail, and null clears it.
        /// </summary>
        private static string UseDriverLog(string fail = null)
        {
            string log = Path.GetTempFileName();
            // Environment variables are process-wide and outlive the test, so every test sets them
            // first.
            Environment.SetEnvironmentVariable("SRN_LOG", log);
            Environment.SetEnvironmentVariable("SRN_FAIL", fail);
            return log;
        }

        private static async Task Start(MainWindow window, int mode)
        {
            Ui.Find<Select>(window, "加速模式选择框").SelectedIndex = mode;
            window.开始加速按钮.PerformClick();
            await Ui.Until(() => Ui.Find<Panel>(window, "加速页面板").Visible);
        }

        private static async Task Stop(MainWindow window)
        {
            window.返回主页面按钮.PerformClick();
            await Ui.Until(() => Ui.Find<Panel>(window, "主页面板").Visible);
        }

        private static string Relay(int port, AccountServer account)
        {
            // --socks5-hostname lets the proxy resolve the node's host; a working relay answers
            // with text starting "0.0.0|".
            return Ui.Run("curl", $"-s --max-time 10 --socks5-hostname 127.0.0.1:{port} {account.Url}/update.php");
        }

        private static object AutoConfigUrl()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettings)) return key?.GetValue("AutoConfigURL");
        }

        [Fact]
        public void PlainModeRelaysThroughNodeAndStopTearsDown()
        {
            string driver = UseDriverLog();
            Ui.LoggedIn("demo@example.com", "demo1234", async (window, account) =>
            {
                await Start(window, 0);
                // Both local channels must relay: 61996 and 61997.
                Assert.Equal("0.0.0|", Relay(61996, account).Substring(0, 6));
                Assert.Equal("0.0.0|", Relay(61997, account).Substring(0, 6));
                string rule = "srn_startRule", end = "srn_endRule", redirect = "srn_addOption 6 redirect", none = "srn_addOption 8 |srn_addOption 9 ";
                // Rule order matters: private ranges bypass first, then game TCP 80 and 443 go to
                // 61997, every other port to 61996, and the program's own traffic bypasses so it
                // does not loop through itself.
                string expected = string.Join("|", "srn_init", "srn_addOption 1 20240214_2", "srn_replaceRulesMode 1",
                    rule, "srn_addOption 4 127.0.0.0/8", "srn_addOption 4 10.0.0.0/8", "srn_addOption 4 172.16.0.0/12", "srn_addOption 4 192.168.0.0/16", "srn_addOption 6 bypass", end,
                    rule, "srn_addOption 5 80", "srn_addOption 5 443", "srn_addOption 3 game.exe", "srn_addOption 4 0.0.0.0/0", redirect, "srn_addOption 7 127.0.0.1:61997", none, end,
                    rule, "srn_addOption 5 1-79", "srn_addOption 5 81-442", "srn_addOption 5 444-65535", "srn_addOption 3 game.exe", "srn_addOption 4 0.0.0.0/0", redirect, "srn_addOption 7 127.0.0.1:61996", none, end,
                    rule, "srn_addOption 3 pridenor.exe", "srn_addOption 5 1-65535", "srn_addOption 4 ", "srn_addOption 6 bypass", end,
                    "srn_replaceRulesMode 0", "srn_enable 1");
                Assert.Equal(expected, string.Join("|", File.ReadAllLines(driver)));
                // The server learns the state asynchronously, hence the wait.
                await Ui.Until(() => account.Log.Contains("accelerating=1"));

                await Stop(window);
                Assert.False(Ui.Listening(61996) || Ui.Listening(61997));
                // Stopping must end with the driver disabled.
                Assert.Equal("srn_enable 0", File.ReadAllLines(driver).Last());
                Assert.True(window.开始加速按钮.Enabled);
                await Ui.Until(() => account.Log.Contains("accelerating=0"));
            });
        }

        [Fact]
        public void UdpModeServesPacAndSetsSystemProxy()
        {
            UseDriverLog();
            string cleanStop = Path.Combine(Path.GetTempPath(), "pridenor_hy2_clean_stop.txt");
            // A stale marker must be deleted on start and written again on a clean stop.
            File.WriteAllText(cleanStop, "old");
            Ui.LoggedIn("demo@example.com", "demo1234", async (window, account) =>
            {
                await Start(window, 1);
                Assert.False(File.Exists(cleanStop));
                Assert.Equal("0.0.0|", Relay(61996, account).Substring(0, 6));
                // UDP mode uses PAC on port 62007, and the PAC points at channel 61997.
                Assert.Equal("http://127.0.0.1:62007/proxy.pac", AutoConfigUrl());
                Assert.Contains("SOCKS5 127.0.0.1:61997; DIRECT", Ui.Run("curl", "-s http://127.0.0.1:62007/proxy.pac"));

                await Stop(window);
                Assert.False(Ui.Listening(61996) || Ui.Listening(61997) || Ui.Listening(62007));
                Assert.Null(AutoConfigUrl());
                Assert.True(File.Exists(cleanStop));
                Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "pridenor_hy2_last_stop.txt")));
            });
        }

        [Fact]
        public void TcpModeRelaysThroughTlsNode()
        {
            UseDriverLog();
            Ui.LoggedIn("demo@example.com", "demo1234", async (window, account) =>
            {
                await Start(window, 2);
                Assert.Equal("0.0.0|", Relay(61996, account).Substring(0, 6));
                Assert.Equal("0.0.0|", Relay(61997, account).Substring(0, 6));
                Assert.Equal("http://127.0.0.1:62007/proxy.pac", AutoConfigUrl());
                await Stop(window);
                Assert.False(Ui.Listening(61996) || Ui.Listening(61997) || Ui.Listening(62007));
            });
        }

        [Fact]
        public void FailedStartShowsMessageAndLeavesNothingRunning()
        {
            // Only the driver enable step fails, after clients started, so the test checks they
            // are all rolled back.
            UseDriverLog("srn_enable");
            try
            {
                Ui.LoggedIn("demo@example.com", "demo1234", async (window, account) =>
                {
                    Ui.Find<Select>(window, "加速模式选择框").SelectedIndex = 1;
                    window.开始加速按钮.PerformClick();
                    Assert.Equal("加速失败: 驱动规则启用失败，请尝试重新安装驱动或重启电脑", await Ui.AnswerModal());
                    Assert.False(Ui.Listening(61996) || Ui.Listening(61997) || Ui.Listening(62007));
                    Assert.Null(AutoConfigUrl());
                    Assert.True(window.开始加速按钮.Enabled);
                    Assert.False(Ui.Find<Panel>(window, "加速页面板").Visible);
                });
            }
            finally
            {
                // Reset in finally so later tests do not inherit the failure.
                Environment.SetEnvironmentVariable("SRN_FAIL", null);
            }
        }

        [Fact]
        public void StartErrorsShowKnownMessagesAndHideOthers()
        {
            UseDriverLog();
            Ui.LoggedIn("badport@example.com", "port1234", async (window, account) =>
            {
                window.开始加速按钮.PerformClick();
                Assert.Equal("加速失败: 服务器端口格式错误", await Ui.AnswerModal());
            });
            Ui.LoggedIn("badhost@example.com", "host1234", async (window, account) =>
            {
                window.开始加速按钮.PerformClick();
                // Unrecognised errors show a generic message instead of the raw exception text.
                Assert.Equal("加速过程中出现错误，请稍后再试。", await Ui.AnswerModal());
            });
        }

        [Fact]
        public void DriverDnsRulesNeedCustomDnsAndCaptureAndFailuresThrow()
        {
            MethodInfo configure = typeof(MainWindow).Assembly.GetType("PRIDENOR.Proxy_game").GetMethod("ConfigureProxy");
            string Configure(string customDns, bool capture)
            {
                string log = UseDriverLog();
                Ui.SetSetting("customDns", customDns);
                configure.Invoke(null, new object[] { new[] { "game.exe" }, new[] { "80" }, new[] { "1-79" }, capture, "node.example" });
                return File.ReadAllText(log);
            }
            try
            {
                string dns = Configure("true", true);
                Assert.Contains("srn_addOption 3 pridenor.exe", dns);
                // With custom DNS and capture on, port 53 to the three resolvers is redirected to
                // 61996.
                Assert.Contains("srn_addOption 5 53\nsrn_addOption 4 8.8.8.8\nsrn_addOption 4 1.1.1.1\nsrn_addOption 4 223.6.6.6\nsrn_addOption 6 redirect\nsrn_addOption 7 127.0.0.1:61996", dns);
                Assert.DoesNotContain("srn_addOption 5 53", Configure("false", true));
                string noCapture = Configure("true", false);
                // Without capture, neither the self-bypass rule nor the DNS rule is written.
                Assert.DoesNotContain("pridenor.exe", noCapture);
                Assert.DoesNotContain("srn_addOption 5 53", noCapture);
            }
            finally
            {
                // Restored so the setting does not leak into other tests.
                Ui.SetSetting("customDns", "false");
            }

            foreach (var (fail, message) in new[] { ("srn_init", "驱动接口初始化失败"), ("srn_enable", "驱动规则启用失败") })
            {
                UseDriverLog(fail);
                // Reflection wraps the thrown error, so the message is read from InnerException.
                var error = Assert.Throws<TargetInvocationException>(() => configure.Invoke(null, new object[] { new string[0], new string[0], new string[0], true, null }));
                Assert.StartsWith(message, error.InnerException.Message);
            }
            Environment.SetEnvironmentVariable("SRN_FAIL", null);
        }

        [Fact]
        public void Hysteria2StartRetriesOnly403AndAtMostThreeTimes()
        {
            MethodInfo retry = typeof(MainWindow).GetMethod("StartHysteria2WithRetryOn403", BindingFlags.NonPublic | BindingFlags.Static);
            int Attempts(string[] errors, bool throws)
            {
                int calls = 0;
                Action start = () =>
                {
                    // Call n throws errors[n] until the list runs out, then succeeds; calls counts
                    // every attempt.
                    if (calls < errors.Length) throw new Exception(errors[calls++]);
                    calls++;
                };
                var invoke = new Action(() => retry.Invoke(null, new object[] { start, "game" }));
                if (throws) Assert.Throws<TargetInvocationException>(invoke);
                else invoke();
                return calls;
            }
            // Two 403s then success gives 3 calls; three 403s stop at 3 and rethrow; a 500 is not
            // retried.
            Assert.Equal(3, Attempts(new[] { "HTTP 403", "HTTP 403" }, false));
            Assert.Equal(3, Attempts(new[] { "HTTP 403", "HTTP 403", "HTTP 403" }, true));
            Assert.Equal(1, Attempts(new[] { "HTTP 500" }, true));
        }
    }
}
