using System;
using System.Runtime.InteropServices;

namespace Alrinor.Disto.Networking.Windows
{
  /// <summary>
  /// Windows API calls that the project makes directly (not through the WLAN wrapper).
  /// </summary>
  public static class WindowsInvoke
  {
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWow64Process(IntPtr hProcess, [MarshalAs(UnmanagedType.Bool)] out bool wow64);
  }
}
