/*
 * Holds settings and loaded report data shared by the whole program through one lazily created
 * instance, and runs the database queries behind the report trees and report grids. Directory
 * properties read registry values under InstallDirKey and cache the first non-empty result;
 * setting ProjectPath clears the cached project name, scenario name and reports directory so they
 * are derived again. The tree methods open a DatabaseHelper, read rows, close it, insert the rows
 * into a StandardTrie and return the root's children. LoadReportData reads a template name, takes
 * the query out of the RDL file and stores the result tables in SelectedReportDataTables under
 * keys of the form id_n, which callers read after the load.
 */
using RaltaBex.Database;
using RaltaBex.Global;
using RaltaBex.RDLReportViewer;
using RaltaBex.Utility;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;

namespace RaltaBex.Global
{
    /// <summary>
    /// Singleton class to share data between pages.
    /// </summary>
    public class GlobalDataSingleton
    {
        /// <summary>
        /// The one instance; it stays null until the first GetInstance call.
        /// </summary>
        private static GlobalDataSingleton _instance;

        #region Private fields

        /// <summary>
        /// This is a full key name that starts with the hive, which is the form Registry.GetValue
        /// in PAGESIZE expects.
        /// </summary>
        private const string _strBaseRegRoot = "HKEY_CURRENT_USER\\Software\\BelneLia\\Aspen Icarus Products\\";
        private const int _commandLineMax = 6;
        private string _installDirKey = string.Empty;
        /// <summary>
        /// LoadReportData passes this to DatabaseFactories to pick both the connection string and
        /// the provider factory.
        /// </summary>
        private string _databaseType = "SQLSERVER";
        /// <summary>
        /// This field initializer runs when the singleton is constructed, so it captures the
        /// current directory at the first GetInstance call.
        /// </summary>
        private string _appPath = System.Environment.CurrentDirectory;
        
        /// <summary>
        /// A null or empty value means ReportsDatabaseDir is built again on its next read.
        /// </summary>
        private string _reportsDatabaseDir;
        private string _projectPath;
        private string _inputFileType;
        private string _productName;
        private string _importType;
        private string _runType;
        private string _databasedir;
        private string _trendingDatabaseDir;
        private string _exceltemplatedir;
        private string _standardreportdir;
        /// <summary>
        /// Empty means not yet split from ProjectPath; ProjectName and ScenarioName test for empty
        /// before splitting.
        /// </summary>
        private string _projectname = string.Empty;
        private string _scenarioname = string.Empty;
        /// <summary>
        /// Zero means not loaded yet, so PAGESIZE reads the registry on its next read, including
        /// after a setter writes zero.
        /// </summary>
        private int _pageSize = 0;

        private bool _isCheckQueriesSelected = true;
        private string _reportType = "Standard";
        
        // Report Viewer variables
        public RDLReportViewer.RDLReportViewer _RDLReportViewer;
        public ShowManagementRptForm _ShowManagementRptForm;

        #endregion

        /// <summary>
        /// Loaded report data tables by report id and chunk number
        /// </summary>
        public Dictionary<string, DataTable> SelectedReportDataTables = new Dictionary<string, DataTable>();

        /// <summary>
        /// The constructor is private, so instances come only from GetInstance.
        /// </summary>
        private GlobalDataSingleton()
        {
        }

        /// <summary>
        /// Returns the single instance.
        /// </summary>
        public static GlobalDataSingleton GetInstance()
        {
            // The instance is created on the first call; every later call returns that same
            // object.
            if (_instance == null)
            {
                _instance = new GlobalDataSingleton();
            }
            return _instance;
        }

        /// <summary>
        /// Base Registry Root
        /// </summary>
        public string InstallDirKey
        {

            get
            {
                if (string.IsNullOrEmpty(_installDirKey))
                {
                    // The resulting key ends with a backslash and is built once, then reused by
                    // every registry lookup.
                    _installDirKey = _strBaseRegRoot + "40.0" + "\\Reporter\\InstallDir\\";
                }
                return _installDirKey;
            }
        }

