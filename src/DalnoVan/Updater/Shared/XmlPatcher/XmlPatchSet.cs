using System;

namespace DalnoVan.Updater.Shared.XmlPatcher
{
    /// <summary>
    /// The patches of patchesXml that lead one file from oldVersion to newVersion.
    /// </summary>
    public class XmlPatchSet
    {
        public XmlPatchSet(string filePath, string patchesXml, Version oldVersion, Version newVersion)
        {
            FilePath = filePath;
            PatchesXml = patchesXml;
            OldVersion = oldVersion;
            NewVersion = newVersion;
        }

        public string FilePath { get; private set; }
        public string PatchesXml { get; private set; }
        public Version OldVersion { get; private set; }
        public Version NewVersion { get; private set; }
    }
}
