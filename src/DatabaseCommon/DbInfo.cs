using System.IO;
using System.Xml.Linq;

namespace DatabaseCommon
{
    /// <summary>
    /// Reads the project's database information file, DBINFO.TXT in the project folder, which the
    /// evaluation writes beside the database backup:
    /// <code>
    /// &lt;DbInfo&gt;
    ///   &lt;Server&gt;
    ///     &lt;Info&gt;(LocalDB)\MSSQLLocalDB_EEV12&lt;/Info&gt;
    ///     &lt;Location&gt;LOCAL&lt;/Location&gt;
    ///     &lt;Version&gt;13.0.4001.0&lt;/Version&gt;
    ///     &lt;Port&gt;1433&lt;/Port&gt;
    ///   &lt;/Server&gt;
    ///   &lt;Database&gt;
    ///     &lt;Name&gt;PROJECT_SCENARIO&lt;/Name&gt;
    ///     &lt;DataFileName&gt;PROJECT_SCENARIO&lt;/DataFileName&gt;
    ///     &lt;LogFileName&gt;PROJECT_SCENARIO_LOG&lt;/LogFileName&gt;
    ///   &lt;/Database&gt;
    /// &lt;/DbInfo&gt;
    /// </code>
    /// File names are kept without their extensions. Every getter reads the file as it is at that
    /// moment; a missing file or element gives an empty string.
    /// </summary>
    public class DbInfo
    {
        /// <summary>
        /// Full path of the information file.
        /// </summary>
        public readonly string _dbInfo;

        public DbInfo(string projectPath)
        {
            _dbInfo = Path.Combine(projectPath ?? string.Empty, "DBINFO.TXT");
        }

        public string GetDatabaseName()
        {
            return GetValue("Database", "Name");
        }

        public string GetDataFileName()
        {
            return GetValue("Database", "DataFileName");
        }

        public string GetDataLogFileName()
        {
            return GetValue("Database", "LogFileName");
        }

        public string GetServerInfo()
        {
            return GetValue("Server", "Info");
        }

        public string GetServerLocation()
        {
            return GetValue("Server", "Location");
        }

        public string GetVersion()
        {
            return GetValue("Server", "Version");
        }

        public string GetPortNumber()
        {
            return GetValue("Server", "Port");
        }

        /// <summary>
        /// Writes value into the element under parent, adding the element where it is missing.
        /// </summary>
        public void ReplaceValueInXML(string element, string value, string parent)
        {
            if (!File.Exists(_dbInfo))
                return;

            XDocument document = XDocument.Load(_dbInfo);
            XElement parentElement = document.Root.Element(parent);
            if (parentElement == null)
            {
                parentElement = new XElement(parent);
                document.Root.Add(parentElement);
            }
            parentElement.SetElementValue(element, value);
            document.Save(_dbInfo);
        }

        private string GetValue(string parent, string element)
        {
            if (!File.Exists(_dbInfo))
                return string.Empty;

            XElement value = XDocument.Load(_dbInfo).Root.Element(parent)?.Element(element);
            return value == null ? string.Empty : value.Value.Trim();
        }
    }
}
