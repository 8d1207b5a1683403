/*
 * Finds, kills and starts processes. TerminateProcess kills a process and then waits for it to
 * exit, up to a timeout. Both start methods build their start info in CreateStartInfo, which
 * launches the program without the shell and, when asked, without a window.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace DalnoVan.Updater.Shared
{
    public static class ProcessHelper
    {
        public static Process GetProcess(string name)
        {
            var processes = Process.GetProcessesByName(name);
            // When several processes share the name, only the first one returned is used; null
            // when none is running.
            return processes.Length > 0 ? processes[0] : null;
        }

        public static bool TerminateProcess(Process process, TimeSpan timeout)
        {
            // A null process gives false, so a GetProcess result can be passed straight in.
            if (process == null)
            {
                return false;
            }

            if (!process.HasExited)
            {
                process.Kill();
            }

            // HasExited is polled: under Mono, WaitForExit returns at once for a process that this
            // program did not start.
            var stopwatch = Stopwatch.StartNew();
            // Checks every 100 ms, so a 5 s timeout allows about 50 checks before giving up.
            while (!process.HasExited && stopwatch.Elapsed < timeout)
            {
                Thread.Sleep(100);
            }

            return process.HasExited;
        }

        public static void StartProcess(string fileName, string arguments, string workingDirectory, bool hidden)
        {
            // Only this program's handle is released; the started process keeps running.
            using (Process.Start(CreateStartInfo(fileName, arguments, workingDirectory, hidden)))
            {
            }
        }

        public static void StartProcessWaitForExit(string fileName, string arguments, string workingDirectory, bool hidden)
        {
            using (var process = Process.Start(CreateStartInfo(fileName, arguments, workingDirectory, hidden)))
            {
                process.WaitForExit();
            }
        }

        private static ProcessStartInfo CreateStartInfo(string fileName, string arguments, string workingDirectory, bool hidden)
        {
            return new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = workingDirectory ?? string.Empty,
                UseShellExecute = false,
                CreateNoWindow = hidden
            };
        }
    }
}
