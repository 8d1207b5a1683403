/*
 * Writes a byte array to a file path; FileMode.Create truncates any existing file of that name
 * before the bytes are written.
 */
using System.IO;

namespace ClientUpdater.Common
{
    public class ResourceHelper
    {
        #region public

        public static void ExtractResource(string filePath, byte[] bytes)
        {
            using (var fileStream = new FileStream(filePath, FileMode.Create))
            {
                using (var binaryWriter = new BinaryWriter(fileStream))
                {
                    binaryWriter.Write(bytes);
                }
            }
        }

        #endregion
    }
}
