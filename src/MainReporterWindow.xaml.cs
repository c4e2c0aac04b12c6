/*
 * Code-behind for the main window: it forwards control events to commands on its
 * MainReporterWindowViewModel and registers itself as the application's main window. Report-type
 * selection changes are passed on only after the combo box's first Loaded event. Closing this
 * window also closes the report viewer and the management report window stored in the global
 * singleton.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using RaltaBex.Global;

namespace RaltaBex
{
    /// <summary>
    /// Interaction logic for MainReporterWindow.xaml
    /// </summary>
    public partial class MainReporterWindow : Window
    {
        public MainReporterWindow()
        {
            InitializeComponent();
            var viewModel = new MainReporterWindowViewModel();
            this.DataContext = viewModel;

            // Registers this window as Application.Current.MainWindow once its view model is
            // attached.
            Application.Current.MainWindow = this;
        }

        private MainReporterWindowViewModel ViewModel
        {
            get { return (MainReporterWindowViewModel)DataContext; }
        }

        /// <summary>
        /// The saved trees are read once, on the first Loaded; selection changes before that come
        /// from the initial binding and are not passed on.
        /// </summary>
        private bool _isReportTypeLoaded = false;

        private void comb_ReportType_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree; the flag limits
            // the load command to one run.
            if (_isReportTypeLoaded)
                return;
            _isReportTypeLoaded = true;
            ViewModel.ReportTypeLoadedCommand.Execute(comb_ReportType);
        }

        private void comb_ReportType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isReportTypeLoaded)
                ViewModel.ReportTypeSelectionChangedCommand.Execute(comb_ReportType);
        }

        private void eeTreeView_CheckChanged(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the element inside the tree that raised the routed event, not the
            // tree control itself.
            ViewModel.CheckChangedCommand.Execute(e.OriginalSource);
        }

        private void eeTreeView_ExpanderChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.ExpanderChangedCommand.Execute(e.OriginalSource);
        }

        private void RecentReport_Click(object sender, RoutedEventArgs e)
        {
            // Each generated item has its file path as DataContext.
            string path = ((FrameworkElement)e.OriginalSource).DataContext as string;
            if (path != null)
                ViewModel.OpenRecentReportCommand.Execute(path);
        }

        private void mainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Each window is closed only if one was stored, so a session that never opened them
            // closes without error.
            if (GlobalDataSingleton.GetInstance()._RDLReportViewer != null)
            {
                GlobalDataSingleton.GetInstance()._RDLReportViewer.Close();
            }
            if (GlobalDataSingleton.GetInstance()._ShowManagementRptForm != null)
            {
                GlobalDataSingleton.GetInstance()._ShowManagementRptForm.Close();
            }
        }
    }
}
