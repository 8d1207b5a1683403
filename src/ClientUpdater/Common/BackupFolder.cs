namespace ClientUpdater.Common
{
    public class BackupFolder
    {
        /// <summary>
        /// Each value is the id of its profile in Profiles.xml.
        /// </summary>
        public enum CollectionType
        {
            MyDocuments = 1,
            Desktop = 2
        }
    }
}
