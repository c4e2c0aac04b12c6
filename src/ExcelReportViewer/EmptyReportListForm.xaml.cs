/*
 * Shows a window that lists the strings it is given, one item per string, with a button that
 * closes it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RaltaBex.ExcelReportViewer
{
    /// <summary>
    /// Interaction logic for EmptyReportListForm.xaml
    /// </summary>
    public partial class EmptyReportListForm : Window
    {
        public EmptyReportListForm(List<string> list)
        {
            InitializeComponent();
            // The list is bound as given, so its order is the order shown.
            _list.ItemsSource = list;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
