using System;
using System.Runtime.InteropServices;

namespace Undrium.Components;

/// <summary>
/// Helper class to work out which underlying operating system we are running on.
/// </summary>
public static class PlatformHelper
{
    /// <summary>
    /// Operating systems we could be running on
    /// </summary>
    public enum OS { Unknown = 0, Windows = 1, Linux = 2, MacOSX = 3 };

    /// <summary>
    /// Which operating system type we are running on
    /// </summary>
    public static OS OSType { get; private set; }

    /// <summary>
    /// Works out the operating system once, before anything reads OSType. Only Unix-like systems
    /// have uname, whose first field is the kernel name ("Linux" or "Darwin").
    /// </summary>
    public static void Initialise()
    {
        IntPtr buf = Marshal.AllocHGlobal(8192);
        try
        {
            string kernelName = uname(buf) == 0 ? Marshal.PtrToStringAnsi(buf) : string.Empty;
            OSType = kernelName == "Darwin" ? OS.MacOSX : kernelName == "Linux" ? OS.Linux : OS.Unknown;
        }
        catch (Exception)
        {
            // No libc to call into, so this is Windows
            OSType = OS.Windows;
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>
    /// External unmanaged method that allows us to make an OS call to see which platform we are running on
    /// </summary>
    [DllImport("libc")]
    private static extern int uname(IntPtr buf);
}
