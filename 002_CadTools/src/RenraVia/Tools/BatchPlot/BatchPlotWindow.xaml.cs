/*
 * Holds the window's shared state: settings, printer catalog, poll timer and the pending flags
 * PollOnce checks.
 */
using System.Windows;
using System.Windows.Threading;
using CadTools;

namespace RenraVia.Tools.BatchPlot
{
    public partial class BatchPlotWindow : Window
    {
        PlotSettings2 _s = new();
        DeviceCatalog? _env;
        DispatcherTimer _poll;
        bool _envPending;
        bool _scanPending;
    }
}
