/*
 * Rewrites a schedule file's old per-task filter elements (FilterType, Filter, ExculdePath) into
 * FilterItem lists under ExceptFilesFilter and OnlyFilesFilter, then saves back to the same file
 * after an optional .bak copy. Execute loads the document into the docSchedule field first;
 * ConvertFilters and ConvertFilter create every new node from that field, so they only work after
 * it is set. A missing file makes the task do nothing.
 */
using System;
using System.IO;
using System.Xml;
using DalnoVan.Updater.Shared;

namespace ClientUpdater.Tasks
{
    public class FiltersConverterTask : ITask
    {
        private readonly string sourceSchedule;
        private readonly bool createCopy;

        /// <summary>
        /// Shared by the conversion helpers so that every created node belongs to the document that
        /// is saved.
        /// </summary>
        private XmlDocument docSchedule;

        public FiltersConverterTask(string sourceSchedule, bool createCopy)
        {
            this.sourceSchedule = sourceSchedule;
            this.createCopy = createCopy;
        }

        public void Execute()
        {
            if (File.Exists(sourceSchedule))
            {
                // The backup is taken before loading, so it holds the file exactly as it was
                // before conversion.
                if (createCopy)
                    MakeCopy(sourceSchedule);

                docSchedule = new XmlDocument();
                docSchedule.Load(sourceSchedule);

                XmlNodeList tasks = docSchedule.SelectNodes("//ScheduleTask");

                if (tasks != null)
                {
                    ConvertFilters(tasks);

                    docSchedule.Save(sourceSchedule);
                }
            }
        }

        private static void MakeCopy(string sourceSchedule)
        {
            var fileInfo = new FileInfo(sourceSchedule);

            if (fileInfo.Exists)
            {
                // For Schedule.xml the copy is Schedule.xml.bak in the same folder, overwriting
                // any earlier backup.
                string destinationSchedulePath = IOHelper.CombinePath(fileInfo.Directory.FullName, fileInfo.Name + ".bak");
                fileInfo.CopyTo(destinationSchedulePath, true);
            }
        }

        private void ConvertFilters(XmlNodeList tasks)
        {
            foreach (XmlNode task in tasks)
            {
                XmlNode filterType = task.SelectSingleNode("FilterType");
                XmlNode filter = task.SelectSingleNode("Filter");
                XmlNode exculdePath = task.SelectSingleNode("ExculdePath");

                XmlElement exceptFiles = docSchedule.CreateElement("ExceptFilesFilter");
                XmlElement onlyFiles = docSchedule.CreateElement("OnlyFilesFilter");

                if (filterType != null)
                {
                    // AllFiles keeps every file except the excluded folders, so those folders
                    // become Folder items of ExceptFilesFilter and the type is renamed
                    // ExceptFiles.
                    if (filterType.InnerText == "AllFiles")
                    {
                        if (exculdePath != null)
                        {
                            foreach (XmlNode folder in exculdePath.ChildNodes)
                            {
                                exceptFiles.AppendChild(ConvertFilter(FilterItemType.Folder, folder.InnerText));
                            }
                        }

                        filterType.InnerText = "ExceptFiles";
                    }
                    else if (filterType.InnerText == "ExceptFiles")
                    {
                        // For ExceptFiles, each old Filter child becomes an AnyType item, followed
                        // by the excluded folders as Folder items, all in ExceptFilesFilter.
                        if (filter != null)
                        {
                            foreach (XmlNode f in filter.ChildNodes)
                            {
                                exceptFiles.AppendChild(ConvertFilter(FilterItemType.AnyType, f.InnerText));
                            }
                        }

                        if (exculdePath != null)
                        {
                            foreach (XmlNode folder in exculdePath.ChildNodes)
                            {
                                exceptFiles.AppendChild(ConvertFilter(FilterItemType.Folder, folder.InnerText));
                            }
                        }
                    }
                    else if (filterType.InnerText == "OnlyFiles")
                    {
                        // For OnlyFiles only the Filter children are carried over, into
                        // OnlyFilesFilter; the excluded folders are removed below without being
                        // converted.
                        if (filter != null)
                        {
                            foreach (XmlNode f in filter.ChildNodes)
                            {
                                onlyFiles.AppendChild(ConvertFilter(FilterItemType.AnyType, f.InnerText));
                            }
                        }
                    }
                }

                // The old elements are removed whatever the FilterType; with an unknown or missing
                // type, nothing of them is carried over.
                if (filter != null)
                {
                    task.RemoveChild(filter);
                }

                if (exculdePath != null)
                {
                    task.RemoveChild(exculdePath);
                }

                // Both new elements are appended even when empty. Nothing checks for existing
                // ones, so converting an already converted file adds another pair.
                task.AppendChild(exceptFiles);
                task.AppendChild(onlyFiles);
            }
        }

        /// <summary>
        /// Builds &lt;FilterItem
        /// Type="..."&gt;&lt;Content&gt;text&lt;/Content&gt;&lt;/FilterItem&gt;, where the type
        /// text is the enum member name. For example, Folder with "C:\Temp" gives Type="Folder" and
        /// Content C:\Temp.
        /// </summary>
        private XmlNode ConvertFilter(FilterItemType filterItemType, string content)
        {
            XmlAttribute attrType = docSchedule.CreateAttribute("Type");
            attrType.InnerText = filterItemType.ToString();

            XmlElement xmlContent = docSchedule.CreateElement("Content");
            xmlContent.InnerText = content;

            XmlElement filter = docSchedule.CreateElement("FilterItem");
            filter.Attributes.Append(attrType);
            filter.AppendChild(xmlContent);

            return filter;
        }
    }
}
