// A plain stand-in of the report renderer: the local report keeps its path, parameters and data sources and renders nothing.
using System.Collections.Generic;
using System.Xml;

namespace Microsoft.Reporting.WinForms
{
    public class LocalReport
    {
        private readonly RenderingExtension[] _renderingExtensions =
        {
            new RenderingExtension("EXCELOPENXML", "Excel"),
            new RenderingExtension("WORDOPENXML", "Word"),
            new RenderingExtension("PDF", "PDF")
        };
        private readonly List<ReportParameter> _parameters = new List<ReportParameter>();

        public LocalReport()
        {
            DataSources = new ReportDataSourceCollection();
        }

        public event SubreportProcessingEventHandler SubreportProcessing;

        public string ReportPath { get; set; }

        public bool EnableExternalImages { get; set; }

        public bool EnableHyperlinks { get; set; }

        public ReportDataSourceCollection DataSources { get; private set; }

        /// <summary>
        /// The parameters that the RDL file at ReportPath declares, by the Name of each
        /// ReportParameter element.
        /// </summary>
        public ReportParameterInfoCollection GetParameters()
        {
            var document = new XmlDocument();
            document.Load(ReportPath);
            var infos = new List<ReportParameterInfo>();
            foreach (XmlElement element in document.GetElementsByTagName("ReportParameter", document.DocumentElement.NamespaceURI))
            {
                infos.Add(new ReportParameterInfo(element.GetAttribute("Name")));
            }
            return new ReportParameterInfoCollection(infos);
        }

        public void SetParameters(IEnumerable<ReportParameter> parameters)
        {
            _parameters.AddRange(parameters);
        }

        public RenderingExtension[] ListRenderingExtensions()
        {
            return _renderingExtensions;
        }

        public byte[] Render(string format)
        {
            return new byte[0];
        }
    }
}
