/*
 * Drives a power run. The constructor takes the selected PIDs from DataService, in the order the
 * logger sends values, and adds one line series per PID that shares that PID's ChartValues, so
 * appending a sample also updates the chart. Start and Stop are enabled from
 * LoggingService.IsLogging. A 6-second watchdog started with each run stops logging if no sample
 * has come. Cleanup must be called to unhook the service event and stop the logger.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LiveCharts;
using LiveCharts.Wpf;
using BelsaNor.MainPage.Logger.Commands;
using BelsaNor.MainPage.Logger.Models;

namespace BelsaNor.MainPage.Logger.ViewModels
{
    /// <summary>
    /// View model for the power run: logs the selected PIDs, shows their live values and charts
    /// each of them as a line.
    /// </summary>
    public class DynoViewModel : INotifyPropertyChanged
    {
        private readonly LoggingService _loggingService;
        private readonly DataService _dataService;
        private readonly DispatcherTimer _dataTimeoutTimer;
        private bool _isDataReceived;
        private string _statusMessage;

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
            }
        }

        public ObservableCollection<PIDViewModel> PidData { get; private set; }
        public SeriesCollection ChartSeries { get; private set; }
        public ICommand StartCommand { get; }
        public ICommand StopCommand { get; }

        public DynoViewModel(LoggingService loggingService, DataService dataService)
        {
            // Null arguments throw here, before any event is subscribed.
            _loggingService = loggingService ?? throw new ArgumentNullException(nameof(loggingService));
            _dataService = dataService ?? throw new ArgumentNullException(nameof(dataService));

            // Values map to PidData by position, in the order the logger sends them.
            PidData = new ObservableCollection<PIDViewModel>(_dataService.GetSelectedPIDs());
            ChartSeries = new SeriesCollection();
            foreach (var pid in PidData)
            {
                ChartSeries.Add(new LineSeries
                {
                    Title = pid.Name,
                    Values = pid.ChartValues,
                    PointGeometry = null
                });
            }

            // Ticks only when no sample arrives within 6 s of the start.
            _dataTimeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _dataTimeoutTimer.Tick += DataTimeoutTimer_Tick;

            // The service holds a reference to this view model through the handler until Cleanup
            // removes it.
            _loggingService.DataReceived += HandleDataReceived;

            // WPF re-reads IsLogging through these predicates on each requery, so the two buttons
            // are never enabled together.
            StartCommand = new RelayCommand(StartLogging, () => !_loggingService.IsLogging);
            StopCommand = new RelayCommand(StopLogging, () => _loggingService.IsLogging);
        }

        /// <summary>
        /// LoggingService raises this on the UI thread.
        /// </summary>
        private void HandleDataReceived(double timestamp, double[] values)
        {
            _isDataReceived = true;
            // The first sample disarms the watchdog for the rest of the run.
            _dataTimeoutTimer.Stop();

            // Bounded by both counts: with 5 values and 3 PIDs, only the first 3 values are used;
            // with 2 values and 3 PIDs, the third PID keeps its last value and gets no new point.
            for (int i = 0; i < values.Length && i < PidData.Count; i++)
            {
                PidData[i].UpdateValue(values[i]);
                PidData[i].ChartValues.Add(values[i]);

                // This keeps a sliding window: the 201st sample drops the oldest, so each line
                // shows at most the latest 200 samples.
                if (PidData[i].ChartValues.Count > 200)
                {
                    PidData[i].ChartValues.RemoveAt(0);
                }
            }
        }

        private void StartLogging()
        {
            try
            {
                // Resetting the flag makes the watchdog judge only this run.
                _isDataReceived = false;
                foreach (var pid in PidData)
                {
                    // Clearing first stops a new run from continuing the previous run's line.
                    pid.ChartValues.Clear();
                }

                _loggingService.StartLogger();
                // The timer starts only after StartLogger returns; if StartLogger throws, the
                // catch skips the timer and the status text.
                _dataTimeoutTimer.Start();
                StatusMessage = "Power run started...";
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

        private void StopLogging()
        {
            try
            {
                // If StopLogger throws, the timer and status are left as they were and only the
                // message box appears.
                _loggingService.StopLogger();
                _dataTimeoutTimer.Stop();
                StatusMessage = "Power run stopped.";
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

        private void DataTimeoutTimer_Tick(object sender, EventArgs e)
        {
            // Stopping on the first tick makes the watchdog fire at most once per start.
            _dataTimeoutTimer.Stop();

            // A run that has received any sample is never stopped here, even if a tick still
            // arrives.
            if (!_isDataReceived)
            {
                StopLogging();
                MessageBox.Show(
                    "No data received from the device. Please check the connection and try again.",
                    "Device Not Responding",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        public void Cleanup()
        {
            // Unhooking first means no sample can reach this view model while the timer and logger
            // are being stopped.
            _loggingService.DataReceived -= HandleDataReceived;
            _dataTimeoutTimer.Stop();
            _loggingService.StopLogger();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
