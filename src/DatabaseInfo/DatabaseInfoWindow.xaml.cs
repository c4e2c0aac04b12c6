/*
 * Shows a project's database details in a window whose bindings read a view model built from the
 * given project path.
 */
using System.Windows;

namespace RaltaBex.DatabaseInfo
{
    /// <summary>
    /// Interaction logic for DatabaseInfo.xaml
    /// </summary>
    public partial class DatabaseInfoWindow : Window
    {

        public DatabaseInfoWindow(string projectPath)
        {
            InitializeComponent();
            DatabaseInfoWindowViewModel viewModel = new DatabaseInfoWindowViewModel(projectPath);
            DataContext = viewModel;
        }
    }
}
