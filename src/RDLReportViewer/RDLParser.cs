/*
 * Keeps the report path passed to its constructor in a private field.
 */
using System.Xml.XPath;

using System.Windows.Controls;

using RaltaBex.Global;
using RaltaBex.Database;

namespace RaltaBex.RDLReportViewer
{
    class RDLParser
    {
        private string reportPath;

        #region Construtor
        public RDLParser(string reportPath)
        {
            this.reportPath = reportPath;
        }
        #endregion
    }
}