        /// <summary>
        /// Database type  SQLSERVER/SQLITE
        /// </summary>
        public string DatabaseType
        {
            get { return _databaseType; }
            set { _databaseType = value; }
        }

        /// <summary>
        /// Application exe path
        /// </summary>
        public string ApplicationPath
        {
            get { return _appPath; }
            set { _appPath = value; }
        }
        /// <summary>
        /// Reports Database Dir
        /// </summary>
        public string ReportsDatabaseDir
        {
            get
            {
                if (string.IsNullOrEmpty(_reportsDatabaseDir))
                {
                    // Example: a registry value "C:\Rep\", project "P" and scenario "S" give
                    // "C:\Rep\\P\S", and the Replace collapses the doubled separator to
                    // "C:\Rep\P\S". A missing registry value formats as empty, and the built
                    // result stays cached until ProjectPath or this setter changes it.
                    _reportsDatabaseDir =string.Format("{0}\\{1}\\{2}",  RegistryHelper.GetValue(InstallDirKey, "ReportsDatabaseDir", null) , ProjectName,  ScenarioName).Replace("\\\\","\\");
                }
                return _reportsDatabaseDir;
            }
            // Assigning null or empty makes the getter rebuild the path on its next read.
            set { _reportsDatabaseDir = value; }
        }


        /// <summary>
        /// Project Path - Command Line Paramater[1]
        /// </summary>
        public string ProjectPath
        {
            get { return _projectPath; }
            set 
            { 
                // Clearing the cached names forces ProjectName and ScenarioName to re-split the
                // new path on next read, and ReportsDatabaseDir to be built from them again.
                _projectPath = value;
                _projectname = string.Empty;
                _scenarioname = string.Empty;
                _reportsDatabaseDir = null;
            }
        }

        /// <summary>
        /// Input File Type like APW,ACS,EDB
        /// </summary>
        public string InputFileType
        {
            get { return _inputFileType; }
            set { _inputFileType = value; }
        }

        /// <summary>
        /// ICARUS,LCUA,ACCE,ACBR,APCHE,EQO
        /// </summary>
        public string ProductName
        {
            get { return _productName; }
            set { _productName = value; }
        }

        /// <summary>
        /// EBALANCE_DIRECT,ASPEN_EDB,APEA_EDB,EBALANCE_PHASE
        /// </summary>
        public string ImportType
        {
            get { return _importType; }
            set { _importType = value; }
        }

        /// <summary>
        /// ALLPRODUCTS,EQBATCH,KBASE,RUN_MANAGER
        /// </summary>
        public string RunType
        {
            get { return _runType; }
            set { _runType = value; }
        }

        /// <summary>
        /// Database Dir from registry
        /// </summary>
        public string DatabaseDir
        {
            get
            {
                if (string.IsNullOrEmpty(_databasedir))
                {
                    // The registry is read only while the cache is empty, so a value missing from
                    // the registry is looked up again on every access.
                    _databasedir = RegistryHelper.GetValue(InstallDirKey, "DatabaseDir", null);
                }
                return _databasedir;
            }
            set { _databasedir = value; }
        }
        /// <summary>
        /// Trending Database Dir from registry
        /// </summary>
        public string TrendingDatabaseDir
        {
            get
            {
                if (string.IsNullOrEmpty(_trendingDatabaseDir))
                {
                    _trendingDatabaseDir = RegistryHelper.GetValue(InstallDirKey, "TrendingDatabaseDir", null);
                }
                return _trendingDatabaseDir;
            }
            set { _trendingDatabaseDir = value; }
        }


        /// <summary>
        /// Excel Template Dir from registry
        /// </summary>
        public string ExcelTemplateDir
        {
            get
            {
                if (string.IsNullOrEmpty(_exceltemplatedir))
                {
                    _exceltemplatedir = RegistryHelper.GetValue(InstallDirKey, "ExcelTemplateDir", null);
                }
                return _exceltemplatedir;
            }
            set { _exceltemplatedir = value; }
        }

