/*
 * Window that pages through a list of management reports one at a time in a grid and can export
 * all of them to an Excel workbook. DicLisIds must be set before the grid loads; its keys are
 * positions 0 to Count-1 and each value pairs a report id with a report name. CurrentIndex is the
 * one piece of navigation state: setting it refreshes the "n of total" text and the first,
 * previous, next and last buttons. Every navigation path then reads the id and name at that index
 * and calls ShowCurrentReport, which rebuilds columns and rows from the report's DataTable.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using RaltaBex.Global;
using RaltaBex.ShowManagementRpts;
using RaltaBex.Utility;
using BelneLia.Engineering.GridControls.Bindings;
using BelneLia.Engineering.GridControls.EventArgs;
using Binding = System.Windows.Data.Binding;

namespace RaltaBex
{
    /// <summary>
    /// Interaction logic for ShowManagementRptForm.xaml
    /// </summary>
    public partial class ShowManagementRptForm : Window, INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        /// <summary>
        /// Grid source for the report on display; rebuilt on every switch of report.
        /// </summary>
        private BindingDataTable _RptBindingDataTable;
        /// <summary>
        /// Rows of the report on display; the same collection is cleared and refilled on every
        /// switch rather than replaced.
        /// </summary>
        private ObservableCollection<GridEntryStrStr> _dataGridItemsSource = new ObservableCollection<GridEntryStrStr>();
        private readonly Dictionary<string, ObservableCollection<GridEntryStrStr>> _AlldataGridItemsSource = new Dictionary<string, ObservableCollection<GridEntryStrStr>>();

        private Dictionary<int, KeyValuePair<string, string>> _DiclisIds;

        private int _currentIndex;
        private string _ReportName;
        /// <summary>
        /// Id of the report on display, read from DicLisIds at the current index.
        /// </summary>
        private string _currentId = "";
        private string _indexOfTotal;
        /// <summary>
        /// Set when the page box is clicked into; losing focus navigates only while this is set.
        /// </summary>
        private bool _isTyping = false;

        public ShowManagementRptForm()
        {
            InitializeComponent();
        }

        #region Properties

        public ObservableCollection<GridEntryStrStr> DataGridItemsSource
        {
            get { return _dataGridItemsSource; }
            set
            {
                _dataGridItemsSource = value;
            }
        }

        public Dictionary<string, ObservableCollection<GridEntryStrStr>> AllDataGridItemsSource
        {
            get { return _AlldataGridItemsSource; }
        }
        /// <summary>
        /// The collection of report ids and report names.
        /// </summary>
        public Dictionary<int, KeyValuePair<string, string>> DicLisIds
        {
            get { return _DiclisIds; }
            set { _DiclisIds = value; }
        }
        /// <summary>
        /// Current index of the report will be shown.
        /// </summary>
        public int CurrentIndex
        {
            get
            {
                return _currentIndex;
            }
            set
            {
                _currentIndex = value;
                // Reads DicLisIds.Count, so the list must be set before any index is assigned;
                // e.g. index 2 with 5 reports shows "3 of 5".
                IndexOfTotal = (_currentIndex + 1) + " of " + _DiclisIds.Count.ToString();
                CheckButtonsStatus();
            }
        }

        private void CheckButtonsStatus()
        {
            // At index 0 the first and previous buttons are disabled.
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

            // At the last index next and last are disabled; with a single report both conditions
            // hold at index 0, so all four buttons are disabled.
            if (CurrentIndex == _DiclisIds.Count - 1)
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

        public string ReportName
        {
            get { return _ReportName; }
            set
            {
                _ReportName = value;
                this.OnPropertyChanged("ReportName");
            }
        }

        public string IndexOfTotal
        {
            get { return _indexOfTotal; }
            set
            {
                _indexOfTotal = value;
                this.OnPropertyChanged("IndexOfTotal");
            }
        }

        #endregion

        private void GridControl_Loaded(object sender, RoutedEventArgs e)
        {
            // With no reports nothing is shown and CurrentIndex is never set, so the index text
            // and buttons stay as they were.
            if (_DiclisIds.Count == 0)
            {
                return;
            }

            this.CurrentIndex = 0;

            // Keys are positions, so the current index is looked up directly as a key.
            KeyValuePair<string, string> keyValuePair = _DiclisIds[_currentIndex];
            this._currentId = keyValuePair.Key;
            this.ReportName = keyValuePair.Value;

            ShowCurrentReport(_currentId);
        }

        private void ShowCurrentReport(string id)
        {
            // Cleared first so a table from the previous report is never reattached to the grid.
            _RptBindingDataTable = null;
            gridControl.DataSource = null; // So far this is a hard way to avoid the next report display to be blank.
            CreateDataGridAndItemsSource(id);
            if (_RptBindingDataTable != null)
            {
                // Rows are attached to the table before the table becomes the grid's source.
                _RptBindingDataTable.ItemsSource = _dataGridItemsSource;
                gridControl.DataSource = _RptBindingDataTable;
            }
        }

        private void CreateDataGridAndItemsSource(string id)
        {
            // Columns and rows are both built from this one DataTable, so column i and the row
            // member Str{i} line up.
            var dt = GlobalDataSingleton.GetInstance().GetManagementReportsData(id);
            _RptBindingDataTable = new BindingDataTable(CreateColumnList(dt));
            CreateItemsSource(id, dt);
        }


        private List<BindingDataColumn> CreateColumnList(DataTable dt)
        {
            var dataColumnList = new List<BindingDataColumn>();
            for (var idx = 0; idx < dt.Columns.Count; idx++)
            {
                // Each column binds one-way to the dynamic member Str{idx}, which GridEntryStrStr
                // creates in the order cells are assigned; e.g. the third column binds Str2 and
                // takes its header from the DataTable column name.
                var dataGridColumn = new BindingDataColumn(new Binding
                {
                    Path = new PropertyPath("Str" + idx),
                    Mode = System.Windows.Data.BindingMode.OneWay
                }) { Header = dt.Columns[idx].ColumnName, Width = 120, IsReadOnly = true, CanSorting = true };
                dataColumnList.Add(dataGridColumn);
            }

            return dataColumnList;
        }

        private ObservableCollection<GridEntryStrStr> CreateItemsSource(string sId, DataTable dt)
        {
            _dataGridItemsSource.Clear();
            // Optional per-column format strings for this report.
            string[] formatArray = GlobalDataSingleton.GetInstance().GetFormatArray(sId);
            foreach (DataRow dr in dt.Rows)
            {
                dynamic ge = new GridEntryStrStr();
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    object cellValue = dr[i];
                    // A format is applied only when there is exactly one format per column and
                    // this one is non-empty, and only if the cell text parses as a double;
                    // otherwise the raw cell object is kept. E.g. a cell "1234.5" with format "N2"
                    // becomes "1,234.50" under the current culture.
                    if (formatArray != null && (formatArray.Length == dt.Columns.Count)
                        && !string.IsNullOrEmpty(formatArray[i]))
                    {
                        double d;
                        if (double.TryParse(dr[i].ToString(), out d))
                        {
                            cellValue = d.ToString(formatArray[i]);
                        }
                    }
                    // Each assignment adds the next StrN member, so cells must be assigned in
                    // column order to match the column bindings.
                    ge.Str = cellValue;

                }
                _dataGridItemsSource.Add(ge);
            }
            return _dataGridItemsSource;
        }

        private void btnFristRpt_Click(object sender, RoutedEventArgs e)
        {
            CurrentIndex = 0;
            // After CurrentIndex is set, each handler reads the id and name at that index and
            // reloads the grid.
            _currentId = _DiclisIds[_currentIndex].Key;
            ReportName = _DiclisIds[_currentIndex].Value;
            ShowCurrentReport(_currentId);
            Keyboard.Focus(textIndex);
        }

        private void btnPreRpt_Click(object sender, RoutedEventArgs e)
        {
            // Stops at the first report; without it the lookup would use key -1, which does not
            // exist.
            if (_currentIndex <= 0)
            {
                return;
            }
            CurrentIndex = CurrentIndex - 1;
            _currentId = _DiclisIds[_currentIndex].Key;
            ReportName = _DiclisIds[_currentIndex].Value;
            ShowCurrentReport(_currentId);
            Keyboard.Focus(textIndex);
        }

        private void btnNextRpt_Click(object sender, RoutedEventArgs e)
        {
            // Stops at the last report, whose index is Count-1.
            if (_currentIndex >= _DiclisIds.Count - 1)
            {
                return;
            }
            CurrentIndex = CurrentIndex + 1;
            _currentId = _DiclisIds[_currentIndex].Key;
            ReportName = _DiclisIds[_currentIndex].Value;
            ShowCurrentReport(_currentId);
            Keyboard.Focus(textIndex);

        }

        private void btnLastRpt_Click(object sender, RoutedEventArgs e)
        {
            CurrentIndex = _DiclisIds.Count - 1;
            _currentId = _DiclisIds[_currentIndex].Key;
            ReportName = _DiclisIds[_currentIndex].Value;
            ShowCurrentReport(_currentId);
            Keyboard.Focus(textIndex);
        }

        private void textIndex_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string input = e.Text;
            if (string.IsNullOrEmpty(input))
            {
                return;
            }
            foreach (char aChar in input.ToCharArray())
            {
                // Lets through digits, carriage return, space and two control characters; any
                // other character in the composed text cancels the whole input.
                if (!(char.IsDigit(aChar) || aChar == '\r' || aChar == '\x0006' || aChar == ' ' || aChar == '\x0002'))
                {
                    e.Handled = true;
                }
            }
        }

        private void textIndex_LostFocus(object sender, RoutedEventArgs e)
        {
            // Navigates only after a click put the box into typing mode; Return clears the flag,
            // so focus leaving after a Return jump does not reload the report.
            if (this._isTyping)
            {
                GotoReportbyIndex();
                this._isTyping = false;
            }
        }

        private void GotoReportbyIndex()
        {
            try
            {
                // Math.Abs turns "-3" into 3; text that fails to convert, such as letters or a
                // value past the int range, falls to index 0 through the catch.
                this.CurrentIndex = Math.Abs(Convert.ToInt32(textIndex.Text.ToString()));
            }
            catch
            {
                this.CurrentIndex = 0;
            }
            // Typed numbers are 1-based: 4 becomes index 3, while 1 and 0 both land on index 0.
            if (this.CurrentIndex != 0)
            {
                this.CurrentIndex = this.CurrentIndex - 1;
            }
            // Numbers past the end go to the last report; e.g. 9 with 5 reports gives 8, then
            // index 4.
            if (this.CurrentIndex >= _DiclisIds.Count)
            {
                this.CurrentIndex = _DiclisIds.Count - 1;
            }
            _currentId = _DiclisIds[_currentIndex].Key;
            ReportName = _DiclisIds[_currentIndex].Value;
            ShowCurrentReport(_currentId);
            // Restores the full "n of total" text, which the mouse-down handler replaced with the
            // bare number.
            this.IndexOfTotal = (_currentIndex + 1) + " of " + _DiclisIds.Count.ToString();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _isTyping = false;
            // Drops the reference to this window that the global singleton holds.
            if (GlobalDataSingleton.GetInstance()._ShowManagementRptForm != null)
                GlobalDataSingleton.GetInstance()._ShowManagementRptForm = null;
        }

        private void textIndex_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // While editing, the box shows only the 1-based number, e.g. "3" instead of "3 of 5",
            // selected so that typing replaces it.
            this.IndexOfTotal = (_currentIndex + 1).ToString();
            textIndex.Focus();
            textIndex.SelectAll();
            this._isTyping = true;
        }

        private void textIndex_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Every key except Return returns here, whether it is one of the listed keys or not;
            // only Return applies the typed page.
            if (e.Key != Key.Decimal && e.Key != Key.Return && e.Key != Key.Delete && e.Key != Key.Back)
            {
                return;
            }

            if (e.Key == Key.Return)
            {
                GotoReportbyIndex();
                this._isTyping = false;
            }
        }
        private ICommand _ExportToExcelCommand;

        public ICommand ExportToExcelCommand
        {
            get
            {
                if (_ExportToExcelCommand == null)
                {
                    // Created on first read and reused afterwards; CanExecute always returns true,
                    // so the command is always enabled.
                    _ExportToExcelCommand = new RelayCommand((arg) => ExportToExcelCommand_Executed(arg), (arg) => ExportToExcelCommand_CanExecute(arg));
                }

                return _ExportToExcelCommand;
            }
        }
        private bool ExportToExcelCommand_CanExecute(object arg)
        {
            return true;
        }

        private void ExportToExcelCommand_Executed(object obj)
        {
            GlobalDataSingleton productInfo = GlobalDataSingleton.GetInstance();
            // The display name given to the writer depends on the product code in the global
            // settings, with a default for any other code.
            string productName = "Aspen Capital Cost Estimator";
            if (productInfo.ProductName == "AICE")
            {
                productName = "Aspen In-Plant Cost Estimator";
            }
            else if (productInfo.ProductName == "APEA")
            {
                productName = "Aspen Process Economic Analyzer";
            }

            String sProjectName = String.Empty;
            String sScenarioName = String.Empty;
            // Takes the last two path parts as scenario name and project name, ignoring a
            // trailing backslash; e.g. "C:\Proj\Run\" gives scenario "Run" and name "Proj".
            String[] sPaths = productInfo.ProjectPath.Split('\\');
            // Split leaves an empty last element when the path ends with a backslash, so the names
            // sit one place further left.
            if (sPaths[sPaths.Length - 1] == String.Empty)
            {
                sScenarioName = sPaths[sPaths.Length - 2];
                sProjectName = sPaths[sPaths.Length - 3];
            }
            else
            {
                sScenarioName = sPaths[sPaths.Length - 1];
                sProjectName = sPaths[sPaths.Length - 2];
            }

            // Path.Combine adds a separator when ProjectPath lacks one.
            string fileName = Path.Combine(productInfo.ProjectPath, "ManagementReports.xlsx");
            FlexcelWriter fw = new FlexcelWriter(sProjectName, sScenarioName, fileName, productName);
            // One worksheet per report, in list order and titled by report name; the first sheet
            // that fails ends the export with no index sheet, no save and no message.
            foreach (var vKeyValuePair in _DiclisIds)
            {
                KeyValuePair<string, string> kvPair = vKeyValuePair.Value;
                var dt = GlobalDataSingleton.GetInstance().GetManagementReportsData(kvPair.Key);
                if (!fw.WriteWorksheet(kvPair.Value, dt))
                {
                    return;
                }
            }

            // The index sheet is built after all report sheets, then Exit saves to fileName; a
            // false result shows an error and stops.
            fw.CreateIndexSheet();
            if (!fw.Exit(fileName))
            {
                MessageBox.Show(fileName + " could not be saved.", "RaltaBex", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Opens the saved workbook with its associated program and adds it to the recent-files
            // list through the application dispatcher.
            if (File.Exists(fileName))
            {
                Process.Start(fileName);
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    MRUFileList.GetInstance().Add(fileName);
                }));
            }
        }

        private void gridControl_DefaultContextMenuOpening(object sender, DefaultContextMenuEventArgs e)
        {
            AddContextMenu(e);
        }

        /// <summary>
        /// Virtual so a derived window can change the menu; Copy is added on every opening, aimed
        /// at the grid.
        /// </summary>
        public virtual void AddContextMenu(DefaultContextMenuEventArgs e)
        {
            // Adding separator between build-in context menu items and custom context menu items
            if (e.DefaultContextMenu.Items.Count > 0)
                e.DefaultContextMenu.Items.Insert(0, new Separator());

            // Adding Copy to context menu
            e.DefaultContextMenu.Items.Add(new MenuItem
            {
                Icon = new Image { Source = new BitmapImage(new System.Uri("pack://application:,,,/RaltaBex;component/Images/Copy16.ico", UriKind.RelativeOrAbsolute)) },
                Command = ApplicationCommands.Copy,
                CommandTarget = e.GridControl
            });

            // Paste appears only when the menu opens on a cell or a row header, and is enabled
            // according to the command's own CanExecute check against the grid.
            if (e.IsOpenFromGridCell || e.IsOpenFromRowHeader)
            {
                // Adding Paste to context menu
                e.DefaultContextMenu.Items.Add(new MenuItem
                {
                    Icon = new Image { Source = new BitmapImage(new System.Uri("pack://application:,,,/RaltaBex;component/Images/Paste16.ico", UriKind.RelativeOrAbsolute)) },
                    Command = ApplicationCommands.Paste,
                    CommandTarget = e.GridControl,
                    IsEnabled = ApplicationCommands.Paste.CanExecute(null, e.GridControl)
                });
            }
        }
    }
}
