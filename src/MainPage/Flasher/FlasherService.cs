/*
 * Runs J2534Driver.exe as a child process to flash, read or wake an ECU, passing the device name
 * and command as separate arguments. Flash and read runs turn output lines that start with
 * "Progress:" into progress-bar values and echo the other lines to the output callback. Wake runs
 * echo every line. Each run waits for the process to exit on the thread pool. Flashing deletes its
 * input file afterwards, and reading uploads the file it produced to the user's folder in storage
 * and then deletes it. The two constructor callbacks and thrown exceptions are how results reach
 * the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelsaNor.Classes;
using BelsaNor.LoadPage.VolvoNative;
using System.Text.Json.Serialization;

namespace BelsaNor.MainPage.Flasher
{
    public class FlasherService
    {
        private readonly Action<string> _writeToOutput;
        private readonly Action<int> _updateProgressBar;
        /// <summary>
        /// Set by StartScrollingAnimation and cleared by StopScrollingAnimation. The loop checks it
        /// before each step, so clearing it ends the loop within one 100 ms delay.
        /// </summary>
        private bool _isScrollingAnimationActive = false;

        public FlasherService(Action<string> writeToOutput, Action<int> updateProgressBar)
        {
            _writeToOutput = writeToOutput;
            _updateProgressBar = updateProgressBar;
        }

        /// <summary>
        /// Sweeps the progress bar as a busy indicator while the driver prints no percentages.
        /// Values step 0, 10, ..., 90 and then wrap, since (90 + 10) % 100 is 0, so one full sweep
        /// takes about a second.
        /// </summary>
        private async Task StartScrollingAnimation()
        {
            _isScrollingAnimationActive = true;
            int progress = 0;
            while (_isScrollingAnimationActive)
            {
                _updateProgressBar(progress);
                progress = (progress + 10) % 100; // Increment by 10 and wrap around at 100
                await Task.Delay(100); // Delay for smooth animation
            }
        }

        private void StopScrollingAnimation()
        {
            _isScrollingAnimationActive = false;
            // Resetting to 0 clears whatever value the last animation step left on the bar.
            _updateProgressBar(0);
        }
        public async Task FlashECUAsync(string inputFile, string deviceName)
        {
            try
            {
                // Each element is added as its own ArgumentList entry, which is quoted as needed,
                // so a device name or path containing spaces stays a single argument.
                string[] arguments = { "-d", deviceName, "flash", "-i", inputFile };

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "J2534Driver.exe",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                foreach (string argument in arguments)
                {
                    startInfo.ArgumentList.Add(argument);
                }

                using (Process process = new Process { StartInfo = startInfo })
                {
                    process.Start();

                    // The handler is attached before BeginOutputReadLine, which starts the
                    // asynchronous reads, so every line arrives with a handler in place. It runs
                    // once per output line.
                    process.OutputDataReceived += (sender, args) =>
                    {
                        if (!string.IsNullOrEmpty(args.Data))
                        {
                            // Check if the output is a progress percentage
                            if (args.Data.StartsWith("Progress:"))
                            {
                                // For a line such as "Progress:45%", the prefix is cut and the
                                // percent sign trimmed, leaving "45", which parses to 45.0 and is
                                // cast to 45. A progress line that does not parse is dropped
                                // without being echoed.
                                string progressValue = args.Data.Substring("Progress:".Length).TrimEnd('%');
                                if (double.TryParse(progressValue, out double progress))
                                {
                                    _updateProgressBar((int)progress);
                                }
                            }
                            else
                            {
                                // After echoing, text markers choose the bar mode. The animation
                                // runs during the initialising and bootloader stages, and real
                                // percentages take over once flash memory is being written.
                                _writeToOutput($"> {args.Data}");

                                // Start or stop animation based on output
                                if (args.Data.Contains("Initializing ECU Flasher") || args.Data.Contains("Writing Bootloader"))
                                {
                                    StartScrollingAnimation();
                                }
                                if (args.Data.Contains("Writing Flash Memory"))
                                {
                                    StopScrollingAnimation();
                                }
                                if (args.Data.Contains("Flashing done"))
                                {
                                    _updateProgressBar(0); // Reset to zero after operation
                                }
                            }
                        }
                    };
                    process.BeginOutputReadLine();

                    // WaitForExit is blocking, so it runs on the thread pool to keep the UI thread
                    // free. The driver's exit code is not checked here. A driver that exits before
                    // its flash-memory line would leave the animation running, so it stops here.
                    await Task.Run(() => process.WaitForExit());
                    StopScrollingAnimation();
                    _writeToOutput("Flash process completed.");
                }
            }
            finally
            {
                // Runs whether the flash succeeds or throws, so the input file is removed in every
                // case. FlashECUAsync has no catch, so its exceptions still reach the caller.
                DeleteTemporaryFile(inputFile);
            }
        }
        /// <summary>
        /// Removes the file and then its folder, but only when the folder is left empty, so a
        /// folder holding other entries is kept. Every exception is swallowed, so cleanup cannot
        /// replace an exception already thrown by the flash.
        /// </summary>
        private void DeleteTemporaryFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);

                    // Delete the temporary directory if it's empty
                    string directory = Path.GetDirectoryName(filePath);
                    if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                    {
                        Directory.Delete(directory);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public async Task ReadECUAsync(string deviceName, string outputFilePath)
        {
            try
            {
                // A null UserData throws here and is reported by the catch below as a read error
                // before being rethrown.
                string carModel = GlobalDataManager.UserData.Car;

                if (string.IsNullOrEmpty(carModel))
                {
                    _writeToOutput("No vehicle model selected. Please select vehicle model and try again.");
                    return;
                }

                _writeToOutput($"Model Detected: {carModel}");

                string[] arguments;
                
                // The two listed model names get one start address and size, and every other model
                // gets another. The values are passed to the driver unchanged.
                if (carModel == "Volvo S60R" || carModel == "Volvo V70R")
                {
                    arguments = new[] { "-d", deviceName, "read", "-s", "100000", "-sz", "2B000", "-e", "0x7a", "-o", outputFilePath };
                    _writeToOutput($"Choosing ME7");
                }
                else
                {
                    arguments = new[] { "-d", deviceName, "read", "-s", "200000", "-sz", "56600", "-e", "0x7a", "-o", outputFilePath };
                    _writeToOutput($"Choosing ME9");
                    _writeToOutput($"{outputFilePath}");
                }
  

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "J2534Driver.exe",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                foreach (string argument in arguments)
                {
                    // A null entry, possible only for the device name or output path, becomes an
                    // empty argument.
                    startInfo.ArgumentList.Add(argument ?? "");
                }

                using (Process process = new Process { StartInfo = startInfo })
                {
                    process.Start();
                    process.OutputDataReceived += (sender, args) =>
                    {
                        if (!string.IsNullOrEmpty(args.Data))
                        {
                            // Check if the output is a progress percentage
                            if (args.Data.StartsWith("Progress:"))
                            {
                                string progressValue = args.Data.Substring("Progress:".Length).TrimEnd('%');
                                if (double.TryParse(progressValue, out double progress))
                                {
                                    _updateProgressBar((int)progress);
                                }
                            }
                            else
                            {
                                _writeToOutput($"> {args.Data}");
                            }
                        }
                    };
                    process.BeginOutputReadLine();

                    await Task.Run(() => process.WaitForExit());

                    // Verify that the output file was created
                    if (!File.Exists(outputFilePath))
                    {
                        // The exit code is not read, so success is judged only by whether the
                        // output file exists.
                        throw new FileNotFoundException("ECU read failed: Output file not created");
                    }

                    _writeToOutput("Read process completed.");

                    // Upload the ECU file to Firebase
                    await UploadFileToFirebase(outputFilePath);

                    // Delete the temporary file after upload
                    if (File.Exists(outputFilePath))
                    {
                        // Reached only after a successful upload. If the upload throws, the catch
                        // rethrows before this point, so the read file remains on disk.
                        File.Delete(outputFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                _writeToOutput("Error during read: " + ex.Message);
                throw;
            }
        }

        public async Task WakeCANAsync(string deviceName)
        {
            try
            {
                // A null device name becomes an empty argument rather than a null entry in
                // ArgumentList.
                string[] arguments = { "-d", deviceName ?? "", "wakeup" };

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "J2534Driver.exe",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                foreach (string argument in arguments)
                {
                    startInfo.ArgumentList.Add(argument);
                }

                using (Process process = new Process { StartInfo = startInfo })
                {
                    process.Start();
                    process.OutputDataReceived += (sender, args) =>
                    {
                        if (!string.IsNullOrEmpty(args.Data))
                        {
                            // Every non-empty line is echoed. Wake-up does no progress parsing, so
                            // the bar is not changed.
                            _writeToOutput($"> {args.Data}");
                        }
                    };
                    process.BeginOutputReadLine();

                    await Task.Run(() => process.WaitForExit());

                    _writeToOutput("Wake process completed.");
                }
            }
            catch (Exception ex)
            {
                _writeToOutput("Error during wake: " + ex.Message);
                throw;
            }
        }

        private async Task UploadFileToFirebase(string filePath)
        {
            try
            {
                string? username = GlobalDataManager.UserData?.Username;
                if (string.IsNullOrEmpty(username))
                {
                    throw new InvalidOperationException("No user is currently logged in.");
                }

                // Every read by the same user goes to the same destination name in that user's
                // folder.
                string destinationPath = $"{username}/read.ori";
                await GlobalDataManager.Storage.UploadFileAsync(filePath, destinationPath);
                _writeToOutput($"Uploaded file to Cloud Server");
            }
            catch (Exception ex)
            {
                _writeToOutput("Error uploading file to Firebase: " + ex.Message);
                throw;
            }
        }
    }
    public class TuneCatalog
    {
        /// <summary>
        /// Maps the JSON key "tunes" to this property when the catalog is serialised or
        /// deserialised with System.Text.Json.
        /// </summary>
        [JsonPropertyName("tunes")]
        public TuneFile[] Tunes { get; set; }
    }
}
