using System;
using MeldaRix.Libraries.StorageCenter;

namespace Cleanup
{
    /// <summary>
    /// Entry of the embedded cleanup tool: prunes one folder as its arguments say.
    /// -d folder, -m files|folders|filetree, -t minimum age (a TimeSpan such as 1.00:00:00),
    /// -count number of newest files to keep (files mode, instead of -t), -x match pattern (files mode),
    /// -maxsize total size in bytes to keep (files and filetree modes), -q quiet, -simulate deletes nothing.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// When set, the cleaner reports what it would delete and deletes nothing.
        /// </summary>
        public static bool Simulation { get; set; }

        public static void Start(Arguments arguments)
        {
            string folder = arguments.GetAny("d", "dir", "folder");
            string mode = arguments.Get("m", "files").ToLowerInvariant();
            bool quiet = arguments["q"] != null;
            Simulation = arguments["simulate"] != null;

            if (string.IsNullOrEmpty(folder))
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Error, "Cleanup::Program::Start - No folder given (-d).");
                return;
            }

            folder = Compatibility.FixBackslash(folder);

            DateTime minAge;
            string count = arguments.GetAny("c", "count");
            if (count != null)
            {
                // FileCleaner.DoFiles reads a year of 3000 + n as "keep the n newest files".
                minAge = new DateTime(3000 + int.Parse(count), 1, 1);
            }
            else
            {
                minAge = DateTime.Now - TimeSpan.Parse(arguments.Get("t", "1.00:00:00"));
            }

            string size = arguments.GetAny("s", "maxsize");

            if (!quiet)
            {
                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                    string.Format("Cleanup::Program::Start - folder '{0}', mode {1}, min age {2:s}{3}", folder, mode, minAge, Simulation ? " (simulation)" : string.Empty));
            }

            switch (mode)
            {
                case "files":
                    if (size != null)
                    {
                        FileCleaner.DoFiles(folder, long.Parse(size));
                    }
                    else
                    {
                        FileCleaner.DoFiles(folder, minAge, arguments.Get("x", "*"));
                    }
                    break;
                case "folders":
                    FileCleaner.DoFolders(folder, minAge);
                    break;
                case "filetree":
                    if (size != null)
                    {
                        FileCleaner.DoFileTree(folder, minAge, long.Parse(size));
                    }
                    else
                    {
                        FileCleaner.DoFileTree(folder, minAge);
                    }
                    break;
                default:
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.Error, "Cleanup::Program::Start - Unknown mode (-m): " + mode);
                    break;
            }
        }
    }
}
