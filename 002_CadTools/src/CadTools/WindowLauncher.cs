/*
 * Opens three modeless WPF windows inside AutoCAD (a main window, an alias toolbar and a batch
 * plot window) and appends timestamped lines to a log file under roaming AppData. Each window is
 * held in its own static field, so a repeated command brings back the open instance instead of
 * making a second one. A Closed handler clears the field so the next call builds a fresh window.
 * Each Show method first checks AppInfo.B() and returns at once when it is false. AutoCAD's
 * ShowModelessWindow is tried first, with a plain Show as the fallback when it throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Licensing;
using RenraVia;
namespace CadTools
{
    /// <summary>
    /// Opens the panel's modeless windows inside AutoCAD.
    /// </summary>
    public static class WindowLauncher
    {
        /// <summary>
        /// Each field holds the single live instance of its window; it is null before the first
        /// open and again after that window's Closed event.
        /// </summary>
        private static MainWindow _win;
        private static AliasToolbarWindow _hk;
        private static RenraVia.Tools.BatchPlot.BatchPlotWindow _bp;

        private static string LogPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenraVia", "panel.log");

        public static void WriteLog(string msg)
        {
            // Logging failures are swallowed, so a locked or unwritable log file never interrupts
            // a command.
            try
            {
                // AppendAllText does not create folders, so the RenraVia folder under roaming
                // AppData is made first.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\r\n");
            }
            catch { }
        }

        public static string GetLogPath() => LogPath;

        /// <summary>
        /// True when the host process name begins with "acad", compared case-insensitively; nothing
        /// in this class reads it.
        /// </summary>
        public static bool HasUi =>
            Process.GetCurrentProcess().ProcessName.StartsWith("acad", StringComparison.OrdinalIgnoreCase);

        public static void ShowMainWindow()
        {
            if (!AppInfo.B()) return;
            // A window that is loaded but hidden is shown again rather than rebuilt, so its
            // current state is kept.
            if (_win != null && _win.IsLoaded)
            {
                if (!_win.IsVisible) _win.Show();
                _win.Activate();
                return;
            }
            _win = new MainWindow();
            // Clearing the field on close lets the next call create a new window, since a closed
            // WPF window cannot be shown again.
            _win.Closed += (s, e) => _win = null;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_win);
            }
            catch
            {
                // Unlike the other two launchers, this fallback assigns no AutoCAD owner before
                // showing the window.
                _win.Show(); // fallback
            }
            // The reload runs only when a new main window is created, because reactivation returns
            // earlier, and any failure in it is ignored.
            try { BundleLoader.ReloadPanel(); }
            catch { }
        }

        public static void ShowHotkeyWindow()
        {
            if (!AppInfo.B()) return;
            try
            {
                WriteLog("XNHUB 命令开始执行");
                // Unlike the other launchers, an existing toolbar is only activated here and is
                // not re-shown if it is hidden.
                if (_hk != null && _hk.IsLoaded)
                {
                    WriteLog("工具集窗口已存在，正在激活");
                    _hk.Activate();
                    return;
                }
                _hk = new AliasToolbarWindow();
                _hk.Closed += (s, e) => _hk = null;
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_hk);
                    WriteLog("已调用 ShowModelessWindow");
                }
                catch (System.Exception ex)
                {
                    WriteLog("XNHUB ShowModelessWindow 失败 → 改用 Show+owner: " + ex.GetType().Name + ": " + ex.Message);
                    // fallback: Show + assign owner (keeps the window on top of AutoCAD)
                    try
                    {
                        // Making AutoCAD's main window the owner keeps the toolbar above AutoCAD,
                        // so it is assigned before Show. If the assignment fails, the window still
                        // opens without an owner.
                        new System.Windows.Interop.WindowInteropHelper(_hk).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                        WriteLog("owner 已赋值");
                    }
                    catch (System.Exception ex2) { WriteLog("owner 赋值 失败: " + ex2.Message); }
                    _hk.Show(); WriteLog("已调用 Show()");
                }
                WriteLog("XNHUB 返回: IsVisible=" + _hk.IsVisible);
            }
            catch (System.Exception ex)
            {
                WriteLog("XNHUB 异常: " + ex);
                // Any failure, including one thrown while building the window, is logged with its
                // full text and shown to the user in a message box rather than passed up to
                // AutoCAD.
                System.Windows.MessageBox.Show("功能菜单启动失败：" + ex, "XNP工具集", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        public static void ShowBatchPlotWindow()
        {
            if (!AppInfo.B()) return;
            try
            {
                WriteLog("XNPLOT 批量打印命令开始执行");
                if (_bp != null && _bp.IsLoaded)
                {
                    if (!_bp.IsVisible) _bp.Show();
                    _bp.Activate();
                    return;
                }
                _bp = new RenraVia.Tools.BatchPlot.BatchPlotWindow();
                _bp.Closed += (s, e) => _bp = null;
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_bp);
                    WriteLog("已调用 ShowModelessWindow");
                }
                catch (System.Exception ex)
                {
                    WriteLog("XNPLOT ShowModelessWindow 失败 → 改用 Show+owner: " + ex.GetType().Name + ": " + ex.Message);
                    // This is the same owner fallback as for the toolbar, but a failure here is
                    // silently ignored.
                    try { new System.Windows.Interop.WindowInteropHelper(_bp).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
                    _bp.Show();
                }
                WriteLog("XNPLOT 返回: IsVisible=" + _bp.IsVisible);
            }
            catch (System.Exception ex)
            {
                WriteLog("XNPLOT 异常: " + ex);
                System.Windows.MessageBox.Show("批量打印启动失败：" + ex, "XNP工具集", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
