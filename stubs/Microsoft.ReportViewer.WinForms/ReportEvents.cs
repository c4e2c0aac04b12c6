// A plain stand-in of the report renderer: the events its viewer and local report declare.
using System.Collections.Generic;
using System.ComponentModel;

namespace Microsoft.Reporting.WinForms
{
    public delegate void HyperlinkEventHandler(object sender, HyperlinkEventArgs e);

    public delegate void ExportEventHandler(object sender, ReportExportEventArgs e);

    public delegate void SubreportProcessingEventHandler(object sender, SubreportProcessingEventArgs e);

    public class HyperlinkEventArgs : CancelEventArgs
    {
        internal HyperlinkEventArgs(string hyperlink)
        {
            Hyperlink = hyperlink;
        }

        public string Hyperlink { get; private set; }
    }

    public class ReportExportEventArgs : CancelEventArgs
    {
        internal ReportExportEventArgs(RenderingExtension extension)
        {
            Extension = extension;
        }

        public RenderingExtension Extension { get; private set; }
    }

    public class SubreportProcessingEventArgs : System.EventArgs
    {
        internal SubreportProcessingEventArgs(IList<string> dataSourceNames)
        {
            DataSourceNames = dataSourceNames;
            DataSources = new ReportDataSourceCollection();
        }

        public IList<string> DataSourceNames { get; private set; }

        public ReportDataSourceCollection DataSources { get; private set; }
    }
}
