/*
 * A window shown while the selected reports are prepared. The constructor sets a
 * RunningReportFormViewModel as its DataContext, with the window's Close as the close action. On
 * Loaded it executes the view model's RunningCommand with itself, so the view model reads
 * ReportLists and ReportsImportType. When the window becomes disabled, it closes itself. For a
 * Standard import it also replaces any open RDL viewer with a new one that gets the same report
 * list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;
using RaltaBex.Global;
using RaltaBex.RDLReportViewer;
using RaltaBex.ExcelReportViewer;
using RaltaBex.Utility;

namespace RaltaBex
{
    /// <summary>
    /// Interaction logic for RunningReportForm.xaml
    /// </summary>
    public partial class RunningReportForm : Window
    {
        /// <summary>
        /// The keys are run positions, which the view model turns into a count with Key + 1. Each
        /// value pairs a report ID with its name.
        /// </summary>
        Dictionary<int, KeyValuePair<string, string>> _listReports;
        public ImportType ReportsImportType;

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

        public RunningReportForm()
        {
            // The handler is attached before InitializeComponent, so it is in place for the
            // window's first Loaded event.
            this.Loaded += new RoutedEventHandler(RunningReportForm_Loaded);

            RunningReportFormViewModel runningVM = new RunningReportFormViewModel(new Action(Close));
            this.DataContext = runningVM;
            InitializeComponent();
        }

        void RunningReportForm_Loaded(object sender, RoutedEventArgs e)
        {
            // By Loaded the window has a native handle, which the system-menu call needs.
            User32Wrapper.DisableSystemMenu(new WindowInteropHelper(this).Handle);
            // By now the caller's initializer has set ReportLists and ReportsImportType.
            ((RunningReportFormViewModel)DataContext).RunningCommand.Execute(this);
        }

        private void RunningReportsForm_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to disabled does anything. The window is closed first, and for
            // import types other than Standard nothing else follows.
            if ((bool)e.NewValue == false)
            {
                try
                    {
                        Close();

                        switch (ReportsImportType)
                        {
                            case ImportType.Standard:
                                // The previous viewer is closed, so the singleton keeps a
                                // reference only to the newly shown one.
                                if (GlobalDataSingleton.GetInstance()._RDLReportViewer != null)
                                    GlobalDataSingleton.GetInstance()._RDLReportViewer.Close();

                                GlobalDataSingleton.GetInstance()._RDLReportViewer = new RDLReportViewer.RDLReportViewer()
                                {
                                    ReportLists = this.ReportLists
                                };
                                GlobalDataSingleton.GetInstance()._RDLReportViewer.Show();
                                break;
                        }

                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), "RaltaBex", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
            }
        }
    }
}
