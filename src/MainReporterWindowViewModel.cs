/*
 * Drives the reporter main window: a list of report types, each with its own tree of selectable
 * reports, and commands that load, check, expand, save and run those trees. Trees come either from
 * a saved Reporter.xml in the project folder or from the global singleton. Each tree is cached by
 * report type in ItemsCollectionDictionary, so switching types keeps its check and expand state.
 * IsAllChecked and IsExpandCollapse mirror the single root of the shown tree. Running the selected
 * reports locks the database, opens a form chosen by report type, then unlocks the database and
 * closes the reports adapter.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using RaltaBex.Utility;
using RaltaBex.Global;
using RaltaBex.Database;
using RaltaBex.Trending;
using RaltaBex.DatabaseInfo;

namespace RaltaBex
{
    public class MainReporterWindowViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached; the setters below pass their own
        /// property name so bindings refresh.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }
        }

        #region Properties

        /// <summary>
        /// Holds the four localized report type names set in the constructor; the setter raises no
        /// change notification, so the collection should be replaced only before the view binds to
        /// it.
        /// </summary>
        private ObservableCollection<string> _reportModeCollection = null;
        public ObservableCollection<string> ReportModeCollection
        {
            get
            {
                return _reportModeCollection;
            }
            set
            {
                if (this._reportModeCollection != value)
                {
                    _reportModeCollection = value;
                }
            }
        }
        string _ReportType = string.Empty;
        /// <summary>
        /// On the first read while empty, this falls back to the global report type. The command
        /// handlers write _ReportType directly from the combo box, which bypasses
        /// OnPropertyChanged.
        /// </summary>
        public string ReportType
        {
            get
            {
                if (String.IsNullOrEmpty(_ReportType))
                {
                    _ReportType = GlobalDataSingleton.GetInstance().ReportType;
                }
                return _ReportType;
            }
            set 
            { 
                _ReportType = value;
                OnPropertyChanged("ReportType");
            }
        }
        private string _title = null;
        /// <summary>
        /// Built once on first read and then cached. For example, project "Plant" and scenario
        /// "Base" give "Plant (Base) - " followed by the resource title. Assigning null or an empty
        /// string makes the next read rebuild it.
        /// </summary>
        public string Title
        {
            get
            {
                if (String.IsNullOrEmpty(_title))
                {
                    _title = GlobalDataSingleton.GetInstance().ProjectName
                        + " (" + GlobalDataSingleton.GetInstance().ScenarioName + ") - "
                        + Properties.Resources.RaltaBex_MainGUITitle;
                }
                return _title;
            }
            set 
            { 
                _title = value;
                OnPropertyChanged("Title");
            }
        }
        
        /// <summary>
        /// Read from the MRU singleton on each access; this view model keeps no field for the list.
        /// </summary>
        public ObservableCollection<string> RecentReports
        {
            get
            {
                return MRUFileList.GetInstance().RecentReports ;
            }
        }

        private bool? _isAllChecked = null;
        /// <summary>
        /// Three-state value: true or false when the single root is fully checked or unchecked, and
        /// null when it is only partly checked. RunCommand treats null like true, and
        /// CheckAllCommand pushes this value into the tree.
        /// </summary>
        public bool? IsAllChecked
        {
            get
            {
                return _isAllChecked;
            }

            set
            {
                if(_isAllChecked != value)
                {
                    _isAllChecked = value;
                    OnPropertyChanged("IsAllChecked");
                }
            }
        }
        private bool _isExpandCollapse = false;
        /// <summary>
        /// Target expansion state that ExpandCollapseCommand applies to every node; it is synced
        /// from the single root whenever the tree changes.
        /// </summary>
        public bool IsExpandCollapse
        {
            get
            {
                return _isExpandCollapse;
            }

            set
            {
                if (_isExpandCollapse != value)
                {
                    _isExpandCollapse = value;
                    OnPropertyChanged("IsExpandCollapse");
                }
            }
        }
       
        /// <summary>
        /// Cache of report trees keyed by report type name. Each entry is filled from Reporter.xml
        /// or from the global singleton the first time its type is shown. SaveSelectionsCommand
        /// writes the first root of every entry back to the file. Dictionary.Add throws on a key
        /// that is already present, so each type may enter the cache only once.
        /// </summary>
        private Dictionary<string, ObservableCollection<TreeViewModel>> ItemsCollectionDictionary
            = new Dictionary<string, ObservableCollection<TreeViewModel>>();
        private bool _IsCurrentSaved = true;
        /// <summary>
        /// Set to false after a check or expand change and to true after a save; it gates
        /// SaveSelectionsCommand. No notification is raised, so the save button re-evaluates
        /// through WPF command requery instead.
        /// </summary>
        public bool IsCurrentSaved
        {
            get
            {
                return _IsCurrentSaved;
            }

            set
            {
                _IsCurrentSaved = value;
            }
        }

        private ObservableCollection<TreeViewModel> _itemsCollection = new ObservableCollection<TreeViewModel>();
        public ObservableCollection<TreeViewModel> ItemsCollection
        {
            get
            {
                return _itemsCollection;
            }
            // Swapping in a different tree first syncs the header toggles from its root, then
            // notifies the view.
            set
            {
                if (this._itemsCollection != value)
                {
                    _itemsCollection = value;
                    SetButtonsState();
                    OnPropertyChanged("ItemsCollection");
                }
            }
        }

        #endregion Class Level Properties//


        #region Constructor

        /// <summary>
        /// Fills the report type list, then blocks on the modal loading form before the window can
        /// use this view model.
        /// </summary>
        public MainReporterWindowViewModel()
        {
            ReportModeCollection = new ObservableCollection<string>
            {
                Properties.Resources.RaltaBex_MainGUIReportType1,
                Properties.Resources.RaltaBex_MainGUIReportType2,
                Properties.Resources.RaltaBex_MainGUIReportType3,
                Properties.Resources.RaltaBex_MainGUIReportType4
            };
            this.UpdateReporter();
        }

        #endregion Constructor//

        #region ReportTypeSelectionChangedCommand Command
        ICommand _reportTypeSelectionChangedCommand;
        public ICommand ReportTypeSelectionChangedCommand
        {
            get
            {
                // Created on first access and reused, so the bound control always sees the same
                // command instance; the other commands follow the same pattern.
                if (_reportTypeSelectionChangedCommand == null)
                {
                    _reportTypeSelectionChangedCommand = new RelayCommand(ReportTypeSelectionChangedCommand_Executed, ReportTypeSelectionChangedCommand_CanExecute);
                }
                return _reportTypeSelectionChangedCommand;
            }
        }

        /// <summary>
        /// Runs the database state check whenever WPF requeries commands, because RelayCommand
        /// hooks RequerySuggested, so this can show the loading form. The check's result is ignored
        /// and the command is always enabled.
        /// </summary>
        private bool ReportTypeSelectionChangedCommand_CanExecute(object arg)
        {
            CanReportsExecute();
            return true;
        }

        /// <summary>
        /// obj is the report type ComboBox; null leaves the current tree unchanged.
        /// </summary>
        private void ReportTypeSelectionChangedCommand_Executed(object obj)
        {
            if (obj == null)
            {
                return;
            }
            SetTreeViewModels(obj);
        }
        /// <summary>
        /// Casts the parameter to ComboBox, so callers must pass the combo box itself. Its selected
        /// item's text becomes the current report type.
        /// </summary>
        private void SetTreeViewModels(object obj)
        {
            ComboBox cb = (ComboBox)obj;
            _ReportType = cb.SelectedItem.ToString();
            AssignTreeViewItems(_ReportType);
        }
        /// <summary>
        /// Reuses the cached tree for a type seen before, which keeps the user's checks. Otherwise
        /// it fetches a new tree from the global singleton and caches that same instance. The
        /// intermediate empty collection also passes through the ItemsCollection setter, which
        /// raises a change for an empty tree before the real one arrives.
        /// </summary>
        private void AssignTreeViewItems(string reportType)
        {
            if (ItemsCollectionDictionary.Count > 0 && ItemsCollectionDictionary.Keys.Contains(reportType))
            {
                ItemsCollection = ItemsCollectionDictionary[reportType];
                return;
            }
            ItemsCollection = new ObservableCollection<TreeViewModel>();
            ItemsCollection = GlobalDataSingleton.GetInstance().GetReportsCollectionByType(reportType);
            ItemsCollectionDictionary.Add(reportType, ItemsCollection);
        }

        /// <summary>
        /// Only a single root can stand for the whole tree; with zero or several roots the toggles
        /// keep their previous values.
        /// </summary>
        private void SetButtonsState()
        {
            if (ItemsCollection.Count == 1)
            {
                IsAllChecked = ItemsCollection[0].IsChecked;
                IsExpandCollapse = ItemsCollection[0].IsExpanded;
            }
        }

        #endregion ReportTypeSelectionChangedCommand Command//

        #region ReportTypeLoadedCommand Command
        ICommand _reportTypeLoadedCommand;
        public ICommand ReportTypeLoadedCommand
        {
            get
            {
                if (_reportTypeLoadedCommand == null)
                {
                    _reportTypeLoadedCommand = new RelayCommand(ReportTypeLoadedCommand_Executed, ReportTypeLoadedCommand_CanExecute);
                }
                return _reportTypeLoadedCommand;
            }
        }

        private bool ReportTypeLoadedCommand_CanExecute(object arg)
        {
            return true;
        }

        /// <summary>
        /// Runs once the report type combo box has loaded. CheckProductType first removes a
        /// Reporter.xml that was written for another product, so only a matching file is read.
        /// Without a file, the tree comes from the global singleton. Otherwise every saved root is
        /// cached under its report type before the current type's tree is picked.
        /// </summary>
        private void ReportTypeLoadedCommand_Executed(object obj)
        {
            if (obj == null)
            {
                return;
            }
            CheckProductType();
            // The name is appended directly, so ProjectPath is expected to end with a directory
            // separator.
            string fileName = GlobalDataSingleton.GetInstance().ProjectPath + "Reporter.xml";

            if (!File.Exists(fileName))
            {
                SetTreeViewModels(obj);
                return;
            }
            ComboBox cb = (ComboBox)obj;
            _ReportType = cb.SelectedItem.ToString();
            using (Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                XmlSerializer xmlser = new XmlSerializer
                    (typeof(SerializeDictionary.SerializableDictionary<string, TreeViewModel>));

                if (stream.Position > 0)
                {
                    stream.Position = 0;
                }
                SerializeDictionary.SerializableDictionary<string, TreeViewModel> savedTrees
                    = (SerializeDictionary.SerializableDictionary<string, TreeViewModel>)xmlser.Deserialize(stream);
                // A null result falls back to the singleton's tree for the current type.
                if (savedTrees == null)
                {
                    SetTreeViewModels(obj);
                    return;
                }

                // Each saved type holds one root, so it becomes a one-element collection. A key
                // that is already cached makes Add throw.
                foreach (KeyValuePair<string, TreeViewModel> item in savedTrees)
                {
                    ItemsCollectionDictionary.Add(item.Key, new ObservableCollection<TreeViewModel> { item.Value });
                }
                // Parent is not serialized, so the links must be rebuilt before any check change
                // can roll up to parent nodes.
                SetTreeViewModelsParent();
                // A type missing from the file is loaded from the singleton instead.
                if (ItemsCollectionDictionary.ContainsKey(_ReportType))
                {
                    ItemsCollection = ItemsCollectionDictionary[_ReportType];
                }
                else
                {
                    SetTreeViewModels(obj);
                }
                // In autorun mode, only the Excel type runs at once. It runs with a null
                // parameter, and only if RunCommand is enabled, meaning the tree is not empty and
                // not wholly unchecked.
                if (GlobalDataSingleton.GetInstance().RunType.Contains("REPORTER_AUTORUN"))
                {
                    if (_ReportType == "Excel" && RunCommand.CanExecute(null))
                    {
                        RunCommand.Execute(null);
                    }
                }
            }
        }

        /// <summary>
        /// Walks every cached tree, not just the shown one, so all types get their parent links.
        /// </summary>
        private void SetTreeViewModelsParent()
        {
            if (ItemsCollectionDictionary == null)
            {
                return;
            }
            foreach (ObservableCollection<TreeViewModel> items in ItemsCollectionDictionary.Values)
            {
                foreach (TreeViewModel item in items)
                {
                    item.SetChildrenParent();
                }
            }
        }
        #endregion ReportTypeLoadedCommand Command//

        #region DatabaseInfoCommand Command
        ICommand _databaseInfoCommand;
        public ICommand DatabaseInfoCommand
        {
            get
            {
                if (_databaseInfoCommand == null)
                {
                    _databaseInfoCommand = new RelayCommand(DatabaseInfoCommand_Executed, DatabaseInfoCommand_CanExecute);
                }
                return _databaseInfoCommand;
            }
        }

        private bool DatabaseInfoCommand_CanExecute(object arg)
        {
            return true;
        }

        /// <summary>
        /// Opened as a modal window owned by the main window, so the main window is blocked until
        /// it closes.
        /// </summary>
        private void DatabaseInfoCommand_Executed(object obj)
        {
            DatabaseInfoWindow dbInfoWindow = new DatabaseInfoWindow(GlobalDataSingleton.GetInstance().ProjectPath);
            dbInfoWindow.Owner = Application.Current.MainWindow;
            dbInfoWindow.ShowDialog();
        }
        #endregion DatabaseInfoCommand Command//

        #region OpenRecentReportCommand Command
        ICommand _openRecentReportCommand;
        public ICommand OpenRecentReportCommand
        {
            get
            {
                if (_openRecentReportCommand == null)
                {
                    _openRecentReportCommand = new RelayCommand(OpenRecentReportCommand_Executed, OpenRecentReportCommand_CanExecute);
                }
                return _openRecentReportCommand;
            }
        }

        private bool OpenRecentReportCommand_CanExecute(object arg)
        {
            return true;
        }

        private void OpenRecentReportCommand_Executed(object obj)
        {
            // Passes the clicked item's text to the MRU list to open.
            MRUFileList.GetInstance().Open(obj.ToString());
        }
        #endregion OpenRecentReportCommand Command//

        #region AddTrendToDBCommand Command
        ICommand _addTrendToDBCommand;
        public ICommand AddTrendToDBCommand
        {
            get
            {
                if (_addTrendToDBCommand == null)
                {
                    _addTrendToDBCommand = new RelayCommand(AddTrendToDBCommand_Executed, AddTrendToDBCommand_CanExecute);
                }
                return _addTrendToDBCommand;
            }
        }

        private bool AddTrendToDBCommand_CanExecute(object arg)
        {
            return true;
        }

        private void AddTrendToDBCommand_Executed(object obj)
        {
            TrendingData.AddTrendData();
        }
        #endregion AddTrendToDBCommand Command//

        #region OpenTrendDataCommand Command
        ICommand _openTrendDataCommand;
        public ICommand OpenTrendDataCommand
        {
            get
            {
                if (_openTrendDataCommand == null)
                {
                    _openTrendDataCommand = new RelayCommand(OpenTrendDataCommand_Executed, OpenTrendDataCommand_CanExecute);
                }
                return _openTrendDataCommand;
            }
        }

        private bool OpenTrendDataCommand_CanExecute(object arg)
        {
            // Viewing trend data is enabled only while TrendingData reports stored data; clearing
            // uses the same check.
            return TrendingData.IsTrendDataAvailable();
        }

        private void OpenTrendDataCommand_Executed(object obj)
        {
            TrendingData.ViewTrendData();
        }
        #endregion OpenTrendDataCommand Command//

        #region ClearAllTrendsCommand Command
        ICommand _clearAllTrendsCommand;
        public ICommand ClearAllTrendsCommand
        {
            get
            {
                if (_clearAllTrendsCommand == null)
                {
                    _clearAllTrendsCommand = new RelayCommand(ClearAllTrendsCommand_Executed, ClearAllTrendsCommand_CanExecute);
                }
                return _clearAllTrendsCommand;
            }
        }

        private bool ClearAllTrendsCommand_CanExecute(object arg)
        {
            return TrendingData.IsTrendDataAvailable();
        }

        private void ClearAllTrendsCommand_Executed(object obj)
        {
            TrendingData.ClearTrendData();
        }
        #endregion ClearAllTrendsCommand Command//

        #region CheckAllCommand Command
        ICommand _checkAllCommand;
        public ICommand CheckAllCommand
        {
            get
            {
                if (_checkAllCommand == null)
                {
                    _checkAllCommand = new RelayCommand(CheckAllCommand_Executed, CheckAllCommand_CanExecute);
                }
                return _checkAllCommand;
            }
        }

        private bool CheckAllCommand_CanExecute(object arg)
        {
            // Bulk check and expand are disabled on an empty tree.
            if (ItemsCollection.Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies IsAllChecked to every root and everything below it. A null value makes the roots
        /// indeterminate and leaves their children unchanged, because neither the setter nor
        /// SetChildrenChecked pushes null down.
        /// </summary>
        private void CheckAllCommand_Executed(object obj)
        {
            if (ItemsCollection == null)
            {
                return;
            }
            foreach (TreeViewModel item in ItemsCollection)
            {
                item.IsChecked = _isAllChecked;
                item.SetChildrenChecked(_isAllChecked);
            }
        }
        #endregion CheckAllCommand Command//

        #region CheckChangedCommand Command
        ICommand _checkChangedCommand;
        public ICommand CheckChangedCommand
        {
            get
            {
                if (_checkChangedCommand == null)
                {
                    _checkChangedCommand = new RelayCommand(CheckChangedCommand_Executed, CheckChangedCommand_CanExecute);
                }
                return _checkChangedCommand;
            }
        }

        private bool CheckChangedCommand_CanExecute(object arg)
        {
            return true;
        }

        /// <summary>
        /// Called after the user toggles a node. The root has already recomputed its state through
        /// TreeViewModel.IsChecked, and mirroring it keeps the header check box in step. For
        /// example, checking one child of two leaves the root and IsAllChecked null.
        /// </summary>
        private void CheckChangedCommand_Executed(object obj)
        {
            if (ItemsCollection == null)
            {
                return;
            }
            if(ItemsCollection.Count == 1)
            {
                IsAllChecked = ItemsCollection[0].IsChecked;
            }
            IsCurrentSaved = false;
        }
        #endregion CheckChangedCommand Command//

        #region ExpandCollapseCommand Command
        ICommand _expandCollapseCommand;
        public ICommand ExpandCollapseCommand
        {
            get
            {
                if (_expandCollapseCommand == null)
                {
                    _expandCollapseCommand = new RelayCommand(ExpandCollapseCommand_Executed, ExpandCollapseCommand_CanExecute);
                }
                return _expandCollapseCommand;
            }
        }

        private bool ExpandCollapseCommand_CanExecute(object arg)
        {
            if (ItemsCollection.Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Expansion does not spread by itself, so SetChildrenExpanded walks each subtree.
        /// </summary>
        private void ExpandCollapseCommand_Executed(object obj)
        {
            if (ItemsCollection == null)
            {
                return;
            }
            foreach (TreeViewModel item in ItemsCollection)
            {
                item.IsExpanded = _isExpandCollapse;
                item.SetChildrenExpanded(_isExpandCollapse);
            }
        }
        #endregion ExpandCollapseCommand Command//

        #region ExpanderChangedCommand Command
        ICommand _expanderChangedCommand;
        public ICommand ExpanderChangedCommand
        {
            get
            {
                if (_expanderChangedCommand == null)
                {
                    _expanderChangedCommand = new RelayCommand(ExpanderChangedCommand_Executed, ExpanderChangedCommand_CanExecute);
                }
                return _expanderChangedCommand;
            }
        }

        private bool ExpanderChangedCommand_CanExecute(object arg)
        {
            return true;
        }

        /// <summary>
        /// Mirrors the single root's expansion into the header toggle and marks the selections
        /// unsaved.
        /// </summary>
        private void ExpanderChangedCommand_Executed(object obj)
        {
            if (ItemsCollection == null)
            {
                return;
            }
            if (ItemsCollection.Count == 1)
            {
                IsExpandCollapse = ItemsCollection[0].IsExpanded;
            }
            IsCurrentSaved = false;
        }
        #endregion ExpanderChangedCommand Command//

        #region SaveSelectionsCommand Command
        ICommand _saveSelectionsCommand;
        public ICommand SaveSelectionsCommand
        {
            get
            {
                if (_saveSelectionsCommand == null)
                {
                    _saveSelectionsCommand = new RelayCommand(SaveSelectionsCommand_Executed, SaveSelectionsCommand_CanExecute);
                }
                return _saveSelectionsCommand;
            }
        }

        private bool SaveSelectionsCommand_CanExecute(object arg)
        {
            // Enabled only when a tree is loaded and has unsaved changes.
            if (ItemsCollection.Count > 0 && !IsCurrentSaved)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes only element 0 of each cached collection, relying on one root per type, and skips
        /// empty collections. The old file is deleted and a new one created. If serialization
        /// throws, IsCurrentSaved stays false.
        /// </summary>
        private void SaveSelectionsCommand_Executed(object obj)
        {
            SerializeDictionary.SerializableDictionary<string, TreeViewModel> dictionary
                = new SerializeDictionary.SerializableDictionary<string, TreeViewModel>();
            foreach (KeyValuePair<string, ObservableCollection<TreeViewModel>> item in ItemsCollectionDictionary)
            {
                if (item.Value.Count > 0)
                {
                    dictionary.Add(item.Key, item.Value[0]);
                }

            }


            string fileName = GlobalDataSingleton.GetInstance().ProjectPath + "Reporter.xml";
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            using (Stream stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
            {
                XmlSerializer xmlser = new XmlSerializer
                (typeof(SerializeDictionary.SerializableDictionary<string, TreeViewModel>));
                xmlser.Serialize(stream, dictionary);
            }
            IsCurrentSaved = true;
        }
        #endregion SaveSelectionsCommand Command//

        #region RunCommand Command
        ICommand _runCommand;
        public ICommand RunCommand
        {
            get
            {
                if (_runCommand == null)
                {
                    _runCommand = new RelayCommand(RunCommand_Executed, RunCommand_CanExecute);
                }
                return _runCommand;
            }
        }

        private bool RunCommand_CanExecute(object arg)
        {
            // Enabled when the tree has items and IsAllChecked is not false; true means all nodes
            // are checked and null means some are.
            if (ItemsCollection.Count > 0 && (_isAllChecked == null || _isAllChecked == true))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Refuses to run while CanReportsExecute reports state "E". Selected nodes are numbered in
        /// order, so three selections become keys 0, 1 and 2. They are handed to a form picked by a
        /// case-insensitive match on the report type. The database stays locked while that form
        /// runs. Modal forms block until they close, and then the lock is released and the reports
        /// adapter closed.
        /// </summary>
        private void RunCommand_Executed(object obj)
        {
            if (!CanReportsExecute())
            {
                System.Windows.Forms.MessageBox.Show("Project evaluation is underway please wait until it" +
                " is complete.", "RaltaBex", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }
            List<KeyValuePair<string, string>> reportLists
                = GlobalDataSingleton.GetInstance().GetSelectedNodesIdsAndNames
                (_ReportType, this._itemsCollection);

            // With nothing selected, the method returns before the database is locked.
            if (reportLists.Count == 0)
            {
                return;
            }
            Dictionary<int, KeyValuePair<string, string>> dic = new Dictionary<int, KeyValuePair<string, string>>();
            int index = 0;
            foreach (var item in reportLists)
            {
                dic.Add(index, item);
                index++;
            }
            DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType)
                .LockDatabase(true);
            if (string.Equals(_ReportType, "Management",
                StringComparison.InvariantCultureIgnoreCase))
            {
                // The management form opens only for calls that pass a parameter, so the autorun
                // path, which passes null, never opens it. Any earlier management form is closed
                // first, and the new one is shown modeless.
                if (obj != null)
                {
                    if (GlobalDataSingleton.GetInstance()._ShowManagementRptForm != null)
                    {
                        GlobalDataSingleton.GetInstance()._ShowManagementRptForm.Close();
                    }
                    GlobalDataSingleton.GetInstance()._ShowManagementRptForm = new ShowManagementRptForm() {DicLisIds = dic };
                    GlobalDataSingleton.GetInstance()._ShowManagementRptForm.Show();
                }
            }
            else if (string.Equals(_ReportType, "Standard",
                StringComparison.InvariantCultureIgnoreCase))
            {
                
                RunningReportForm runningReportForm = new RunningReportForm
                {
                    Owner = Application.Current.MainWindow,   ReportLists = dic,
                    ReportsImportType = ImportType.Standard
                };
                runningReportForm.ShowDialog();
            }
            else if (string.Equals(_ReportType, "Excel",
                StringComparison.InvariantCultureIgnoreCase))
            {
                RunningReportForm runningReportForm = new RunningReportForm
                {
                    Owner = Application.Current.MainWindow,
                    ReportLists = dic,
                    ReportsImportType = ImportType.Excel
                };
                runningReportForm.ShowDialog();
            }
            else if (string.Equals(_ReportType, "Updates On Demand",
                StringComparison.InvariantCultureIgnoreCase))
            {
                RunningReportForm runningReportForm = 
                    new RunningReportForm{ Owner = Application.Current.MainWindow,
                        ReportsImportType = ImportType.UOD, ReportLists = dic};
                runningReportForm.ShowDialog();
            }
            else
            {
                // Any other report type runs with ImportType.None.
                RunningReportForm runningReportForm = new RunningReportForm
                {
                    Owner = Application.Current.MainWindow,
                    ReportsImportType = ImportType.None,
                    ReportLists = dic
                };

                runningReportForm.ShowDialog();
            }
            
            DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType)
                .LockDatabase(false);
            DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType)
                .CloseReportsDBAdapter();
        }

        /// <summary>
        /// State "Y" triggers a refresh through the loading form while the database is locked.
        /// State "E" blocks running, and any other state allows it. Both RunCommand and the type
        /// selection CanExecute call this.
        /// </summary>
        private bool CanReportsExecute()
        {
            bool canExecute = true;
            string state = DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton
                .GetInstance().DatabaseType).GetDatabaseState();
            if (state == "Y")
            {
                DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance()
                     .DatabaseType).LockDatabase(true);
                this.UpdateReporter();
                DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance()
                    .DatabaseType).LockDatabase(false);
            }
            if (state == "E")
            {
                canExecute = false;
            }
            return canExecute;
        }

        /// <summary>
        /// ShowDialog blocks until the loading form closes. The form hands its own Close to its
        /// view model, which starts its work once the form has loaded.
        /// </summary>
        private void UpdateReporter()
        {
            ReporterLoadingForm form = new ReporterLoadingForm();
            form.ShowDialog();
        }
        #endregion RunCommand Command//

        #region CheckProductType
        /// <summary>
        /// Deletes Reporter.xml when its first ProductName element holds a product name other than
        /// the running one, so selections saved for another product are never loaded. The file is
        /// kept when the names match or when no ProductName element is found.
        /// </summary>
        public void CheckProductType()
        {
            string fileName = Path.Combine(GlobalDataSingleton.GetInstance().ProjectPath, "Reporter.xml");
            if (File.Exists(fileName))
            {
                string productName = GlobalDataSingleton.GetInstance().ProductName;

                XmlReader reader = XmlReader.Create(fileName);
                bool isEmptyElement = reader.IsEmptyElement;
                reader.Read();

                if (isEmptyElement)
                {
                    return;
                }
                reader.MoveToContent();

                while (reader.Read())
                {
                    XmlNodeType nType = reader.NodeType;

                    if (nType == XmlNodeType.Element && reader.Name == "ProductName")
                    {
                        // Moves from the ProductName element onto its text node to read the saved
                        // name.
                        reader.Read();
                        string curProduct = reader.Value;
                        // Closed before File.Delete, so the open reader no longer holds the file.
                        reader.Close();

                        if (curProduct != productName)
                        {
                            File.Delete(fileName);
                        }
                        return;
                    }
                }
                reader.Close();
            }
        }
        #endregion
    }
}
