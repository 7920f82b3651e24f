/*
 * Shows a startup splash window that loads the user's data and picks a J2534 device before opening
 * MainWindow. The constructor starts a Stopwatch and a 50 ms DispatcherTimer that redraws a
 * time-based progress text, then launches StartInitialization. That method runs the banner,
 * user-data, device and finalize steps in order, waits out the rest of a 15-second minimum, stops
 * both timers and hands over to MainWindow. Any exception from those steps shows a message and
 * shuts the application down. OnClosing refuses to close while _canCloseFromOtherWindows is false,
 * and OpenMainWindow sets it just before its own close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BelsaNor.UserDB;
using BelsaNor.LoadPage;
using System.Windows.Media;
using BelsaNor.LoadPage.VolvoNative;

namespace BelsaNor
{
    public partial class LoadPageWindow : Window
    {
        /// <summary>
        /// Candidate backgrounds; SetRandomBanner downloads one of these each time the window
        /// loads.
        /// </summary>
        private readonly List<string> _bannerUrls = new List<string>
        {
            "https://updates.example/Posters/banner1.jpg",
            "https://updates.example/Posters/banner2.jpg",
            "https://updates.example/Posters/banner3.jpg"
        };

        /// <summary>
        /// When false, OnClosing cancels every close with a message until OpenMainWindow sets it
        /// for its own close.
        /// </summary>
        private bool _canCloseFromOtherWindows;
        /// <summary>
        /// Serves both as the floor on how long the window stays up and as the 100% mark of the
        /// progress text.
        /// </summary>
        private const int MinimumLoadingTimeMs = 15000;
        private readonly Stopwatch _loadingTimer;
        private readonly DispatcherTimer _updateTimer;

        public LoadPageWindow(bool canCloseFromOtherWindows)
        {
            InitializeComponent();
            _canCloseFromOtherWindows = canCloseFromOtherWindows;

            _loadingTimer = new Stopwatch();
            _updateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _updateTimer.Tick += UpdateLoadingText;

            // The stopwatch starts before any loading step, so both the minimum time and the
            // percentage count from construction.
            _loadingTimer.Start();
            _updateTimer.Start();

            // StartInitialization is async void, so the constructor returns at its first await and
            // the window can appear while loading runs.
            StartInitialization();
        }

        private void UpdateLoadingText(object sender, EventArgs e)
        {
            try
            {
                var elapsedMs = _loadingTimer.ElapsedMilliseconds;
                // Progress reflects elapsed time, not finished work: at 7500 ms this gives 7500 /
                // 15000 * 100 = 50, and past 15000 ms it stays at 100.
                var percentage = Math.Min((int)((elapsedMs / (double)MinimumLoadingTimeMs) * 100), 100);
                // The dots cycle through zero to three every 500 ms, so 7500 ms gives (7500 / 500)
                // % 4 = 3 dots and the text Loading... 50%.
                var dots = new string('.', (int)((elapsedMs / 500) % 4));
                
                Dispatcher.Invoke(() =>
                {
                    loadingTextBlock.Text = $"Loading{dots} {percentage}%";
                });
            }
            catch (Exception) { }
        }

        private async void StartInitialization()
        {
            try
            {
                await SetRandomBanner();
                // User data must load before InitializeDevices, which only looks for devices when
                // GlobalDataManager.UserData is set.
                await InitializeUserData();
                await InitializeDevices();
                await FinalizeSystems();
                
                // Placed after the real work so it delays only for whatever is left of the minimum
                // time.
                await EnsureMinimumLoadingTime();
                
                // Both timers stop before the handover so ticks no longer update this window's
                // text once it closes.
                _updateTimer.Stop();
                _loadingTimer.Stop();
                
                OpenMainWindow();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error initializing application: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // A failed step ends the application instead of opening MainWindow.
                Application.Current.Shutdown();
            }
        }

        private async Task InitializeUserData()
        {
            await GlobalDataManager.Initialize();
            if (GlobalDataManager.UserData == null)
            {
                // Throwing sends control to StartInitialization's catch, which reports the failure
                // and shuts down.
                throw new Exception("Failed to load user data");
            }
        }

        private async Task InitializeDevices()
        {
            // Device enumeration runs on a thread-pool thread, keeping the UI thread free for the
            // progress ticks.
            await Task.Run(() =>
            {
                if (GlobalDataManager.UserData != null)
                {
                    var deviceManager = new DeviceSetup.J2534DeviceManager();
                    var devices = deviceManager.GetAvailableDevices();
                    if (devices.Count > 0)
                    {
                        // The first device the manager reports is selected; with none found,
                        // nothing is selected and loading continues.
                        GlobalDataManager.SetSelectedDevice(devices[0].DeviceName);
                    }
                }
            });
        }

        private async Task FinalizeSystems()
        {
            await Task.Run(() =>
            {
            });
        }

        private async Task EnsureMinimumLoadingTime()
        {
            var elapsedTime = _loadingTimer.ElapsedMilliseconds;
            // Example: if the steps took 4000 ms this waits 11000 ms; after 16000 ms the remainder
            // is negative and there is no wait. The cast to int cannot overflow because a positive
            // remainder is at most 15000.
            var remainingTime = MinimumLoadingTimeMs - elapsedTime;
            
            if (remainingTime > 0)
            {
                await Task.Delay((int)remainingTime);
            }
        }

        private void OpenMainWindow()
        {
            MainWindow mainWindow = new MainWindow();
            // MainWindow is registered and shown before this window closes, so a window stays open
            // throughout the handover.
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            // This close is the window's own, so the flag must not cancel it.
            _canCloseFromOtherWindows = true;
            this.Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_canCloseFromOtherWindows)
            {
                MessageBox.Show("This window can only be closed by the previous page.");
                e.Cancel = true;
            }
            // Runs even after a cancel, so Closing handlers still see e.Cancel already set.
            base.OnClosing(e);
        }

        private async Task SetRandomBanner()
        {
            try
            {
                // Select a random URL from the list
                Random rnd = new Random();
                // Next(Count) returns a value from 0 to Count - 1, here 0, 1 or 2.
                int randomIndex = rnd.Next(_bannerUrls.Count);
                string selectedUrl = _bannerUrls[randomIndex];

                // Download the image
                string tempPath;
                using (HttpClient client = new HttpClient())
                {
                    byte[] imageBytes = await client.GetByteArrayAsync(selectedUrl);
                    tempPath = Path.GetTempFileName();
                    await File.WriteAllBytesAsync(tempPath, imageBytes);
                    
                    // Set the background using the local file
                    Dispatcher.Invoke(() =>
                    {
                        ImageBrush myBrush = new ImageBrush
                        {
                            ImageSource = new BitmapImage(new Uri(tempPath))
                        };
                        this.Background = myBrush;
                    });
                }
            }
            catch (Exception)
            {
                // If there's an error loading the image, just continue without it
            }
        }

        private void KnowMoreButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute = true lets the operating system open the URL in the default
                // browser; on .NET Core and later it defaults to false, where a URL cannot be
                // started as a program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.vendor.example",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not open the website: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
