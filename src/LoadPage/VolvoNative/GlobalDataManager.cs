/*
 * Holds static state that every page reads. Initialize must be awaited before the rest is used: it
 * loads the current user's config, sets the J2534 baud rate from it, creates the RAM variable
 * loader, fills UserData.RamVariables and enumerates adapters. SetSelectedDevice picks from that
 * adapter list and passes the chosen library path on to J2534DeviceManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BelsaNor.DeviceSetup;
using BelsaNor.LoadPage.UserDB;
using BelsaNor.MainPage;
using BelsaNor.UserDB;

namespace BelsaNor.LoadPage.VolvoNative
{
    /// <summary>
    /// The state that every page shares: the signed-in user's profile and RAM variables, the
    /// adapters found and the one selected, and the log folder.
    /// </summary>
    public static class GlobalDataManager
    {
        public static Storage Storage => Storage.Instance;
        public static UserData UserData { get; set; }
        public static GetRamVariable RamVarManager { get; private set; }
        public static List<J2534DeviceManager.DeviceInfo> AvailableDevices { get; set; }
        public static J2534DeviceManager.DeviceInfo SelectedDevice { get; private set; }
        public static string LogFileLocation { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        /// <summary>
        /// Null until UserData has been set.
        /// </summary>
        public static RamVariable[] RamVariables => UserData?.RamVariables;
        public static uint BaudRate => J2534DeviceManager.Baudrate;

        public static async Task Initialize()
        {
            UserData = await new GetUserData(Storage, Storage.GetCurrentUser()).LoadConfig();
            // Baud must be an unsigned decimal string, for example "500000" gives 500000; a
            // non-numeric, negative or too-large value throws and stops Initialize before any
            // devices are listed.
            J2534DeviceManager.Baudrate = uint.Parse(UserData.Baud);
            RamVarManager = new GetRamVariable(Storage);
            // ReloadRamVariables writes into UserData through RamVarManager, so both must already
            // be set by the two lines above.
            await ReloadRamVariables();
            AvailableDevices = new J2534DeviceManager().GetAvailableDevices();
        }

        public static async Task ReloadRamVariables()
        {
            UserData.RamVariables = await RamVarManager.LoadRamVariables();
        }

        public static void SetSelectedDevice(string deviceName)
        {
            // First throws when no adapter has this name, and SelectedDevice then stays as it was;
            // with duplicate names the earliest in the list wins.
            SelectedDevice = AvailableDevices.First(device => device.DeviceName == deviceName);
            J2534DeviceManager.SelectedDeviceLibrary = SelectedDevice.LibraryPath;
        }
    }
}
