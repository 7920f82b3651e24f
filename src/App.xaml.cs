using System;
using System.Windows;
using BelsaNor.LoadPage.UserDB;
using StandIns;

namespace BelsaNor
{
    public partial class App : Application
    {
        /// <summary>
        /// Checks for updates, signs the user in, opens the profile store for that user and hands
        /// over to the loading page, which loads the rest and opens MainWindow.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                AutoUpdate.Initialize();
                var account = SignIn.CurrentAccount();
                await Storage.Instance.Initialize(account.IdToken, account.Email);
                new LoadPageWindow(true).Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error starting application: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }
    }
}
