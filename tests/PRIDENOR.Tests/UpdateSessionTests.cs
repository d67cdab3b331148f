/*
 * Two end-to-end UI tests drive a logged-in window through the Ui helpers and answer its modal
 * prompts in the order they appear. The first passes a newer version argument and checks the
 * download, progress label and handoff to a stub updater; the second adds a second device's
 * session through the server and checks the relogin flow and badge colors.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace PRIDENOR.Tests
{
    public class UpdateSessionTests
    {
        [Fact]
        public void NewerVersionIsDownloadedAndHandedToUpdater()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string updaterLog = Path.GetTempFileName();
            // The stub updater's log path goes through an environment variable; the final wait
            // reads it for this process id.
            Environment.SetEnvironmentVariable("UPDATER_LOG", updaterLog);
            File.Copy(Path.Combine(Ui.Repo, "stubs", "PRIDENOR_Updater.exe"), Path.Combine(folder, "PRIDENOR_Updater.exe"), true);
            // Removing any earlier archive makes the size check measure only this run's download.
            File.Delete(Path.Combine(folder, "update.zip"));
            Ui.LoggedIn("demo@example.com", "demo1234", async (window, account) =>
            {
                Assert.Equal("发现新版本 9.9.9，是否立即下载更新？", await Ui.AnswerModal());
                Assert.Equal("更新文件已下载完成，程序将自动重启以完成更新。", await Ui.AnswerModal(null));
                Assert.Equal("正在下载更新: 100%", Ui.Find<System.Windows.Forms.Label>(window, "更新进度标签").Text);
                // 512 * 1024 is 524288 bytes.
                Assert.Equal(512 * 1024, new FileInfo(Path.Combine(folder, "update.zip")).Length);
                await Ui.Until(() => File.ReadAllText(updaterLog).Contains("started " + Process.GetCurrentProcess().Id));
            }, "--version", "9.9.9");
        }

        [Fact]
        public void TakenOverSessionPromptsAndReloginSucceeds()
        {
            Ui.LoggedIn("demo@example.com", "demo1234", async (window, account) =>
            {
                string session = $"{account.Url}/session.php?id={Ui.Get<string>(window, "encryptedUserId")}&device=";
                Assert.Equal("OK", Ui.Run("curl", $"-s \"{session}other-device&action=add\""));
                await Ui.Until(() => window.Login.BadgeBack == Color.Red);
                Assert.Equal("您的账号已在其他设备登录，是否在此设备重新登录？", await Ui.AnswerModal());
                Assert.Equal("已成功在此设备登录，其他设备的登录已被终止。", await Ui.AnswerModal());
                Assert.Equal(Color.GreenYellow, window.Login.BadgeBack);
                // After relogin, the other device's session check must report invalid.
                Assert.Equal("invalid", Ui.Run("curl", $"-s \"{session}other-device&action=check\""));
            });
        }
    }
}
