/*
 * Builds Excel report workbooks from report definitions kept in a reports database. It also
 * exports a single item to HTML pages and fills a risk-analysis workbook. ProcessReport drives the
 * main path: PopulateReportList turns each requested ID into a ReportInfo, and
 * CreateOrOpenWorkbook sets up the shared _xlFile by overwrite, append or new file. Each report's
 * queries then fill a FlexCel template, and the sheet named by the report is copied to the end of
 * _xlFile. Sheet names are made unique against _listWS, and CreateIndexSheet uses that list last
 * to write the linked index on the first sheet. Dialogs and the recent-file list run on the WPF
 * dispatcher, so the export can run off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Data;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Windows.Threading;

using FlexCel.Core;
using FlexCel.Render;
using FlexCel.Report;
using FlexCel.XlsAdapter;

using System.Data.SqlClient;
using RaltaBex.Database;
using RaltaBex.Utility;
using RaltaBex.Global;
namespace RaltaBex.ExcelReportViewer
{
    /// <summary>
    /// Holds one output workbook (_xlFile) and its sheet bookkeeping for a run. A workbook must be
    /// created or opened before any export copies sheets into it.
    /// </summary>
    public class ExcelReportsHandler
    {
        /// <summary>
        /// Cached output path; stays null or empty until first read or set, and GetOutputFilePath
        /// never returns an empty string.
        /// </summary>
        private string _outputReportPath;
        /// <summary>
        /// Reading loads the path from the database on first use. Setting stores it back only when
        /// it differs from the cached value, so assigning the same path twice writes once.
        /// </summary>
        public string OutputReportPath
        {
            get
            {
                if (string.IsNullOrEmpty(_outputReportPath))
                {
                    // GetOutputFilePath also writes the path it picks back to the database, so the
                    // first read can update the stored file name.
                    _outputReportPath = GetOutputFilePath();
                }
                return _outputReportPath;
            }
            set
            {
                if (_outputReportPath != value)
                {
                    _outputReportPath = value;
                    // Persists every changed path so later instances read the same file name
                    // through GetOutputFilePath.
                    SetOutputFilePath(_outputReportPath);
                }
            }
        }

        /// <summary>
        /// Asks for a new .xlsm file name, starting in the project's Output folder, and builds a
        /// fresh workbook for it. Returns false when the dialog is cancelled or the chosen file is
        /// locked, and true only after CreateWorkbook ran.
        /// </summary>
        private bool OnNewWorkbook()
        {
            bool workbookCreated = false;
            // Invoke with Send priority blocks until the dialog closes, so workbookCreated is
            // final when the method returns. When called from the UI thread, as
            // PromptSelectionDialog does, the delegate runs straight away.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
                saveFileDialog.InitialDirectory = _outputDir;
                saveFileDialog.Filter = "Excel Macro-Enabled Workbook (*.xlsm)|*.xlsm";
                saveFileDialog.RestoreDirectory = true;
                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    if (!IsWorkbookOpen(saveFileDialog.FileName))
                    {
                        // The setter also writes the path to the database, before the registry
                        // value below is written.
                        OutputReportPath = saveFileDialog.FileName;
                        workbookCreated = true;
                        // Keeps the chosen path in the current user's registry as well.
                        RegistryHelper.SetValue(@"HKEY_CURRENT_USER\Software\BelneLia\Aspen Icarus Products\40.0\Reporter\InstallDir\", "OutputReportPath", OutputReportPath, RegistryValueKind.String);
                        // Only the in-memory workbook is built here; the file on disk is first
                        // written when ProcessReport saves.
                        CreateWorkbook();
                    }
                    else
                    {
                        MessageBox.Show(saveFileDialog.FileName + " is already open. \n\nPlease close it and try again.", "RaltaBex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Send);
            return workbookCreated;
        }

        /// <summary>
        /// Replaces _xlFile's contents with the base template from the template folder, whatever
        /// OutputReportPath holds. This is why overwrite discards the old workbook's sheets.
        /// </summary>
        private void CreateWorkbook()
        {
            _xlFile.Open(Path.Combine(_dataBuilder.ExcelTemplateDir, "st.xlsm"));
            _xlFile.AllowOverwritingFiles = true;
            _xlFile.OptionsCheckCompatibility = false;
            // Formulas are handled in R1C1 while sheets are copied in; ProcessReport switches back
            // to A1 just before saving.
            _xlFile.FormulaReferenceStyle = TReferenceStyle.R1C1;
            _xlFile.OptionsR1C1 = true;
            // CreateStyles must run after each Open, because the format indices it stores belong
            // to the file that is open now.
            CreateStyles();
            _xlFile.ActiveSheet = 1;
            // Sheet 1 becomes the index sheet, which CreateIndexSheet finds by this name.
            _xlFile.SheetName = REPORTS_WS;
        }

        /// <summary>
        /// Returns false without touching _xlFile when the output file is locked by another
        /// process, so ProcessReport stops before any export.
        /// </summary>
        private bool OnOverwriteWorkbook()
        {
            // The getter can query the database on first use.
            if (IsWorkbookOpen(OutputReportPath))
            {
                MessageBox.Show(OutputReportPath + " is already open. \n\nPlease close it and try again.", "RaltaBex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            CreateWorkbook();
            return true;
        }

        /// <summary>
        /// Opens the existing output workbook so new report sheets are added after the old ones.
        /// Existing sheet names are loaded into _listWS so new names cannot clash with them.
        /// </summary>
        private bool OnAppendWorkbook()
        {
            if (IsWorkbookOpen(OutputReportPath))
            {
                MessageBox.Show(OutputReportPath + " is already open. \n\nPlease close it and try again.", "RaltaBex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            // Same options as CreateWorkbook, but the existing file is the starting point instead
            // of the template.
            _xlFile.Open(OutputReportPath);
            _xlFile.AllowOverwritingFiles = true;
            _xlFile.OptionsCheckCompatibility = false;
            _xlFile.FormulaReferenceStyle = TReferenceStyle.R1C1;
            _xlFile.OptionsR1C1 = true;
            CreateStyles();
            _xlFile.ActiveSheet = 1;
            // Pairs each sheet with the value in row i, column 2 of the active first sheet. That
            // is the index sheet's "Report Name" cell that CreateIndexSheet wrote for sheet i. Row
            // 1 pairs the index sheet with its header text.
            for (int i = 1; i <= _xlFile.SheetCount; i++)
            {
                _listWS.Add(new KeyValuePair<string, string>(_xlFile.GetSheetName(i), (string)_xlFile.GetCellValue(i, 2)));
            }
            // Report sheets already present, not counting the index sheet. For example, a file
            // with 5 sheets gives 4 here; after two reports are added SheetCount is 7, and
            // ProcessReport sees 7 - 1 - 4 = 2 new sheets and saves.
            _appendSheetCount = _xlFile.SheetCount - 1;
            return true;
        }

        /// <summary>
        /// Each entry must match a case label in GetCustomDocumentProperties or it sets no value.
        /// The list order is the order the property queries run.
        /// </summary>
        private List<string> _listExcelCustomProperties = new List<string>() { 
            "Project Title", "Project Location", "Estimate Date",
            "Prepared By","Currency", "Project Name",
            "Scenario Name", "Job Number", "Project Directory",
            "Estimate Class", "Product Name"
        };

        /// <summary>
        /// One row of [Stored Reports] as read by PopulateReportList, plus the parsed query lists
        /// and the derived IsDependent flag.
        /// </summary>
        private class ReportInfo
        {
            /// <summary>
            /// ID
            /// </summary>
            private string _id;
            public string Id
            {
                get { return _id; }
                set { _id = value; }
            }

            /// <summary>
            /// Report Name.
            /// </summary>
            private string _name;
            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }

            /// <summary>
            /// TreeView path.
            /// </summary>
            private string _treeviewpath;
            public string TreeViewPath
            {
                get { return _treeviewpath; }
                set { _treeviewpath = value; }
            }

            /// <summary>
            /// Prompt.
            /// </summary>
            private string _prompt;
            public string Prompt
            {
                get { return _prompt; }
                set { _prompt = value; }
            }

            /// <summary>
            /// Full .xlsm path built from the template folder, or null when the row has no
            /// template. Exports without MultiSheetID skip reports where this is empty.
            /// </summary>
            private string _templateName;
            public string TemplateName
            {
                get { return _templateName; }
                set { _templateName = value; }
            }

            /// <summary>
            /// Name of the template sheet to copy into the output workbook; the sheet match is
            /// exact and case-sensitive.
            /// </summary>
            private string _sheetName;
            public string SheetName
            {
                get { return _sheetName; }
                set { _sheetName = value; }
            }

            private string[] _subQueries;
            /// <summary>
            /// Query names parsed from a bracketed list. The array always has at least one element,
            /// which may be an empty string.
            /// </summary>
            public string[] SubQueries
            {
                get { return _subQueries; }
                set { _subQueries = value; }
            }

            private string _postProcedure;
            public string PostProcedure
            {
                get { return _postProcedure; }
                set { _postProcedure = value; }
            }

            /// <summary>
            /// Multiple sheets sheet id.
            /// </summary>
            private string _multiSheetID;
            /// <summary>
            /// When set, names a table or view whose rows each produce a separate sheet, keyed by
            /// the row's first column.
            /// </summary>
            public string MultiSheetID
            {
                get
                {
                    return _multiSheetID;
                }
                set
                {
                    _multiSheetID = value;
                }
            }

            /// <summary>
            /// prerun queries
            /// </summary>
            private string[] _preRunQueries;
            public string[] PreRunQueries
            {
                get { return _preRunQueries; }
                set { _preRunQueries = value; }
            }

            /// <summary>
            /// postrun queries
            /// </summary>
            private string[] _postRunQueries;
            public string[] PostRunQueries
            {
                get { return _postRunQueries; }
                set { _postRunQueries = value; }
            }

            /// <summary>
            /// is Dependent.
            /// </summary>
            private bool _isDependent;
            /// <summary>
            /// True when every SubQueries entry is empty. ExportToExcel still renders such a report
            /// from its template instead of listing it as empty.
            /// </summary>
            public bool IsDependent
            {
                get
                {
                    return _isDependent;
                }
                set
                {
                    _isDependent = value;
                }
            }

            public ReportInfo() { }
        }

        /// <summary>
        /// Filled by PopulateReportList and never cleared here, so repeated ProcessReport calls add
        /// the same reports again.
        /// </summary>
        private List<ReportInfo> _listReportInfo;
        private List<string> _listContractors;

        /// <summary>
        /// Pairs of (sheet name in _xlFile, display name for the index). They are used both for
        /// unique naming and for the index rows.
        /// </summary>
        private List<KeyValuePair<string, string>> _listWS = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// TreeViewPath of each report that produced no data; shown to the user after the run.
        /// </summary>
        private List<string> _listEmptyReports = new List<string>();
        /// <summary>
        /// Field initializers run before either constructor body, so both factories follow the
        /// DatabaseType held by the global instance at construction time.
        /// </summary>
        private IDatabaseAbstractFactory _factory = RaltaBex.Database.DatabaseFactories.GetFactory(RaltaBex.Global.GlobalDataSingleton.GetInstance().DatabaseType);
        private AbstractDataBuilder _dataBuilder = RaltaBex.Database.DatabaseFactories.GetDataBuilderFactory(RaltaBex.Global.GlobalDataSingleton.GetInstance().DatabaseType);

        public const string FONT_STYLE = "Calibri";
        public const int FONT_COLOR = 1;

        /// <summary>
        /// Format indices returned by AddFormat in CreateStyles; they are valid only for the
        /// _xlFile that was open when they were added.
        /// </summary>
        private int _noteStyle;
        private int _hyperLink;
        private int _titleStyle;
        private string _outputDir;

        private XlsFile _xlFile;

        public const string REPORTS_WS = "Report List";

        /// <summary>
        /// Excel's maximum worksheet name length, used when building and de-duplicating sheet
        /// names.
        /// </summary>
        private const int MAX_WORKSHEETNAME_LIMIT = 31;

        /// <summary>
        /// Only the Key of each pair is read, as the report ID.
        /// </summary>
        private List<KeyValuePair<string, string>> _listIdsNames;
        private int _appendSheetCount;
        /// <summary>
        /// Called once after each report in ProcessReport, whether or not the report produced
        /// sheets.
        /// </summary>
        public Action _changeValueAction;

        /// <summary>
        /// Full setup for ProcessReport: the report ID list, an optional callback run after each
        /// report, a new workbook object and the project and template folders from global data.
        /// </summary>
        public ExcelReportsHandler(List<KeyValuePair<string, string>> listIdsNames, Action changeValueAction = null)
        {
            _listReportInfo = new List<ReportInfo>();
            _listContractors = new List<string>();
            _listIdsNames = listIdsNames;
            _changeValueAction = changeValueAction;
            _xlFile = new XlsFile();
            _dataBuilder.ProjectPath = GlobalDataSingleton.GetInstance().ProjectPath;
            _dataBuilder.ExcelTemplateDir = GlobalDataSingleton.GetInstance().ExcelTemplateDir;
            // Path.Combine inserts a separator if ProjectPath lacks one.
            _outputDir = Path.Combine(_dataBuilder.ProjectPath, @"Output\");
        }

        /// <summary>
        /// Leaves _listIdsNames and _listReportInfo null, so this form suits RunSingleItemReport
        /// and RunRiskAnalysisReport but not ProcessReport.
        /// </summary>
        public ExcelReportsHandler()
        {
            _xlFile = new XlsFile();
            _dataBuilder.ProjectPath = GlobalDataSingleton.GetInstance().ProjectPath;
            _dataBuilder.ExcelTemplateDir = GlobalDataSingleton.GetInstance().ExcelTemplateDir;
            // Plain concatenation, so ProjectPath must end with a separator here to give the same
            // folder as the other constructor.
            _outputDir = _dataBuilder.ProjectPath + @"Output\";
        }
        private Dictionary<int, KeyValuePair<string, string>> _listReports;
        public Dictionary<int, KeyValuePair<string, string>> ReportLists
        {
            get
            {
                return _listReports;
            }
            set
            {
                _listReports = value;
            }
        }

        /// <summary>
        /// Runs one parameterised query per requested ID against [Stored Reports]. IDs with no row
        /// of type Excel are skipped, and nothing is loaded if the connection cannot be opened.
        /// </summary>
        private void PopulateReportList()
        {
            DatabaseAdapter databaseAdapter = new DatabaseAdapter(_dataBuilder.CreateConnectionString(_dataBuilder.ReportsDatabaseName), _factory);
            if (databaseAdapter.Open())
            {
                foreach (var val in _listIdsNames)
                {
                    string strQuery = "SELECT Name, TreeView1, Prompt, TemplName, SheetName, SubQueries, PostProcedure, MultiSheetID, PreRunQueries, PostRunQueries FROM [Stored Reports] WHERE ID= @ID AND TYPE='Excel'";

                    // ItemArray indices below follow the SELECT column order: 0 Name, 1 TreeView1,
                    // 2 Prompt, 3 TemplName, 4 SheetName, 5 SubQueries, 6 PostProcedure, 7
                    // MultiSheetID, 8 PreRunQueries, 9 PostRunQueries.
                    DataTable dataTable = databaseAdapter.ExecuteQuery(strQuery, new List<SqlParameter>() { new SqlParameter("@ID", val.Key) });

                    if (dataTable.Rows.Count > 0)
                    {
                        ReportInfo reportItem = new ReportInfo();
                        reportItem.Id = val.Key;
                        reportItem.Name = dataTable.Rows[0].ItemArray[0].ToString();
                        reportItem.TreeViewPath = dataTable.Rows[0].ItemArray[1].ToString();
                        reportItem.Prompt = dataTable.Rows[0].ItemArray[2].ToString();
                        reportItem.SheetName = dataTable.Rows[0].ItemArray[4].ToString();

                        if (!string.IsNullOrEmpty(dataTable.Rows[0].ItemArray[3].ToString()))
                        {
                            // Concatenated without Path.Combine, so ExcelTemplateDir must end with
                            // a separator.
                            reportItem.TemplateName = _dataBuilder.ExcelTemplateDir + dataTable.Rows[0].ItemArray[3].ToString() + ".xlsm";
                        }

                        reportItem.IsDependent = true;
                        // Turns a bracketed list into names. For example, "[qA][qB]" becomes
                        // "[qA,qB]", the outer brackets are trimmed to "qA,qB", and the split
                        // gives {"qA","qB"}. An empty column gives a single empty string.
                        reportItem.SubQueries = dataTable.Rows[0].ItemArray[5].ToString().Replace("][", ",").Trim(new char[] { ']', '[' }).Split(',');
                        foreach (var query in reportItem.SubQueries)
                        {
                            if (!string.IsNullOrEmpty(query))
                            {
                                reportItem.IsDependent = false;
                            }
                        }

                        // For example, "[MacroSet_3]" becomes "MacroSet_3", the form compared in
                        // ProcessReport and ExportToExcel.
                        reportItem.PostProcedure = dataTable.Rows[0].ItemArray[6].ToString().Trim(new char[] { ']', '[' });
                        reportItem.MultiSheetID = dataTable.Rows[0].ItemArray[7].ToString();
                        reportItem.PreRunQueries = dataTable.Rows[0].ItemArray[8].ToString().Replace("][", ",").Trim(new char[] { ']', '[' }).Split(',');
                        reportItem.PostRunQueries = dataTable.Rows[0].ItemArray[9].ToString().Replace("][", ",").Trim(new char[] { ']', '[' }).Split(',');
                        _listReportInfo.Add(reportItem);
                    }
                }
                // Close is reached only when Open succeeded.
                databaseAdapter.Close();
            }
        }

        /// <summary>
        /// Uses the stored Excel file name only when that file still exists. Otherwise it falls
        /// back to the default name in the project's Output folder and stores the chosen name.
        /// </summary>
        private string GetOutputFilePath()
        {
            string filename = string.Empty;
            DatabaseAdapter databaseAdapter = new DatabaseAdapter(_dataBuilder.CreateConnectionString(_dataBuilder.ReportsDatabaseName), _factory);
            if (databaseAdapter.Open())
            {
                // ExecuteScalar can return null when there is no row; that case also falls through
                // to the default name.
                var val = databaseAdapter.ExecuteScalar("SELECT FILE_NAME FROM [xref_OuputFileNames] WHERE [FILE_TYPE]='Excel'");
                if (val != null)
                {
                    filename = val.ToString();
                }
                if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                {
                    filename = Path.Combine(_outputDir, "EEV12.0_Reports" + ".xlsm");
                }
                SetOutputFilePath(filename);
                return filename;
            }
            // Without the database the default name in the project Output folder is used.
            return Path.Combine(_outputDir, "EEV12.0_Reports" + ".xlsm");
        }

        /// <summary>
        /// Writes the path into the one row whose File_Type is Excel. Nothing is stored if the
        /// database cannot be opened.
        /// </summary>
        private void SetOutputFilePath(string outputpath)
        {
            DatabaseAdapter databaseAdapter = new DatabaseAdapter(_dataBuilder.CreateConnectionString(_dataBuilder.ReportsDatabaseName), _factory);
            if (databaseAdapter.Open())
            {
                // The path is inlined into a SQL string literal, so single quotes are doubled. For
                // example, a folder named it's becomes it''s; null is stored as an empty string.
                string strQry = string.Format("UPDATE[xref_OuputFileNames] SET [File_Name] = '{0}' WHERE [File_Type]= 'Excel'", (outputpath ?? string.Empty).Replace("'", "''"));
                databaseAdapter.ExecuteNonQuery(strQry);
                databaseAdapter.Close();
            }
        }

        /// <summary>
        /// Sets a template value, with null replaced by an empty string so the template tag still
        /// has a value to show.
        /// </summary>
        private void SetReportProperties(ref FlexCelReport report, string item, object value)
        {
            if (value != null)
            {
                report.SetValue(item, value);
            }
            else
            {
                report.SetValue(item, string.Empty);
            }
        }

        /// <summary>
        /// Looks up each project property with its own scalar query and passes it to the report.
        /// Template tag names are the property names without spaces, such as "EstimateDate".
        /// Scenario Name and Project Name come from the global singleton, not the database.
        /// </summary>
        private void GetCustomDocumentProperties(ref FlexCelReport report)
        {
            DatabaseAdapter databaseAdapter = new DatabaseAdapter(_dataBuilder.CreateConnectionString(_dataBuilder.ReportsDatabaseName), _factory);
            if (databaseAdapter.Open())
            {
                foreach (string item in _listExcelCustomProperties)
                {
                    object value = null;
                    switch (item)
                    {
                        case "Project Title":
                            value = databaseAdapter.ExecuteScalar("SELECT [Project Title] FROM [0_ELQ_ProjectTitle]");
                            SetReportProperties(ref report, "ProjectTitle", value);
                            break;
                        case "Project Location":
                            value = databaseAdapter.ExecuteScalar("SELECT [Project Location] FROM [0_ELQ_ProjectLocation]");
                            SetReportProperties(ref report, "ProjectLocation", value);
                            break;
                        case "Estimate Date":
                            value = databaseAdapter.ExecuteScalar("SELECT [Kbase Run Date/Time] FROM [0_ELQ_EstRunDateTime]");
                            SetReportProperties(ref report, "EstimateDate", value);
                            break;
                        case "Currency":
                            value = databaseAdapter.ExecuteScalar("SELECT [Project Currency] FROM [0_ELQ_ProjectCurrency]");
                            SetReportProperties(ref report, "Currency", value);
                            break;
                        case "Prepared By":
                            value = databaseAdapter.ExecuteScalar("SELECT [ProjPreparer] FROM [0_ELQ_ProjectPreparer]");
                            SetReportProperties(ref report, "PreparedBy", value);
                            break;
                        case "Scenario Name":
                            SetReportProperties(ref report, "ScenarioName", GlobalDataSingleton.GetInstance().ScenarioName);
                            break;
                        case "Project Name":
                            SetReportProperties(ref report, "ProjectName", GlobalDataSingleton.GetInstance().ProjectName);
                            break;
                        case "Job Number":
                            value = databaseAdapter.ExecuteScalar("SELECT [DESCR] From [C] WHERE [ORIGIN]  = 'JOBNUM'");
                            SetReportProperties(ref report, "JobNumber", value);
                            break;
                        case "Estimate Class":
                            value = databaseAdapter.ExecuteScalar("SELECT [Estimate Class] FROM [0_ELQ_EstClass]");
                            SetReportProperties(ref report, "EstimateClass", value);
                            break;
                        case "Project Directory":
                            value = databaseAdapter.ExecuteScalar("SELECT [Value] From [Y] WHERE [Description]  = 'Project Directory'");
                            SetReportProperties(ref report, "ProjectDirectory", value);
                            break;
                        case "Product Name":
                            value = databaseAdapter.ExecuteScalar("SELECT [KB_App] FROM [0_ELQ_KbAPP]");
                            SetReportProperties(ref report, "ProductName", value);
                            break;
                    }
                }
                databaseAdapter.Close();
            }
        }

        /// <summary>
        /// Main entry point. It loads the report definitions, then sets up the output workbook, and
        /// returns early if the user cancels or the file is locked. Each report then exports on one
        /// shared connection. Afterwards the empty-report list is shown, and the workbook is saved
        /// and opened only if new sheets were added.
        /// </summary>
        internal void ProcessReport()
        {
            // Runs before the workbook choice, so definitions are loaded even when the run is
            // cancelled.
            PopulateReportList();
            if (!CreateOrOpenWorkbook())
            {
                return;
            }

            DatabaseAdapter databaseAdapter = new DatabaseAdapter(_dataBuilder.CreateConnectionString(_dataBuilder.ReportsDatabaseName), _factory);
            if (databaseAdapter.Open())
            {
                // Cleared per run so the warning lists only this run's empty reports.
                _listEmptyReports.Clear();
                foreach (ReportInfo item in _listReportInfo)
                {
                    // Three routes: reports with PostProcedure MacroSet_4 use the chunked export,
                    // other single reports use ExportToExcel, and reports with MultiSheetID
                    // produce one sheet per row of that source.
                    if (string.IsNullOrEmpty(item.MultiSheetID))
                    {
                        if (item.PostProcedure == "MacroSet_4")
                        {
                            ExportToMultipleWorksheets(ref databaseAdapter, item);
                        }
                        else
                        {
                            ExportToExcel(ref databaseAdapter, item);
                        }
                    }
                    else
                    {
                        // MultiSheetID is used directly as the table or view name. Each row's
                        // first column becomes the value bound in the per-row queries and the
                        // start of the sheet name.
                        DataTable dataTable = databaseAdapter.ExecuteQuery(string.Format("SELECT * FROM {0}", item.MultiSheetID));
                        if (dataTable.Rows.Count == 0)
                        {
                            _listEmptyReports.Add(item.TreeViewPath);
                        }
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            ExportToExcel(ref databaseAdapter, item, dataRow.ItemArray[0].ToString());
                        }
                    }
                    if (_changeValueAction != null)
                    {
                        _changeValueAction.Invoke();
                    }
                }
                databaseAdapter.Close();

                //show warning message if there are empty reports
                if (_listEmptyReports.Count > 0)
                {
                    // Shown modally on the UI thread before saving, so saving waits until the list
                    // is closed.
                    System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                    {
                        EmptyReportListForm emptyReportForm = new EmptyReportListForm(_listEmptyReports)
                        {
                            Owner = System.Windows.Application.Current.MainWindow.IsActive ? System.Windows.Application.Current.MainWindow : null
                        };
                        emptyReportForm.ShowDialog();
                    }), System.Windows.Threading.DispatcherPriority.Send);
                }

                // Sheets added by this run: total minus the index sheet minus the sheets already
                // present when appending. For example, a new workbook with two reports has 3
                // sheets, giving 3 - 1 - 0 = 2.
                if ((_xlFile.SheetCount - 1 - _appendSheetCount) > 0)
                {
                    try
                    {
                        CreateIndexSheet();
                        // Restores A1 references, which were switched to R1C1 when the workbook
                        // was set up, before writing the file.
                        _xlFile.FormulaReferenceStyle = TReferenceStyle.A1;
                        _xlFile.OptionsR1C1 = false;
                        _xlFile.Save(OutputReportPath);
                        System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                        {
                            // The recent-file list is updated on the UI thread.
                            MRUFileList.GetInstance().Add(OutputReportPath);
                        }));
                        // Opens the saved file with the program associated with its extension.
                        Process.Start(OutputReportPath);
                    }
                    catch (Exception ex)
                    {
                        WriteLog.AddLog(ex.ToString());
                        MessageBox.Show(ex.ToString(), "RaltaBex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    // Dropped only after a save attempt, so this instance's workbook cannot be
                    // reused for another run.
                    _xlFile = null;
                }
            }
        }

        /// <summary>
        /// Renders one report from only its first sub-query, executed in chunks of up to 1,000,000.
        /// Each resulting table gets a fresh copy of the template, and each copy's named sheet is
        /// added to _xlFile. Repeated names get "(1)", "(2)" and so on from AssignSheetName. Errors
        /// are logged and the rest of the report is skipped, but sheets already copied stay in the
        /// workbook.
        /// </summary>
        private void ExportToMultipleWorksheets(ref DatabaseAdapter databaseAdapter, ReportInfo reportItem)
        {
            if (string.IsNullOrEmpty(reportItem.SheetName) || string.IsNullOrEmpty(reportItem.TemplateName))
            {
                return;
            }

            FlexCelReport flexCelReport = new FlexCelReport();
            try
            {
                GetCustomDocumentProperties(ref flexCelReport);
                // Reports with no first sub-query add nothing and are not listed as empty.
                if (string.IsNullOrEmpty(reportItem.SubQueries[0]))
                {
                    return;
                }

                // Looks up the stored SQL text by query name; the table is registered under that
                // same name, which the template refers to.
                string strQuery = databaseAdapter.ExecuteScalar(string.Format("SELECT SQLStr FROM [Stored Queries] WHERE Name='{0}'", reportItem.SubQueries[0])).ToString();
                DataSet dataSets = databaseAdapter.ExecuteQueryInChunks(strQuery, 1000000);
                foreach (DataTable dataTable in dataSets.Tables)
                {
                    AddLogo(flexCelReport);
                    flexCelReport.AddTable(reportItem.SubQueries[0], dataTable);
                    flexCelReport.AllowOverwritingFiles = true;
                    // The template is reopened for every chunk so each run starts from unfilled
                    // tags.
                    XlsFile xlFileTemplate = new XlsFile(true);
                    xlFileTemplate.Open(reportItem.TemplateName);
                    flexCelReport.Run(xlFileTemplate);
                    // Only the first sheet whose name matches SheetName is copied; if none
                    // matches, the chunk adds nothing.
                    for (int i = 1; i <= xlFileTemplate.SheetCount; i++)
                    {
                        xlFileTemplate.ActiveSheet = i;
                        if (reportItem.SheetName == xlFileTemplate.SheetName)
                        {
                            _xlFile.InsertAndCopySheets(i, _xlFile.SheetCount + 1, 1, xlFileTemplate);
                            _xlFile.ActiveSheet = _xlFile.SheetCount;
                            _xlFile.SheetName = AssignSheetName(xlFileTemplate.SheetName);
                            _listWS.Add(new KeyValuePair<string, string>(_xlFile.SheetName, reportItem.Name));
                            break;
                        }
                    }
                    xlFileTemplate = null;
                }
            }
            catch (System.Exception ex)
            {
                WriteLog.AddLog(ex.Message);
            }
            finally
            {
                flexCelReport = null;
            }
        }

        /// <summary>
        /// Reads Logo.bmp from the project's Output folder into memory as the template value
        /// "Logo". A missing file throws, and each caller's catch then logs it and skips that
        /// report.
        /// </summary>
        private void AddLogo(FlexCelReport report)
        {
            using (FileStream stream = new FileStream(Path.Combine(_outputDir, "Logo.bmp"), FileMode.Open))
            {
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                report.SetValue("Logo", bytes);
                stream.Close();
            }
        }

        /// <summary>
        /// Chooses how the output workbook is prepared from the registry option: "0" overwrite, "1"
        /// append, and any other value asks the user. Returns false when the run should stop;
        /// exceptions are shown, logged and also give false.
        /// </summary>
        private bool CreateOrOpenWorkbook()
        {
            bool openWorkBook = true;
            string excelOutput = string.Empty;
            try
            {
                excelOutput = RegistryHelper.GetValue(@"HKEY_CURRENT_USER\Software\BelneLia\Aspen Icarus Products\40.0\Settings\", "OutputReportOption", null).ToString();
                //if file does not exist, always overwrite
                if (!(File.Exists(OutputReportPath)) || excelOutput == "0")
                {
                    openWorkBook = OnOverwriteWorkbook();
                }
                else if (excelOutput == "1")
                {
                    openWorkBook = OnAppendWorkbook();
                }
                else
                {
                    openWorkBook = PromptSelectionDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "RaltaBex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                WriteLog.AddLog(ex.ToString());
                return false;
            }

            return openWorkBook;

        }

        /// <summary>
        /// Shows the export-choice dialog on the UI thread and runs the chosen action there. Cancel
        /// is checked first, then append, create and overwrite in that order. If none of the flags
        /// is set, the result keeps its initial true.
        /// </summary>
        private bool PromptSelectionDialog()
        {
            bool bReturn = true;
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ExportConfirmForm exportConfirmForm = new ExportConfirmForm(OutputReportPath)
                {
                    Owner = System.Windows.Application.Current.MainWindow.IsActive ? System.Windows.Application.Current.MainWindow : null
                };
                ((ExportConfirmFormViewModel)exportConfirmForm.DataContext).WorkbookPath = OutputReportPath;
                exportConfirmForm.ShowDialog();
                if (exportConfirmForm.IsCancelled)
                {
                    bReturn = false;
                }
                else if (((ExportConfirmFormViewModel)exportConfirmForm.DataContext).IsAppend)
                {
                    bReturn = OnAppendWorkbook();
                }
                else if (((ExportConfirmFormViewModel)exportConfirmForm.DataContext).IsCreate)
                {
                    if (!OnNewWorkbook())
                    {
                        bReturn = false;
                    }
                }
                else if (((ExportConfirmFormViewModel)exportConfirmForm.DataContext).IsOverwrite)
                {
                    bReturn = OnOverwriteWorkbook();
                }
            }), System.Windows.Threading.DispatcherPriority.Send);
            return bReturn;
        }

        /// <summary>
        /// Treats the file as open when it cannot be opened with FileShare.None. One specific
        /// HResult returns true, another returns false, and any other failure also ends in false.
        /// </summary>
        private bool IsWorkbookOpen(string filename)
        {
            try
            {
                // Exclusive read access fails while another process, such as Excel, holds the
                // file.
                Stream stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.None);
                if (stream != null)
                {
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                if (ex.HResult == -2147024864)
                {
                    return true;
                }
                else if (ex.HResult == -2147024894)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the single-item HTML export on a new connection; runType is passed on as the item's
        /// REFID. Nothing happens if the connection cannot be opened.
        /// </summary>
        public void RunSingleItemReport(string runType)
        {
            DatabaseAdapter databaseAdapter = new DatabaseAdapter(_dataBuilder.CreateConnectionString(_dataBuilder.ReportsDatabaseName), _factory);
            if (databaseAdapter.Open())
            {
                ExportSingleItemToHTML(ref databaseAdapter, runType);
                databaseAdapter.Close();
            }
        }

        /// <summary>
        /// Renders a single report. Each named sub-query is registered as a table, and reports with
        /// data, or with no sub-queries at all, are filled in the template. The sheet matching
        /// SheetName is then copied to the end of _xlFile. Reports whose queries all return no rows
        /// are recorded as empty instead. Errors are logged and the report adds no sheet.
        /// </summary>
        private void ExportToExcel(ref DatabaseAdapter databaseAdapter, ReportInfo reportItem)
        {
            if (string.IsNullOrEmpty(reportItem.SheetName) || string.IsNullOrEmpty(reportItem.TemplateName))
            {
                return;
            }

            FlexCelReport flexCelReport = new FlexCelReport();
            try
            {
                GetCustomDocumentProperties(ref flexCelReport);
                bool isEmptyTable = true;
                int rowCount = 0;
                int columnCount = 0;
                foreach (string queryName in reportItem.SubQueries)
                {
                    if (!string.IsNullOrEmpty(queryName))
                    {
                        //create procedure
                        string strQuery = databaseAdapter.ExecuteScalar(string.Format("SELECT SQLStr FROM [Stored Queries] WHERE Name='{0}'", queryName)).ToString();
                        // Stored text that starts with CREATE PROC defines a procedure. It is
                        // created and executed only when sp_<name> does not exist yet. The data is
                        // then read from the table named after the query, so an existing procedure
                        // is not run again.
                        if (strQuery.Trim().ToUpper().StartsWith("CREATE PROC"))
                        {
                            if (databaseAdapter.ExecuteScalar(string.Format("SELECT 1 FROM sys.procedures WHERE NAME = 'sp_{0}'", queryName)) == null)
                            {
                                databaseAdapter.ExecuteNonQuery(strQuery);
                                //run procedure
                                databaseAdapter.ExecuteNonQuery(string.Format("EXEC [sp_{0}]", queryName));
                            }
                            //get result from procedure
                            strQuery = string.Format("SELECT * FROM [{0}]", queryName);
                        }
                        DataTable dataTable = databaseAdapter.ExecuteQuery(strQuery);
                        if (dataTable.Rows.Count > 0)
                        {
                            isEmptyTable = false;
                            // For MacroSet_3 the sizes come from the last sub-query that returned
                            // rows; they drive the border and merge ranges below.
                            if (reportItem.PostProcedure == "MacroSet_3")
                            {
                                rowCount = dataTable.Rows.Count;
                                columnCount = dataTable.Columns.Count;
                            }
                        }
                        flexCelReport.AddTable(queryName, dataTable);
                    }
                }

                // A report with no sub-queries is dependent and still renders, carrying only the
                // document properties and logo.
                if (isEmptyTable && reportItem.IsDependent == false)
                {
                    _listEmptyReports.Add(reportItem.TreeViewPath);
                    return;
                }

                AddLogo(flexCelReport);
                flexCelReport.AllowOverwritingFiles = true;
                XlsFile xlFileTemplate = new XlsFile(true);
                xlFileTemplate.Open(reportItem.TemplateName);
                flexCelReport.Run(xlFileTemplate);

                // Draws thin black borders over rows 1 to 7 and over the data block from row 7,
                // then autofits and merges the two title rows. For example, 20 rows and 5 columns
                // give borders on rows 7 to 27 in columns 1 to 5, autofit on columns 2 to 5, and
                // merged A1:E1 and A2:E2.
                if (reportItem.PostProcedure == "MacroSet_3")
                {
                    TFlxApplyFormat applyFormat = new TFlxApplyFormat();
                    applyFormat.SetAllMembers(false);
                    applyFormat.Borders.SetAllMembers(true);
                    TFlxFormat borderFormat = xlFileTemplate.GetDefaultFormat;
                    borderFormat.Borders.Left.Style = TFlxBorderStyle.Thin;
                    borderFormat.Borders.Right.Style = TFlxBorderStyle.Thin;
                    borderFormat.Borders.Top.Style = TFlxBorderStyle.Thin;
                    borderFormat.Borders.Bottom.Style = TFlxBorderStyle.Thin;
                    borderFormat.Borders.Left.Color = System.Drawing.Color.Black;
                    borderFormat.Borders.Right.Color = System.Drawing.Color.Black;
                    borderFormat.Borders.Top.Color = System.Drawing.Color.Black;
                    borderFormat.Borders.Bottom.Color = System.Drawing.Color.Black;

                    xlFileTemplate.SetCellFormat(1, 1, 7, columnCount, borderFormat, applyFormat, true);
                    xlFileTemplate.SetCellFormat(3, 1, 7, columnCount, borderFormat, applyFormat, true);
                    xlFileTemplate.SetCellFormat(7, 1, rowCount + 7, columnCount, borderFormat, applyFormat, true);
                    xlFileTemplate.AutofitCol(2, columnCount, false, 1.1);
                    xlFileTemplate.MergeCells(1, 1, 1, columnCount);
                    xlFileTemplate.MergeCells(2, 1, 2, columnCount);
                }

                // Copies only the first sheet whose name matches exactly; with no match the report
                // adds nothing and raises no error.
                for (int i = 1; i <= xlFileTemplate.SheetCount; i++)
                {
                    xlFileTemplate.ActiveSheet = i;
                    if (reportItem.SheetName == xlFileTemplate.SheetName)
                    {
                        _xlFile.InsertAndCopySheets(i, _xlFile.SheetCount + 1, 1, xlFileTemplate);
                        _xlFile.ActiveSheet = _xlFile.SheetCount;
                        // The copied sheet takes the template sheet's name, made unique and at
                        // most 31 characters.
                        _xlFile.SheetName = AssignSheetName(xlFileTemplate.SheetName);
                        _listWS.Add(new KeyValuePair<string, string>(_xlFile.SheetName, reportItem.Name));
                        break;
                    }
                }
                xlFileTemplate = null;
            }
            catch (System.Exception ex)
            {
                WriteLog.AddLog(ex.Message);
            }
            finally
            {
                flexCelReport = null;
            }
        }

        /// <summary>
        /// Renders one sheet of a MultiSheetID report for the row value name. Each stored query has
        /// its literal 'XXYYZZ' replaced by a parameter bound to name. If every query returns no
        /// rows, it returns without a sheet and without listing the report as empty.
        /// </summary>
        private void ExportToExcel(ref DatabaseAdapter databaseAdapter, ReportInfo reportItem, string name)
        {
            FlexCelReport flexCelReport = new FlexCelReport();
            try
            {
                bool isEmptyTable = true;
                foreach (string queryName in reportItem.SubQueries)
                {
                    string strQuery = databaseAdapter.ExecuteScalar(string.Format("SELECT SQLStr FROM [Stored Queries] WHERE Name='{0}'", queryName)).ToString()
                        .Replace("'XXYYZZ'", "@XXYYZZ");
                    List<SqlParameter> parameters = new List<SqlParameter>() { new SqlParameter("@XXYYZZ", name) };

                    DataTable dataTable = databaseAdapter.ExecuteQuery(strQuery, parameters);
                    if (dataTable.Rows.Count > 0)
                    {
                        isEmptyTable = false;
                    }
                    flexCelReport.AddTable(queryName, dataTable);
                }

                // The property queries and logo are loaded only after data is found, so empty rows
                // cost just the sub-queries.
                if (isEmptyTable)
                    return;

                GetCustomDocumentProperties(ref flexCelReport);
                flexCelReport.SetValue("ReportHeader", name);

                AddLogo(flexCelReport);
                flexCelReport.AllowOverwritingFiles = true;
                XlsFile xlFileTemplate = new XlsFile(true);
                xlFileTemplate.Open(reportItem.TemplateName);
                flexCelReport.Run(xlFileTemplate);
                // Always copies the template's first sheet, unlike the other overload, which
                // matches by SheetName.
                _xlFile.InsertAndCopySheets(1, _xlFile.SheetCount + 1, 1, xlFileTemplate);
                _xlFile.ActiveSheet = _xlFile.SheetCount;
                // For example, name "Area 1" and report "Costs By Area" give "Area 1_Costs By
                // Area". The first " by" (any case) is at index 12, which cuts the name to "Area
                // 1_Costs". Anything left above 31 characters is cut.
                string sheetName = name + "_" + reportItem.Name;
                int indexOfBy = sheetName.ToLower().IndexOf(" by");
                if (indexOfBy > 0)
                {
                    sheetName = sheetName.Substring(0, indexOfBy);
                }
                if (sheetName.Length > MAX_WORKSHEETNAME_LIMIT)
                {
                    sheetName = sheetName.Substring(0, MAX_WORKSHEETNAME_LIMIT);
                }
                _xlFile.SheetName = AssignSheetName(sheetName);
                // The index shows the report and the row value, e.g. "Costs By Area: Area 1".
                _listWS.Add(new KeyValuePair<string, string>(_xlFile.SheetName, reportItem.Name + ": " + name));
                xlFileTemplate = null;
            }
            catch (System.Exception ex)
            {
                WriteLog.AddLog(ex.Message);
            }
            finally
            {
                flexCelReport = null;
            }
        }

        /// <summary>
        /// Fills the SingleItem template with one item's header values and three detail tables, all
        /// filtered by REFID. It then exports the visible sheets as HTML into the Output\HTML
        /// folder. Errors are logged only.
        /// </summary>
        private void ExportSingleItemToHTML(ref DatabaseAdapter databaseAdapter, string id)
        {
            FlexCelReport flexCelReport = new FlexCelReport();
            try
            {
                GetCustomDocumentProperties(ref flexCelReport);
                string queryName = "0_TAQ_SingleItem";
                string strQuery = databaseAdapter.ExecuteScalar(string.Format("SELECT SQLStr FROM [Stored Queries] WHERE Name='{0}'", queryName)).ToString();
                // The stored SQL must contain this exact text for the parameter to take effect;
                // the Replace changes nothing otherwise.
                strQuery = strQuery.Replace("WHERE QSum.REFID=2", "WHERE QSum.REFID = @REFID");
                DataTable dataTable = databaseAdapter.ExecuteQuery(strQuery, new List<SqlParameter>() { new SqlParameter("@REFID", id) });
                flexCelReport.AddTable(queryName, dataTable);
                // Header values come from the first row's columns 0, 1, 2 and 9; with no rows each
                // is an empty string.
                flexCelReport.SetValue("REFID", dataTable.Rows.Count > 0 ? dataTable.Rows[0].ItemArray[0] : string.Empty);
                flexCelReport.SetValue("USERDES", dataTable.Rows.Count > 0 ? dataTable.Rows[0].ItemArray[1] : string.Empty);
                flexCelReport.SetValue("USERTAG", dataTable.Rows.Count > 0 ? dataTable.Rows[0].ItemArray[2] : string.Empty);
                flexCelReport.SetValue("UNIT", dataTable.Rows.Count > 0 ? dataTable.Rows[0].ItemArray[9] : string.Empty);

                queryName = "0_TAQ_SingleItemDataSheet";
                strQuery = "SELECT PARAM, VALUEU, VALUET, UNIT FROM [0_Const_DesDataSgl] WHERE REFID=2 AND PARAM IS NOT NULL";
                strQuery = strQuery.Replace("WHERE REFID=2", "WHERE REFID = @REFID");
                DataTable dataTableDes = databaseAdapter.ExecuteQuery(strQuery, new List<SqlParameter>() { new SqlParameter("@REFID", id) });
                flexCelReport.AddTable(queryName, dataTableDes);

                queryName = "0_TAQ_SingleItemGeneralDataSheet";
                strQuery = "SELECT PARAM, VALUEU, VALUET, UNIT FROM [0_Const_GenDataSgl] WHERE REFID=2 AND PARAM IS NOT NULL";
                strQuery = strQuery.Replace("WHERE REFID=2", "WHERE REFID = @REFID");
                DataTable dataTableGen = databaseAdapter.ExecuteQuery(strQuery, new List<SqlParameter>() { new SqlParameter("@REFID", id) });
                flexCelReport.AddTable(queryName, dataTableGen);

                queryName = "0_TAQ_SingleItemInstallationDetails";
                strQuery = "SELECT LTRIM(Location) as Location, [COA Description], [Item Description], IIF([Key Qty]>0, [Key Qty], [Other Qty]) AS Quantity, IIF([Key Units]<>'', [Key Units], [Other Units]) AS Units, " +
                                    " MH, Labor, Matl, Total FROM [0_TAQ_TDC_InstallDetsAllProj] INNER JOIN Xref_Account Xref_Account ON" +
                                    "[0_TAQ_TDC_InstallDetsAllProj].Acct = Xref_Account.[Short Description] WHERE REFID=2 OR REFID = 0 AND ICACOA = 733 ORDER BY [0_TAQ_TDC_InstallDetsAllProj].CESEQ";
                // Only the first condition is parameterised. Since AND binds tighter than OR, the
                // query returns rows for the item plus rows with REFID 0 and ICACOA 733.
                strQuery = strQuery.Replace("WHERE REFID=2", "WHERE REFID = @REFID");
                DataTable dataTableInstDets = databaseAdapter.ExecuteQuery(strQuery, new List<SqlParameter>() { new SqlParameter("@REFID", id) });
                flexCelReport.AddTable(queryName, dataTableInstDets);

                AddLogo(flexCelReport);
                flexCelReport.AllowOverwritingFiles = true;
                XlsFile xlFile = new XlsFile(true);
                xlFile.Open(_dataBuilder.ExcelTemplateDir + "SingleItem.xlsm");
                flexCelReport.Run(xlFile);
                // Activates the General Data Sheet when the design data query returned rows,
                // otherwise the Design Data Sheet. The template's first sheet is then deleted
                // before export.
                xlFile.ActiveSheetByName = dataTableDes.Rows.Count > 0 ? "General Data Sheet" : "Design Data Sheet";
                xlFile.DeleteSheet(1);
                GenerateHTMLFiles(_outputDir + @"HTML\", xlFile);
                xlFile = null;
            }
            catch (System.Exception ex)
            {
                WriteLog.AddLog(ex.Message);
            }
            finally
            {
                flexCelReport = null;
            }
        }

        /// <summary>
        /// Rewrites the index on the first sheet: a header row, then one row per later sheet i with
        /// number i - 1 and, when the sheet is in _listWS, its display name linked to that sheet's
        /// A1. Row i always belongs to sheet i, which OnAppendWorkbook relies on when it reads the
        /// index back.
        /// </summary>
        public void CreateIndexSheet()
        {
            string targetFull = string.Empty;
            string sheetName = string.Empty;
            int count = 1;
            // Finds the index sheet by name; the loop below still assumes it is sheet 1.
            int index = _xlFile.GetSheetIndex(REPORTS_WS);
            _xlFile.ActiveSheet = index;
            _xlFile.SetCellFromString(count, 1, "Report No.");
            _xlFile.SetColWidth(1, 4300);
            _xlFile.SetCellFromString(count, 2, "Report Name");
            _xlFile.SetCellFormat(1, 1, 1, 2, _titleStyle);
            _xlFile.SetColWidth(2, 11520);
            int reportNumber = 1;
            for (int i = 2; i <= _xlFile.SheetCount; i++)
            {
                // Uses formats from CreateStyles, so styles must have been created on the current
                // _xlFile.
                _xlFile.SetCellFormat(i, 1, i, 2, _noteStyle);
                _xlFile.SetCellFormat(i, 2, i, 2, _hyperLink);

                _xlFile.SetCellFromString(i, 1, reportNumber.ToString());

                sheetName = _xlFile.GetSheetName(i);
                // Sheets not recorded in _listWS get a number but no name and no link.
                var reportNamePair = _listWS.FirstOrDefault(stringToCheck => stringToCheck.Key.Equals(sheetName));
                if (reportNamePair.Value != null)
                {
                    _xlFile.SetCellFromString(i, 2, reportNamePair.Value);
                    // Sheet names are quoted and inner apostrophes doubled for the link target.
                    // For example, Plant's Costs becomes 'Plant''s Costs'!A1.
                    targetFull = "'" + sheetName.Replace("'", "''") + "'!A1";
                    THyperLink hyperLink = new THyperLink(THyperLinkType.CurrentWorkbook, string.Empty, string.Empty, string.Empty, targetFull);
                    _xlFile.AddHyperLink(new TXlsCellRange(i, 2, i, 2), hyperLink);
                }
                reportNumber++;
            }
            _xlFile.AutofitCol(1, 3, false, 1.1);
            // Freezes the header row and the first two columns.
            _xlFile.FreezePanes(new TCellAddress(2, 3));
        }

        /// <summary>
        /// Sets the workbook's default font to Calibri at 10 points (Size20 is in twentieths of a
        /// point). It then adds three cell formats, based on the built-in Normal, Hyperlink and
        /// Title styles and sharing one solid fill, and keeps their indices for CreateIndexSheet.
        /// </summary>
        private void CreateStyles()
        {
            TFlxFont defaultFont = _xlFile.GetDefaultFontNormalStyle;
            defaultFont.Name = FONT_STYLE;
            defaultFont.Size20 = 200;
            _xlFile.SetFont(0, defaultFont);

            TFlxFormat noteFormat = _xlFile.GetStyle(_xlFile.GetBuiltInStyleName(TBuiltInStyle.Normal, 0), true);
            noteFormat.Borders.SetAllBorders(TFlxBorderStyle.Thin, TExcelColor.FromArgb(11711154));
            noteFormat.Font.Name = FONT_STYLE;
            noteFormat.Font.Color = TExcelColor.FromIndex(FONT_COLOR);
            noteFormat.HAlignment = THFlxAlignment.general;
            noteFormat.VAlignment = TVFlxAlignment.bottom;
            noteFormat.Indent = Convert.ToByte("0");
            noteFormat.FillPattern.Pattern = TFlxPatternStyle.Solid;
            noteFormat.FillPattern.FgColor = TExcelColor.FromArgb(16777164);
            _noteStyle = _xlFile.AddFormat(noteFormat);

            TFlxFormat hlinkStyle = _xlFile.GetStyle(_xlFile.GetBuiltInStyleName(TBuiltInStyle.Hyperlink, 0), true);
            hlinkStyle.Borders.SetAllBorders(TFlxBorderStyle.Thin, TExcelColor.FromArgb(11711154));
            hlinkStyle.HAlignment = THFlxAlignment.general;
            hlinkStyle.VAlignment = TVFlxAlignment.bottom;
            hlinkStyle.Indent = Convert.ToByte("0");
            hlinkStyle.FillPattern.Pattern = TFlxPatternStyle.Solid;
            hlinkStyle.FillPattern.FgColor = TExcelColor.FromArgb(16777164);
            _hyperLink = _xlFile.AddFormat(hlinkStyle);

            TFlxFormat titleFormat = _xlFile.GetStyle(_xlFile.GetBuiltInStyleName(TBuiltInStyle.Title, 0), true);
            titleFormat.FillPattern.Pattern = TFlxPatternStyle.Solid;
            titleFormat.FillPattern.FgColor = TExcelColor.FromArgb(16777164);
            _titleStyle = _xlFile.AddFormat(titleFormat);
        }

        /// <summary>
        /// Returns a sheet name of at most 31 characters that no entry in _listWS uses yet. Long
        /// names are shortened, keeping a text in parentheses at the end, and clashes get a number
        /// that grows by calling itself until the name is free.
        /// </summary>
        private string AssignSheetName(string sheetName)
        {

            int count = 1;
            if (sheetName.Length > MAX_WORKSHEETNAME_LIMIT)
            {
                int indexOfOpenParen = sheetName.IndexOf('(');
                int indexOfCloseParen = sheetName.IndexOf(')');

                // Keeps the part from "(" and shortens the text before it. For example, 30
                // characters plus "(USD)" make 35; the prefix is cut to 26 so the result has
                // exactly 31.
                if (indexOfOpenParen > 0 || indexOfCloseParen > 0)
                {
                    String[] strlist = sheetName.Split('(');
                    strlist[1] = "(" + strlist[1];
                    strlist[0] = strlist[0].Substring(0, MAX_WORKSHEETNAME_LIMIT - strlist[1].Length);
                    sheetName = strlist[0] + strlist[1];
                }
                else
                {
                    sheetName = sheetName.Substring(0, MAX_WORKSHEETNAME_LIMIT);
                }
            }
            var reportNamePair = _listWS.FirstOrDefault(stringToCheck => stringToCheck.Key.Equals(sheetName));
            if (reportNamePair.Value != null)
            {
                int indexOfOpenParen = sheetName.LastIndexOf('(');
                int indexOfCloseParen = sheetName.LastIndexOf(')');

                if (indexOfOpenParen > 0 || indexOfCloseParen > 0)
                {
                    // A duplicate name that already ends in "(n)" gets its number bumped; the base
                    // is the text before the last "(", so a name with ")" but no "(" would throw
                    // here.
                    string currentName = sheetName.Substring(0, indexOfOpenParen);
                    int parseSheetNumber;
                    if (int.TryParse(sheetName.Substring(indexOfOpenParen + 1, indexOfCloseParen - indexOfOpenParen - 1), out parseSheetNumber))
                    {
                        parseSheetNumber++;
                        // Reaching ten adds a digit, so one character is dropped from the base to
                        // keep the length. For example, "Costs(9)" becomes "Cost(10)". This
                        // happens only at exactly 10.
                        if (parseSheetNumber == 10)
                        {
                            sheetName = currentName.Substring(0, currentName.Length - 1) + string.Format("({0})", parseSheetNumber.ToString());
                        }
                        else
                        {
                            sheetName = currentName + string.Format("({0})", parseSheetNumber.ToString());
                        }
                    }
                    else
                    {
                        sheetName = sheetName + string.Format("({0})", count);
                    }

                }
                else
                {
                    // First duplicate of a name without parentheses becomes "name(1)", as does one
                    // whose last parentheses hold no number; later clashes go through the
                    // numbered branch above and become "(2)", "(3)" and so on.
                    sheetName = sheetName + string.Format("({0})", count);
                }
                //Re-check the sheet name has more than 31 chars
                if (sheetName.Length > MAX_WORKSHEETNAME_LIMIT)
                {
                    // Splits at the last "(" and shortens the base so base plus number fit in 31
                    // characters.
                    String[] strlist = { sheetName.Substring(0, sheetName.LastIndexOf('(')), sheetName.Substring(sheetName.LastIndexOf('(') + 1) };
                    strlist[1] = "(" + strlist[1];
                    strlist[0] = strlist[0].Substring(0, MAX_WORKSHEETNAME_LIMIT - strlist[1].Length);
                    sheetName = strlist[0] + strlist[1];
                }

                // The new name is checked again, since "(1)" or the bumped number may also be
                // taken.
                sheetName = AssignSheetName(sheetName);
            }
            return sheetName;
        }

        /// <summary>
        /// Points the tab for sheet 1 at SingleItem.htm, the name GenerateHTMLFiles gives the first
        /// exported page.
        /// </summary>
        private static void SheetSelectorHandler(object sender, SheetSelectorEntryEventArgs e)
        {
            if (e.ActiveSheet == 1)
                e.Link = "SingleItem.htm";
        }

        /// <summary>
        /// Creates the folder if needed and exports every visible sheet as its own .htm page with a
        /// tab bar at the top. The first page is then renamed to SingleItem.htm so the first tab's
        /// link resolves.
        /// </summary>
        private static void GenerateHTMLFiles(string path, XlsFile xls)
        {
            if (!(Directory.Exists(path)))
            {
                Directory.CreateDirectory(path);
            }
            using (FlexCelHtmlExport export = new FlexCelHtmlExport(xls, true))
            {
                TStandardSheetSelector selector = new TStandardSheetSelector(TSheetSelectorPosition.Top);

                // Colors for the tab bar's borders, page, tabs and hover state.
                selector.CssTags["bordercolor"] = "White";
                selector.CssTags["pagecolor"] = "rgb(255, 255, 153)";
                selector.CssTags["unselectedtabfg"] = "rgb(51, 51, 153)";
                selector.CssTags["hoverfg"] = "Black";
                selector.CssTags["unselectedtabbg"] = "LightBlue";
                selector.CssTags["hoverbg"] = "LightGreen";
                selector.CssTags["activetabfg"] = "rgb(51, 51, 153)";
                selector.SheetSelectorEntry += new SheetSelectorEntryEventHandler(SheetSelectorHandler);

                export.FixIE6TransparentPngSupport = true;
                export.ExportAllVisibleSheetsAsTabs(path, "SingleItem", ".htm", null, null, selector);
                // The first page replaces SingleItem.htm from an earlier run.
                File.Delete(Path.Combine(path, "SingleItem.htm"));
                File.Move(export.GeneratedFiles.GetHtmlFiles()[0], Path.Combine(path, "SingleItem.htm"));
            }
        }

        /// <summary>
        /// Fills the risk-analysis template from nine fixed stored queries, each added as a table
        /// under its query name. It writes the quantity-based or cost-based workbook into the
        /// project folder under a fixed name, replacing any earlier one, and opens it. Errors are
        /// logged only.
        /// </summary>
        internal void RunRiskAnalysisReport(bool isQtyBased)
        {
            DatabaseAdapter databaseAdapter = new DatabaseAdapter(_dataBuilder.CreateConnectionString(_dataBuilder.ReportsDatabaseName), _factory);
            try
            {
                if (databaseAdapter.Open())
                {
                    List<string> tables = new List<string>(new string[] { "0_QtyRiskDirectCostSumry", "00_TAQ_TDC_AcctSumry_Cal", "00_ICQ_FldOfcInd", "00_ICQ_ConstInd", "00_ICQ_Freight", "00_ICQ_TaxesPermits", "00_ICQ_Engineering", "00_ICQ_OtherProjCosts", "00_ICQ_Contingency" });
                    FlexCelReport flexCelReport = new FlexCelReport();
                    GetCustomDocumentProperties(ref flexCelReport);
                    foreach (string item in tables)
                    {
                        string strQuery = string.Format("SELECT SQLStr FROM [Stored Queries] WHERE Name='{0}'", item);
                        // Each query's SQL is read from [Stored Queries] by name before it runs.
                        string query = (string)databaseAdapter.ExecuteScalar(strQuery);

                        DataTable dataTable = databaseAdapter.ExecuteQuery(query);
                        flexCelReport.AddTable(item, dataTable);
                    }

                    AddLogo(flexCelReport);
                    flexCelReport.AllowOverwritingFiles = true;
                    if (isQtyBased)
                    {
                        string cpPath = Path.Combine(_dataBuilder.ProjectPath, "QtyRiskReport.xlsm");
                        flexCelReport.Run(Path.Combine(_dataBuilder.ExcelTemplateDir, "RiskAnalysisQtyTemplate.xlsm"), cpPath);
                        Process.Start(cpPath);
                    }
                    else
                    {
                        string cpPath = Path.Combine(_dataBuilder.ProjectPath, "CostRiskReport.xlsm");
                        flexCelReport.Run(Path.Combine(_dataBuilder.ExcelTemplateDir, "RiskAnalysisTemplate.xlsm"), cpPath);
                        Process.Start(cpPath);
                    }
                }
            }
            catch (System.Exception ex)
            {
                WriteLog.AddLog(ex.Message);
            }
            finally
            {
                // Close runs in finally, including when Open failed.
                databaseAdapter.Close();
            }
        }
    }
}
