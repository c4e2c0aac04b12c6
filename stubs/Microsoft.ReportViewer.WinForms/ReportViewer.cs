// A plain stand-in of the report renderer: a WinForms control that keeps the settings it is given and renders nothing.
using System.Windows.Forms;

namespace Microsoft.Reporting.WinForms
{
    public enum ProcessingMode
    {
        Local
    }

    public enum ZoomMode
    {
        FullPage
    }

    public class ReportViewer : Control
    {
        public ReportViewer()
        {
            LocalReport = new LocalReport();
        }

        public event HyperlinkEventHandler Hyperlink;

        public event ExportEventHandler ReportExport;

        public LocalReport LocalReport { get; private set; }

        public ProcessingMode ProcessingMode { get; set; }

        public bool ShowBackButton { get; set; }

        public bool ShowProgress { get; set; }

        public bool ShowStopButton { get; set; }

        public bool ShowRefreshButton { get; set; }

        public int DocumentMapWidth { get; set; }

        public ZoomMode ZoomMode { get; set; }

        /// <summary>
        /// Drops the report with its path, parameters, data sources and export list.
        /// </summary>
        public void Reset()
        {
            LocalReport = new LocalReport();
        }

        public void RefreshReport()
        {
        }
    }
}
