using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRIDENOR.Tests
{
    /// <summary>One message-loop thread for all window tests, as the program has one UI thread.</summary>
    internal static class Ui
    {
        public static readonly string Repo = FindRepo();
        private static readonly SynchronizationContext Context = StartLoop();

        /// <summary>
        /// The program writes PRIDENOR.exe.config and reads the test domain's configuration file, so
        /// the latter becomes a link to the former, fresh from App.config.
        /// </summary>
        static Ui()
        {
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PRIDENOR.exe.config");
            File.Copy(Path.Combine(Repo, "src", "App.config"), config, true);
            Run("ln", $"-sf \"{config}\" \"{AppDomain.CurrentDomain.SetupInformation.ConfigurationFile}\"");
        }

        private static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        private static SynchronizationContext StartLoop()
        {
            SynchronizationContext context = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                ready.Set();
                // Mono's X11 loop can miss a wake-up posted from another thread; a ticking timer bounds its wait.
                var wake = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            // Mono cannot always abort a thread waiting in the X11 loop, so unloading the test domain ends the loop first.
            AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
            {
                context.Send(_ => Application.ExitThread(), null);
                thread.Join(TimeSpan.FromSeconds(10));
            };
            return context;
        }

        /// <summary>Runs the body on the UI thread and waits for it, up to the timeout.</summary>
        public static void Run(Func<Task> body, int timeoutSeconds = 90)
        {
            var done = new TaskCompletionSource<bool>();
            Context.Post(async _ =>
            {
                try { await body(); done.SetResult(true); }
                catch (Exception ex) { done.SetException(ex); }
            }, null);
            if (!done.Task.Wait(TimeSpan.FromSeconds(timeoutSeconds))) throw new TimeoutException("UI test timed out");
            done.Task.GetAwaiter().GetResult();
        }

        /// <summary>Waits, letting the UI thread's messages run, until the condition holds.</summary>
        public static async Task Until(Func<bool> condition, int timeoutSeconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > timeoutSeconds) throw new TimeoutException("condition not met");
                await Task.Delay(50);
            }
        }

        public static T Get<T>(object owner, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            Type type = owner as Type ?? owner.GetType();
            return (T)type.GetField(name, flags).GetValue(owner is Type ? null : owner);
        }

        public static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true).Single();
        }

        public static void SetSetting(string key, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(typeof(MainWindow).Assembly.Location);
            if (config.AppSettings.Settings[key] == null) config.AppSettings.Settings.Add(key, value);
            else config.AppSettings.Settings[key].Value = value;
            config.Save(ConfigurationSaveMode.Modified);
            ReloadSettings();
        }

        /// <summary>
        /// Mono's RefreshSection does not reload appSettings after a save, as .NET Framework's does;
        /// a new configuration system reads the file again.
        /// </summary>
        public static void ReloadSettings()
        {
            FieldInfo system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            system.SetValue(null, Activator.CreateInstance(system.GetValue(null).GetType(), true));
        }

        /// <summary>Forgets every saved account and points the program at the given account service.</summary>
        public static void ResetAccounts(string accountUrl)
        {
            foreach (string key in new[] { "email", "password" }.Concat(Enumerable.Range(1, 10).SelectMany(i => new[] { $"saved_email_{i}", $"saved_password_{i}" })))
                SetSetting(key, "");
            SetSetting("accountUrl", accountUrl);
        }

        /// <summary>Waits for an open dialog of the given type, then acts on it.</summary>
        public static async Task OnDialog<T>(Action<T> act) where T : Form
        {
            T form = null;
            await Until(() => (form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)) != null);
            act(form);
        }

        /// <summary>Logs in through the main window's Login button and its dialog.</summary>
        public static async Task LogIn(MainWindow window, string email, string password)
        {
            Task dialog = OnDialog<用户登录>(login =>
            {
                login.账号邮箱输入框.Text = email;
                login.密码输入框.Text = password;
                login.登录按钮.PerformClick();
            });
            window.Login.PerformClick();
            await dialog;
            await Until(() => window.开始加速按钮.Enabled);
            ReloadSettings();
        }

        /// <summary>Runs the body with a shown main window, logged in against a fresh account service.</summary>
        public static void LoggedIn(string email, string password, Func<MainWindow, AccountServer, Task> body, params string[] accountArguments)
        {
            using (var account = new AccountServer(accountArguments))
            {
                ResetAccounts(account.Url);
                Run(async () =>
                {
                    using (var window = new MainWindow())
                    {
                        window.Show();
                        await LogIn(window, email, password);
                        await body(window, account);
                    }
                });
            }
        }

        /// <summary>Waits for the open modal dialog, presses one of its buttons and returns its text.</summary>
        public static async Task<string> AnswerModal(string button = "ok")
        {
            Form modal = null;
            await Until(() => (modal = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "AntdUI.Modal" && f.Visible)) != null);
            string text = modal.Controls.OfType<Label>().First().Text;
            if (button == null) modal.Close();
            else ((Button)modal.Controls[button]).PerformClick();
            await Until(() => !modal.Visible);
            return text;
        }

        public static string Message(Control form)
        {
            return string.Join("\n", form.Controls.OfType<Label>().Where(l => l.Name == "AntdUI.Message").Select(l => l.Text));
        }

        public static bool Listening(int port)
        {
            try
            {
                using (var tcp = new TcpClient()) tcp.Connect("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static string Run(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }

    /// <summary>A private account service stand-in for one test, with its request log.</summary>
    internal sealed class AccountServer : IDisposable
    {
        private static int nextPort = 18090;
        private readonly Process process;
        public readonly string Url;
        public readonly string LogPath = Path.GetTempFileName();

        public AccountServer(params string[] arguments)
        {
            int port = Interlocked.Increment(ref nextPort);
            Url = "http://127.0.0.1:" + port;
            string server = Path.Combine(Ui.Repo, "stubs", "account", "server.py");
            process = Process.Start(new ProcessStartInfo("sh", $"-c 'exec python3 \"{server}\" --port {port} {string.Join(" ", arguments)} 2>\"{LogPath}\"'") { UseShellExecute = false });
            var watch = Stopwatch.StartNew();
            while (!Ui.Listening(port) && watch.Elapsed.TotalSeconds < 10) Thread.Sleep(50);
        }

        public string Log => File.ReadAllText(LogPath);

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