        /// <summary>
        ///  Standard Report Dir from registry
        /// </summary>
        public string StandardReportDir
        {
            get
            {
                if (string.IsNullOrEmpty(_standardreportdir))
                {
                    // The result is joined directly with a template name and ".RDL" in
                    // GetUniqueReportName and LoadReportData, so the stored value needs its
                    // trailing separator.
                    _standardreportdir = RegistryHelper.GetValue(InstallDirKey, "StadardReportDir", null);
                }
                return _standardreportdir;
            }
            set { _standardreportdir = value; }
        }

        /// <summary>
        /// Project name from the project path
        /// </summary>
        public string ProjectName
        {
            get
            {
                if (string.IsNullOrEmpty(_projectname))
                {
                    if (!string.IsNullOrEmpty(ProjectPath))
                    {
                        // Example: "C:\Proj\Alpha\Base\" splits to [C:, Proj, Alpha, Base], giving
                        // project "Alpha" and scenario "Base"; empty entries from doubled or
                        // trailing backslashes are dropped.
                        List<string> paths = ProjectPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        // With fewer than two segments both names stay empty, so the path is split
                        // again on each read.
                        if (paths.Count > 1)
                        {
                            // Both fields are set together, so reading either property also fills
                            // the other.
                            _projectname = paths[paths.Count - 2];
                            _scenarioname = paths[paths.Count - 1];
                        }
                    }
                }
                return _projectname;
            }
        }

        /// <summary>
        /// Scenario name from the project path
        /// </summary>
        public string ScenarioName
        {
            get
            {
                if (string.IsNullOrEmpty(_scenarioname))
                {
                    if (!string.IsNullOrEmpty(ProjectPath))
                    {
                        // This uses the same split as ProjectName, so both properties agree on
                        // which segments they take.
                        List<string> paths = ProjectPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        if (paths.Count > 1)
                        {
                            _projectname = paths[paths.Count - 2];
                            _scenarioname = paths[paths.Count - 1];
                        }
                    }
                }
                return _scenarioname;
            }
        }

        /// <summary>
        /// Command-line argument check property
        /// </summary>
        public bool IsCheckQueriesSelected
        {
            get { return _isCheckQueriesSelected; }
            set { _isCheckQueriesSelected = value; }
        }

        /// <summary>
        /// PAGESIZE for the number of rows to load for selected reports
        /// </summary>
        public int PAGESIZE
        {
            get
            {
                // Registry.GetValue returns the default when the value name is absent and null
                // when the key is absent; the "as int?" also turns a non-integer value into null,
                // so every one of these cases ends at 500000.
                if (_pageSize == 0)
                    _pageSize = (Registry.GetValue( InstallDirKey, "PageSize",  500000) as int?) ?? 500000;
                return _pageSize;
            }
            set { _pageSize = value; }
        }

        /// <summary>
        /// Selected Report Type
        /// </summary>
        public string ReportType
        {
            get { return _reportType; }
            set { _reportType = value; }
        }
       
        /// <summary>
        /// No of user command-line arguments
        /// </summary>
        public int CommandLineMax
        {
            get { return _commandLineMax; }
        }



