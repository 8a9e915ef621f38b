using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CadTools;
using Licensing;
using RenraVia.Plot;

namespace RenraVia.Tools.BatchPlot;

/// <summary>
/// 批量布局打印的控制面板。
/// 流程：选文件夹 → 扫描得到图纸表 → 核对/调序 → 批量打印成 PDF。
///
/// 通信：本窗口不直接操作图纸，所有操作经由当前 CAD 文档的
/// SendStringToExecute（异步）交给 CAD 端，双方通过 JobStorage 的文件交换数据：
///   XN_BATCHPLOT_ENV       枚举打印机/介质/样式表
///   XN_BATCHPLOT_SCAN      扫描文件夹里的图纸
///   XN_BATCHPLOT_PICK      在图纸上点选图号文字
///   XN_BATCHPLOT_ADD       把资源管理器拖进来的文件夹/.dwg 扫描进队列
///   XN_BATCHPLOT_RUN       逐图打印，写结果文件
/// 命令串以空格结尾，CAD 才会执行。
/// </summary>
public partial class BatchPlotWindow : Window
{
    private const string KeepOwn = "（沿用图纸自带的设置）";

    /// <summary>界面上的页方向下拉选项。</summary>
    private const string OrientAuto = "沿用图纸自带的";
    private const string OrientLand = "横向";
    private const string OrientPort = "纵向";

