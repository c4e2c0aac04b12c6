/*
 * Confirmation dialog for exporting to a report path; IsCancelled starts true and changes only
 * when the view model reports a result through SetDialogResult.
 */
using System.Windows;

namespace RaltaBex
{
    /// <summary>
    /// ExportConfirmForm.xaml 
    /// </summary>
    public partial class ExportConfirmForm : Window
    {
        public bool IsCancelled = true;

        public ExportConfirmForm(string reportPath)
        {
            var viewModel = new ExportConfirmFormViewModel(reportPath, this.Close);
            this.DataContext = viewModel;

            InitializeComponent();

            viewModel._setResult = SetDialogResult;
        }

        private void SetDialogResult(bool bResult)
        {
            IsCancelled = bResult;
        }
    }
}
