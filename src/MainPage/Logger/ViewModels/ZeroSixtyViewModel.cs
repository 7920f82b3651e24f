/*
 * Runs a 0-60 measurement screen. The Ready command clears the model, subscribes to the logging
 * service, starts the native logger and starts a five-light countdown. Each sample arrives on the
 * UI thread and updates up to ten PID rows and their charts. It also feeds speed, boost and RPM
 * into ZeroSixtyModel and, once a time exists, puts the run time and peak boost into the status
 * text. A six-second timer warns and stops monitoring if no sample arrives, and a speed value of
 * 100 or more cancels the session. Stop-light changes are re-raised under this view model's own
 * property names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LiveCharts;
using LiveCharts.Wpf;
using BelsaNor.LoadPage.VolvoNative;
using BelsaNor.MainPage.Logger.Commands;
using BelsaNor.MainPage.Logger.Models;
using BelsaNor.MainPage.Logger.Services;
using static VolvoLoggerNative;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace BelsaNor.MainPage.Logger.ViewModels
{
    public class ZeroSixtyViewModel : INotifyPropertyChanged
    {
        private readonly LoggingService _loggingService;
        private readonly DataService _dataService;
        private readonly StopLightService _stopLightService;
        private readonly ZeroSixtyModel _zeroSixtyModel;
        private readonly DispatcherTimer _dataTimeoutTimer;
        private readonly DispatcherTimer _updateTimer;
        /// <summary>
        /// Scale factors applied to raw values before charting, keyed by PID name. The chart
        /// tooltip divides by the same factor to show the raw value again. Example: a raw Engine
        /// Speed of 6000 is charted as about 80.
        /// </summary>
        private readonly Dictionary<string, double> _pidMultipliers = new()
    {
        { "Engine Speed", 0.013333 },
        { "Vehicle Speed", 0.769231 },
        { "Actual Boost Pressure", 0.033333 },
    };

        /// <summary>
        /// Set by each sample and cleared at session start. The timeout handler reads it.
        /// </summary>
        private bool _isDataReceived;
        private string _statusMessage;
        private string _peakBoostMessage;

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
        public ICommand CancelCommand { get; }
        public ICommand ReadyCommand { get; }

        // Expose the stop light states from the service
        public bool Light1On => _stopLightService.Light1On;
        public bool Light2On => _stopLightService.Light2On;
        public bool Light3On => _stopLightService.Light3On;
        public bool Light4On => _stopLightService.Light4On;
        public bool Light5On => _stopLightService.Light5On;
        public Brush LightColor => _stopLightService.LightColor;
        /// <summary>
        /// Any null service throws immediately. The six-second timer is the no-data timeout, and
        /// the 200 ms timer drives UpdateTimer_Tick. Neither timer runs until StartDataMonitoring
        /// starts them. HandleDataReceived is attached here, and ExecuteReady detaches and
        /// re-attaches it so it is never attached twice.
        /// </summary>
        public ZeroSixtyViewModel(LoggingService loggingService, DataService dataService, StopLightService stopLightService)
        {
            _loggingService = loggingService ?? throw new ArgumentNullException(nameof(loggingService));
            _dataService = dataService ?? throw new ArgumentNullException(nameof(dataService));
            _stopLightService = stopLightService ?? throw new ArgumentNullException(nameof(stopLightService));
            _zeroSixtyModel = new ZeroSixtyModel();

            // Subscribe to stop light service changes
            _stopLightService.PropertyChanged += StopLightService_PropertyChanged;

            PidData = new ObservableCollection<PIDViewModel>();
            ChartSeries = new SeriesCollection();

            CancelCommand = new RelayCommand(ExecuteCancel, () => true);
            ReadyCommand = new RelayCommand(ExecuteReady, () => true);

            _dataTimeoutTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(6)
            };
            _dataTimeoutTimer.Tick += DataTimeoutTimer_Tick;

            _updateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            _updateTimer.Tick += UpdateTimer_Tick;

            // Subscribe to LoggingService's DataReceived instead of DataService
            _loggingService.DataReceived += HandleDataReceived;
        }
        public string PeakBoostMessage
        {
            get => _peakBoostMessage;
            set
            {
                _peakBoostMessage = value;
                OnPropertyChanged(nameof(PeakBoostMessage));
            }
        }

        /// <summary>
        /// Only the six forwarded names are re-raised. Any other name from the service is ignored.
        /// </summary>
        private void StopLightService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Forward property changes from the service to the view
            switch (e.PropertyName)
            {
                case nameof(StopLightService.Light1On):
                    OnPropertyChanged(nameof(Light1On));
                    break;
                case nameof(StopLightService.Light2On):
                    OnPropertyChanged(nameof(Light2On));
                    break;
                case nameof(StopLightService.Light3On):
                    OnPropertyChanged(nameof(Light3On));
                    break;
                case nameof(StopLightService.Light4On):
                    OnPropertyChanged(nameof(Light4On));
                    break;
                case nameof(StopLightService.Light5On):
                    OnPropertyChanged(nameof(Light5On));
                    break;
                case nameof(StopLightService.LightColor):
                    OnPropertyChanged(nameof(LightColor));
                    break;
            }
        }

        /// <summary>
        /// Rows and chart series are rebuilt before StartLogger, so the first sample finds rows to
        /// fill. The flag is cleared and the timers are started only after StartLogger returns. Any
        /// exception, including one from StartLogger, is shown in a message box and not rethrown,
        /// and the timers are left stopped.
        /// </summary>
        private void StartDataMonitoring()
        {
            try
            {
                // Without a device the method returns before touching the charts or starting
                // anything.
                if (GlobalDataManager.SelectedDevice == null)
                {
                    MessageBox.Show("No device selected. Please select a device before starting.",
                                  "Device Not Selected",
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Error);
                    return;
                }

                // Clears the old rows' chart values before PidData is replaced with new rows.
                Application.Current.Dispatcher?.Invoke(() =>
                {
                    foreach (var pid in PidData)
                    {
                        pid.ChartValues.Clear();
                    }
                });

                // At most ten checked PIDs are used. HandleDataReceived pairs the i-th incoming
                // value with the i-th row, so row order must match the order of the native values.
                var selectedPIDs = _dataService.GetSelectedPIDs().Take(10).ToList();

                // PidData is replaced rather than refilled, so the PropertyChanged raised below is
                // what makes the view rebind to the new rows. Only names are copied from the
                // DataService rows.
                PidData = new ObservableCollection<PIDViewModel>(
                    selectedPIDs.Select(pid => new PIDViewModel
                    {
                        Name = pid.Name,
                        ChartValues = new ChartValues<double>(),
                        CurrentValue = 0.0
                    })
                );

                ChartSeries.Clear();

                foreach (var pid in PidData)
                {
                    // Determine tooltip format based on PID name
                    string tooltipFormat = pid.Name switch
                    {
                        "Engine Speed" => "{0:N0} RPM",
                        "Vehicle Speed" => "{0:N1} km/h",
                        "Actual Boost Pressure" => "{0:N0} mbar",
                        _ => "{0:N2}"
                    };

                    // The label turns the hovered point's charted value back into the raw
                    // sample, with a unit format chosen from the PID name.
                    ChartSeries.Add(new LineSeries
                    {
                        Title = pid.Name,
                        Values = pid.ChartValues,
                        PointGeometry = null,
                        LabelPoint = point => string.Format(tooltipFormat, _pidMultipliers.TryGetValue(pid.Name, out double multiplier) ? point.Y / multiplier : point.Y)
                    });
                }

                OnPropertyChanged(nameof(PidData));
                OnPropertyChanged(nameof(ChartSeries));

                // Cleared so a sample from an earlier session cannot satisfy this one's timeout.
                _isDataReceived = false;
                _loggingService.StartLogger();
                _dataTimeoutTimer.Start();
                _updateTimer.Start();
                StatusMessage = "Monitoring started...";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error starting data monitoring: {ex.Message}",
                              "Error",
                              MessageBoxButton.OK,
                              MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Each sample restarts the timeout timer with Stop and then Start, so the six seconds
        /// count from the latest sample. LoggingService raises this event through the UI
        /// dispatcher, so the Invoke below runs its body on the UI thread.
        /// </summary>
        private void HandleDataReceived(double timestamp, double[] values)
        {
            try
            {
                _isDataReceived = true;
                _dataTimeoutTimer.Stop();
                _dataTimeoutTimer.Start();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Get speed, boost, and RPM values from the stream
                    double currentSpeed = 0;
                    // These stay 0 when no row has the matching name. With no Vehicle Speed row,
                    // the model therefore resets on every sample.
                    double currentBoost = 0;
                    double currentRPM = 0;

                    // Update PID values in one pass
                    for (int i = 0; i < Math.Min(values.Length, PidData.Count); i++)
                    {
                        // Store vehicle speed, boost and RPM values for 0-60 calc and peak boost
                        if (PidData[i].Name == "Vehicle Speed")
                            currentSpeed = values[i];
                        else if (PidData[i].Name == "Actual Boost Pressure")
                            currentBoost = values[i];
                        else if (PidData[i].Name == "Engine Speed")
                            currentRPM = values[i];

                        // CurrentValue keeps the raw sample, while the chart receives the scaled
                        // value. The Math.Min bound skips values without a row and rows without a
                        // value.
                        PidData[i].CurrentValue = values[i];

                        // Apply correct formula based on PID name
                        double processedValue = values[i];
                        if (_pidMultipliers.TryGetValue(PidData[i].Name, out double multiplier))
                        {
                            processedValue = values[i] * multiplier;
                        }

                        // Update chart with processed value
                        PidData[i].ChartValues.Add(processedValue);

                        // Keeps at most 200 points per chart by dropping the oldest.
                        if (PidData[i].ChartValues.Count > 200)
                        {
                            PidData[i].ChartValues.RemoveAt(0);
                        }
                    }

                    // Add data point to model
                    _zeroSixtyModel.AddSpeedPoint(timestamp, currentSpeed, currentBoost, currentRPM);

                    // If speed reaches 100, stop monitoring
                    if (currentSpeed >= 100)
                    {
                        // ExecuteCancel is not awaited. It stops the timers and unsubscribes
                        // before its first await, and the lines below still run for this sample,
                        // so the final time includes it.
                        ExecuteCancel();
                    }

                    // Calculate 0-60 time while we have the data
                    var zeroSixtyTime = _zeroSixtyModel.CalculateZeroSixtyTime();
                    var peakBoostData = _zeroSixtyModel.GetPeakBoostData();

                    // The status is replaced only once a time exists, and keeps its previous text
                    // until then. Example: a run starting at 10.00 that first reaches 96.5 at
                    // 16.25 shows "0-60 MPH Time: 6.25 seconds".
                    if (zeroSixtyTime > 0)
                    {
                        StatusMessage = $"0-60 MPH Time: {zeroSixtyTime:F2} seconds";

                        if (peakBoostData.PeakBoost > 0)
                        {
                            StatusMessage += $"\nPeak Boost: {peakBoostData.PeakBoost:F0} mbar @ {peakBoostData.PeakRPM:F0} RPM";
                        }
                    }
                });
            }
            catch (Exception)
            {
                // Silently handle any UI update errors
            }
        }

        private void DataTimeoutTimer_Tick(object sender, EventArgs e)
        {
            // Runs once per timeout: the timer is stopped, and the warning shows only if no sample
            // of this session has set _isDataReceived.
            _dataTimeoutTimer.Stop();
            if (!_isDataReceived)
            {
                MessageBox.Show("No data received from the device. Please check the connection and try again.",
                              "Device Not Responding",
                              MessageBoxButton.OK,
                              MessageBoxImage.Error);
                // The returned task is discarded. StopDataMonitoring stops the timers and
                // unsubscribes, then stops the logger after a 100 ms delay.
                _ = StopDataMonitoring();
            }
        }

        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
           
        }

        /// <summary>
        /// Unsubscribing happens before the delay, so samples that arrive while the native logger
        /// is still running are not handled. LoggingService.StopLogger returns at once when no
        /// session is active.
        /// </summary>
        private async Task StopDataMonitoring()
        {
            _dataTimeoutTimer.Stop();
            _updateTimer.Stop();

            _loggingService.DataReceived -= HandleDataReceived;

            // Add small delay to ensure dialog is visible
            await Task.Delay(100);
            _loggingService.StopLogger();
        }

        /// <summary>
        /// Synchronous teardown. Unlike StopDataMonitoring, it also detaches the stop-light
        /// handler, blocks the calling thread for 100 ms, clears the model and chart series, and
        /// resets the lights. After this call, light changes are no longer forwarded.
        /// </summary>
        public void Cleanup()
        {
            _dataTimeoutTimer.Stop();
            _updateTimer.Stop();
            _loggingService.DataReceived -= HandleDataReceived;
            _stopLightService.PropertyChanged -= StopLightService_PropertyChanged;

            Thread.Sleep(100);
            _loggingService.StopLogger();

            // Clear data
            _zeroSixtyModel.ClearLog();

            // Clear UI data
            Application.Current.Dispatcher?.Invoke(() =>
            {
                foreach (var pid in PidData)
                {
                    pid.ChartValues.Clear();
                }
                ChartSeries.Clear();
            });

            // Stop the lights
            _stopLightService.StopSequence();
        }

        /// <summary>
        /// The lights are reset only after the logger has been stopped, about 100 ms after the call
        /// begins.
        /// </summary>
        private async void ExecuteCancel()
        {
            await StopDataMonitoring();
            _stopLightService.StopSequence();
        }

        /// <summary>
        /// The model is cleared and the handler attached before monitoring starts. Setting
        /// ReadyState to 1 turns the lights off and makes the color yellow, and then the countdown
        /// begins. The countdown and the "Ready..." status run even if StartDataMonitoring reported
        /// an error.
        /// </summary>
        private void ExecuteReady()
        {
            // Clear the existing ZeroSixtyModel log before starting a new session
            _zeroSixtyModel.ClearLog();

            // The constructor, or an earlier Ready, may have attached it already.
            _loggingService.DataReceived -= HandleDataReceived;
            _loggingService.DataReceived += HandleDataReceived;
            StartDataMonitoring();
            _stopLightService.ReadyState = 1;
            _stopLightService.StartSequence();
            StatusMessage = "Ready...";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
