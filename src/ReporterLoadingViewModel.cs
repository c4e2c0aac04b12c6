/*
 * A view model for the loading window that prepares the reports database before reports can run.
 * The constructor builds a data builder from the database type in the global singleton and copies
 * the singleton's paths and settings onto it. ImportCommand runs the import on a background task
 * and reports progress through the bound ImportingStatus and ImportingValue properties. When a
 * reload is needed, it runs a fixed sequence: lock the database, import and merge the user
 * database, rebuild the UDQ tables, generate queries, add constants, shrink the files and unlock.
 * A failed step throws with the current status as its message, and the continuation then logs it,
 * shows it, closes the view and shuts down the application.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using FlexCel.Core;
using FlexCel.Report;
using RaltaBex.Database;
using RaltaBex.Global;
using System.Threading.Tasks;

namespace RaltaBex
{
    public class ReporterLoadingViewModel : INotifyPropertyChanged
    {
        private string _importingStatus;

        private double _importingValue;
        /// <summary>
        /// The maximum starts at 100, so the progress values set during the import read as
        /// percentages.
        /// </summary>
        private double _importingMaxValue = 100;

        private bool isImported = false;

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string ImportingStatus
        {
            get
            {
                return _importingStatus;
            }
            set
            {
                _importingStatus = value;
                OnPropertyChanged("ImportingStatus");
            }
        }

        public double ImportingValue
        {
            get
            {
                return _importingValue;
            }
            set
            {
                _importingValue = value;
                OnPropertyChanged("ImportingValue");
            }
        }

        public double ImportingMaxValue
        {
            get
            {
                return _importingMaxValue;
            }
            set
            {
                _importingMaxValue = value;
                OnPropertyChanged("ImportingMaxValue");
            }
        }

        /// <summary>
        /// Unlike the other properties, IsImported raises PropertyChanged only when its value
        /// actually changes.
        /// </summary>
        public bool IsImported
        {
            get
            {
                return isImported;
            }
            set
            {
                if (isImported != value)
                {
                    isImported = value;
                    OnPropertyChanged("IsImported");
                }
            }
        }

        ICommand _importCommand;

        /// <summary>
        /// The builder is chosen once, in the constructor. Every import step and IsUpdateRequired
        /// use this same instance.
        /// </summary>
        AbstractDataBuilder _baseDataBuilder;
        private Action _closeAction;

        public ReporterLoadingViewModel(Action closeAction)
        {
            // The factory picks the builder for the configured DatabaseType. The paths are
            // assigned after ReInitializePath, so the singleton's values are what the builder
            // holds when the constructor returns.
            this._baseDataBuilder = DatabaseFactories.GetDataBuilderFactory(GlobalDataSingleton.GetInstance().DatabaseType);
            _baseDataBuilder.ReInitializePath();
            _baseDataBuilder.ApplicationPath = GlobalDataSingleton.GetInstance().ApplicationPath;
            _baseDataBuilder.ProjectPath = GlobalDataSingleton.GetInstance().ProjectPath;
            _baseDataBuilder.ReportsDatabaseDir = GlobalDataSingleton.GetInstance().ReportsDatabaseDir;
            _baseDataBuilder.DatabaseDir = GlobalDataSingleton.GetInstance().DatabaseDir;
            _baseDataBuilder.ExcelTemplateDir = GlobalDataSingleton.GetInstance().ExcelTemplateDir;
            _baseDataBuilder.TrendingDatabaseDir = GlobalDataSingleton.GetInstance().TrendingDatabaseDir;
            _baseDataBuilder.ImportType = GlobalDataSingleton.GetInstance().ImportType;
            _baseDataBuilder.RunType = GlobalDataSingleton.GetInstance().RunType;
            _closeAction = closeAction;
        }

        /// <summary>
        /// The dispatcher runs the close action on the UI thread, because this is called from a
        /// task continuation. After that the whole application shuts down, not just this window.
        /// </summary>
        private void CloseView()
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                _closeAction();
                Application.Current.Shutdown();
            }));
        }

        /// <summary>
        /// The command is created on first access and the same instance is reused afterwards.
        /// </summary>
        public ICommand ImportCommand
        {
            get
            {
                if (_importCommand == null)
                {
                    _importCommand = new RelayCommand(ImportCommand_Executed, ImportCommand_CanExecute);
                }
                return _importCommand;
            }
        }

        private void ImportCommand_Executed(object args)
        {
            // All the work below runs on a thread-pool task, so the property setters raise
            // PropertyChanged from that thread.
            Task.Factory.StartNew(() =>
            {
                // The status is set first so that the CheckKeyFiles failure just below carries
                // this text as its exception message.
                ImportingStatus = "Please wait while the system imports and loads the full reports";
                ImportingMaxValue = 100;
                ImportingValue = 0;

                //Check for the control file
                if (!_baseDataBuilder.CheckKeyFiles())
                {
                    throw new Exception(ImportingStatus);
                }

                //check for AICE
                if (_baseDataBuilder.GetValueFromCTable("PROCSS") == "M")
                {
                    GlobalDataSingleton.GetInstance().ProductName = "AICE";
                }

                // When no reload is required, everything up to the unlock is skipped. The reports
                // adapter is still closed and IsImported is still set.
                if (_baseDataBuilder.IsReloadRequired())
                {
                    // The lock is taken before any table is changed and is released by
                    // LockDatabase(false) at the end of this block.
                    _baseDataBuilder.LockDatabase(true);
                    
                    ImportingStatus = Properties.Resources.RaltaBex_LoadingFormInfo1;
                    Global.WriteLog.AddLog(ImportingStatus);
                    // The resource string is what gets logged. The text shown right after it
                    // replaces it as the visible status.
                    ImportingStatus = "Creating User Database";
                    
                    //Import user tables
                    if (_baseDataBuilder.CreateUserDatabase())
                    {
                        ImportingValue = 30;

                        ImportingStatus = Properties.Resources.RaltaBex_LoadingFormInfo3;
                        Global.WriteLog.AddLog(ImportingStatus);

                        // Each failure throws with the current status. For example, if importing
                        // the queries fails, the message box shows "Import queries from user
                        // database".
                        if (!_baseDataBuilder.ImportDatabaseTables(_baseDataBuilder.UserDatabaseName))
                        {
                            throw new Exception(ImportingStatus);
                        }

                        ImportingValue = 40;

                        ImportingStatus = "Import queries from user database";
                        Global.WriteLog.AddLog(ImportingStatus);

                        if (!_baseDataBuilder.ImportDatabaseQueries(_baseDataBuilder.UserDatabaseName))
                        {
                            throw new Exception(ImportingStatus);
                        }

                        ImportingStatus = "Merging Stored Reports table";
                        
                        // Each merge matches rows on the key column given: ID for Stored Reports,
                        // LstUDQ and Stored Queries, and Name for LstSkipMsg. Their results are
                        // not checked.
                        _baseDataBuilder.MergeUserTables(_baseDataBuilder.UserDatabaseName, "Stored Reports", "ID");
                        _baseDataBuilder.MergeUserTables(_baseDataBuilder.UserDatabaseName, "LstUDQ", "ID");
                        _baseDataBuilder.MergeUserTables(_baseDataBuilder.UserDatabaseName, "LstSkipMsg", "Name");
                        _baseDataBuilder.MergeUserTables(_baseDataBuilder.UserDatabaseName, "Stored Queries", "ID");

                        // The detach comes after all four merges, since they read from the user
                        // database.
                        _baseDataBuilder.DetachDatabase(_baseDataBuilder.UserDatabaseName, true); // true - close connection
                    }
                    else
                    {
                        Global.WriteLog.AddLog("User database is not created.");
                    }
                    
                    // The progress steps are fixed: 30, 40, 50, 55, 60, 75, 80, 95 and then 100 at
                    // the end.
                    ImportingValue = 50;
                    
                    ImportingStatus = Properties.Resources.RaltaBex_LoadingFormInfo4;
                    Global.WriteLog.AddLog(ImportingStatus);

                    //Create tables for IPM UDQs
                    if (GlobalDataSingleton.GetInstance().ProductName == "AICE")
                    {
                        if (!_baseDataBuilder.DeleteUpdateTables("LstUDQ_IPM"))
                        {
                            throw new Exception(ImportingStatus);
                        }

                        if (!_baseDataBuilder.RunUpdateQuery("LstUDQ_IPM", AbstractDataBuilder.QueryType.MakeOrUpdate))
                        {
                            throw new Exception(ImportingStatus);
                        }
                    }
                    
                    ImportingValue = 55;
                    
                    ImportingStatus = Properties.Resources.RaltaBex_LoadingFormInfo4;
                    Global.WriteLog.AddLog(ImportingStatus);

                    //Create table for standard UDQs
                    string tableName = _baseDataBuilder.ImportType == "FULL" ? "LstUDQ" : "LstUDQ_SI";

                    if (!_baseDataBuilder.DeleteUpdateTables(tableName))
                    {
                        throw new Exception(ImportingStatus);
                    }

                    // MakeTable builds the table here. The constant values are appended to it
                    // later, after query generation and DeleteConstantTables.
                    if (!_baseDataBuilder.RunUpdateQuery(tableName, AbstractDataBuilder.QueryType.MakeTable))
                    {
                        throw new Exception(ImportingStatus);
                    }

                    ImportingValue = 60;

                    ImportingStatus = Properties.Resources.RaltaBex_LoadingFormInfo5;
                    Global.WriteLog.AddLog(ImportingStatus);
                    //Generate queries for new terms
                    if (!_baseDataBuilder.GenerateQueries())
                    {
                        throw new Exception(ImportingStatus);
                    }

                    ImportingValue = 75;

                    //Delete constant tables
                    if (!_baseDataBuilder.DeleteConstantTables())
                    {
                        throw new Exception(ImportingStatus);
                    }

                    ImportingValue = 80;

                    ImportingStatus = Properties.Resources.RaltaBex_LoadingFormInfo4;
                    Global.WriteLog.AddLog(ImportingStatus);

                    //Add Constants values
                    if (!_baseDataBuilder.RunUpdateQuery(tableName, AbstractDataBuilder.QueryType.Append))
                    {
                        throw new Exception(ImportingStatus);
                    }

                    // Only a FULL import runs the Update query on the table.
                    if (_baseDataBuilder.ImportType == "FULL")
                    {
                        ImportingStatus = Properties.Resources.RaltaBex_LoadingFormInfo4;
                        Global.WriteLog.AddLog(ImportingStatus);

                        //Update Techs column
                        if (!_baseDataBuilder.RunUpdateQuery(tableName, AbstractDataBuilder.QueryType.Update))
                        {
                            throw new Exception(ImportingStatus);
                        }
                    }

                    // Perform table updates specific to products
                    _baseDataBuilder.PostEvaluationTableUpdates();

                    ImportingValue = 95;

                    ImportingStatus = "Shrinking database";
                    Global.WriteLog.AddLog(ImportingStatus);
                    // EVALSTATE is set to "N" before the files are shrunk.
                    _baseDataBuilder.UpdateDatabaseStateTable("EVALSTATE", "N");
                    if (!_baseDataBuilder.ShrinkDatabaseFiles())
                    {
                        throw new Exception(ImportingStatus);
                    }

                    // Unlocking is the last step of the reload.
                    _baseDataBuilder.LockDatabase(false);
                }

                // Close all access connection to the database. This is need so that report generator will open or get  the latest changes.
                _baseDataBuilder.CloseReportsDBAdapter();
                // This runs whether or not a reload happened, so a successful pass always ends
                // imported at 100.
                IsImported = true;

                ImportingStatus = Properties.Resources.RaltaBex_LoadingFormInfo7;
                ImportingValue = 100;

            }).ContinueWith(task =>
            {
                // The continuation runs for every outcome, but only a faulted task is handled. The
                // log gets the base exception, and the message box shows the inner exception's
                // message.
                if (task.IsFaulted)
                {
                    Global.WriteLog.AddLog(task.Exception.GetBaseException().ToString());
                    MessageBox.Show(task.Exception.InnerException.Message + "\n\nReporter application will close.", "RaltaBex", MessageBoxButton.OK, MessageBoxImage.Hand);
                    CloseView();
                }
            });
        }

        private bool ImportCommand_CanExecute(object args)
        {
            return true;
        }

        /// <summary>
        /// UpdateData runs the same import without going through the command. It returns as soon as
        /// the task is started.
        /// </summary>
        public void UpdateData()
        {
            ImportCommand_Executed(null);
        }

        /// <summary>
        /// This lets a caller ask whether a reload is needed before starting the import.
        /// </summary>
        internal bool IsUpdateRequired()
        {
            return _baseDataBuilder.IsReloadRequired();
        }
    }
}
