/*
 * Carries the UpdateAutomatically setting from the client settings file into the service settings
 * file. Both files must exist, the client file must hold the element, and the service file must
 * lack it while having a /DalnoVan/Settings node. In any other case nothing is written, so an
 * existing service value is never overwritten and a second run changes nothing.
 */
using System.IO;
using System.Xml;
using ClientUpdater.Common;

namespace ClientUpdater.Tasks
{
    public class CopyConfigurationValuesTask
    {
        public string Step
        {
            get { return "Copying configuration values..."; }
        }

        public void Execute()
        {
            CopyUpdateAutomaticallyValue();
        }

        private static void CopyUpdateAutomaticallyValue()
        {
            if(File.Exists(LocationHelper.ClientSettingsFilePath) && File.Exists(LocationHelper.ServiceSettingsFilePath))
            {
                XmlDocument clientSettings = new XmlDocument();
                clientSettings.Load(LocationHelper.ClientSettingsFilePath);

                XmlNode oldUpdateAutomatically = clientSettings.SelectSingleNode("/DalnoVan/Settings/UpdateAutomatically");

                if(oldUpdateAutomatically != null)
                {
                    XmlDocument serviceSettings = new XmlDocument();
                    serviceSettings.Load(LocationHelper.ServiceSettingsFilePath);

                    XmlNode currentUpdateAutomatically = serviceSettings.SelectSingleNode("/DalnoVan/Settings/UpdateAutomatically");

                    if(currentUpdateAutomatically == null)
                    {
                        XmlNode settings = serviceSettings.SelectSingleNode("/DalnoVan/Settings");
                        if(settings != null)
                        {
                            // ImportNode with a deep copy makes a node owned by serviceSettings,
                            // children included; a node that still belongs to clientSettings can't
                            // be appended to another document.
                            settings.AppendChild(serviceSettings.ImportNode(oldUpdateAutomatically, true));
                            serviceSettings.Save(LocationHelper.ServiceSettingsFilePath);
                        }
                    }
                }
            }
        }
    }
}
