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
    /// External unmanaged method that allows us to make an OS call to see which platform we are running on
    /// </summary>
    [DllImport("libc")]
    private static extern int uname(IntPtr buf);
}
