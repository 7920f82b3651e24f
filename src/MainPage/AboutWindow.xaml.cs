using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace BelsaNor.MainPage
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            // Populate version and copyright
            VersionText.Text = $"Version: {AppVersion.CurrentVersion}";
            int currentYear = DateTime.Now.Year;
            CopyrightText.Text = $"© {currentYear} Cynerio Performance Tuning Company. All rights reserved.";
        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failed launch is reported in a message box and is not rethrown.
                MessageBox.Show($"Unable to open link: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Marking the event handled stops WPF's own navigation, whether or not the launch
            // worked.
            e.Handled = true;
        }
    }
}
