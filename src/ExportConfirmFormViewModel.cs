/*
 * Serves as the view model for the export confirmation dialog: confirmation text, three
 * export-mode flags and an export command. It reaches its window only through two delegates. The
 * close action arrives in the constructor, while _setResult is assigned by the window after
 * construction, so the command must not run before that. Setting WorkbookPath formats the
 * confirmation text from a resource string. Every setter raises PropertyChanged only when the
 * value actually changes.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

using RaltaBex.Properties;

namespace RaltaBex
{
    public class ExportConfirmFormViewModel : INotifyPropertyChanged
    {
        private Action _closeAction;
        /// <summary>
        /// Receives false when export is chosen; the window stores that value as IsCancelled.
        /// </summary>
        public Action<bool> _setResult;

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        private string _confirmInformation;
        public string ConfirmInformation
        {
            get
            {
                return _confirmInformation;
            }
            set
            {
                if (_confirmInformation != value)
                {
                    _confirmInformation = value;
                    this.OnPropertyChanged("ConfirmInformation");
                }
            }
        }

        public int _result;

        private string _workbookPath;
        public string WorkbookPath
        {
            get
            {
                return _workbookPath;
            }
            set
            {
                if (_workbookPath != value)
                {
                    _workbookPath = value;
                    // Setting the text through its property raises the ConfirmInformation
                    // notification; WorkbookPath itself raises none.
                    ConfirmInformation = string.Format(Resources.RaltaBex_ExportConfirmInfo, _workbookPath);
                }
            }
        }

        private bool _isOverwrite;
        public bool IsOverwrite
        {
            get
            {
                return _isOverwrite;
            }
            set
            {
                if (_isOverwrite != value)
                {
                    _isOverwrite = value;
                    this.OnPropertyChanged("IsOverwrite");
                }
            }
        }

        /// <summary>
        /// Append starts true, while overwrite and create start false.
        /// </summary>
        private bool _isAppend = true;
        public bool IsAppend
        {
            get
            {
                return _isAppend;
            }
            set
            {
                if (_isAppend != value)
                {
                    _isAppend = value;
                    this.OnPropertyChanged("IsAppend");
                }
            }
        }

        private bool _isCreate;
        public bool IsCreate
        {
            get
            {
                return _isCreate;
            }
            set
            {
                if (_isCreate != value)
                {
                    _isCreate = value;
                    this.OnPropertyChanged("IsCreate");
                }
            }
        }

        public ExportConfirmFormViewModel(string reportPath, Action closeAction)
        {
            // Assigned through the property so ConfirmInformation is already built when
            // construction ends.
            this.WorkbookPath = reportPath;
            _closeAction = closeAction;
        }

        private ICommand _exportCommand;
        public ICommand ExportCommand
        {
            get
            {
                if (_exportCommand == null)
                {
                    _exportCommand = new RelayCommand(this.ExportCommand_Executed, this.ExportCommand_CanExecute);
                }
                return _exportCommand;
            }
        }

        private bool ExportCommand_CanExecute(object arg)
        {
            return true;
        }

        private void ExportCommand_Executed(object obj)
        {
            // The result is set before closing, so the window's IsCancelled is already false when
            // the dialog returns to its caller.
            SetResult(false);
            CloseView();
        }

        private void CloseView()
        {
            // Dispatcher.Invoke runs the delegate synchronously on the UI thread, so closing works
            // even if the command runs on another thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _closeAction();
            });
        }

        private void SetResult(bool bResult)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _setResult(bResult);
            });
        }
    }
}
