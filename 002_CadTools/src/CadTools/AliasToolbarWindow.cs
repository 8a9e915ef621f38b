using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CadTools
{
    /// <summary>
    /// 自定义快捷命令窗口：AliasManager 的前端。列出命令与别名，编辑后保存，
    /// 再合并进 acad.lsp 或生成别名 LSP。
    /// </summary>
    public sealed class AliasToolbarWindow : Window
    {
        private readonly System.Windows.Controls.DataGrid _grid;
        private readonly System.Windows.Controls.TextBox _filter;
        private readonly System.Windows.Controls.TextBlock _status;
        private List<HotkeyEntry> _items;

        public AliasToolbarWindow()
        {
            Title = "自定义快捷命令"; Width = 640; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(0xf4, 0xf6, 0xf9));
            FontFamily = new FontFamily("Microsoft YaHei UI, PingFang SC, Segoe UI");

            _filter = new System.Windows.Controls.TextBox { Width = 220, Margin = new Thickness(8, 0, 0, 0), VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
            _filter.TextChanged += (s, e) => ApplyFilter();
            // Only the alias column is editable; the others come from the panel definition.
            _grid = new System.Windows.Controls.DataGrid
            {
                AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column,
                Background = Brushes.White, Margin = new Thickness(0, 8, 0, 8)
            };
            _grid.Columns.Add(Column("命令", nameof(HotkeyEntry.Command), true, 150));
            _grid.Columns.Add(Column("名称", nameof(HotkeyEntry.Name), true, 170));
            _grid.Columns.Add(Column("分组", nameof(HotkeyEntry.Group), true, 110));
            _grid.Columns.Add(Column("别名", nameof(HotkeyEntry.Alias), false, 120));
            _status = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(0x4e, 0x5a, 0x68)), Margin = new Thickness(0, 0, 0, 8) };

            var top = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            top.Children.Add(new System.Windows.Controls.TextBlock { Text = "搜索", VerticalAlignment = System.Windows.VerticalAlignment.Center });
            top.Children.Add(_filter);

            var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var save = SettingsWindow.Button("保存", true); save.Click += (s, e) => Run(Save);
            var merge = SettingsWindow.Button("写入 acad.lsp", false); merge.Click += (s, e) => Run(Merge);
            var lisp = SettingsWindow.Button("生成别名 LSP", false); lisp.Click += (s, e) => Run(WriteLisp);
            var reload = SettingsWindow.Button("重新载入", false); reload.Click += (s, e) => Run(Reload);
            var close = SettingsWindow.Button("关闭", false); close.Click += (s, e) => Close();
            foreach (var b in new[] { save, merge, lisp, reload, close }) actions.Children.Add(b);

            var root = new System.Windows.Controls.DockPanel { Margin = new Thickness(14) };
            System.Windows.Controls.DockPanel.SetDock(top, System.Windows.Controls.Dock.Top);
            System.Windows.Controls.DockPanel.SetDock(actions, System.Windows.Controls.Dock.Bottom);
            System.Windows.Controls.DockPanel.SetDock(_status, System.Windows.Controls.Dock.Bottom);
            root.Children.Add(top); root.Children.Add(actions); root.Children.Add(_status); root.Children.Add(_grid);
            Content = root;
            Reload();
        }

        private void Reload()
        {
            _items = AliasManager.LoadEntries();
            ApplyFilter();
            _status.Text = "共 " + _items.Count + " 条命令；双击别名格编辑，保存后再写入 acad.lsp 或生成别名 LSP。";
        }

        private void ApplyFilter()
        {
            var q = (_filter.Text ?? "").Trim();
            _grid.ItemsSource = q.Length == 0 ? _items : _items.Where(it =>
                it.Command.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || it.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || it.Group.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || it.Alias.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        /// <summary>Ends a pending cell edit so the typed alias is in the list.</summary>
        private void Commit()
        {
            _grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        }

        private void Save()
        {
            Commit();
            AliasManager.SaveEntries(_items);
            _status.Text = "已保存 " + _items.Count(it => !string.IsNullOrWhiteSpace(it.Alias)) + " 个别名。";
        }

        private void Merge()
        {
            Save();
            var (added, skipped, path) = AliasManager.MergeIntoAcadFile(_items);
            _status.Text = "已写入 " + added + " 个别名：" + path + (skipped.Count > 0 ? "\n跳过 " + skipped.Count + " 个：" + string.Join("；", skipped) : "");
            if (skipped.Count > 0)
                MessageBox.Show(this, string.Join("\n", skipped), "跳过的别名", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void WriteLisp()
        {
            Save();
            var (count, path) = AliasManager.WriteAliasLisp(_items);
            _status.Text = "已生成 " + count + " 个别名：" + path + "\n在 CAD 中用 APPLOAD 加载该文件即可使用。";
        }

        /// <summary>A failed action is logged and shown, and the window stays open.</summary>
        private void Run(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                WindowLauncher.WriteLog("快捷命令操作失败: " + ex);
                _status.Text = "操作失败：" + ex.Message;
                MessageBox.Show(this, "操作失败：" + ex.Message, "自定义快捷命令", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static System.Windows.Controls.DataGridTextColumn Column(string header, string path, bool readOnly, double width)
        {
            return new System.Windows.Controls.DataGridTextColumn
            {
                Header = header, IsReadOnly = readOnly, Width = width,
                Binding = new System.Windows.Data.Binding(path) { Mode = readOnly ? System.Windows.Data.BindingMode.OneWay : System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }
            };
        }
    }
}
