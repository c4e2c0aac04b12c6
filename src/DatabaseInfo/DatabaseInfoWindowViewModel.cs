/*
 * Supplies a project's database details to the information window for display. Each getter reads
 * afresh from the DbInfo object built from the project path and never reads the backing fields.
 * Each setter only stores into its backing field and raises PropertyChanged when the value
 * differs. Reading a property needs the project path constructor, because the parameterless one
 * leaves the DbInfo unset.
 */
using System.ComponentModel;

namespace RaltaBex.DatabaseInfo
{
    class DatabaseInfoWindowViewModel : INotifyPropertyChanged
    {


        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising the event when no handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Set only by the project path constructor; every property getter reads through it.
        /// </summary>
        private readonly DatabaseCommon.DbInfo _dBInfo;

        /// <summary>
        /// Leaves _dBInfo null, so any property read made through this instance throws.
        /// </summary>
        public DatabaseInfoWindowViewModel()
        {
            
        }
        public DatabaseInfoWindowViewModel(string projectPath)
        {
            _dBInfo = new DatabaseCommon.DbInfo(projectPath);
        }

        private string _name;
        private string _version;
        private string _server;
        private string _portNumber;
        private string _location;
        private string _dataFileName;
        private string _logFileName;



        public string Name
        {
            get
            {
                // The getter reads DbInfo directly, so a value assigned through the setter is not
                // what a later read returns.
                return _dBInfo.GetDatabaseName();
            }
            set
            {
                // Comparing first means setting the same value again raises no PropertyChanged.
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public string Version
        {
            get
            {
                return _dBInfo.GetVersion();
            }
            set
            {
                if (_version != value)
                {
                    _version = value;
                    OnPropertyChanged("Version");
                }
            }
        }

        public string Server
        {
            get
            {
                return _dBInfo.GetServerInfo();
            }
            set
            {
                if (_server != value)
                {
                    _server = value;
                    OnPropertyChanged("Server");
                }
            }
        }

        public string PortNumber
        {
            get
            {
                return _dBInfo.GetPortNumber();
            }
            set
            {
                if (_portNumber != value)
                {
                    _portNumber = value;
                    OnPropertyChanged("PortNumber");
                }
            }
        }

        public string Location
        {
            get
            {
                return _dBInfo.GetServerLocation();
            }
            set
            {
                if (_location != value)
                {
                    _location = value;
                    OnPropertyChanged("Location");
                }
            }
        }

        public string DataFileName
        {
            get
            {
                // Appends the extension to the stored data file name; a stored name of REPORTS
                // gives REPORTS.mdf.
                return _dBInfo.GetDataFileName() + ".mdf";
            }
            set
            {
                if (_dataFileName != value)
                {
                    _dataFileName = value;
                    OnPropertyChanged("DataFileName");
                }
            }
        }

        public string LogFileName
        {
            get
            {
                // Appends .ldf to the stored log file name in the same way, so REPORTS_LOG gives
                // REPORTS_LOG.ldf.
                return _dBInfo.GetDataLogFileName() + ".ldf";
            }
            set
            {
                if (_logFileName != value)
                {
                    _logFileName = value;
                    OnPropertyChanged("LogFileName");
                }
            }
        }
    
}
}
