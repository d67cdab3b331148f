using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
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
        private static readonly SynchronizationContext Context = StartLoop();

        private static SynchronizationContext StartLoop()
        {
            SynchronizationContext context = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return context;
        }

        /// <summary>Runs the body on the UI thread and waits for it, up to the timeout.</summary>
        public static void Run(Func<Task> body, int timeoutSeconds = 60)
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

        /// <summary>Waits on the UI thread, letting its messages run, until the condition holds.</summary>
        public static async Task Until(Func<bool> condition, int timeoutSeconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > timeoutSeconds) throw new TimeoutException("condition not met");
                await Task.Delay(50);
            }
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        public static void SetSetting(string key, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove(key);
            if (value != null) config.AppSettings.Settings.Add(key, value);
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        public static Control Find(Control root, string name)
        {
            return root.Controls.Find(name, true).FirstOrDefault();
        }
    }
}
