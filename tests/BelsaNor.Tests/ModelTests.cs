/*
 * Unit tests for ZeroSixtyModel's run timing and peak boost, RamVariableHelper's CSV export,
 * LoggingConfig's output path, FileService's tag lines and DataService's PID selection and native
 * callback. The shared Variables fixture is also used by LoggingServiceTests. Parallel test runs
 * are switched off for the whole assembly because the tests share static state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BelsaNor.LoadPage.VolvoNative;
using BelsaNor.MainPage;
using BelsaNor.MainPage.Logger.Models;
using BelsaNor.UserDB;
using Xunit;
using static BelsaNor.MainPage.RamVariable;

// The tests share GlobalDataManager's static state and the one Storage instance.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelsaNor.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// A new array on each call, so tests may change IsChecked freely. nmot and pvdr are
        /// checked and vfzg is not, which makes "selected" mean two rows.
        /// </summary>
        internal static RamVariable[] Variables() => new[]
        {
            new RamVariable { Name = "nmot", Address = "0x1000", Size = 2, Bitmask = "FFFF", Unit = "rpm", Signed = false, I = 0, Factor = 0.25, Offset = 0, Comment = "Engine Speed", IsChecked = true },
            new RamVariable { Name = "vfzg", Address = "0x1002", Size = 1, Bitmask = "FF", Unit = "km/h", Signed = true, I = 1, Factor = 1, Offset = -5, Comment = "Vehicle Speed", IsChecked = false },
            new RamVariable { Name = "pvdr", Address = "0x1004", Size = 2, Bitmask = "FFFF", Unit = "mbar", Signed = true, I = 0, Factor = 0.1, Offset = 0, Comment = "Actual Boost Pressure", IsChecked = true },
        };

        /// <summary>
        /// Speed 1.0 does not start the run but 2.0 does. Until 96.5 is reached the result is 0,
        /// even at speed 60. The first sample at or above 96.5 ends the run, so 9.3 − 2.0 = 7.3;
        /// the later 100 km/h sample changes nothing.
        /// </summary>
        [Fact]
        public void ZeroSixtyTimeCountsFromFirstSampleAboveThresholdToTarget()
        {
            var model = new ZeroSixtyModel();
            model.AddSpeedPoint(1.0, 1.0, 0, 800);
            model.AddSpeedPoint(2.0, 2.0, 0, 1000);
            model.AddSpeedPoint(5.0, 60.0, 900, 4000);
            Assert.Equal(0, model.CalculateZeroSixtyTime());

            model.AddSpeedPoint(9.3, 96.5, 800, 5500);
            model.AddSpeedPoint(10.0, 100.0, 700, 6000);

            Assert.Equal(7.3, model.CalculateZeroSixtyTime(), 6);
        }

        /// <summary>
        /// The 0.5 sample resets the run, which also clears the 500 boost recorded at speed 20 to
        /// (0, 0). The next run starts at 3.0 and reaches 96.5 at 4.0, giving 1.0.
        /// </summary>
        [Fact]
        public void ZeroSixtySampleBelowThresholdDiscardsTheRun()
        {
            var model = new ZeroSixtyModel();
            model.AddSpeedPoint(1.0, 20.0, 500, 3000);
            model.AddSpeedPoint(2.0, 0.5, 0, 900);
            Assert.Equal((0.0, 0.0), model.GetPeakBoostData());

            model.AddSpeedPoint(3.0, 10.0, 0, 2000);
            model.AddSpeedPoint(4.0, 96.5, 0, 5000);
            Assert.Equal(1.0, model.CalculateZeroSixtyTime(), 6);
        }

        /// <summary>
        /// The tuple is (boost, rpm). The 1500 boost repeated at 5000 rpm does not replace the
        /// first 1500 at 4000, and the later 1400 is lower.
        /// </summary>
        [Fact]
        public void PeakBoostKeepsTheRpmWhereItWasFirstReached()
        {
            var model = new ZeroSixtyModel();
            model.AddSpeedPoint(1.0, 10.0, 1200, 3000);
            model.AddSpeedPoint(2.0, 30.0, 1500, 4000);
            model.AddSpeedPoint(3.0, 50.0, 1500, 5000);
            model.AddSpeedPoint(4.0, 70.0, 1400, 6000);

            Assert.Equal((1500.0, 4000.0), model.GetPeakBoostData());
        }

        /// <summary>
        /// Only the selected export runs under de-DE. The expected "0.25" and "0.1" show that
        /// decimals are written without the current culture's comma, and Signed is written as 0 or
        /// 1.
        /// </summary>
        [Fact]
        public void RamVariableHelperWritesSelectedOrAllVariables()
        {
            var variables = Variables();
            const string header = "Name,Address,Size,Bitmask,Unit,Signed,I,Factor,Offset,Comment";
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            string[] selected;
            try
            {
                selected = File.ReadAllLines(RamVariableHelper.SaveSelectedPIDsToTemp(variables));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal(new[] { header, "nmot,0x1000,2,FFFF,rpm,0,0,0.25,0,Engine Speed", "pvdr,0x1004,2,FFFF,mbar,1,0,0.1,0,Actual Boost Pressure" }, selected);

            var all = File.ReadAllLines(RamVariableHelper.SaveAllPIDsToTemp(variables));
            // Header plus all three variables; vfzg is the second data row and keeps its negative
            // offset.
            Assert.Equal(4, all.Length);
            Assert.Equal("vfzg,0x1002,1,FF,km/h,1,1,1,-5,Vehicle Speed", all[2]);

            foreach (var variable in variables)
            {
                variable.IsChecked = false;
            }
            // With nothing checked, no file path is returned at all.
            Assert.Null(RamVariableHelper.SaveSelectedPIDsToTemp(variables));
        }

        [Fact]
        public void GenerateOutputPathJoinsFolderStampAndVin()
        {
            var config = new LoggingConfig { LogFolder = Path.GetTempPath(), VIN = "YV1RS123" };

            string path = config.GenerateOutputPath();

            // GetTempPath ends with a separator and GetDirectoryName drops it, so the separator is
            // added back for comparison.
            Assert.Equal(Path.GetTempPath(), Path.GetDirectoryName(path) + Path.DirectorySeparatorChar);
            // The name is eight digits, an underscore, six digits, then the VIN, in LogFolder.
            Assert.Matches(@"^\d{8}_\d{6}_YV1RS123\.csv$", Path.GetFileName(path));
        }

        [Fact]
        public void SaveTagInstanceAppendsOneLinePerTag()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            var fileService = new FileService();

            // The fresh GUID name means the first call creates the file. Each call appends one
            // line of the tag followed by its values, comma-joined.
            fileService.SaveTagInstance(path, 2, new double[] { 3, 4 });
            fileService.SaveTagInstance(path, 5, new double[] { 6, 7 });

            Assert.Equal(new[] { "2,3,4", "5,6,7" }, File.ReadAllLines(path));
        }

        [Fact]
        public void DataServiceGivesCheckedPidsAndTurnsNativeArraysIntoSamples()
        {
            GlobalDataManager.UserData = new UserData { RamVariables = Variables() };
            var dataService = new DataService();

            // Only checked variables come back, in fixture order, and they are named by their
            // Comment, not their Name.
            Assert.Equal(new[] { "Engine Speed", "Actual Boost Pressure" }, dataService.GetSelectedPIDs().Select(pid => pid.Name));

            var received = new List<(double, double[])>();
            dataService.DataReceived += (timestamp, values) => received.Add((timestamp, values));
            IntPtr buffer = Marshal.AllocHGlobal(3 * sizeof(double));
            try
            {
                Marshal.Copy(new[] { 3000.0, 42.5, 1250.0 }, 0, buffer, 3);
                // The callback takes a timestamp, a pointer to native doubles and their count.
                dataService.GetCallback()(1.5, buffer, 3);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            var sample = Assert.Single(received);
            Assert.Equal(1.5, sample.Item1);
            // The buffer is already freed here, so the values the handler received were copied
            // into a managed array.
            Assert.Equal(new[] { 3000.0, 42.5, 1250.0 }, sample.Item2);
        }
    }
}
