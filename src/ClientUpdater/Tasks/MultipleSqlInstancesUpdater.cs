/*
 * Moves SQL Server settings to a multi-server layout in two files. Execute first wraps the single
 * SQLServer, SQLUser, SQLPassword, UseIntegratedSecurity and ActivateSQLServer values of the
 * service settings into one SqlServers/SqlServerSettings entry. It then gives each
 * ClientSQLDatabase in the schedule a SqlServer child, taken from the third backslash-separated
 * part of its Name; when the name mentions no installed instance, MSSQLSERVER is inserted there
 * first. Each step saves its own file, and an exception in the first step leaves the schedule
 * untouched.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ClientUpdater.Common;
using Microsoft.Win32;

namespace ClientUpdater.Tasks
{
    public class MultipleSqlInstancesUpdater : ITask
    {
        private readonly string ServiceSettingsPath;
        private readonly string SchedulePath;

        public MultipleSqlInstancesUpdater(string serviceSettingsPath, string schedulePath)
        {
            ServiceSettingsPath = serviceSettingsPath;
            SchedulePath = schedulePath;
        }

        public void Execute()
        {
            UpdateServiceSettings();
            UpdateScheduleXml();
        }

        private void UpdateScheduleXml()
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(SchedulePath);

            XmlNodeList clientSqlDatabasesNodeList =
                xmlDocument.SelectNodes("ArrayOfScheduleTask/ScheduleTask/SQLDatabases/ClientSQLDatabase");

            if (clientSqlDatabasesNodeList != null)
            {
                foreach (XmlNode clientSqlDatabaseNode in clientSqlDatabasesNodeList)
                {
                    // Databases that already have a SqlServer child are left alone, so running the
                    // task again does not change them.
                    if (clientSqlDatabaseNode.SelectSingleNode("SqlServer") == null)
                    {
                        XmlNode nameNode = clientSqlDatabaseNode.SelectSingleNode("Name");

                        UpdateNameNode(nameNode);
                        clientSqlDatabaseNode.AppendChild(CreateSqlServerNodeFromNameNode(xmlDocument, nameNode));
                    }
                }
            }

            // Saved even when no database needed a change.
            xmlDocument.Save(SchedulePath);
        }

        private static void UpdateNameNode(XmlNode nameNode)
        {
            string nameNodeInnerText = nameNode.InnerText;

            // The registry is read again for every database that needs converting.
            List<string> sqlInstances = GetSqlInstances();

            foreach (string sqlInstance in sqlInstances)
            {
                // This is a case-insensitive substring test: if instance INST1 is installed, a
                // name containing inst1 anywhere counts as already naming it. With no installed
                // instances, the name is always rewritten.
                if (nameNodeInnerText.ToUpper().Contains(sqlInstance.ToUpper()))
                {
                    return;
                }
            }

            // For example, a\b\c becomes a\B\MSSQLSERVER\c and a\b becomes a\B\MSSQLSERVER. A name
            // with no backslash has no part 1 and throws here, and a missing Name element has
            // already thrown on its InnerText.
            List<string> splittedParts = new List<string>(nameNodeInnerText.Split('\\'));
            splittedParts[1] = splittedParts[1].ToUpper();
            splittedParts.Insert(2, "MSSQLSERVER");
            nameNode.InnerText = String.Join("\\", splittedParts.ToArray());
        }

        private static XmlNode CreateSqlServerNodeFromNameNode(XmlDocument xmlDocument, XmlNode nameNode)
        {
            XmlElement xmlSqlServerNode = xmlDocument.CreateElement("SqlServer");
            string nameNodeInnerText = nameNode.InnerText;
            string[] splittedNameNode = nameNodeInnerText.Split('\\');
            try
            {
                // Part 2 is the inserted MSSQLSERVER for rewritten names, or the third part as
                // stored for names left alone. A name with fewer than three parts ends in the
                // exception below.
                xmlSqlServerNode.InnerText = splittedNameNode[2];
            }
            catch
            {
                throw new Exception("Tag name in ClientSQLDatabase is not correct");
            }
            return xmlSqlServerNode;
        }

        private void UpdateServiceSettings()
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(ServiceSettingsPath);

            string sqlServer = XmlHelper.GetValue(xmlDocument, "DalnoVan/Settings/SQLServer");
            XmlNode sqlServerNode = xmlDocument.SelectSingleNode("DalnoVan/Settings/SqlServers");

            // Converts only when a SQLServer value was read and no SqlServers element exists yet,
            // so a converted file isn't converted twice. The old flat elements stay in the file.
            if (sqlServer != null && sqlServerNode == null)
            {
                string sqlUser = XmlHelper.GetValue(xmlDocument, "DalnoVan/Settings/SQLUser");
                string sqlPassword = XmlHelper.GetValue(xmlDocument, "DalnoVan/Settings/SQLPassword");
                string useIntegratedSecurity = XmlHelper.GetValue(xmlDocument, "DalnoVan/Settings/UseIntegratedSecurity");
                string isChecked = XmlHelper.GetValue(xmlDocument, "DalnoVan/Settings/ActivateSQLServer");
                
                XmlElement xmlSqlServerNode =
                    CreateSqlServiceSettingsXmlElement(xmlDocument, sqlServer, sqlUser, sqlPassword, useIntegratedSecurity, isChecked);

                XmlNode settingsNode = xmlDocument.SelectSingleNode("DalnoVan/Settings");

                if (settingsNode != null)
                {
                    settingsNode.AppendChild(xmlSqlServerNode);
                }
                else
                {
                    // Thrown before saving, so the file stays as it was loaded.
                    throw new Exception("ServiceSettings.xml doesn't contain Settings Tag");
                }

                xmlDocument.Save(ServiceSettingsPath);
            }
        }

        /// <summary>
        /// Produces SqlServers/SqlServerSettings with SqlServer, SqlUser, SqlPassword,
        /// UseIntegratedSecurity and IsChecked children, in that order, holding the old values;
        /// IsChecked takes the ActivateSQLServer value.
        /// </summary>
        private static XmlElement CreateSqlServiceSettingsXmlElement(XmlDocument xmlDocument, string sqlServer,
                                                              string sqlUser, string sqlPassword, string useIntegratedSecurity, string isChecked)
        {
            XmlElement xmlSqlServersNode = xmlDocument.CreateElement("SqlServers");

            XmlElement xmlSqlServerSettingsNode = xmlDocument.CreateElement("SqlServerSettings");

            xmlSqlServerSettingsNode.AppendChild(XmlHelper.CreateXmlElement(xmlDocument, "SqlServer", sqlServer));
            xmlSqlServerSettingsNode.AppendChild(XmlHelper.CreateXmlElement(xmlDocument, "SqlUser", sqlUser));
            xmlSqlServerSettingsNode.AppendChild(XmlHelper.CreateXmlElement(xmlDocument, "SqlPassword", sqlPassword));
            xmlSqlServerSettingsNode.AppendChild(XmlHelper.CreateXmlElement(xmlDocument, "UseIntegratedSecurity", useIntegratedSecurity));
            xmlSqlServerSettingsNode.AppendChild(XmlHelper.CreateXmlElement(xmlDocument, "IsChecked", isChecked));

            xmlSqlServersNode.AppendChild(xmlSqlServerSettingsNode);
            return xmlSqlServersNode;
        }

        /// <summary>
        /// Collects InstalledInstances from both the native and the Wow6432Node SQL Server keys, so
        /// an instance registered in either view counts. Names are added once, compared
        /// case-sensitively. A key without the value adds nothing, and a value that isn't a string
        /// array makes the cast throw.
        /// </summary>
        private static List<string> GetSqlInstances()
        {
            List<string> sqlInstanceNames = new List<string>();

            List<string> sqlRegistryFolders = new List<string>();
            sqlRegistryFolders.Add(@"SOFTWARE\Microsoft\Microsoft SQL Server");
            sqlRegistryFolders.Add(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server");

            foreach (string sqlRegistryFolder in sqlRegistryFolders)
            {
                var registryKey = Registry.LocalMachine.OpenSubKey(sqlRegistryFolder);

                if (registryKey != null)
                {
                    string[] instances = (string[])registryKey.GetValue("InstalledInstances");
                    registryKey.Close();

                    if (instances != null && instances.Length > 0)
                    {
                        foreach (string element in instances)
                        {
                            if (!sqlInstanceNames.Contains(element))
                            {
                                sqlInstanceNames.Add(element);
                            }
                        }
                    }
                }
            }

            return sqlInstanceNames;
        }
    }
}