    public BatchPlotWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => Init();
        Activated += (_, _) => RefreshAfterExternalChange();
        _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _poll.Tick += (_, _) => PollOnce();
        _poll.Start();
        // 窗口关闭时停表。
        Closed += (_, _) => { try { _poll?.Stop(); } catch { } };
    }

    /// <summary>图纸列表的数据（表格的 ItemsSource）。</summary>
    private List<SheetEntry> _sheets = new();

    /// <summary>正在从设置初始化表单：此时任何 SelectionChanged/TextChanged 都来自程序
    /// 赋值而不是用户操作，必须跳过。</summary>
    private bool _loading = true;

    /// <summary>最近一次已弹窗显示过的打印结果，避免同一结果重复弹出。</summary>
    // Read when the window is made, because Activated fires before Loaded (Init).
    private string _lastResultSeen = JobStorage.LoadResultSeen();

    /// <summary>窗口加载时的整体初始化：按保存的设置恢复表单，图纸列表从空开始。</summary>
    private void Init()
    {
        _loading = true;
        _s = JobStorage.LoadSettings();
        if (string.IsNullOrWhiteSpace(_s.OutputFolder))
            _s.OutputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "批量打印");

        TxtSource.Text = _s.SourceFolder;
        TxtOutput.Text = _s.OutputFolder;
        ChkSub.IsChecked = _s.IncludeSubfolders;
        TxtCopies.Text = Math.Max(1, _s.Copies).ToString();
        RadLayout.IsChecked = !_s.UseExtents;
        RadExtents.IsChecked = _s.UseExtents;
        ChkFit.IsChecked = _s.FitToPaper;
        CmbScale.ItemsSource = PaperHelpers.DropdownItems;
        CmbScale.SelectedItem = PaperHelpers.ScaleDisplayText(_s.ScaleMode);
        TxtScaleMm.Text = PaperHelpers.PositiveOrDefault(_s.ScaleMm).ToString("0.########");
        TxtScaleUnits.Text = PaperHelpers.PositiveOrDefault(_s.ScaleUnits).ToString("0.########");
        CmbScaleLW.ItemsSource = LineweightOptions.DropdownItems;
        CmbScaleLW.SelectedItem = LineweightOptions.ToggleLabel(_s.ScaleLineweights);
        UpdateScaleUi();
        ChkCenter.IsChecked = _s.Centered;
        ChkOpenFolder.IsChecked = _s.OpenFolderAfter;

        var outMode = _s.Mode;
        RadSingle.IsChecked = outMode == JobStorage.OutputSingle;
        RadPerDwg.IsChecked = outMode == JobStorage.OutputPerDwg;
        RadMerge.IsChecked = outMode == JobStorage.OutputMerge;
        TxtMergeName.Text = _s.MergeFileName;
        TxtMergeName.IsEnabled = outMode == JobStorage.OutputMerge;

        CmbOrient.ItemsSource = new[] { OrientAuto, OrientLand, OrientPort };
        CmbOrient.SelectedItem = _s.Orientation == JobStorage.OrientLandscape ? OrientLand
            : _s.Orientation == JobStorage.OrientPortrait ? OrientPort : OrientAuto;
        ChkUpsideDown.IsChecked = _s.UpsideDown;

        _loading = false;
        UpdateOutputHint(outMode);

        // 打印机/样式表/介质：上一次枚举的结果若还在（12 小时内）就直接用，免得每开一次
        // 窗口都经由 CAD 现枚举一遍；超过 12 小时才重新枚举。
        var cached = JobStorage.LoadJson<DeviceCatalog>(JobStorage.EnvPath);
        if (cached is { Devices.Count: > 0 }
            && File.Exists(JobStorage.EnvPath)
            && (DateTime.Now - File.GetLastWriteTime(JobStorage.EnvPath)).TotalHours < 12)
        {
            _env = cached;
            FillCombosFromEnv();
        }
        else
        {
            RequestEnv();
        }

        _sheets = new();
        Grid.ItemsSource = _sheets;
        TxtScanInfo.Text = "";
        // 把空列表写回任务文件：否则上一次留下的图纸列表会在之后被当成当前列表读回来。
        try { JobStorage.SaveJob(new PlotJob { Settings = _s, Sheets = _sheets }); } catch { }
        UpdateOutputHint();

        if (!string.IsNullOrWhiteSpace(_s.SourceFolder) && Directory.Exists(_s.SourceFolder))
            SetStatus("已恢复到上次扫描的文件夹。");
        else
            SetStatus(_env == null ? "正在获取打印机配置…" : "就绪。选择要打印的 dwg 文件夹。");
    }

    private void RequestEnv()
    {
        // 先删掉旧文件：CAD 端枚举完只会覆盖写，若先前因 CAD 忙而没写成，
        // 不清掉的话 PollOnce 会把残留的枚举结果当成新结果读进来。
        try { File.Delete(JobStorage.EnvPath); } catch { }
        _envPending = true;
        SetStatus("正在枚举打印机与打印样式表（CAD 在后台执行，可能要几秒）…");
        Send2Cad("XN_BATCHPLOT_ENV ");
    }

    private void FillCombosFromEnv()
    {
        _loading = true;
        try
        {
            var devices = new List<string> { KeepOwn };
            devices.AddRange(_env?.Devices ?? new List<string>());
            var prev = CmbDevice.SelectedItem as string;
            CmbDevice.ItemsSource = devices;
            // An empty saved name is the keep-own entry.
            var dev = string.IsNullOrWhiteSpace(_s.DeviceName) ? KeepOwn
                : devices.Contains(_s.DeviceName)
                ? _s.DeviceName
                : prev != null && devices.Contains(prev)
                    ? prev
                    : devices.FirstOrDefault(d => d != KeepOwn);
            CmbDevice.SelectedItem = dev;

            var styles = new List<string> { KeepOwn };
            styles.AddRange(_env?.StyleSheets ?? new List<string>());
            var prevStyle = CmbStyle.SelectedItem as string;
            CmbStyle.ItemsSource = styles;
            CmbStyle.SelectedItem = !string.IsNullOrWhiteSpace(_s.StyleSheet) && styles.Contains(_s.StyleSheet) ? _s.StyleSheet
                : prevStyle != null && styles.Contains(prevStyle) ? prevStyle
                : KeepOwn;

            ReloadMedia();
        }
        finally { _loading = false; }
    }

    private void ReloadMedia()
    {
        var list = new List<MediaEntry> { new() { Canonical = "", Display = "自动（按图框尺寸匹配）" } };
        var dev = CmbDevice.SelectedItem as string ?? "";
        if (_env != null && dev != KeepOwn && _env.MediaByDevice.TryGetValue(dev, out var media))
            list.AddRange(media);
        CmbMedia.ItemsSource = list;
        CmbMedia.DisplayMemberPath = "Display";
        CmbMedia.SelectedValuePath = "Canonical";
        if (_s.AutoPaperSize)
            CmbMedia.SelectedIndex = 0;
        else
            CmbMedia.SelectedItem = list.FirstOrDefault(m => m.Canonical == _s.PaperSize) ?? list[0];
    }

    /// <summary>把命令异步发给当前 CAD 文档。</summary>
    private bool Send2Cad(string cmd)
    {
        try
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { SetStatus("没有活动的 CAD 文档，请先打开一张 dwg。"); return false; }
            doc.SendStringToExecute(cmd, true, false, false);
            return true;
        }
        catch (Exception ex) { SetStatus("发送命令失败：" + ex.Message); return false; }
    }

    // ------------------------------------------------------------------ 扫描 / 结果轮询

    private void PollOnce()
    {
        if (_envPending)
        {
            var env = JobStorage.LoadJson<DeviceCatalog>(JobStorage.EnvPath);
            if (env != null && env.Devices.Count > 0)
            {
                _env = env;
                _envPending = false;
                FillCombosFromEnv();
                if (!_scanPending) SetStatus($"已读取打印机配置：{env.Devices.Count} 台，{env.StyleSheets.Count} 个打印样式表。");
            }
        }
        else if (_env == null)
        {
            var env = JobStorage.LoadJson<DeviceCatalog>(JobStorage.EnvPath);
            if (env != null && env.Devices.Count > 0) { _env = env; FillCombosFromEnv(); }
        }

        if (_scanPending)
        {
            var st = JobStorage.LoadJson<BatchResult>(JobStorage.ScanStatePath);
            if (st == null) return;
            SetStatus(st.Message);
            if (st.State == "running") return;
            _scanPending = false;
            if (st.State == "fail") { MessageBox.Show(this, "扫描失败：" + st.Message, "XN 批量布局打印", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            var job = JobStorage.LoadJob();
            _sheets = job?.Sheets ?? new();
            AssignBands();
            Grid.ItemsSource = _sheets;
            TxtScanInfo.Text = $"扫描到 {st.Layouts} 个布局，{(st.Missing > 0 ? $"其中 {st.Missing} 张没有可用图框。" : "全部识别出图框与偏移（已按映射关系适配纸张）。")}";
            UpdateOutputHint();
            SetStatus($"{st.Message}{(st.Missing > 0 ? "” 鈫?三键定框范围…”按钮补录（偏移、图幅大小等均以本工具里当时画的两个角点为准）。" : "")}");
        }
    }

    private void StartScan()
    {
        CollectSettings();
        if (!Directory.Exists(_s.SourceFolder)) { SetStatus(SheetScanner.NoFolder); return; }
        _sheets.Clear();
        Grid.ItemsSource = null;
        TxtScanInfo.Text = "正在扫描…";
        JobStorage.SaveSettings(_s);
        try { File.Delete(JobStorage.ScanStatePath); } catch { }
        try { File.Delete(JobStorage.JobPath); } catch { }
        _scanPending = true;
        SetStatus("正在扫描图纸（CAD 后台执行）…");
        Send2Cad("XN_BATCHPLOT_SCAN ");
    }

    // ------------------------------------------------------------------ 设置界面 → 设置模型

    private void CollectSettings()
    {
        _s.SourceFolder = TxtSource.Text.Trim();
        _s.OutputFolder = TxtOutput.Text.Trim();
        _s.IncludeSubfolders = ChkSub.IsChecked == true;
        if (CmbDevice.SelectedItem is string dev) _s.DeviceName = dev == KeepOwn ? "" : dev;
        if (CmbMedia.SelectedItem is MediaEntry m)
        {
            _s.AutoPaperSize = string.IsNullOrEmpty(m.Canonical);
            _s.PaperSize = _s.AutoPaperSize ? "" : m.Canonical;
        }
        if (CmbStyle.SelectedItem is string ss) _s.StyleSheet = ss == KeepOwn ? "" : ss;
        _s.Copies = int.TryParse(TxtCopies.Text.Trim(), out var copies) ? Math.Max(1, copies) : 1;
        _s.UseExtents = RadExtents.IsChecked == true;
        _s.FitToPaper = ChkFit.IsChecked == true;
        _s.ScaleMode = PaperHelpers.ScaleFromDisplay(CmbScale.SelectedItem as string);
        _s.ScaleMm = ParseScaleNumber(TxtScaleMm.Text);
        _s.ScaleUnits = ParseScaleNumber(TxtScaleUnits.Text);
        var typed = (CmbScale.Text ?? "").Trim();       // 组合框可编辑：可直接输入 1:12.5 这类比例
        if (typed.Length > 0 && !PaperHelpers.IsKnownDropdownItem(typed) && PaperHelpers.TryParseRatio(typed, out var mm, out var units))
        { _s.ScaleMode = PaperHelpers.ScaleFromDisplay(JobStorage.ScaleCustom); _s.ScaleMm = mm; _s.ScaleUnits = units; }
        _s.ScaleLineweights = LineweightOptions.ToggleFromDisplay(CmbScaleLW.SelectedItem as string);
        _s.Centered = ChkCenter.IsChecked == true;
        _s.OutputMode = CurrentOutputMode();
        _s.SyncMergeFlag();
        _s.MergeFileName = TxtMergeName.Text.Trim();
        _s.OpenFolderAfter = ChkOpenFolder.IsChecked == true;
        if (CmbOrient.SelectedItem is string orient)
            _s.Orientation = orient switch
            {
                OrientLand => JobStorage.OrientLandscape,
                OrientPort => JobStorage.OrientPortrait,
                _ => "",
            };
        _s.UpsideDown = ChkUpsideDown.IsChecked == true;
    }

    /// <summary>表格单元格的编辑直到失去焦点才提交；点打印时单元格仍在编辑的话，
    /// 正在编辑的内容会丢掉。开始打印前先强制提交，并去掉图号两端的空格。</summary>
    private void CommitGridEdits()
    {
        try
        {
            Grid.CommitEdit(DataGridEditingUnit.Cell, true);
            Grid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch { }
        foreach (var r in _sheets)
            if (r.DrawingNo != null) r.DrawingNo = r.DrawingNo.Trim();
    }

    private static double ParseScaleNumber(string? text)
        => double.TryParse((text ?? "").Trim(), out var v) ? PaperHelpers.PositiveOrDefault(v) : 1.0;

    private bool _scaleUi;

    private void UpdateScaleUi()
    {
        if (_scaleUi || CmbScale == null || ChkFit == null || TxtScaleMm == null || TxtScaleUnits == null) return;
        _scaleUi = true;
        try
        {
            bool fit = ChkFit.IsChecked == true;
            bool isCustom = !fit && CmbScale.SelectedItem as string == JobStorage.ScaleCustom;
            CmbScale.IsEnabled = !fit;
            TxtScaleMm.IsEnabled = isCustom;
            TxtScaleUnits.IsEnabled = isCustom;
            TxtScaleMm.Opacity = isCustom ? 1 : 0.55;
            TxtScaleUnits.Opacity = isCustom ? 1 : 0.55;
        }
        finally { _scaleUi = false; }
    }

    private void ScaleChanged(object? sender, RoutedEventArgs? e) => UpdateScaleUi();

    private void CmbScale_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        if (_scaleUi) return;
        if (!_loading && ChkFit.IsChecked == true && CmbScale.SelectedItem is string pick && pick != JobStorage.ScaleFit)
            ChkFit.IsChecked = false;
        UpdateScaleUi();
    }

    private void CmbScale_LostFocus(object? sender, RoutedEventArgs? e)
    {
        if (_loading || _scaleUi) return;
        var text = (CmbScale.Text ?? "").Trim();
        if (text.Length == 0) { UpdateScaleUi(); return; }
        if (PaperHelpers.IsKnownDropdownItem(text))
        {
            if (CmbScale.SelectedItem as string != text)
            {
                _scaleUi = true;
                try
                {
                    CmbScale.SelectedItem = text;
                    if (text != JobStorage.ScaleFit) ChkFit.IsChecked = false;
                }
                finally { _scaleUi = false; }
            }
            UpdateScaleUi();
            return;
        }
        if (PaperHelpers.TryParseRatio(text, out var mm, out var units))
        {
            _scaleUi = true;
            try
            {
                CmbScale.SelectedItem = JobStorage.ScaleCustom;
                TxtScaleMm.Text = mm.ToString("0.########");
                TxtScaleUnits.Text = units.ToString("0.########");
                ChkFit.IsChecked = false;
            }
            finally { _scaleUi = false; }
            UpdateScaleUi();
            SetStatus($"缩放已设为 {mm:0.########}:{units:0.########}（{text}）");
            return;
        }
        var restoreTo = PaperHelpers.ScaleDisplayText(_s.ScaleMode);
        _scaleUi = true;
        try { CmbScale.SelectedItem = restoreTo; }
        finally { _scaleUi = false; }
        UpdateScaleUi();
        SetStatus($"无法识别缩放「{text}」，已恢复原设置。可输入 1:12.5、25:12.5、1=12.5 或填写下方两个数字。");
    }

    private void ScaleBox_TextChanged(object? sender, TextChangedEventArgs? e)
    {
        if (_loading || _scaleUi) return;
        if (ChkFit.IsChecked == true) ChkFit.IsChecked = false;
        if (CmbScale.SelectedItem as string != JobStorage.ScaleCustom)
        { _scaleUi = true; try { CmbScale.SelectedItem = JobStorage.ScaleCustom; } finally { _scaleUi = false; } }
        UpdateScaleUi();
    }

    private void BtnSource_Click(object sender, RoutedEventArgs e)
    {
        var folder = PickFolder(this, "选择要批量打印的 dwg 文件夹", TxtSource.Text);
        if (folder != null) { TxtSource.Text = folder; StartScan(); }
    }

    private void BtnOutput_Click(object sender, RoutedEventArgs e)
    {
        var folder = PickFolder(this, "选择 PDF 输出文件夹", TxtOutput.Text);
        if (folder != null) TxtOutput.Text = folder;
    }

    private static string? PickFolder(Window owner, string title, string initial)
    {
#if NETFRAMEWORK
        using var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = title, SelectedPath = Directory.Exists(initial) ? initial : "" };
        return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
#else
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = title };
        if (Directory.Exists(initial)) dlg.InitialDirectory = initial;
        return dlg.ShowDialog(owner) == true ? dlg.FolderName : null;
#endif
    }

    private void TxtSource_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        _sheets.Clear();
        Grid.ItemsSource = null;
        TxtScanInfo.Text = "文件夹已改变，请重新扫描。";
    }

    private void CmbDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        ReloadMedia();
    }

    private void RadOutput_Checked(object sender, RoutedEventArgs e)
    {
        if (TxtMergeName == null) return;
        var mode = CurrentOutputMode();
        TxtMergeName.IsEnabled = mode == JobStorage.OutputMerge;
        UpdateOutputHint(mode);
    }

    private string CurrentOutputMode() =>
        RadPerDwg?.IsChecked == true ? JobStorage.OutputPerDwg
        : RadMerge?.IsChecked == true ? JobStorage.OutputMerge
        : JobStorage.OutputSingle;

    /// <summary>按输出方式刷新提示文字；逐图输出时另外提示有多少 dwg 与其他 dwg 同名。</summary>
    private void UpdateOutputHint(string? mode = null)
    {
        if (TxtOutputHint == null) return;
        mode ??= CurrentOutputMode();
        TxtOutputHint.Text = mode == JobStorage.OutputPerDwg
            ? "每张图框都会单独打印（同样按选中的图框打印，不会打印整个图框层）；可指定保存文件夹（每个文件夹最多放 2000 个 PDF），留空为每个文件的原图纸文件夹。"
            : mode == JobStorage.OutputMerge
                ? "把选中图框打印成一份 PDF：同一张图纸的多份出图、“打印中/已打印”版都并在同一页（例如图纸另出了一份已加区位范围标的图框）。"
                : "只打完前面勾股<工具>图下列表里捕捉到的 「打印有效图纸」。";
        if (mode == JobStorage.OutputPerDwg && _sheets.Count > 0)
        {
            var dwgs = _sheets.Select(r => r.DwgPath).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            var names = _sheets.Select(r => r.DwgName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            if (names < dwgs)
                TxtOutputHint.Text += $" 再次打印默认覆盖（同名）；勾选≥2份时 {dwgs - names} 组复制文件会自动让 PDF 带下标保留。";
        }
    }

    // ------------------------------------------------------------------ 列表编辑

    private void BtnScan_Click(object sender, RoutedEventArgs e) => StartScan();

    /// <summary>选中行上移/下移一位：按行在列表里的位置移动，不依赖 DataGrid.SelectedIndex。</summary>
    private void MoveSelection(int delta)
    {
        if (_sheets.Count == 0) { SetStatus("列表为空，无法调序。"); return; }
        var picked = Grid.SelectedItems.OfType<SheetEntry>().ToList();
        if (picked.Count == 0) { SetStatus("请先在列表里选中要调序的行（可多选）。"); return; }
        var idx = picked.Select(x => _sheets.IndexOf(x)).Where(i => i >= 0).OrderBy(i => i).ToList();
        if (idx.Count == 0) return;
        if (delta < 0 && idx[0] == 0) { SetStatus("所选的行已经在最上面。"); return; }
        if (delta > 0 && idx[^1] == _sheets.Count - 1) { SetStatus("所选的行已经在最下面。"); return; }

        foreach (var i in delta < 0 ? idx : idx.AsEnumerable().Reverse().ToList())
        {
            var r = _sheets[i];
            _sheets.RemoveAt(i);
            _sheets.Insert(i + delta, r);
        }
        Reband();
        // 刷新后选择会丢失，重选一遍。
        Grid.SelectedItems.Clear();
        foreach (var x in picked) Grid.SelectedItems.Add(x);
        PersistList();
        SetStatus($"已“{(delta < 0 ? "上移" : "下移")}”所选的 {picked.Count} 行。");
    }

    /// <summary>区带 = 连续同一 dwg 的一段；按出现顺序，每遇到新的 dwg 就切换奇偶，
    /// 并标出每段的第一行。</summary>
    private void AssignBands()
    {
        int band = 0;
        string? lastPath = null;
        foreach (var r in _sheets)
        {
            var same = lastPath != null && string.Equals(lastPath, r.DwgPath, StringComparison.OrdinalIgnoreCase);
            if (lastPath != null && !same) band ^= 1;
            r.Band = band;
            r.IsGroupStart = !same;
            lastPath = r.DwgPath;
        }
    }

    /// <summary>调序后重算一次区带并刷新表格的显示。</summary>
    private void Reband()
    {
        AssignBands();
        try { Grid.Items.Refresh(); } catch { }
    }

    private void BtnUp_Click(object sender, RoutedEventArgs e) => MoveSelection(-1);

    private void BtnDown_Click(object sender, RoutedEventArgs e) => MoveSelection(1);

    private void BtnDel_Click(object sender, RoutedEventArgs e)
    {
        var picked = Grid.SelectedItems.OfType<SheetEntry>().ToList();
        if (picked.Count == 0) { SetStatus("请先选中要删除的行。"); return; }
        if (MessageBox.Show(this, $"确定删除所选的 {picked.Count} 行？", "XN 批量布局打印",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        foreach (var r in picked) _sheets.Remove(r);
        AssignBands();
        // ItemsSource 未变（始终是 _sheets）时表格不会重读，先断开再挂上强制刷新。
        Grid.ItemsSource = null;
        Grid.ItemsSource = _sheets;
        PersistList();
        SetStatus($"已删除 {picked.Count} 行，剩 {_sheets.Count} 行。");
    }

    private void BtnClear_Click(object sender, RoutedEventArgs e)
    {
        if (_sheets.Count == 0) { SetStatus("列表已经是空的。"); return; }
        if (MessageBox.Show(this, $"确定清空这 {_sheets.Count} 行？（不影响图纸本身；重新扫描恢复。）", "XN 批量布局打印",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _sheets.Clear();
        Grid.ItemsSource = null;
        TxtScanInfo.Text = "已清空，请重新扫描。";
        try { File.Delete(JobStorage.JobPath); } catch { }
        SetStatus("列表已清空。");
    }

    private void PersistList()
    {
        CollectSettings();
        JobStorage.SaveSettings(_s);
        JobStorage.SaveJob(new PlotJob { Settings = _s, Sheets = _sheets });
    }

    // ------------------------------------------------------------------ 框选范围 / 打印

    private void BtnPick_Click(object sender, RoutedEventArgs e)
    {
        CollectSettings();
        JobStorage.SaveSettings(_s);
        if (_sheets.Count > 0)
            JobStorage.SaveJob(new PlotJob { Settings = _s, Sheets = _sheets });
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
        {
            SetStatus("没有活动的 CAD 文档，无法框选。");
            return;
        }
        if (Send2Cad("XN_BATCHPLOT_PICK "))
            Hide();
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        CommitGridEdits();
        CollectSettings();
        if (_sheets.Count == 0) { SetStatus("还没有图纸列表，请先选择目录并重新扫描。"); return; }
        if (string.IsNullOrWhiteSpace(_s.OutputFolder)) { SetStatus("请先选择 PDF 输出目录。"); return; }
        if (CmbDevice.SelectedItem == null)
        {
            if (!_envPending) RequestEnv();
            SetStatus("尚未读取打印机配置，请稍等片刻（约几秒）后再次点击打印。");
            return;
        }

        var mode = _s.Mode;
        // 单份输出时，若有图纸没有图号，先让用户确认。
        var missingNo = _sheets.Count(r => string.IsNullOrWhiteSpace(r.DrawingNo));
        if (missingNo > 0 && mode == JobStorage.OutputSingle
            && MessageBox.Show(this, $"这 {missingNo} 张图纸都会被覆盖写入 PDF。\n如果想保留上一次的结果再打一台印表，请勾「打印多个副本」。\n\n继续打印？",
                "XN 批量布局打印", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        if (mode == JobStorage.OutputMerge && string.IsNullOrWhiteSpace(_s.MergeFileName))
        { SetStatus("合并为一份 PDF 模式需要填写文件名。"); return; }

        JobStorage.SaveSettings(_s);
        JobStorage.SaveJob(new PlotJob { Settings = _s, Sheets = _sheets });
        try { File.Delete(JobStorage.ResultPath); } catch { }
        if (Send2Cad("XN_BATCHPLOT_RUN "))
        {
            SetStatus($"正在打印 {_sheets.Count} 张图纸到「{OutputModes.ModeLabel(mode)}」，请切回 CAD 查看逐图出图过程；打印过程中可随时停止。");
            Hide();
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    // ------------------------------------------------------------------ 拖放文件

    /// <summary>从拖放数据里收集 dwg：文件夹按是否包含子文件夹展开，单个文件只收 .dwg。</summary>
    private static List<string> DroppedDwgs(IDataObject? data, bool includeSubfolders)
    {
        var files = new List<string>();
        if (data?.GetData(DataFormats.FileDrop) is not string[] paths) return files;
        foreach (var raw in paths)
        {
            var p = (raw ?? "").Trim().Trim('\"');
            if (p.Length == 0) continue;
            try
            {
                if (Directory.Exists(p))
                {
                    var opt = includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                    files.AddRange(Directory.GetFiles(p, "*.dwg", opt));
                }
                else if (p.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) && File.Exists(p))
                    files.Add(p);
            }
            catch { }
        }
        return files;
    }

    private void ListArea_DragOver(object sender, DragEventArgs e)
    {
        bool ok = e.Data?.GetDataPresent(DataFormats.FileDrop) == true;
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void ListArea_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        var files = DroppedDwgs(e.Data, ChkSub.IsChecked == true);
        if (files.Count == 0)
        {
            SetStatus("这次拖进来的不是文件夹或 dwg 文件。");
            return;
        }
        // The list as shown, edits included, is saved, because XN_BATCHPLOT_ADD adds to the saved job.
        CommitGridEdits();
        PersistList();
        JobStorage.SaveJson(JobStorage.DropPath, files);
        try { File.Delete(JobStorage.ScanStatePath); } catch { }
        _scanPending = true;
        SetStatus($"正在扫描这 {files.Count} 个拖入的文件/文件夹（CAD 后台执行）…");
        Send2Cad("XN_BATCHPLOT_ADD ");
    }

    /// <summary>切回 CAD 再回到工具时：对照 CAD 端写入的设置与结果文件。</summary>
    private void RefreshAfterExternalChange()
    {
        var file = JobStorage.LoadSettings();
        if (file.HasPick)
        {
            bool changed = !_s.HasPick
                || Math.Abs(file.PickedOffsetX - _s.PickedOffsetX) > 1e-9
                || Math.Abs(file.PickedOffsetY - _s.PickedOffsetY) > 1e-9;
            if (changed)
            {
                _s = file;
                if (!string.IsNullOrWhiteSpace(_s.SourceFolder) && Directory.Exists(_s.SourceFolder))
                    StartScan();
            }
        }

        // 结果文件内容不变时不重复弹窗。
        try
        {
            if (!File.Exists(JobStorage.ResultPath)) return;
            var content = File.ReadAllText(JobStorage.ResultPath);
            var firstLine = (content.Split('\n').FirstOrDefault(l => l.StartsWith("完成：")) ?? "")
                .Replace("完成：", "完成 ");
            SetStatus("上次结果：" + firstLine);
            if (content == _lastResultSeen) return;
            _lastResultSeen = content;
            JobStorage.SaveResultSeen(content);
            MessageBox.Show(this, content.Length > 4000 ? content[..4000] + "\n…（其余内容见 批量打印_结果.txt）" : content,
                "Station 2 内部批量打印Internal - 打印结果", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch { }
    }

    private void SetStatus(string msg) => StatusText.Text = msg;

    /// <summary>滚轮先滚表格：表格已在最上/最下边时继续推动，就改为滚动整个窗口。</summary>
    private void Grid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        try
        {
            var sv = FindScrollViewer(Grid);
            if (sv == null) return;
            bool atTop = sv.VerticalOffset <= 0.5;
            bool atBottom = sv.VerticalOffset >= sv.ScrollableHeight - 0.5;
            if (e.Delta > 0 && !atTop || e.Delta < 0 && !atBottom) return;
            double step = (e.Delta > 0 ? -1 : 1) * 3 * 16;
            double to = Math.Max(0, Math.Min(Scroller.ScrollableHeight, Scroller.VerticalOffset + step));
            if (Math.Abs(to - Scroller.VerticalOffset) < 0.5) return;
            Scroller.ScrollToVerticalOffset(to);
            e.Handled = true;
        }
        catch { }
    }

    /// <summary>沿可视树向下查找第一个 ScrollViewer。</summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer sv) return sv;
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
            if (found != null) return found;
        }
        return null;
    }
}
