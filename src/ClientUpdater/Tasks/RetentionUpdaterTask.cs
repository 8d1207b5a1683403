/*
 * Adds default retention values to files in the settings directory. ServiceSettings.xml gets
 * RetentionValue 30 under /DalnoVan/Settings, and each ScheduleTask in Schedule.xml without one
 * gets RetentionValue 0. Existing values are kept and missing files are skipped, so a second run
 * changes nothing.
 */
using DalnoVan.Updater.Shared;
using System.IO;
using System.Xml;

namespace ClientUpdater.Tasks
{
    public class RetentionUpdaterTask
    {
        private readonly string settingsDirectory;

        public RetentionUpdaterTask(string settingsDirectory)
        {
            this.settingsDirectory = settingsDirectory;
        }

        public void Execute()
        {
            // First add for new settings file;
            UpdateSettings(IOHelper.CombinePath(settingsDirectory, "ServiceSettings.xml"));

            // Second for schedule file, if existed;
            UpdateSchedule(IOHelper.CombinePath(settingsDirectory, "Schedule.xml"));
        }

        private void UpdateSettings(string file)
        {
            if (File.Exists(file))
            {
                var xml = new XmlDocument();
                xml.Load(file);

                var nodes = xml.SelectNodes("/DalnoVan/Settings/RetentionValue");

                if (nodes == null || nodes.Count == 0)
                {
                    var setting = xml.SelectSingleNode("/DalnoVan/Settings");
                    // Setting InnerXml reparses the element's whole content with the new element
                    // appended as the last child. A file without /DalnoVan/Settings leaves setting
                    // null and throws here.
                    setting.InnerXml = setting.InnerXml + "<RetentionValue>30</RetentionValue>";
                    xml.Save(file);
                }

            }
        }

        private void UpdateSchedule(string file)
        {
            if (File.Exists(file))
            {
                var xml = new XmlDocument();
                xml.Load(file);

                var nodes = xml.SelectNodes("/ArrayOfScheduleTask/ScheduleTask");

                // The schedule is only saved when it holds at least one task.
                if (nodes != null && nodes.Count > 0)
                {
                    foreach (XmlNode task in nodes)
                    {
                        var node = task.SelectSingleNode("RetentionValue");
                        if (node == null)
                        {
                            // Uses the same InnerXml append as for the settings file.
                            task.InnerXml = task.InnerXml + "<RetentionValue>0</RetentionValue>";
                        }
                    }

                    xml.Save(file);
                }
            }
        }
    }
}
