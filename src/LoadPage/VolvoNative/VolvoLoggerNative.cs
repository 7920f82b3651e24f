using System;
using System.Runtime.InteropServices;

/// <summary>
/// P/Invoke declarations of the native logger library, which reads the ECU through the selected
/// J2534 adapter and calls back with one value per parameter for each sample.
/// </summary>
public static class VolvoLoggerNative
{
    private const string LibraryName = "VolvoLogger";

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UIOutputFunction(double timestamp, IntPtr values, int count);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern void StartLoggerEx(uint baudRate, string deviceLibrary, string paramsPath, string outputPath, UIOutputFunction callback);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void StopLogger();
}
