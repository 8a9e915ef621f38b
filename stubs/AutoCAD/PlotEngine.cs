// Stand-in for Autodesk.AutoCAD.PlottingServices.PlotEngine, a plot device: plots a validated layout
// to a PDF file through iTextSharp, one blank page of the sheet's paper size per document. Nothing
// is drawn on the page; no job reads it.
using System;
using System.IO;
using iTextSharp.text.pdf;

namespace Autodesk.AutoCAD.PlottingServices
{
    public sealed class PlotEngine : IDisposable
    {
        private const double Pt = 72 / 25.4;
        private bool _plotting;
        private PlotInfo _info;
        private string _file;
        private iTextSharp.text.Document _pdf;
        private PdfWriter _writer;

        public void BeginPlot(object plotProgressDialog, object parameters)
        {
            if (_plotting) throw new InvalidOperationException("eInvalidPlotState");
            _plotting = true;
        }

        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            if (!_plotting || _info != null) throw new InvalidOperationException("eInvalidPlotState");
            if (!plotInfo.IsValidated) throw new InvalidOperationException("eInvalidPlotInfo: not validated");
            if (!plotToFile || string.IsNullOrEmpty(fileName)) throw new InvalidOperationException("eInvalidInput: the stand-in plots only to files");
            _info = plotInfo;
            _file = fileName;
        }

        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters)
        {
            if (_info == null || _pdf != null) throw new InvalidOperationException("eInvalidPlotState");
            var paper = _info.ValidatedSettings.PaperMm;
            _pdf = new iTextSharp.text.Document(new iTextSharp.text.Rectangle((float)(paper.X * Pt), (float)(paper.Y * Pt)), 0, 0, 0, 0);
            _writer = PdfWriter.GetInstance(_pdf, new FileStream(_file, FileMode.Create));
            _pdf.Open();
            _writer.PageEmpty = false;
        }

        /// <summary>
        /// AutoCAD's engine renders the layout's entities between these calls; in this stub both
        /// bodies are empty, so nothing is added to the page opened by BeginPage.
        /// </summary>
        public void BeginGenerateGraphics(object parameters) { }

        public void EndGenerateGraphics(object parameters) { }

        public void EndPage(object parameters) { }

        public void EndDocument(object parameters)
        {
            _pdf?.Close();
            _pdf = null; _writer = null; _info = null;
        }

        public void EndPlot(object parameters)
        {
            EndDocument(null);
            _plotting = false;
        }

        public void Dispose() => EndPlot(null);
    }
}
