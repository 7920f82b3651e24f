/*
 * Main window that, once loaded, shows a modal notice and then the PID configuration window when
 * no usable log parameter file is set; it also opens the About window modally.
 */
using BelsaNor.LoadPage.VolvoNative;
using BelsaNor.MainPage;
using BelsaNor.MainPage.Logger.View;
using System.Windows;
using System.Windows.Input;

namespace BelsaNor
{
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
			this.Loaded += MainWindow_Loaded;
		}

		private void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			ShowCustomPopup();
		}

		private void ShowCustomPopup()
		{
			// Same test as the logger's ECU light: no LogPar or "calibrate.csv" counts as no file.
			// ShowDialog blocks, so the configure window opens only after the notice is closed.
			if (GlobalDataManager.UserData.LogPar == null || GlobalDataManager.UserData.LogPar == "calibrate.csv")
			{
				PopUpNew popup = new PopUpNew
				{
					Owner = this
				};
				popup.ShowDialog();

				ConfigurePIDWindow configurePIDWindow = ConfigurePIDWindow.LaunchConfigurePID();
				configurePIDWindow.Owner = this;
				configurePIDWindow.Show();
			}

		}

		private void AboutLink_Click(object sender, MouseButtonEventArgs e)
		{
			var aboutWindow = new AboutWindow
			{
				Owner = this // Make it modal over MainWindow
			};
			aboutWindow.ShowDialog(); // Show as modal window
		}





	}
}
