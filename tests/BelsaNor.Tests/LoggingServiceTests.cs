/*
 * Tests for LoggingService, which reads its device from GlobalDataManager's static selection and
 * its other inputs from a LoggingConfig. The first test checks the order in which StartLogger
 * refuses to begin: with no selected device, then with a missing library path, then with a missing
 * parameters file. The second test runs a real start and stop. Samples are counted through the
 * DataService's DataReceived event, and the CSV the logger writes is read back after StopLogger
 * returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelsaNor.DeviceSetup;
using BelsaNor.LoadPage.VolvoNative;
using BelsaNor.MainPage.Logger.Models;
using BelsaNor.UserDB;
using Xunit;
using static BelsaNor.MainPage.RamVariable;

namespace BelsaNor.Tests
{
    public class LoggingServiceTests
    {
        /// <summary>
        /// The VIN set here is what the second test's "*_YV1RS123.csv" search relies on to find the
        /// log file; baud and VIN are the same for every test.
        /// </summary>
        private static LoggingConfig Config(string deviceLibrary, string paramsPath, string logFolder)
        {
            return new LoggingConfig { BaudRate = 500000, DeviceLibrary = deviceLibrary, ParamsPath = paramsPath, LogFolder = logFolder, VIN = "YV1RS123" };
        }

        /// <summary>
        /// Replaces the shared device list with one entry and selects it by name, so
        /// GlobalDataManager's selected device points at the given file.
        /// </summary>
        private static void SelectDevice(string libraryPath)
        {
            GlobalDataManager.AvailableDevices = new List<J2534DeviceManager.DeviceInfo>
            {
                new J2534DeviceManager.DeviceInfo { DeviceName = "Adapter", LibraryPath = libraryPath }
            };
            GlobalDataManager.SetSelectedDevice("Adapter");
        }

        [Fact]
        public void StartLoggerRefusesWithoutDeviceLibraryOrParameters()
        {
            // GetTempFileName creates an empty file, so this path exists; the GUID-named path
            // beside it is never created.
            string existing = Path.GetTempFileName();
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

            GlobalDataManager.AvailableDevices = new List<J2534DeviceManager.DeviceInfo>();
            // Cleared through reflection so that a device selected by an earlier test cannot
            // satisfy the first check.
            typeof(GlobalDataManager).GetProperty(nameof(GlobalDataManager.SelectedDevice)).SetValue(null, null);
            var noDevice = new LoggingService(new DataService(), new FileService(), Config(existing, existing, Path.GetTempPath()));
            Assert.Equal("No device selected", Assert.Throws<InvalidOperationException>(noDevice.StartLogger).Message);
            Assert.False(noDevice.IsLogging);

            // From here a device is selected, so each later refusal comes from the next check:
            // first the library path (missing), then the parameters path (missing while the
            // library exists).
            SelectDevice(existing);
            var noLibrary = new LoggingService(new DataService(), new FileService(), Config(missing, existing, Path.GetTempPath()));
            Assert.Equal("Invalid device library path.", Assert.Throws<InvalidOperationException>(noLibrary.StartLogger).Message);
            Assert.False(noLibrary.IsLogging);

            var noParameters = new LoggingService(new DataService(), new FileService(), Config(existing, missing, Path.GetTempPath()));
            Assert.Equal("Invalid parameters file path.", Assert.Throws<InvalidOperationException>(noParameters.StartLogger).Message);
            Assert.False(noParameters.IsLogging);
        }

        [Fact]
        public async Task StartedLoggerDeliversSamplesAndWritesTheLogUntilStopped()
        {
            var variables = ModelTests.Variables();
            GlobalDataManager.UserData = new UserData { RamVariables = variables };
            // Writes only the checked variables, nmot and pvdr. The same existing file is then
            // reused as the device library path.
            string paramsPath = RamVariableHelper.SaveSelectedPIDsToTemp(variables);
            string logFolder = Directory.CreateTempSubdirectory().FullName;
            SelectDevice(paramsPath);

            // Subscribed before the LoggingService, whose own handler needs WPF's dispatcher. Like
            // Dispatcher.Invoke, the third sample waits for the thread that stops the logger.
            var dataService = new DataService();
            var samples = new List<double[]>();
            var stopped = new ManualResetEventSlim();
            dataService.DataReceived += (timestamp, values) =>
            {
                lock (samples) samples.Add(values);
                // Blocks the third callback for up to 10 seconds, until the test has stopped the
                // logger, so StopLogger must finish while a sample is still inside the handler.
                if (samples.Count >= 3) stopped.Wait(TimeSpan.FromSeconds(10));
            };
            var loggingService = new LoggingService(dataService, new FileService(), Config(paramsPath, paramsPath, logFolder));

            loggingService.StartLogger();
            Assert.True(loggingService.IsLogging);
            SpinWait.SpinUntil(() => { lock (samples) return samples.Count >= 3; }, TimeSpan.FromSeconds(5));
            var stop = Task.Run(loggingService.StopLogger);
            // WhenAny returns the stop task only if StopLogger completed within 5 seconds, not the
            // delay.
            Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(5))));
            stopped.Set();

            Assert.False(loggingService.IsLogging);
            // Gives any sample still arriving after the stop time to show up, so the count of
            // exactly three proves none came after StopLogger.
            Thread.Sleep(300);
            lock (samples)
            {
                Assert.Equal(3, samples.Count);
                Assert.All(samples, values => Assert.Equal(2, values.Length));
            }

            string logFile = Assert.Single(Directory.GetFiles(logFolder, "*_YV1RS123.csv"));
            var lines = File.ReadAllLines(logFile);
            Assert.Equal("Time,nmot,pvdr", lines[0]);
            // One header line plus one row for each of the three samples.
            Assert.Equal(4, lines.Length);
        }
    }
}
