using System;
using System.IO;

namespace BelsaNor.MainPage.Logger.Models
{
    /// <summary>
    /// Represents configuration settings for the logging process.
    /// Encapsulates data such as the logger port, device library path, parameters path, and log folder path.
    /// </summary>
    public class LoggingConfig
    {
        /// <summary>
        /// Gets or sets the baud rate for the strim.
        /// Represents the speed of data transmission between the device and the logger software.
        /// </summary>
        public uint BaudRate { get; set; }

        /// <summary>
        /// Gets or sets the file path to the device library used by the logging software.
        /// The device library contains device-specific functions for communication.
        /// </summary>
        public string DeviceLibrary { get; set; }

        /// <summary>
        /// Gets or sets the file path to the parameters CSV file.
        /// This file contains real-time OBD parameters and PIDs used for logging.
        /// </summary>
        public string ParamsPath { get; set; }

        /// <summary>
        /// Gets or sets the folder path where the log files will be stored.
        /// The logger software writes log files to this directory.
        /// </summary>
        public string LogFolder { get; set; }

        /// <summary>
        /// Gets or sets the VIN (Vehicle Identification Number) of the target vehicle.
        /// </summary>
        public string VIN { get; set; }

        /// <summary>
        /// Generates the output file path for the logger to save data.
        /// Combines the log folder path, current timestamp, and VIN to create a unique file name.
        /// </summary>
        /// <returns>The generated output file path.</returns>
        public string GenerateOutputPath()
        {
            // Use the current date-time and VIN to create a unique output file name.
            string fileName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + VIN + ".csv";
            // The file name has the form yyyyMMdd_HHmmss_VIN.csv, and a null VIN leaves just the
            // stamp and underscore. Two calls in the same second with the same VIN produce the
            // same path. Path.Combine throws if LogFolder is null.
            return Path.Combine(LogFolder, fileName);
        }
    }
}
