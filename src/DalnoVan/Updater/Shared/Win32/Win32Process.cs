/*
 * Windows API calls made through P/Invoke. IsWow64Process reports whether a process is a 32-bit
 * process running on 64-bit Windows. RebuildIconCache tells the shell that file associations
 * changed, so it redraws icons, and returns quietly when the library or entry point is missing.
 */
using System;
using System.Runtime.InteropServices;

namespace DalnoVan.Updater.Shared.Win32
{
    public static class Win32Process
    {
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0x0000;

        /// <summary>
        /// The error code of a false result can be read with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWow64Process(IntPtr hProcess, [MarshalAs(UnmanagedType.Bool)] out bool wow64Process);

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        public static void RebuildIconCache()
        {
            try
            {
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            }
            catch (DllNotFoundException)
            {
                // No Windows shell: there is no icon cache to refresh.
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
    }
}
