using System.Windows;
using RaltaBex.Utility;
using System.Windows.Interop;
namespace RaltaBex
{
    /// <summary>
    /// Interaction logic for ReporterLoadingForm.xaml
    /// </summary>
    public partial class ReporterLoadingForm : Window
    {
        public ReporterLoadingForm()
        {
            this.Loaded += new RoutedEventHandler(ReporterLoadingForm_Loaded);
            // The view model gets Close so it can end this modal dialog itself when loading
            // completes.
            ReporterLoadingViewModel viewModel = new ReporterLoadingViewModel(this.Close);
            this.DataContext = viewModel;
            InitializeComponent();
        }

        private void ReporterLoadingForm_Loaded(object sender, RoutedEventArgs e)
        {
            //Disable Close Button
            User32Wrapper.DisableSystemMenu(new WindowInteropHelper(this).Handle);
            // Started only once shown, so a quick import cannot close the form before ShowDialog.
            ((ReporterLoadingViewModel)DataContext).UpdateData();
        }

        private void LoadingWindow_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Becoming enabled is taken as the signal that loading finished, so the window closes
            // itself.
            if ((bool)e.NewValue == true)
            {
                Close();
            }
        }
    }
}
