using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PRIDENOR.Tests
{
    public class LoginTests
    {
        [Fact]
        public void LoginSavesEncryptedAccountAndEnablesStart()
        {
            Ui.LoggedIn("demo@example.com", "demo1234", async (window, account) =>
            {
                Assert.Equal(Color.GreenYellow, window.Login.BadgeBack);
                Assert.Equal("当前套餐: 2", Ui.Find<System.Windows.Forms.Label>(window, "套餐信息标签").Text);
                string saved = ConfigurationManager.AppSettings["email"];
                Assert.False(string.IsNullOrEmpty(saved));
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(saved), null, DataProtectionScope.CurrentUser);
                Assert.EndsWith("demo@example.com", Encoding.UTF8.GetString(data));
                await Ui.Until(() => account.Log.Contains("session.php?action=add"));
            });
        }

        [Fact]
        public void HistoryEmailFillsItsPasswordAndTenAreKept()
        {
            string accounts = Path.GetTempFileName();
            File.WriteAllLines(accounts, Enumerable.Range(0, 12).Select(i => $"user{i}@example.com|pass{i}|1|node.example|8388|node-secret"));
            using (var account = new AccountServer("--accounts", accounts))
            {
                Ui.ResetAccounts(account.Url);
                Ui.Run(async () =>
                {
                    using (var window = new MainWindow())
                    {
                        window.Show();
                        for (int i = 0; i < 12; i++) await Ui.LogIn(window, $"user{i}@example.com", $"pass{i}");
                        using (var login = new 用户登录(window))
                        {
                            // The last account is prefilled; the history keeps the newest ten, the last one too.
                            Assert.Equal("user11@example.com", login.账号邮箱输入框.Text);
                            Assert.Equal("pass11", login.密码输入框.Text);
                            var history = login.账号邮箱输入框.Items.Cast<string>().ToList();
                            Assert.Equal(Enumerable.Range(2, 10).Select(i => $"user{i}@example.com"), history);
                            login.账号邮箱输入框.SelectedIndex = 0;
                            Assert.Equal("pass2", login.密码输入框.Text);
                        }
                    }
                });
            }
        }

        [Fact]
        public void SavedAccountLogsInAtStart()
        {
            using (var account = new AccountServer())
            {
                Ui.ResetAccounts(account.Url);
                Ui.Run(async () =>
                {
                    using (var window = new MainWindow())
                    {
                        window.Show();
                        await Ui.LogIn(window, "demo@example.com", "demo1234");
                    }
                    using (var window = new MainWindow())
                    {
                        window.Show();
                        await Ui.Until(() => window.开始加速按钮.Enabled);
                        Assert.Equal(Color.GreenYellow, window.Login.BadgeBack);
                    }
                });
                Assert.Equal(2, account.Log.Split('\n').Count(line => line.Contains("check.php")));
            }
        }

        [Fact]
        public void LoginErrorsShowTheirMessages()
        {
            using (var account = new AccountServer())
            {
                Ui.ResetAccounts(account.Url);
                Ui.Run(async () =>
                {
                    using (var window = new MainWindow())
                    {
                        window.Show();
                        await Check(window, "demo@example.com", "", "邮箱和密码不能为空");
                        await Check(window, "demo@example.com", "wrong", "登录失败: 邮箱或者密码信息不正确");
                        Ui.SetSetting("accountUrl", "http://127.0.0.1:1");
                        await Check(window, "demo@example.com", "demo1234", "登录过程中发生错误，请稍后再试");
                        Assert.False(window.开始加速按钮.Enabled);
                        Assert.Empty(ConfigurationManager.AppSettings["email"]);
                    }
                });
            }
        }

        private static async Task Check(MainWindow window, string email, string password, string message)
        {
            using (var login = new 用户登录(window))
            {
                login.Show();
                login.账号邮箱输入框.Text = email;
                login.密码输入框.Text = password;
                login.登录按钮.PerformClick();
                await Ui.Until(() => Ui.Message(login).Contains(message));
                Assert.True(login.登录按钮.Enabled);
            }
        }
    }
}
