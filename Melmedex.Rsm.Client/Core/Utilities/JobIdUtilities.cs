/*
 * Builds, reads and strips the architecture prefix of persistable job ids, which take the form
 * Architecture@rest, and writes job ids to numbered files for a test bench run. The prefix is the
 * enum name followed by the @ token, so GetPersistableArchitecturePrefix produces exactly what
 * PeekArchitecture parses back for any ClientArchitecture value.
 */
namespace Melmedex.Rsm.Client.Core.Utilities
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;

    using Melmedex.Rsm.Client.Core.Data.Runtime;
    using Melmedex.Rsm.GeneralUtilities;
    using Melmedex.Rsm.GeneralUtilities.FileSystem;
    using Melmedex.Rsm.Utilities;

    internal static class JobIdUtilities
    {
        /// <summary>
        /// Appended to every test-bench job id file name.
        /// </summary>
        internal const string DefaultJobIdFileExtension = ".jobid";

        // Allow for delineation between new architecture token and old prefix/suffix format
        internal const string EndOfArchitectureToken = "@";

        /// <summary>
        /// Example: "Portal@abc" yields ClientArchitecture.Portal; Enum.Parse throws
        /// ArgumentException when the prefix names no member.
        /// </summary>
        internal static ClientArchitecture PeekArchitecture(string persistableId)
        {
            var architectureString = PeekArchitectureRaw(persistableId);
            return (ClientArchitecture)Enum.Parse(typeof(ClientArchitecture), architectureString);
        }

        internal static string PeekArchitectureRaw(string persistableId)
        {
            if (string.IsNullOrEmpty(persistableId))
            {
                throw new ArgumentNullException("persistableId");
            }

            var index = persistableId.IndexOf(EndOfArchitectureToken, StringComparison.Ordinal);
            // index <= 0 rejects both a missing @ (-1) and an empty prefix such as "@abc" (0).
            if (index <= 0)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid format : {0}", persistableId));
            }

            return persistableId.Substring(0, index);
        }

        internal static string GetPersistableArchitecturePrefix(ClientArchitecture architecture)
        {
            // For Portal this gives "Portal@".
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}", architecture, EndOfArchitectureToken);
        }

        internal static string StripArchitectureFromPersistableId(string persistableId)
        {
            // Unlike PeekArchitectureRaw, a missing or leading @ is not an error, and the id comes
            // back unchanged; "Portal@abc" becomes "abc", and only the first @ is removed.
            var index = persistableId.IndexOf(EndOfArchitectureToken, StringComparison.Ordinal);
            if (index <= 0)
            {
                return persistableId;
            }

            return persistableId.Substring(index + EndOfArchitectureToken.Length);
        }

        internal static ClientArchitecture GetArchitecture(this IPersistableId persistableId)
        {
            // The cast throws InvalidCastException for an id that does not implement
            // IPersistableIdInternal.
            return ((IPersistableIdInternal)persistableId).Architecture;
        }

        internal static bool IsPortalJobId(IPersistableId persistableId)
        {
            return GetArchitecture(persistableId) == ClientArchitecture.Portal;
        }

        internal static void PersistJobIdToFileForTestbench(IPersistableId persistableId, string fileName, string outputDirectory)
        {
            // Log the jobId for the javascript test bench
            bool isTestBenchJobId = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TESTBENCH_RUN"));
            // Does nothing unless TESTBENCH_RUN is set to a non-empty value.
            if (!isTestBenchJobId)
            {
                return;
            }

            var tbWorkingDirectory = Environment.GetEnvironmentVariable("TB_WORKING_DIRECTORY");
            if (string.IsNullOrEmpty(tbWorkingDirectory))
            {
                // Falls back to the caller's output directory; if neither directory exists on
                // disk, nothing is written.
                tbWorkingDirectory = outputDirectory;
            }

            fileName = PathUtilities.ReplaceIllegalCharactersInFileOrDirectoryName(fileName, '_');

            if (string.IsNullOrEmpty(tbWorkingDirectory) || !Directory.Exists(tbWorkingDirectory))
            {
                return;
            }

            var jobIdFileExtension = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(jobIdFileExtension))
            {
                jobIdFileExtension = DefaultJobIdFileExtension;
            }

            bool acquired;
            // A mutex created under a fixed name serializes the pick-a-free-name-and-write step,
            // so concurrent writers cannot choose the same file; if creation did not grant
            // ownership, WaitOne blocks until it is free.
            using (var mutex = MutexFactory.CreateMutex(true, "SaveJobIdFileNamingLock", out acquired))
            {
                try
                {
                    if (!acquired)
                    {
                        mutex.WaitOne();
                    }

                    var index = 0;
                    var jobIdFileName = Path.Combine(tbWorkingDirectory, fileName + DefaultJobIdFileExtension);
                    // Probes name.jobid, then name_1.jobid, name_2.jobid and so on until a free
                    // name is found.
                    while (File.Exists(jobIdFileName))
                    {
                        jobIdFileName = Path.Combine(tbWorkingDirectory, string.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}", fileName, ++index, DefaultJobIdFileExtension));
                    }

                    using (var jobIdFile = new StreamWriter(jobIdFileName))
                    {
                        jobIdFile.Write(persistableId.ToPersistableFormat());
                    }
                }
                finally
                {
                    // Released in finally, so a failed write does not leave the mutex held.
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
