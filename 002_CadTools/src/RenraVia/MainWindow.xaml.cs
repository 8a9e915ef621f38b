/*
 * Builds a command palette window for AutoCAD from PanelConfig: grouped tool cards in four
 * columns, a toolbar, a two-row symbol strip, a menu bar, a recent-commands row and a footer clock
 * with rotating quotes. Tool buttons, toolbar buttons, symbol buttons, recent buttons and Enter in
 * the search box all run the same sequence: PanelUi.Remember, then SendToCad, then either hide the
 * window or rebuild the recent row. Typing in the search box calls BuildGroups, which clears and
 * refills _visible in render order so that Enter can run the first match. PanelUi.Changed calls
 * ApplyUiSettings, which rebuilds the toolbar, groups and recent row. A one-second DispatcherTimer
 * refreshes the clock and advances the quote every 30 ticks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CadTools;
using Licensing;

namespace RenraVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Random source used only by the parameterless ShowQuote from the menu to pick a quote.
    /// </summary>
    private static readonly Random Rnd = new Random();

    /// <summary>
    /// Assigned in StartClock, which the constructor calls, so it is set before any tick can fire.
    /// </summary>
    private DispatcherTimer _clock = null!;
    /// <summary>
    /// Position in QuoteCatalog.Quotes for the footer rotation; StartClock resets it to 0 and each
    /// 30th tick advances it with wrap-around.
    /// </summary>
    private int _quoteIndex;
    /// <summary>
    /// Counts elapsed timer ticks, which are seconds, and drives the 30-second quote rotation.
    /// </summary>
    private int _tick;

    /// <summary>
    /// Group accents are picked by group index modulo 6, so the seventh group (index 6) reuses the
    /// first colour.
    /// </summary>
    private static readonly Color[] GroupAccents = new[]
    {
        Color.FromRgb(0x2F, 0x80, 0xED),
        Color.FromRgb(0x27, 0xAE, 0x60),
        Color.FromRgb(0xE6, 0x7E, 0x22),
        Color.FromRgb(0x8E, 0x44, 0xAD),
        Color.FromRgb(0x16, 0xA0, 0x85),
        Color.FromRgb(0xC0, 0x39, 0x2B)
    };

    /// <summary>
    /// Tools rendered by the last BuildGroups call, in order of group and then tool; MakeToolButton
    /// appends to it. Enter runs its first item, and its count feeds the search status text.
    /// </summary>
    private readonly List<CommandItem> _visible = new();
    /// <summary>
    /// Trimmed filter from the last BuildGroups call; header clicks and UI setting changes pass it
    /// back in so that a rebuild keeps the current search.
    /// </summary>
    private string _filter = string.Empty;
    private const string ReadyHint = "就绪：悬停看说明，点击执行；Ctrl+F 搜索，点组标题可折叠。";

    /// <summary>
    /// PanelUi.Load and PanelConfig.Reload must run before the Build calls, because those read
    /// PanelUi.Current and PanelConfig. The Changed handler is subscribed only after the first
    /// build and is then invoked once by hand, which creates the toolbar and recent row.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        var who = AppInfo.Info?.User;
        if (!string.IsNullOrWhiteSpace(who))
        {
            // Long user names are cut to 20 characters plus an ellipsis, so a 25-character name
            // shows as 21 characters.
            if (who.Length > 20) who = who.Substring(0, 20) + "…";
            Title = "插件面板  ·  " + who;
        }
        PanelUi.Load();
        PanelConfig.Reload();
        BuildGroups();
        BuildSymbols();
        BuildMenuBar();
        StartClock();
        PanelUi.Changed += ApplyUiSettings;
        ApplyUiSettings();
        // Sets the status line with this precedence: a config load error, then the path of an
        // external config, then the built-in default message. It replaces the ready hint that
        // BuildGroups set.
        StatusText.Text = PanelConfig.Error != null
            ? "面板配置加载失败：" + PanelConfig.Error + "（使用内置默认）"
            : PanelConfig.LoadedFrom != null ? "已加载配置：" + PanelConfig.LoadedFrom : "已加载内置默认配置";
    }

    /// <summary>
    /// Clears both halves first, so repeated calls from ApplyUiSettings rebuild the toolbar instead
    /// of adding duplicate buttons.
    /// </summary>
    private void BuildToolbar()
    {
        ToolbarLeft.Children.Clear();
        ToolbarRight.Children.Clear();
        foreach (var tb in PanelConfig.Toolbar)
        {
            // A separator entry becomes a thin vertical bar and gets no click handler.
            if (tb.IsSep)
            {
                ToolbarLeft.Children.Add(new Border { Width = 1, Height = 18, Margin = new Thickness(5, 2, 5, 2), Background = new SolidColorBrush(Color.FromRgb(0xE2, 0xEA, 0xF3)) });
                continue;
            }
            // An entry with a blank command still gets a button. It is greyed, and
            // ToolbarButton_Click reports it as unbound instead of sending anything.
            var dev = string.IsNullOrWhiteSpace(tb.Cmd);
            var b = new Button
            {
                Style = (Style)FindResource("TbBtn"),
                Content = MakeIcon(tb.Glyph, PanelUi.Current.IconSize),
                ToolTip = QuoteCatalog.FormatLabel(tb.Tip, tb.Cmd),
                Tag = tb.Cmd
            };
            if (dev) b.Foreground = new SolidColorBrush(Color.FromRgb(0xA6, 0xB0, 0xBB));
            b.Click += ToolbarButton_Click;
            ToolbarLeft.Children.Add(b);
        }
        // The right half always ends with these three fixed buttons, whatever the config holds.
        ToolbarRight.Children.Add(MakeIconButton("Info", "关于本面板与 CAD 当前状态", ShowAbout));
        ToolbarRight.Children.Add(MakeIconButton("Help", "在默认浏览器中打开操作说明文档", ShowHelp));
        ToolbarRight.Children.Add(MakeIconButton("Window", "最小化到 CAD（面板保持置顶）", () => SettingsWindow.Show(this)));
    }

    /// <summary>
    /// Looks up the key as a Geometry resource and draws it as a stroked Path of the requested
    /// size. If the key is not a Geometry, the key text is shown as a glyph instead.
    /// </summary>
    private FrameworkElement MakeIcon(string key, double size)
    {
        if (TryFindResource(key) is Geometry g)
        {
            var path = new System.Windows.Shapes.Path
            {
                Data = g,
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.7,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The stroke is bound to the Foreground of the nearest ancestor Button, so a greyed
            // toolbar button or a restyled button recolours its icon with no extra code.
            path.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1)
            });
            return path;
        }
        return new TextBlock { Text = key, FontFamily = new FontFamily("Segoe UI Symbol"), FontSize = 15, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
    }

    /// <summary>
    /// Fixed right-side buttons draw their icon one unit larger than the configured icon size.
    /// </summary>
    private Button MakeIconButton(string key, string tip, Action onClick)
    {
        var b = new Button
        {
            Style = (Style)FindResource("TbBtn"),
            Content = MakeIcon(key, PanelUi.Current.IconSize + 1),
            ToolTip = tip
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    private void ToolbarButton_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds the command string that BuildToolbar stored; a blank entry stops here with a
        // status message.
        var cmd = (string)((Button)sender).Tag;
        if (string.IsNullOrWhiteSpace(cmd)) { StatusText.Text = "快捷栏项目尚未绑定命令。"; return; }
        PanelUi.Remember(cmd);
        SendToCad(cmd);
        // Clearing the search raises TextChanged, which calls BuildGroups with an empty filter, so
        // the hidden panel reopens showing every group. Otherwise the recent row is rebuilt to
        // show what Remember recorded.
        if (PanelUi.Current.AutoHideOnRun)
        {
            Hide();
            if (SearchText.Text.Length > 0) SearchText.Clear();
        }
        else BuildRecent();
    }

    /// <summary>
    /// Rebuilds all four columns and _visible from scratch. A group is skipped entirely when it has
    /// no tools or no tool matches the filter, so matches appear in their own group cards.
    /// </summary>
    private void BuildGroups(string? filter = null)
    {
        _filter = (filter ?? string.Empty).Trim();
        _visible.Clear();
        Col1.Children.Clear(); Col2.Children.Clear(); Col3.Children.Clear(); Col4.Children.Clear();
        StatusCmd.Text = string.Empty;

        var searching = _filter.Length > 0;
        for (var gi = 0; gi < PanelConfig.Groups.Length; gi++)
        {
            var grp = PanelConfig.Groups[gi];
            var tools = searching
                ? grp.Tools.Where(t => Matches(t, _filter)).ToList()
                : grp.Tools.ToList();
            if (tools.Count == 0) continue;

            // Col values 0 to 2 map to the first three columns, and any other value, including a
            // negative one, falls into the fourth.
            var host = grp.Col switch { 0 => Col1, 1 => Col2, 2 => Col3, _ => Col4 };
            var accent = new SolidColorBrush(GroupAccents[gi % GroupAccents.Length]);

            // A persisted collapsed group starts closed; while searching every group is open.
            var collapsed = !searching && PanelUi.Current.CollapsedGroups.Contains(grp.Title);
            var grid = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = grp.Columns,
                Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible
            };
            // MakeToolButton also appends each tool to _visible, which keeps _visible in the same
            // order as on screen.
            foreach (var t in tools) grid.Children.Add(MakeToolButton(t, accent));

            var block = new StackPanel();
            block.Children.Add(MakeGroupHeader(grp.Title, tools.Count, accent, collapsed));
            block.Children.Add(grid);
            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE3, 0xEB, 0xF4)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(9, 8, 9, 9),
                Margin = new Thickness(0, 0, 8, 10),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(0x1B, 0x3A, 0x5C),
                    BlurRadius = 12,
                    ShadowDepth = 2,
                    Direction = 270,
                    Opacity = 0.08
                },
                Child = block
            };
            host.Children.Add(card);
        }

        // Shows the ready hint when not searching, otherwise the match count, or the "no match"
        // text with the filter when nothing matched.
        StatusText.Text = !searching
            ? ReadyHint
            : _visible.Count > 0
                ? $"搜索：找到 {_visible.Count} 项（回车执行首项）。"
                : $"搜索「{_filter}」：没有匹配的命令。";
    }

    /// <summary>
    /// Case-insensitive substring test on the name, the description, the trimmed raw command and
    /// its normalized label. For example, the query "line" matches a tool whose description
    /// contains "Line".
    /// </summary>
    private static bool Matches(CommandItem t, string q)
    {
        var cmd = (t.Cmd ?? string.Empty).Trim();
        return t.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
               || t.Desc.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
               || cmd.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
               || QuoteCatalog.NormalizeLabel(cmd).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// A tool with a blank command gets the dev style and is never highlighted. A highlighted tool
    /// with a command takes its group's accent as background and border, with white text.
    /// </summary>
    private Button MakeToolButton(CommandItem t, SolidColorBrush accent)
    {
        var dev = string.IsNullOrWhiteSpace(t.Cmd);
        var b = new Button { Content = t.Name, Style = (Style)FindResource(dev ? "BtnDev" : "ToolBtn"), ToolTip = t.Desc, Tag = t };
        if (t.Highlight && !dev)
        {
            b.Style = (Style)FindResource("ToolBtnHi");
            b.Background = accent;
            b.Foreground = Brushes.White;
            b.BorderBrush = accent;
        }
        b.Click += (_, _) => ExecuteTool(t);
        // Hovering shows the description and the normalized command; dev tools show no command.
        b.MouseEnter += (_, _) => { StatusText.Text = t.Desc; StatusCmd.Text = dev ? string.Empty : "命令：" + QuoteCatalog.NormalizeLabel(t.Cmd!); };
        // Restores the same text BuildGroups shows: the search count while filtering, otherwise
        // the ready hint.
        b.MouseLeave += (_, _) => { StatusCmd.Text = string.Empty; StatusText.Text = _filter.Length > 0 ? $"搜索：找到 {_visible.Count} 项（回车执行首项）。" : ReadyHint; };
        b.ContextMenu = MakeToolMenu(t);
        // Registering here is what makes the button reachable by Enter and counted in the search
        // status.
        _visible.Add(t);
        return b;
    }

    private ContextMenu MakeToolMenu(CommandItem t)
    {
        var menu = new ContextMenu();
        // The copy-command item is disabled for a blank command, so its click handler is reached
        // only when Cmd has text.
        var miCopy = new MenuItem { Header = "复制命令", IsEnabled = !string.IsNullOrWhiteSpace(t.Cmd) };
        miCopy.Click += (_, _) => CopyText(QuoteCatalog.NormalizeLabel(t.Cmd!));
        var miInfo = new MenuItem { Header = "复制说明" };
        miInfo.Click += (_, _) => CopyText(t.Desc);
        menu.Items.Add(miCopy);
        menu.Items.Add(miInfo);
        return menu;
    }

    private void CopyText(string text)
    {
        // Clipboard.SetText can throw when the clipboard cannot be opened, so a failure is shown
        // in the status line instead of being raised.
        try { System.Windows.Clipboard.SetText(text); StatusText.Text = "已复制到剪贴板：" + text; }
        catch (System.Exception ex) { StatusText.Text = "复制失败：" + ex.Message; }
    }

    /// <summary>
    /// Header is a four-column grid: accent bar, title that fills the space, count badge and
    /// chevron. The chevron and tooltip show the current state.
    /// </summary>
    private FrameworkElement MakeGroupHeader(string title, int count, SolidColorBrush accent, bool collapsed)
    {
        var head = new Grid { Cursor = Cursors.Hand, Background = Brushes.Transparent, ToolTip = collapsed ? "单击展开" : "单击折叠" };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // accent bar
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // title
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // count
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // chevron
        var bar = new Border { Width = 4, Height = 16, CornerRadius = new CornerRadius(2), Background = accent, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        Grid.SetColumn(bar, 0);
        var txt = new TextBlock { Text = title, FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x30, 0x42)), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        Grid.SetColumn(txt, 1);
        // Badge background is the accent at alpha 32, and its text uses the full accent.
        var badge = new Border
        {
            Background = Tint(accent, 32),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(7, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = new TextBlock { Text = count.ToString(), FontSize = 10, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = accent, VerticalAlignment = System.Windows.VerticalAlignment.Center }
        };
        Grid.SetColumn(badge, 2);
        var chev = new TextBlock { Text = collapsed ? "▸" : "▾", FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA6, 0xB8)), Margin = new Thickness(9, 0, 2, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        Grid.SetColumn(chev, 3);
        head.Children.Add(bar);
        head.Children.Add(txt);
        head.Children.Add(badge);
        head.Children.Add(chev);
        // Clicking toggles the stored collapse state and rebuilds every group with the current
        // filter, which redraws the chevron and tooltip. While searching, groups stay open, so the
        // toggle only shows once the search is cleared.
        head.MouseLeftButtonUp += (_, e) => { PanelUi.ToggleCollapsed(title); BuildGroups(_filter); e.Handled = true; };
        return new Border
        {
            Background = Tint(accent, 14),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7, 5, 6, 5),
            Margin = new Thickness(0, 0, 0, 8),
            Child = head
        };
    }

    /// <summary>
    /// Keeps the brush's RGB and replaces its alpha; alpha 14 gives about 5% opacity and alpha 32
    /// about 12.5%.
    /// </summary>
    private static SolidColorBrush Tint(SolidColorBrush b, byte alpha) => new SolidColorBrush(Color.FromArgb(alpha, b.Color.R, b.Color.G, b.Color.B));

    /// <summary>
    /// Shared by tool buttons, recent buttons and Enter in the search box. A blank command only
    /// reports the tool as in development.
    /// </summary>
    private void ExecuteTool(CommandItem t)
    {
        if (string.IsNullOrWhiteSpace(t.Cmd)) { StatusText.Text = "「" + t.Name + "」的命令尚未编写（开发中）。"; return; }
        PanelUi.Remember(t.Cmd!);
        SendToCad(t.Cmd!);
        if (PanelUi.Current.AutoHideOnRun)
        {
            Hide();
            // Drop an active search too, so the next open isn't a near-empty panel.
            if (SearchText.Text.Length > 0) SearchText.Clear();
        }
        else BuildRecent();
    }

    // Symbol tools, laid out in two rows.
    private void BuildSymbols()
    {
        // Splits the symbols into two rows, with the first row taking the extra item: 5 symbols
        // give perRow 3, so the rows hold 3 and 2. Both rows use perRow columns so their cells
        // line up, and an empty second row (one symbol) is skipped. Only the constructor calls
        // this, so symbol buttons are not rebuilt when the UI settings change.
        var tools = PanelConfig.Symbols;
        if (tools.Length == 0) { SymbolStrip.Visibility = Visibility.Collapsed; return; }
        var perRow = (tools.Length + 1) / 2;
        var rows = new[] { tools.Take(perRow), tools.Skip(perRow) };
        foreach (var rowTools in rows)
        {
            var items = rowTools.ToList();
            if (items.Count == 0) continue;
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = perRow, Rows = 1 };
            foreach (var st in items)
            {
                var dev = string.IsNullOrWhiteSpace(st.Cmd);
                var b = new Button
                {
                    Style = (Style)FindResource("SymBtn"),
                    Content = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Vertical,
                        Children =
                        {
                            new TextBlock { Text = st.Glyph, FontSize = 13.5, FontFamily = new FontFamily("Segoe UI Symbol"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center },
                            new TextBlock { Text = st.Name, FontSize = 9.5, Foreground = new SolidColorBrush(Color.FromRgb(0xC3, 0xD2, 0xE0)), Margin = new Thickness(0, 2, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center }
                        }
                    },
                    ToolTip = dev ? st.Name + "（命令开发中）" : QuoteCatalog.FormatLabel(st.Name, st.Cmd!)
                };
                // Copied into locals for the click lambdas below.
                var cmd = st.Cmd;
                var name = st.Name;
                if (!dev)
                {
                    var tip = QuoteCatalog.FormatLabel(st.Name, st.Cmd!);
                    b.Click += (_, _) =>
                    {
                        PanelUi.Remember(cmd!);
                        SendToCad(cmd!);
                        if (PanelUi.Current.AutoHideOnRun)
                        {
                            Hide();
                            if (SearchText.Text.Length > 0) SearchText.Clear();
                        }
                        else BuildRecent();
                    };
                    b.MouseEnter += (_, _) => StatusText.Text = tip;
                    b.MouseLeave += (_, _) => StatusText.Text = ReadyHint;
                }
                else b.Click += (_, _) => StatusText.Text = "「" + name + "」的命令尚未编写（开发中）。";
                grid.Children.Add(b);
            }
            SymbolPanel.Children.Add(grid);
        }
    }

    /// <summary>
    /// Every action goes through MakeMenuButton, so an exception from reload, export and the other
    /// actions is logged and shown instead of escaping the click handler.
    /// </summary>
    private void BuildMenuBar()
    {
        MenuBar.Children.Add(MakeMenuButton("极客语录", ShowQuote));
        MenuBar.Children.Add(MakeMenuButton("关于", ShowAbout));
        MenuBar.Children.Add(MakeMenuButton("重新加载", () => AppRuntime.Reload()));
        MenuBar.Children.Add(MakeMenuButton("功能面板", () => WindowLauncher.ShowHotkeyWindow()));
        MenuBar.Children.Add(MakeMenuButton("导出配置", () => PanelConfig.ExportInteractive(this)));
        MenuBar.Children.Add(MakeMenuButton("符号栏", ToggleSymbolStrip));
        MenuBar.Children.Add(MakeMenuButton("退出", Close));
    }

    private Button MakeMenuButton(string text, System.Action onClick)
    {
        var b = new Button { Style = (Style)FindResource("MenuBtn"), Content = text };
        // On failure the full exception text, not just its message, goes to the log and to the
        // dialog.
        b.Click += (_, _) =>
        {
            try { onClick(); }
            catch (System.Exception ex)
            {
                WindowLauncher.WriteLog("菜单操作失败 [" + text + "]：" + ex);
                System.Windows.MessageBox.Show(this, "操作失败：" + ex, "插件面板", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
        return b;
    }

    /// <summary>
    /// Flips only SymbolStrip; ApplyUiSettings controls SymbolRow separately from the
    /// ShowSymbolStrip setting.
    /// </summary>
    private void ToggleSymbolStrip()
    {
        SymbolStrip.Visibility = SymbolStrip.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Reloads the quotes and shows a random one in a dialog. The separator becomes a blank line
    /// followed by a dash before the attribution.
    /// </summary>
    private void ShowQuote()
    {
        QuoteCatalog.ReloadQuotes();
        var raw = QuoteCatalog.Quotes[Rnd.Next(QuoteCatalog.Quotes.Length)];
        System.Windows.MessageBox.Show(this, raw.Replace("\x1f", "\n\n—— "), "极客语录");
    }

    private void ShowAbout()
    {
        // Tool total sums every group. The toolbar count leaves out separators, and the symbol
        // count is the raw array length.
        int n = PanelConfig.Groups.Sum(g => g.Tools.Count);
        string groups = string.Join("、", PanelConfig.Groups.Select(g => g.Title + "(" + g.Tools.Count + ")"));
        // Source line shows the external file's name only, or notes that the last load failed, or
        // stays empty for the built-in defaults.
        string src = PanelConfig.LoadedFrom != null ? "外部配置：" + Path.GetFileName(PanelConfig.LoadedFrom) : PanelConfig.Error != null ? "上次加载失败" : string.Empty;
        System.Windows.MessageBox.Show(this,
            "AutoCAD 插件面板  v1.18.20260801\n"
            + "========================\n"
            + "左侧工具「" + groups + "」按组分区，工具 " + n + " 个 + 快捷栏 " + PanelConfig.Toolbar.Count(x => !x.IsSep) + " 个按钮 + 符号栏 " + PanelConfig.Symbols.Length + " 个。\n"
            + src + "\n"
            + "配置的组/工具/命令均随 RenraVia_Cfg.lsp 实时同步。\n"
            + "帮助：" + Constants.DocFile + "（目录右侧 Help 按钮）。\n"
            + "面板程序集：" + BuildInfo.DescribeBuild() + "\n"
            + "当前状态：" + AppInfo.StatusText + "\n"
            + "状态码：" + AppInfo.MachineCode,
            "关于", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Rebuilds the toolbar first so the icon size is applied, then sets row visibility, then
    /// rebuilds groups with the current filter and the recent row. The symbol row stays hidden when
    /// there are no symbols, whatever the setting says.
    /// </summary>
    private void ApplyUiSettings()
    {
        BuildToolbar();
        var ui = PanelUi.Current;
        StatusRow.Visibility = ui.ShowStatusBar ? Visibility.Visible : Visibility.Collapsed;
        SymbolRow.Visibility = ui.ShowSymbolStrip && PanelConfig.Symbols.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        FooterRow.Visibility = ui.ShowFooter ? Visibility.Visible : Visibility.Collapsed;
        BuildGroups(_filter);
        BuildRecent();
    }

    private void BuildRecent()
    {
        RecentPanel.Children.Clear();
        var recent = PanelUi.Current.Recent;
        var show = PanelUi.Current.ShowRecent && recent.Count > 0;
        RecentRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        // Shows at most the first 8 recent commands. Commands that no longer match any group tool
        // are skipped, and if none remain the row is hidden even though the recent list is not
        // empty.
        foreach (var cmd in recent.Take(8))
        {
            var td = FindTool(cmd);
            if (td == null) continue;
            var b = new Button { Content = td.Name, Style = (Style)FindResource("RecentBtn"), ToolTip = td.Desc };
            b.Click += (_, _) => ExecuteTool(td);
            b.MouseEnter += (_, _) => { StatusText.Text = td.Desc; StatusCmd.Text = "命令：" + QuoteCatalog.NormalizeLabel(td.Cmd!); };
            b.MouseLeave += (_, _) => { StatusCmd.Text = string.Empty; StatusText.Text = _filter.Length > 0 ? $"搜索：找到 {_visible.Count} 项（回车执行首项）。" : ReadyHint; };
            RecentPanel.Children.Add(b);
        }
        if (RecentPanel.Children.Count == 0) RecentRow.Visibility = Visibility.Collapsed;
    }

    private static CommandItem? FindTool(string cmd)
    {
        // Compares normalized labels case-insensitively and returns the first match in group
        // order. Only group tools are searched, so toolbar and symbol commands never produce a
        // recent button.
        var want = QuoteCatalog.NormalizeLabel(cmd);
        foreach (var g in PanelConfig.Groups)
            foreach (var t in g.Tools)
                if (!string.IsNullOrWhiteSpace(t.Cmd) && string.Equals(QuoteCatalog.NormalizeLabel(t.Cmd!), want, System.StringComparison.OrdinalIgnoreCase))
                    return t;
        return null;
    }

    private void RecentClear_Click(object sender, RoutedEventArgs e)
    {
        PanelUi.ClearRecent();
        BuildRecent();
        StatusText.Text = "已清空最近在用";
    }

    /// <summary>
    /// Each keystroke rebuilds every group with the new text; the hint and the clear button swap
    /// visibility depending on whether the box is empty.
    /// </summary>
    private void SearchText_TextChanged(object sender, TextChangedEventArgs e)
    {
        var q = SearchText.Text ?? string.Empty;
        SearchHint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        SearchClear.Visibility = q.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        BuildGroups(q);
    }

    private void SearchClear_Click(object sender, RoutedEventArgs e)
    {
        SearchText.Clear();
        SearchText.Focus();
    }

    /// <summary>
    /// Ctrl+F focuses the search and selects its text. Enter runs the first visible tool only when
    /// the search box has focus and non-blank text, and is swallowed either way. Escape clears a
    /// non-empty search first and hides the window only on the next press.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            SearchText.Focus();
            SearchText.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && SearchText.IsKeyboardFocusWithin)
        {
            if (SearchText.Text.Trim().Length > 0 && _visible.Count > 0) ExecuteTool(_visible[0]);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            if (SearchText.Text.Length > 0) SearchText.Clear();
            else Hide();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Looks for the help document in the assembly's folder and up to four parent folders, five
    /// directories in all, stopping early at the root. The first match opens through the shell.
    /// </summary>
    private void ShowHelp()
    {
        try
        {
            var dir = Path.GetDirectoryName(typeof(MainWindow).Assembly.Location);
            for (int i = 0; !string.IsNullOrEmpty(dir) && i < 5; i++, dir = Path.GetDirectoryName(dir))
            {
                var p = Path.Combine(dir!, Constants.DocFile);
                if (File.Exists(p))
                {
                    Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
                    return;
                }
            }
        }
        catch (System.Exception ex) { WindowLauncher.WriteLog("打开说明文档失败：" + ex.Message); }
        // Shown when no copy was found and also after a logged exception, since the catch falls
        // through to here.
        System.Windows.MessageBox.Show(this,
            "未找到操作说明文档：" + Constants.DocFile + "\n请在插件面板安装目录下查找（RenraVia.dll 同级文件夹）。",
            "插件面板说明", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Shows the clock and the first quote right away so the footer is filled before the first
    /// tick.
    /// </summary>
    private void StartClock()
    {
        UpdateClock();
        QuoteCatalog.ReloadQuotes();
        _quoteIndex = 0;
        ShowQuote(QuoteCatalog.Quotes[0]);
        _clock = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) =>
        {
            _tick++;
            UpdateClock();
            // Every 30 ticks the index moves forward and wraps; with 4 quotes, ticks 30, 60, 90
            // and 120 show quotes 1, 2, 3 and 0.
            if (_tick % 30 == 0) ShowQuote(QuoteCatalog.Quotes[_quoteIndex = (_quoteIndex + 1) % QuoteCatalog.Quotes.Length]);
        };
        _clock.Start();
    }

    private void ShowQuote(string quote)
    {
        // Format: quote text \x1f attribution
        var parts = quote.Split(new[] { "\x1f" }, 2, System.StringSplitOptions.None);
        QuoteText.Text = "「" + parts[0].Trim() + "」";
        QuoteBy.Text = parts.Length > 1 ? "—— " + parts[1].Trim() : string.Empty;
    }

    private void UpdateClock()
    {
        // Formats with the zh-CN culture to minute precision, so most one-second ticks redraw the
        // same text.
        ClockText.Text = System.DateTime.Now.ToString("yyyy-M-d HH:mm", new System.Globalization.CultureInfo("zh-CN"));
    }

    /// <summary>
    /// Returns silently when AppInfo.Ok() is false, and shows a message when no document is active.
    /// SendStringToExecute queues the string with activate true, wrapUpInactiveDoc false and
    /// echoCommand false; an exception from it is shown in a message box.
    /// </summary>
    private void SendToCad(string cmd)
    {
        if (!AppInfo.Ok()) return;
        try
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                System.Windows.MessageBox.Show(this, "当前没有打开的 CAD 文档，无法发送命令。", "插件面板");
                return;
            }
            doc.SendStringToExecute(cmd, true, false, false);
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show(this, "发送命令失败：" + ex.Message, "插件面板");
        }
    }
}