        /// <summary>
        /// Returns the reports collection based on Report Type
        /// </summary>
        public ObservableCollection<TreeViewModel> GetReportsCollectionByType(string sReportType)
        {
            // If the adapter does not open, this empty table yields an empty collection.
            DataTable resultTable = new DataTable();
            String sReportSmallType = String.Empty;

            // "Management" goes to a separate path with no product filter. An unknown type leaves
            // the filter empty and passes it to GetReportsTableByType as is.
            switch (sReportType)
            {
                case "Standard":
                    // ImportType sits inside a quoted literal, so its quotes are doubled first.
                    sReportSmallType = string.Format(" Type= 'Crystal' and ImportType='{0}'", EscapeSqlLiteral(ImportType));
                    break;
                case "Management":
                    return GetManagementReportsCollection();
                case "Excel":
                    sReportSmallType = string.Format(" Type= 'Excel' and ImportType='{0}'", EscapeSqlLiteral(ImportType));
                    break;
                case "Updates On Demand":
                    sReportSmallType = " Type= 'Uod'";
                    break;
                default:
                    break;
            }

            DatabaseHelper _dbHelper = new DatabaseHelper();
            if (_dbHelper.OpenAdapter())
            {
                resultTable = _dbHelper.GetReportsTableByType(sReportSmallType);
                _dbHelper.CloseAdapter();
            }


            StandardTrie tree = new StandardTrie();

            foreach (DataRow row in resultTable.Rows)
            {
                // Column 3 holds comma-separated codes. Example: "3,M" gives ["3","M"]; Contains
                // matches whole entries, so "3" matches but "13" would not.
                var datasmallList = row[3].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                // A row is inserted at most once, by the first branch that matches. Rows that
                // match no code/product pair are left out, and product names are compared
                // case-sensitively. Example: codes "M" with ProductName "IPM" are inserted by the
                // second branch.
                if (datasmallList.Contains("3") && (ProductName == "ACCE" || ProductName == "Kbase"))    //Capital Cost Datasmall ID 
                {
                    tree.Insert(row[0].ToString(), row[1].ToString(), row[2].ToString());
                }
                else if (datasmallList.Contains("M") && (ProductName == "AICE" || ProductName == "IPM"))//Management Report 
                {
                    tree.Insert(row[0].ToString(), row[1].ToString(), row[2].ToString());
                }
                else if (datasmallList.Contains("E") && (ProductName == "APEA" || ProductName == "IPE"))//Economic Report 
                {
                    tree.Insert(row[0].ToString(), row[1].ToString(), row[2].ToString());
                }

            }
            // The root node itself is not returned, only its children, which are the top-level
            // entries of the tree.
            return tree.GetRoot().Children;
        }

        /// <summary>
        /// Returns the Managment reports collection.
        /// </summary>
        public ObservableCollection<TreeViewModel> GetManagementReportsCollection()
        {
            DataTable resultTable = new DataTable();
            DatabaseHelper _dbHelper = new DatabaseHelper();
            if (_dbHelper.OpenAdapter())
            {
                // Unlike GetReportsCollectionByType, every row returned for the ImportType is
                // inserted, with no code or product filter.
                resultTable = _dbHelper.GetManagementReportsTable(ImportType);
                _dbHelper.CloseAdapter();
            }

            StandardTrie tree = new StandardTrie();

            foreach (DataRow row in resultTable.Rows)
            {
                tree.Insert(row[0].ToString(), row[1].ToString(), row[2].ToString());
            }
            return tree.GetRoot().Children;
        }

