/*
 * Unit tests of XmlPatcher. A fresh temp file holding two settings is patched with a two-patch
 * document, and the element names left under Settings show which Remove steps ran.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DalnoVan.Updater.Shared.XmlPatcher;
using Xunit;

namespace ClientUpdater.Tests
{
    public class XmlPatcherTests : IDisposable
    {
        /// <summary>
        /// Listed newest first, so the result also depends on the patcher sorting by version; 1.0.0
        /// removes UpdateAutomatically and 1.2.0 removes Later.
        /// </summary>
        private const string Patches =
            "<Patches>" +
            "<Patch Version=\"1.2.0\"><Remove XPath=\"/DalnoVan/Settings/Later\"/></Patch>" +
            "<Patch Version=\"1.0.0\"><Remove XPath=\"/DalnoVan/Settings/UpdateAutomatically\"/></Patch>" +
            "</Patches>";

        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

        public XmlPatcherTests()
        {
            File.WriteAllText(file, "<DalnoVan><Settings><UpdateAutomatically>true</UpdateAutomatically><Later/></Settings></DalnoVan>");
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        /// <summary>
        /// Returns the child element names of Settings in document order after one patch run.
        /// </summary>
        private string[] PatchAndReadSettings(Version oldVersion, Version newVersion)
        {
            XmlPatcher.ProcessPatchSets(new List<XmlPatchSet> { new XmlPatchSet(file, Patches, oldVersion, newVersion) });

            var document = new XmlDocument();
            document.Load(file);
            var names = new List<string>();
            foreach (XmlNode node in document.SelectNodes("/DalnoVan/Settings/*"))
            {
                names.Add(node.Name);
            }
            return names.ToArray();
        }

        [Theory]
        [InlineData("0.9.5.12")]
        [InlineData("0.0")]
        public void PatchUpToTheNewVersionAppliesFromAnOlderOrUnknownVersion(string oldVersion)
        {
            Assert.Equal(new[] { "Later" }, PatchAndReadSettings(new Version(oldVersion), new Version(1, 0, 0, 7)));
        }

        [Fact]
        public void PatchOfTheSameReleaseVersionIsNotApplied()
        {
            Assert.Equal(new[] { "UpdateAutomatically", "Later" }, PatchAndReadSettings(new Version(1, 0, 0, 3), new Version(1, 0, 0, 7)));
        }

        [Fact]
        public void SetWhoseFileIsMissingIsLeftAlone()
        {
            // With the file gone the set is skipped, and the check confirms that no file was
            // created.
            File.Delete(file);

            XmlPatcher.ProcessPatchSets(new List<XmlPatchSet> { new XmlPatchSet(file, Patches, new Version(), new Version(1, 0, 0)) });

            Assert.False(File.Exists(file));
        }
    }
}
