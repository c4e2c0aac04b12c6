/*
 * Shows a list of stored reports, one at a time, in a hosted WinForms ReportViewer that renders
 * local RDL files, and lets the user move between reports and between the data pages of one
 * report. Setting ReportLists starts the flow: ReportViewer_Load picks the entry at key 0,
 * ProcessReport reads its template name from the reports database, and LoadReportData builds the
 * .RDL path. LoadReportData then has InitializeViewer reset and configure the viewer, has
 * SetReportParameters fill the parameters from queries and the shared GlobalDataSingleton, and
 * binds the first matching table from SelectedReportDataTables. Report navigation clears
 * ReportViewerLoaded so the next load resets the viewer, while page navigation only rebinds
 * another table through ReloadPage; the export, hyperlink and subreport handlers stay attached
 * only while ReportViewerLoaded is true.
 */
using RaltaBex.Database;
using RaltaBex.Global;
using RaltaBex.Utility;
using Microsoft.Reporting.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Markup;

namespace RaltaBex.RDLReportViewer
{
    /// <summary>
    /// RDLReportViewer.xaml 的交互逻辑
    /// </summary>
    public partial class RDLReportViewer : Window, INotifyPropertyChanged
    {
        #region pagenavigator
        /// <summary>
        /// Raised through OnPropertyChanged by the ReportName, IndexOfTotal and TotalPages setters,
        /// so anything bound to those properties sees the new text.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Full path of the .RDL file built by LoadReportData; InitializeViewer gives it to the
        /// viewer and GetQueryFromReport reads it as XML.
        /// </summary>
        private string _reportPath = string.Empty;
        /// <summary>
        /// Keys into SelectedReportDataTables for the pages of the current report, in the order
        /// LoadReportData collected them; CurrentPage is an index into this list.
        /// </summary>
        private List<string> _list = new List<string>();

        private bool _isReportViewerLoaded;
        private Dictionary<int, KeyValuePair<string, string>> _listReports;
        private int _currentIndex;
        private int _currentPage;
        private string _ReportName;
        private string _indexOfTotal;
        private string _totalPages;
        /// <summary>
        /// Stored report ID of the entry at _currentIndex, taken from the Key of its ReportLists
        /// value.
        /// </summary>
        private string _currentId = "";
        /// <summary>
        /// Text given to an "executiontime" report parameter. It is stamped only when a report
        /// loads with isNew true, so switching reports later keeps the first stamp.
        /// </summary>
        private string SReportExecuteTime = string.Empty;
        /// <summary>
        /// Zoom applied by InitializeViewer after each reset. The report navigation handlers copy
        /// the viewer's current zoom here first, so the user's zoom carries over to the next
        /// report.
        /// </summary>
        private Microsoft.Reporting.WinForms.ZoomMode zoomMode = ZoomMode.FullPage;

        /// <summary>
        /// Setting this to false is what makes the next InitializeViewer call Reset the viewer and
        /// load a new ReportPath. Every report navigation handler clears it before reloading for
        /// that reason; page navigation keeps the loaded report and only swaps its data.
        /// </summary>
        private bool ReportViewerLoaded
        {
            get { return _isReportViewerLoaded; }
            set
            {
                // Assigning the value it already has does nothing, so the handlers are added once
                // for each false-to-true change and removed once for each true-to-false change.
                if (_isReportViewerLoaded != value)
                {
                    _isReportViewerLoaded = value;
                    SubscribeReportViewerEvents(_isReportViewerLoaded);
                }
            }
        }

        /// <summary>
        /// Attaches the subreport, hyperlink and export handlers when true and detaches them when
        /// false. Removing with a new delegate instance works because C# delegates compare equal
        /// when their target and method match.
        /// </summary>
        private void SubscribeReportViewerEvents(bool isReportViewerLoaded)
        {
            if (isReportViewerLoaded)
            {
                _reportViewer.LocalReport.SubreportProcessing += new SubreportProcessingEventHandler(SubreportProcessingEventHandler);
                _reportViewer.Hyperlink += new HyperlinkEventHandler(HyperlinkEventHandler);
                this._reportViewer.ReportExport += new ExportEventHandler(this.ReportViewer_ReportExport);
            }
            else
            {
                _reportViewer.LocalReport.SubreportProcessing -= new SubreportProcessingEventHandler(SubreportProcessingEventHandler);
                _reportViewer.Hyperlink -= new HyperlinkEventHandler(HyperlinkEventHandler);
                this._reportViewer.ReportExport -= new ExportEventHandler(this.ReportViewer_ReportExport);
            }
        }

