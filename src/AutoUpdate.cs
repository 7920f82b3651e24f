using AutoUpdaterDotNET;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;

namespace BelsaNor
{
    /// <summary>
    /// Checks the update feed at startup. A major or minor version increase closes the app after
    /// starting the download; any other update offers update, skip or changelog.
    /// </summary>
    public static class AutoUpdate
    {
        // BELSANOR_UPDATE_URL points the check at another feed, such as the local stand-in.
        private static readonly string UpdateXmlUrl = Environment.GetEnvironmentVariable("BELSANOR_UPDATE_URL") ?? "https://updates.example/Update/update.xml";

        public static void Initialize()
        {
            // Start the AutoUpdater with the update URL
            AutoUpdater.Start(UpdateXmlUrl);
            // With this handler attached, AutoUpdater.NET leaves all prompting to this class
            // instead of showing its own dialog.
            AutoUpdater.CheckForUpdateEvent += CheckForUpdateEvent;
        }

        // Event handler for when an update check has been completed
        private static void CheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            if (args.Error == null)
            {
                if (args.IsUpdateAvailable)
                {
                    // args.CurrentVersion is the version offered by the feed, not the running one,
                    // and it must parse as a Version.
                    var latestVersion = new Version(args.CurrentVersion);
                    // For example, running 1.4.2 with 1.5.0 offered is mandatory, while 1.4.7
                    // offered only gets the optional dialog.
                    if (IsMandatoryUpdate(AppVersion.CurrentVersion, latestVersion))
                    {
                        MessageBox.Show($"A critical update is available. The application will now close to install the update.", "Update Required", MessageBoxButton.OK, MessageBoxImage.Information);
                        // The download is started before the process exits with code 0.
                        AutoUpdater.DownloadUpdate(args);
                        Environment.Exit(0); // Close the application immediately if it's a mandatory update
                    }
                    else
                    {
                        // ShowDialog blocks until Yes or No closes the dialog; Changelog leaves it
                        // open.
                        ShowCustomDialog(args.ChangelogURL, args); // Show the dialog for optional updates
                    }
                }
            }
            else
            {
                HandleUpdateError(args.Error); // Handle any errors encountered during update check
            }
        }

        // Shows a custom dialog for optional updates with options to update, skip, or view the changelog
        private static void ShowCustomDialog(string changelogUrl, UpdateInfoEventArgs args)
        {
            Window dialog = new Window
            {
                Title = "Update Available",
                Width = 400,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
            };

            // Create stack panel and add buttons for updating, skipping, and viewing the changelog
            System.Windows.Controls.StackPanel stackPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            System.Windows.Controls.Label updateLabel = new System.Windows.Controls.Label
            {
                Content = "A new version is available. Do you want to update now?",
                Margin = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            System.Windows.Controls.Button yesButton = new System.Windows.Controls.Button
            {
                Content = "Yes",
                Width = 100,
                Margin = new Thickness(10)
            };
            yesButton.Click += (sender, e) =>
            {
                // Once the installer has started, the application closes so that it can replace
                // the files in use. A failed download leaves it running.
                if (AutoUpdater.DownloadUpdate(args))
                {
                    Environment.Exit(0);
                }
                dialog.Close();
            };

            System.Windows.Controls.Button noButton = new System.Windows.Controls.Button
            {
                Content = "No",
                Width = 100,
                Margin = new Thickness(10)
            };
            noButton.Click += (sender, e) =>
            {
                dialog.Close();
            };

            System.Windows.Controls.Button changelogButton = new System.Windows.Controls.Button
            {
                Content = "Changelog",
                Width = 100,
                Margin = new Thickness(10)
            };
            changelogButton.Click += (sender, e) =>
            {
                OpenChangelog(changelogUrl);
            };

            stackPanel.Children.Add(updateLabel);
            stackPanel.Children.Add(yesButton);
            stackPanel.Children.Add(noButton);
            stackPanel.Children.Add(changelogButton);

            dialog.Content = stackPanel;
            dialog.ShowDialog();
        }

        // Opens the changelog URL in the browser
        private static void OpenChangelog(string changelogUrl)
        {
            try
            {
                // On .NET 6, UseShellExecute must be true for a URL to open in the default
                // browser; otherwise Process.Start tries to run it as a program.
                Process.Start(new ProcessStartInfo(changelogUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to open changelog: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Handles different types of update errors gracefully
        private static void HandleUpdateError(Exception error)
        {
            LogError(error); // Log the error

            string message;
            if (error is WebException)
            {
                message = "Failed to check for updates. Please check your internet connection and try again.";
            }
            else if (error is FileNotFoundException)
            {
                message = "Failed to check for updates. The update configuration file is missing or inaccessible.";
            }
            else
            {
                message = $"Failed to check for updates. Error: {error.Message}";
            }

            // A retry starts a fresh check whose result returns through the same handler, so
            // repeated failures repeat this prompt.
            if (MessageBox.Show($"{message}\n\nDo you want to retry?", "Update Check Failed", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                AutoUpdater.Start(UpdateXmlUrl); // Retry if the user chooses to
            }
        }

        // Log errors to a file for debugging purposes
        private static void LogError(Exception error)
        {
            // A failed write is swallowed so the error prompt below still appears.
            try
            {
                // Each failure appends to this file next to the executable; nothing here trims it.
                string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log");
                string logMessage = $"[{DateTime.Now}] Error: {error.Message}\nStack Trace: {error.StackTrace}\n\n";
                File.AppendAllText(logFilePath, logMessage);
            }
            catch
            {
                // If logging fails, we cannot do much; just handle it gracefully.
            }
        }

        // Determines whether the update should be mandatory based on version comparison
        private static bool IsMandatoryUpdate(Version currentVersion, Version latestVersion)
        {
            // The update is mandatory if it crosses a major or minor version number
            return latestVersion.Major > currentVersion.Major || latestVersion.Minor > currentVersion.Minor;
        }
    }
}
