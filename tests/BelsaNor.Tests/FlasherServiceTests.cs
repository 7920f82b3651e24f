using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelsaNor.DeviceSetup;
using BelsaNor.LoadPage.VolvoNative;
using BelsaNor.MainPage.Account;
using BelsaNor.MainPage.Flasher;
using BelsaNor.UserDB;
using Xunit;

namespace BelsaNor.Tests
{
    public class FlasherServiceTests
    {
        private readonly ConcurrentQueue<string> _output = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<int> _progress = new ConcurrentQueue<int>();

        /// <summary>
        /// Runs once, before the first test in this class. It walks up from the build output folder
        /// to the first ancestor that holds stubs/J2534Driver.exe; if no ancestor has it, Parent
        /// becomes null at the root and the loop throws.
        /// </summary>
        static FlasherServiceTests()
        {
            // Puts the driver stand-in, stubs/J2534Driver.exe, where Process.Start finds it.
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "J2534Driver.exe")))
            {
                folder = folder.Parent;
            }
            string stubs = Path.Combine(folder.FullName, "stubs");
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        private FlasherService Service()
        {
            // The Enqueue method groups serve as the output and progress callbacks, and
            // ConcurrentQueue accepts calls from any thread.
            return new FlasherService(_output.Enqueue, _progress.Enqueue);
        }

        /// <summary>
        /// The expected read sizes are 0x2B000 = 176128 bytes for the S60R case and 0x56600 =
        /// 353792 bytes for the S80 case.
        /// </summary>
        [Theory]
        [InlineData("Volvo S60R", "ME7", 0x2B000)]
        [InlineData("Volvo S80", "ME9", 0x56600)]
        public async Task ReadECUAsyncReadsTheModelsMemoryAndUploadsIt(string model, string ecu, int size)
        {
            GlobalDataManager.UserData = new UserData { Username = TestStore.Email, Car = model };
            string outputFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ori");

            await Service().ReadECUAsync("Adapter", outputFile);

            Assert.Contains($"Choosing {ecu}", _output);
            Assert.Contains(_output, line => line.StartsWith("> Reading"));
            Assert.Contains(100, _progress);
            // The read image must end up in the store under the user's folder, with the chosen
            // model's size, and the local output file must be gone afterwards.
            Assert.Equal(size, new FileInfo(TestStore.StoredPath($"{TestStore.Email}/read.ori")).Length);
            Assert.False(File.Exists(outputFile));
        }

        [Fact]
        public async Task ReadECUAsyncWithoutModelRunsNothing()
        {
            GlobalDataManager.UserData = new UserData { Username = TestStore.Email };

            await Service().ReadECUAsync("Adapter", Path.Combine(Path.GetTempPath(), "unused.ori"));

            // Exactly one line and no progress show that a missing Car ends the call before the
            // driver is started.
            Assert.Equal(new[] { "No vehicle model selected. Please select vehicle model and try again." }, _output);
            Assert.Empty(_progress);
        }

        [Fact]
        public async Task FlashECUAsyncReportsProgressAndDeletesTheInput()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string inputFile = Path.Combine(folder, "tune.bin");
            await File.WriteAllBytesAsync(inputFile, new byte[1024]);

            await Service().FlashECUAsync(inputFile, "Adapter");

            Assert.Contains("> Flashing done", _output);
            // Queue order is enqueue order, so Last is the final line the service reported.
            Assert.Equal("Flash process completed.", _output.Last());
            Assert.Contains(75, _progress);
            Assert.False(File.Exists(inputFile));
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public async Task FlashECUAsyncStopsTheAnimationWhenTheDriverExitsEarly()
        {
            string inputFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "empty.bin");
            await File.WriteAllBytesAsync(inputFile, new byte[0]);

            await Service().FlashECUAsync(inputFile, "Adapter");
            // The progress count is sampled between two 300 ms waits; if it is unchanged, the
            // progress animation stopped once the driver exited on the empty input.
            await Task.Delay(300);
            int count = _progress.Count;
            await Task.Delay(300);

            Assert.Contains("> Initializing ECU Flasher on Adapter", _output);
            Assert.Equal(count, _progress.Count);
        }

        [Fact]
        public async Task WakeCANAsyncRunsTheWakeup()
        {
            await Service().WakeCANAsync("Adapter");

            Assert.Contains("> Sent CAN wakeup to Adapter", _output);
            Assert.Equal("Wake process completed.", _output.Last());
        }

        [Fact]
        public void DeviceStatusWithoutDeviceOrLibraryStaysDisconnected()
        {
            var deviceService = new DeviceService();
            var messages = new List<string>();
            var states = new List<bool>();
            deviceService.LogMessage += messages.Add;
            deviceService.ConnectionStatusChanged += states.Add;
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "adapter.dll");

            // A null device and a missing library each give one message and one false status, in
            // the order of the calls.
            deviceService.UpdateDeviceStatus(null);
            deviceService.UpdateDeviceStatus(new J2534DeviceManager.DeviceInfo { DeviceName = "Adapter", LibraryPath = missing });

            Assert.Equal(new[] { "No device selected", $"Device library not found: {missing}" }, messages);
            Assert.Equal(new[] { false, false }, states);
            Assert.False(deviceService.IsConnected);
        }

        [Fact]
        public async Task FailedConnectReportsItAndStaysDisconnected()
        {
            var deviceService = new DeviceService();

            // A missing library comes back as a false result with a message, not as an exception.
            var (success, message) = await deviceService.ConnectDeviceAsync(Path.Combine(Path.GetTempPath(), "missing-adapter.dll"));

            Assert.False(success);
            Assert.StartsWith("Failed to connect: ", message);
            Assert.False(deviceService.IsConnected);
        }
    }
}
