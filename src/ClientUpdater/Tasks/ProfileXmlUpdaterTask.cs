/*
 * Makes sure two profiles in the profile XML, MyDocuments and Desktop, list a fixed set of
 * placeholder folders; the Desktop set adds $MYOUTLOOK$. The file is loaded and saved once per
 * profile, MyDocuments first.
 */
using ClientUpdater.Common;

using System.Xml;

namespace ClientUpdater.Tasks
{
    class ProfileXmlUpdaterTask : ITask
    {
        private readonly string profileXmlPath;

        public ProfileXmlUpdaterTask(string profileXmlPath)
        {
            this.profileXmlPath = profileXmlPath;
        }

        public void Execute()
        {
            UpdateMyDocumentsProfileXml();
            UpdateDesktopProfileXml();
        }

        private void UpdateDesktopProfileXml()
        {
            string[] folders = new string[] { "$COOKIES$", "$MYDOC$", "$MYFAV$", "$DESKTOP$", "$MYOUTLOOK$" };
            UpdateProfileXml((int)BackupFolder.CollectionType.Desktop, folders);
        }

        private void UpdateMyDocumentsProfileXml()
        {
            string[] folders = new string[] {"$COOKIES$", "$MYDOC$", "$MYFAV$", "$DESKTOP$" };
            UpdateProfileXml((int)BackupFolder.CollectionType.MyDocuments, folders);

        }

        private void UpdateProfileXml(int profileId, string[] folders)
        {
            XmlDocument profileXml = new XmlDocument();
            profileXml.Load(profileXmlPath);

            // The id is the enum value cast to int. A profile that isn't found leaves profileNode
            // null, and the next line throws.
            XmlNode profileNode = profileXml.SelectSingleNode(string.Format("profiles/profile[id={0}]", profileId));
            XmlNode pathsNode = profileNode.SelectSingleNode("paths");
            foreach (string folder in folders)
            {
                // Matches the paths element when it has a path child whose text equals the folder.
                // Only when none does is <path>folder</path> appended to the first paths element.
                XmlNode folderNode = profileNode.SelectSingleNode(string.Format("paths[path='{0}']", folder));
                if (folderNode == null)
                {
                    XmlElement newPath = XmlHelper.CreateXmlElement(profileXml, "path", folder);
                    pathsNode.AppendChild(newPath);
                }
            }

            profileXml.Save(profileXmlPath);

        }
    }
}
