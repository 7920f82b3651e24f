using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using BelsaNor.LoadPage.UserDB;
using FirebaseStorage;

namespace BelsaNor.Tests
{
    /// <summary>
    /// Starts the profile store stand-in on a free loopback port and points Storage at it before
    /// Storage is first touched; the shared Storage instance is signed in as Email.
    /// </summary>
    internal static class TestStore
    {
        public const string Email = "tester@example.com";
        public static string Folder { get; private set; }

        [ModuleInitializer]
        internal static void Start()
        {
            Folder = Path.Combine(Path.GetTempPath(), "belsanor-store-" + Guid.NewGuid().ToString("N"));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            new StorageServer(Folder, url).Start();
            Environment.SetEnvironmentVariable("BELSANOR_STORAGE_URL", url);
            InitializeSharedStorage();
        }

        // Kept apart so that Storage's static fields are read only after the setting is in place.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitializeSharedStorage()
        {
            Storage.Instance.Initialize("test-token", Email).GetAwaiter().GetResult();
        }

        /// <summary>
        /// A Storage of its own, not yet initialized, so that tests can sign in other users.
        /// </summary>
        public static Storage NewStorage()
        {
            return (Storage)Activator.CreateInstance(typeof(Storage), nonPublic: true);
        }

        public static string StoredPath(string objectName)
        {
            return Path.Combine(Folder, objectName);
        }
    }
}
