// Stand-in for the AntdUI control library, which no package registry here serves: plain WinForms
// controls with only the members the program calls. Modal.open is a real modal dialog; Message and
// Notification show a label on the form for a few seconds.
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace AntdUI
{
    public enum TAMode { Auto, Light, Dark }
    public enum TType { None, Success, Info, Warn, Error }
    public enum TTypeMini { Default, Primary, Success, Error, Warn, Info }
    public enum TAlignMini { None, Top, Bottom, Left, Right }
    public enum TAlignFrom { TL, TR, BL, BR, Top, Bottom }

    public class ObjectNEventArgs : EventArgs
    {
        public ObjectNEventArgs(object value) { Value = value; }
        public object Value { get; }
    }

    public delegate void ObjectNEventHandler(object sender, ObjectNEventArgs e);

    public static class Config
    {
        public static bool ShowInWindow { get; set; }
        public static TextRenderingHint TextRenderingHint { get; set; }
        public static string CorrectionTextRendering { get; private set; }
        public static void SetCorrectionTextRendering(string fontFamily) => CorrectionTextRendering = fontFamily;
    }

    public static class Localization
    {
        public static string DefaultLanguage { get; set; }
        public static string Get(string key, string dft) => dft;
    }

    public class Window : Form
    {
        private TAMode mode;
        public bool Dark { get; set; }
        public bool EnableHitTest { get; set; } = true;

        public TAMode Mode
        {
            get => mode;
            set
            {
                mode = value;
                BackColor = value == TAMode.Dark ? Color.FromArgb(31, 31, 31) : SystemColors.Control;
                ForeColor = value == TAMode.Dark ? Color.White : SystemColors.ControlText;
            }
        }
    }

    public class Button : System.Windows.Forms.Button
    {
        private string badge;
        private Color? badgeBack;
        private TTypeMini type;

        public bool Loading { get; set; }
        public bool Ghost { get; set; }
        public int Radius { get; set; }
        public string IconSvg { get; set; }
        public TAlignMini IconPosition { get; set; }
        public float IconRatio { get; set; }
        public int WaveSize { get; set; }
        public string BackExtend { get; set; }

        public string Badge { get => badge; set { badge = value; Invalidate(); } }
        public Color? BadgeBack { get => badgeBack; set { badgeBack = value; Invalidate(); } }

        public TTypeMini Type
        {
            get => type;
            set
            {
                type = value;
                if (value == TTypeMini.Primary)
                {
                    FlatStyle = FlatStyle.Flat;
                    BackColor = Color.FromArgb(22, 119, 255);
                    ForeColor = Color.White;
                }
            }
        }

        /// <summary>
        /// Only a CloseOutlined icon on a button with no text is drawn, as a plain ✕. Other IconSvg
        /// values, and Radius, Ghost, Loading and BackExtend, are only stored, unlike AntdUI, which
        /// renders them.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Text.Length == 0 && IconSvg == "CloseOutlined")
                TextRenderer.DrawText(e.Graphics, "✕", Font, ClientRectangle, ForeColor);
            if (badge == null) return;
            using (Brush brush = new SolidBrush(badgeBack ?? Color.Red))
                e.Graphics.FillEllipse(brush, Width - 14, 4, 10, 10);
            if (badge.Length > 0)
                TextRenderer.DrawText(e.Graphics, badge, Font, new Point(Width - 14 - TextRenderer.MeasureText(badge, Font).Width, 0), ForeColor);
        }
    }

    public class Select : ComboBox
    {
        public string PrefixText { get; set; }
        public string PlaceholderText { get; set; }
        public int WaveSize { get; set; }

        public new event ObjectNEventHandler SelectedValueChanged;

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // The prefix becomes a separate label left of the field. It is added once, when the
            // control gets a parent, and only if PrefixText is already set by then. AntdUI draws
            // the prefix inside the field.
            Prefix.Attach(this, PrefixText);
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            if (SelectedItem != null) Text = GetItemText(SelectedItem);
            SelectedValueChanged?.Invoke(this, new ObjectNEventArgs(SelectedItem));
        }
    }

    public class Input : TextBox
    {
        public string PrefixText { get; set; }
        public string PrefixSvg { get; set; }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            Prefix.Attach(this, PrefixText);
        }
    }

    /// <summary>Shows a field's prefix text as a label at its left.</summary>
    internal static class Prefix
    {
        internal static void Attach(Control control, string text)
        {
            if (string.IsNullOrEmpty(text) || control.Parent == null) return;
            var label = new Label { Text = text, AutoSize = true };
            control.Parent.Controls.Add(label);
            label.Location = new Point(control.Left - label.PreferredWidth - 4, control.Top + (control.Height - label.PreferredHeight) / 2);
        }
    }

    public static class Modal
    {
        public class Config
        {
            internal Form Dialog;

            public Config(Form form, string title, object content, TType icon = TType.None)
            {
                Form = form;
                Title = title;
                Content = content;
                Icon = icon;
            }

            public Form Form { get; }
            public string Title { get; set; }
            public object Content { get; set; }
            public TType Icon { get; set; }
            public string OkText { get; set; } = "确定";
            public string CancelText { get; set; } = "取消";
            public bool CloseIcon { get; set; } = true;
            public bool Keyboard { get; set; } = true;
            public bool MaskClosable { get; set; } = true;
            public Func<Config, bool> OnOk { get; set; }

            public void Close()
            {
                Form dialog = Dialog;
                if (dialog == null || dialog.IsDisposed) return;
                if (dialog.InvokeRequired) dialog.BeginInvoke(new Action(dialog.Close));
                else dialog.Close();
            }
        }

        public static DialogResult open(Config config)
        {
            if (config.Form != null && config.Form.InvokeRequired)
                return (DialogResult)config.Form.Invoke(new Func<DialogResult>(() => open(config)));
            // Icon and MaskClosable are ignored here. The dialog is a plain form with text, OK and
            // an optional Cancel button, whereas AntdUI shows an icon for the given type.
            using (var dialog = new Form())
            {
                dialog.Text = config.Title;
                dialog.Name = "AntdUI.Modal";
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.ControlBox = config.CloseIcon;
                dialog.ShowInTaskbar = false;
                dialog.StartPosition = config.Form != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                dialog.ClientSize = new Size(380, 150);
                var text = new Label { Text = config.Content?.ToString(), Location = new Point(16, 16), Size = new Size(348, 80) };
                var ok = new System.Windows.Forms.Button { Text = config.OkText, Name = "ok", Location = new Point(270, 108), Size = new Size(94, 30) };
                ok.Click += (s, e) =>
                {
                    if (config.OnOk == null || config.OnOk(config)) dialog.DialogResult = DialogResult.OK;
                };
                dialog.Controls.Add(text);
                dialog.Controls.Add(ok);
                dialog.AcceptButton = ok;
                if (config.CancelText != null)
                {
                    var cancel = new System.Windows.Forms.Button { Text = config.CancelText, Name = "cancel", DialogResult = DialogResult.Cancel, Location = new Point(166, 108), Size = new Size(94, 30) };
                    dialog.Controls.Add(cancel);
                    if (config.Keyboard) dialog.CancelButton = cancel;
                }
                config.Dialog = dialog;
                return dialog.ShowDialog(config.Form);
            }
        }
    }

    public static class Message
    {
        public static void error(Form form, string text, Font font = null, int? autoClose = null) => Tip.Show(form, text, autoClose ?? 6);
    }

    public static class Notification
    {
        /// <summary>
        /// The align and font arguments are ignored. Title and text show as one label at the top
        /// centre of the form, unlike AntdUI, which places the notification at the chosen corner.
        /// </summary>
        public static void error(Form form, string title, string text, TAlignFrom align = TAlignFrom.TR, Font font = null, int? autoClose = null) => Tip.Show(form, title + "\n" + text, autoClose ?? 6);
    }

    internal static class Tip
    {
        internal static void Show(Form form, string text, int seconds)
        {
            if (form.InvokeRequired)
            {
                form.BeginInvoke(new Action(() => Show(form, text, seconds)));
                return;
            }
            var label = new Label { Text = text, Name = "AntdUI.Message", AutoSize = true, BackColor = Color.MistyRose, ForeColor = Color.DarkRed, Padding = new Padding(8) };
            form.Controls.Add(label);
            label.Location = new Point(Math.Max(0, (form.ClientSize.Width - label.Width) / 2), 8);
            label.BringToFront();
            var timer = new Timer { Interval = seconds * 1000 };
            timer.Tick += (s, e) =>
            {
                timer.Dispose();
                form.Controls.Remove(label);
                label.Dispose();
            };
            timer.Start();
        }
    }
}
