/*
 * Tears down a J2534 connection in two steps. The device is closed through the PassThruClose
 * export, which is looked up in the loaded adapter library. The library is then freed and both
 * handles are reset to zero, so a later call finds nothing open.
 */
using System;
using System.Runtime.InteropServices;

namespace BelsaNor.DeviceSetup
{
    public partial class J2534DeviceManager
    {
        /// <summary>
        /// Closes the open device, when there is one, and releases the library.
        /// </summary>
        public void DisconnectDevice()
        {
            // Both handles are needed: without a device there is nothing to close, and without the
            // library there is no export to call.
            if (libraryHandle != IntPtr.Zero && deviceId != IntPtr.Zero)
            {
                IntPtr closeFunctionPtr = GetProcAddress(libraryHandle, "PassThruClose");
                if (closeFunctionPtr != IntPtr.Zero)
                {
                    var passThruClose = Marshal.GetDelegateForFunctionPointer<PassThruClose>(closeFunctionPtr);
                    passThruClose(deviceId);
                }
            }
            CleanupConnection();
        }

        private void CleanupConnection()
        {
            if (libraryHandle != IntPtr.Zero)
            {
                FreeLibrary(libraryHandle);
            }
            // Zeroing after FreeLibrary lets DisconnectDevice run a second time without closing or
            // freeing anything again.
            libraryHandle = IntPtr.Zero;
            deviceId = IntPtr.Zero;
        }
    }
}
