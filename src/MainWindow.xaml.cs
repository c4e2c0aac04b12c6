using System.Windows;
namespace RaltaBex
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Simple main window
		/// </summary>
		public MainWindow()
		{
			// Simple window with no content of its own.
			InitializeComponent();
		}
	}
}
