// A plain stand-in of the report renderer: the parameters, data sources and export formats that a local report holds.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Microsoft.Reporting.WinForms
{
    /// <summary>
    /// Unlike ReportViewer's RenderingExtension, this stub exposes no Visible property.
    /// </summary>
    public class RenderingExtension
    {
        private bool m_isVisible;

        internal RenderingExtension(string name, string localizedName)
        {
            Name = name;
            LocalizedName = localizedName;
            m_isVisible = true;
        }

        public string Name { get; private set; }

        public string LocalizedName { get; private set; }
    }

    public class ReportParameter
    {
        public ReportParameter()
        {
            Values = new StringCollection();
        }

        public string Name { get; set; }

        public StringCollection Values { get; private set; }
    }

    public class ReportParameterInfo
    {
        internal ReportParameterInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class ReportParameterInfoCollection : ReadOnlyCollection<ReportParameterInfo>
    {
        internal ReportParameterInfoCollection(IList<ReportParameterInfo> infos)
            : base(infos)
        {
        }
    }

    public class ReportDataSource
    {
        public ReportDataSource(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    public class ReportDataSourceCollection : Collection<ReportDataSource>
    {
    }
}
