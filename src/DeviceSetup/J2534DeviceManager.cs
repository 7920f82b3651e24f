/*
 * Finds J2534 pass-thru devices listed in the Windows registry and checks that one can be opened
 * by loading its vendor library at run time. GetAvailableDevices reads each registered device's
 * name and library path. TryConnectDevice loads that library with LoadLibrary, looks up
 * PassThruOpen with GetProcAddress and calls it through a delegate. It leaves the library handle
 * and device id in the instance fields. CheckConnection wraps this in a disconnect, connect,
 * disconnect sequence, so a check does not leave a device open on success. Baud rate and selected
 * library are held in static properties shared by all instances.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BelsaNor.DeviceSetup
{
    public partial class J2534DeviceManager
    {
        /// <summary>
        /// Default of 500000 applies until the Baudrate setter is used.
        /// </summary>
        public static uint _baudrate = 500000;
        public static string _selectedDeviceLibrary;
        /// <summary>
        /// Both handles are written by TryConnectDevice and stay set after a successful open;
        /// IntPtr.Zero means nothing is held.
        /// </summary>
        private IntPtr libraryHandle = IntPtr.Zero;
        private IntPtr deviceId = IntPtr.Zero;

        public class DeviceInfo
        {
            public string DeviceName { get; set; }
            public string LibraryPath { get; set; }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr LoadLibrary(string dllPath);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetProcAddress(IntPtr module, string procName);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr module);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PassThruOpen(IntPtr name, ref IntPtr deviceId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PassThruClose(IntPtr deviceId);

        /// <summary>
        /// The type is unsigned, so the check in the setter only rejects zero.
        /// </summary>
        public static uint Baudrate
        {
            get { return _baudrate; }
            set
            {
                if (value <= 0)
                    throw new ArgumentException("Baudrate must be a positive number.");
                _baudrate = value;
            }
        }

        public static string SelectedDeviceLibrary
        {
            get { return _selectedDeviceLibrary; }
            set
            {
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException("Selected device library cannot be null or empty.");
                _selectedDeviceLibrary = value;
            }
        }

        /// <summary>
        /// If the vendor key is missing, the exception thrown inside the try is caught and
        /// rewrapped, so callers see "Error retrieving J2534 devices: No J2534 devices found in the
        /// registry." A subkey is skipped if it can't be opened, or if its Name or FunctionLibrary
        /// value is missing, empty or not a string. So an existing key with no usable entries
        /// returns an empty list rather than throwing.
        /// </summary>
        public List<DeviceInfo> GetAvailableDevices()
        {
            var deviceList = new List<DeviceInfo>();

            try
            {
                using (RegistryKey passThruKey = Registry.LocalMachine.OpenSubKey(@"Software\PassThruSupport.04.04"))
                {
                    if (passThruKey == null)
                        throw new Exception("No J2534 devices found in the registry.");

                    foreach (string subKeyName in passThruKey.GetSubKeyNames())
                    {
                        using (RegistryKey deviceKey = passThruKey.OpenSubKey(subKeyName))
                        {
                            if (deviceKey == null)
                                continue;

                            string deviceName = deviceKey.GetValue("Name") as string;
                            string functionLibraryPath = deviceKey.GetValue("FunctionLibrary") as string;

                            if (!string.IsNullOrEmpty(deviceName) && !string.IsNullOrEmpty(functionLibraryPath))
                            {
                                deviceList.Add(new DeviceInfo
                                {
                                    DeviceName = deviceName,
                                    LibraryPath = functionLibraryPath
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error retrieving J2534 devices: {ex.Message}", ex);
            }

            return deviceList;
        }

        /// <summary>
        /// Returns true with errorMessage empty only when PassThruOpen reports 0. On every failure
        /// path after loading, CleanupConnection is called before returning false.
        /// </summary>
        public bool TryConnectDevice(string libraryPath, out string errorMessage)
        {
            errorMessage = string.Empty;

            try
            {
                // Load the DLL
                libraryHandle = LoadLibrary(libraryPath);
                if (libraryHandle == IntPtr.Zero)
                {
                    // This error code is meaningful because the LoadLibrary import sets
                    // SetLastError = true.
                    errorMessage = $"Failed to load device library: {Marshal.GetLastWin32Error()}";
                    return false;
                }

                // Get the PassThruOpen function pointer
                IntPtr openFunctionPtr = GetProcAddress(libraryHandle, "PassThruOpen");
                if (openFunctionPtr == IntPtr.Zero)
                {
                    errorMessage = "PassThruOpen function not found in library";
                    CleanupConnection();
                    return false;
                }

                // Create delegate for PassThruOpen
                var passThruOpen = Marshal.GetDelegateForFunctionPointer<PassThruOpen>(openFunctionPtr);

                // Reset device ID before attempting to open
                deviceId = IntPtr.Zero;

                // Try to open the device (using NULL name to let the DLL choose the first available device)
                int result = passThruOpen(IntPtr.Zero, ref deviceId);

                // A nonzero status from the device library is reported as its raw number in the
                // message.
                if (result != 0) // 0 is STATUS_NOERROR in J2534
                {
                    errorMessage = $"Failed to open device. Error code: {result}";
                    CleanupConnection();
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = $"Error connecting to device: {ex.Message}";
                CleanupConnection();
                return false;
            }
        }

        /// <summary>
        /// DisconnectDevice is called first because TryConnectDevice overwrites libraryHandle and
        /// deviceId without looking at their earlier values.
        /// </summary>
        public (bool IsValid, string ErrorMessage) CheckConnection(string libraryPath)
        {
            try
            {
                // First cleanup any existing connection
                DisconnectDevice();

                // Then try to connect
                if (TryConnectDevice(libraryPath, out string errorMessage))
                {
                    // Always disconnect after a successful check
                    DisconnectDevice();
                    return (true, "Device connected successfully");
                }
                return (false, errorMessage);
            }
            catch (Exception ex)
            {
                return (false, $"Error checking device connection: {ex.Message}");
            }
        }
    }
}
