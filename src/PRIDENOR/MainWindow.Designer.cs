namespace PRIDENOR
{
    partial class MainWindow
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.Login = new AntdUI.Button();
            this.主页面板 = new System.Windows.Forms.Panel();
            this.套餐信息标签 = new System.Windows.Forms.Label();
            this.加速模式选择框 = new AntdUI.Select();
            this.开始加速按钮 = new AntdUI.Button();
            this.更新进度标签 = new System.Windows.Forms.Label();
            this.加速页面板 = new System.Windows.Forms.Panel();
            this.延迟图表 = new PRIDENOR.LatencyChart();
            this.返回主页面按钮 = new AntdUI.Button();
            this.会话检查定时器 = new System.Windows.Forms.Timer(this.components);
            this.主页面板.SuspendLayout();
            this.加速页面板.SuspendLayout();
            this.SuspendLayout();
            // 
            // Login
            // 
            this.Login.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.Login.Ghost = true;
            this.Login.IconSvg = "UserOutlined";
            this.Login.Location = new System.Drawing.Point(770, 12);
            this.Login.Name = "Login";
            this.Login.Size = new System.Drawing.Size(110, 36);
            this.Login.TabIndex = 0;
            this.Login.Text = "登录";
            this.Login.Click += new System.EventHandler(this.Login_Click);
            // 
            // 主页面板
            // 
            this.主页面板.Controls.Add(this.套餐信息标签);
            this.主页面板.Controls.Add(this.加速模式选择框);
            this.主页面板.Controls.Add(this.开始加速按钮);
            this.主页面板.Controls.Add(this.更新进度标签);
            this.主页面板.Location = new System.Drawing.Point(0, 60);
            this.主页面板.Name = "主页面板";
            this.主页面板.Size = new System.Drawing.Size(900, 540);
            this.主页面板.TabIndex = 1;
            // 
            // 套餐信息标签
            // 
            this.套餐信息标签.Font = new System.Drawing.Font("Microsoft YaHei UI", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.套餐信息标签.Location = new System.Drawing.Point(300, 90);
            this.套餐信息标签.Name = "套餐信息标签";
            this.套餐信息标签.Size = new System.Drawing.Size(300, 30);
            this.套餐信息标签.TabIndex = 0;
            this.套餐信息标签.Text = "未登录";
            this.套餐信息标签.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // 加速模式选择框
            // 
            this.加速模式选择框.Font = new System.Drawing.Font("Microsoft YaHei UI", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.加速模式选择框.Items.AddRange(new object[] {
            "普通",
            "UDP加速协议",
            "TCP加速协议"});
            this.加速模式选择框.Location = new System.Drawing.Point(325, 150);
            this.加速模式选择框.Name = "加速模式选择框";
            this.加速模式选择框.PrefixText = "模式";
            this.加速模式选择框.Size = new System.Drawing.Size(250, 37);
            this.加速模式选择框.TabIndex = 1;
            // 
            // 开始加速按钮
            // 
            this.开始加速按钮.BackExtend = "135, #6253E1, #04BEFE";
            this.开始加速按钮.Enabled = false;
            this.开始加速按钮.Font = new System.Drawing.Font("Microsoft YaHei UI", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.开始加速按钮.IconSvg = "ThunderboltOutlined";
            this.开始加速按钮.Location = new System.Drawing.Point(325, 220);
            this.开始加速按钮.Name = "开始加速按钮";
            this.开始加速按钮.Radius = 30;
            this.开始加速按钮.Size = new System.Drawing.Size(250, 60);
            this.开始加速按钮.TabIndex = 2;
            this.开始加速按钮.Text = "开始加速";
            this.开始加速按钮.Type = AntdUI.TTypeMini.Primary;
            this.开始加速按钮.Click += new System.EventHandler(this.开始加速按钮_Click);
            // 
            // 更新进度标签
            // 
            this.更新进度标签.Location = new System.Drawing.Point(250, 320);
            this.更新进度标签.Name = "更新进度标签";
            this.更新进度标签.Size = new System.Drawing.Size(400, 24);
            this.更新进度标签.TabIndex = 3;
            this.更新进度标签.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // 加速页面板
            // 
            this.加速页面板.Controls.Add(this.延迟图表);
            this.加速页面板.Controls.Add(this.返回主页面按钮);
            this.加速页面板.Location = new System.Drawing.Point(0, 60);
            this.加速页面板.Name = "加速页面板";
            this.加速页面板.Size = new System.Drawing.Size(900, 540);
            this.加速页面板.TabIndex = 2;
            this.加速页面板.Visible = false;
            // 
            // 延迟图表
            // 
            this.延迟图表.IsDarkMode = true;
            this.延迟图表.Location = new System.Drawing.Point(10, 0);
            this.延迟图表.Name = "延迟图表";
            this.延迟图表.Size = new System.Drawing.Size(880, 450);
            this.延迟图表.TabIndex = 0;
            // 
            // 返回主页面按钮
            // 
            this.返回主页面按钮.Font = new System.Drawing.Font("Microsoft YaHei UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.返回主页面按钮.Location = new System.Drawing.Point(350, 470);
            this.返回主页面按钮.Name = "返回主页面按钮";
            this.返回主页面按钮.Radius = 20;
            this.返回主页面按钮.Size = new System.Drawing.Size(200, 46);
            this.返回主页面按钮.TabIndex = 1;
            this.返回主页面按钮.Text = "停止加速";
            this.返回主页面按钮.Type = AntdUI.TTypeMini.Primary;
            this.返回主页面按钮.Click += new System.EventHandler(this.返回主页面按钮_Click);
            // 
            // 会话检查定时器
            // 
            this.会话检查定时器.Interval = MainWindow.SESSION_CHECK_INTERVAL;
            this.会话检查定时器.Tick += new System.EventHandler(this.会话检查定时器_Tick);
            // 
            // MainWindow
            // 
            this.ClientSize = new System.Drawing.Size(900, 600);
            this.Controls.Add(this.Login);
            this.Controls.Add(this.主页面板);
            this.Controls.Add(this.加速页面板);
            this.Dark = true;
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Mode = AntdUI.TAMode.Dark;
            this.Name = "MainWindow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "PRIDENOR";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainWindow_FormClosing);
            this.Load += new System.EventHandler(this.MainWindow_Load);
            this.主页面板.ResumeLayout(false);
            this.加速页面板.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        public AntdUI.Button Login;
        private System.Windows.Forms.Panel 主页面板;
        private System.Windows.Forms.Label 套餐信息标签;
        private AntdUI.Select 加速模式选择框;
        public AntdUI.Button 开始加速按钮;
        private System.Windows.Forms.Label 更新进度标签;
        private System.Windows.Forms.Panel 加速页面板;
        private LatencyChart 延迟图表;
        public AntdUI.Button 返回主页面按钮;
        private System.Windows.Forms.Timer 会话检查定时器;
    }
}
