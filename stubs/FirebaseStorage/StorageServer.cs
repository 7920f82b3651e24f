// Stand-in for the cloud profile store (Firebase Storage). It answers the requests that
// Storage.cs makes under /v0/b/{bucket}/o from a local folder, one file per object:
// list by ?prefix=, an object's metadata, download with ?alt=media and upload with
// POST ?uploadType=media. Every request needs a Bearer token; any token is taken.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace FirebaseStorage
{
    public sealed class StorageServer : IDisposable
    {
        private static readonly Regex _objectPath = new Regex("^/v0/b/[^/]+/o(?:/(?<name>[^/]+))?$");
        private readonly string _folder;
        private readonly HttpListener _listener = new HttpListener();

        public StorageServer(string folder, string url)
        {
            _folder = Path.GetFullPath(folder);
            _listener.Prefixes.Add(url.TrimEnd('/') + "/");
        }

        public void Start()
        {
            Directory.CreateDirectory(_folder);
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            using var response = context.Response;
            // HttpListener on Linux sometimes drops a kept-alive connection under the next request.
            response.KeepAlive = false;
            try
            {
                if (request.Headers["Authorization"]?.StartsWith("Bearer ") != true)
                {
                    Reply(response, 401, new { error = "Missing bearer token" });
                    return;
                }

                string[] parts = request.RawUrl.Split('?', 2);
                var query = HttpUtility.ParseQueryString(parts.Length > 1 ? parts[1] : "");
                var match = _objectPath.Match(parts[0]);
                if (!match.Success)
                {
                    Reply(response, 404, new { error = "Not found" });
                    return;
                }

                if (!match.Groups["name"].Success)
                {
                    string prefix = query["prefix"] ?? "";
                    var items = Directory.EnumerateFiles(_folder, "*", SearchOption.AllDirectories)
                        .Select(file => Path.GetRelativePath(_folder, file).Replace(Path.DirectorySeparatorChar, '/'))
                        .Where(name => name.StartsWith(prefix, StringComparison.Ordinal))
                        .OrderBy(name => name, StringComparer.Ordinal)
                        .Select(name => new { name });
                    // Each item here carries only its name; Firebase Storage also gives every
                    // listed item its bucket.
                    Reply(response, 200, new { items });
                    return;
                }

                string objectName = Uri.UnescapeDataString(match.Groups["name"].Value);
                string path = Path.Combine(_folder, objectName.Replace('/', Path.DirectorySeparatorChar));

                if (request.HttpMethod == "POST" && query["uploadType"] == "media")
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var file = File.Create(path))
                    {
                        request.InputStream.CopyTo(file);
                    }
                    Reply(response, 200, Metadata(objectName, path));
                }
                else if (request.HttpMethod != "GET")
                {
                    Reply(response, 405, new { error = "Method not allowed" });
                }
                else if (!File.Exists(path))
                {
                    Reply(response, 404, new { error = $"No such object: {objectName}" });
                }
                else if (query["alt"] == "media")
                {
                    response.ContentType = "application/octet-stream";
                    using var file = File.OpenRead(path);
                    response.ContentLength64 = file.Length;
                    file.CopyTo(response.OutputStream);
                }
                else
                {
                    Reply(response, 200, Metadata(objectName, path));
                }
            }
            catch (Exception ex)
            {
                Reply(response, 500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Only name and size come back here, whereas Firebase Storage metadata also carries fields
        /// such as bucket, contentType, timeCreated and downloadTokens.
        /// </summary>
        private static object Metadata(string name, string path)
        {
            return new { name, size = new FileInfo(path).Length.ToString() };
        }

        private static void Reply(HttpListenerResponse response, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