        /// <summary>
        /// Set when the user clicks into the index or page box. The box's LostFocus handler
        /// navigates only while this is still true, and the Return handlers clear it so the same
        /// input is not applied a second time.
        /// </summary>
        private bool _isTyping = false;
        //<Dictionary<SerialNumber,KeyValuePair<StoredReportId,ReportName>>
        public Dictionary<int, KeyValuePair<string, string>> ReportLists
        {
            get { return _listReports; }
            set
            {
                // Assigning a list loads its entry at key 0 at once, so the dictionary must
                // contain key 0 and must hold at least one report.
                _listReports = value;
                ReportViewer_Load(null, null);
            }
        }

        /// <summary>
        /// Zero-based position in ReportLists. The setter writes a one-based "n of total" into
        /// IndexOfTotal, so index 2 of 5 reports gives "3 of 5", and then updates the report
        /// buttons. ReportLists must be set before this setter runs.
        /// </summary>
        public int CurrentIndex
        {
            get { return _currentIndex; }
            set
            {
                _currentIndex = value;
                IndexOfTotal = (_currentIndex + 1) + " of " + ReportLists.Count.ToString();
                this.CheckButtonsStatus();
            }
        }
        /// <summary>
        /// Zero-based position in _list. The setter writes TotalPages the same way, so page 0 of 3
        /// tables gives "1 of 3", and then updates the page buttons.
        /// </summary>
        public int CurrentPage
        {
            get { return _currentPage; }
            set
            {
                _currentPage = value;
                TotalPages = (_currentPage + 1) + " of " + _list.Count.ToString();
                this.EnableDisableButtons();
            }
        }

        /// <summary>
        /// Disables first/previous on the first page and last/next on the last page. With a single
        /// page both pairs are disabled, because 0 equals both 0 and Count - 1.
        /// </summary>
        void EnableDisableButtons()
        {
            if (CurrentPage == 0)
            {
                btnFristPage.IsEnabled = false;
                btnPrePage.IsEnabled = false;
            }
            else
            {
                btnFristPage.IsEnabled = true;
                btnPrePage.IsEnabled = true;
            }
            if (CurrentPage == _list.Count - 1)
            {
                btnLastPage.IsEnabled = false;
                btnNextPage.IsEnabled = false;
            }
            else
            {
                btnLastPage.IsEnabled = true;
                btnNextPage.IsEnabled = true;
            }
        }
        /// <summary>
        /// Visibility.Hidden keeps the buttons' layout space in WPF, so the bar does not reflow
        /// when a report has only one page.
        /// </summary>
        void ShowHideReportNavigationBar(Visibility visibility)
        {
            btnFristPage.Visibility = visibility;
            btnPrePage.Visibility = visibility;
            btnNextPage.Visibility = visibility;
            btnLastPage.Visibility = visibility;
            textPage.Visibility = visibility;
        }

        /// <summary>
        /// Template name from the last ProcessReport(string, bool) call. ReloadPage uses it as the
        /// data-source name when it switches pages.
        /// </summary>
        private string _templateName = string.Empty;

        public string ReportName
        {
            get
            {
                return _ReportName;
            }
            set
            {
                _ReportName = value;
                OnPropertyChanged("ReportName");
            }
        }

        public string IndexOfTotal
        {
            get { return _indexOfTotal; }
            set
            {
                _indexOfTotal = value;
                OnPropertyChanged("IndexOfTotal");
            }
        }

        public string TotalPages
        {
            get { return _totalPages; }
            set
            {
                _totalPages = value;
                OnPropertyChanged("TotalPages");
            }
        }

        #endregion pagenavigator

        public RDLReportViewer()
        {
            InitializeComponent();
        }

        #region ReportViewer event
        /// <summary>
        /// Called by the ReportLists setter with null arguments. CurrentIndex is set first so the
        /// "1 of n" text and the buttons are updated, and then the first entry loads with isNew
        /// left true so the execution time is stamped.
        /// </summary>
        private void ReportViewer_Load(object sender, EventArgs e)
        {
            CurrentIndex = 0;
            _currentId = _listReports[_currentIndex].Key;
            ReportName = _listReports[_currentIndex].Value;
            ProcessReport(_currentId);
       
        }

