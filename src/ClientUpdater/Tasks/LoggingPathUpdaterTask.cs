/*
 * Applies a Diffs XML, given as a string, to XML files in the application directory. Each child of
 * /Diffs names a file through FileName and gives an Action. For ModifyPath, the node picked by the
 * NodePath XPath gets its value attribute set to the log directory joined with NewFileName. Files
 * that don't exist are skipped.
 */
using System;
using System.IO;
using System.Xml;
using DalnoVan.Updater.Shared;

namespace ClientUpdater.Tasks
{
    public class LoggingPathUpdaterTask : ITask
    {
        private const string AttrNameAction = "Action";
        private const string AttrNameFileName = "FileName";
        private const string AttrNameNodePath = "NodePath";
        private const string AttrNameNewFileName = "NewFileName";
        private const string ActionModifyPath = "ModifyPath";

        private readonly string applicationDirectory;
        private readonly string logFilesDirectory;
        private readonly string xmlData;

        public LoggingPathUpdaterTask(string applicationDirectory, string logFilesDirectory, string xmlData)
        {
            this.applicationDirectory = applicationDirectory;
            this.logFilesDirectory = logFilesDirectory;
            this.xmlData = xmlData;
        }

        public void Execute()
        {
            var xml = new XmlDocument();
            xml.LoadXml(xmlData);

            var diffsNode = xml.SelectSingleNode("/Diffs");

            if (diffsNode != null)
            {
                foreach (XmlNode diffNode in diffsNode.ChildNodes)
                {
                    ProcessChildNode(diffNode);
                }
            }
        }

        private void ProcessChildNode(XmlNode diffNode)
        {
            // Children without attributes, such as comments, are skipped. A child that lacks
            // Action or FileName throws, because the attribute indexer then gives null.
            if (diffNode != null && diffNode.Attributes != null)
            {
                string action = diffNode.Attributes[AttrNameAction].Value;
                string fileName = diffNode.Attributes[AttrNameFileName].Value;
                string filePath = IOHelper.CombinePath(applicationDirectory, fileName);

                if (File.Exists(filePath))
                {
                    XmlDocument xml = new XmlDocument();
                    xml.Load(filePath);

                    if (action == ActionModifyPath)
                    {
                        UpdateFilePath(xml, diffNode);
                    }

                    // The file is loaded and saved back for any action, not only ModifyPath.
                    xml.Save(filePath);
                }
            }
        }

        private void UpdateFilePath(XmlDocument xmlDocument, XmlNode diffNode)
        {
            if (xmlDocument != null && diffNode != null && diffNode.Attributes != null)
            {
               // A NodePath that matches nothing leaves the content unchanged, though the file is
               // still saved again.
               XmlNode node = xmlDocument.SelectSingleNode(diffNode.Attributes[AttrNameNodePath].Value);

                if ( node != null && node.Attributes != null)
                {
                    // For example, logFilesDirectory C:\Logs and NewFileName client.log give the
                    // value C:\Logs\client.log. A target node without a value attribute throws
                    // here.
                    node.Attributes["value"].Value =
                        IOHelper.CombinePath(logFilesDirectory, diffNode.Attributes[AttrNameNewFileName].Value);
                }
            }
        }
    }
}
