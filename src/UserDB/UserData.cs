/*
 * Loads RAM variable definitions from a calibration CSV kept in remote storage and defines the
 * per-user record that names which file to use. The file name comes from the global user data's
 * LogPar, or the default when that is missing or blank. It is checked in storage and downloaded to
 * the temp folder. Each row is parsed into a RamVariable, and the temp copy is deleted. Any
 * failure shows a message box and yields an empty array.
 */
using BelsaNor.UserDB;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using BelsaNor.LoadPage.UserDB;
using VolvoNative = BelsaNor.LoadPage.VolvoNative;

namespace BelsaNor.UserDB
{
    public class GetRamVariable
    {
        private readonly Storage _storage;
        private const string DEFAULT_CALIBRATION_FILE = "calibrate.csv";

        public GetRamVariable(Storage storage)
        {
            _storage = storage;
        }

        public async Task<MainPage.RamVariable[]> LoadRamVariables()
        {
            try
            {
                string calibrationFileName;

                // First check if GlobalDataManager.UserData exists
                if (VolvoNative.GlobalDataManager.UserData != null)
                {
                    // Check if LogPar is populated
                    if (!string.IsNullOrWhiteSpace(VolvoNative.GlobalDataManager.UserData.LogPar))
                    {
                        calibrationFileName = VolvoNative.GlobalDataManager.UserData.LogPar;
                    }
                    else
                    {
                        calibrationFileName = DEFAULT_CALIBRATION_FILE;
                    }
                }
                else
                {
                    calibrationFileName = DEFAULT_CALIBRATION_FILE;
                }

                // Create temp file path
                string tempCsvPath = Path.Combine(Path.GetTempPath(), calibrationFileName);
                // For a LogPar of "abc.csv" this gives "RamVar/abc.csv", with the temp copy at the
                // same name under the temp directory.
                string ramVarPath = $"RamVar/{calibrationFileName}";

                // Check if file exists, fall back to default if not
                bool fileExists = await _storage.CheckFileExistsAsync(ramVarPath);
                // Only the chosen file is checked; the default file is downloaded without its own
                // existence check.
                if (!fileExists)
                {
                    calibrationFileName = DEFAULT_CALIBRATION_FILE;
                    ramVarPath = $"RamVar/{calibrationFileName}";
                    tempCsvPath = Path.Combine(Path.GetTempPath(), calibrationFileName);
                }

                // Download and process the file
                await _storage.DownloadFileAsync(ramVarPath, tempCsvPath);
                var lines = await File.ReadAllLinesAsync(tempCsvPath);

                // An empty file or one with only the header row gives an empty array.
                if (lines.Length <= 1)
                {
                    return [];
                }

                var ramVariables = lines.Skip(1) // Skip header
                    .Where(line => !string.IsNullOrWhiteSpace(line))
                    .Select(line =>
                    {
                        // A plain comma split is used, so a field holding a comma shifts the later
                        // columns. Rows with more than ten fields keep the first ten.
                        var values = line.Split(',');
                        // For example, "RPM,0x1234,2,FFFF,rpm,0,1,0.25,0,note" yields Size 2,
                        // Signed false, I 1, Factor 0.25 and Offset 0. A row with nine fields is
                        // dropped.
                        if (values.Length < 10) return null;

                        try
                        {
                            // Signed is true only for the exact text "1", so "true" or " 1" counts
                            // as unsigned. The numbers are parsed with a point as the decimal
                            // separator, whatever the current culture.
                            return new MainPage.RamVariable
                            {
                                Name = values[0],
                                Address = values[1],
                                Size = int.Parse(values[2]),
                                Bitmask = values[3],
                                Unit = values[4],
                                Signed = values[5] == "1",
                                I = int.Parse(values[6]),
                                Factor = double.Parse(values[7], CultureInfo.InvariantCulture),
                                Offset = double.Parse(values[8], CultureInfo.InvariantCulture),
                                Comment = values[9]
                            };
                        }
                        catch
                        {
                            // Any parse failure in a row drops only that row.
                            return null;
                        }
                    })
                    .Where(rv => rv != null)
                    .ToArray();

                // Cleanup
                File.Delete(tempCsvPath);

                return ramVariables;
            }
            catch (Exception ex)
            {
                // A failed download and an empty file both end in an empty array, so callers can't
                // tell them apart from the return value alone.
                MessageBox.Show($"Error loading RAM variables: {ex.Message}");
                return [];
            }
        }
    }

    /// <summary>
    /// Every field is a string except Year, including Baud. LogPar is the value LoadRamVariables
    /// reads to choose its calibration file.
    /// </summary>
    public class UserData
    {
        public string Name { get; set; }
        public string Username { get; set; }
        public string Car { get; set; }
        public int Year { get; set; }
        public string VIN { get; set; }
        public string Transmission { get; set; }
        public string Member { get; set; }
        public string LogPar { get; set; }
        public string LogPar2 { get; set; }
        public string Read { get; set; }
        public string Baud { get; set; }
        /// <summary>
        /// RamVariables is left out of JSON serialization, so it must be filled again after the
        /// record is loaded.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public MainPage.RamVariable[] RamVariables { get; set; }
    }
}
