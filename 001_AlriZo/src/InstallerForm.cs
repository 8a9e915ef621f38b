/*
 * Runs an installer window in three stages. The first page lists detected CAD versions and
 * collects an install folder, the second shows the progress of a background install, and the last
 * shows the success or the error. The header and footer are built once. Each page clears the
 * middle panel, rebuilds its controls and rebinds the footer buttons and links through stored
 * actions. A 1.5-second timer runs only while the install page is shown; it re-checks the payload
 * folder, running CAD processes and detected targets to enable the install button. StartInstall
 * repeats those checks, hands an InstallRequest to InstallEngine on a worker thread, and marshals
 * progress and the result back to the UI thread, while _busy blocks re-entry and closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlriZo
{
    internal sealed class InstallerForm : Form
    {
        /// <summary>
        /// Never null after construction, because a null argument is replaced with a default
        /// StartOptions. Its RegRoots, OverrideYear and SkipCadCheck shape detection and checks on
        /// every page rebuild.
        /// </summary>
        private readonly StartOptions _options;
        /// <summary>
        /// One engine serves detection, the running-process count and the install itself, so every
        /// call in this form goes through the same instance.
        /// </summary>
        private readonly InstallEngine _engine = new InstallEngine();

        private HeaderPanel _header;
        private Panel _content;
        private Panel _footer;

        private Label _headerTitle;
        private Label _headerSubtitle;
        private Label _headerVersion;
        private Label _headerPlugin;

        private RoundedButton _primary;
        private RoundedButton _secondary;
        private LinkLabel _leftLink1;
        private LinkLabel _leftLink2;

        /// <summary>
        /// The footer controls are wired once in BuildShell and call whatever these fields hold at
        /// click time. SetFooter swaps behaviour per page without adding or removing event
        /// handlers. A null action makes a click do nothing.
        /// </summary>
        private Action _primaryAction;
        private Action _secondaryAction;
        private Action _left1Action;
        private Action _left2Action;

        /// <summary>
        /// Null whenever no timer exists. StartCadTimer and StopCadTimer use that null to make
        /// start idempotent and stop repeatable.
        /// </summary>
        private Timer _cadTimer;
        /// <summary>
        /// Tracks the folder the user last typed or chose. It is kept across page rebuilds so the
        /// install page, the success page, the uninstall dialog and OpenInstallDir all see the same
        /// value.
        /// </summary>
        private string _installDir;
        /// <summary>
        /// Always the files folder beside the running executable. PayloadReady checks for the two
        /// framework builds in this folder.
        /// </summary>
        private string _payloadDir;
        /// <summary>
        /// True only from just before the progress page appears until the install task's
        /// continuation runs. While it is set, UpdateCadWarning leaves the UI alone, StartInstall
        /// refuses to start again and closing the window is cancelled.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Replaced with a fresh detection result on every ShowInstallPage call, so an uninstall or
        /// retry sees the current registry state. The same list instance is passed to the engine as
        /// the install targets.
        /// </summary>
        private List<CadTarget> _targets = new List<CadTarget>();
        /// <summary>
        /// The fields from here to _progressPercent belong to whichever page is current.
        /// ClearContent nulls them, and the update methods test them for null to tell which page is
        /// showing.
        /// </summary>
        private ListView _list;
        private Label _warning;
        private TextBox _pathBox;
        private RoundedButton _browse;
        private Label _installedNote;
        private FlatProgressBar _progress;
        private Label _progressMessage;
        private Label _progressDetail;
        private Label _progressPercent;

        public InstallerForm(StartOptions options)
        {
            _options = options ?? new StartOptions();
            // A blank or whitespace InstallDir from the options falls back to the application
            // default.
            _installDir = string.IsNullOrWhiteSpace(_options.InstallDir) ? AppInfo.DefaultInstallDir : _options.InstallDir;
            // If GetDirectoryName returns null, the empty string makes this resolve to a relative
            // "files" folder instead of throwing.
            _payloadDir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty, "files");

            // This order is required: the shell creates _content and the footer controls that
            // ShowInstallPage fills and SetFooter configures.
            InitializeForm();
            BuildShell();
            ShowInstallPage();

            // ShowInstallPage already started the timer, so this normally returns at once. It
            // still guarantees a running timer once the window is visible.
            Shown += delegate { StartCadTimer(); };
            FormClosing += OnFormClosing;
        }

        private void InitializeForm()
        {
            Text = "宋老板工具箱 安装程序 " + AppInfo.InstallerVersion;
            ClientSize = new Size(820, 660);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = UiTheme.Page;
            Font = UiTheme.Font(9.5f);
            DoubleBuffered = true;

            try
            {
                // Reads the icon embedded in the executable, so the title bar matches the file's
                // icon without a separate resource.
                Icon appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (appIcon != null) Icon = appIcon;
            }
            catch
            {
                // Icon extraction is cosmetic only.
            }
        }

        private void BuildShell()
        {
            // The header and footer are docked first and _content last with BringToFront. WinForms
            // docks controls from the back of the z-order forward, so the fill panel takes only
            // the space left between header and footer.
            _header = new HeaderPanel { Dock = DockStyle.Top, Height = 116 };
            Controls.Add(_header);

            _headerTitle = new Label
            {
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                Font = UiTheme.Font(21f, FontStyle.Bold),
                Location = new Point(30, 20),
                Text = "宋老板工具箱"
            };
            _header.Controls.Add(_headerTitle);

            _headerSubtitle = new Label
            {
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = UiTheme.HeaderSub,
                Font = UiTheme.Font(10f),
                Location = new Point(32, 64),
                Text = "AutoCAD 插件安装程序 · 支持 AutoCAD 2020–2027"
            };
            _header.Controls.Add(_headerSubtitle);

            _headerVersion = new Label
            {
                AutoSize = false,
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                Font = UiTheme.Font(9f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(620, 24),
                Size = new Size(170, 22),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Text = "安装程序 " + AppInfo.InstallerVersion
            };
            _header.Controls.Add(_headerVersion);

            _headerPlugin = new Label
            {
                AutoSize = false,
                BackColor = Color.Transparent,
                ForeColor = UiTheme.HeaderSub,
                Font = UiTheme.Font(9f),
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(620, 48),
                Size = new Size(170, 22),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Text = "插件版本 " + AppInfo.PluginVersion
            };
            _header.Controls.Add(_headerPlugin);

            _footer = new Panel { Dock = DockStyle.Bottom, Height = 78, BackColor = Color.White };
            // Draws a one-pixel border line along the top edge of the footer, separating it from
            // the content area.
            _footer.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen p = new Pen(UiTheme.Border))
                    e.Graphics.DrawLine(p, 0, 0, _footer.Width, 0);
            };
            Controls.Add(_footer);

            _content = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Page, Padding = new Padding(30, 18, 30, 12) };
            Controls.Add(_content);
            _content.BringToFront();

            _leftLink1 = new LinkLabel
            {
                AutoSize = true,
                Location = new Point(30, 31),
                Font = UiTheme.Font(9f),
                LinkColor = UiTheme.Muted,
                ActiveLinkColor = UiTheme.Blue,
                VisitedLinkColor = UiTheme.Blue,
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            // Each footer control forwards to its current action field, which SetFooter replaces
            // on every page change.
            _leftLink1.LinkClicked += delegate { if (_left1Action != null) _left1Action(); };
            _footer.Controls.Add(_leftLink1);

            _leftLink2 = new LinkLabel
            {
                AutoSize = true,
                Location = new Point(150, 31),
                Font = UiTheme.Font(9f),
                LinkColor = UiTheme.Muted,
                ActiveLinkColor = UiTheme.Blue,
                VisitedLinkColor = UiTheme.Blue,
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            _leftLink2.LinkClicked += delegate { if (_left2Action != null) _left2Action(); };
            _footer.Controls.Add(_leftLink2);

            _secondary = new RoundedButton
            {
                Size = new Size(92, 38),
                Location = new Point(574, 20),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = Color.White,
                ForeColor = UiTheme.Text,
                HoverColor = Color.FromArgb(248, 250, 252),
                PressedColor = Color.FromArgb(241, 245, 249),
                BorderColor = UiTheme.Border,
                Text = "取消"
            };
            _secondary.Click += delegate { if (_secondaryAction != null) _secondaryAction(); };
            _footer.Controls.Add(_secondary);

            _primary = new RoundedButton
            {
                Size = new Size(112, 38),
                Location = new Point(678, 20),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Text = "开始安装"
            };
            _primary.Click += delegate { if (_primaryAction != null) _primaryAction(); };
            _footer.Controls.Add(_primary);
        }

        private void StartCadTimer()
        {
            if (_cadTimer != null) return;
            // Polls every 1500 ms. A CAD window opened or closed while the install page is showing
            // is reflected within about a second and a half.
            _cadTimer = new Timer { Interval = 1500 };
            _cadTimer.Tick += delegate { UpdateCadWarning(); };
            _cadTimer.Start();
        }

        /// <summary>
        /// The width available to page controls, used to size full-width labels, lists and cards.
        /// </summary>
        private int ContentWidth
        {
            get
            {
                int w = _content.ClientSize.Width;
                // Before the panel has been laid out its client width can be zero. The fallback
                // subtracts the 30-pixel left and right padding from the form width, for example
                // 820 - 60 = 760.
                if (w <= 0) w = ClientSize.Width - 60;
                return w;
            }
        }

        private void ClearContent()
        {
            _content.SuspendLayout();
            // Removes from index 0 until the collection is empty, so removal never skips a control
            // the way a forward index loop would. Each control is disposed to free its window
            // handle.
            while (_content.Controls.Count > 0)
            {
                Control ctrl = _content.Controls[0];
                _content.Controls.RemoveAt(0);
                ctrl.Dispose();
            }
            _content.ResumeLayout();

            // Nulling the page fields lets UpdateCadWarning, UpdateInstalledNote and
            // UpdateProgress detect that their controls are gone and return without touching
            // disposed objects.
            _list = null;
            _warning = null;
            _pathBox = null;
            _browse = null;
            _installedNote = null;
            _progress = null;
            _progressMessage = null;
            _progressDetail = null;
            _progressPercent = null;
        }

        /// <summary>
        /// A null or empty text hides the matching footer control and turns it off. A non-empty
        /// text shows it and binds the paired action, so one call fully defines the footer for a
        /// page.
        /// </summary>
        private void SetFooter(
            string primaryText, Action primaryAction,
            string secondaryText, Action secondaryAction,
            string left1, Action left1Action,
            string left2, Action left2Action)
        {
            _primary.Text = primaryText ?? string.Empty;
            _primaryAction = primaryAction;
            _primary.Visible = !string.IsNullOrEmpty(primaryText);
            _primary.Enabled = !string.IsNullOrEmpty(primaryText);

            _secondary.Text = secondaryText ?? string.Empty;
            _secondaryAction = secondaryAction;
            _secondary.Visible = !string.IsNullOrEmpty(secondaryText);
            _secondary.Enabled = !string.IsNullOrEmpty(secondaryText);

            _leftLink1.Text = left1 ?? string.Empty;
            _left1Action = left1Action;
            _leftLink1.Visible = !string.IsNullOrEmpty(left1);

            _leftLink2.Text = left2 ?? string.Empty;
            _left2Action = left2Action;
            _leftLink2.Visible = !string.IsNullOrEmpty(left2);

            // With both links shown, the second sits 22 pixels right of the first, however wide
            // the first label grows. Otherwise it returns to its fixed x of 150.
            if (_leftLink1.Visible && _leftLink2.Visible)
                _leftLink2.Location = new Point(_leftLink1.Right + 22, 31);
            else
                _leftLink2.Location = new Point(150, 31);
        }

        private void ShowInstallPage()
        {
            // Preserve the path the user typed before the page is rebuilt.
            string typedPath = _pathBox == null ? null : _pathBox.Text;

            // The timer is stopped before ClearContent so a tick cannot land between disposing the
            // old controls and creating new ones. It is restarted at the end.
            StopCadTimer();
            ClearContent();
            // Reset here because the error page's retry and back actions rebuild this page after a
            // finished install.
            _busy = false;
            // Detection runs again on every rebuild. Targets that appear after an uninstall, or
            // after CAD has been started once, show up without restarting the installer.
            _targets = _engine.DetectAutoCad(_options.RegRoots, _options.OverrideYear);

            // A non-blank typed path wins over the stored one and is trimmed, so the new text box
            // shows exactly what will be installed to.
            if (!string.IsNullOrWhiteSpace(typedPath)) _installDir = typedPath.Trim();

            int w = ContentWidth;

            Label title = new Label
            {
                AutoSize = true,
                Font = UiTheme.Font(11f, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                Location = new Point(0, 0),
                Text = "检测到的 AutoCAD"
            };
            _content.Controls.Add(title);

            Label subtitle = new Label
            {
                AutoSize = true,
                Font = UiTheme.Font(9f),
                ForeColor = UiTheme.Muted,
                Location = new Point(0, 26),
                Text = "安装程序会为每个版本自动选择对应的插件程序集。"
            };
            _content.Controls.Add(subtitle);

            _list = new ListView
            {
                Location = new Point(0, 52),
                Size = new Size(w, 142),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                GridLines = false,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                ForeColor = UiTheme.Text,
                Font = UiTheme.Font(9.25f),
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            _list.Columns.Add("AutoCAD 版本", 330);
            _list.Columns.Add("年份", 70);
            _list.Columns.Add("程序集", 140);
            _list.Columns.Add("状态", 190);

            // Each row shows the detected name, the year and the assembly label chosen for that
            // target. The status column always shows the same text.
            foreach (CadTarget t in _targets)
            {
                ListViewItem item = new ListViewItem(t.Name);
                item.SubItems.Add(t.Year.ToString());
                item.SubItems.Add(t.AssemblyLabel);
                item.SubItems.Add("将自动加载");
                _list.Items.Add(item);
            }
            _content.Controls.Add(_list);

            // Hidden until UpdateCadWarning finds a blocking condition. It sits between the list
            // and the path controls.
            _warning = new Label
            {
                Location = new Point(0, 202),
                Size = new Size(w, 34),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = UiTheme.WarningLight,
                ForeColor = UiTheme.Warning,
                Font = UiTheme.Font(9f),
                Padding = new Padding(10, 0, 10, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                Visible = false
            };
            _content.Controls.Add(_warning);

            Label pathLabel = new Label
            {
                AutoSize = true,
                Font = UiTheme.Font(9.5f, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                Location = new Point(0, 248),
                Text = "安装位置"
            };
            _content.Controls.Add(pathLabel);

            // Width w - 94 leaves a 10-pixel gap before the 84-pixel browse button placed at w -
            // 84.
            _pathBox = new TextBox
            {
                Location = new Point(0, 270),
                Size = new Size(w - 94, 30),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BorderStyle = BorderStyle.FixedSingle,
                Font = UiTheme.Font(9.5f),
                Text = _installDir
            };
            // Attached after Text is set in the initializer, so building the page does not fire
            // it. Later edits and BrowseInstallDir both update _installDir and re-check for an
            // existing install.
            _pathBox.TextChanged += delegate
            {
                _installDir = _pathBox.Text.Trim();
                UpdateInstalledNote();
            };
            _content.Controls.Add(_pathBox);

            _browse = new RoundedButton
            {
                Location = new Point(w - 84, 268),
                Size = new Size(84, 32),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = Color.White,
                ForeColor = UiTheme.Text,
                HoverColor = Color.FromArgb(248, 250, 252),
                PressedColor = Color.FromArgb(241, 245, 249),
                BorderColor = UiTheme.Border,
                Font = UiTheme.Font(9f, FontStyle.Bold),
                Text = "浏览..."
            };
            _browse.Click += delegate { BrowseInstallDir(); };
            _content.Controls.Add(_browse);

            Label notice = new Label
            {
                Location = new Point(0, 312),
                Size = new Size(w, 44),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Font = UiTheme.Font(9f),
                ForeColor = UiTheme.Muted,
                Text = "安装前请完全关闭 AutoCAD。安装完成后重新启动 CAD，在命令行输入 XN 即可使用。"
            };
            _content.Controls.Add(notice);

            _installedNote = new Label
            {
                Location = new Point(0, 360),
                Size = new Size(w, 22),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Font = UiTheme.Font(9f),
                ForeColor = UiTheme.Warning,
                Visible = false
            };
            _content.Controls.Add(_installedNote);

            // Called explicitly because the TextChanged handler did not run for the initial text.
            UpdateInstalledNote();

            SetFooter(
                "开始安装", delegate { StartInstall(); },
                "取消", delegate { Close(); },
                "卸载已有版本", delegate { ShowUninstallDialog(); },
                "安装说明", delegate { OpenInstructions(); });

            _content.ResumeLayout();
            // StopCadTimer ran at the top of this method, so this creates a new timer. The direct
            // UpdateCadWarning call sets the button state at once instead of after the first
            // 1.5-second tick.
            StartCadTimer();
            UpdateCadWarning();
        }

        /// <summary>
        /// Shows the overwrite note only when both the net48 and net8 RenraVia.dll already exist
        /// under the typed folder. A blank path, or one that Path.Combine rejects, counts as not
        /// installed.
        /// </summary>
        private void UpdateInstalledNote()
        {
            if (_installedNote == null) return;
            // Reads the text box, not _installDir, so the note follows the text exactly as it is
            // shown.
            string dir = _pathBox == null ? string.Empty : _pathBox.Text.Trim();
            bool installed = false;
            try
            {
                installed = !string.IsNullOrEmpty(dir)
                    && File.Exists(Path.Combine(dir, "net48", "RenraVia.dll"))
                    && File.Exists(Path.Combine(dir, "net8", "RenraVia.dll"));
            }
            catch
            {
                // ignore
            }
            _installedNote.Visible = installed;
            _installedNote.Text = installed ? "检测到已安装版本，本次将覆盖更新（不会影响授权文件）。" : string.Empty;
        }

        private void BrowseInstallDir()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择宋老板工具箱的安装目录";
                dlg.ShowNewFolderButton = true;
                try
                {
                    // The dialog opens on the current path only if that folder exists. The try
                    // guards a malformed path, and on failure the dialog keeps its default
                    // location.
                    if (Directory.Exists(_pathBox.Text)) dlg.SelectedPath = _pathBox.Text;
                }
                catch
                {
                    // ignore
                }

                // Setting the text fires TextChanged, which updates _installDir and the installed
                // note. Cancelling leaves both unchanged.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _pathBox.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// The payload counts as complete only when both framework builds of RenraVia.dll are
        /// present under the files folder.
        /// </summary>
        private bool PayloadReady
        {
            get
            {
                // Checked on every timer tick and again at install start, so files extracted after
                // the window opened are picked up.
                return File.Exists(Path.Combine(_payloadDir, "net48", "RenraVia.dll"))
                    && File.Exists(Path.Combine(_payloadDir, "net8", "RenraVia.dll"));
            }
        }

        private void UpdateCadWarning()
        {
            // These controls exist only on the install page. On the progress, success and error
            // pages the tick does nothing.
            if (_warning == null || _list == null || _primary == null) return;
            // Once an install has started, the tick must not re-enable the install button.
            if (_busy) return;

            // The cancel button is re-enabled on every tick.
            if (_secondary != null) _secondary.Enabled = true;

            // The checks run in a fixed priority and the first failure sets the only warning
            // shown. For example, with the payload missing and CAD running, only the payload
            // message appears.
            if (!PayloadReady)
            {
                _warning.Text = "安装包不完整：缺少 files 文件夹。请把压缩包完整解压后再运行安装程序。";
                _warning.Visible = true;
                _primary.Enabled = false;
                return;
            }

            // SkipCadCheck forces the count to zero, so this check never blocks when that option
            // is set.
            int running = _options.SkipCadCheck ? 0 : _engine.CountRunningCad();
            if (running > 0)
            {
                _warning.Text = "AutoCAD 正在运行，请完全关闭所有 AutoCAD 窗口后再安装。";
                _warning.Visible = true;
                _primary.Enabled = false;
                return;
            }

            if (_targets.Count == 0)
            {
                _warning.Text = "没有检测到 AutoCAD。请先正常启动一次 AutoCAD 2020–2027，再重新打开安装程序。";
                _warning.Visible = true;
                _primary.Enabled = false;
                return;
            }

            // Reached only when all three checks pass, which is the only path that enables the
            // install button.
            _warning.Visible = false;
            _primary.Enabled = true;
        }

        private void StopCadTimer()
        {
            // After disposal the field is nulled, so a second call is harmless and StartCadTimer
            // can create a fresh timer later.
            if (_cadTimer != null)
            {
                _cadTimer.Stop();
                _cadTimer.Dispose();
                _cadTimer = null;
            }
        }

        private void StartInstall()
        {
            // Guards against a second click queued before the progress page hides the footer.
            if (_busy) return;

            // The same three checks as UpdateCadWarning are repeated here because state may have
            // changed since the last tick. Here each failure shows a message box instead of the
            // inline warning.
            if (!PayloadReady)
            {
                MessageBox.Show(this,
                    "安装包不完整：安装程序旁边缺少 files 文件夹。\r\n\r\n请把下载的压缩包完整解压后，再双击安装程序。",
                    "宋老板工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int running = _options.SkipCadCheck ? 0 : _engine.CountRunningCad();
            if (running > 0)
            {
                MessageBox.Show(this,
                    "检测到 AutoCAD 正在运行。\r\n\r\n请先完全关闭所有 AutoCAD 窗口，再开始安装。",
                    "宋老板工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_targets.Count == 0)
            {
                MessageBox.Show(this,
                    "没有检测到 AutoCAD。\r\n\r\n请先正常启动一次 AutoCAD 2020–2027，再重新打开安装程序。",
                    "宋老板工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Read from the box, not _installDir, and trimmed, so surrounding spaces never reach
            // the install request.
            string dir = _pathBox == null ? string.Empty : _pathBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(dir))
            {
                MessageBox.Show(this, "请填写安装目录。", "宋老板工具箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // _pathBox cannot be null here: the button that calls this method exists only on
                // the install page, where the box is created.
                _pathBox.Focus();
                return;
            }
            _installDir = dir;

            InstallRequest req = new InstallRequest
            {
                InstallDir = _installDir,
                PayloadDir = _payloadDir,
                Targets = _targets,
                SkipCadCheck = _options.SkipCadCheck
            };

            // Set before the page switch so the close guard and the timer guards take effect
            // before any work starts on the worker thread.
            _busy = true;
            ShowProgressPage();

            // Progress<T> captures the UI synchronization context when it is created here.
            // UpdateProgress therefore runs on the UI thread even though the engine reports from a
            // worker thread.
            Progress<ProgressReport> progress = new Progress<ProgressReport>(UpdateProgress);

            // Install runs on a thread-pool thread so the window stays responsive. The
            // continuation is scheduled on the UI context captured here, so the page changes that
            // follow run on the UI thread.
            Task.Run(() => _engine.Install(req, progress)).ContinueWith(
                delegate(Task<InstallResult> t)
                {
                    // Cleared before either result page is shown, so the window can be closed
                    // again whatever the outcome.
                    _busy = false;
                    if (t.IsFaulted)
                    {
                        // GetBaseException unwraps the AggregateException from the task, so the
                        // details show the innermost exception and its stack trace.
                        Exception ex = t.Exception == null ? null : t.Exception.GetBaseException();
                        ShowErrorPage("安装时发生异常。", ex == null ? string.Empty : ex.ToString());
                        return;
                    }

                    InstallResult result = t.Result;
                    if (result.Success)
                        ShowSuccessPage(result);
                    else
                        ShowErrorPage(result.Message, string.Join("\r\n", result.Details.ToArray()));
                },
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ShowProgressPage()
        {
            // Stopping the timer here and clearing _busy-guarded controls means nothing but
            // UpdateProgress touches this page while the install runs.
            StopCadTimer();
            ClearContent();
            int w = ContentWidth;

            Label title = new Label
            {
                AutoSize = true,
                Font = UiTheme.Font(17f, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                Location = new Point(0, 6),
                Text = "正在安装宋老板工具箱"
            };
            _content.Controls.Add(title);

            Label hint = new Label
            {
                AutoSize = true,
                Font = UiTheme.Font(9.5f),
                ForeColor = UiTheme.Muted,
                Location = new Point(0, 46),
                Text = "请稍候，安装过程中不要关闭此窗口，也不要启动 AutoCAD。"
            };
            _content.Controls.Add(hint);

            _progress = new FlatProgressBar
            {
                Location = new Point(0, 92),
                Size = new Size(w, 14),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Value = 0
            };
            _content.Controls.Add(_progress);

            _progressPercent = new Label
            {
                AutoSize = true,
                Font = UiTheme.Font(9f, FontStyle.Bold),
                ForeColor = UiTheme.Blue,
                Location = new Point(0, 114),
                Text = "0%"
            };
            _content.Controls.Add(_progressPercent);

            _progressMessage = new Label
            {
                AutoSize = false,
                Font = UiTheme.Font(10.5f, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                Location = new Point(0, 148),
                Size = new Size(w, 26),
                Text = "正在准备..."
            };
            _content.Controls.Add(_progressMessage);

            _progressDetail = new Label
            {
                AutoSize = false,
                Font = UiTheme.Font(9f),
                ForeColor = UiTheme.Muted,
                Location = new Point(0, 178),
                Size = new Size(w, 24),
                Text = string.Empty
            };
            _content.Controls.Add(_progressDetail);

            CardPanel card = new CardPanel
            {
                Location = new Point(0, 224),
                Size = new Size(w, 150),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _content.Controls.Add(card);

            Label infoTitle = new Label
            {
                AutoSize = true,
                BackColor = Color.Transparent,
                Font = UiTheme.Font(9f, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                Location = new Point(18, 14),
                Text = "安装程序正在做这些事"
            };
            card.Controls.Add(infoTitle);

            // A fixed description of the install stages. These labels are not updated by progress
            // reports; only the bar and the three labels above change.
            string[] steps = new string[]
            {
                "释放 net48 / net8 两套插件文件",
                "校验 renravia.vlx / linout.vlx 的 SHA-256",
                "替换旧版文件并写入 AutoCAD 自启动项",
                "登记“应用和功能”中的卸载入口"
            };
            for (int i = 0; i < steps.Length; i++)
            {
                Label step = new Label
                {
                    AutoSize = true,
                    BackColor = Color.Transparent,
                    Font = UiTheme.Font(9f),
                    ForeColor = UiTheme.Muted,
                    Location = new Point(20, 44 + i * 23),
                    Text = "·  " + steps[i]
                };
                card.Controls.Add(step);
            }

            // All four empty texts hide every footer control, leaving the window's close button as
            // the only way out. OnFormClosing blocks that button while _busy is set.
            SetFooter(string.Empty, null, string.Empty, null, string.Empty, null, string.Empty, null);
            _secondary.Visible = false;
            _primary.Visible = false;

            _content.ResumeLayout();
        }

        private void UpdateProgress(ProgressReport report)
        {
            // Each control is checked for null because a report queued on the UI thread can arrive
            // after the result page has replaced this one.
            if (report == null) return;
            if (_progress != null) _progress.Value = report.Percent;
            // The percent label shows the reported integer as is. For example, a report of 45
            // shows "45%".
            if (_progressPercent != null) _progressPercent.Text = report.Percent.ToString() + "%";
            if (_progressMessage != null) _progressMessage.Text = report.Message ?? string.Empty;
            if (_progressDetail != null) _progressDetail.Text = report.Detail ?? string.Empty;
        }

        private void ShowSuccessPage(InstallResult result)
        {
            StopCadTimer();
            ClearContent();
            int w = ContentWidth;

            StatusIcon icon = new StatusIcon
            {
                Kind = StatusIconKind.Success,
                Location = new Point((w - 64) / 2, 4),
                Size = new Size(64, 64)
            };
            _content.Controls.Add(icon);

            Label heading = new Label
            {
                AutoSize = false,
                Font = UiTheme.Font(19f, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 80),
                Size = new Size(w, 34),
                Text = "安装完成"
            };
            _content.Controls.Add(heading);

            string configured = string.Empty;
            if (_targets.Count > 0)
            {
                // List each detected year once, in ascending order.
                HashSet<int> years = new HashSet<int>();
                // The HashSet removes duplicate years, because several targets can share one year.
                foreach (CadTarget t in _targets) years.Add(t.Year);
                List<int> sortedYears = new List<int>(years);
                sortedYears.Sort();
                List<string> parts = new List<string>();
                foreach (int y in sortedYears) parts.Add(y.ToString());

                configured = "AutoCAD " + string.Join(" / ", parts.ToArray());
                // The count in brackets is the number of targets, not the number of distinct
                // years. Targets of 2022, 2022 and 2024 give "AutoCAD 2022 / 2024" plus a count of
                // 3.
                if (_targets.Count > 1)
                    configured = configured + "（共 " + _targets.Count.ToString() + " 个配置）";
            }

            Label sub = new Label
            {
                AutoSize = false,
                Font = UiTheme.Font(9.5f),
                ForeColor = UiTheme.Muted,
                TextAlign = ContentAlignment.TopCenter,
                Location = new Point(20, 120),
                Size = new Size(w - 40, 56),
                Text = "已安装到：" + _installDir
                    + (configured.Length == 0 ? string.Empty : "\r\n已配置：" + configured)
            };
            _content.Controls.Add(sub);

            CardPanel card = new CardPanel
            {
                Location = new Point(0, 190),
                Size = new Size(w, 154),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _content.Controls.Add(card);

            Label nextTitle = new Label
            {
                AutoSize = true,
                BackColor = Color.Transparent,
                Font = UiTheme.Font(9.5f, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                Location = new Point(18, 14),
                Text = "接下来"
            };
            card.Controls.Add(nextTitle);

            string[] nextSteps = new string[]
            {
                "1. 完全关闭并重新启动 AutoCAD。",
                "2. 在命令行输入 XN（或 XNTOOL / XNGUI）。",
                "3. 第一次使用按提示激活，授权一次即可。"
            };
            for (int i = 0; i < nextSteps.Length; i++)
            {
                Label l = new Label
                {
                    AutoSize = true,
                    BackColor = Color.Transparent,
                    Font = UiTheme.Font(9.5f),
                    ForeColor = UiTheme.Text,
                    Location = new Point(20, 48 + i * 28),
                    Text = nextSteps[i]
                };
                card.Controls.Add(l);
            }

            SetFooter(
                "完成", delegate { Close(); },
                string.Empty, null,
                "打开安装目录", delegate { OpenInstallDir(); },
                "安装说明", delegate { OpenInstructions(); });

            _content.ResumeLayout();
        }

        private void ShowErrorPage(string message, string details)
        {
            StopCadTimer();
            ClearContent();
            int w = ContentWidth;

            StatusIcon icon = new StatusIcon
            {
                Kind = StatusIconKind.Error,
                Location = new Point((w - 64) / 2, 0),
                Size = new Size(64, 64)
            };
            _content.Controls.Add(icon);

            Label heading = new Label
            {
                AutoSize = false,
                Font = UiTheme.Font(17f, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 74),
                Size = new Size(w, 32),
                Text = "安装未完成"
            };
            _content.Controls.Add(heading);

            Label msg = new Label
            {
                AutoSize = false,
                Font = UiTheme.Font(9.5f),
                ForeColor = UiTheme.Danger,
                TextAlign = ContentAlignment.TopCenter,
                Location = new Point(20, 112),
                Size = new Size(w - 40, 46),
                Text = message ?? "未知错误"
            };
            _content.Controls.Add(msg);

            Label detailTitle = new Label
            {
                AutoSize = true,
                Font = UiTheme.Font(9f, FontStyle.Bold),
                ForeColor = UiTheme.Muted,
                Location = new Point(0, 170),
                Text = "详细信息（反馈时请提供）"
            };
            _content.Controls.Add(detailTitle);

            TextBox box = new TextBox
            {
                Location = new Point(0, 194),
                Size = new Size(w, 150),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                ForeColor = UiTheme.Muted,
                Font = UiTheme.Font(8.5f),
                Text = details ?? string.Empty
            };
            _content.Controls.Add(box);

            // Both buttons rebuild the install page. That page detects targets again and shows
            // _installDir, because the old path box was already cleared by the progress page.
            SetFooter(
                "重试", delegate { ShowInstallPage(); },
                "返回", delegate { ShowInstallPage(); },
                "安装说明", delegate { OpenInstructions(); },
                string.Empty, null);

            _content.ResumeLayout();
        }

        private void ShowUninstallDialog()
        {
            // A new options object is used so the dialog's Uninstall flag and folder never leak
            // into this form's own options.
            StartOptions opt = new StartOptions();
            opt.InstallDir = _installDir;
            opt.Uninstall = true;
            // The dialog cleans the same AutoCAD targets this page detected.
            opt.RegRoots = _options.RegRoots;
            // Passing the same override year and skip flag keeps the dialog's detection and
            // running-CAD check consistent with this page.
            opt.OverrideYear = _options.OverrideYear;
            opt.SkipCadCheck = _options.SkipCadCheck;

            // Modal with this form as owner, so the installer cannot be used until the dialog is
            // closed. The using block disposes the dialog afterwards.
            using (UninstallForm dlg = new UninstallForm(opt))
                dlg.ShowDialog(this);

            // Return to the install page so the folder / registry state is refreshed.
            ShowInstallPage();
        }

        private void OpenInstallDir()
        {
            try
            {
                string dir = _installDir;
                // A missing chosen folder falls back to the application default. If neither
                // exists, the user gets an informational message instead.
                if (!Directory.Exists(dir)) dir = AppInfo.DefaultInstallDir;
                if (Directory.Exists(dir))
                {
                    // The folder path is wrapped in quotes so a path containing spaces reaches
                    // explorer.exe as a single argument.
                    ProcessStartInfo psi = new ProcessStartInfo("explorer.exe", "\"" + dir + "\"");
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                }
                else
                {
                    MessageBox.Show(this, "安装目录不存在：" + dir, "宋老板工具箱",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "宋老板工具箱", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenInstructions()
        {
            try
            {
                // Looks for the instructions file beside the executable, not in the install
                // folder, so it works before anything is installed.
                string path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty, "安装说明.txt");
                if (File.Exists(path))
                {
                    // With UseShellExecute, the text file opens in whatever application the system
                    // associates with its type.
                    ProcessStartInfo psi = new ProcessStartInfo(path);
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                }
                else
                {
                    MessageBox.Show(this,
                        "安装说明文件不在安装程序旁边。\r\n\r\n安装完成后，插件目录和“应用和功能”里都可以找到卸载入口。",
                        "宋老板工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "宋老板工具箱", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancels every close while the worker runs, whether from the title bar, the keyboard
            // or a Close() call, because the footer buttons are already hidden then.
            if (_busy)
            {
                e.Cancel = true;
                MessageBox.Show(this,
                    "安装正在进行，请稍候。完成后才能关闭安装程序。",
                    "宋老板工具箱", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // When the close goes ahead, the timer is stopped so no further tick runs against a
            // closing form.
            StopCadTimer();
        }
    }
}
