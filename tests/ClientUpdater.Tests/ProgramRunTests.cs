/*
 * End-to-end tests. Each test builds a fresh installation in its own temp folder with the install
 * script and runs the updater executable under Mono, with the registry and the event log
 * redirected into that folder. It then reads back files, registry XML, event log entries, process
 * state and the machine certificate store to check what the run changed. Run, RunUpdater, Value
 * and InformationEntry do the process launching and XML and log reading that the tests share.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.XPath;
using Xunit;

namespace ClientUpdater.Tests
{
    /// <summary>
    /// Runs ClientUpdater.exe under Mono on the stand-in installation of stubs/client/install.sh,
    /// as the README starts it. The runs share "/" and the certificate store, so they run in turn.
    /// </summary>
    public class ProgramRunTests : IDisposable
    {
        /// <summary>
        /// Repository root, five directories above the test assembly's folder; install.sh is run
        /// from here.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own folder, filled by
        /// install.sh and deleted recursively in Dispose.
        /// </summary>
        private readonly string dest = Path.Combine(Path.GetTempPath(), "ClientUpdaterTests-" + Guid.NewGuid());

        public ProgramRunTests()
        {
            // Item1 is the exit code; a failed install fails the test before it begins.
            Assert.Equal(0, Run("bash", Root, "stubs/client/install.sh", dest).Item1);
        }

        public void Dispose()
        {
            Directory.Delete(dest, true);
        }

        /// <summary>
        /// Paths into the installation: the app folder, the settings folder, and the values.xml
        /// file in which Mono's registry keeps a LocalMachine key.
        /// </summary>
        private string App(string name) { return Path.Combine(dest, "app", name); }
        private string Settings(string name) { return Path.Combine(dest, "settings", name); }
        private string LocalMachine(string key) { return Path.Combine(dest, "registry/LocalMachine", key, "values.xml"); }

        /// <summary>
        /// Each argument is wrapped in double quotes so that paths with spaces stay whole. Standard
        /// output is read to the end before WaitForExit, since waiting first could block once the
        /// pipe fills. Returns the exit code and the output.
        /// </summary>
        private static Tuple<int, string> Run(string fileName, string directory, params string[] args)
        {
            var startInfo = new ProcessStartInfo(fileName, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = directory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        private Tuple<int, string> RunUpdater(params string[] args)
        {
            // Set on this process so the child inherits them: Mono keeps the registry under
            // dest/registry and the event log as files under dest/eventlog. They are cleared
            // afterwards so that nothing else inherits them.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(dest, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(dest, "eventlog"));
            try
            {
                // Runs in /; the updater's path comes first, then the test's arguments.
                return Run("mono", "/", new[] { Path.Combine(dest, "update/ClientUpdater/ClientUpdater.exe") }.Concat(args).ToArray());
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }

        private string InformationEntry(string source)
        {
            // Reads every .log file of the Application log and keeps those whose entry type is 4,
            // which is EventLogEntryType.Information, and whose source matches; exactly one must
            // exist.
            var entries = Directory.GetFiles(Path.Combine(dest, "eventlog/Application"), "*.log").Select(File.ReadAllText)
                .Where(e => e.Contains("EntryType: 4") && e.Contains("Source: " + source)).ToArray();
            Assert.Single(entries);
            return entries[0];
        }

        private static string Value(string xmlFile, string xPath)
        {
            var document = new XmlDocument();
            document.Load(xmlFile);
            var result = document.CreateNavigator().Evaluate(xPath);
            var nodes = result as XPathNodeIterator;
            // Evaluate gives a node iterator for a node-set and a plain value otherwise. A
            // concat() string is returned as it is; a node-set gives its first node's value, or
            // null when it is empty.
            return nodes == null ? (string)result : nodes.MoveNext() ? nodes.Current.Value : null;
        }

        private static X509Certificate2Collection DalnoVanCertificates(X509Store store)
        {
            // validOnly is false, so certificates that fail chain validation are still found.
            return store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=DalnoVan BV", false);
        }

        [Fact]
        public void UpdateRunDoesEveryStepOnTheInstallation()
        {
            // Clears matching certificates first, so the NotEmpty check below can only pass if
            // this run imported one.
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.RemoveRange(DalnoVanCertificates(store));
            // Starts two programs from the installation's bin folder with argument 600 so they are
            // running when the updater looks for them; each must be gone within 5 s of the run.
            var processes = new[] { "AutoUpdateStarter", "OnlineBackupClient" }
                .Select(name => Process.Start(Path.Combine(dest, "bin", name), "600")).ToArray();

            // The /startclient run is expected to replace files, rewrite settings, import the
            // certificate, start the client and log a report.
            var result = RunUpdater("/startclient");

            Assert.Equal(0, result.Item1);
            Assert.True(processes.All(p => p.HasExited || p.WaitForExit(5000)));
            // App folder: the old executable's backup is removed, the x64 native library is
            // chosen, the changes file is added and certadm.dll is not left behind.
            Assert.False(File.Exists(App("OnlineBackupClient.exe.old")));
            Assert.Equal("x64", File.ReadAllText(App("OnlineBackupNative.dll")).Trim());
            Assert.True(File.Exists(App("OnlineBackupClient.Changes.txt")));
            Assert.False(File.Exists(App("certadm.dll")));
            Assert.Equal("1.0.0.0", Value(LocalMachine("software/microsoft/windows/currentversion/uninstall/{8ba4fa2b-c7c8-4a0e-8a31-c64671e95745}_is1"), "/values/value[@name='DisplayVersion']"));
            // IOHelper.CombinePath drops the leading "/" of a Unix path.
            Assert.Equal(Settings("Logs/OnlineBackupClient.log").TrimStart('/'), Value(App("OnlineBackupClient.exe.config"), "/configuration/log4net/appender/file/@value"));
            Assert.Equal(Settings("Logs/OnlineBackupService.log").TrimStart('/'), Value(App("OnlineBackupService.exe.config"), "/configuration/log4net/appender/file/@value"));

            // Schedule.xml is backed up before it is rewritten. The checks expect each task's
            // filter to move to ExceptFilesFilter or OnlyFilesFilter and each database entry to
            // get the Name and SqlServer shown.
            var schedule = Settings("Schedule.xml");
            Assert.True(File.Exists(schedule + ".bak"));
            Assert.Equal("ExceptFiles", Value(schedule, "//ScheduleTask[1]/FilterType"));
            Assert.Equal("Folder:C:\\Temp", Value(schedule, "concat(//ScheduleTask[1]/ExceptFilesFilter/FilterItem/@Type, ':', //ScheduleTask[1]/ExceptFilesFilter/FilterItem/Content)"));
            Assert.Equal("*.tmpC:\\Cache", Value(schedule, "//ScheduleTask[2]/ExceptFilesFilter"));
            Assert.Equal("*.doc", Value(schedule, "//ScheduleTask[3]/OnlyFilesFilter"));
            // A union XPath: null means that no Filter or ExculdePath element remains anywhere.
            Assert.Null(Value(schedule, "//Filter|//ExculdePath"));
            Assert.Equal("0", Value(schedule, "//ScheduleTask[3]/RetentionValue"));
            Assert.Equal("BACKUPHOST\\SALES\\MSSQLSERVER MSSQLSERVER", Value(schedule, "concat(//ClientSQLDatabase[1]/Name, ' ', //ClientSQLDatabase[1]/SqlServer)"));
            Assert.Equal("BACKUPHOST\\STOCK\\SQLEXPRESS SQLEXPRESS", Value(schedule, "concat(//ClientSQLDatabase[2]/Name, ' ', //ClientSQLDatabase[2]/SqlServer)"));

            // UpdateAutomatically must exist in ServiceSettings.xml and be absent from
            // ClientSettings.xml.
            var serviceSettings = Settings("ServiceSettings.xml");
            Assert.Equal("30", Value(serviceSettings, "/DalnoVan/Settings/RetentionValue"));
            Assert.Equal("true", Value(serviceSettings, "/DalnoVan/Settings/UpdateAutomatically"));
            Assert.Null(Value(Settings("ClientSettings.xml"), "/DalnoVan/Settings/UpdateAutomatically"));
            Assert.Equal("BACKUPHOST", Value(serviceSettings, "/DalnoVan/Settings/SqlServers/SqlServerSettings/SqlServer"));
            Assert.Equal("8:00 AM", Value(serviceSettings, "/DalnoVan/Settings/BandwidthUsageStartWorkingHour"));
            // Profile ids 1 and 2 are the values of BackupFolder.CollectionType; each path list
            // must be in exactly this order.
            Assert.Equal("$MYDOC$$COOKIES$$MYFAV$$DESKTOP$", Value(Settings("Profiles.xml"), "/profiles/profile[id=1]/paths"));
            Assert.Equal("$COOKIES$$MYDOC$$MYFAV$$DESKTOP$$MYOUTLOOK$", Value(Settings("Profiles.xml"), "/profiles/profile[id=2]/paths"));
            Assert.False(File.Exists(Settings("DefaultFilters.xml")));

            // The import's success line must appear in the updater's captured output, and no
            // certutil, certadm.dll or .p12 file may be left in the working directory.
            Assert.Contains("CertUtil: -importPFX command completed successfully.", result.Item2);
            Assert.False(File.Exists("/certutil.exe") || File.Exists("/certadm.dll") || File.Exists("/DalnoVan.p12"));
            // Reopened after the run: a matching certificate must be present, and none may hold a
            // private key.
            store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            Assert.NotEmpty(DalnoVanCertificates(store));
            Assert.DoesNotContain(DalnoVanCertificates(store).Cast<X509Certificate2>(), c => c.HasPrivateKey);

            // The client leaves a marker file when started. The report is the single Information
            // entry from the update source, holding the version header, the termination line and
            // the failed service stop.
            Assert.True(File.Exists(App("OnlineBackupClient.started")));
            var report = InformationEntry("OnlineBackupClient Automatic Update");
            Assert.Contains("ClientUpdater 1.0.0.0 - Copyright (c) " + DateTime.Today.Year + "\nInstalled version: 0.0", report);
            Assert.Contains("AutoUpdateStarter has been terminated.", report);
            Assert.Contains("Failed to stop OnlineBackupService", report);
            // update.cmd, in the installation folder, must delete the update folder with rmdir /s
            // /q.
            Assert.Contains("rmdir /s /q \"" + Path.Combine(dest, "update") + "\"", File.ReadAllText(Path.Combine(dest, "update.cmd")));
        }

        [Fact]
        public void InstallerRunOfAClientInTheWow6432NodeCopiesNothingAndCopiesItsRegistryKey()
        {
            // Moves the client's registry key under wow6432node, so the installer run can find it
            // only there.
            Directory.CreateDirectory(Path.Combine(dest, "registry/LocalMachine/software/wow6432node"));
            Directory.Move(Path.Combine(dest, "registry/LocalMachine/software/onlinebackupclient"), Path.Combine(dest, "registry/LocalMachine/software/wow6432node/onlinebackupclient"));

            // The /installer run is expected to copy the key back under software and to do none of
            // the update run's file, start or cleanup steps.
            Assert.Equal(0, RunUpdater("/installer").Item1);

            var key = LocalMachine("software/onlinebackupclient");
            Assert.Equal(Path.Combine(dest, "app"), Value(key, "/values/value[@name='InstallationPath']"));
            Assert.Equal(Path.Combine(dest, "settings"), Value(key, "/values/value[@name='SettingsPath']"));
            Assert.False(File.Exists(App("OnlineBackupClient.Changes.txt")));
            Assert.False(File.Exists(App("OnlineBackupClient.started")));
            Assert.False(File.Exists(Path.Combine(dest, "update.cmd")));
            Assert.Contains("Copying registry software key...", InformationEntry("OnlineBackupClient Installer"));
        }

        [Fact]
        public void RunWithoutInstallationExitsWithOne()
        {
            // Without the client's registry key, the updater reports a missing installation on
            // standard output and exits with 1.
            Directory.Delete(Path.Combine(dest, "registry/LocalMachine/software/onlinebackupclient"), true);

            var result = RunUpdater("/startclient");

            Assert.Equal(1, result.Item1);
            Assert.Contains("OnlineBackupClient installation not found!", result.Item2);
        }
    }
}
