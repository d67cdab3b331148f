/*
 * Runs the login dialog for an account identified by email and password. Saved values come from
 * appSettings, where they are stored Base64-encoded after Windows DPAPI protection for the current
 * user, with an AES fallback for values that DPAPI rejects. Logging in sends a GET to
 * accountUrl/check.php and retries up to five times if the request throws. Any response without
 * the failure text counts as success: the result goes to MainWindow, the credentials are written
 * back as the current pair and into a ten-slot history, and IsLoginSuccessful is raised.
 * emailPasswordPairs, filled at load and on save, lets choosing a remembered email refill its
 * password.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using AntdUI;
using PRIDENOR.Utils;

namespace PRIDENOR
{
    public partial class 用户登录 : Window
    {
        /// <summary>
        /// Backing field for IsLoginSuccessful. The setter raises LoginSuccessChanged only when the
        /// value actually changes.
        /// </summary>
        private bool _isLoginSuccessful;
        private readonly MainWindow mainWindow;
        public AntdUI.Button 登录按钮;
        private AntdUI.Button 关闭按钮;
        public Select 账号邮箱输入框;
        public Input 密码输入框;

        public string UserEmail => 账号邮箱输入框.Text;
        /// <summary>
        /// Raised by the IsLoginSuccessful setter with the new value. The setter is private and
        /// this class only ever assigns true, so the event fires at most once per dialog instance.
        /// </summary>
        public event EventHandler<bool> LoginSuccessChanged;

        public bool IsLoginSuccessful
        {
            get => _isLoginSuccessful;
            private set
            {
                if (_isLoginSuccessful != value)
                {
                    _isLoginSuccessful = value;
                    LoginSuccessChanged?.Invoke(this, _isLoginSuccessful);
                }
            }
        }

        /// <summary>
        /// Maps each decrypted email to its decrypted password, with one entry per email. In
        /// LoadSavedEmails the main pair is read before the history slots, so if an email appears
        /// in both, the main pair's password wins.
        /// </summary>
        private Dictionary<string, string> emailPasswordPairs = new Dictionary<string, string>();

        /// <summary>
        /// Attribute id that EnableShadow passes to DwmSetWindowAttribute to set the non-client
        /// rendering policy.
        /// </summary>
        private const int DWMWA_NCRENDERING_POLICY = 2;
        private const int DWMNCRP_ENABLED = 1;

        private bool isLight = true;
        /// <summary>
        /// Decrypt's fallback path takes this string's UTF-8 bytes as the AES key, so that byte
        /// length must be a valid AES key size (16, 24 or 32).
        /// </summary>
        private readonly string encryptionKey = "YOUR_AES_KEY_16B";

        /// <summary>
        /// InitializeComponent must run first because every later step touches the controls it
        /// creates. The handlers are attached only after the fields are prefilled, so prefilling
        /// never reaches the selection handler.
        /// </summary>
        public 用户登录(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            InitializeComponent();
            EnableShadow();
            LoadThemeSettings();
            LoadSavedEmails();

            // 加载保存的邮箱和密码
            string savedEmail = System.Configuration.ConfigurationManager.AppSettings["email"];
            // Repeats the main-pair read without LoadSavedEmails' both-present condition, so a
            // saved email with no saved password still fills the email box.
            string savedPassword = System.Configuration.ConfigurationManager.AppSettings["password"];
            if (!string.IsNullOrEmpty(savedEmail))
            {
                账号邮箱输入框.Text = Decrypt(savedEmail);
            }

            if (!string.IsNullOrEmpty(savedPassword))
            {
                密码输入框.Text = Decrypt(savedPassword);
            }

            登录按钮.Click += new EventHandler(登录按钮_Click_1);
            账号邮箱输入框.SelectedValueChanged += new ObjectNEventHandler(账号邮箱输入框_SelectedValueChanged);

            // Manual placement overrides the CenterScreen set in InitializeComponent and centres
            // the dialog on the main window. Example: main window at X=100 and 1000 wide, dialog
            // 504 wide, gives X = 100 + (1000 - 504) / 2 = 348.
            StartPosition = FormStartPosition.Manual;
            Location = new System.Drawing.Point(mainWindow.Location.X + (mainWindow.Width - this.Width) / 2,
                                                mainWindow.Location.Y + (mainWindow.Height - this.Height) / 2);
        }

        // 加载保存的邮箱地址
        private void LoadSavedEmails()
        {
            // Any exception ends loading but keeps the entries already added. Only history emails
            // are put into the dropdown items; the main email only sets the box's text.
            try
            {
                // 读取主邮箱和密码
                string savedEmail = System.Configuration.ConfigurationManager.AppSettings["email"];
                string savedPassword = System.Configuration.ConfigurationManager.AppSettings["password"];
                if (!string.IsNullOrEmpty(savedEmail) && !string.IsNullOrEmpty(savedPassword))
                {
                    string decryptedEmail = Decrypt(savedEmail);
                    string decryptedPassword = Decrypt(savedPassword);
                    if (!emailPasswordPairs.ContainsKey(decryptedEmail))
                    {
                        emailPasswordPairs.Add(decryptedEmail, decryptedPassword);
                    }
                    账号邮箱输入框.Text = decryptedEmail;
                    密码输入框.Text = decryptedPassword;
                }

                // 读取历史邮箱和密码
                for (int i = 1; i <= 10; i++)
                {
                    string emailKey = $"saved_email_{i}";
                    string passwordKey = $"saved_password_{i}";
                    string savedEmailHistory = System.Configuration.ConfigurationManager.AppSettings[emailKey];
                    string savedPasswordHistory = System.Configuration.ConfigurationManager.AppSettings[passwordKey];
                    if (!string.IsNullOrEmpty(savedEmailHistory) && !string.IsNullOrEmpty(savedPasswordHistory))
                    {
                        string decryptedEmail = Decrypt(savedEmailHistory);
                        string decryptedPassword = Decrypt(savedPasswordHistory);
                        if (!emailPasswordPairs.ContainsKey(decryptedEmail))
                        {
                            emailPasswordPairs.Add(decryptedEmail, decryptedPassword);
                        }
                        if (!账号邮箱输入框.Items.Contains(decryptedEmail))
                        {
                            账号邮箱输入框.Items.Add(decryptedEmail);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Refills the password only when the shown email is a key in emailPasswordPairs. An
        /// unknown or empty email leaves the password box unchanged.
        /// </summary>
        private void 账号邮箱输入框_SelectedValueChanged(object sender, EventArgs e)
        {
            string selectedEmail = 账号邮箱输入框.Text;
            if (!string.IsNullOrEmpty(selectedEmail) && emailPasswordPairs.ContainsKey(selectedEmail))
            {
                密码输入框.Text = emailPasswordPairs[selectedEmail];
            }
        }

        /// <summary>
        /// For a new email, writes it to the first slot whose key is missing or empty, adding both
        /// keys if the email key is absent. For a known email, the map is updated and the matching
        /// slot is re-encrypted in place. Exceptions are swallowed, so history is best-effort.
        /// </summary>
        private void SaveEmailToHistory(string email, string password)
        {
            try
            {
                if (!emailPasswordPairs.ContainsKey(email))
                {
                    emailPasswordPairs.Add(email, password);
                    账号邮箱输入框.Items.Add(email);

                    Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    bool added = false;
                    for (int i = 1; i <= 10; i++)
                    {
                        string emailKey = $"saved_email_{i}";
                        string passwordKey = $"saved_password_{i}";
                        if (config.AppSettings.Settings[emailKey] == null || string.IsNullOrEmpty(config.AppSettings.Settings[emailKey].Value))
                        {
                            if (config.AppSettings.Settings[emailKey] == null)
                            {
                                config.AppSettings.Settings.Add(emailKey, Encrypt(email));
                                config.AppSettings.Settings.Add(passwordKey, Encrypt(password));
                            }
                            else
                            {
                                config.AppSettings.Settings[emailKey].Value = Encrypt(email);
                                config.AppSettings.Settings[passwordKey].Value = Encrypt(password);
                            }
                            added = true;
                            break;
                        }
                    }

                    // Every slot is full at this point, so the oldest entry is evicted. Example:
                    // slots 1–10 hold A..J and K arrives; A leaves the map and the dropdown, and
                    // the slots become B..J, K.
                    if (!added)
                    {
                        // Slot 1 must exist here, because reaching this branch means all ten email
                        // keys were present and non-empty.
                        string oldestEmail = Decrypt(config.AppSettings.Settings["saved_email_1"].Value);
                        emailPasswordPairs.Remove(oldestEmail);
                        账号邮箱输入框.Items.Remove(oldestEmail);
                        for (int i = 1; i < 10; i++)
                        {
                            string nextEmailKey = $"saved_email_{i + 1}";
                            string nextPasswordKey = $"saved_password_{i + 1}";
                            if (config.AppSettings.Settings[nextEmailKey] != null)
                            {
                                config.AppSettings.Settings[$"saved_email_{i}"].Value = config.AppSettings.Settings[nextEmailKey].Value;
                                config.AppSettings.Settings[$"saved_password_{i}"].Value = config.AppSettings.Settings[nextPasswordKey].Value;
                            }
                        }
                        config.AppSettings.Settings["saved_email_10"].Value = Encrypt(email);
                        config.AppSettings.Settings["saved_password_10"].Value = Encrypt(password);
                    }

                    // Saves only the changed settings to the executable's config. RefreshSection
                    // drops the cached appSettings so later ConfigurationManager.AppSettings reads
                    // see the new values.
                    config.Save(ConfigurationSaveMode.Modified);
                    System.Configuration.ConfigurationManager.RefreshSection("appSettings");
                }
                else
                {
                    // An email that is known only from the main pair has no matching slot below,
                    // so its password changes only in memory.
                    emailPasswordPairs[email] = password;
                    // 更新保存的密码
                    Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    for (int i = 1; i <= 10; i++)
                    {
                        string emailKey = $"saved_email_{i}";
                        string passwordKey = $"saved_password_{i}";
                        string savedEmail = config.AppSettings.Settings[emailKey]?.Value;
                        // Compares decrypted values because the stored text carries a prefix and
                        // encryption, not the plain email.
                        if (!string.IsNullOrEmpty(savedEmail) && Decrypt(savedEmail) == email)
                        {
                            config.AppSettings.Settings[emailKey].Value = Encrypt(email);
                            config.AppSettings.Settings[passwordKey].Value = Encrypt(password);
                            config.Save(ConfigurationSaveMode.Modified);
                            System.Configuration.ConfigurationManager.RefreshSection("appSettings");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Turns on DWM non-client rendering and extends the frame one pixel into each side, which
        /// lets the system draw a shadow around this borderless window. Reading Handle here forces
        /// the window handle to be created during construction.
        /// </summary>
        private void EnableShadow()
        {
            int attrValue = 1;
            DwmSetWindowAttribute(this.Handle, DWMWA_NCRENDERING_POLICY, ref attrValue, sizeof(int));

            var margins = new MARGINS()
            {
                cxLeftWidth = 1,
                cxRightWidth = 1,
                cyTopHeight = 1,
                cyBottomHeight = 1
            };
            DwmExtendFrameIntoClientArea(this.Handle, ref margins);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Alpha 51 out of 255 gives about 20% opaque black.
            var shadowColor = System.Drawing.Color.FromArgb(51, 0, 0, 0);
            int shadowWidth = 2;
            // Width and height are reduced by 1 so the right and bottom edges of the rectangle
            // stay inside the client area.
            var rect = new System.Drawing.Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            using (var pen = new System.Drawing.Pen(shadowColor, shadowWidth))
            {
                g.DrawRectangle(pen, rect);
            }
        }

        /// <summary>
        /// Only the exact value "Light" selects light mode; any other non-empty value selects dark.
        /// A missing key leaves the Dark mode set by the designer code and skips ThemeHelper.
        /// </summary>
        private void LoadThemeSettings()
        {
            try
            {
                string themeSetting = System.Configuration.ConfigurationManager.AppSettings["UITheme"];
                if (!string.IsNullOrEmpty(themeSetting))
                {
                    isLight = themeSetting == "Light";
                    ThemeHelper.SetColorMode(this, isLight);
                }
            }
            catch (Exception ex)
            {

            }
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(用户登录));
            this.登录按钮 = new AntdUI.Button();
            this.关闭按钮 = new AntdUI.Button();
            this.账号邮箱输入框 = new AntdUI.Select();
            this.密码输入框 = new AntdUI.Input();
            this.SuspendLayout();
            // 
            // 登录按钮
            // 
            this.登录按钮.BackExtend = "135, #6253E1, #04BEFE";
            this.登录按钮.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.登录按钮.IconPosition = AntdUI.TAlignMini.None;
            this.登录按钮.IconRatio = 1F;
            this.登录按钮.IconSvg = "CloudOutlined";
            this.登录按钮.Location = new System.Drawing.Point(128, 202);
            this.登录按钮.Name = "登录按钮";
            this.登录按钮.Radius = 20;
            this.登录按钮.Size = new System.Drawing.Size(246, 46);
            this.登录按钮.TabIndex = 45;
            this.登录按钮.Text = "点击登录";
            this.登录按钮.Type = AntdUI.TTypeMini.Primary;
            // 
            // 关闭按钮
            // 
            this.关闭按钮.Font = new System.Drawing.Font("Microsoft YaHei UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.关闭按钮.Ghost = true;
            this.关闭按钮.IconSvg = "CloseOutlined";
            this.关闭按钮.Location = new System.Drawing.Point(461, -1);
            this.关闭按钮.Name = "关闭按钮";
            this.关闭按钮.Radius = 0;
            this.关闭按钮.Size = new System.Drawing.Size(41, 44);
            this.关闭按钮.TabIndex = 46;
            this.关闭按钮.WaveSize = 0;
            this.关闭按钮.Click += new System.EventHandler(this.关闭按钮_Click);
            // 
            // 账号邮箱输入框
            // 
            this.账号邮箱输入框.Font = new System.Drawing.Font("Microsoft YaHei UI", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.账号邮箱输入框.Location = new System.Drawing.Point(98, 84);
            this.账号邮箱输入框.Name = "账号邮箱输入框";
            this.账号邮箱输入框.PlaceholderText = "";
            this.账号邮箱输入框.PrefixText = "邮箱";
            this.账号邮箱输入框.Size = new System.Drawing.Size(306, 37);
            this.账号邮箱输入框.TabIndex = 47;
            this.账号邮箱输入框.WaveSize = 0;
            // 
            // 密码输入框
            // 
            this.密码输入框.Font = new System.Drawing.Font("Microsoft YaHei UI", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.密码输入框.Location = new System.Drawing.Point(95, 127);
            this.密码输入框.Name = "密码输入框";
            this.密码输入框.PrefixSvg = "";
            this.密码输入框.PrefixText = "密码";
            this.密码输入框.Size = new System.Drawing.Size(313, 45);
            this.密码输入框.TabIndex = 44;
            this.密码输入框.UseSystemPasswordChar = true;
            // 
            // 用户登录
            // 
            this.AcceptButton = this.登录按钮;
            this.ClientSize = new System.Drawing.Size(504, 288);
            this.ControlBox = false;
            this.Controls.Add(this.账号邮箱输入框);
            this.Controls.Add(this.关闭按钮);
            this.Controls.Add(this.登录按钮);
            this.Controls.Add(this.密码输入框);
            this.Dark = true;
            this.EnableHitTest = false;
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Mode = AntdUI.TAMode.Dark;
            this.Name = "用户登录";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Performs the same check as 执行登录操作 without a click, retrying only when the request
        /// throws, with 1 s between tries, so at most 4 s of waiting. On success it saves the main
        /// pair but not the history, passes the result to MainWindow, and updates package info when
        /// the first item of GetLoginResult parses as an int. After the fifth failure it shows a
        /// message box and returns false.
        /// </summary>
        public async Task<bool> 自动登录()
        {
            string email = 账号邮箱输入框.Text;
            String password = 密码输入框.Text;
            
            // Both values are escaped with Uri.EscapeDataString so characters such as & or + in
            // the password survive the query string.
            string url = $"{System.Configuration.ConfigurationManager.AppSettings["accountUrl"]}/check.php?email={Uri.EscapeDataString(email)}&password2={Uri.EscapeDataString(password)}";
            int retryCount = 5;
            int delay = 1000;

            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    string result = await GetAsync(url);
                    // Success is judged only by the absence of this exact text, so any other
                    // response body is accepted.
                    if (result.IndexOf("Login failed: Email or Password Invalid") == -1)
                    {
                        SaveCredentials(email, password);

                        mainWindow.SetLoginResult(result, email);

                        if (int.TryParse(mainWindow.GetLoginResult().Item1, out int packageValue))
                        {
                            mainWindow.UpdatePackageInfo(packageValue);
                        }

                        IsLoginSuccessful = true;
                        return true;
                    }

                    return false;
                }
                catch (Exception ex)
                {
                    if (i < retryCount - 1)
                    {
                        await Task.Delay(delay);
                    }
                    else
                    {
                        MessageBox.Show("登录失败，请检查网络连接或稍后再试。");
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Adds or overwrites the email and password keys, each encrypted separately. These are the
        /// keys the constructor reads to prefill the fields.
        /// </summary>
        private void SaveCredentials(string email, string password)
        {
            Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (config.AppSettings.Settings["email"] == null)
            {
                config.AppSettings.Settings.Add("email", Encrypt(email));
            }
            else
            {
                config.AppSettings.Settings["email"].Value = Encrypt(email);
            }

            if (config.AppSettings.Settings["password"] == null)
            {
                config.AppSettings.Settings.Add("password", Encrypt(password));
            }
            else
            {
                config.AppSettings.Settings["password"].Value = Encrypt(password);
            }

            config.Save(ConfigurationSaveMode.Modified);
            System.Configuration.ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// Prepends the fixed prefix, encodes the text as UTF-8, protects it with DPAPI for the
        /// current Windows user and returns Base64. Another Windows account cannot unprotect the
        /// result, so Decrypt falls through to the AES path.
        /// </summary>
        private string Encrypt(string plainText)
        {
            string fixedData = "pridenor1234567890" + plainText;
            byte[] bytesToBeEncrypted = Encoding.UTF8.GetBytes(fixedData);
            return Convert.ToBase64String(ProtectedData.Protect(bytesToBeEncrypted, null, DataProtectionScope.CurrentUser));
        }

        private string Decrypt(string cipherText)
        {
            try
            {
                byte[] bytesToBeDecrypted = Convert.FromBase64String(cipherText);
                string decryptedData;
                try
                {
                    decryptedData = Encoding.UTF8.GetString(ProtectedData.Unprotect(bytesToBeDecrypted, null, DataProtectionScope.CurrentUser));
                }
                catch (CryptographicException)
                {
                    // 旧版本以固定密钥保存的账号
                    using (Aes aes = Aes.Create())
                    {
                        aes.Key = Encoding.UTF8.GetBytes(encryptionKey);
                        aes.IV = new byte[16];
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                            {
                                cs.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
                                // Closing the CryptoStream flushes the final block and removes its
                                // padding before ms.ToArray reads the output. A MemoryStream still
                                // allows ToArray after it is closed.
                                cs.Close();
                            }
                            decryptedData = Encoding.UTF8.GetString(ms.ToArray());
                        }
                    }
                }
                if (decryptedData.StartsWith("pridenor1234567890"))
                {
                    return decryptedData.Substring("pridenor1234567890".Length);
                }
                return decryptedData;
            }
            catch (Exception ex)
            {

                return string.Empty;
            }
        }

        /// <summary>
        /// Disables the button while the request is awaited so repeated clicks cannot start
        /// parallel logins. Every path except success re-enables it. On success the dialog saves
        /// the main pair and the history, enables the main window's start button, refreshes package
        /// info, sets DialogResult to OK and closes.
        /// </summary>
        private async void 登录按钮_Click_1(object sender, EventArgs e)
        {
            登录按钮.Loading = true;
            登录按钮.Enabled = false;

            try
            {
                string email = 账号邮箱输入框.Text;
                string password = 密码输入框.Text;

                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                {
                    AntdUI.Message.error(this, "邮箱和密码不能为空");
                    登录按钮.Loading = false;
                    登录按钮.Enabled = true;
                    return;
                }

                // After five attempts this call rethrows, and the catch below turns the exception
                // into the generic error message.
                bool loginSuccessful = await 执行登录操作(email, password);

                if (loginSuccessful)
                {
                    SaveCredentials(email, password);
                    SaveEmailToHistory(email, password);
                    mainWindow.开始加速按钮.Enabled = true;

                    if (int.TryParse(mainWindow.GetLoginResult().Item1, out int packageValue))
                    {
                        mainWindow.UpdatePackageInfo(packageValue);
                    }

                    mainWindow.UpdateLoginButtonStatus("", System.Drawing.Color.GreenYellow);
                    登录按钮.Text = "登录成功";
                    IsLoginSuccessful = true;
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    Config.ShowInWindow = true;
                    // The second argument is the fallback text returned when the localization key
                    // has no entry.
                    string 登录失败文本 = AntdUI.Localization.Get("switchsuccess", "登录失败: 邮箱或者密码信息不正确");
                    AntdUI.Message.error(this, 登录失败文本, autoClose: 3);
                    登录按钮.Text = "登录";
                    登录按钮.Loading = false;
                    登录按钮.Enabled = true;
                }
            }

            catch (Exception ex)
            {
                Config.ShowInWindow = true;
                AntdUI.Message.error(this, "登录过程中发生错误，请稍后再试", autoClose: 3);
                登录按钮.Text = "登录";
                登录按钮.Loading = false;
                登录按钮.Enabled = true;
            }
        }

        /// <summary>
        /// Unlike 自动登录, this only hands the result to MainWindow and leaves saving to the caller. A
        /// request that fails on the last of its five tries is rethrown rather than reported here.
        /// </summary>
        private async Task<bool> 执行登录操作(string email, string password)
        {
            string url = $"{System.Configuration.ConfigurationManager.AppSettings["accountUrl"]}/check.php?email={Uri.EscapeDataString(email)}&password2={Uri.EscapeDataString(password)}";
            int retryCount = 5;
            int delay = 1000;

            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    string result = await GetAsync(url);

                    if (result.IndexOf("Login failed: Email or Password Invalid") == -1)
                    {
                        mainWindow.SetLoginResult(result, email);
                        return true;
                    }

                    return false;
                }
                catch (Exception ex)
                {
                    if (i < retryCount - 1)
                    {
                        await Task.Delay(delay);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            return false;
        }

        private void 关闭按钮_Click(object sender, EventArgs e)
        {
            Close();
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS pMarInset);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// The field order left, right, top, bottom must match the native MARGINS structure passed
        /// to DwmExtendFrameIntoClientArea; a struct has sequential layout by default.
        /// </summary>
        struct MARGINS
        {
            public int cxLeftWidth;
            public int cxRightWidth;
            public int cyTopHeight;
            public int cyBottomHeight;
        }
    }
}
