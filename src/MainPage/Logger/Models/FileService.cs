/*
 * Appends one CSV row per call, the timestamp and then each value, creating the file if it is
 * absent. Any failure is rethrown as a plain Exception carrying only the message.
 */
using System;
using System.IO;

namespace BelsaNor.MainPage.Logger.Models
{
    public class FileService
    {
        public void SaveTagInstance(string filePath, double timestamp, double[] values)
        {
            try
            {
                string line = $"{timestamp}," + string.Join(",", values);
                File.AppendAllText(filePath, line + Environment.NewLine);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to save tagged instance: {ex.Message}");
            }
        }
    }
}
