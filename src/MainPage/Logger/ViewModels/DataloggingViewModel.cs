using BelsaNor.MainPage.Logger.Commands;
using BelsaNor.MainPage.Logger.Models;
using BelsaNor.MainPage.Logger.View;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows; 
using System.Windows.Input;
using System.Windows.Threading;

namespace BelsaNor.MainPage.Logger.ViewModels
{
    /// <summary>
    /// ViewModel for the Datalogging functionality, handling start, stop, and tag instance commands.
    /// </summary>
    public class DataloggingViewModel : INotifyPropertyChanged
    {
        private double _currentTimestamp;
        private bool _isLogging;
        private readonly LoggingService _loggingService;
        private readonly DataService _dataService;
        private readonly FileService _fileService;
        private DispatcherTimer _dataTimeoutTimer;
        private bool _isDataReceived;

        /// <summary>
        /// Gets the collection of PID view models.
        /// </summary>
        public ObservableCollection<PIDViewModel> PidData { get; private set; }
        /// <summary>
        /// Gets or sets the current timestamp of the logging session.
        /// </summary>
        public double CurrentTimestamp
        {
            get => _currentTimestamp;
            set
            {
                if (_currentTimestamp != value)
                {
                    _currentTimestamp = value;
                    OnPropertyChanged(nameof(CurrentTimestamp));
                }
            }
        }
        /// <summary>
        /// Gets a value indicating whether logging is active.
        /// </summary>
        public bool IsLogging
        {
            get => _isLogging;
            private set
            {
                if (_isLogging != value)
                {
                    _isLogging = value;
                    OnPropertyChanged(nameof(IsLogging));
                    OnPropertyChanged(nameof(IsNotLogging));
                }
            }
        }
        /// <summary>
        /// Gets a value indicating whether logging is not active.
        /// </summary>
        public bool IsNotLogging => !IsLogging;
        
        /// <summary>
        /// Gets the command to start logging.
        /// </summary>
        public ICommand StartCommand { get; }
        /// <summary>
        /// Gets the command to stop logging.
        /// </summary>
        public ICommand StopCommand { get; }
        /// <summary>
        /// Gets the command to tag the current instance.
        /// </summary>
        public ICommand TagInstanceCommand { get; }
        /// <summary>
        /// Initializes a new instance of the <see cref="DataloggingViewModel"/> class.
        /// </summary>
        /// <param name="loggingService">The logging service.</param>
        /// <param name="dataService">The data service.</param>
        /// <param name="fileService">The file service.</param>
        /// <exception cref="ArgumentNullException">Thrown if any required service is null.</exception>
        public DataloggingViewModel(LoggingService loggingService, DataService dataService, FileService fileService)
        {
            _loggingService = loggingService ?? throw new ArgumentNullException(nameof(loggingService));
            _dataService = dataService ?? throw new ArgumentNullException(nameof(dataService));
            _fileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
            
            // Started with each session; HandleDataReceived stops it on the first sample.
            _dataTimeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _dataTimeoutTimer.Tick += DataTimeoutTimer_Tick;

            _loggingService.DataReceived += HandleDataReceived;

            // Command availability follows the service's IsLogging, not this view model's, so the
            // two must stay in step.
            StartCommand = new RelayCommand(StartLogging, () => !_loggingService.IsLogging);
            StopCommand = new RelayCommand(StopLogging, () => _loggingService.IsLogging);
            TagInstanceCommand = new RelayCommand(TagInstance, () => _loggingService.IsLogging);

            // On failure the error is shown and PidData stays null.
            LoadPIDs();
        }

        /// <summary>
        /// Loads the selected PIDs from the data service.
        /// </summary>
        private void LoadPIDs()
        {
            try
            {
                var selectedPIDs = _dataService.GetSelectedPIDs();
                PidData = new ObservableCollection<PIDViewModel>(selectedPIDs);
                OnPropertyChanged(nameof(PidData));
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error loading PIDs: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles data received from the device, updating timestamp and PID values.
        /// </summary>
        /// <param name="timestamp">The timestamp of the data.</param>
        /// <param name="values">The array of PID values.</param>
        private void HandleDataReceived(double timestamp, double[] values)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Stopped on every sample and never restarted here, so the timeout only covers the
                // wait for the first sample after Start.
                _dataTimeoutTimer.Stop();
                _isDataReceived = true;
                CurrentTimestamp = timestamp;

                // Values map to PidData by position. Extra values, or PIDs without a value, are
                // skipped, and so is every value when the PIDs failed to load.
                for (int i = 0; PidData != null && i < values.Length && i < PidData.Count; i++)
                {
                    PidData[i].UpdateValue(values[i]);
                }
            });
        }

        /// <summary>
        /// Starts the logging session and initializes the data timeout timer.
        /// </summary>
        private void StartLogging()
        {
            try
            {
                // Cleared so a sample from an earlier session cannot satisfy this session's
                // timeout check.
                _isDataReceived = false;
                // If StartLogger throws, IsLogging stays false and the timeout timer is not
                // started.
                _loggingService.StartLogger();
                IsLogging = true;
                _dataTimeoutTimer.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to start logging: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stops the logging session and stops the data timeout timer.
        /// </summary>
        private void StopLogging()
        {
            try
            {
                _loggingService.StopLogger();
                IsLogging = false;
                _dataTimeoutTimer.Stop();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to stop logging: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles the data timeout timer tick, alerting the user if no data is received.
        /// </summary>
        private void DataTimeoutTimer_Tick(object sender, EventArgs e)
        {
            // One-shot: stopped whether or not the alert follows.
            _dataTimeoutTimer.Stop();

            if (!_isDataReceived)
            {
                // Goes through StopLogging so the service, IsLogging and the timer stop together.
                StopLogging();
                MessageBox.Show(
                    "No data received from the device. Please check the connection and try again.",
                    "Device Not Responding",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Tags the current instance by saving PID values to a file.
        /// </summary>
        private void TagInstance()
        {
            try
            {
                // Snapshot in PidData order. CurrentTimestamp is the timestamp of the last sample
                // received, possibly from an earlier session, or 0 if none has arrived yet.
                var pidValues = PidData.Select(pid => pid.CurrentValue).ToArray();
                // Every tag is written under the same file name.
                _fileService.SaveTagInstance("tag.txt", CurrentTimestamp, pidValues);
                MessageBox.Show(
                    "Data tagged successfully!",
                    "Tag Instance",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to tag data: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Cleans up resources and event handlers when the ViewModel is no longer needed.
        /// </summary>
        public void Cleanup()
        {
            // Unsubscribed first so no sample is applied while logging is being stopped.
            _loggingService.DataReceived -= HandleDataReceived;
            
            if (_loggingService.IsLogging)
            {
                StopLogging();
            }
            
            // Stopped even when the service was not logging, since StopLogging only runs when it
            // was.
            _dataTimeoutTimer.Stop();
        }

        /// <summary>
        /// Event raised when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
