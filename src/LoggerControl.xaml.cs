/*
 * Lets the user set up data logging: it picks the log folder, the J2534 device and which RAM
 * variables to record, then opens one of three logging windows. Settings flow through the static
 * GlobalDataManager, which this control both reads and writes. The log folder is also kept in
 * settings.ini. The constructor loads the folder, then the devices, then the variable grid, and
 * draws the indicator lights last so they reflect what was just bound. Each launch button builds a
 * LoggingConfig from the current global values, writes the checked variables to a temp file and
 * passes new DataService and FileService instances to a LoggingService.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using BelsaNor.DeviceSetup;
using BelsaNor.LoadPage.VolvoNative;
using BelsaNor.MainPage;
using BelsaNor.MainPage.Logger.Models;
using BelsaNor.MainPage.Logger.ViewModels;
using BelsaNor.MainPage.Logger.Views;
using static BelsaNor.MainPage.RamVariable;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace BelsaNor
{
	public partial class LoggerControl : UserControl
	{
		/// <summary>
		/// Full path of settings.ini in the application base directory, read by LoadLogFileLocation
		/// and rewritten by SaveLogFileLocation.
		/// </summary>
		private readonly string _iniFilePath;

		public LoggerControl()
		{
			InitializeComponent();
			_iniFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.ini");

			LoadLogFileLocation(); // First: Load log folder
			PopulateJ2534Devices(); // Second: Load available devices
			LoadUserData(); // Third: Load user/ECU specific
			UpdateLightsAndButtons();
		}



		/// <summary>
		/// Binds the grid to the shared RamVariables list only when UserData exists; a null list
		/// becomes an empty array so the grid shows no rows rather than keeping old ones.
		/// </summary>
		private void LoadUserData()
		{
			// With no application or main window, nothing is bound and no message box is shown.
			if (Application.Current == null || Application.Current.MainWindow == null)
				return;

			try
			{
				if (GlobalDataManager.UserData != null)
				{

					if (GlobalDataManager.RamVariables != null)
					{
						RamVariableDataGrid.ItemsSource = GlobalDataManager.RamVariables;
					}
					else
					{
						RamVariableDataGrid.ItemsSource = Array.Empty<RamVariable>();
					}
				}
				else
				{
					MessageBox.Show("Failed to load user data.");
				}
			}

			catch (Exception ex)
			{
				MessageBox.Show($"Error loading user data: {ex.Message}");
			}
		}


		/// <summary>
		/// Fills the device combo from GlobalDataManager.AvailableDevices and preselects the
		/// globally selected device; a null list is reported as an error, and an empty list leaves
		/// the combo unbound.
		/// </summary>
		private void PopulateJ2534Devices()
		{
			if (Application.Current == null || Application.Current.MainWindow == null)
				return;

			try
			{
				if (GlobalDataManager.AvailableDevices == null)
				{
					MessageBox.Show("Available devices are not initialized.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}

				var devices = GlobalDataManager.AvailableDevices;

				if (devices.Any())
				{
					DeviceComboBox.ItemsSource = devices;
					DeviceComboBox.SelectedItem = GlobalDataManager.SelectedDevice;
				}
				else
				{
					MessageBox.Show("No J2534 devices found.");
				}
			}

			catch (Exception ex)
			{
				MessageBox.Show($"Failed to load devices: {ex.Message}");
			}
		}


		/// <summary>
		/// Only a DeviceInfo selection is stored; a null or other item is ignored, and only the
		/// device name is passed on.
		/// </summary>
		private void DeviceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (DeviceComboBox.SelectedItem is J2534DeviceManager.DeviceInfo device)
			{
				// Save selection to GlobalDataManager
				GlobalDataManager.SetSelectedDevice(device.DeviceName);
			}
		}








		/// <summary>
		/// Scans settings.ini for a LogFileLocation= line whose folder exists. For example
		/// "LogFileLocation= D:\Logs " gives "D:\Logs" after trimming. A line with a missing folder
		/// is skipped and scanning continues. If none qualifies, the textbox shows the existing
		/// global value, which stays unchanged.
		/// </summary>
		private void LoadLogFileLocation()
		{
			try
			{
				// First try to load from ini
				if (System.IO.File.Exists(_iniFilePath))
				{
					string[] lines = System.IO.File.ReadAllLines(_iniFilePath);
					foreach (string line in lines)
					{
						// The match is case-sensitive and must start the line, so an indented key
						// is not found.
						if (line.StartsWith("LogFileLocation="))
						{
							string savedPath = line.Substring("LogFileLocation=".Length).Trim();
							if (!string.IsNullOrEmpty(savedPath) && System.IO.Directory.Exists(savedPath))
							{
								GlobalDataManager.LogFileLocation = savedPath; // <-- Store globally
								LogFileLocationTextBox.Text = savedPath;
								return;
							}
						}
					}
				}

				// If ini doesn't have valid path, fall back to the global default
				LogFileLocationTextBox.Text = GlobalDataManager.LogFileLocation;
			}

			catch (Exception ex)
			{
				MessageBox.Show("Error loading log file location: " + ex.Message);
			}
		}


		/// <summary>
		/// Replaces the whole of settings.ini with this single line, so any other content in that
		/// file is dropped.
		/// </summary>
		private void SaveLogFileLocation(string path)
		{
			try
			{
				// The global is set before the write, so the new folder is used for this session
				// even if saving the file throws.
				GlobalDataManager.LogFileLocation = path; // <-- Also save immediately to global

				string[] linesToSave = { $"LogFileLocation={path}" };
				System.IO.File.WriteAllLines(_iniFilePath, linesToSave);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error saving log file location: " + ex.Message);
			}
		}




		/// <summary>
		/// The Preview event opens the folder picker before the textbox reacts to the click;
		/// Handled is set only on OK, so a cancelled dialog lets the click through.
		/// </summary>
		private void LogFileLocationTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			using (var dialog = new CommonOpenFileDialog())
			{
				dialog.IsFolderPicker = true;
				dialog.Title = "Select Log File Location";

				if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
				{
					LogFileLocationTextBox.Text = dialog.FileName;
					SaveLogFileLocation(dialog.FileName);
					e.Handled = true;
				}
			}
		}

		private void RamVariableDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
		{
			// Dispatcher needed to ensure DataGrid updates BEFORE lights are checked
			Dispatcher.InvokeAsync(() => UpdateLightsAndButtons());
		}

		/// <summary>
		/// EcuMatchLight turns green when a LogPar file other than "calibrate.csv" is set.
		/// PIDLoadedLight turns green only in that case and when at least one variable is checked.
		/// OnlineLight follows whether any network connection is available, not whether a given
		/// server is reachable.
		/// </summary>
		private void UpdateLightsAndButtons()
		{

			if (GlobalDataManager.UserData?.LogPar != null && GlobalDataManager.UserData.LogPar != "calibrate.csv")
			{
				// EcuMatchLight should be GREEN when file is loaded
				EcuMatchLight.Fill = Brushes.Green;

				// PID Loaded Light
				bool anyChecked = GlobalDataManager.RamVariables?.Any(rv => rv.IsChecked) == true;
				if (anyChecked)
					PIDLoadedLight.Fill = Brushes.Green;
				else
					PIDLoadedLight.Fill = Brushes.Red;

			}
			else
			{
				// EcuMatchLight should be RED when no file loaded
				EcuMatchLight.Fill = Brushes.Red;

				// PID Loaded Light should also be RED since no PIDs loaded
				PIDLoadedLight.Fill = Brushes.Red;
			}

			// Online Light
			bool isOnline = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
			OnlineLight.Fill = isOnline ? Brushes.Green : Brushes.Red;




			// These three buttons are enabled whatever the light colours are.
			ZeroToSixtyButton.IsEnabled = true;
			PowerRunButton.IsEnabled = true;
			StandardLoggingButton.IsEnabled = true;
		}







		/// <summary>
		/// Opens the logging window only when the helper returns a non-empty temp file path;
		/// otherwise nothing happens and no message is shown.
		/// </summary>
		private void StandardLoggingButton_Click(object sender, RoutedEventArgs e)
		{
			var tempFile = RamVariableHelper.SaveSelectedPIDsToTemp(GlobalDataManager.RamVariables);
			if (!string.IsNullOrEmpty(tempFile))
			{
				OpenDataloggingWindow(tempFile);

			}
		}

		/// <summary>
		/// Without a selected device it stops with an error. Otherwise it builds one DataService
		/// that both the LoggingService and the view model receive, so they work on the same data.
		/// The temp parameter file is removed when the window closes.
		/// </summary>
		private void OpenDataloggingWindow(string tempFile)
		{
			try
			{
				if (GlobalDataManager.SelectedDevice == null)
				{
					MessageBox.Show("No device selected. Please select a device before starting logging.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}

				// A missing VIN is logged as "UnknownVIN".
				var config = new LoggingConfig
				{
					BaudRate = GlobalDataManager.BaudRate,
					DeviceLibrary = GlobalDataManager.SelectedDevice?.LibraryPath,
					ParamsPath = tempFile,
					LogFolder = GlobalDataManager.LogFileLocation,
					VIN = GlobalDataManager.UserData?.VIN ?? "UnknownVIN"
				};

				var dataService = new DataService(); // shared instance
				var fileService = new FileService();

				var loggingService = new LoggingService(dataService, fileService, config);

				var dataloggingViewModel = new DataloggingViewModel(loggingService, dataService, fileService);

				var dataLoggingWindow = new DataLoggingWindow(dataloggingViewModel);

				// Delete errors are swallowed so closing the window never shows an error.
				dataLoggingWindow.Closed += (s, e) =>
				{
					try
					{
						if (System.IO.File.Exists(tempFile))
						{
							System.IO.File.Delete(tempFile);
						}
					}
					catch (Exception)
					{
					}
				};

				dataLoggingWindow.Show();
			}

			catch (Exception ex)
			{
				MessageBox.Show("Failed to open logging window: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}



		/// <summary>
		/// Setting every flag and refreshing redraws each row's check state; the lights are
		/// recomputed afterwards so PIDLoadedLight follows the new selection.
		/// </summary>
		private void SelectAllCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			if (GlobalDataManager.RamVariables == null) return;

			foreach (var item in GlobalDataManager.RamVariables)
			{
				item.IsChecked = true;
			}

			RamVariableDataGrid.Items.Refresh();

			UpdateLightsAndButtons(); // Update parameter light
		}

		private void SelectAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			if (GlobalDataManager.RamVariables == null) return;

			foreach (var item in GlobalDataManager.RamVariables)
			{
				item.IsChecked = false;
			}

			RamVariableDataGrid.Items.Refresh();

			UpdateLightsAndButtons(); // Update parameter light
		}

		/// <summary>
		/// A row click flips that variable's flag. Marking the event handled makes the grid-level
		/// handler below return at once, so the flag is not flipped back.
		/// </summary>
		private void DataGridRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (sender is DataGridRow row)
			{
				if (row.Item is RamVariable ramVariable)
				{
					ramVariable.IsChecked = !ramVariable.IsChecked;
					RamVariableDataGrid.Items.Refresh();
					UpdateLightsAndButtons();

					e.Handled = true; // So the grid handler doesn't toggle it again
				}
			}
		}

		/// <summary>
		/// This is the fallback when no row handler has marked the event handled. It hit-tests the
		/// click point and walks up the visual tree to the enclosing DataGridRow; clicks on headers
		/// or on empty space find no row and change nothing.
		/// </summary>
		private void RamVariableDataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (e.Handled)
				return; // we already handled by DataGridRow

			// Try to find the row under the mouse
			var hitTestResult = VisualTreeHelper.HitTest(RamVariableDataGrid, e.GetPosition(RamVariableDataGrid));
			if (hitTestResult == null)
				return;

			DependencyObject visual = hitTestResult.VisualHit;

			while (visual != null && !(visual is DataGridRow))
			{
				visual = VisualTreeHelper.GetParent(visual);
			}

			if (visual is DataGridRow row)
			{
				if (row.Item is RamVariable ramVariable)
				{
					ramVariable.IsChecked = !ramVariable.IsChecked;
					RamVariableDataGrid.Items.Refresh();
					UpdateLightsAndButtons();
				}
			}
		}



		/// <summary>
		/// Clears every flag and then checks only the variables whose Comment is one of the three
		/// names. It writes those to a temp file and opens ZeroSixtyWindow with its own
		/// LoggingService and DataService.
		/// </summary>
		private void ZeroToSixtyButton_Click(object sender, RoutedEventArgs e)
		{
			if (GlobalDataManager.RamVariables == null)
			{
				MessageBox.Show("No RAM variables loaded. Please check the configuration.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// Clear all first
			foreach (var rp in GlobalDataManager.RamVariables)
			{
				rp.IsChecked = false;
			}

			// Then flag only the 3 you want
			string[] needed = { "Engine Speed", "Vehicle Speed", "Actual Boost Pressure" };

			foreach (var rp in GlobalDataManager.RamVariables)
			{
				// The match uses exact, case-sensitive string equality, so a Comment of "engine
				// speed" would stay unchecked.
				if (needed.Contains(rp.Comment))
				{
					rp.IsChecked = true;
				}
			}

			RamVariableDataGrid.Items.Refresh();

			var dataService = new DataService();
			var fileService = new FileService();
			var config = new LoggingConfig
			{
				BaudRate = GlobalDataManager.BaudRate,
				DeviceLibrary = GlobalDataManager.SelectedDevice?.LibraryPath,
				ParamsPath = RamVariableHelper.SaveSelectedPIDsToTemp(GlobalDataManager.RamVariables),
				LogFolder = GlobalDataManager.LogFileLocation,
				VIN = GlobalDataManager.UserData?.VIN ?? "UnknownVIN"
			};

			var loggingService = new LoggingService(dataService, fileService, config);

			var zeroSixtyWindow = new ZeroSixtyWindow(loggingService, dataService);
			zeroSixtyWindow.Show();
		}



		/// <summary>
		/// Checks every variable, writes them all to a temp file and opens the dyno window; any
		/// exception in these steps, the loop included, is shown in a message box.
		/// </summary>
		private void PowerRunButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				foreach (var rp in GlobalDataManager.RamVariables)
				{
					rp.IsChecked = true;
				}

				RamVariableDataGrid.Items.Refresh();

				var dataService = new DataService();
				var fileService = new FileService();
				var config = new LoggingConfig
				{
					BaudRate = GlobalDataManager.BaudRate,
					DeviceLibrary = GlobalDataManager.SelectedDevice?.LibraryPath,
					ParamsPath = RamVariableHelper.SaveSelectedPIDsToTemp(GlobalDataManager.RamVariables),
					LogFolder = GlobalDataManager.LogFileLocation,
					VIN = GlobalDataManager.UserData?.VIN ?? "UnknownVIN"
				};

				var loggingService = new LoggingService(dataService, fileService, config);

				var dynoVM = new BelsaNor.MainPage.Logger.ViewModels.DynoViewModel(loggingService, dataService);
				var dynoWindow = new BelsaNor.MainPage.Logger.View.DynoWindow(dynoVM);
				dynoWindow.Show(); // Open it instantly
			}
			catch (Exception ex)
			{
				MessageBox.Show("Failed to open Power Run window: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
	}
}
