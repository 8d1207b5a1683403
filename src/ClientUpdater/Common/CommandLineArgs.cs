/*
 * Turns the process arguments into two flags by matching each argument case-insensitively against
 * two switches; anything else is ignored, and repeating a switch just sets the same flag again.
 */
using System;
using System.Collections.Generic;

namespace ClientUpdater.Common
{
    public class CommandLineArgs
    {
        public bool InstallerMode { get; set; }
        public bool StartClient { get; set; }

        public CommandLineArgs(IEnumerable<string> args)
        {
            foreach (var arg in args)
            {
                switch (arg.ToLower())
                {
                    case "/installer":
                        InstallerMode = true;
                        break;
                    case "/startclient":
                        StartClient = true;
                        break;
                }
            }
        }
    }
}
