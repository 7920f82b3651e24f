using LiveCharts;
using BelsaNor.LoadPage.UserDB;
using BelsaNor.LoadPage.VolvoNative;
using BelsaNor.MainPage.Account;
using BelsaNor.MainPage.Logger.Commands;
using BelsaNor.MainPage.Logger.Models;
using BelsaNor.MainPage.Logger.View;
using BelsaNor.UserDB;
using static BelsaNor.MainPage.RamVariable;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows; 
using System.Windows.Input;
using System.Windows.Threading;

namespace BelsaNor.MainPage.Logger.ViewModels
{
    /// <summary>
    /// ViewModel for the ConfigurePIDWindow, handling calibration and PID selection.
    /// </summary>
    public class ConfigurePIDViewModel : INotifyPropertyChanged
    {
        private bool _isLogging;
        private string _statusMessage;
        private string _trafficLightState;
        private int _countdown;
        private readonly LoggingService _loggingService;
        private readonly DataService _dataService;
        private readonly GetRamVariable _getRamVariable;
        private readonly Storage _storage;
        private readonly UserService _userService;
        private readonly LoggingConfig _loggingConfig;
        private readonly DispatcherTimer _calibrationTimer;
        private readonly DispatcherTimer _dataTimeoutTimer;
        private const int INITIAL_WAIT_TIME = 5;
        private const int MEASUREMENT_TIME = 5;
        private const double IDLE_THRESHOLD = 3;
        private const double PRESS_THRESHOLD = 98;
        private double _elapsedTime;
        private bool _isDataReceived;
        private Dictionary<string, bool> _phase1Results;
        private Dictionary<string, bool> _phase2Results;
        private bool _isPressPhase;

