/*
 * Patches the client settings file by handing XmlPatcher one XmlPatchSet. The set pairs the file
 * path with the embedded ClientSettingsPatches and the old and new client versions. The static
 * Execute builds an instance and runs it in one call, and Step only returns a fixed label.
 */
using System;
using System.Collections.Generic;
using DalnoVan.Updater.Shared.XmlPatcher;
using ClientUpdater.Common;

namespace ClientUpdater.Tasks
{
    public class PatchConfigurationTask
    {
        protected readonly Version OldClientVersion;
        protected readonly Version NewClientVersion;

        public PatchConfigurationTask(Version oldClientVersion, Version newClientVersion)
        {
            OldClientVersion = oldClientVersion;
            NewClientVersion = newClientVersion;
        }

        public string Step
        {
            get { return "Patching configuration files..."; }
        }
        public void Execute()
        {
            var xmlPatchSets = new List<XmlPatchSet>();

            xmlPatchSets.Add(new XmlPatchSet(LocationHelper.ClientSettingsFilePath, Resources.ClientSettingsPatches, OldClientVersion, NewClientVersion));

            XmlPatcher.ProcessPatchSets(xmlPatchSets);
        }

        public static void Execute(Version oldClientVersion, Version newClientVersion)
        {
            new PatchConfigurationTask(oldClientVersion, newClientVersion).Execute();
        }
    }
}
