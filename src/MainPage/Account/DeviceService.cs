/*
 * Tracks whether a J2534 device is connected and reports changes through two events, one carrying
 * the new state and one carrying log text. Every state change goes through SetConnectionStatus, so
 * the flag behind IsConnected and the event stay in step. UpdateDeviceStatus only checks that the
 * selected device's library file exists. ConnectDeviceAsync opens a connection through the device
 * manager, and CheckDeviceConnectionAsync connects and then disconnects again as a test. The
 * device list comes from GlobalDataManager, not from the manager held here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BelsaNor.DeviceSetup;
using BelsaNor.LoadPage.VolvoNative;
using BelsaNor.UserDB;
using System.IO;

namespace BelsaNor.MainPage.Account
{
    public class DeviceService
    {
        /// <summary>
        /// Connect and disconnect both go through this one instance, so the connection it holds is
        /// the one this service reports on.
        /// </summary>
        private readonly J2534DeviceManager deviceManager;
        private bool isDeviceConnected;

        // Events to notify UI changes
        public event Action<bool> ConnectionStatusChanged;
        public event Action<string> LogMessage;

        public DeviceService()
        {
            deviceManager = new J2534DeviceManager();
            isDeviceConnected = false;
            ConnectionStatusChanged?.Invoke(false); // Initial state
        }
        public bool IsConnected => isDeviceConnected;

        public IEnumerable<J2534DeviceManager.DeviceInfo> GetAvailableDevices()
        {
            // A null shared list becomes an empty sequence, so callers can enumerate the result
            // without a null check.
            return GlobalDataManager.AvailableDevices ?? Enumerable.Empty<J2534DeviceManager.DeviceInfo>();
        }

        /// <summary>
        /// Only ever marks the device as disconnected. A found library is logged, but the state is
        /// left as it was because no connection is opened here.
        /// </summary>
        public void UpdateDeviceStatus(J2534DeviceManager.DeviceInfo selectedDevice)
        {
            if (selectedDevice == null)
            {
                SetConnectionStatus(false);
                LogMessage?.Invoke("No device selected");
                return;
            }

            try
            {
                // Check device DLL instead of trying to establish connection
                if (!File.Exists(selectedDevice.LibraryPath))
                {
                    SetConnectionStatus(false);
                    LogMessage?.Invoke($"Device library not found: {selectedDevice.LibraryPath}");
                    return;
                }

                LogMessage?.Invoke($"Device library found: {selectedDevice.DeviceName}");
            }
            catch (Exception ex)
            {
                SetConnectionStatus(false);
                LogMessage?.Invoke($"Error checking device connection: {ex.Message}");
            }
        }

        public async Task<(bool success, string message)> ConnectDeviceAsync(string libraryPath)
        {
            try
            {
                if (deviceManager.TryConnectDevice(libraryPath, out string error))
                {
                    SetConnectionStatus(true);
                    return (true, "Device connected successfully");
                }
                else
                {
                    SetConnectionStatus(false);
                    // When the manager's error text contains error code 8, the caller gets a
                    // longer message about the device being missing or in use. Every other error
                    // text is passed through unchanged after the "Failed to connect" prefix.
                    if (error.Contains("Error code: 8"))
                    {
                        return (false, "Failed to connect: Device not found or is in use by another application. Please ensure the device is properly connected and not being used by other software.");
                    }
                    return (false, $"Failed to connect: {error}");
                }
            }
            catch (Exception ex)
            {
                SetConnectionStatus(false);
                return (false, $"Error during device connection: {ex.Message}");
            }
        }

        public void DisconnectDevice()
        {
            deviceManager.DisconnectDevice();
            SetConnectionStatus(false);
        }

        private void SetConnectionStatus(bool status)
        {
            isDeviceConnected = status;
            ConnectionStatusChanged?.Invoke(status);
        }

        public async Task<(bool isConnected, string message)> CheckDeviceConnectionAsync(string libraryPath)
        {
            try
            {
                // On success the status event fires twice, true and then false from
                // DisconnectDevice, and IsConnected ends false either way, so this call leaves no
                // connection open.
                var (success, message) = await ConnectDeviceAsync(libraryPath);
                if (success)
                {
                    DisconnectDevice();
                    return (true, "Device connected successfully");
                }
                return (false, message);
            }
            catch (Exception ex)
            {
                return (false, $"Error checking device: {ex.Message}");
            }
        }
    }
}
