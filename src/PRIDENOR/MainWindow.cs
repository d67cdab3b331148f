/*
 * Main window of a desktop client that signs a user in, starts one of three proxy modes toward a
 * remote node, watches the link, and tears it down again. After login, SetLoginResult splits the
 * account reply into package, server, port and password, and keeps a SHA-256 hex of the lowercased
 * email as the user id for every session call. The start button builds a chain of small context
 * objects and runs StartAsync and then Configure on the thread pool. Mode index 1 starts Hysteria2
 * clients, index 2 starts TLS clients, and any other index starts two Shadowsocks controllers,
 * with local port 61996 for the game channel and 61997 for the http channel. StopAcceleration
 * cancels the token and stops whatever the mode flags and fields show. RollbackProxiesAfterCancel
 * undoes a start that was only partly done, and a timer keeps checking that this device still
 * holds the account session.
 */
using AntdUI;
using Shadowsocks.Controller;
using Shadowsocks.Util;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace PRIDENOR
{



    public partial class MainWindow : Window
    {
        /// <summary>
        /// In this file the value only caps how long StopAcceleration waits for teardown: ten
        /// seconds in milliseconds.
        /// </summary>
        public const int SESSION_CHECK_INTERVAL = 10000;

        /// <summary>
        /// Host name of the node, from the second field of the login reply; the ping loop and DNS
        /// lookups use it, and the http channel reaches it with a "normal-" prefix.
        /// </summary>
        private string serverUrl;
        /// <summary>
        /// Kept as text; only the Shadowsocks branch parses it, while the Hysteria2 and TLS
        /// branches always use remote port 443.
        /// </summary>
        private string port;
        private string password;
        private string loginPackage;
        private string loginEmail;
        /// <summary>
        /// These two flags are set true only after both channels of their mode have started, and
        /// StopAcceleration picks its teardown branch from them.
        /// </summary>
        private bool _usingHysteria2;
        private bool _usingTls;
        /// <summary>
        /// Set to DateTime.MinValue when Hysteria2 starts and to the current UTC time when it
        /// stops; the stop time is also handed to DnsHelper.
        /// </summary>
        private DateTime _lastHysteria2StopUtc = DateTime.MinValue;
        /// <summary>
        /// Shared by the Hysteria2 and TLS modes; whenever it is non-null, the system proxy may
        /// point at its PAC URL and must be reset before it is dropped.
        /// </summary>
        private Hysteria2PacServer _hysteria2PacServer;
        /// <summary>
        /// A new source is created on each start click, and StopAcceleration cancels it so that a
        /// start still in progress aborts at its next check.
        /// </summary>
        private CancellationTokenSource _accelerationCts;
        /// <summary>
        /// Volatile because the latency loop polls it while stop paths clear it; clearing it ends
        /// the loop after the current ping and delay.
        /// </summary>
        private volatile bool isTestingLatency;
        /// <summary>
        /// Guards against a second start while one is running or active; it is released only by the
        /// error path in the click handler or by StopAccelerationFinishAnim.
        /// </summary>
        private bool isProcessingAcceleration;
        private string encryptedUserId;
        /// <summary>
        /// A fresh GUID for each window instance, so every launch registers as a separate device
        /// session with the account service.
        /// </summary>
        private readonly string deviceSessionId = Guid.NewGuid().ToString();
        private bool isSessionValid;
        private bool hasShownSessionInvalidWarning;
        /// <summary>
        /// Counts session checks that threw in a row; a successful check or a new login resets it
        /// to zero.
        /// </summary>
        private int _consecutiveSessionFetchFailures;
        /// <summary>
        /// Built from the accountUrl setting, which CheckForUpdateAsync also uses as the base for
        /// update.php.
        /// </summary>
        private readonly SessionManager sessionManager = new SessionManager(ConfigurationManager.AppSettings["accountUrl"]);
        /// <summary>
        /// StartGameServerAsync fills these fields by index, and rollback and stop both null them
        /// after stopping.
        /// </summary>
        private ShadowsocksController _controller_game;
        private ShadowsocksController _controller_http;

        /// <summary>
        /// Raised with a 0 to 100 percent value from the update download; the constructor turns it
        /// into the progress label text.
        /// </summary>
        public event Action<int> DownloadProgressChanged;

        public MainWindow()
        {
            InitializeComponent();
            // TryParse leaves mode at 0 when the setting is missing or not a number, and the range
            // check maps an out-of-range value such as 7 to index 0.
            int.TryParse(ConfigurationManager.AppSettings["accelerationMode"], out int mode);
            加速模式选择框.SelectedIndex = mode >= 0 && mode < 加速模式选择框.Items.Count ? mode : 0;
            DownloadProgressChanged += percent => 更新进度标签.Text = $"正在下载更新: {percent}%";
        }

        /// <summary>账号服务的应答格式：套餐|服务器|端口|密码。</summary>
        public void SetLoginResult(string result, string email)
        {
            // A reply such as "3|hostA|8388|pw" fills all four fields, while a reply with fewer
            // parts leaves the missing ones as ""; a null reply yields package "" and empty server
            // fields.
            string[] parts = (result ?? "").Trim().Split('|');
            loginPackage = parts[0];
            serverUrl = parts.Length > 1 ? parts[1] : "";
            port = parts.Length > 2 ? parts[2] : "";
            password = parts.Length > 3 ? parts[3] : "";
            loginEmail = email;
            using (SHA256 sha = SHA256.Create())
            {
                // The email is lowercased before hashing, so different casings of one address
                // produce the same id; a null email throws here.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(email.ToLowerInvariant()));
                // BitConverter gives "AB-CD-…", so removing the hyphens and lowercasing leaves 64
                // hex characters for the 32-byte hash.
                encryptedUserId = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        public Tuple<string, string> GetLoginResult()
        {
            // Returns whatever SetLoginResult last stored; both values are null before any login.
            return Tuple.Create(loginPackage, loginEmail);
        }

        public void UpdatePackageInfo(int package)
        {
            套餐信息标签.Text = "当前套餐: " + package;
        }

        public void UpdateLoginButtonStatus(string badge, Color color)
        {
            Login.Badge = badge;
            Login.BadgeBack = color;
        }

        private 用户登录 CreateLoginWindow()
        {
            // Every login window is wired to the same handler, so both automatic and manual login
            // lead to Login_LoginSuccessChanged.
            用户登录 login = new 用户登录(this);
            login.LoginSuccessChanged += Login_LoginSuccessChanged;
            return login;
        }

        private async void MainWindow_Load(object sender, EventArgs e)
        {
            // Automatic login is tried only when an email is saved in the settings.
            if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["email"])) return;
            // The window is disposed once automatic login finishes; it is never shown here.
            using (用户登录 login = CreateLoginWindow())
            {
                await login.自动登录();
            }
        }

        private void Login_Click(object sender, EventArgs e)
        {
            using (用户登录 login = CreateLoginWindow())
            {
                login.ShowDialog(this);
            }
        }

        private async void Login_LoginSuccessChanged(object sender, bool success)
        {
            // A failed login changes nothing in this window.
            if (!success) return;
            开始加速按钮.Enabled = true;
            UpdateLoginButtonStatus("", Color.GreenYellow);
            isSessionValid = true;
            hasShownSessionInvalidWarning = false;
            _consecutiveSessionFetchFailures = 0;
            // A failed registration is ignored; the timer still starts and any later failed checks
            // are counted there.
            try { await sessionManager.AddSessionAsync(encryptedUserId, deviceSessionId); } catch { }
            会话检查定时器.Start();
            // The update check runs only after a successful login, and it returns quietly if the
            // server cannot be reached.
            await CheckForUpdateAsync();
        }

        private static string[] ReadListSetting(string key)
        {
            // A setting "a.exe,b.exe,,c.exe" yields ["a.exe","b.exe","c.exe"]; a missing key
            // yields an empty array.
            return (ConfigurationManager.AppSettings[key] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim()).ToArray();
        }

        private async void 开始加速按钮_Click(object sender, EventArgs e)
        {
            // This flag keeps a double click or a click during teardown from starting a second
            // run.
            if (isProcessingAcceleration) return;
            isProcessingAcceleration = true;
            开始加速按钮.Loading = true;
            开始加速按钮.Enabled = false;
            开始加速按钮.Text = "正在启动...";
            _accelerationCts = new CancellationTokenSource();
            AccelerationContext acceleration = new AccelerationContext { accelToken = _accelerationCts.Token, window = this };
            // Index 1 selects Hysteria2 and index 2 selects TLS; any other index leaves both flags
            // false and falls through to the Shadowsocks branch.
            AccelerationStartContext start = new AccelerationStartContext
            {
                acceleration = acceleration,
                useHysteria2 = 加速模式选择框.SelectedIndex == 1,
                useTls = 加速模式选择框.SelectedIndex == 2
            };
            ProxyConfigContext proxy = new ProxyConfigContext
            {
                start = start,
                games_ProcessNameArray = ReadListSetting("gameProcessNames"),
                normalPorts = ReadListSetting("normalPorts"),
                advancedPorts = ReadListSetting("advancedPorts")
            };
            try
            {
                // DNS lookups, process starts and retry sleeps run off the UI thread; Configure
                // runs only when StartAsync did not throw.
                await Task.Run(async () =>
                {
                    await start.StartAsync();
                    proxy.Configure();
                });
            }
            catch (OperationCanceledException)
            {
                // On cancellation the button is not reset here, because StopAcceleration, which
                // cancelled the token, resets the UI and the guard flag.
                return;
            }
            catch (Exception ex)
            {
                // A failed start may have left clients, a PAC server or a system proxy running, so
                // everything is rolled back before the error is shown.
                RollbackProxiesAfterCancel();
                new AccelerationErrorContext { ex = ex, acceleration = acceleration }.ShowError();
                isProcessingAcceleration = false;
                return;
            }
            开始加速按钮.Loading = false;
            开始加速按钮.Text = "开始加速";
            主页面板.Visible = false;
            加速页面板.Visible = true;
            // The status report is fire-and-forget, and its failures are swallowed so they cannot
            // undo a start that succeeded.
            Task.Run(async () =>
            {
                try { await sessionManager.UpdateAccelerationStatusWithHashedIdAsync(encryptedUserId, deviceSessionId, true); } catch { }
            });
            // StartLatencyTest is async void, so it returns at its first await and the loop keeps
            // running on the UI context.
            StartLatencyTest();
        }

        private async void 返回主页面按钮_Click(object sender, EventArgs e)
        {
            await StopAcceleration();
        }

        private async Task StartGameServerAsync(string name, string serverIP, ushort port, string password, int localPort, int index)
        {
            // Start runs on the thread pool; index 1 stores the controller as the game channel,
            // and any other value stores it as the http channel.
            ShadowsocksController controller = new ShadowsocksController(serverIP, port, password, localPort);
            await Task.Run(new Action(controller.Start));
            if (index == 1) _controller_game = controller;
            else _controller_http = controller;
        }

        /// <summary>403 表示节点暂时拒绝，等一秒再试，最多三次；其他错误直接抛出。</summary>
        private static void StartHysteria2WithRetryOn403(Action start, string channel)
        {
            // The filter lets attempts 1 and 2 catch a "403" message and wait one second, while on
            // attempt 3 it no longer matches and the exception escapes. That makes at most three
            // tries and two waits, and any other error escapes at once.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    start();
                    return;
                }
                catch (Exception ex) when (attempt < 3 && (ex.Message ?? "").Contains("403"))
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>撤销未完成的启动：客户端、PAC 服务与系统代理、普通模式通道和两个模式标记。</summary>
        private void RollbackProxiesAfterCancel()
        {
            // Each step has its own try so that one failure cannot skip the remaining cleanup; the
            // method is also safe to call when nothing was started.
            try { Hysteria2Runner.StopAll(); } catch { }
            try { TlsRunner.StopAll(); } catch { }
            _usingHysteria2 = false;
            _usingTls = false;
            if (_hysteria2PacServer != null)
            {
                // The system proxy is pointed at the PAC URL only after this server is created, so
                // the server's presence marks a proxy setting to clear.
                try { WinINet.SetIEProxy(false, false, "", ""); SystemProxy.NotifyIE(); } catch { }
                try { _hysteria2PacServer.Stop(); } catch { }
                _hysteria2PacServer = null;
            }
            foreach (ShadowsocksController controller in new[] { _controller_game, _controller_http })
            {
                try { controller?.DisconnectAllConnections(); controller?.Stop(); } catch { }
            }
            _controller_game = null;
            _controller_http = null;
        }

        /// <summary>每秒一次：ping 节点记录延迟（失败记为丢包），并按网卡计数算出上传和下载速度。</summary>
        private async void StartLatencyTest()
        {
            isTestingLatency = true;
            // A value of -1 means no earlier sample exists, so the first pass only records
            // baselines and plots no speed.
            long lastSent = -1, lastReceived = -1;
            Stopwatch watch = Stopwatch.StartNew();
            using (Ping ping = new Ping())
            {
                while (isTestingLatency)
                {
                    try
                    {
                        // Each ping waits up to 1000 ms; a failed status and a thrown error are
                        // both plotted as -1.
                        PingReply reply = await ping.SendPingAsync(serverUrl, 1000);
                        延迟图表.AddLatency(reply.Status == IPStatus.Success ? reply.RoundtripTime : -1);
                    }
                    catch
                    {
                        延迟图表.AddLatency(-1);
                    }
                    long sent = 0, received = 0;
                    // Byte counts are summed over every interface the system reports, so the
                    // speeds show all traffic, not only the proxied traffic.
                    foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        IPv4InterfaceStatistics statistics = nic.GetIPv4Statistics();
                        sent += statistics.BytesSent;
                        received += statistics.BytesReceived;
                    }
                    // The divisor is the real time since the last sample, which includes the ping
                    // and the one-second delay, and it is floored at 1 ms. For example, 3,000,000
                    // extra bytes over 1.5 s plots 2,000,000 bytes per second.
                    double seconds = Math.Max(watch.Elapsed.TotalSeconds, 0.001);
                    watch.Restart();
                    if (lastSent >= 0)
                    {
                        // Math.Max clamps to zero when a total drops, as when an adapter
                        // disappears between samples.
                        延迟图表.AddUploadSpeed(Math.Max(0, sent - lastSent) / seconds);
                        延迟图表.AddDownloadSpeed(Math.Max(0, received - lastReceived) / seconds);
                    }
                    lastSent = sent;
                    lastReceived = received;
                    await Task.Delay(1000);
                }
            }
        }

        private void StopAccelerationStartAnim()
        {
            返回主页面按钮.Loading = true;
            返回主页面按钮.Enabled = false;
            // Clearing the flag here is what ends the latency loop.
            isTestingLatency = false;
        }

        private void StopAccelerationFinishAnim()
        {
            返回主页面按钮.Loading = false;
            返回主页面按钮.Enabled = true;
            开始加速按钮.Loading = false;
            开始加速按钮.Enabled = true;
            开始加速按钮.Text = "开始加速";
            延迟图表.ClearLatencies();
            加速页面板.Visible = false;
            主页面板.Visible = true;
            // Releasing the guard here lets a new start proceed, and it lets the FormClosing
            // handler finish on its second pass.
            isProcessingAcceleration = false;
        }

        private async void MainWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The mode is saved on every close attempt, including the attempt that is cancelled
            // below.
            SaveCurrentState();
            if (!isProcessingAcceleration) return;
            // While acceleration is running, the close is cancelled, teardown is awaited, and
            // Close is called again; by then FinishAnim has cleared the flag, so the second pass
            // closes.
            e.Cancel = true;
            await StopAcceleration();
            Close();
        }

        private void SaveCurrentState()
        {
            try
            {
                // This writes to the executable's config file; any failure, such as a write error,
                // is swallowed and the mode is simply not saved.
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                string mode = 加速模式选择框.SelectedIndex.ToString();
                if (config.AppSettings.Settings["accelerationMode"] == null)
                {
                    config.AppSettings.Settings.Add("accelerationMode", mode);
                }
                else
                {
                    config.AppSettings.Settings["accelerationMode"].Value = mode;
                }
                config.Save(ConfigurationSaveMode.Modified);
                // The cached appSettings section is refreshed so that later reads in this process
                // see the saved value.
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch (Exception) { }
        }

        /// <summary>三次连续取不到会话状态也按失效处理；失效时只提示一次，可在此设备重新登录。</summary>
        private async void 会话检查定时器_Tick(object sender, EventArgs e)
        {
            bool valid;
            try
            {
                valid = await sessionManager.CheckSessionAsync(encryptedUserId, deviceSessionId);
                _consecutiveSessionFetchFailures = 0;
            }
            catch
            {
                // A thrown check counts as a failure: the first two leave the session treated as
                // valid, and the third in a row marks it invalid. A successful check resets the
                // count.
                valid = ++_consecutiveSessionFetchFailures < 3;
            }
            if (valid) return;
            isSessionValid = false;
            // The badge turns red on every invalid tick, but the dialog opens only once, until a
            // successful relogin clears the flag.
            Login.BadgeBack = Color.Red;
            if (hasShownSessionInvalidWarning) return;
            hasShownSessionInvalidWarning = true;
            // The prompt object holds the dialog config so that the callback can close the very
            // dialog it was created for.
            ReloginPrompt prompt = new ReloginPrompt { window = this };
            prompt.config = new Modal.Config(this, "账号已在其他设备登录", "您的账号已在其他设备登录，是否在此设备重新登录？", TType.Warn)
            {
                OkText = "重新登录",
                CancelText = "取消",
                OnOk = config =>
                {
                    // The session is re-added on the thread pool, and the result goes back through
                    // BeginInvoke because ShowResult touches controls.
                    Task.Run(async () =>
                    {
                        bool added = false;
                        try { added = await sessionManager.AddSessionAsync(encryptedUserId, deviceSessionId); } catch { }
                        BeginInvoke(new Action(new ReloginCallback { prompt = prompt, addResult = added }.ShowResult));
                    });
                    // Returning false keeps the dialog open until ShowResult closes it once the
                    // request has finished.
                    return false;
                }
            };
            AntdUI.Modal.open(prompt.config);
        }

        /// <summary>update.php 应答“版本|下载地址”；版本比当前程序新时提示下载。</summary>
        private async Task CheckForUpdateAsync()
        {
            string reply;
            try
            {
                using (WebClient web = new WebClient())
                {
                    reply = await web.DownloadStringTaskAsync(ConfigurationManager.AppSettings["accountUrl"] + "/update.php");
                }
            }
            catch
            {
                // A network failure quietly skips the update prompt.
                return;
            }
            string[] parts = reply.Trim().Split('|');
            if (parts.Length < 2 || !Version.TryParse(parts[0], out Version latest) || latest <= GetType().Assembly.GetName().Version) return;
            UpdateDownloadContext update = new UpdateDownloadContext { window = this, downloadUrl = parts[1] };
            AntdUI.Modal.open(new Modal.Config(this, "发现新版本", $"发现新版本 {latest}，是否立即下载更新？", TType.Info)
            {
                OkText = "立即更新",
                CancelText = "稍后",
                OnOk = config =>
                {
                    // The package is saved as update.zip in the program's base directory, where
                    // DownloadCompletedContext then looks for it and for the updater.
                    string currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    DownloadCompletedContext completed = new DownloadCompletedContext
                    {
                        downloadPath = Path.Combine(currentDirectory, "update.zip"),
                        currentDirectory = currentDirectory,
                        update = update
                    };
                    WebClient web = new WebClient();
                    web.DownloadProgressChanged += update.OnDownloadProgressChanged;
                    web.DownloadFileCompleted += completed.OnDownloadCompleted;
                    web.DownloadFileAsync(new Uri(update.downloadUrl), completed.downloadPath);
                    // Returning true lets the dialog close while the download continues in the
                    // background.
                    return true;
                }
            });
        }

        /// <summary>
        /// Holds the dialog config and its window for ReloginCallback, which gets them through
        /// BeginInvoke.
        /// </summary>
        private sealed class ReloginPrompt
        {
            public Modal.Config config;
            public MainWindow window;
        }

        private sealed partial class ReloginCallback
        {
            public ReloginPrompt prompt;
            public bool addResult;
        }


        private sealed partial class ReloginCallback
        {
            internal void ShowResult()
            {
                // The warning dialog is closed first, whatever the outcome.
                prompt.config.Close();
                if (addResult)
                {
                    // A successful relogin resets the same three session fields as a normal login,
                    // so a later loss of the session warns again.
                    prompt.window.isSessionValid = true;
                    prompt.window.hasShownSessionInvalidWarning = false;
                    prompt.window._consecutiveSessionFetchFailures = 0;
                    prompt.window.Login.BadgeBack = Color.GreenYellow;
                    AntdUI.Modal.open(new AntdUI.Modal.Config(prompt.window, "登录成功", "已成功在此设备登录，其他设备的登录已被终止。", TType.Success)
                    {
                        OkText = "确定", CancelText = null, CloseIcon = false
                    });
                    return;
                }
                AntdUI.Modal.open(new AntdUI.Modal.Config(prompt.window, "登录失败", "无法在此设备上重新登录，请稍后再试。", TType.Error)
                {
                    OkText = "确定", CancelText = null, CloseIcon = false
                });
            }
        }

        /// <summary>
        /// Carries the window and the download URL so that the WebClient events and the restart
        /// button can reach back into MainWindow.
        /// </summary>
        private sealed class UpdateDownloadContext
        {
            public MainWindow window;
            public string downloadUrl;

            internal void OnDownloadProgressChanged(object s, DownloadProgressChangedEventArgs e)
            {
                // The percent value is forwarded to the window's event, whose handler updates the
                // progress label.
                this.window.DownloadProgressChanged?.Invoke(e.ProgressPercentage);
            }

            internal bool OnRestartOk(Modal.Config config)
            {
                // The mode is saved before exiting, because Environment.Exit skips the FormClosing
                // handler that would otherwise save it.
                this.window.SaveCurrentState();
                // Teardown and exit run on the thread pool, and StopAcceleration marshals its UI
                // work through Invoke.
                Task.Run(new Func<Task>(this.StopAndExitAsync));
                return true;
            }

            internal async Task StopAndExitAsync()
            {
                // Acceleration is stopped before the process exits, so that proxies and clients
                // are torn down first.
                await this.window.StopAcceleration();
                Environment.Exit(0);
            }
        }

        private sealed class DownloadCompletedContext
        {
            public string downloadPath;
            public string currentDirectory;
            public UpdateDownloadContext update;

            internal async void OnDownloadCompleted(object s, AsyncCompletedEventArgs e)
            {
                // When the download fails, the URL is shown so the user can fetch the update by
                // hand.
                if (e.Error != null)
                {
                    AntdUI.Modal.open(new AntdUI.Modal.Config(this.update.window, "下载失败", "下载更新失败: " + e.Error.Message + "\n请手动下载更新。\n下载地址：" + this.update.downloadUrl, TType.Error)
                    {
                        OkText = "确定", CancelText = null, CloseIcon = false
                    });
                    return;
                }
                // A missing or zero-length file is treated as a failed download.
                if (File.Exists(this.downloadPath) && new FileInfo(this.downloadPath).Length > 0L)
                {
                    try
                    {
                        string updaterPath = Path.Combine(this.currentDirectory, "PRIDENOR_Updater.exe");
                        if (File.Exists(updaterPath))
                        {
                            // The updater starts at once with this process id as its only
                            // argument, before the user confirms the restart.
                            int processId = Process.GetCurrentProcess().Id;
                            Process.Start(updaterPath, processId.ToString());
                            AntdUI.Modal.open(new AntdUI.Modal.Config(this.update.window, "更新准备就绪", "更新文件已下载完成，程序将自动重启以完成更新。", TType.Success)
                            {
                                OkText = "立即重启客户端",
                                CancelText = null,
                                CloseIcon = false,
                                OnOk = this.update.OnRestartOk
                            });
                        }
                        else
                        {
                            AntdUI.Modal.open(new AntdUI.Modal.Config(this.update.window, "更新错误", "找不到更新程序。请手动替换更新文件或重新下载安装包。", TType.Error)
                            {
                                OkText = "确定", CancelText = null, CloseIcon = false
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        AntdUI.Modal.open(new AntdUI.Modal.Config(this.update.window, "更新错误", "启动更新程序时出错：" + ex.Message, TType.Error)
                        {
                            OkText = "确定", CancelText = null, CloseIcon = false
                        });
                    }
                    return;
                }
                AntdUI.Modal.open(new AntdUI.Modal.Config(this.update.window, "下载失败", "下载文件不存在或文件大小为0，请手动下载更新。\n下载地址：" + this.update.downloadUrl, TType.Error)
                {
                    OkText = "确定", CancelText = null, CloseIcon = false
                });
            }
        }

        /// <summary>
        /// Shared by the start context and the error context, so both see the same token and
        /// window.
        /// </summary>
        private sealed class AccelerationContext
        {
            public CancellationToken accelToken;
            public MainWindow window;
        }

        private sealed class AccelerationStartContext
        {
            public bool useHysteria2;
            public bool useTls;
            public AccelerationContext acceleration;

            internal async Task StartAsync()
            {
                MainWindow window = this.acceleration.window;
                // The port is checked first in every mode, so a bad port aborts even Hysteria2 and
                // TLS starts, which use remote port 443.
                if (!ushort.TryParse(window.port, out ushort prt))
                {
                    throw new Exception("服务器端口格式错误");
                }

                // Both names resolve in parallel in every mode, though only the Shadowsocks branch
                // uses the addresses; if either name fails to resolve, the start aborts.
                var serverAddrTask = Dns.GetHostAddressesAsync(window.serverUrl);
                var normalAddrTask = Dns.GetHostAddressesAsync("normal-" + window.serverUrl);
                await Task.WhenAll(serverAddrTask, normalAddrTask).ConfigureAwait(false);

                var serverAddresses = await serverAddrTask;
                var normalAddresses = await normalAddrTask;
                if (serverAddresses.Length == 0 || normalAddresses.Length == 0)
                {
                    throw new Exception("无法解析服务器域名");
                }
                // Only the first resolved address is used.
                var serverIP = serverAddresses[0].ToString();
                var normalIP = normalAddresses[0].ToString();

                // Both flags are cleared so that a failed start cannot leave a stale flag for
                // StopAcceleration to act on.
                window._usingHysteria2 = false;
                window._usingTls = false;
                this.acceleration.accelToken.ThrowIfCancellationRequested();
                if (this.useHysteria2)
                {
                    try
                    {
                        // The game channel listens locally on 61996 and the http channel on 61997;
                        // cancellation is checked between the steps so that a stop click aborts
                        // early.
                        MainWindow.StartHysteria2WithRetryOn403(() => Hysteria2Runner.Start("game", window.serverUrl, 443, window.password, 61996, false), "game");
                        if (this.acceleration.accelToken.IsCancellationRequested)
                        {
                            try { Hysteria2Runner.StopAll(); } catch { }
                            throw new OperationCanceledException(this.acceleration.accelToken);
                        }
                        string normalServerHost = "normal-" + window.serverUrl;
                        try
                        {
                            MainWindow.StartHysteria2WithRetryOn403(() => Hysteria2Runner.Start("http", normalServerHost, 443, window.password, 61997, false), "http");
                        }
                        catch (Exception exHttp)
                        {
                            // StopAll also stops the game client started above, so a half-started
                            // mode is not left running.
                            try { Hysteria2Runner.StopAll(); } catch { }
                            throw new Exception("UDP加速协议(普通通道)启动失败: " + exHttp.Message, exHttp);
                        }
                        window._usingHysteria2 = true;
                        // Starting Hysteria2 clears DnsHelper's stop markers and the stop time
                        // that StopAcceleration sets.
                        DnsHelper.ClearHysteria2StopMarkers();
                        window._lastHysteria2StopUtc = DateTime.MinValue;
                        try
                        {
                            if (window._hysteria2PacServer != null)
                            {
                                try { window._hysteria2PacServer.Stop(); } catch { }
                            }
                            window._hysteria2PacServer = new Hysteria2PacServer();
                            // After the PAC server starts, its URL is set as the system's
                            // auto-config address, and Internet settings are notified of the
                            // change.
                            window._hysteria2PacServer.Start(61997, 62007);
                            WinINet.SetIEProxy(true, false, "", window._hysteria2PacServer.PacUrl);
                            SystemProxy.NotifyIE();
                        }
                        catch { }
                        if (this.acceleration.accelToken.IsCancellationRequested)
                        {
                            window.RollbackProxiesAfterCancel();
                            throw new OperationCanceledException(this.acceleration.accelToken);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Errors that already carry the protocol prefix are rethrown unchanged to
                        // avoid a double prefix; ShowError then shows them in full because they
                        // contain "加速协议".
                        if (ex.Message.StartsWith("UDP加速协议")) throw;
                        throw new Exception("UDP加速协议启动失败: " + ex.Message, ex);
                    }
                }
                else if (this.useTls)
                {
                    try
                    {
                        // Unlike the Hysteria2 branch, the TLS branch does not retry on a 403.
                        TlsRunner.Start("game", window.serverUrl, 443, window.password, 61996, false);
                        if (this.acceleration.accelToken.IsCancellationRequested)
                        {
                            try { TlsRunner.StopAll(); } catch { }
                            throw new OperationCanceledException(this.acceleration.accelToken);
                        }
                        string normalTcpHost = "normal-" + window.serverUrl;
                        try
                        {
                            TlsRunner.Start("http", normalTcpHost, 443, window.password, 61997, false);
                        }
                        catch (Exception ex2)
                        {
                            try { TlsRunner.StopAll(); } catch { }
                            throw new Exception("TCP加速协议(普通通道)启动失败: " + ex2.Message, ex2);
                        }
                        // The TLS mode reuses the same PAC server type and the same shared field
                        // as Hysteria2.
                        window._usingTls = true;
                        try
                        {
                            if (window._hysteria2PacServer != null)
                            {
                                try { window._hysteria2PacServer.Stop(); } catch { }
                            }
                            window._hysteria2PacServer = new Hysteria2PacServer();
                            window._hysteria2PacServer.Start(61997, 62007);
                            WinINet.SetIEProxy(true, false, "", window._hysteria2PacServer.PacUrl);
                            SystemProxy.NotifyIE();
                        }
                        catch { }
                        if (this.acceleration.accelToken.IsCancellationRequested)
                        {
                            window.RollbackProxiesAfterCancel();
                            throw new OperationCanceledException(this.acceleration.accelToken);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.StartsWith("TCP加速协议")) throw;
                        throw new Exception("TCP加速协议启动失败: " + ex.Message, ex);
                    }
                }
                else
                {
                    // The Shadowsocks branch dials the resolved addresses with the parsed port,
                    // and each channel start is followed by its own cancellation check.
                    await window.StartGameServerAsync("game", serverIP, prt, window.password, 61996, 1);
                    if (this.acceleration.accelToken.IsCancellationRequested)
                    {
                        window.RollbackProxiesAfterCancel();
                        throw new OperationCanceledException(this.acceleration.accelToken);
                    }
                    await window.StartGameServerAsync("http", normalIP, prt, window.password, 61997, 2);
                    if (this.acceleration.accelToken.IsCancellationRequested)
                    {
                        window.RollbackProxiesAfterCancel();
                        throw new OperationCanceledException(this.acceleration.accelToken);
                    }
                }
            }
        }

        private sealed class ProxyConfigContext
        {
            public string[] games_ProcessNameArray;
            public string[] normalPorts;
            public string[] advancedPorts;
            public AccelerationStartContext start;

            internal void Configure()
            {
                // Passes the process names and port lists read from the settings, plus the node
                // host name, to Proxy_game.
                Proxy_game.ConfigureProxy(this.games_ProcessNameArray, this.normalPorts, this.advancedPorts, true, this.start.acceleration.window.serverUrl);
            }
        }

        private sealed class AccelerationErrorContext
        {
            public Exception ex;
            public AccelerationContext acceleration;

            internal void ShowError()
            {
                // The button is reset here, while the click handler resets the guard flag after
                // this call returns.
                MainWindow window = this.acceleration.window;
                window.开始加速按钮.Loading = false;
                window.开始加速按钮.Enabled = true;
                window.开始加速按钮.Text = "开始加速";
                window.返回主页面按钮.Enabled = true;
                string message = this.ex.Message ?? "";
                // Only messages containing one of these markers are shown verbatim. For example,
                // "服务器端口格式错误" contains "端口格式" and appears as "加速失败: 服务器端口格式错误", while any other
                // message gets the generic text.
                string text = (message.Contains("加速协议") || message.Contains("驱动") || message.Contains("超时") || message.Contains("未找到游戏") || message.Contains("无法解析") || message.Contains("端口格式"))
                    ? "加速失败: " + message
                    : "加速过程中出现错误，请稍后再试。";
                AntdUI.Modal.open(new AntdUI.Modal.Config(window, "加速失败", text, TType.Error)
                {
                    OkText = "确定", CancelText = null, CloseIcon = false
                });
            }
        }

        private async Task StopAcceleration()
        {
            try
            {
                // Cancelling first makes a start still in progress roll back at its next check
                // instead of racing this teardown.
                this._accelerationCts?.Cancel();
            }
            catch { }
            try
            {
                // This method is also reached from a thread-pool task on the update path, so the
                // UI steps go through Invoke when needed.
                if (base.InvokeRequired)
                {
                    base.Invoke(new System.Action(delegate
                    {
                        this.StopAccelerationStartAnim();
                    }));
                }
                else
                {
                    this.StopAccelerationStartAnim();
                }
            }
            catch
            {
                // If the UI call fails, the latency loop is still stopped through its flag.
                this.isTestingLatency = false;
            }
            // The "not accelerating" status is sent only while the session is believed valid, and
            // it is fire-and-forget.
            if (!string.IsNullOrEmpty(this.encryptedUserId) && this.isSessionValid)
            {
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        await this.sessionManager.UpdateAccelerationStatusWithHashedIdAsync(this.encryptedUserId, this.deviceSessionId, false);
                    }
                    catch { }
                });
            }
            System.Threading.Tasks.Task stopTask = System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    // The branches follow the mode flags, so the game controller is stopped only
                    // when neither Hysteria2 nor TLS was active.
                    if (this._usingHysteria2)
                    {
                        System.Threading.Thread.Sleep(200);
                        bool cleanStop = false;
                        // StopAll reports whether the stop was clean; only a clean stop is
                        // recorded with DnsHelper, after the stop time is stored.
                        try { cleanStop = Hysteria2Runner.StopAll(); } catch { }
                        this._usingHysteria2 = false;
                        try { WinINet.SetIEProxy(false, false, "", ""); SystemProxy.NotifyIE(); } catch { }
                        try
                        {
                            if (this._hysteria2PacServer != null)
                            {
                                this._hysteria2PacServer.Stop();
                                this._hysteria2PacServer = null;
                            }
                        }
                        catch { }
                        this._lastHysteria2StopUtc = System.DateTime.UtcNow;
                        try { DnsHelper.SetHysteria2LastStopUtc(this._lastHysteria2StopUtc); } catch { }
                        if (cleanStop)
                        {
                            try { DnsHelper.SetHysteria2CleanStop(); } catch { }
                        }
                    }
                    else if (this._usingTls)
                    {
                        System.Threading.Thread.Sleep(200);
                        try { TlsRunner.StopAll(); } catch { }
                        this._usingTls = false;
                        try { WinINet.SetIEProxy(false, false, "", ""); SystemProxy.NotifyIE(); } catch { }
                        try
                        {
                            if (this._hysteria2PacServer != null)
                            {
                                this._hysteria2PacServer.Stop();
                                this._hysteria2PacServer = null;
                            }
                        }
                        catch { }
                    }
                    else if (this._controller_game != null)
                    {
                        this._controller_game.DisconnectAllConnections();
                        this._controller_game.Stop();
                        this._controller_game = null;
                    }

                    // The http controller and any leftover PAC server are handled after the mode
                    // branch, whichever mode was active.
                    if (this._controller_http != null)
                    {
                        this._controller_http.DisconnectAllConnections();
                        this._controller_http.Stop();
                        this._controller_http = null;
                    }
                    if (this._hysteria2PacServer != null)
                    {
                        try { WinINet.SetIEProxy(false, false, "", ""); SystemProxy.NotifyIE(); } catch { }
                        try { this._hysteria2PacServer.Stop(); } catch { }
                        this._hysteria2PacServer = null;
                    }
                    // Proxy_game.srn_enable is called with 0 at the end of every teardown that
                    // does not throw first.
                    Proxy_game.srn_enable(0);
                }
                catch { }
            });

            // Waits for the later of teardown and two seconds, but never more than ten seconds in
            // total. If teardown takes 0.5 s, the wait is 2 s; if teardown hangs, the UI resets
            // after 10 s while the stop task keeps running.
            var check = System.Threading.Tasks.Task.Delay(MainWindow.SESSION_CHECK_INTERVAL);
            await System.Threading.Tasks.Task.WhenAny(System.Threading.Tasks.Task.WhenAll(stopTask, System.Threading.Tasks.Task.Delay(2000)), check);

            try
            {
                if (base.InvokeRequired)
                {
                    base.Invoke(new System.Action(delegate
                    {
                        this.StopAccelerationFinishAnim();
                    }));
                }
                else
                {
                    this.StopAccelerationFinishAnim();
                }
            }
            catch
            {
                // If the UI reset fails, the guard flag is still released so that a later start or
                // close is not blocked.
                this.isProcessingAcceleration = false;
            }
        }

        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }
    }
}
