/*
 * Adds the three bandwidth-usage settings to the service settings XML when they are absent,
 * leaving present values untouched. The file is saved back whether or not anything was added.
 */
using System;
using System.Xml;

namespace ClientUpdater.Tasks
{
    internal class BandwidthUsageUpdaterTask : ITask
    {
        private readonly string ServiceSettingsPath;

        public BandwidthUsageUpdaterTask(string serviceSettingsPath)
        {
            ServiceSettingsPath = serviceSettingsPath;
        }

        public void Execute()
        {
            UpdateServiceSettings();
        }

        private void UpdateServiceSettings()
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.Load(ServiceSettingsPath);

            // The defaults are off, from 8:00 AM to 8:00 PM; the boolean is stored through
            // ToString, giving "False".
            CreateXmlElementIfNotExist(xmlDocument, "DalnoVan/Settings/BandwidthUsageOnlyInWorkHours", "BandwidthUsageOnlyInWorkHours", false);
            CreateXmlElementIfNotExist(xmlDocument, "DalnoVan/Settings/BandwidthUsageStartWorkingHour", "BandwidthUsageStartWorkingHour", "8:00 AM");
            CreateXmlElementIfNotExist(xmlDocument, "DalnoVan/Settings/BandwidthUsageEndWorkingHour", "BandwidthUsageEndWorkingHour", "8:00 PM");

            xmlDocument.Save(ServiceSettingsPath);
        }

        private void CreateXmlElementIfNotExist(XmlDocument xmlDocument, string xPath, string tagName, object defaultValue)
        {
            var settingsNode = xmlDocument.SelectSingleNode("DalnoVan/Settings");
            if (settingsNode == null)
            {
                // Program.UpdateBandwidthUsageTask catches this and writes the message to the
                // report; since Save is never reached, a file without DalnoVan/Settings is left as
                // it was.
                throw new ArgumentNullException("ServiceSettings.xml doesn't have Settings tag");
            }

            var tagValue = Common.XmlHelper.GetValue(xmlDocument, xPath);
			// New elements are appended as the last children of the Settings node.
			if (tagValue == null)
			{
				var element = Common.XmlHelper.CreateXmlElement(xmlDocument, tagName, defaultValue.ToString());
				settingsNode.AppendChild(element);
			}
        }
    }
}
