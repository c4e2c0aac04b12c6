using System.ComponentModel;
using System.Windows;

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

            Application.Current.MainWindow = this;
        }

        private void mainWindow_Closing(object sender, CancelEventArgs e)
        {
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
