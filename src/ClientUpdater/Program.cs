/*
 * Runs the client update from start to finish. It checks that the client is installed, stops the
 * processes and the service, replaces files, migrates settings through a series of tasks, and
 * restarts the client. Each step catches its own exceptions and writes them to the report, so one
 * failing step does not stop the ones after it. Every message goes through WriteLine into both the
 * console and a shared StringBuilder, which is written to the event log once at the end. In
 * installer mode, the file copy, the restart and the update folder cleanup are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using ClientUpdater.Common;
using ClientUpdater.Tasks;
using Microsoft.Win32;
using DalnoVan.Updater.Shared;
using DalnoVan.Updater.Shared.Win32;
using System.Security.Principal;

namespace ClientUpdater
{
    // ReSharper disable ConvertIfStatementToNullCoalescingExpression
    internal static class Program
    {
        #region private fields

        /// <summary>
        /// Collects every message written during the run; WriteReport sends it as a single event
        /// log entry.
        /// </summary>
        private static readonly StringBuilder Report = new StringBuilder();
        /// <summary>
        /// Computed once when the class initialises, from the installation path in the registry; it
        /// also decides the exit code.
        /// </summary>
        private static readonly bool IsClientInstalled = !string.IsNullOrEmpty(LocationHelper.ApplicationFolder);

        #endregion

        #region Properties

        private static CommandLineArgs CommandLineArgs { get; set; }

        #endregion

        #region main

        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                CommandLineArgs = new CommandLineArgs(args);
                // Chosen before the first message, so all logging in the run uses the source name
                // that matches the mode.
                LoggingHelper.LoggingSource = CommandLineArgs.InstallerMode ? "OnlineBackupClient Installer" : "OnlineBackupClient Automatic Update";

                WriteLine(Resources.Header, Versions.NewClientVersion, DateTime.Today.Year, Versions.OldClientVersion, DateTime.Now);

                WriteLine("UpdaterLocation - '{0}'", LocationHelper.UpdaterFolder);
                if (!CommandLineArgs.InstallerMode)
                {
                    // Outside installer mode, the updater runs from a subfolder of the update
                    // folder, which holds the new files copied below.
                    WriteLine("UpdateFolder - '{0}'", LocationHelper.UpdateFolder);
                }

                WriteLine("ApplicationFolder - '{0}'", LocationHelper.ApplicationFolder);
                WriteLine("ClientApplicationDataFolder - '{0}'", LocationHelper.ClientApplicationDataFolder);
                WriteLine(string.Empty);

                if (IsClientInstalled)
                {
                    // The starter, the client processes and the service are stopped first, so the
                    // deletions and copies that follow don't meet files still held open by them.
                    TerminateAutoUpdateStarter();
                    TerminateOnlineBackupClient();
                    StopOnlineBackupService();
                    DeleteOldFiles();

                    if (!CommandLineArgs.InstallerMode)
                    {
                        UpdateFiles(LocationHelper.UpdateFolder, LocationHelper.ApplicationFolder);
                    }

                    FilesCleanup();
                    UpdateUninstallVersionInfo();
                    LoggingPathUpdater();
                    FiltersConverter();
                    ScheduleRetentionUpdater();
                    CopyConfigurationValues();
                    CopyRegistrySoftwareKey();
                    PatchConfiguration();
                    UpdateStartupConfiguration();
                    UpdateMultipleSqlInstances();
                    UpdateBandwidthUsageTask();
                    UpdateProfileXml();
                    DeleteDefaultFilters();
                    UpdateCertificate();
                    InstallPrivateKeyLessCertificate();
                    if (!CommandLineArgs.InstallerMode)
                    {
                        StartServiceOrApplication();
                    }

                }
                else
                {
                    WriteLine("OnlineBackupClient installation not found!");
                }
            }
            catch (Exception exception)
            {
                // Only a failure outside the per-step handlers lands here, e.g. while reading the
                // registry paths; the report is still written below.
                WriteLine("ClientUpdater execution error: " + exception.Message);
                LoggingHelper.WriteEventLogError(exception, "ClientUpdater execution error");
            }

            try
            {
                WriteReport();
            }
            catch (Exception exception)
            {
                LoggingHelper.WriteEventLogError(exception, "ClientUpdater failed to write report");
            }
            

            // The update folder is only used outside installer mode, so only then is it removed.
            if (!CommandLineArgs.InstallerMode)
            {
                DeleteUpdateTempDirectory();
            }

            Win32Process.RebuildIconCache();

            // Exit code 1 means no installation was found; failures inside individual steps still
            // return 0.
            return !IsClientInstalled ? 1 : 0;
        }

        #endregion

        private static void InstallPrivateKeyLessCertificate()
        {
            try
            {
                WriteLine("Install private key less certificate");
                new InstallPrivateKeyLessCertificateTask().Execute();
            }
            catch(Exception exception)
            {
                WriteLine("Failed to install private key less certificate");
                WriteLine(exception.Message);
            }
           
        }

        /// <summary>
        /// A failure here is reported, and the run still goes on to the private-key-less
        /// certificate step.
        /// </summary>
        private static void UpdateCertificate()
        {
            try
            {
                new CertificateUpdaterTask().Execute();
            }
            catch (Exception exception)
            {
                WriteLine("Failed to update certificate");
                WriteLine(exception.Message);
            }
        }

        private static void CopyRegistrySoftwareKey()
        {
            WriteLine("Copying registry software key...");

            try
            {
                new CopyRegistryKeyTask().Execute();
            }
            catch (Exception exception)
            {
                WriteLine(exception.Message);
            }
        }

        private static void ScheduleRetentionUpdater()
        {
            WriteLine("Updating tasks retention...");

            try
            {
                new RetentionUpdaterTask(LocationHelper.ClientApplicationDataFolder).Execute();
            }
            catch (Exception exception)
            {
                WriteLine(exception.Message);
            }
        }

        /// <summary>
        /// Passes Schedule.xml from the settings folder to FiltersConverterTask; a failure only
        /// adds its message to the report.
        /// </summary>
        private static void FiltersConverter()
        {
            WriteLine("Converting filters...");

            try
            {
                var schedulePath = IOHelper.CombinePath(LocationHelper.ClientApplicationDataFolder,"Schedule.xml");
                new FiltersConverterTask(schedulePath, true).Execute();
            }
            catch (Exception exception)
            {
                WriteLine(exception.Message);
            }
        }

        /// <summary>
        /// Picks the folder of *.config files handed to LoggingPathUpdaterTask, together with the
        /// Logs folder under the settings folder and the diff resource. The installation folder is
        /// used if it has any config files; otherwise, outside installer mode, the update folder is
        /// used. If neither has any, the step does nothing.
        /// </summary>
        private static void LoggingPathUpdater()
        {
            WriteLine("Updating logging path...");

            var configurationFolder = string.Empty;

            if(new DirectoryInfo(LocationHelper.ApplicationFolder).GetFiles("*.config").Length > 0)
            {
                configurationFolder = LocationHelper.ApplicationFolder;
            }
            else if (!CommandLineArgs.InstallerMode && new DirectoryInfo(LocationHelper.UpdateFolder).GetFiles("*.config").Length > 0)
            {
                configurationFolder = LocationHelper.UpdateFolder;
            }

            if (!string.IsNullOrEmpty(configurationFolder))
            {
                try
                {
                    new LoggingPathUpdaterTask(configurationFolder, IOHelper.CombinePath(LocationHelper.ClientApplicationDataFolder, "Logs"), Resources.LoggingPathUpdaterDiffs).Execute();
                }
                catch (Exception exception)
                {
                    WriteLine(exception.Message);
                }
            }
        }

        private static void CopyConfigurationValues()
        {
            try
            {
                var task = new CopyConfigurationValuesTask();
                // The task's Step text is written before it runs, so a failure message follows the
                // name of the step it belongs to.
                WriteLine(task.Step);
                task.Execute();
            }
            catch (Exception exception)
            {
                WriteLine("Failed to copy configuration: {0}", exception.Message);
            }
        }

        /// <summary>
        /// The task receives both versions; when OnlineBackupService.exe could not be read, the old
        /// version is 0.0.
        /// </summary>
        private static void PatchConfiguration()
        {
            try
            {
                var task = new PatchConfigurationTask(Versions.OldClientVersion, Versions.NewClientVersion);
                WriteLine(task.Step);
                task.Execute();
            }
            catch (Exception exception)
            {
                WriteLine("Failed to patch configuration: {0}", exception.Message);
            }
        }

        private static void FilesCleanup()
        {
            try
            {
                var task = new FilesCleanupTask();
                WriteLine(task.Step);
                task.Execute();
            }
            catch (Exception exception)
            {
                WriteLine("Failed to cleanup files: {0}", exception.Message);
            }
        }

        /// <summary>
        /// Stops the service through the service manager with a one-minute timeout, falling back to
        /// terminating it with the same timeout. After either succeeds, it waits three seconds
        /// before returning. A service that isn't found is skipped without a message.
        /// </summary>
        static void StopOnlineBackupService()
        {
            WriteLine("Stopping OnlineBackupService...");

            try
            {
                var serviceController = WindowsServiceHelper.GetService("OnlineBackupService");
                if (serviceController != null)
                {
                    var timeout = new TimeSpan(0, 1, 0);
                    if (WindowsServiceHelper.StopService(serviceController, "OnlineBackupService", timeout))
                    {
                        WriteLine("Service has been stopped");
                        Thread.Sleep(3000);
                    }
                    else if (WindowsServiceHelper.TerminateService("OnlineBackupService", timeout))
                    {
                        WriteLine("Service has been terminated");
                        Thread.Sleep(3000);
                    }
                    else
                    {
                        WriteLine("Failed to stop OnlineBackupService.");
                    }
                }
            }
            catch (Exception exception)
            {
                WriteLine("Failed to stop OnlineBackupService: {0}", exception.Message);
            }
        }

        /// <summary>
        /// If another process has created the global ClientStarterEvent, signalling it is all this
        /// method does. Otherwise the client executable is started when /startclient was given, or
        /// the service when it wasn't. Any failure retries by recursion after a 60-second pause.
        /// With the default of 3, that allows at most three attempts and two pauses: 3 fails → 2,
        /// wait; 2 fails → 1, wait; 1 fails → 0, stop.
        /// </summary>
        private static void StartServiceOrApplication(int retry = 3)
        {
            WriteLine("Starting service/application...");

            try
            {
                try
                {
                    EventWaitHandle clientStarterEvent = EventWaitHandle.OpenExisting("Global\\ClientStarterEvent");
                    clientStarterEvent.Set();
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    if (CommandLineArgs.StartClient)
                    {
                        ProcessHelper.StartProcess(IOHelper.CombinePath(LocationHelper.ApplicationFolder, "OnlineBackupClient.exe"), string.Empty, LocationHelper.ApplicationFolder, false);
                    }
                    else
                    {
                        WindowsServiceHelper.StartService("OnlineBackupService");
                    }
                }
            }
            catch (Exception exception)
            {
                WriteLine("Failed to start service/application: {0}", exception.Message);

                retry--;
                if (retry <= 0)
                {
                    WriteLine("Failed to start service/application: Maximum number of retries reached. (3)");
                }
                else
                {
                    WriteLine("Execute retry of start service/application.");

                    WriteLine("Pausing thread for 60 seconds before continuing execution of retry.");
                    Thread.Sleep(60000);

                    StartServiceOrApplication(retry);
                }
            }
        }

        /// <summary>
        /// Terminates the starter process with a 30-second timeout; the process object is disposed
        /// by the using block, and a failure is only reported.
        /// </summary>
        private static void TerminateAutoUpdateStarter()
        {
            try
            {
                using (var process = ProcessHelper.GetProcess("AutoUpdateStarter"))
                {
                    if (ProcessHelper.TerminateProcess(process, new TimeSpan(0, 0, 30)))
                    {
                        WriteLine("AutoUpdateStarter has been terminated.");
                    }
                } 
            }
            catch (Exception exception)
            {
                WriteLine("Failed to terminate AutoUpdateStarter: {0}", exception.Message);
            }
        }

        /// <summary>
        /// Each of the two processes is given up to 30 seconds to exit on its own before it is
        /// terminated, so the waiting alone can reach 60 seconds in total.
        /// </summary>
        private static void TerminateOnlineBackupClient()
        {
            var timeout = new TimeSpan(0, 0, 30);

            var processNames = new List<string>();
            processNames.Add("OnlineBackupClient");
            processNames.Add("DalnoVanConsoleApp");

            foreach (var processName in processNames)
            {
                using (var process = ProcessHelper.GetProcess(processName))
                {
                    if (process != null && !process.WaitForExit((int)timeout.TotalMilliseconds))
                    {
                        ProcessHelper.TerminateProcess(process, timeout);
                    }
                }
            }
           
        }

        /// <summary>
        /// Copies the platform's DLLs from the x64 or x86 subfolder, then every file directly in
        /// the source folder, into the target folder, keeping attributes and creation and write
        /// times. Because root files are copied after the platform DLLs, a same-named root file
        /// overwrites the DLL just copied. A missing platform subfolder throws before anything is
        /// copied, and the outer catch reports it.
        /// </summary>
        private static void UpdateFiles(string fromDirectory, string toDirectory)
        {
            WriteLine("Updating files:");

            try
            {
                var platformSubFolder = EnvironmentEx.Is64Bit ? "x64" : "x86";
                var platformFolder = IOHelper.CombinePath(fromDirectory, platformSubFolder);

                var sourceFiles = new List<string>();
                sourceFiles.AddRange(Directory.GetFiles(platformFolder, "*.dll"));
                sourceFiles.AddRange(Directory.GetFiles(fromDirectory));

                foreach (var sourceFile in sourceFiles)
                {
                    var newFileInfo = new FileInfo(sourceFile);
                    var oldFileInfo = new FileInfo(IOHelper.CombinePath(toDirectory, newFileInfo.Name));

                    // Existing .config files are kept, so the installed configuration survives;
                    // .config files not yet present are copied.
                    if (newFileInfo.Extension == ".config" && oldFileInfo.Exists)
                    {
                        continue;
                    }

                    WriteLine("> Updating the file '{0}'...", newFileInfo.Name);

                    // Each file gets up to five attempts one second apart. retryCount drops from 5
                    // to 4 on the first try, and only the failure that brings it to 0 is reported,
                    // after four pauses.
                    var retryCount = 5;
                    while (retryCount > 0)
                    {
                        retryCount--;
                        try
                        {
                            File.WriteAllBytes(oldFileInfo.FullName, File.ReadAllBytes(newFileInfo.FullName));
                            oldFileInfo.Attributes = newFileInfo.Attributes;
                            oldFileInfo.CreationTime = newFileInfo.CreationTime;
                            oldFileInfo.LastWriteTime = newFileInfo.LastWriteTime;
                            break;
                        }
                        catch (Exception exception)
                        {
                            if (retryCount > 0)
                            {
                                Thread.Sleep(1000);
                            }
                            else
                            {
                                WriteLine("Failed to update file '{0}': {1}", oldFileInfo.FullName, exception.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                WriteLine("Failed to update files: {0}", exception.Message);
            }
            WriteLine("UpdateFiles done");
        }

        /// <summary>
        /// Deletes *.old files in the installation folder, trying each one up to five times with a
        /// five-second pause after each IOException. A file still locked after the fifth try is
        /// left in place without a message. Any other exception ends the whole loop and is
        /// reported. oldFileCount counts files attempted, not deleted, and only controls the
        /// closing message.
        /// </summary>
        private static void DeleteOldFiles()
        {
            var oldFileCount = 0;
            try
            {
                var applicationFolder = new DirectoryInfo(LocationHelper.ApplicationFolder);
                if (applicationFolder.Exists)
                {
                    var oldFiles = applicationFolder.GetFiles("*.old");
                    if (oldFiles.Length > 0)
                    {
                        WriteLine("Deleting old files...");
                    }

                    foreach (var oldFile in oldFiles)
                    {
                        WriteLine("> Deleting the file '{0}'...", oldFile.Name);

                        oldFileCount++;

                        for (var j = 0; j < 5; j++)
                        {
                            try
                            {
                                oldFile.Delete();
                                break;
                            }
                            catch (IOException)
                            {
                                Thread.Sleep(new TimeSpan(0, 0, 0, 5));
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                WriteLine("Failed to delete old files: {0}", exception.Message);
            }

            if (oldFileCount > 0)
            {
                WriteLine("DeleteOldFiles done");
            }
        }

        private static void UpdateUninstallVersionInfo()
        {
            try
            {
                using (var registryKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{8BA4FA2B-C7C8-4A0E-8A31-C64671E95745}_is1", true))
                {
                    if (registryKey != null)
                    {
                        WriteLine("Updating version info...");

                        registryKey.SetValue("DisplayVersion", Versions.NewClientVersion.ToString(), RegistryValueKind.String);
                        registryKey.SetValue("MajorVersion", Versions.NewClientVersion.Major, RegistryValueKind.DWord);
                        registryKey.SetValue("MinorVersion", Versions.NewClientVersion.Minor, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception exception)
            {
                WriteLine("Failed to update version info: {0}", exception.Message);
            }
        }

        /// <summary>
        /// On Windows NT 6.0 or later, moves the client's autostart entry from the Run keys into a
        /// scheduled task that runs at logon with the highest run level. The per-user Run value is
        /// removed when present. The machine-wide one is read and removed only for administrators,
        /// and when both exist its path wins because it is read second.
        /// </summary>
        private static void UpdateStartupConfiguration()
        {
            WriteLine("Updating startup configuration...");

            try
            {
                var operatingSystem = Environment.OSVersion;
                if (operatingSystem.Platform == PlatformID.Win32NT && operatingSystem.Version.Major >= 6)
                {
                    var taskName = "OnlineBackupClient";

                    string registryPath = null;

                    using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        if (key != null)
                        {
                            var data = key.GetValue("OnlineBackupClient.exe");
                            if (data != null)
                            {
                                registryPath = (string)data;
                            }
                            // Passing false makes the delete a no-op when the value is missing.
                            key.DeleteValue("OnlineBackupClient.exe", false);
                        }
                    }

                    if(IsInRole(WindowsBuiltInRole.Administrator))
                    {
                        using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                        {
                            if (key != null)
                            {
                                var data = key.GetValue("OnlineBackupClient.exe");
                                if (data != null)
                                {
                                    registryPath = (string)data;
                                }
                                key.DeleteValue("OnlineBackupClient.exe", false);
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(registryPath))
                    {
                        // With a stored path of C:\App\OnlineBackupClient.exe, this runs SCHTASKS
                        // /Create /TN "OnlineBackupClient" /TR "C:\App\OnlineBackupClient.exe" /SC
                        // ONLOGON /RL HIGHEST.
                        var args = string.Format("/Create /TN \"{0}\" /TR \"{1}\" /SC ONLOGON /RL HIGHEST", taskName, registryPath);
                        ProcessHelper.StartProcessWaitForExit("SCHTASKS", args, null, true);
                    }
                }
            }
            catch (Exception exception)
            {
                WriteLine("Failed to update startup configuration: {0}", exception.Message);
            }
        }

        /// <summary>
        /// Checks the current Windows identity against a built-in role, returning false when no
        /// identity is available.
        /// </summary>
        private static bool IsInRole(WindowsBuiltInRole role)
        {
            var isInRole = false;
            var windowsIdentity = WindowsIdentity.GetCurrent();
            if(windowsIdentity != null)
            {
                var windowsPrincipal = new WindowsPrincipal(windowsIdentity);
                isInRole = windowsPrincipal.IsInRole(role);
            }
            return isInRole;
        }

        /// <summary>
        /// Writes a command script beside the update folder and named after it; for example,
        /// C:\Temp\Update\ gives C:\Temp\Update.cmd. The script is filled from
        /// Resources.PostUpdateCmdFormat with the folder path and started from the parent folder.
        /// This runs after the report has been written, so failures go straight to the event log as
        /// a warning.
        /// </summary>
        private static void DeleteUpdateTempDirectory()
        {
            try
            {
                var cmdFilePath = LocationHelper.UpdateFolder.TrimEnd(Path.DirectorySeparatorChar) + ".cmd";
                File.WriteAllText(cmdFilePath, string.Format(Resources.PostUpdateCmdFormat, LocationHelper.UpdateFolder));
                var cmdFileInfo = new FileInfo(cmdFilePath);

                ProcessHelper.StartProcess(cmdFilePath, null, cmdFileInfo.DirectoryName, true);
            }
            catch (Exception exception)
            {
                LoggingHelper.WriteEventLogWarning("Failed to delete temporary update directory '{0}': {1}", LocationHelper.UpdateFolder, exception.Message);
            }
        }

        /// <summary>
        /// Hands the service settings file and the schedule file in the settings folder to
        /// MultipleSqlInstancesUpdater; a failure is reported, and the run goes on.
        /// </summary>
        private static void UpdateMultipleSqlInstances()
        {
            try
            {
                var schedulePath = Path.Combine(LocationHelper.ClientApplicationDataFolder, "Schedule.xml");
                new MultipleSqlInstancesUpdater(LocationHelper.ServiceSettingsFilePath, schedulePath).Execute();
            }
            catch (Exception exception)
            {
                WriteLine("Failed to update SQL multiple instances in ServiceSettings.xml: {0}", exception.Message);
            }
        }

        private static void DeleteDefaultFilters()
        {
            try
            {
                new DeleteDefaultFiltersTask(LocationHelper.ClientApplicationDataFolder).Execute();
            }
            catch (Exception exception)
            {
                WriteLine("Failed to delete DefaultFilters.xml: {0}", exception.Message);
            }
        }

        private static void UpdateBandwidthUsageTask()
        {
            try
            {
                new BandwidthUsageUpdaterTask(LocationHelper.ServiceSettingsFilePath).Execute();
            }
            catch (Exception exception)
            {
                WriteLine("Failed to update bandwidth usage in ServiceSettings.xml: {0}", exception.Message);
            }
        }

        private static void UpdateProfileXml()
        {
            try
            {
                new ProfileXmlUpdaterTask(LocationHelper.ProfilesFilePath).Execute();
            }
            catch (Exception exception)
            {
                WriteLine("Failed to update profile in Profile.xml: {0}", exception.Message);
            }
        }

        #region logging

        /// <summary>
        /// Formats the message before logging it; if the format and arguments don't match, the
        /// exception message is logged instead. A single string argument binds to the overload
        /// below and is never formatted, so task.Step texts and exception messages containing
        /// braces are written as they are.
        /// </summary>
        private static void WriteLine(string format, params object[] args)
        {
            try
            {
                WriteLine(string.Format(format, args));
            }
            catch(Exception exception)
            {
                WriteLine(exception.Message);
            }
        }

        private static void WriteLine(string message)
        {
            Console.WriteLine(message);
            Report.AppendLine(message);
        }

        /// <summary>
        /// Sends the whole report as one information entry; if that fails, a warning with the
        /// reason is written instead.
        /// </summary>
        private static void WriteReport()
        {
            try
            {
                LoggingHelper.WriteEventLogInformation(Report.ToString());
            }
            catch (Exception exception)
            {
                LoggingHelper.WriteEventLogWarning("Failed to write information to the log file: {0}", exception.Message);
            }
        }

        #endregion
    }
}
