/*
 * Hosts the PID configuration dialog. A static factory builds fresh data, logging and user
 * services and passes them, with the shared RAM variable manager and storage from
 * GlobalDataManager, to the constructor. The constructor wraps them in a view model bound as the
 * DataContext. Closing the window saves the current user's configuration, tells the user a restart
 * is needed and relaunches the application, with view model cleanup last.
 */
using System;
using System.Diagnostics;
using System.Windows;

using BelsaNor.LoadPage.VolvoNative;
using BelsaNor.MainPage.Account;
using BelsaNor.MainPage.Logger.Models;
using BelsaNor.MainPage.Logger.ViewModels;
using BelsaNor.UserDB;

namespace BelsaNor.MainPage.Logger.View
{
    public partial class ConfigurePIDWindow : Window
    {
        private readonly ConfigurePIDViewModel _viewModel;
        private readonly UserService _userService;

        /// <summary>
        /// Each call creates new service instances; only the RAM variable manager and storage come
        /// from shared global state.
        /// </summary>
        public static ConfigurePIDWindow LaunchConfigurePID()
        {
            var dataService = new DataService();
            var loggingService = new LoggingService(dataService, new FileService(), new LoggingConfig());
            var userService = new UserService();
            return new ConfigurePIDWindow(loggingService, dataService, GlobalDataManager.RamVarManager, GlobalDataManager.Storage, userService);
        }

        public ConfigurePIDWindow(LoggingService loggingService, DataService dataService, GetRamVariable getRamVariable, LoadPage.UserDB.Storage storage, UserService userService)
        {
            InitializeComponent();
            _userService = userService;
            _viewModel = new ConfigurePIDViewModel(loggingService, dataService, getRamVariable, storage, userService);
            DataContext = _viewModel;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Because this override is async void, base.OnClosing has already run and the close is not
        /// held back while the save is awaited.
        /// </summary>
        protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            try
            {
                // With no user data the save is skipped, but the restart message and relaunch
                // still happen.
                if (GlobalDataManager.UserData != null)
                {
                    await _userService.UpdateAndSaveUserConfiguration(
                        GlobalDataManager.UserData.Name,
                        GlobalDataManager.UserData.Username,
                        GlobalDataManager.UserData.Car,
                        GlobalDataManager.UserData.Year,
                        GlobalDataManager.UserData.VIN,
                        GlobalDataManager.UserData.Transmission);
                }
                MessageBox.Show("The calibration process has completed. The application needs to restart to apply the changes.",
                    "Restart Required", MessageBoxButton.OK, MessageBoxImage.Information);
                RestartApp();
            }
            catch (Exception ex)
            {
                // A failed save shows the error and skips the restart; the cleanup below runs in
                // both cases.
                MessageBox.Show($"Error saving configuration: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            _viewModel?.Cleanup();
        }

        private void RestartApp()
        {
            // ProcessPath can be null, and then the assembly location is launched instead; the new
            // process starts before this one shuts down.
            Process.Start(Environment.ProcessPath ?? Application.ResourceAssembly.Location);
            Application.Current.Shutdown();
        }
    }
}
