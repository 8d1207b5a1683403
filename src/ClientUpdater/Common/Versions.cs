/*
 * Supplies the installed client version and the version being installed, where the latter is the
 * updater assembly's own version.
 */
using System;
using System.IO;
using System.Reflection;
using DalnoVan.Updater.Shared;
// ReSharper disable ConvertIfStatementToNullCoalescingExpression
// ReSharper disable ConvertToLambdaExpression

namespace ClientUpdater.Common
{
    public class Versions
    {
        private static Version oldClientVersion;
        public static Version OldClientVersion
        {
            get
            {
                if (oldClientVersion == null)
                {
                    try
                    {
                        // Loading from bytes rather than from the path leaves the executable file
                        // itself unlocked; the version is cached after the first read.
                        oldClientVersion = Assembly.Load(File.ReadAllBytes(IOHelper.CombinePath(LocationHelper.ApplicationFolder, "OnlineBackupService.exe"))).GetName().Version;
                    }
                    catch
                    {
                        // Any failure, such as a missing executable, yields version 0.0, which is
                        // cached too.
                        oldClientVersion = new Version();
                    }
                }
                return oldClientVersion;
            }
        }

        public static Version NewClientVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }
    }
}
