/*
 * Reads a named value from the client's key under HKLM and returns it as a string; on 64-bit
 * systems it falls back to the Wow6432Node view when the plain key is missing.
 */
using System;
using Microsoft.Win32;
using DalnoVan.Updater.Shared;

namespace ClientUpdater.Common
{
    public class RegistryHelper
    {
        public static string GetClientRegistryValue(string valueName)
        {
            var registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OnlineBackupClient");
            // A missing key on 32-bit throws at once; on 64-bit, a missing fallback key leaves
            // registryKey null, and the method returns null instead of throwing.
            if (registryKey == null)
            {
                if (EnvironmentEx.Is64Bit)
                {
                    try
                    {
                        registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\OnlineBackupClient");
                    }
                    catch (Exception)
                    {
                        throw new ApplicationException(@"Failed to open HKLM\SOFTWARE\Wow6432Node\OnlineBackupClient!");
                    }
                }
                else
                {
                    throw new ApplicationException(@"Failed to open HKLM\SOFTWARE\OnlineBackupClient!");
                }
            }

            if (registryKey != null)
            {
                var value = registryKey.GetValue(valueName);
                // A key that is present but lacks the value throws, naming the full key path.
                if (value == null)
                {
                    throw new ApplicationException(string.Format(@"Could not find {0}\{1}", registryKey.Name, valueName));
                }

                registryKey.Close();
                return value.ToString();
            }

            return null;
        }
        
    }
}