        /// <summary>
        /// Returns the Management Reports data.
        /// </summary>
        public DataTable GetManagementReportsData(string sID)
        {
            // An empty table is returned when the adapter does not open, when no SQL is stored for
            // the id, or when an exception is shown.
            DataTable resultTable = new DataTable();
            DatabaseHelper _dbHelper = new DatabaseHelper();
            try
            {
                string sData = string.Empty;
                if (_dbHelper.OpenAdapter())
                {
                    // The SQL text is looked up by report id; an empty result means there is
                    // nothing to run.
                    sData = _dbHelper.getSQLStr(sID);
                    if (!string.IsNullOrEmpty(sData))
                    {
                        // A failed query has shown its error and given null; the grid and the
                        // export then get an empty table.
                        resultTable = _dbHelper.GetManagementReportsDataTable(sData) ?? resultTable;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is shown and the caller still receives the empty table.
                MessageBox.Show(ex.Message, "RaltaBex", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                // CloseAdapter runs on every path, including when OpenAdapter returned false.
                _dbHelper.CloseAdapter();
            }
            return resultTable;
        }

        /// <summary>
        /// Returns the array of format values of Management report.
        /// </summary>
        public string[] GetFormatArray(string sID)
        {
            // Callers must handle null, which comes back when the adapter does not open, when no
            // format string is stored, or when an exception is swallowed.
            string[] formats = null;
            DatabaseHelper helper = new DatabaseHelper();
            try
            {
                if (helper.OpenAdapter())
                {
                    string sFormat = helper.getfStr(sID);
                    if (string.IsNullOrEmpty(sFormat))
                        return formats;
                    // "#," is swapped for a placeholder so the comma inside a thousands format
                    // does not split it. Example: "'#,##0','0.00'" becomes ["'@##0'", "'0.00'"],
                    // then each entry is restored to "'#,##0'" and stripped to "#,##0" and "0.00".
                    formats = sFormat.Replace("#,", "@").Split(new string[] { "," }, StringSplitOptions.None);
                    for (int i = 0; i < formats.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(formats[i]))
                        {
                            formats[i] = formats[i].Replace("@", "#,");
                            int len = formats[i].Length;
                            // Strips the first and last character, the quotes around each format;
                            // an entry of length 1 has no format and becomes empty.
                            formats[i] = len > 1 ? formats[i].Substring(1, len - 2) : string.Empty;
                        }
                    }
                }
            }
            catch
            { }
            finally
            {
                helper.CloseAdapter();
            }
            return formats;
        }

        /// <summary>
        /// Return Selected(Checked) report's id and name.
        /// </summary>
        /// <param name="reportType"> Standard,Management,Excel,Updates On Demand</param>
        /// <param name="itemsCollection">Tree items collection</param>
        /// <returns></returns>
        public List<KeyValuePair<string, string>> GetSelectedNodesIdsAndNames(string reportType, ObservableCollection<TreeViewModel> itemsCollection)
        {
            // The tree is walked depth first, and the pairs come out in tree order.
            List<KeyValuePair<string, string>> keyValuePairs = new List<KeyValuePair<string, string>>();

            if (itemsCollection == null)
                return keyValuePairs;

            foreach (TreeViewModel item in itemsCollection)
            {
                // Only checked leaves are collected. A node with children is always searched,
                // whatever its own check state, and an unchecked leaf recurses into an empty
                // collection and adds nothing.
                if (item.Children.Count == 0 && item.IsChecked == true)
                {
                    if (String.Equals(reportType, "Standard", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // An empty unique name means there is no record or no template file, so
                        // the report is skipped.
                        string sUniqName = GetUniqueReportName(item.Id);
                        if (!string.IsNullOrEmpty(sUniqName))
                            keyValuePairs.Add(new KeyValuePair<string, string>(item.Id, sUniqName));
                    }
                    else
                    {
                        // For types other than Standard, the tree's own name is used as the value.
                        keyValuePairs.Add(new KeyValuePair<string, string>(item.Id, item.Name));
                    }
                }
                else
                {
                    keyValuePairs.AddRange(GetSelectedNodesIdsAndNames(reportType, item.Children));
                }
            }
            return keyValuePairs;
        }

        /// <summary>
        /// Retrns unique Name for the crystal Report
        /// </summary>
        private string GetUniqueReportName(string id)
        {
            // Index 0 is the name returned to the caller; index 1 is the template file's base name
            // under StandardReportDir.
            string[] names = new string[] { string.Empty, string.Empty };
            DatabaseHelper helper = new DatabaseHelper();
            if (helper.OpenAdapter())
            {
                names = helper.getReportName(id);
                helper.CloseAdapter();
                // When no record is found, both names come back empty and the method returns
                // without a message.
                if (string.IsNullOrEmpty(names[0]) && string.IsNullOrEmpty(names[1]))
                    return string.Empty;
            }

            // If the adapter did not open, both names stay empty and the template is not found.
            if (!File.Exists(StandardReportDir + names[1] + ".RDL"))
            {
                MessageBox.Show(string.Format("Template file '{0}' not found.", StandardReportDir + names[1] + ".RDL") + System.Environment.NewLine + System.Environment.NewLine + "This report will not be generated.", "RaltaBex", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return string.Empty;
            }
            // A non-empty result means the template file exists on disk.
            return names[0];
        }

        /// <summary>
        /// Loads Report data after parsing report Query
        /// </summary>
        public void LoadReportData(string id)
        {
            string TemplName = string.Empty;
            string ReportPath = string.Empty;
            
            // The adapter targets the reports database of the current DatabaseType; if Open fails,
            // nothing is loaded, no message is shown and earlier tables are kept.
            DatabaseAdapter _adapter = new DatabaseAdapter(DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType).CreateConnectionString(DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType).ReportsDatabaseName), DatabaseFactories.GetFactory(GlobalDataSingleton.GetInstance().DatabaseType));

            if (_adapter.Open())
            {
                try
                {
                    // The id is placed inside a quoted literal, so its quotes are doubled.
                    string strSQl = string.Format("SELECT TemplName FROM [Stored Reports] WHERE ID= '{0}' AND TYPE='Crystal'", EscapeSqlLiteral(id));

                    // ExecuteScalar returning null (no matching row) throws here and is shown by
                    // the catch.
                    TemplName = _adapter.ExecuteScalar(strSQl).ToString();
                    // The return still passes through the finally block, so the adapter is closed.
                    if (string.IsNullOrEmpty(TemplName))
                        return;

                    ReportPath = StandardReportDir + TemplName + ".RDL";
                    if (string.IsNullOrEmpty(ReportPath))
                        return;

                    // This runs before old chunks are removed, so a missing or malformed RDL file
                    // throws and leaves the earlier data for this id untouched.
                    strSQl = GetQueryFromReport(ReportPath);
                    // Chunks of an earlier load of this report are dropped, so a reload that gives
                    // fewer chunks leaves none of the old ones behind.
                    foreach (string chunkKey in SelectedReportDataTables.Keys.Where(key => key.StartsWith(id + "_")).ToList())
                        SelectedReportDataTables.Remove(chunkKey);
                    // The key index starts at 0, so a single table is stored as id_0 and chunks as
                    // id_1 onward. Example: id "R7" with three chunks gives "R7_1", "R7_2" and
                    // "R7_3"; otherwise it gives "R7_0".
                    int i = 0;
                    // Only this PostProcedure value selects the chunked load. A null result from
                    // ExecuteScalar throws on ToString and is reported by the catch.
                    if (_adapter.ExecuteScalar(string.Format("SELECT PostProcedure FROM [Stored Reports] WHERE ID= '{0}' AND TYPE='Crystal'", EscapeSqlLiteral(id))).ToString() == "[MacroSet_4]")
                    {
                        // PAGESIZE is passed as the second argument, so its registry-backed value
                        // shapes this load.
                        DataSet ds = _adapter.ExecuteQueryInChunks(strSQl, PAGESIZE);

                        foreach (DataTable dt in ds.Tables)
                        {
                            // A null table stops the loop; the chunks stored before it stay in the
                            // dictionary.
                            if (dt == null)
                                return;
                            i = i + 1;
                            SelectedReportDataTables[id + "_" + i.ToString()] = dt;
                        }
                    }
                    else
                    {
                        // The indexer replaces any table already stored under this key.
                        SelectedReportDataTables[id + "_" + i.ToString()] = _adapter.ExecuteQuery(strSQl);
                    }
                  
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("The data of report '{0}' could not be loaded.", id) + System.Environment.NewLine + System.Environment.NewLine + ex.Message, "RaltaBex", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                finally
                {
                    // The adapter is closed on every path after a successful Open.
                    _adapter.Close();
                } 
            }
            
        }

        //Get the query from the rdl report file
        private string GetQueryFromReport(string reportPath)
        {
            var xmlDoc = new XmlDocument();
            // A missing or unreadable file throws here, and the exception reaches the catch in
            // LoadReportData.
            xmlDoc.Load(reportPath);
            var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            // The report namespace is taken from the document's own root element, so RDL files of
            // any schema namespace resolve with the "r" prefix.
            nsmgr.AddNamespace("r", xmlDoc.DocumentElement.NamespaceURI);
            nsmgr.AddNamespace("rd", "http://schemas.microsoft.com/SQLServer/reporting/reportdesigner");
            // Only the CommandText of the first DataSet is returned. Any missing element along the
            // path makes SelectSingleNode return null, which throws a NullReferenceException.
            return xmlDoc.SelectSingleNode("r:Report/r:DataSets", nsmgr).SelectNodes("r:DataSet", nsmgr)[0].SelectSingleNode("r:Query", nsmgr).SelectSingleNode("r:CommandText", nsmgr).InnerText;
        }

        //Doubles single quotes so a value can sit inside a quoted literal
        internal static string EscapeSqlLiteral(string value)
        {
            // Example: "O'Brien" becomes "O''Brien"; null stays null.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
