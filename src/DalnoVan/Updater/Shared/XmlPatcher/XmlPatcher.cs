/*
 * For each patch set whose file exists, picks the patches whose version is newer than the old
 * version and not newer than the new one. It applies them to the file in ascending version order
 * and saves the file once at the end. A file with no patch in range is not loaded or rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DalnoVan.Updater.Shared.Extensions;

namespace DalnoVan.Updater.Shared.XmlPatcher
{
    /// <summary>
    /// Applies version patches to XML files. A patches document looks like
    /// &lt;Patches&gt;&lt;Patch Version="1.0.0"&gt;&lt;Remove XPath="..."/&gt;&lt;/Patch&gt;&lt;/Patches&gt;:
    /// each Remove deletes every node its XPath selects.
    /// </summary>
    public static class XmlPatcher
    {
        public static void ProcessPatchSets(List<XmlPatchSet> patchSets)
        {
            foreach (var patchSet in patchSets)
            {
                // A missing file is skipped without error.
                if (File.Exists(patchSet.FilePath))
                {
                    ProcessPatchSet(patchSet);
                }
            }
        }

        private static void ProcessPatchSet(XmlPatchSet patchSet)
        {
            // Versions compare as release versions; 0.0, an unknown old version, comes before every patch.
            var oldVersion = VersionExtensions.GetReleaseVersion(patchSet.OldVersion);
            var newVersion = VersionExtensions.GetReleaseVersion(patchSet.NewVersion);

            var patches = new XmlDocument();
            patches.LoadXml(patchSet.PatchesXml);

            // Sorted by version, so patches run from oldest to newest whatever their order in the
            // document; Add throws if two patches carry the same version.
            var applicablePatches = new SortedList<Version, XmlNode>();
            foreach (XmlElement patch in patches.SelectNodes("/Patches/Patch"))
            {
                var version = new Version(patch.GetAttribute("Version"));
                // With old and new release versions 1.0.0 and 1.2.0, a 1.0.0 patch is skipped (not
                // greater) and a 1.2.0 patch applies (not greater than new).
                if (version > oldVersion && version <= newVersion)
                {
                    applicablePatches.Add(version, patch);
                }
            }

            // With nothing to apply, the target file is left exactly as it was.
            if (applicablePatches.Count == 0)
            {
                return;
            }

            var document = new XmlDocument();
            document.Load(patchSet.FilePath);

            foreach (var patch in applicablePatches.Values)
            {
                foreach (XmlElement remove in patch.SelectNodes("Remove"))
                {
                    var nodes = document.SelectNodes(remove.GetAttribute("XPath"));
                    // Goes backwards so that removing a node does not shift the nodes still to be
                    // visited.
                    for (var i = nodes.Count - 1; i >= 0; i--)
                    {
                        nodes[i].ParentNode.RemoveChild(nodes[i]);
                    }
                }
            }

            // Saved once, after every applicable patch has run.
            document.Save(patchSet.FilePath);
        }
    }
}
