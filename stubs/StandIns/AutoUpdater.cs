// Stand-in for the AutoUpdater.NET package (namespace AutoUpdaterDotNET), which the registry here
// does not serve. Start reads an update feed of the form
// <item><version>1.2.0</version><url>download</url><changelog>page</changelog></item>
// off the UI thread and raises CheckForUpdateEvent back on the caller's thread.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public class UpdateInfoEventArgs : EventArgs
    {
        public Exception Error { get; set; }
        public bool IsUpdateAvailable { get; set; }
        /// <summary>
        /// The version offered by the feed.
        /// </summary>
        public string CurrentVersion { get; set; }
        public string DownloadURL { get; set; }
        public string ChangelogURL { get; set; }
    }

    public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

    public static class AutoUpdater
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        public static void Start(string appCast)
        {
            var context = SynchronizationContext.Current;
            Task.Run(() => Check(appCast)).ContinueWith(task =>
            {
                if (context != null)
                    context.Post(_ => CheckForUpdateEvent?.Invoke(task.Result), null);
                else
                    CheckForUpdateEvent?.Invoke(task.Result);
            });
        }

        private static async Task<UpdateInfoEventArgs> Check(string appCast)
        {
            var args = new UpdateInfoEventArgs();
            try
            {
                var item = XDocument.Parse(await _httpClient.GetStringAsync(appCast)).Root;
                args.CurrentVersion = item.Element("version")?.Value.Trim();
                args.DownloadURL = item.Element("url")?.Value.Trim();
                args.ChangelogURL = item.Element("changelog")?.Value.Trim();
                Version running = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
                args.IsUpdateAvailable = new Version(args.CurrentVersion) > running;
            }
            catch (HttpRequestException ex)
            {
                // As the package does, a feed that cannot be fetched is reported as a WebException.
                args.Error = new WebException(ex.Message, ex);
            }
            catch (Exception ex)
            {
                args.Error = ex;
            }
            return args;
        }

        /// <summary>
        /// Fetches the offered download to a temp file and starts it; returns once it has started.
        /// A failure is shown to the user and returns false.
        /// </summary>
        public static bool DownloadUpdate(UpdateInfoEventArgs args)
        {
            try
            {
                string fileName = Path.GetFileName(new Uri(args.DownloadURL).LocalPath);
                string tempFile = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(fileName) ? "update.exe" : fileName);
                byte[] data = Task.Run(() => _httpClient.GetByteArrayAsync(args.DownloadURL)).GetAwaiter().GetResult();
                File.WriteAllBytes(tempFile, data);
                Process.Start(new ProcessStartInfo(tempFile) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Update download failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
    }
}
