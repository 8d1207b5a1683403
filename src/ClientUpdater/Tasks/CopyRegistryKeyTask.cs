/*
 * Makes sure HKLM\SOFTWARE\OnlineBackupClient exists in the registry view this process sees. When
 * it is missing, the key is created and every value is copied from the same-named key under
 * Wow6432Node. Only values are copied, with their stored kinds; subkeys are not. Every failure
 * leaves as an ApplicationException.
 */
using System;
using Microsoft.Win32;

namespace ClientUpdater.Tasks
{
    public class CopyRegistryKeyTask : ITask
    {
        public void Execute()
        {
            try
            {
                string oldKeyPath = string.Format("SOFTWARE\\{0}", "OnlineBackupClient");

                RegistryKey oldKey = Registry.LocalMachine.OpenSubKey(oldKeyPath);
                // The copy only runs when the key is missing; its values then come from the
                // 32-bit view's key, where RegistryHelper also finds the client.
                if (oldKey == null)
                {
                    oldKeyPath = string.Format("SOFTWARE\\Wow6432Node\\{0}", "OnlineBackupClient");
                    oldKey = Registry.LocalMachine.OpenSubKey(oldKeyPath);

                    // Neither key exists, so there is nothing to copy from.
                    if (oldKey == null)
                        throw new ApplicationException("Failed to open HKLM\\" + oldKeyPath);

                    RegistryKey newKey;
                    try
                    {
                        newKey = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                    }
                    catch (Exception ex)
                    {
                        throw new ApplicationException("Failed to open HKLM\\SOFTWARE for writing: " + ex.Message);
                    }

                    // create new key in LocalMachine\SOFTWARE
                    try
                    {
                        // Disposing here closes the writable SOFTWARE handle once the child
                        // exists; newKey now refers to the new child, which stays open for the
                        // copy below.
                        using (RegistryKey softwareKey = newKey)
                        {
                            newKey = softwareKey.CreateSubKey("OnlineBackupClient");
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new ApplicationException("Failed to create HKLM\\SOFTWARE\\OnlineBackupClient : " + ex.Message);
                    }

                    foreach (string name in oldKey.GetValueNames())
                    {
                        object value = oldKey.GetValue(name);
                        RegistryValueKind kind = oldKey.GetValueKind(name);

                        // copy old key to new key.
                        newKey.SetValue(name, value, kind);
                    }
                    newKey.Close();
                }
                oldKey.Close();
            }
            catch (Exception e)
            {
                // The ApplicationExceptions thrown above are caught here too, so their messages
                // end up behind this prefix.
                throw new ApplicationException("Failed to read or write registr: " + e.Message);
            }
        }
    }
}
