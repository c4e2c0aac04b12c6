/*
 * Holds the text and progress values shown during an import, and each setter raises
 * PropertyChanged only on a real change. RunningCommand starts a background task that raises
 * ImportingValue toward ImportingMaxValue, one step per second, then sets IsImported to false. The
 * starting messages are fixed in the constructor.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows.Input;

namespace RaltaBex
{
    public class ImportLoadingFormViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts true and becomes false once the progress value reaches its maximum.
        /// </summary>
        private bool _isImported = true;

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private double _importingValue;
        public double ImportingValue
        {
            get
            {
                return _importingValue;
            }
            set
            {
                if (_importingValue != value)
                {
                    _importingValue = value;
                    this.OnPropertyChanged("ImportingValue");
                }
            }
        }

        private double _importingMaxValue;
        public double ImportingMaxValue
        {
            get 
            { 
                return _importingMaxValue; 
            }
            set
            {
                if (_importingMaxValue != value)
                {
                    _importingMaxValue = value;
                    this.OnPropertyChanged("ImportingMaxValue");
                }
            }
        }

        private string _importingInformation;
        public string ImportingInformation
        {
            get
            {
                return _importingInformation;
            }
            set
            {
                if (_importingInformation != value)
                {
                    _importingInformation = value;
                    this.OnPropertyChanged("ImportingInformation");
                }
            }
        }

        private string _importingStatus;
        public string ImportingStatus
        {
            get
            {
                return _importingStatus;
            }
            set
            {
                if (_importingStatus != value)
                {
                    _importingStatus = value;
                    this.OnPropertyChanged("ImportingStatus");
                }
            }
        }

        public bool IsImported
        {
            get
            {
                return _isImported;
            }
            set
            {
                if (_isImported != value)
                {
                    _isImported = value;
                    this.OnPropertyChanged("IsImported");
                }
            }
        }

        public ImportLoadingFormViewModel()
        {
            ImportingInformation = "Importing PROJID to GASPLA~1";
            ImportingStatus = "Adding tables and queries...";
        }

        private ICommand _runningCommand;
        public ICommand RunningCommand
        {
            get
            {
                if (_runningCommand == null)
                {
                    _runningCommand = new RelayCommand(this.RunningCommand_Executed, this.RunningCommand_CanExecute);
                }
                return _runningCommand;
            }
        }

        private bool RunningCommand_CanExecute(object arg)
        {
            return true;
        }

        private void RunningCommand_Executed(object arg)
        {
            // Set before the task starts, so the loop reads a known bound.
            ImportingMaxValue = 10;
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                // With a maximum of 10, the value steps through 0, 2, 4, 6, 8 and 10 and pauses
                // one second after each, so completion takes about six seconds. A maximum that
                // steps of 2 from 0 cannot hit exactly never passes the end check.
                for (int i = 0; i <= ImportingMaxValue; i = i + 2)
                {
                    // These setters run on the task's thread, so PropertyChanged is raised off the
                    // UI thread.
                    ImportingValue = i;
                    Thread.Sleep(1000);
                    if (ImportingMaxValue == ImportingValue)
                    {
                        // Exact equality holds here because both values are whole numbers stored
                        // as doubles.
                        IsImported = false;
                    }
                }
            });
        }
    }
}