        /// <summary>
        /// Finds the Excel Open XML renderer among the viewer's extensions and clears its
        /// non-public m_isVisible field through reflection, which removes it from the export menu.
        /// This depends on the private layout of the ReportViewer library's RenderingExtension
        /// class.
        /// </summary>
        private void DisableExportToExcel()
        {
            RenderingExtension excelExtension = this._reportViewer.LocalReport.ListRenderingExtensions().ToList().Find(x => x.Name.Equals("EXCELOPENXML", StringComparison.CurrentCultureIgnoreCase));
            if (excelExtension != null)
            {
                FieldInfo
                    fi = excelExtension.GetType().GetField("m_isVisible", BindingFlags.NonPublic | BindingFlags.Instance);
                fi.SetValue(excelExtension, false);
            }
        }

        private void ReportViewer_ReportExport(object sender, ReportExportEventArgs e)
        {
            // Cancelling the viewer's own export means this handler alone decides whether and
            // where a file is written.
            e.Cancel = true;
            // An Excel request produces no file at all.
            if (e.Extension.LocalizedName == "Excel")
            {
                return;
            }
            else
            {
                Byte[] content = this._reportViewer.LocalReport.Render(e.Extension.Name);
                // Every extension other than Word is saved as .pdf. For example, LocalizedName
                // "Word" gives the filter "Word (*.docx)|*.docx".
                string type = e.Extension.LocalizedName == "Word" ? "docx" : "pdf";
                string filter = String.Format("{0} (*.{1})|*.{1}", e.Extension.LocalizedName, type);

                string fullpath = string.Empty;
                // ProjectPath is joined by plain concatenation, so it needs a trailing separator.
                // The suggested file name is the report's RDL file name without its extension.
                var diag = new SaveFileDialog()
                {
                    InitialDirectory = GlobalDataSingleton.GetInstance().ProjectPath+"Output\\",
                    FileName = Path.GetFileNameWithoutExtension(this._reportViewer.LocalReport.ReportPath),
                    Filter = filter,
                    RestoreDirectory = true
                };
                if (diag.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                   
                        fullpath = diag.FileName;
                        try
                        {
                            // File.Create overwrites a file that already exists at the chosen
                            // path.
                            using (System.IO.FileStream stream = System.IO.File.Create(fullpath))
                            {
                                stream.Write(content, 0, content.Length);
                            }

                            System.Windows.MessageBox.Show(string.Format("Report exported successfully to '{0}'.", fullpath),
                                "Economics Reporter", MessageBoxButton.OK, MessageBoxImage.Information);
                            // Process.Start opens the saved file with the program the system
                            // associates with its extension.
                            System.Diagnostics.Process.Start(fullpath);
                        }
                        catch (Exception ex)
                        {
                            System.Windows.MessageBox.Show(ex.Message, "Economics Reporter", MessageBoxButton.OK, MessageBoxImage.Error);
                            // Returning here keeps a failed export out of the recent-files list.
                            return;
                        }

                        // Using application dispatcher to make sure whatever type and needs UI updation, it is all within the main UI thread.
                        System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => MRUFileList.GetInstance().Add(fullpath)));

                }
            }
        }
         
        #endregion ReportViewer event
       #region private function
        /// <summary>
        /// Applies the same rule as EnableDisableButtons to the report buttons: first/previous are
        /// off on the first report and last/next are off on the last.
        /// </summary>
        void CheckButtonsStatus()
        {
            if (CurrentIndex == 0)
            {
                btnFristRpt.IsEnabled = false;
                btnPreRpt.IsEnabled = false;
            }
            else
            {
                btnFristRpt.IsEnabled = true;
                btnPreRpt.IsEnabled = true;
            }
            if (CurrentIndex == _listReports.Count - 1)
            {
                btnLastRpt.IsEnabled = false;
                btnNextRpt.IsEnabled = false;
            }
            else
            {
                btnLastRpt.IsEnabled = true;
                btnNextRpt.IsEnabled = true;
            }
        }

        /// <summary>
        /// Loads every entry of ReportLists over one open connection. Unlike the single-report
        /// overload, it also sets ReportsDatabaseDir and does not store the template name in
        /// _templateName, so ReloadPage keeps the name from the last single-report load.
        /// </summary>
        internal void ProcessReport(bool isNew = true)
        {
            AbstractDataBuilder dataBuilderFactory = DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType);
            dataBuilderFactory.ProjectPath = GlobalDataSingleton.GetInstance().ProjectPath;
            dataBuilderFactory.ReportsDatabaseDir = GlobalDataSingleton.GetInstance().ReportsDatabaseDir;
            var databaseAdapter = new DatabaseAdapter(dataBuilderFactory.CreateConnectionString(dataBuilderFactory.ReportsDatabaseName), DatabaseFactories.GetFactory(GlobalDataSingleton.GetInstance().DatabaseType));

            // If Open fails, nothing is loaded and no message is shown.
            if (databaseAdapter.Open())
            {

                // Iterates every report in ReportLists and loads each one into the same viewer in
                // turn, so only the last report stays displayed. ReportLists values are
                // KeyValuePairs, so kv.Value.Key is the stored report ID. It is quoted and its single
                // quotes are doubled in the SQL.
                foreach (var kv in ReportLists)
                {

                    string templateNameQuery = string.Format("SELECT TemplName FROM [Stored Reports] WHERE ID= '{0}' AND TYPE='Crystal'", GlobalDataSingleton.EscapeSqlLiteral(kv.Value.Key));
             
                    var templateName = databaseAdapter.ExecuteScalar(templateNameQuery);
                    LoadReportData(ref databaseAdapter, templateName.ToString(), kv.Value.Key, isNew);
                  
                }
                databaseAdapter.Close();
            }

        }
        /// <summary>
        /// Processes the selected report
        /// </summary>
        internal void ProcessReport(string id, bool isNew=true)
        {
            // Opens a connection from the singleton's database type and project path and reads
            // this report's template name. It loads the report only when that name is non-empty
            // and closes the connection after the attempt.
            AbstractDataBuilder dataBuilderFactory = DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType);
            dataBuilderFactory.ProjectPath = GlobalDataSingleton.GetInstance().ProjectPath;
            DatabaseAdapter databaseAdapter = new DatabaseAdapter(dataBuilderFactory.CreateConnectionString(dataBuilderFactory.ReportsDatabaseName), DatabaseFactories.GetFactory(GlobalDataSingleton.GetInstance().DatabaseType));
            if (databaseAdapter.Open())
            {

                string templateNameQuery = string.Format("SELECT TemplName FROM [Stored Reports] WHERE ID= '{0}' AND TYPE='Crystal'", GlobalDataSingleton.EscapeSqlLiteral(id));
                            // Stored before the empty check so that ReloadPage can reuse it as the
                            // data-source name when pages change later.
                            _templateName = databaseAdapter.ExecuteScalar(templateNameQuery).ToString();

                if (!string.IsNullOrEmpty(_templateName))
                {
                    LoadReportData(ref databaseAdapter, _templateName, id, isNew);
                }
                databaseAdapter.Close();
            }
        }

        /// <summary>
        /// Expects an adapter that is already open; it is handed on so SetReportParameters can run
        /// its parameter queries over the same connection.
        /// </summary>
        private void LoadReportData(ref DatabaseAdapter databaseAdapter, string templateName,string id, bool isNew)
        {
            // StandardReportDir is concatenated directly, so it must end with a path separator. The
            // result is never empty, so the null check below never returns.
            _reportPath = GlobalDataSingleton.GetInstance().StandardReportDir + templateName  + ".RDL";

            if (string.IsNullOrEmpty(_reportPath))
                return;
            // The order matters: InitializeViewer must set ReportPath before SetReportParameters,
            // because GetParameters reads the parameter list from the loaded report definition.
            InitializeViewer();
            SetReportParameters(ref databaseAdapter, id, isNew);
            RDLParser rdlParser = new RDLParser(this._reportViewer.LocalReport.ReportPath);
            DataTable dataTable = new DataTable();

            _list.Clear();

                    // A report's pages are the SelectedReportDataTables entries whose key is the
                    // report ID followed by "_". For example, ID "R7" matches "R7_1" and "R7_2"
                    // but not "R70_1", because of the underscore.
                    _list = GlobalDataSingleton.GetInstance().SelectedReportDataTables.Keys.Where(key => key.StartsWith(id+"_")).ToList();
            // When no table matches, the method returns after the parameters are set, without
            // binding data or refreshing the viewer.
            if (_list.Count == 0)  return;
            ShowHideReportNavigationBar(_list.Count > 1? Visibility.Visible : Visibility.Hidden);
            // Resets to the first page, which also rewrites the "1 of n" text and the page
            // buttons.
            CurrentPage = 0;

            // If the key were missing, the empty DataTable created above would be bound instead.
            if (GlobalDataSingleton.GetInstance().SelectedReportDataTables.ContainsKey(_list[CurrentPage]))
            {
                dataTable = GlobalDataSingleton.GetInstance().SelectedReportDataTables[_list[CurrentPage]];
            }
            // Clearing first leaves exactly one data source, named after the template. The RDL's
            // data set must have that name for the viewer to match the table to it.
            _reportViewer.LocalReport.DataSources.Clear();
            _reportViewer.LocalReport.DataSources.Add(new ReportDataSource(templateName, dataTable));
          
            _reportViewer.RefreshReport();
        }

        /// <summary>
        /// Called by the page handlers after CurrentPage changes. If the key is no longer in the
        /// dictionary, the data already on screen stays.
        /// </summary>
        private void ReloadPage()
        {
            if (GlobalDataSingleton.GetInstance().SelectedReportDataTables.ContainsKey(_list[CurrentPage]))
            {
                _reportViewer.LocalReport.DataSources.Clear();
                // Reuses _templateName from the last ProcessReport(string, bool) call as the
                // data-source name. Only the data changes: parameters and ReportPath are not set
                // again.
                _reportViewer.LocalReport.DataSources.Add(new ReportDataSource(_templateName, GlobalDataSingleton.GetInstance().SelectedReportDataTables[_list[CurrentPage]]));
                _reportViewer.RefreshReport();
            }
        }

        /// <summary>
        /// Loads _reportPath as XML and returns the CommandText of the first DataSet's Query. The
        /// root element's namespace is bound to the prefix "r", so the XPath works whichever RDL
        /// schema namespace the file declares.
        /// </summary>
        private string GetQueryFromReport()
        {
            var reportDocument = new System.Xml.XmlDocument();
            reportDocument.Load(_reportPath);
            var mgr = new System.Xml.XmlNamespaceManager(reportDocument.NameTable);
            mgr.AddNamespace("r", reportDocument.DocumentElement.NamespaceURI);
            mgr.AddNamespace("rd", "http://schemas.microsoft.com/SQLServer/reporting/reportdesigner");

            var dataSets = reportDocument.SelectSingleNode("r:Report/r:DataSets", mgr);
            var dataSetList = dataSets.SelectNodes("r:DataSet", mgr);

            var queryNode = dataSetList[0].SelectSingleNode("r:Query", mgr);
            var cmdTextNode = queryNode.SelectSingleNode("r:CommandText", mgr);
            return cmdTextNode.InnerText;
        }

        /// <summary>
        /// Builds one ReportParameter for each parameter the report declares, matched by
        /// lower-cased name, and sets them all with one SetParameters call. Most names map to a
        /// single-value query run on the open adapter; logoimagepath, decimalseparator, scenario,
        /// projname and executiontime get their values without a query.
        /// </summary>
        private void SetReportParameters(ref DatabaseAdapter databaseAdapter, string id, bool isNew)
        {
            ReportParameterInfoCollection reportParams = this._reportViewer.LocalReport.GetParameters();
            if (reportParams.Count > 0)
            {
                ReportParameter[] arrParams = new ReportParameter[reportParams.Count];
                for (int i = 0; i < reportParams.Count; i++)
                {
                    ReportParameterInfo reportInfo = reportParams[i];
                    arrParams[i] = new ReportParameter();
                    arrParams[i].Name = reportInfo.Name;
                    var queryString = string.Empty;
                    switch (reportInfo.Name.ToLower())
                    {
                        case "kb_app":
                            queryString = "SELECT [KB_App] FROM [0_ELQ_KbAPP]";
                            break;
                        case "projtitle":
                            queryString = "SELECT [Project Title] FROM [0_ELQ_ProjectTitle]";
                            break;
                        case "projloc":
                            queryString = "SELECT [Project Location] FROM [0_ELQ_ProjectLocation]";
                            break;
                        case "esttime":
                            queryString = "SELECT [Kbase Run Date/Time] FROM [0_ELQ_EstRunDateTime]";
                            break;
                        case "repdesc":
                            // As in the template query, the ID is quoted and its single quotes are
                            // doubled.
                            queryString = string.Format("SELECT [Prompt] FROM [Stored Reports] WHERE ID= '{0}' AND TYPE='Crystal'", GlobalDataSingleton.EscapeSqlLiteral(id));
                            break;

                        case "currency":
                            queryString = "SELECT [Project Currency] FROM [0_ELQ_ProjectCurrency]";
                            break;
                        case "prepby":
                            queryString = "SELECT [ProjPreparer] FROM [0_ELQ_ProjectPreparer]";
                            break;
                        case "jobno":
                            queryString = "SELECT [DESCR] From [C] WHERE [ORIGIN]  = 'JOBNUM'";
                            break;
                        case "estclass":
                            queryString = "SELECT [Estimate Class] FROM [0_ELQ_EstClass]";
                            break;
                        case "projdir":
                            queryString = "SELECT [Value] From [Y] WHERE [Description]  = 'Project Directory'";
                            break;
                        case "logoimagepath":
                            // The "file:" prefix turns the path into an external image URL, which
                            // the viewer renders because InitializeViewer turns on
                            // EnableExternalImages.
                            arrParams[i].Values.Add("file:" + Path.Combine(GlobalDataSingleton.GetInstance().ProjectPath, "Output\\logo.bmp"));
                            break;
                        case "executiontime":
                            // Format "g" gives the short date and short time of the current
                            // culture. With isNew false, the stamp from an earlier load is reused.
                            if (isNew)
                                SReportExecuteTime = DateTime.Now.ToString("g", System.Globalization.CultureInfo.CreateSpecificCulture(System.Threading.Thread.CurrentThread.CurrentCulture.Name));
                            break;
                        case "decimalseparator":
                            {
                                // Follows the thread's current culture; under a culture that uses
                                // comma decimals, the parameter receives ",".
                                System.Globalization.CultureInfo cn = new System.Globalization.CultureInfo(System.Threading.Thread.CurrentThread.CurrentCulture.Name);
                                arrParams[i].Values.Add(cn.NumberFormat.NumberDecimalSeparator.ToString());
                            }
                            break;
                    }

                    // These names get values from the singleton or fields, not from a query.
                    // Parameters that the switch above already gave a value skip the query
                    // branch below.
                    if (reportInfo.Name.ToLower() == "scenario")
                    {
                        arrParams[i].Values.Add(GlobalDataSingleton.GetInstance().ScenarioName);
                    }
                    else if (reportInfo.Name.ToLower() == "projname")
                    {
                        arrParams[i].Values.Add(GlobalDataSingleton.GetInstance().ProjectName);
                    }
                    else if (reportInfo.Name.ToLower() == "executiontime")
                    {
                        arrParams[i].Values.Add(SReportExecuteTime);
                    }
                    else if (arrParams[i].Values.Count == 0)
                    {
                        // The "as string" cast turns DBNull, null or any non-string scalar, such
                        // as a date, into null, which becomes "--". Only an empty-string result
                        // leaves the parameter without a value.
                        var value = databaseAdapter.ExecuteScalar(queryString) as string;
                        if (value == null) value = "--";
                        if (!string.IsNullOrEmpty(value))
                        {
                            arrParams[i].Values.Add(value.ToString());
                        }
                    }
                }
                this._reportViewer.LocalReport.SetParameters(arrParams);
            }
        }

        /// <summary>
        /// Does nothing while ReportViewerLoaded is true, so page switches keep the loaded
        /// definition and its parameters. Otherwise it resets the viewer, reapplies the display
        /// settings and the saved zoom, hides Excel export and sets ReportPath. Setting the flag to
        /// true last attaches the event handlers to the viewer as it stands after the reset.
        /// </summary>
        private void InitializeViewer()
        {

            if (!ReportViewerLoaded)
            {
                this._reportViewer.Reset();
                this._reportViewer.LocalReport.EnableExternalImages = true;
                this._reportViewer.LocalReport.EnableHyperlinks = true;
                this._reportViewer.ProcessingMode = ProcessingMode.Local;
                this._reportViewer.AutoSize = true;
                this._reportViewer.ShowBackButton = false;
                this._reportViewer.ShowProgress = true;
                this._reportViewer.ShowStopButton = false;
                this._reportViewer.ShowRefreshButton = false;
                this._reportViewer.DocumentMapWidth = 300;
                this._reportViewer.ZoomMode = zoomMode;
                DisableExportToExcel();
                this._reportViewer.LocalReport.ReportPath = _reportPath;
                ReportViewerLoaded = true;
            }
        }

        /// <summary>
        /// Every subreport receives the same table. The SQL text is read from [Stored Queries] by a
        /// fixed ID and name, executed, and bound under the subreport's first data-source name. If
        /// the connection does not open, an empty table is bound.
        /// </summary>
        private void SubreportProcessingEventHandler(object sender, SubreportProcessingEventArgs e)
        {
            DataTable dataTable = new DataTable();

            AbstractDataBuilder dataBuilderFactory = DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType);
            dataBuilderFactory.ProjectPath = GlobalDataSingleton.GetInstance().ProjectPath;
            DatabaseAdapter databaseAdapter = new DatabaseAdapter(dataBuilderFactory.CreateConnectionString(dataBuilderFactory.ReportsDatabaseName), DatabaseFactories.GetFactory(GlobalDataSingleton.GetInstance().DatabaseType));
            if (databaseAdapter.Open())
            {

                var queryString = databaseAdapter.ExecuteScalar("SELECT SQLStr FROM [Stored Queries] WHERE ID= 'ID000720' AND Name='0_TAQ_Proj_Comments'");
                dataTable = databaseAdapter.ExecuteQuery(queryString.ToString());
                databaseAdapter.Close();
            }

            e.DataSources.Add(new ReportDataSource(e.DataSourceNames[0], dataTable));
        }

        /// <summary>
        /// Links with the "copy" scheme, compared case-insensitively, put the URI's LocalPath on
        /// the clipboard and cancel navigation. All other links are left to the viewer's default
        /// handling.
        /// </summary>
        private void HyperlinkEventHandler(object sender, HyperlinkEventArgs e)
        {
            var uri = new Uri(e.Hyperlink);
            if (uri.Scheme.ToLower() == "copy")
            {
                System.Windows.Forms.Clipboard.SetText(uri.LocalPath);
                e.Cancel = true;
            }
        }

       
        /// <summary>
        /// Backspace is marked handled at the window level. Return moves focus to the host element,
        /// which makes a focused index or page box lose focus; their LostFocus handlers navigate
        /// only if _isTyping is still set.
        /// </summary>
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Back)
            {
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Return)
            {
                _hostwindow.Focus();
            }

            base.OnKeyDown(e);
        }

        /// <summary>
        /// Clears the typing flag and drops the singleton's reference to this window.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            _isTyping = false;
            GlobalDataSingleton.GetInstance()._RDLReportViewer = null;
        }

        /// <summary>
        /// Each report button follows the same steps: save the zoom, move the index, read the ID
        /// and name, clear ReportViewerLoaded so InitializeViewer resets the viewer for the new
        /// ReportPath, load with isNew false so the execution time is kept, and return focus to the
        /// index box.
        /// </summary>
        private void btnFristRpt_Click(object sender, RoutedEventArgs e)
        {
            zoomMode =this._reportViewer.ZoomMode;
            CurrentIndex= 0;
            _currentId = _listReports[_currentIndex].Key;
            ReportName = _listReports[_currentIndex].Value;
            ReportViewerLoaded = false;
            ProcessReport(_currentId, false);
            System.Windows.Input.Keyboard.Focus(textIndex);
        }

        private void btnPreRpt_Click(object sender, RoutedEventArgs e)
        {
            zoomMode =this._reportViewer.ZoomMode;
            // Already on the first report, so there is nothing earlier to load.
            if(_currentIndex<1)return;
            CurrentIndex -= 1;
            _currentId = _listReports[_currentIndex].Key;
            ReportName = _listReports[_currentIndex].Value;
            ReportViewerLoaded = false;
            ProcessReport(_currentId, false);
            System.Windows.Input.Keyboard.Focus(textIndex);
        }

        private void btnNextRpt_Click(object sender, RoutedEventArgs e)
        {
            zoomMode =this._reportViewer.ZoomMode;
            // Already on the last report, so there is nothing later to load.
            if (_currentIndex >= _listReports.Count-1) return;
            CurrentIndex += 1;
            _currentId = _listReports[_currentIndex].Key;
            ReportName = _listReports[_currentIndex].Value;
            ReportViewerLoaded = false;
            ProcessReport(_currentId, false);
            System.Windows.Input.Keyboard.Focus(textIndex);
        }

        private void btnLastRpt_Click(object sender, RoutedEventArgs e)
        {
            zoomMode =this._reportViewer.ZoomMode;
            CurrentIndex = _listReports.Count - 1;
            _currentId = _listReports[_currentIndex].Key;
            ReportName = _listReports[_currentIndex].Value;
            ReportViewerLoaded = false;
            ProcessReport(_currentId, false);
            System.Windows.Input.Keyboard.Focus(textIndex);
        }

        /// <summary>
        /// Parses the first space-separated token of the index box as a one-based report number, so
        /// "3 of 10" or "3" both select the third report. Text that does not parse falls back to
        /// the first report.
        /// </summary>
        private void GotoReportbyIndex()
        {
            try
            {
                zoomMode = this._reportViewer.ZoomMode;
                var str = textIndex.Text.ToString().Split(' ');
                CurrentIndex = Convert.ToInt32(str[0]);
            }
            catch
            {
                CurrentIndex = 0;
            }
            // Converts to zero-based while leaving 0 at 0. For example, "3" gives 2, and "0" or an
            // invalid entry gives 0.
            if (CurrentIndex != 0) CurrentIndex--;

            // Clamps before the dictionary lookup. For example, "15" with 10 reports gives 14,
            // which is then set to 9.
            if (CurrentIndex >= _listReports.Count) CurrentIndex = _listReports.Count - 1;
            _currentId = _listReports[_currentIndex].Key;
            ReportName = _listReports[_currentIndex].Value;
            ReportViewerLoaded = false;
            ProcessReport(_currentId, false);
            // Puts back the "n of total" text that textIndex_PreviewMouseDown replaced with a bare
            // number.
            IndexOfTotal = (_currentIndex + 1) + " of " + _listReports.Count.ToString();
        }

        private void textIndex_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Return acts; every other key, including the four listed ones, does nothing
            // here.
            if (e.Key != Key.Decimal && e.Key != Key.Return && e.Key != Key.Delete && e.Key != Key.Back)
                return;

            if (e.Key == Key.Return)
            {
                GotoReportbyIndex();
                _isTyping = false;
            }
        }

        private void textIndex_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Replaces the "n of total" text with the bare one-based number and selects it for
            // editing. Setting _isTyping makes a later loss of focus commit the typed value.
            this.IndexOfTotal = (_currentIndex + 1).ToString();
            textIndex.Focus();
            textIndex.SelectAll();
            _isTyping = true;
        }

        private void textIndex_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string s = e.Text;
            if (string.IsNullOrEmpty(s)) return;
            char[] chars = s.ToCharArray();
            foreach (var ch in chars)
            {
                // Accepts digits, carriage return, space and a few control characters. Anything
                // else, such as "a", is marked handled and never reaches the box.
                if (!(char.IsDigit(ch) || ch == '\r' || ch == '\u0006' || ch == ' ' || ch == '\u0002'))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Commits a value typed after a click into the box when the user leaves it without
        /// pressing Return.
        /// </summary>
        private void textIndex_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isTyping)
            {
                GotoReportbyIndex();
                _isTyping = false;
            }
        }

        private void btnNextPage_Click(object sender, RoutedEventArgs e)
        {
            // The guards keep CurrentPage inside 0 to _list.Count - 1 before the table is swapped.
            if (CurrentPage >= _list.Count-1) return;
            CurrentPage += 1;
            ReloadPage();
        }
        private void btnLastPage_Click(object sender, RoutedEventArgs e)
        {
            // With a single page this is 0, the same as the first page.
            CurrentPage = _list.Count - 1;
            ReloadPage();
        }

        private void btnFristPage_Click(object sender, RoutedEventArgs e)
        {
            CurrentPage = 0;
            ReloadPage();
        }

        private void btnPrePage_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPage <= 0) return;
            CurrentPage -= 1;
            ReloadPage();
        }

        private void textPage_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // As with the index box, only Return triggers navigation.
            if (e.Key != Key.Decimal && e.Key != Key.Return && e.Key != Key.Delete && e.Key != Key.Back)
                return;
            if (e.Key == Key.Return)
            {
                NavigateReportbyPage();
                _isTyping = false;
            }
        }

        private void textPage_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Shows the bare one-based page number for editing and marks typing, so LostFocus
            // commits the value.
            this.TotalPages = (_currentPage + 1).ToString();
            textPage.Focus();
            textPage.SelectAll();
            _isTyping = true;
        }
        private void textPage_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isTyping)
            {
                NavigateReportbyPage();
                _isTyping = false;
            }
        }

        /// <summary>
        /// Reads the page box the same way GotoReportbyIndex reads the index box. For example, "2
        /// of 5" selects page 1, "9" with 5 pages becomes 8 and is clamped to 4, and text that does
        /// not parse selects page 0.
        /// </summary>
        private void NavigateReportbyPage()
        {
            try
            {
                var str = textPage.Text.ToString().Split(' ');
                CurrentPage = Convert.ToInt32(str[0]);
            }
            catch
            {
                CurrentPage = 0;
            }
            if (CurrentPage != 0) CurrentPage--;

            if (CurrentPage >= _list.Count) CurrentPage = _list.Count - 1;
            ReloadPage();
            // Rewrites the "n of total" text after the edit.
            TotalPages = (_currentPage + 1) + " of " + _list.Count.ToString();
        }

        #endregion private function
    }
}
