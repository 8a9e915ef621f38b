/*
 * Builds and shows a single modeless preferences window for the command panel. It reads its
 * starting values from PanelUi.Current and writes them back through PanelUi. The static Show
 * reuses the one live instance held in _win, or builds a new one and hands it to AutoCAD as a
 * modeless window. The constructor creates the icon-size slider and five checkboxes, fills them
 * from the current settings, then lays them out with Save, Reset and Close buttons. Save goes
 * through ApplySettings, which passes a new settings object to PanelUi.Apply; Reset restores and
 * saves the defaults at once and reloads the controls from them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Licensing;
using RenraVia;

namespace CadTools
{
    /// <summary>Small UI preferences.</summary>
    public sealed class SettingsWindow : Window
    {
        /// <summary>
        /// Holds the one open instance; the Closed handler set in Show clears it, so a later call
        /// builds a fresh window instead of touching a closed one.
        /// </summary>
        private static SettingsWindow _win;
        private readonly System.Windows.Controls.Slider _size;
        private readonly System.Windows.Controls.TextBlock _sizeText;
        private readonly System.Windows.Controls.CheckBox _recent;
        private readonly System.Windows.Controls.CheckBox _status;
        private readonly System.Windows.Controls.CheckBox _symbols;
        private readonly System.Windows.Controls.CheckBox _footer;
        private readonly System.Windows.Controls.CheckBox _autoHide;

        /// <summary>
        /// Returns without doing anything when AppInfo.B() is false. A window that is still loaded
        /// is shown again if hidden and brought forward; otherwise a new one is created. Any
        /// exception is logged and reported in a message box, not thrown to the caller.
        /// </summary>
        public static void Show(Window owner = null)
        {
            if (!AppInfo.B()) return;
            try
            {
                if (_win != null && _win.IsLoaded)
                {
                    // The cast is needed because this class's static Show hides the inherited
                    // instance Show, so an uncast call would bind to the static method and not
                    // compile.
                    if (!_win.IsVisible) ((Window)_win).Show();
                    _win.Activate();
                    return;
                }
                _win = new SettingsWindow();
                _win.Closed += (s, e) => _win = null;
                // If AutoCAD's modeless hosting throws, the window is shown as a plain WPF window
                // instead.
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_win); }
                catch { ((Window)_win).Show(); }
            }
            catch (Exception ex)
            {
                WindowLauncher.WriteLog("命令面板设置启动失败: " + ex);
                MessageBox.Show("命令面板设置启动失败：" + ex.Message, "XNP工具集", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private SettingsWindow()
        {
            // The 14–24 range matches the bounds PanelUi's Normalize accepts, and snapping to
            // ticks of 1 keeps the value whole, so the "0" format used for the label loses
            // nothing.
            _size = new System.Windows.Controls.Slider { Minimum = 14, Maximum = 24, TickFrequency = 1, IsSnapToTickEnabled = true, Width = 190, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            _sizeText = new System.Windows.Controls.TextBlock { Width = 52, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x4f)) };
            _recent = CreateCheckBox("按最近章节快速定位；操作过程中面板会暂时化简");
            _status = CreateCheckBox("底部命令提示、对象统计和快捷键提示");
            _symbols = CreateCheckBox("basic / symbols / select / list 快速切换");
            _footer = CreateCheckBox("工具分组底部时间、机构链接和坐标");
            _autoHide = CreateCheckBox("打印/导出等耗时操作中隐藏窗口避免遮挡 AutoCAD");

            Title = CmdTexts.Title(); Width = 404; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(0xf4, 0xf6, 0xf9));
            FontFamily = new FontFamily("Microsoft YaHei UI, PingFang SC, Segoe UI");
            ShowInTaskbar = false;

            var ui = PanelUi.Current;
            _size.Value = ui.IconSize;
            // The label is set by hand because the ValueChanged handler is attached only on the
            // next line and does not fire for this initial value; an IconSize of 18 shows "18px".
            _sizeText.Text = ui.IconSize.ToString("0") + "px";
            _size.ValueChanged += (s, e) => _sizeText.Text = _size.Value.ToString("0") + "px";
            _recent.IsChecked = ui.ShowRecent;
            _status.IsChecked = ui.ShowStatusBar;
            _symbols.IsChecked = ui.ShowSymbolStrip;
            _footer.IsChecked = ui.ShowFooter;
            _autoHide.IsChecked = ui.AutoHideOnRun;

            var root = new System.Windows.Controls.StackPanel { Margin = new Thickness(18, 16, 18, 14) };
            root.Children.Add(new System.Windows.Controls.TextBlock { Text = CmdTexts.Customize(), FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(0x2b, 0x3a, 0x4a)), Margin = new Thickness(0, 0, 0, 10) });
            var sizeRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            sizeRow.Children.Add(new System.Windows.Controls.TextBlock { Text = CmdTexts.IconSize(), Width = 96, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x4f)) });
            sizeRow.Children.Add(_size); sizeRow.Children.Add(_sizeText);
            root.Children.Add(sizeRow);
            foreach (var b in new[] { _recent, _status, _symbols, _footer, _autoHide }) { b.Margin = new Thickness(0, 0, 0, 9); root.Children.Add(b); }
            root.Children.Add(new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xea, 0xf1, 0xf9)), CornerRadius = new System.Windows.CornerRadius(4), Padding = new Thickness(9, 7, 9, 7), Margin = new Thickness(0, 4, 0, 14),
                Child = new System.Windows.Controls.TextBlock { Text = CmdTexts.UiHint(), FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(0x4e, 0x5a, 0x68)), TextWrapping = TextWrapping.Wrap }
            });
            var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var save = Button(CmdTexts.Save(), true); save.Click += (s, e) => { ApplySettings(); Close(); };
            // Reset persists the defaults and raises PanelUi.Changed at once, before any Save,
            // then copies them into the controls; setting _size.Value fires ValueChanged, which
            // updates the pixel label.
            var reset = Button(CmdTexts.Reset(), false); reset.Click += (s, e) => { PanelUi.Reset(); var cur = PanelUi.Current; _size.Value = cur.IconSize; _recent.IsChecked = cur.ShowRecent; _status.IsChecked = cur.ShowStatusBar; _symbols.IsChecked = cur.ShowSymbolStrip; _footer.IsChecked = cur.ShowFooter; _autoHide.IsChecked = cur.AutoHideOnRun; };
            // Closing without Save leaves the stored settings unchanged, apart from any Reset
            // already made.
            var cancel = Button(CmdTexts.Close(), false); cancel.Click += (s, e) => Close();
            actions.Children.Add(save); actions.Children.Add(reset); actions.Children.Add(cancel);
            root.Children.Add(actions);
            Content = root;
        }

        /// <summary>
        /// Apply replaces the whole settings object, so Recent and CollapsedGroups are copied from
        /// the current one to keep them, and ToList gives the new object its own lists. A checkbox
        /// whose IsChecked is null counts as false.
        /// </summary>
        private void ApplySettings()
        {
            var ui = PanelUi.Current;
            PanelUi.Apply(new PanelUi.PanelSettings
            {
                IconSize = _size.Value,
                ShowRecent = _recent.IsChecked == true,
                ShowStatusBar = _status.IsChecked == true,
                ShowSymbolStrip = _symbols.IsChecked == true,
                ShowFooter = _footer.IsChecked == true,
                AutoHideOnRun = _autoHide.IsChecked == true,
                Recent = ui.Recent.ToList(),
                CollapsedGroups = ui.CollapsedGroups.ToList()
            });
        }

        private static System.Windows.Controls.CheckBox CreateCheckBox(string text)
        {
            return new System.Windows.Controls.CheckBox { Content = text, Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x4f)), VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        }

        /// <summary>
        /// Button factory also reachable from other classes in the assembly: primary buttons get a
        /// blue fill with white text, others white with dark text and the same grey border.
        /// </summary>
        internal static System.Windows.Controls.Button Button(string text, bool primary)
        {
            return new System.Windows.Controls.Button
            {
                Content = text, MinWidth = 82, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(8, 0, 0, 0),
                Background = primary ? new SolidColorBrush(Color.FromRgb(0x2f, 0x80, 0xed)) : Brushes.White,
                Foreground = primary ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x4f)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xd5, 0xdd, 0xe6)), BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand
            };
        }
    }
}
