/*
 * Static queries about the machine: whether Windows is 64-bit, where the .NET 2.0 and 3.0 system
 * folders are, and whether .NET 3.5 or 4.0 is installed. The folder properties use Is64Bit to pick
 * Framework64 over Framework.
 */
using System;
using System.Diagnostics;
using System.IO;

using DalnoVan.Updater.Shared.Win32;

using Microsoft.Win32;

namespace DalnoVan.Updater.Shared
{
	public class EnvironmentEx
	{
		public static bool Is64Bit
		{
			// An 8-byte IntPtr means a 64-bit process, so the OS is 64-bit. A 4-byte one is a
			// 32-bit process, which counts as being on 64-bit Windows only when IsWow64Process
			// says it runs under WOW64.
			get { return IntPtr.Size == 8 || (IntPtr.Size == 4 && Is32BitProcessOn64BitProcessor()); }
		}

		private static bool Is32BitProcessOn64BitProcessor()
		{
			bool isWow64Process;

			// The result of the call is ignored; if it fails, isWow64Process is read as it came back.
			Win32Process.IsWow64Process(Process.GetCurrentProcess().Handle, out isWow64Process);

			return isWow64Process;
		}

		public static Version WindowsVersion
		{
			get
			{
				return Environment.OSVersion.Version;
			}
		}

		public static string DotNetFramework20SystemPath
		{
			get
			{
				// For example, windir C:\Windows on 64-bit gives
				// C:\Windows\Microsoft.NET\Framework64\v2.0.50727; otherwise the suffix is empty
				// and the folder is Framework.
				string dotNetPath = IOHelper.CombinePath(Environment.GetEnvironmentVariable("windir"), string.Format("Microsoft.NET\\Framework{0}\\v2.0.50727", Is64Bit ? "64" : string.Empty));

				if ( ! Directory.Exists(dotNetPath))
					throw new DirectoryNotFoundException("Cannot find .NET Framework 2.0 directory.");

				return dotNetPath;
			}
		}

		public static string DotNetFramework30SystemPath
		{
			get
			{
				string dotNetPath = IOHelper.CombinePath(Environment.GetEnvironmentVariable("windir"), string.Format("Microsoft.NET\\Framework{0}\\v3.0", Is64Bit ? "64" : string.Empty));

				if ( ! Directory.Exists(dotNetPath))
					throw new DirectoryNotFoundException("Cannot find .NET Framework 3.0 directory.");

				return dotNetPath;
			}
		}

		public static bool IsDotNetFramework35Installed
		{
			get
			{
				// Only the key's presence is tested; none of its values are read.
				using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5"))
				{
					return key != null;
				}
			}
		}

        public static bool IsDotNetFramework4Installed
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4.0"))
                {
                    return key != null;
                }
            }
        }
	}
}
