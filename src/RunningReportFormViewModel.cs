/*
 * Drives the progress of a report run. RunningCommand takes the RunningReportForm and starts a
 * background task that depends on the import type. A Standard run loads each report's data into
 * the singleton's SelectedReportDataTables. Excel and UOD runs pass ID and name pairs to handlers
 * that call ChangeProgressValue as they go. The Standard, Excel and UOD paths finish by setting
 * IsRun to false, and so does ShowRunError when one of them faults, while a Management run starts
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using RaltaBex.ExcelReportViewer;
using RaltaBex.Global;
using RaltaBex.RDLReportViewer;

namespace RaltaBex
{
    public class RunningReportFormViewModel : INotifyPropertyChanged
    {
        private int _runningReportsCount;
        
        private int _runningReportsTotalCount;

        private string _runningInformation;

        private Action _closeAction;

        /// <summary>
        /// IsRun starts as true, and a run ends by switching it to false, which notifies once.
        /// </summary>
        private bool _isRun = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public int RunningReportsCount
        {
            get
            {
                return _runningReportsCount;
            }

            set
            {
                // The setters in this class raise PropertyChanged only when the value actually
                // changes.
                if (_runningReportsCount != value)
                {
                    _runningReportsCount = value;
                    OnPropertyChanged("RunningReportsCount");
                }
            }
        }

        public int RunningReportsTotalCount
        {
            get
            {
                return _runningReportsTotalCount;
            }

            set
            {
                if (_runningReportsTotalCount != value)
                {
                    _runningReportsTotalCount = value;
                    OnPropertyChanged("RunningReportsTotalCount");
                }
            }
        }

        public string RunningInformation
        {
            get
            {
                return _runningInformation;
            }

            set
            {
                if (_runningInformation != value)
                {
                    _runningInformation = value;
                    OnPropertyChanged("RunningInformation");
                }
            }
        }

        public bool IsRun
        {
            get
            {
                return _isRun;
            }
            set
            {
                if (_isRun != value)
                {
                    _isRun = value;
                    OnPropertyChanged("IsRun");
                }
            }
        }

        public RunningReportFormViewModel(Action closeAction)
        {
            _closeAction = closeAction;
        }

        ICommand _runningCommand;

        /// <summary>
        /// Both lists are rebuilt on each run. listIdsNames goes to the handlers, and
        /// ChangeProgressValue indexes into ListNames.
        /// </summary>
        System.Collections.Generic.List<KeyValuePair<string,string>> listIdsNames;

        System.Collections.Generic.List<String> ListNames;

        /// <summary>
        /// Gets the command that runs the selected reports.
        /// </summary>
        public ICommand RunningCommand
        {
            get
            {
                if (_runningCommand == null)
                {
                    _runningCommand = new RelayCommand(RunningCommand_Executed, RunningCommand_CanExecute);
                }
                return _runningCommand;
            }
        }

        private bool RunningCommand_CanExecute(object arg)
        {
            return true;
        }

        private void RunningCommand_Executed(object obj)
        {
            // A null argument returns at once. Any other argument is cast to RunningReportForm, so
            // an argument of another type throws InvalidCastException.
            if (obj == null)
                return;

            listIdsNames = new System.Collections.Generic.List<KeyValuePair<string, string>>();

            ListNames = new System.Collections.Generic.List<string>();

            RunningReportForm reportForm = (RunningReportForm)obj;
            var reportLists = reportForm.ReportLists;
            RunningReportsTotalCount = reportLists.Count;

            switch (reportForm.ReportsImportType)
            {
                case ImportType.Standard:
                    // A new dictionary is made for each Standard run, so the ContainsKey check
                    // only skips report IDs already loaded during this run.
                    GlobalDataSingleton.GetInstance().SelectedReportDataTables = new Dictionary<string, DataTable>();

                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        foreach (var item in reportLists)
                        {
                            // The keys are zero-based positions. For keys 0, 1 and 2 the count
                            // goes 1, 2, 3, so after the last item it equals the total of 3.
                            RunningReportsCount = item.Key + 1;
                            RunningInformation = item.Value.Value + ": retrieving data from database..";

                            if (!GlobalDataSingleton.GetInstance().SelectedReportDataTables.ContainsKey(item.Value.Key))
                            {
                                GlobalDataSingleton.GetInstance().LoadReportData(item.Value.Key);
                            }
                        }

                        // The check passes when the last key enumerated is total minus one. The
                        // short pause lets the final progress show before IsRun turns false.
                        if(RunningReportsTotalCount == RunningReportsCount)
                        {
                            System.Threading.Thread.Sleep(500);
                            IsRun = false;
                        }
                    }).ContinueWith(ShowRunError, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                    break;
                case ImportType.Excel:
                    // The pairs are collected in the dictionary's enumeration order, which sets
                    // the order of the names that ChangeProgressValue shows.
                    foreach (var item in reportLists)
                    {
                        listIdsNames.Add(new KeyValuePair<string, string>(item.Value.Key, item.Value.Value));

                        ListNames.Add(item.Value.Value);
                    }

                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        ExcelReportsHandler excelHandler = new ExcelReportsHandler(listIdsNames, ChangeProgressValue);
                        excelHandler.ProcessReport();

                        IsRun = false;
                        
                    }).ContinueWith(ShowRunError, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                    break;
                case ImportType.UOD:
                    foreach (var item in reportLists)
                    {
                        listIdsNames.Add(new KeyValuePair<string, string>(item.Value.Key, item.Value.Value));

                        ListNames.Add(item.Value.Value);
                    }

                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        UODQueryHandler uodHandler = new UODQueryHandler(listIdsNames, ChangeProgressValue);
                        uodHandler.ProcessReport();

                        IsRun = false;

                    }).ContinueWith(ShowRunError, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                    break;
                case ImportType.Management:
                    break;
            }
        }

        /// <summary>
        /// This reads the name at the current count and then increments it. Starting from 0, the
        /// first call shows ListNames[0] and leaves the count at 1.
        /// </summary>
        private void ChangeProgressValue()
        {
                RunningInformation = ListNames[RunningReportsCount] + ": retrieving data from database..";
                RunningReportsCount++;
        }

        /// <summary>
        /// Shows the error that stopped a run and ends the run, so the form closes.
        /// </summary>
        private void ShowRunError(System.Threading.Tasks.Task task)
        {
            // Because of OnlyOnFaulted, this runs only for a faulted task. It shows the inner
            // exception in full, stack trace included.
            MessageBox.Show(task.Exception.InnerException.ToString(), "RaltaBex", MessageBoxButton.OK, MessageBoxImage.Hand);
            IsRun = false;
        }

        /// <summary>
        /// The dispatcher runs the close action on the UI thread.
        /// </summary>
        private void CloseView()
        {
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                _closeAction.Invoke();
            }));
        }
    }
}
