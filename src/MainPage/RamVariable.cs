using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
namespace BelsaNor.MainPage
{
    public class RamVariable
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public int Size { get; set; }
        public string Bitmask { get; set; }
        public string Unit { get; set; }
        public bool Signed { get; set; }
        public int I { get; set; }
        public double Factor { get; set; }
        public double Offset { get; set; }
        public string Comment { get; set; }
        public bool IsChecked { get; set; }

        /// <summary>
        /// Both savers write a header plus one comma-joined line per variable, in the same column
        /// order as the header; fields are not quoted or escaped, and numbers always use a point.
        /// </summary>
        public static class RamVariableHelper
        {
            /// <summary>
            /// Saves all RAM variables whose IsChecked is true to a file in the temp folder then return file name.
            /// Returns null if nothing was written.
            /// </summary>
            public static string SaveSelectedPIDsToTemp(RamVariable[] allVariables)
            {
                // A null or empty array yields null, as does an array with no checked items.
                if (allVariables == null || allVariables.Length == 0)
                    return null;

                // Filter the checked items
                List<RamVariable> checkedList = allVariables.Where(rv => rv.IsChecked).ToList();
                if (checkedList.Count == 0)
                    return null; // Nothing to save

                // Create a temporary folder
                string tempFolder = Path.Combine(Path.GetTempPath(), "MyApp", "Hidden", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempFolder);

                // Randomize the file name and add .lbb
                string randomFileName = $"myTemp_{Guid.NewGuid():N}.lbb";
                string fullPath = Path.Combine(tempFolder, randomFileName);

                // Write them to the file as CSV
                var lines = new List<string>();
                lines.Add("Name,Address,Size,Bitmask,Unit,Signed,I,Factor,Offset,Comment");

                foreach (var rv in checkedList)
                {
                    // Signed is written as 1 or 0 rather than True or False.
                    string signedInt = rv.Signed ? "1" : "0";
                    string line =
                        $"{rv.Name}," +
                        $"{rv.Address}," +
                        $"{rv.Size}," +
                        $"{rv.Bitmask}," +
                        $"{rv.Unit}," +
                        $"{signedInt}," +
                        $"{rv.I}," +
                        $"{rv.Factor.ToString(CultureInfo.InvariantCulture)}," +
                        $"{rv.Offset.ToString(CultureInfo.InvariantCulture)}," +
                        $"{rv.Comment}";

                    lines.Add(line);
                }

                // Unlike the save-all path, a write failure here propagates to the caller.
                File.WriteAllLines(fullPath, lines);
                return fullPath;
            }

            // Save All
            public static string SaveAllPIDsToTemp(RamVariable[] allVariables)
            {
                // Save-all ignores IsChecked and returns null only on empty input or a failed
                // write.
                if (allVariables == null || allVariables.Length == 0)
                    return null;

                // Create temp folder
                string tempFolder = Path.Combine(Path.GetTempPath(), "MyApp", "Hidden", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempFolder);

                // Randomize name
                string randomFileName = $"myTemp_{Guid.NewGuid():N}.lbb";
                string fullPath = Path.Combine(tempFolder, randomFileName);

                // Build CSV lines
                var lines = new List<string>();
                lines.Add("Name,Address,Size,Bitmask,Unit,Signed,I,Factor,Offset,Comment");

                foreach (var rv in allVariables)
                {
                    string signedInt = rv.Signed ? "1" : "0";
                    string line =
                        $"{rv.Name}," +
                        $"{rv.Address}," +
                        $"{rv.Size}," +
                        $"{rv.Bitmask}," +
                        $"{rv.Unit}," +
                        $"{signedInt}," +
                        $"{rv.I}," +
                        $"{rv.Factor.ToString(CultureInfo.InvariantCulture)}," +
                        $"{rv.Offset.ToString(CultureInfo.InvariantCulture)}," +
                        $"{rv.Comment}";

                    lines.Add(line);
                }

                // Write to file
                try
                {
                    File.WriteAllLines(fullPath, lines);
                    return fullPath;
                }
                catch (Exception)
                {
                    // Any write error is swallowed and reported as null.
                    return null;
                }
            }
        }
    }

}
