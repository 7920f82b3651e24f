/*
 * Runs a native logging session. It validates the configuration, starts the native logger with the
 * DataService callback, and relays each sample onto the UI thread. The constructor subscribes to
 * DataService.DataReceived, and HandleDataReceived re-raises each sample through the WPF
 * dispatcher as this class's own DataReceived. StartLogger takes a GCHandle on the callback
 * delegate before passing the delegate to StartLoggerEx. StopLogger frees that handle after the
 * native stop. The _isLogging flag makes repeated starts or stops return immediately.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using BelsaNor.LoadPage.VolvoNative;
using static VolvoLoggerNative;

namespace BelsaNor.MainPage.Logger.Models
{
    public class LoggingService
    {
        private readonly DataService _dataService;
        private readonly FileService _fileService;
        private readonly LoggingConfig _loggingConfig;
        private GCHandle _callbackHandle;
        private bool _isLogging;

        public event Action<double, double[]> DataReceived;
        public event Action<bool> LoggingStateChanged;

        public LoggingService(DataService dataService, FileService fileService, LoggingConfig loggingConfig)
        {
            _dataService = dataService;
            _fileService = fileService;
            _loggingConfig = loggingConfig;

            // Subscribe to DataService's DataReceived event and forward it
            _dataService.DataReceived += HandleDataReceived;
        }

        /// <summary>
        /// The setter raises LoggingStateChanged only on an actual change. StartLogger and
        /// StopLogger write the field directly and raise the event themselves.
        /// </summary>
        public bool IsLogging
        {
            get => _isLogging;
            private set
            {
                if (_isLogging != value)
                {
                    _isLogging = value;
                    LoggingStateChanged?.Invoke(value);
                }
            }
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the calling thread waits until the UI-thread
        /// subscribers have finished.
        /// </summary>
        private void HandleDataReceived(double timestamp, double[] values)
        {
            // Ensure UI updates happen on the UI thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                DataReceived?.Invoke(timestamp, values);
            });
        }

        public void StartLogger()
        {
            // A second start while a session runs is ignored, so the handle is never allocated
            // twice.
            if (_isLogging) return;

            try
            {
                if (GlobalDataManager.SelectedDevice == null)
                {
                    throw new InvalidOperationException("No device selected");
                }

                // Both files must exist before the native call. A missing file throws here, and
                // the catch below rethrows it to the caller.
                if (string.IsNullOrEmpty(_loggingConfig.DeviceLibrary) || !File.Exists(_loggingConfig.DeviceLibrary))
                {
                    throw new InvalidOperationException("Invalid device library path.");
                }
                if (string.IsNullOrEmpty(_loggingConfig.ParamsPath) || !File.Exists(_loggingConfig.ParamsPath))
                {
                    throw new InvalidOperationException("Invalid parameters file path.");
                }

                var callback = _dataService.GetCallback();

                // The handle keeps a reference to the delegate until StopLogger, or the catch
                // below, frees it.
                _callbackHandle = GCHandle.Alloc(callback);

                // GenerateOutputPath is evaluated on each start, so every session gets a new
                // timestamped file name.
                StartLoggerEx(
                    _loggingConfig.BaudRate,
                    _loggingConfig.DeviceLibrary,
                    _loggingConfig.ParamsPath,
                    _loggingConfig.GenerateOutputPath(),
                    callback
                );

                _isLogging = true;
                LoggingStateChanged?.Invoke(true);
            }
            catch (Exception)
            {
                // Cleanup on error
                if (_callbackHandle.IsAllocated)
                {
                    // Runs on any failure, including one from StartLoggerEx. The handle is
                    // released if it was allocated, _isLogging stays false, and the original
                    // exception is rethrown.
                    _callbackHandle.Free();
                }
                throw;
            }
        }

        public void StopLogger()
        {
            if (!_isLogging) return;

            try
            {
                VolvoLoggerNative.StopLogger();
            }
            finally
            {
                // In the finally block, so the handle is freed and state is reset even if the
                // native stop throws.
                if (_callbackHandle.IsAllocated)
                {
                    _callbackHandle.Free();
                }
                _isLogging = false;
                LoggingStateChanged?.Invoke(false);
            }
        }

    }
}
