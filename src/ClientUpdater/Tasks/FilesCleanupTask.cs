/*
 * Deletes the files listed in the embedded FilesCleanup XML, taking each Path attribute as
 * relative to the application folder. Deletion goes through IOHelper.DeleteFile, which skips
 * missing files and swallows errors, so one undeletable file never stops the rest.
 */
using System.Xml;
using DalnoVan.Updater.Shared;
using ClientUpdater.Common;

namespace ClientUpdater.Tasks
{
    public class FilesCleanupTask
    {
        public string Step
        {
            get { return "Cleaning up files..."; }
        }

        public void Execute()
        {
            XmlDocument fileToClean = new XmlDocument();
            fileToClean.LoadXml(Resources.FilesCleanup);
            // Selecting the attributes themselves means each node's Value is the path text.
            XmlNodeList deleteNodes = fileToClean.SelectNodes("/FilesCleanup/File/@Path");

            if(deleteNodes != null)
            {
                foreach (XmlNode deleteNode in deleteNodes)
                {
                    if(deleteNode != null && deleteNode.Value != null)
                    {
                        string fileFullPath = IOHelper.CombinePath(LocationHelper.ApplicationFolder, deleteNode.Value);
                        IOHelper.DeleteFile(fileFullPath);
                    }
                }
            }
        }
    }
}
