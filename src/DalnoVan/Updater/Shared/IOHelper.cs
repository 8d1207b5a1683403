/*
 * File-system helpers: path joining with separator cleanup, a delete that never throws, and a
 * recursive directory move.
 */
using System;
using System.IO;

namespace DalnoVan.Updater.Shared
{
    public class IOHelper
    {
        /// <summary>
        /// On Windows, ("C:/App/", "logs/") gives C:\App\logs. Forward slashes become backslashes,
        /// each doubled backslash is collapsed, and outer separators are trimmed from every part
        /// before the parts are joined with one separator. Null or empty later parts are skipped, a
        /// null first part counts as empty, and no parts give an empty string.
        /// </summary>
        public static string CombinePath(params string[] pathList)
        {
            string result = string.Empty;

            if (pathList != null && pathList.Length >= 1)
            {
                result = (pathList[0] ?? string.Empty).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                // A first part starting with two backslashes is a UNC path. The prefix is put back
                // after trimming, so \\server\share stays \\server\share.
                bool isUnc = result.IndexOf(@"\\") == 0;
                string slashPrefix = isUnc ? @"\\" : string.Empty;
                result = slashPrefix + result.Replace(@"\\", @"\").Trim(Path.DirectorySeparatorChar);


                for (int i = 1; i < pathList.Length; ++i)
                {
                    if (!string.IsNullOrEmpty(pathList[i]))
                        result += Path.DirectorySeparatorChar + pathList[i].Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Replace(@"\\", @"\").Trim(Path.DirectorySeparatorChar);
                }
            }

            return result;
        }

        public static void DeleteFile(string fileFullPath)
        {
            try
            {
                var fileInfo = new FileInfo(fileFullPath);
                if (fileInfo.Exists)
                    fileInfo.Delete();
            }
            catch
            {
                // nothing
            }
        }

        public static void MoveDirectory(string sourceDirectory, string targetDirectory)
        {
            var directoryInfo = new DirectoryInfo(sourceDirectory);
            if (directoryInfo.Exists)
            {
                if (!Directory.Exists(targetDirectory))
                    Directory.CreateDirectory(targetDirectory);

                foreach (var file in directoryInfo.GetFiles())
                {
                    file.MoveTo(IOHelper.CombinePath(targetDirectory, file.Name));
                }

                foreach (var dir in directoryInfo.GetDirectories())
                {
                    MoveDirectory(dir.FullName, IOHelper.CombinePath(targetDirectory, dir.Name));
                }

                // Files and subfolders have been moved out above, so the source is empty when
                // deleted. A target file of the same name makes MoveTo throw before this point.
                directoryInfo.Delete();
            }
        }
    }
}
