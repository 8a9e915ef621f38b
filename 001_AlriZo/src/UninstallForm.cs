using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlriZo
{
    /// <summary>
    /// Uninstall dialog. It is shown modally from the installer's "卸载已有版本" link, or run on its
    /// own by --uninstall, which is how the uninstall entry starts it.
    /// </summary>
    internal sealed class UninstallForm : Form
    {
        private readonly StartOptions _options;
        private readonly InstallEngine _engine = new InstallEngine();
        private readonly string _installDir;
        private readonly List<CadTarget> _targets;

        private Panel _content;
        private CheckBox _deleteLicense;
        private FlatProgressBar _progress;
        private Label _progressMessage;
        private StatusIcon _icon;
        private Label _resultMessage;
        private TextBox _details;
        private RoundedButton _primary;
        private RoundedButton _secondary;

        /// <summary>True while the uninstall task runs. It blocks a second start and closing.</summary>
        private bool _busy;
        private bool _succeeded;
        /// <summary>Captured when shown: a dialog opened from the installer is modal, one started
        /// from the command line is not.</summary>
        private bool _fromCommandLine;

        public UninstallForm(StartOptions options)
        {
            _options = options ?? new StartOptions();
            _installDir = !string.IsNullOrWhiteSpace(_options.InstallDir) ? _options.InstallDir
                : (InstallEngine.ReadInstalledLocation() ?? AppInfo.DefaultInstallDir);
            // Targets are detected once, the same way the installer finds them.
            _targets = _engine.DetectAutoCad(_options.RegRoots, _options.OverrideYear);

            Text = "卸载 " + AppInfo.DisplayName;
            ClientSize = new Size(560, 430);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = UiTheme.Page;
            Font = UiTheme.Font(9.5f);

            BuildControls();

            Shown += delegate { _fromCommandLine = !Modal; };
            FormClosing += OnFormClosing;
            FormClosed += OnFormClosed;
        }

        private void BuildControls()
        {
            HeaderPanel header = new HeaderPanel { Dock = DockStyle.Top, Height = 72 };
            header.Controls.Add(new Label
            {
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                Font = UiTheme.Font(15f, FontStyle.Bold),
                Location = new Point(24, 14),
                Text = "卸载" + AppInfo.ProductName
            });
            header.Controls.Add(new Label
            {
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = UiTheme.HeaderSub,
                Font = UiTheme.Font(9f),
                Location = new Point(26, 46),
                Text = "插件版本 " + AppInfo.PluginVersion
            });
            Controls.Add(header);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
            footer.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen p = new Pen(UiTheme.Border))
                    e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };
            Controls.Add(footer);

            _secondary = new RoundedButton
            {
                Size = new Size(92, 36),
                Location = new Point(332, 14),
                BackColor = Color.White,
                ForeColor = UiTheme.Text,
                HoverColor = Color.FromArgb(248, 250, 252),
                PressedColor = Color.FromArgb(241, 245, 249),
                BorderColor = UiTheme.Border,
                Text = "取消"
            };
            _secondary.Click += delegate { Close(); };
            footer.Controls.Add(_secondary);

            _primary = new RoundedButton
            {
                Size = new Size(112, 36),
                Location = new Point(432, 14),
                BackColor = UiTheme.Danger,
                HoverColor = Color.FromArgb(185, 28, 28),
                PressedColor = Color.FromArgb(153, 27, 27),
                Text = "卸载"
            };
            _primary.Click += delegate { if (_succeeded) Close(); else StartUninstall(); };
            footer.Controls.Add(_primary);

            _content = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Page, Padding = new Padding(24, 16, 24, 8) };
            Controls.Add(_content);
            _content.BringToFront();

            int w = ClientSize.Width - 48;

            _content.Controls.Add(new Label
            {
                AutoSize = true,
                Font = UiTheme.Font(9.5f, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                Location = new Point(24, 16),
                Text = "将删除这个文件夹里的插件文件："
            });

            _content.Controls.Add(new TextBox
            {
                Location = new Point(24, 40),
                Size = new Size(w, 26),
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Font = UiTheme.Font(9.5f),
                Text = _installDir
            });

            _content.Controls.Add(new Label
            {
                AutoSize = false,
                Location = new Point(24, 74),
                Size = new Size(w, 40),
                Font = UiTheme.Font(9f),
                ForeColor = UiTheme.Muted,
                Text = "同时清除 " + _targets.Count.ToString() + " 个 AutoCAD 配置的自启动项和受信任路径，以及“应用和功能”中的卸载登记。"
            });

            _deleteLicense = new CheckBox
            {
                AutoSize = true,
                Location = new Point(24, 118),
                Font = UiTheme.Font(9.5f),
                ForeColor = UiTheme.Text,
                Text = "同时删除授权文件（重装后需要重新激活）"
            };
            _content.Controls.Add(_deleteLicense);

            _progress = new FlatProgressBar { Location = new Point(24, 158), Size = new Size(w, 10), Visible = false };
            _content.Controls.Add(_progress);

            _progressMessage = new Label
            {
                AutoSize = false,
                Location = new Point(24, 174),
                Size = new Size(w, 22),
                Font = UiTheme.Font(9f),
                ForeColor = UiTheme.Muted
            };
            _content.Controls.Add(_progressMessage);

            _icon = new StatusIcon { Location = new Point(24, 204), Size = new Size(32, 32), Visible = false };
            _content.Controls.Add(_icon);

            _resultMessage = new Label
            {
                AutoSize = false,
                Location = new Point(64, 204),
                Size = new Size(w - 40, 40),
                Font = UiTheme.Font(10f, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _content.Controls.Add(_resultMessage);

            _details = new TextBox
            {
                Location = new Point(24, 250),
                Size = new Size(w, 40),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                ForeColor = UiTheme.Muted,
                Font = UiTheme.Font(8.5f),
                Visible = false
            };
            _content.Controls.Add(_details);
        }

        /// <summary>
        /// Runs InstallEngine.Uninstall on a pool thread. A failure leaves the dialog open with the
        /// details, and the primary button runs the uninstall again.
        /// </summary>
        private void StartUninstall()
        {
            if (_busy) return;

            InstallRequest req = new InstallRequest
            {
                InstallDir = _installDir,
                DeleteLicense = _deleteLicense.Checked,
                Targets = _targets,
                SkipCadCheck = _options.SkipCadCheck
            };

            _busy = true;
            _primary.Enabled = false;
            _secondary.Enabled = false;
            _deleteLicense.Enabled = false;
            _icon.Visible = false;
            _details.Visible = false;
            _resultMessage.Text = string.Empty;
            _progress.Value = 0;
            _progress.Visible = true;

            // Created on the UI thread, so reports arrive on it.
            Progress<ProgressReport> progress = new Progress<ProgressReport>(UpdateProgress);

            Task.Run(() => _engine.Uninstall(req, progress)).ContinueWith(
                delegate(Task<InstallResult> t)
                {
                    _busy = false;
                    InstallResult result = t.IsFaulted ? null : t.Result;
                    if (result == null)
                    {
                        result = new InstallResult { Message = "卸载时发生异常。" };
                        Exception ex = t.Exception == null ? null : t.Exception.GetBaseException();
                        if (ex != null) result.Details.Add(ex.ToString());
                    }
                    ShowResult(result);
                },
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void UpdateProgress(ProgressReport report)
        {
            if (report == null) return;
            _progress.Value = report.Percent;
            _progressMessage.Text = report.Message ?? string.Empty;
        }

        private void ShowResult(InstallResult result)
        {
            _succeeded = result.Success;
            _icon.Kind = result.Success ? StatusIconKind.Success : StatusIconKind.Error;
            _icon.Visible = true;
            _resultMessage.ForeColor = result.Success ? UiTheme.Text : UiTheme.Danger;
            _resultMessage.Text = result.Message ?? string.Empty;
            _details.Text = string.Join("\r\n", result.Details.ToArray());
            _details.Visible = true;

            _primary.Text = result.Success ? "完成" : "重试";
            if (result.Success)
            {
                _primary.BackColor = UiTheme.Blue;
                _primary.HoverColor = UiTheme.BlueDark;
                _primary.PressedColor = Color.FromArgb(30, 64, 175);
            }
            _primary.Enabled = true;
            _secondary.Enabled = true;
            _secondary.Visible = !result.Success;
            _deleteLicense.Enabled = !result.Success;
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (_busy)
            {
                e.Cancel = true;
                MessageBox.Show(this, "正在卸载，请稍候。", AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// The uninstaller copy removes itself only after a successful uninstall that was started
        /// from the command line and runs from the uninstaller's folder.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (!_succeeded || !_fromCommandLine) return;
            string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
            string uninstallerDir = Path.GetDirectoryName(AppInfo.UninstallerPath);
            if (string.Equals(exeDir, uninstallerDir, StringComparison.OrdinalIgnoreCase))
                InstallEngine.ScheduleSelfDelete();
        }
    }
}
