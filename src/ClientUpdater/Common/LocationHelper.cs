/*
 * Resolves the folders and settings file paths the updater works with. The installation and
 * settings folders are read from the client's registry values on every access. The updater's own
 * folder and its parent are computed once and cached in static fields. The three settings file
 * paths are all built on the settings folder.
 */
using System.IO;
using System.Reflection;
using DalnoVan.Updater.Shared;

namespace ClientUpdater.Common
{
    public class LocationHelper
    {
        public static string ClientApplicationDataFolder
        {
            get { return GetClientApplicationData(); }
        }

        public static string ApplicationFolder
        {
            get { return GetClientApplicationBinaries(); }
        }

        private static string updateFolder;
        public static string UpdateFolder
        {
            get
            {
                // The update folder is the parent of the folder holding the running updater, e.g.
                // an updater in C:\Temp\Update\Updater gives C:\Temp\Update.
                return updateFolder ?? (updateFolder = new DirectoryInfo(UpdaterFolder).Parent.FullName);
            }
        }

        private static string updaterFolder;
        public static string UpdaterFolder
        {
            get
            {
                return updaterFolder ?? (updaterFolder = new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName);
            }
        }

        public static string GetClientApplicationBinaries()
        {
            return RegistryHelper.GetClientRegistryValue("InstallationPath");
        }

        public static string GetClientApplicationData()
        {
            return RegistryHelper.GetClientRegistryValue("SettingsPath");
        }

        public static string ClientSettingsFilePath
        {
            get { return IOHelper.CombinePath(GetClientApplicationData(), "ClientSettings.xml"); }
        }

        public static string ServiceSettingsFilePath
        {
            get { return IOHelper.CombinePath(GetClientApplicationData(), "ServiceSettings.xml"); }
        }

        public static string ProfilesFilePath
        {
            get { return IOHelper.CombinePath(GetClientApplicationData(), "Profiles.xml"); }
        }
    }
}