        /// <summary>
        /// Gets the collection of PID view models.
        /// </summary>
        public ObservableCollection<PIDViewModel> PidData { get; private set; }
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
                    // IsNotLogging is derived from IsLogging, so it must be raised alongside it or
                    // bindings to it go stale.
                    OnPropertyChanged(nameof(IsNotLogging));
                }
            }
        }
        /// <summary>
        /// Gets a value indicating whether logging is not active.
        /// </summary>
        public bool IsNotLogging => !IsLogging;
        /// <summary>
        /// Gets or sets the status message displayed to the user.
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                    OnPropertyChanged(nameof(StatusMessage));
                }
            }
        }
        /// <summary>
        /// Gets or sets the state of the traffic light indicator.
        /// </summary>
        public string TrafficLightState
        {
            get => _trafficLightState;
            set
            {
                if (_trafficLightState != value)
                {
                    _trafficLightState = value;
                    OnPropertyChanged(nameof(TrafficLightState));
                }
            }
        }
        /// <summary>
        /// Gets or sets the countdown value for calibration.
        /// </summary>
        public int Countdown
        {
            get => _countdown;
            set
            {
                if (_countdown != value)
                {
                    _countdown = value;
                    OnPropertyChanged(nameof(Countdown));
                }
            }
        }
        
        /// <summary>
        /// Gets the command to start the calibration process.
        /// </summary>
        public ICommand StartCalibrationCommand { get; }
        /// <summary>
        /// Gets the command to close the configuration window.
        /// </summary>
        public ICommand CloseCommand { get; }
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurePIDViewModel"/> class.
        /// </summary>
        /// <param name="loggingService">The logging service.</param>
        /// <param name="dataService">The data service.</param>
        /// <param name="getRamVariable">The RAM variable service.</param>
        /// <param name="storage">The storage service.</param>
        /// <param name="userService">The user service.</param>
        /// <exception cref="ArgumentNullException">Thrown if any required service is null.</exception>
        public ConfigurePIDViewModel(LoggingService loggingService, DataService dataService, GetRamVariable getRamVariable, Storage storage, UserService userService)
        {
            _loggingService = loggingService ?? throw new ArgumentNullException(nameof(loggingService));
            _dataService = dataService ?? throw new ArgumentNullException(nameof(dataService));
            _getRamVariable = getRamVariable ?? throw new ArgumentNullException(nameof(getRamVariable));
            _storage = storage;
            _userService = userService ?? throw new ArgumentNullException(nameof(userService));
            
            _loggingConfig = new LoggingConfig
            {
                BaudRate = GlobalDataManager.BaudRate,
                DeviceLibrary = GlobalDataManager.SelectedDevice?.LibraryPath,
                ParamsPath = RamVariable.RamVariableHelper.SaveSelectedPIDsToTemp(GlobalDataManager.RamVariables),
                LogFolder = GlobalDataManager.LogFileLocation,
                VIN = GlobalDataManager.UserData?.VIN ?? "UnknownVIN"
            };

            // The injected loggingService is only null-checked. This instance, built with
            // _loggingConfig, replaces it and is the one subscribed to and started below.
            _loggingService = new LoggingService(_dataService, new FileService(), _loggingConfig);
            
            // Each tick adds a fixed 0.1 to _elapsedTime, so this interval and that increment must
            // change together.
            _calibrationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _calibrationTimer.Tick += CalibrationTimer_Tick;

            // HandleDataReceived restarts this timer on every sample, so it measures 6 s from the
            // start or from the latest sample.
            _dataTimeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _dataTimeoutTimer.Tick += DataTimeoutTimer_Tick;

            // Set up data handler
            _loggingService.DataReceived += HandleDataReceived;

            // Initialize commands
            StartCalibrationCommand = new RelayCommand(StartCalibration, () => IsNotLogging);
            // Closing stays available during a run, because CloseWindow stops calibration before
            // closing.
            CloseCommand = new RelayCommand(CloseWindow, () => true);

            // Initialize calibration state
            InitializeCalibration();
        }

        /// <summary>
        /// Initializes the calibration process by loading RAM variables and preparing PID view models.
        /// </summary>
        private async void InitializeCalibration()
        {
            // Exceptions are handled here because an async void method has no caller to observe
            // them, and the constructor returns before this body finishes.
            try
            {
                // Load parameters from calibrate.csv
                if (GlobalDataManager.UserData != null)
                {
                    GlobalDataManager.UserData.LogPar = "calibrate.csv";
                }

                // Reload RAM variables with the new parameters
                await GlobalDataManager.ReloadRamVariables();

                var ramVariables = GlobalDataManager.RamVariables;
                // On an empty list this returns with PidData and both result dictionaries still
                // unset.
                if (ramVariables == null || ramVariables.Length == 0)
                {
                    MessageBox.Show(
                        "No RAM variables loaded. Please check the configuration.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // Save all PIDs to a temporary file instead of using the global one
                var tempParamsPath = RamVariableHelper.SaveAllPIDsToTemp(ramVariables);
                
                // Update logging config with the new params path
                _loggingConfig.ParamsPath = tempParamsPath;

                // Prepare PID view models
                PidData = new ObservableCollection<PIDViewModel>(ramVariables.Select(rv => new PIDViewModel
                {
                    Name = rv.Comment,
                    ChartValues = new ChartValues<double>(),
                    CurrentValue = 0
                }));

                // Keyed by PID display name. PIDs with an equal Comment share one entry, and a
                // null Comment throws, which the catch below reports.
                _phase1Results = new Dictionary<string, bool>();
                _phase2Results = new Dictionary<string, bool>();
                
                foreach (var pid in PidData)
                {
                    _phase1Results[pid.Name] = false;
                    _phase2Results[pid.Name] = false;
                }
                
                StatusMessage = "Press 'Start' to begin calibration.";
                TrafficLightState = "Red";
                Countdown = MEASUREMENT_TIME;
                
                // PidData's setter raises no notification, so bindings learn of the new collection
                // only through this call.
                OnPropertyChanged(nameof(PidData));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error initializing calibration: {ex.Message}");
            }
        }

        /// <summary>
        /// Starts the calibration process, checking device connection and timers.
        /// </summary>
        private void StartCalibration()
        {
            try
            {
                // Ensure the device is selected
                if (GlobalDataManager.SelectedDevice == null)
                {
                    MessageBox.Show(
                        "No device selected. Please select a device before starting calibration.",
                        "Device Not Selected",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // PidData stays unset until InitializeCalibration has loaded the RAM variables.
                if (PidData == null)
                {
                    MessageBox.Show(
                        "No RAM variables loaded. Please check the configuration.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // Make sure logging config has the device library path
                if (string.IsNullOrEmpty(_loggingConfig.DeviceLibrary) || 
                    !File.Exists(_loggingConfig.DeviceLibrary))
                {
                    _loggingConfig.DeviceLibrary = GlobalDataManager.SelectedDevice.LibraryPath;
                }

                // Started before any state changes, so if StartLogger throws, IsLogging stays
                // false and neither timer runs.
                _loggingService.StartLogger();
                IsLogging = true;
                // Reset so a rerun starts a fresh 10 s window with no sample counted from the
                // previous run.
                _isDataReceived = false;
                _elapsedTime = 0;
                _isPressPhase = false;
                
                // Reset phase results
                foreach (var pid in PidData)
                {
                    // Clears matches from a previous run, since the phase checks only ever set
                    // entries to true.
                    _phase1Results[pid.Name] = false;
                    _phase2Results[pid.Name] = false;
                }
                
                _dataTimeoutTimer.Start();
                _calibrationTimer.Start();
                StatusMessage = $"Keep accelerator at 0% for {MEASUREMENT_TIME} seconds";
                TrafficLightState = "Yellow";
                Countdown = MEASUREMENT_TIME;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to start calibration: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles the calibration timer tick, performing time-based calibration logic.
        /// </summary>
        private void CalibrationTimer_Tick(object sender, EventArgs e)
        {
            // Time is counted in ticks, not read from a clock, so late ticks stretch each phase.
            // Summing 0.1 in double may land just above or below 5.0 at the 50th tick, which moves
            // that one tick across the phase boundary.
            _elapsedTime += 0.1; // Timer interval is 100ms = 0.1s

            // Phase 1: Initial 5 seconds - record idle values (less than 3)
            if (_elapsedTime <= MEASUREMENT_TIME)
            {
                // At 0.1 s, 5.9 truncates to 5. At 2.1 s, 3.9 gives 3, when the press prompt
                // starts. At 4.9 s and 5.0 s it shows 1, never 0.
                Countdown = (int)(MEASUREMENT_TIME - _elapsedTime + 1);
                
                if (Countdown <= 3)
                {
                    StatusMessage = $"Press accelerator to 100% in {Countdown}...";
                }
                
                // Readings count only after the first sample; before that CurrentValue holds its
                // initial 0, which would pass the idle test.
                if (_isDataReceived)
                {
                    foreach (var pid in PidData)
                    {
                        // Latching: one reading below 3 at any tick in the first 5 s marks the
                        // PID, and nothing clears it until the next start. The comparison is
                        // strict.
                        if (pid.CurrentValue < IDLE_THRESHOLD)
                        {
                            _phase1Results[pid.Name] = true;
                        }
                    }
                }
            }
            // Phase 2: After 5 seconds - record press values (greater than 98)
            else if (_elapsedTime <= MEASUREMENT_TIME * 2)
            {
                // The flag makes the switch to Green run once at the start of phase 2. Countdown
                // is not updated in this phase and keeps its last phase-1 value.
                if (!_isPressPhase)
                {
                    _isPressPhase = true;
                    TrafficLightState = "Green";
                    StatusMessage = "Press accelerator to 100% NOW!";
                }
                
                if (_isDataReceived)
                {
                    foreach (var pid in PidData)
                    {
                        // Same latching as phase 1: one reading above 98 at any tick between 5 s
                        // and 10 s is enough, and exactly 98 never counts.
                        if (pid.CurrentValue > PRESS_THRESHOLD)
                        {
                            _phase2Results[pid.Name] = true;
                        }
                    }
                }
            }
            // 10 seconds complete - determine which PID version to use
            else
            {
                // Reached on the first tick past 10 s. CompleteCalibration stops this timer, so it
                // runs once per start.
                CompleteCalibration();
            }
        }

        /// <summary>
        /// Completes the calibration process by determining which PID version to use.
        /// </summary>
        private void CompleteCalibration()
        {
            try
            {
                // The timer is stopped first so no further tick calls this method again while the
                // modal dialogs below pump messages.
                _calibrationTimer.Stop();
                _dataTimeoutTimer.Stop();
                _loggingService.StopLogger();
                IsLogging = false;
                
                // Find which PID version has both requirements satisfied
                var matchingPIDs = new List<string>();
                
                foreach (var pid in PidData)
                {
                    // A PID matches only if it passed both the idle check and the press check in
                    // the same run.
                    if (_phase1Results[pid.Name] && _phase2Results[pid.Name])
                    {
                        matchingPIDs.Add(pid.Name);
                    }
                }

                // Both branches save matchingPIDs[0], so with several matches the one earliest in
                // the RAM variable list wins.
                if (matchingPIDs.Count == 1)
                {
                    // SaveSelectedVersion is async void and not awaited; its own catch reports
                    // save errors.
                    SaveSelectedVersion(matchingPIDs[0]);
                }
                else if (matchingPIDs.Count > 1)
                {
                    // Take the first match if multiple are found
                    SaveSelectedVersion(matchingPIDs[0]);
                }
                else
                {
                    // No match found
                    MessageBox.Show(
                        "No matching PID versions found. Please try again or contact support.",
                        "Calibration Result",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error completing calibration: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Saves the selected PID version to the user configuration.
        /// </summary>
        /// <param name="versionName">The name of the selected PID version.</param>
        private async void SaveSelectedVersion(string versionName)
        {
            try
            {
                // The matched PID's display name becomes the parameter file name, e.g. a match
                // named "V2" selects "V2.csv".
                string newLogParFile = $"{versionName}.csv";
                
                // Update the user configuration
                if (GlobalDataManager.UserData != null)
                {
                    GlobalDataManager.UserData.LogPar = newLogParFile;
                }
                
                // Update the user configuration with the new protocol
                await _userService.UpdateAndSaveUserConfiguration(
                    GlobalDataManager.UserData.Name,
                    GlobalDataManager.UserData.Username,
                    GlobalDataManager.UserData.Car,
                    GlobalDataManager.UserData.Year,
                    GlobalDataManager.UserData.VIN,
                    GlobalDataManager.UserData.Transmission);
                
                // Reached only after the save call completes without throwing.
                StatusMessage = $"Calibration complete. Using protocol: {versionName}";
                TrafficLightState = "Green";
                
                // Show success message to the user
                MessageBox.Show(
                    $"Successfully configured PID version: {versionName}\n\nYou may need to restart the application for changes to take effect.",
                    "Calibration Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // LogPar was already set in memory above, so after a failed save the new file name
                // remains in UserData.
                MessageBox.Show(
                    $"Error saving configuration: {ex.Message}. The application will continue with the selected protocol.",
                    "Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Handles data received from the device, updating PID values and resetting timeout.
        /// </summary>
        /// <param name="timestamp">The timestamp of the data.</param>
        /// <param name="values">The array of PID values.</param>
        private void HandleDataReceived(double timestamp, double[] values)
        {
            // Runs the update on the UI thread, where the DispatcherTimers and the bound PID
            // values live. Invoke blocks the calling thread until it finishes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _isDataReceived = true;
                // Stop followed by Start restarts the 6 s window from this sample.
                _dataTimeoutTimer.Stop();

                // Values map to PidData by position. Surplus values, or PIDs without a value, are
                // left untouched.
                for (int i = 0; i < values.Length && i < PidData.Count; i++)
                {
                    PidData[i].UpdateValue(values[i]);
                }
                
                _dataTimeoutTimer.Start();
            });
        }

        /// <summary>
        /// Handles the data timeout timer, alerting the user if no data is received.
        /// </summary>
        private void DataTimeoutTimer_Tick(object sender, EventArgs e)
        {
            // One-shot: stopped on every tick, and armed again by the next sample or start.
            _dataTimeoutTimer.Stop();

            // The alert fires only if no sample has arrived since Start. Once one has, a later gap
            // just stops the timer.
            if (!_isDataReceived)
            {
                StopCalibration();
                MessageBox.Show(
                    "No data received from the device. Check connection and retry.",
                    "Device Not Responding",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stops the calibration process and resets the UI state.
        /// </summary>
        private void StopCalibration()
        {
            _loggingService.StopLogger();
            IsLogging = false;
            _calibrationTimer.Stop();
            _dataTimeoutTimer.Stop();

            StatusMessage = "Calibration stopped.";
            TrafficLightState = "Red";
        }

        /// <summary>
        /// Closes the configuration window and stops calibration if running.
        /// </summary>
        private void CloseWindow()
        {
            // Stops logging and both timers first so nothing ticks against a closed window.
            StopCalibration();

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Closes the first ConfigurePIDWindow among the open windows, whichever view model
                // it is bound to.
                var window = Application.Current.Windows
                    .OfType<ConfigurePIDWindow>()
                    .FirstOrDefault();
                window?.Close();
            });
        }

        /// <summary>
        /// Cleans up resources and event handlers when the ViewModel is no longer needed.
        /// </summary>
        public void Cleanup()
        {
            // Unsubscribed first so a late sample cannot restart the timeout timer after it is
            // stopped below.
            _loggingService.DataReceived -= HandleDataReceived;
            _calibrationTimer.Stop();
            _dataTimeoutTimer.Stop();
            
            // Stops the service only when it reports logging, so Cleanup after a finished run does
            // not stop it a second time.
            if (_loggingService.IsLogging)
            {
                _loggingService.StopLogger();
                IsLogging = false;
            }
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
