/*
 * Progress window whose DataContext is set to a new ImportLoadingFormViewModel before
 * InitializeComponent; it closes itself as soon as its IsEnabled turns false.
 */
using System.Windows;
using System.Windows.Controls;

namespace RaltaBex
{
    /// <summary>
    /// Interaction logic for ImportLoadingForm.xaml
    /// </summary>
    public partial class ImportLoadingForm : Window
    {
        public ImportLoadingForm()
        {
            this.DataContext = new ImportLoadingFormViewModel();
            InitializeComponent();
        }

        private void ImportLoadingForm_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue == false)
            {
                this.Close();
            }
        }
    }
}
