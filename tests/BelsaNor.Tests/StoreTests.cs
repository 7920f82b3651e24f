/*
 * Tests for the user profile store and device selection, using the local StorageServer that
 * TestStore starts, which keeps uploaded objects as files under TestStore.Folder. Storage
 * instances must be initialized with a token and email before any call. The shared
 * GlobalDataManager.Storage is signed in as TestStore.Email, while NewStorage gives separate
 * instances for other users. GetUserData and UserService read and write the profile as
 * "{email}/config.json" through Storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using BelsaNor.DeviceSetup;
using BelsaNor.LoadPage.VolvoNative;
using BelsaNor.MainPage.Account;
using BelsaNor.UserDB;
using Xunit;

namespace BelsaNor.Tests
{
    public class StoreTests
    {
        [Fact]
        public async Task LoadConfigCreatesTheDefaultProfileThenReadsBackWhatWasSaved()
        {
            // A unique email guarantees that no config exists yet, so LoadConfig must create one.
            string email = $"new-{Guid.NewGuid():N}@example.com";
            var storage = TestStore.NewStorage();
            await storage.Initialize("token", email);

            var created = await new GetUserData(storage, email).LoadConfig();

            // Defaults for a new profile: the email as username, baud 500000, FREE membership and
            // calibrate.csv as the log parameters.
            Assert.Equal((email, "500000", "FREE", "calibrate.csv"), (created.Username, created.Baud, created.Member, created.LogPar));
            Assert.True(File.Exists(TestStore.StoredPath($"{email}/config.json")));

            created.Car = "Volvo V70R";
            created.LogPar = "PedalMap_A.csv";
            await new GetUserData(storage, email).UpdateConfig(created);
            // Each step uses a fresh GetUserData, so the values read back come from storage, not
            // an in-memory object. Member stays FREE through the update.
            var loaded = await new GetUserData(storage, email).LoadConfig();

            Assert.Equal(("Volvo V70R", "PedalMap_A.csv", "FREE"), (loaded.Car, loaded.LogPar, loaded.Member));
        }

        [Fact]
        public async Task UserServiceSavesTheProfileAndHandsOutDetachedCopies()
        {
            var messages = new List<string>();
            var userService = new UserService();
            userService.LogMessage += messages.Add;
            GlobalDataManager.UserData = null;

            // With no profile loaded, UserService returns null and reports the problem through
            // LogMessage instead of throwing.
            Assert.Null(userService.GetUserConfiguration());
            Assert.Contains("User data not found", messages);

            GlobalDataManager.UserData = new UserData { Username = TestStore.Email, Baud = "500000", Member = "PRO", LogPar = "PedalMap_A.csv" };
            // Saves through the shared Storage signed in as TestStore.Email. Member "PRO" is not
            // passed in, so seeing it in storage shows that the existing UserData fields are kept.
            await userService.UpdateAndSaveUserConfiguration("Ann", TestStore.Email, "Volvo S60R", 2004, "YV1RS123", "Manual");

            var stored = await new GetUserData(GlobalDataManager.Storage, TestStore.Email).LoadConfig();
            Assert.Equal(("Ann", "Volvo S60R", 2004, "YV1RS123", "Manual", "PRO"), (stored.Name, stored.Car, stored.Year, stored.VIN, stored.Transmission, stored.Member));

            var copy = userService.GetUserConfiguration();
            // Changing the returned copy must leave GlobalDataManager.UserData untouched.
            copy.Car = "Other";
            Assert.Equal("Volvo S60R", GlobalDataManager.UserData.Car);
        }

        [Fact]
        public async Task StorageKeepsSharedFoldersAtTheRootAndOtherPathsUnderTheUser()
        {
            string local = Path.GetTempFileName();
            await File.WriteAllTextAsync(local, "content");
            var storage = GlobalDataManager.Storage;

            await storage.UploadFileAsync(local, "RamVar/shared.csv");
            await storage.UploadFileAsync(local, "Calibration/shared.bin");
            await storage.UploadFileAsync(local, "data.csv");

            // Names under RamVar/ and Calibration/ are stored at the store's root, while other
            // names go under the signed-in user's email folder.
            Assert.True(File.Exists(TestStore.StoredPath("RamVar/shared.csv")));
            Assert.True(File.Exists(TestStore.StoredPath("Calibration/shared.bin")));
            Assert.True(File.Exists(TestStore.StoredPath($"{TestStore.Email}/data.csv")));
            // CheckFileExistsAsync resolves a plain name under the same user folder, so "data.csv"
            // is found.
            Assert.True(await storage.CheckFileExistsAsync("data.csv"));
            Assert.False(await storage.CheckFileExistsAsync("missing.csv"));
        }

        [Fact]
        public async Task FailedDownloadThrowsAndLeavesTheLocalFileAlone()
        {
            string local = Path.GetTempFileName();
            await File.WriteAllTextAsync(local, "keep");

            // A missing object surfaces as HttpRequestException, and the existing local file is
            // not overwritten or truncated.
            await Assert.ThrowsAsync<HttpRequestException>(() => GlobalDataManager.Storage.DownloadFileAsync("missing.csv", local));

            Assert.Equal("keep", await File.ReadAllTextAsync(local));
        }

        [Fact]
        public async Task StorageRefusesCallsBeforeInitialize()
        {
            var storage = TestStore.NewStorage();

            // A Storage that was never initialized refuses calls with InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => storage.CheckFileExistsAsync("config.json"));
        }

        [Fact]
        public void SetSelectedDevicePicksTheEntryOfThatName()
        {
            GlobalDataManager.AvailableDevices = new List<J2534DeviceManager.DeviceInfo>
            {
                new J2534DeviceManager.DeviceInfo { DeviceName = "Adapter A", LibraryPath = "/opt/a.so" },
                new J2534DeviceManager.DeviceInfo { DeviceName = "Adapter B", LibraryPath = "/opt/b.so" },
            };

            GlobalDataManager.SetSelectedDevice("Adapter B");

            // Selection is by DeviceName and returns the same list entry, not a copy, and
            // J2534DeviceManager's library path follows the selection.
            Assert.Same(GlobalDataManager.AvailableDevices[1], GlobalDataManager.SelectedDevice);
            Assert.Equal("/opt/b.so", J2534DeviceManager.SelectedDeviceLibrary);
        }
    }
}
