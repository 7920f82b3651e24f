/*
 * A single shared instance wraps one HttpClient that calls a Firebase Storage REST API for one
 * fixed bucket. Initialize must run first: it stores the bearer token in the client's default
 * headers and keeps the user email. Each transfer or check calls EnsureInitialized and maps its
 * path through GetFullPath, which puts the email in front of most paths. UploadFileAsync first
 * makes sure the destination's directory has at least one object, posting an empty .placeholder
 * object if it has none. Dispose releases the client, and the one instance cannot be rebuilt
 * afterwards.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace BelsaNor.LoadPage.UserDB
{
    /// <summary>
    /// The constructor is private, so Instance is the only way to get an object, and all callers
    /// share its token, email and flags.
    /// </summary>
    public sealed class Storage : IDisposable
    {
        private const string BUCKET_NAME = "YOUR_FIREBASE_BUCKET";
        // BELSANOR_STORAGE_URL points the store at another host, such as the local stand-in.
        private static readonly string _baseUrl = Environment.GetEnvironmentVariable("BELSANOR_STORAGE_URL") ?? "https://firebasestorage.googleapis.com";
        /// <summary>
        /// Every request goes through this client, so its default Authorization header sends
        /// whatever token the latest Initialize call set.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Stays null until Initialize runs; GetFullPath uses it as the per-user prefix.
        /// </summary>
        private string _userEmail;
        private bool _isInitialized;
        private bool _isDisposed;

        // Thread-safe singleton using Lazy<T>
        private static readonly Lazy<Storage> _instance = new(() => new Storage());
        public static Storage Instance => _instance.Value;

        private Storage()
        {
            _httpClient = new HttpClient();
            // The 30-second limit covers each whole request, uploads of large files included; a
            // request that runs longer ends with a TaskCanceledException.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        public async Task Initialize(string idToken, string userEmail)
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(Storage));

            if (string.IsNullOrWhiteSpace(idToken))
                throw new ArgumentException("ID token cannot be empty", nameof(idToken));
            if (string.IsNullOrWhiteSpace(userEmail))
                throw new ArgumentException("User email cannot be empty", nameof(userEmail));

            _userEmail = userEmail;

            // A second Initialize call swaps in the new token and email, and Clear also drops any
            // other default headers set earlier.
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Authorization = 
                new AuthenticationHeaderValue("Bearer", idToken);
            
            // Set only after both arguments pass validation, so a failed call leaves the earlier
            // state as it was.
            _isInitialized = true;
        }

        public async Task<bool> DoesFolderExistAsync(string folderPath)
        {
            EnsureInitialized();

            try
            {
                // Direct bucket API call
                string listUrl = $"{_baseUrl}/v0/b/{BUCKET_NAME}/o?prefix=" +
                               $"{Uri.EscapeDataString(GetFullPath(folderPath))}";

                // For folderPath "docs", the prefix becomes "<email>/docs", and EscapeDataString
                // encodes its "/" as %2F.
                var response = await _httpClient.GetAsync(listUrl);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // Any success response whose body lacks an empty items array counts as
                    // existing; a non-success status returns false instead of throwing.
                    return !content.Contains("\"items\":[]");
                }
                return false;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task CreateFolderAsync(string folderPath)
        {
            EnsureInitialized();

            try
            {
                var emptyContent = new ByteArrayContent(Array.Empty<byte>());
                emptyContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                // Create a dummy file to ensure folder exists
                string placeholderPath = GetFullPath(folderPath) + "/.placeholder";
                // For folderPath "docs", this posts a zero-byte object named
                // "<email>/docs/.placeholder".
                string uploadUrl = $"{_baseUrl}/v0/b/{BUCKET_NAME}/o/" +
                                 $"{Uri.EscapeDataString(placeholderPath)}?uploadType=media";

                var response = await _httpClient.PostAsync(uploadUrl, emptyContent);
                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    throw new HttpRequestException($"Failed to create folder: {error}");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Has no check of its own; both methods it calls run EnsureInitialized, and an argument
        /// that already starts with the email is not prefixed a second time.
        /// </summary>
        public async Task EnsureUserFolderExistsAsync(string userEmail)
        {
            bool exists = await DoesFolderExistAsync(userEmail);
            if (!exists)
            {
                await CreateFolderAsync(userEmail);
            }
        }

        public async Task UploadFileAsync(string sourcePath, string destinationPath)
        {
            EnsureInitialized();

            try
            {
                // Get the directory path of the destination
                string directoryPath = Path.GetDirectoryName(destinationPath);
                
                // If there's a directory path, ensure it exists
                if (!string.IsNullOrEmpty(directoryPath))
                {
                    // A bare file name such as "a.txt" has an empty directory, so no folder check
                    // or placeholder happens.
                    await EnsureUserFolderExistsAsync(directoryPath);
                }

                // The whole source file is read into memory, and a missing file throws before any
                // request is sent.
                var content = new ByteArrayContent(await File.ReadAllBytesAsync(sourcePath));
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                string uploadUrl = $"{_baseUrl}/v0/b/{BUCKET_NAME}/o/" +
                                 $"{Uri.EscapeDataString(GetFullPath(destinationPath))}?uploadType=media";

                var response = await _httpClient.PostAsync(uploadUrl, content);
                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    throw new HttpRequestException($"Upload failed: {error}");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task DownloadFileAsync(string sourcePath, string destinationPath)
        {
            EnsureInitialized();

            try
            {
                string downloadUrl = $"{_baseUrl}/v0/b/{BUCKET_NAME}/o/" +
                                   $"{Uri.EscapeDataString(GetFullPath(sourcePath))}?alt=media";

                var response = await _httpClient.GetAsync(downloadUrl);
                // Throws before the destination is opened, so a failed download creates or
                // overwrites no local file.
                response.EnsureSuccessStatusCode();

                // File.Create truncates an existing file at this path.
                using var fs = File.Create(destinationPath);
                await response.Content.CopyToAsync(fs);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public string GetCurrentUser()
        {
            return _userEmail;
        }

        /// <summary>
        /// Paths under RamVar/ or Calibration/ are shared and left unchanged; every other path
        /// lives under the user's email, so "docs/a.txt" becomes "&lt;email&gt;/docs/a.txt".
        /// </summary>
        private string GetFullPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Path cannot be empty");

            if (path.StartsWith("RamVar/", StringComparison.OrdinalIgnoreCase) || 
                path.StartsWith("Calibration/", StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            // Don't prepend the email if it's already part of the path
            if (!path.StartsWith(_userEmail, StringComparison.OrdinalIgnoreCase))
            {
                return _userEmail + "/" + path;
            }
            
            return path;
        }

        /// <summary>
        /// The initialized check comes first, so an instance that was disposed without ever being
        /// initialized reports InvalidOperationException.
        /// </summary>
        private void EnsureInitialized()
        {
            if (!_isInitialized)
                throw new InvalidOperationException("Storage must be initialized before use");

            if (_isDisposed)
                throw new ObjectDisposedException(nameof(Storage));
        }

        /// <summary>
        /// Calling it more than once does nothing more, but since Instance always returns this one
        /// object, every later call throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;

            _httpClient?.Dispose();
            _isDisposed = true;
        }

        public async Task<bool> CheckFileExistsAsync(string filePath)
        {
            EnsureInitialized();

            try
            {
                string listUrl = $"{_baseUrl}/v0/b/{BUCKET_NAME}/o/" +
                               $"{Uri.EscapeDataString(GetFullPath(filePath))}";

                // Fetches object metadata only; a success status means the object exists and a 404
                // means it is missing.
                var response = await _httpClient.GetAsync(listUrl);
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return false;
                }
                // Any status other than 404 that is not a success throws here instead of returning
                // false.
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception)
            {
                // Any other failure, such as a network error or another status, is thrown, so it
                // is never read as "missing".
                throw;
            }
        }
    }
}
