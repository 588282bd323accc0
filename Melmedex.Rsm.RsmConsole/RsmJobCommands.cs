/*
 * Implements the "rsm job" console operator: the second argument selects one of cancel, report,
 * list, status or deleteAll, and the arguments after it are parsed as that subcommand's options.
 * ProcessOperationArgs sets exactly one subcommand flag, and ExecuteOperation then dispatches on
 * it. Each Execute method parses its own options into instance fields, prints usage and returns 1
 * when parsing throws, and then works on job ids. Those ids come either from .jobId files, which
 * are read and parsed through InteractionFactory, or from a configuration-services object chosen
 * by target architecture. Cancel and report share the same set of id-file paths and the same
 * file/directory flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Linq;

using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Logging;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Advanced;

namespace Melmedex.Rsm.RsmConsole
{
    /// <summary>
    /// Console operation for job management; per-subcommand options are held in fields grouped by
    /// region, and only the region for the chosen subcommand is filled.
    /// </summary>
    class RsmJobCommands : AbstractConsoleOperation
    {
        #region Job Cancel

        /// <summary>
        /// Set by ProcessOperationArgs when the operator is "cancel"; it makes ExecuteOperation
        /// route to ExecuteJobCancelCommand.
        /// </summary>
        private bool _cancelJobs;
        /// <summary>
        /// Paths gathered from -file and -dir by both the cancel and report parsers; as a set, a
        /// path given twice (by exact string equality) is processed once.
        /// </summary>
        private readonly HashSet<string> _sessionIdFiles;
        /// <summary>
        /// Record whether -file or -dir was seen, so the Execute methods can reject runs that use
        /// both sources.
        /// </summary>
        private bool _useFileOption = false;
        private bool _useDirectoryOption = false;

        private bool _showCancelUsage = false;
        /// <summary>
        /// Only when set does NewArchCancelCommand block on the abort result; without it, -timeout
        /// and -release have no effect on explicit job files.
        /// </summary>
        private bool _cancelWait = false;
        /// <summary>
        /// Set by -all; the cancel path then ignores the id files and cancels every job found
        /// through the native configuration services.
        /// </summary>
        private bool _cancelAll;

        // -1 for no timeout.
        private int _cancelTimeOutMillisecondsTimeout = -1;

        /// <summary>
        /// Release happens only after a wait that actually completed within the timeout.
        /// </summary>
        private bool _releaseAfterCancelWait;
        #endregion

        #region JobReport

        /// <summary>
        /// Set when the operator is "report"; it makes ExecuteOperation route to
        /// ExecuteJobReportCommand.
        /// </summary>
        private bool _saveReports;
        private bool _showReportUsage;
        /// <summary>
        /// When left null or empty, ExecuteJobReportCommand fills it from the directory of the
        /// first collected id file.
        /// </summary>
        private string _reportSaveToDirectory;
        /// <summary>
        /// Chooses both the save call (HTML or text log) and the extension that MakeReportFileName
        /// appends.
        /// </summary>
        private JobReportType _reportFormat = JobReportType.Html;
        /// <summary>
        /// These three flags default to true and are passed straight through to the log-saving
        /// call; each can be turned off with "no".
        /// </summary>
        private bool _includeDebug = true;
        private bool _includeTimeStamp = true;
        private bool _includeLineNumber = true;

        #endregion

        #region Job List
        private bool _listJobs;

        /// <summary>
        /// Shared as the help flag by both the list and the status parsers.
        /// </summary>
        private bool _showListUsage;

        /// <summary>
        /// With -info, list prints name, owner, queue and submit time for each job instead of just
        /// its id.
        /// </summary>
        private bool _listInfo;
        /// <summary>
        /// Architecture from -arch, used by list, status and deleteAll to pick the configuration
        /// services; if -arch is not given it keeps the enum's default value.
        /// </summary>
        private TargetArchitecture _listArch;

        #endregion

        #region Job Status
        private bool _listStatus;
        #endregion

        #region Job Release
        private bool _releaseJobs;
        #endregion

        /// <summary>
        /// The id-file set is created here so that both the cancel and report parsers can add to
        /// it.
        /// </summary>
        public RsmJobCommands(string[] args)
            : base(args)
        {
            _sessionIdFiles = new HashSet<string>();
        }

        /// <summary>
        /// Checks the flags in a fixed order, so only the first one set runs; if no flag is set, it
        /// returns 1.
        /// </summary>
        protected override int ExecuteOperation()
        {
            if (_cancelJobs)
            {
                return ExecuteJobCancelCommand();
            }
            if (_saveReports)
            {
                return ExecuteJobReportCommand();
            }
            if (_listJobs)
            {
                return ExecuteJobListCommand();
            }
            if (_listStatus)
            {
                return ExecuteJobStatusCommand();
            }
            if (_releaseJobs)
            {
                return ExecuteJobReleaseCommand();
            }
            return 1;
        }

        protected override void PrintOperationUsage()
        {
            Console.WriteLine("    job {operator} [options]");
            Console.WriteLine("      where operator");
            Console.WriteLine("         cancel: Cancel an existing job");
            Console.WriteLine("         report: Save report for a job");
            Console.WriteLine("         list:   List jobs");
        }

        /// <summary>
        /// Args[1] is the operator, and it must match one of the five names exactly, case included;
        /// each match sets one flag and returns.
        /// </summary>
        protected override void ProcessOperationArgs()
        {
            if (Args[1].Equals("cancel"))
            {
                _cancelJobs = true;
                return;
            }
            if (Args[1].Equals("report"))
            {
                _saveReports = true;
                return;
            }
            if (Args[1].Equals("list"))
            {
                _listJobs = true;
                return;
            }
            if (Args[1].Equals("status"))
            {
                _listStatus = true;
                return;
            }
            if (Args[1].Equals("deleteAll"))
            {
                _releaseJobs = true;
                return;
            }

            // For an unrecognised operator, the operator text is passed as the exception's
            // parameter name.
            throw new ArgumentException("Unknown option", Args[1]);
        }

        /// <summary>
        /// Prefixes the formatted message with the local time to the second, for example
        /// "2000-01-31 14:05:09 - Done!"; a null or empty format prints nothing.
        /// </summary>
        private static void LogTimedMessageToConsole(string format, params object[] args)
        {
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (!string.IsNullOrEmpty(format))
            {
                Console.WriteLine("{0} - {1}", timestamp, string.Format(format, args));
            }
        }

        private static void PrintJobCancelUsage()
        {
            Console.WriteLine("   rsm job cancel [-file jobIdFile] [-dir directoryForJobIdFiles] [-wait] [-timeout milliseconds] [-release]");
            Console.WriteLine("      Where");
            Console.WriteLine("         -file jobIdFile               : JobId file path");
            Console.WriteLine("         -dir directoryForJobIdFiles   : Directory for JobId file(s), all jobs found will be cancelled");
            Console.WriteLine("         -wait                         : Wait for the cancel to complete.");
            Console.WriteLine("         -timeout milliseconds         : Used with -wait option to specify how long to wait before timeout");
            Console.WriteLine("         -release                      : Used with -wait option to specify whether to release the job immediately after cancel");
            Console.WriteLine("         -? or -h                      : Display this help message");
        }

        /// <summary>
        /// Options start at Args[2]; flags are processed left to right, and an option that takes a
        /// value consumes the next argument by advancing i.
        /// </summary>
        private void ProcessJobCancelArgs()
        {
            // With only "job cancel" and no options, just the usage is shown.
            if (Args.Length <= 2)
            {
                _showCancelUsage = true;
                return;
            }
            for (int i = 2; i < Args.Length; i++)
            {
                if (Args[i].Equals("-file"))
                {
                    // The value must exist as the next argument; otherwise, reading Args[++i]
                    // would run past the end of the array.
                    if (i + 1 == Args.Length)
                    {
                        throw new ArgumentException("JobId file is not specified with -file option");
                    }
                    // The file must exist and must end in ".jobId" as written (a case-sensitive
                    // check) before it is accepted.
                    string sessionIdFile = Args[++i];
                    if (!File.Exists(sessionIdFile))
                    {
                        throw new ArgumentException("JobId file not found: " + sessionIdFile);
                    }
                    if (!sessionIdFile.EndsWith(".jobId"))
                    {
                        throw new ArgumentException("JobId file must have extension .jobId: " + sessionIdFile);
                    }
                    _useFileOption = true;
                    _sessionIdFiles.Add(sessionIdFile);
                }
                else if (Args[i].Equals("-dir"))
                {
                    if (i + 1 == Args.Length)
                    {
                        throw new ArgumentException("directoryForJobIdFiles file is not specified with -dir option");
                    }
                    string directoryForJobIdFiles = Args[++i];
                    if (!Directory.Exists(directoryForJobIdFiles))
                    {
                        throw new ArgumentException("The directory containing JobId file is not found: " + directoryForJobIdFiles);
                    }
                    _useDirectoryOption = true;
                    // Every file in the directory that matches the search pattern is added; -dir
                    // may be repeated to collect from several directories.
                    string[] files = Directory.GetFiles(directoryForJobIdFiles, "*.jobid");
                    foreach (string f in files)
                    {
                        _sessionIdFiles.Add(f);
                    }
                }
                else if (Args[i].Equals("-wait"))
                {
                    _cancelWait = true;
                }
                else if (Args[i].Equals("-timeout"))
                {
                    // The next argument is read without a bounds check, so a trailing -timeout
                    // throws, and ExecuteJobCancelCommand reports that with the usage; for
                    // example, "-timeout 5000" stores 5000.
                    string timeOutValue = Args[++i];
                    if (!int.TryParse(timeOutValue, out _cancelTimeOutMillisecondsTimeout))
                    {
                        throw new ArgumentException("Invalid timeout value", timeOutValue);
                    }
                }
                else if (Args[i].Equals("-release"))
                {
                    _releaseAfterCancelWait = true;
                }
                else if (Args[i].Equals("-all"))
                {
                    _cancelAll = true;
                }
                else if (Args[i].Equals("-?"))
                {
                    _showCancelUsage = true;
                }
                else if (Args[i].Equals("-h"))
                {
                    _showCancelUsage = true;
                }
                else
                {
                    throw new ArgumentException("Unknown option", Args[i]);
                }
            }
        }

        /// <summary>
        /// Parses options, then either shows usage, cancels all jobs, or cancels the job in each
        /// collected id file; it returns 0 on success and 1 for argument or input errors.
        /// </summary>
        public int ExecuteJobCancelCommand()
        {
            try
            {
                // Any parse exception, including a failed file check or an index past the end,
                // ends here as an error message plus usage, with exit code 1.
                ProcessJobCancelArgs();
            }
            catch (Exception e)
            {
                PrintException("Error processing job cancel command line arguments", e);
                PrintJobCancelUsage();
                return 1;
            }
            if (_showCancelUsage)
            {
                PrintJobCancelUsage();
                return 0;
            }
            // -all is handled before the file/directory checks, so id files given alongside it are
            // ignored.
            if (_cancelAll)
            {
                return CancelAllJobs(_cancelTimeOutMillisecondsTimeout, _releaseAfterCancelWait);
            }
            // Using both sources at once is rejected even when each is valid on its own.
            if (_useFileOption && _useDirectoryOption)
            {
                Console.WriteLine("-file and -directory options are mutually exclusive, only one option can be used.");
                return 1;
            }
            // This is reached when no -file was given or every -dir held no matching files.
            if (_sessionIdFiles.Count == 0)
            {
                Console.WriteLine("No job id file found");
                return 1;
            }
            foreach (string sessionIdFile in _sessionIdFiles)
            {
                LogTimedMessageToConsole("Loading job id from {0} ...", sessionIdFile);
                // A file whose content does not parse yields null; the throw below is not caught
                // here, so the jobs in earlier files stay cancelled and the later ones are
                // skipped.
                IPersistableId jobId = LoadNewArchJobId(sessionIdFile);
                if (jobId == null)
                {
                    throw new InvalidOperationException("Job ID file failed to load.");
                }
                NewArchCancelCommand(jobId, _cancelWait, _cancelTimeOutMillisecondsTimeout, _releaseAfterCancelWait);
            }
            return 0;
        }

        /// <summary>
        /// Always uses the native architecture and always waits for each abort; the count printed
        /// is the number of jobs found, whether or not each wait completed.
        /// </summary>
        private static int CancelAllJobs(int cancelTimeOutMillisecondsTimeout, bool releaseAfterCancelWait)
        {
            var configurationServices = GetConfigurationServicesAdvancedBasedOnArch(TargetArchitecture.Native);
            var allJobs = configurationServices.GetAllJobs();
            if (allJobs.Count == 0)
            {
                Console.WriteLine("No jobs found.");
                return 0;
            }

            foreach (var jobId in allJobs)
            {
                NewArchCancelCommand(jobId, true, cancelTimeOutMillisecondsTimeout, releaseAfterCancelWait);
            }

            Console.WriteLine("{0} jobs cancelled.", allJobs.Count);

            return 0;
        }

        /// <summary>
        /// Resumes the job's interaction and starts an asynchronous abort; whether the caller waits
        /// or releases depends on the two flags.
        /// </summary>
        private static void NewArchCancelCommand(IPersistableId jobId, bool cancelWait, int cancelTimeOutMillisecondsTimeout, bool releaseAfterCancelWait)
        {
            IInteractionClient interactionClient = jobId.ResumeInteraction();
            IAbortAsyncResult result = interactionClient.AbortAsync();
            // Without waiting, the call returns as soon as the abort is requested.
            if (!cancelWait)
            {
                return;
            }
            bool completed;
            // A timeout of -1 means no timeout; on a finite timeout, completed reports whether the
            // abort finished in time.
            result.WaitForCompletion(cancelTimeOutMillisecondsTimeout, out completed);
            if (completed)
            {
                // Release happens only when the abort completed and release was asked for, so a
                // timed-out cancel leaves the job unreleased.
                if (releaseAfterCancelWait)
                {
                    interactionClient.ReleaseAndWait();
                }
            }
        }

        #region JobReport

        private static void PrintJobReportUsage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("   rsm job report [-file jobIdFile] [-dir directoryForJobIdFiles] [-format (txt|html)] [-includeDebug  (yes|no)] [-includeTimeStamp (yes|no)] [-saveTo reportDirectory]");
            Console.WriteLine("      Where");
            Console.WriteLine("         -file jobIdFile               : JobId file path");
            Console.WriteLine("         -dir directoryForJobIdFiles   : Directory for JobId file(s), all jobs found will be used to generate report for each.");
            Console.WriteLine("         -format (txt|html)            : Report format, default html format.");
            Console.WriteLine("         -includeDebug  (yes|no)       : Whether to include debug info messages. Default = yes");
            Console.WriteLine("         -includeTimeStamp (yes|no)    : Whether to include timeStamp. Default = yes");
            Console.WriteLine("         -includeLineNumber (yes|no)   : Whether to include line number. Default = yes");
            Console.WriteLine("         -saveTo reportDirectory       : The directory that the report will be saved to, if not specified, it will be same as the jobId file location.");
            Console.WriteLine("         -? or -h                      : Display this help message");
        }

        /// <summary>
        /// Uses the same left-to-right scan as the cancel parser and fills the same id-file set;
        /// the remaining options set the format, the output directory and the three log flags.
        /// </summary>
        private void ProcessJobReportArgs()
        {
            if (Args.Length <= 2)
            {
                _showReportUsage = true;
                return;
            }
            for (int i = 2; i < Args.Length; i++)
            {
                if (Args[i].Equals("-file"))
                {
                    if (i + 1 == Args.Length)
                    {
                        throw new ArgumentException("JobId file is not specified with -file option");
                    }
                    string sessionIdFile = Args[++i];
                    if (!File.Exists(sessionIdFile))
                    {
                        throw new ArgumentException("JobId file not found: " + sessionIdFile);
                    }
                    if (!sessionIdFile.EndsWith(".jobId"))
                    {
                        throw new ArgumentException("JobId file must have extension .jobId: " + sessionIdFile);
                    }
                    _useFileOption = true;
                    _sessionIdFiles.Add(sessionIdFile);
                }
                else if (Args[i].Equals("-dir"))
                {
                    if (i + 1 == Args.Length)
                    {
                        throw new ArgumentException("directoryForJobIdFiles file is not specified with -dir option");
                    }
                    string directoryForJobIdFiles = Args[++i];
                    if (!Directory.Exists(directoryForJobIdFiles))
                    {
                        throw new ArgumentException("The directory containing JobId file is not found: " + directoryForJobIdFiles);
                    }
                    _useDirectoryOption = true;
                    // Like cancel, -dir adds every matching file, and repeating -dir collects from
                    // more directories.
                    string[] files = Directory.GetFiles(directoryForJobIdFiles, "*.jobid");
                    foreach (string f in files)
                    {
                        _sessionIdFiles.Add(f);
                    }
                }
                else if (Args[i].Equals("-format"))
                {
                    if (i + 1 == Args.Length)
                    {
                        throw new ArgumentException("report format is not specified");
                    }
                    string format = Args[++i];
                    // "Html", "Text" and the usage's "txt" are accepted, in any case.
                    if (format.Equals("Html", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _reportFormat = JobReportType.Html;
                    }
                    else if (format.Equals("Text", StringComparison.InvariantCultureIgnoreCase) || format.Equals("txt", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _reportFormat = JobReportType.Text;
                    }
                    else
                    {
                        throw new ArgumentException(string.Format("Unkown report format {0}", format));
                    }
                }
                else if (Args[i].Equals("-saveTo"))
                {
                    if (i + 1 == Args.Length)
                    {
                        throw new ArgumentException("Job report saveTo location is not specified");
                    }
                    // The path is stored as given; it is neither checked nor created here, since
                    // ExecuteJobReportCommand creates it later if it is missing.
                    _reportSaveToDirectory = Args[++i];
                }
                else if (Args[i].Equals("-includeDebug"))
                {
                    if (i + 1 == Args.Length)
                    {
                        throw new ArgumentException("Job report includeDebug option value is not specified");
                    }
                    string option = Args[++i];
                    // yes/no values are compared case-insensitively, so "YES" and "No" are
                    // accepted; any other value throws and leads to the usage.
                    if (option.Equals("yes", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _includeDebug = true;
                    }
                    else if (option.Equals("no", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _includeDebug = false;
                    }
                    else
                    {
                        throw new ArgumentException(string.Format("Unkown includeDebug option: {0}, must be 'yes' or 'no'", option));
                    }
                }
                else if (Args[i].Equals("-includeTimeStamp"))
                {
                    if (i + 1 == Args.Length)
                    {
                        throw new ArgumentException("Job report includeTimeStamp option value is not specified");
                    }
                    string option = Args[++i];
                    if (option.Equals("yes", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _includeTimeStamp = true;
                    }
                    else if (option.Equals("no", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _includeTimeStamp = false;
                    }
                    else
                    {
                        throw new ArgumentException(string.Format("Unkown includeTimeStamp option: {0}, must be 'yes' or 'no'", option));
                    }
                }
                else if (Args[i].Equals("-includeLineNumber"))
                {
                    if (i + 1 == Args.Length)
                    {
                        throw new ArgumentException("Job report includeLineNumber option value is not specified");
                    }
                    string option = Args[++i];
                    if (option.Equals("yes", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _includeLineNumber = true;
                    }
                    else if (option.Equals("no", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _includeLineNumber = false;
                    }
                    else
                    {
                        throw new ArgumentException(string.Format("Unkown includeLineNumber option: {0}, must be 'yes' or 'no'", option));
                    }
                }
                else if (Args[i].Equals("-?") || Args[i].Equals("-h"))
                {
                    _showReportUsage = true;
                }
                else
                {
                    throw new ArgumentException("Unknown option", Args[i]);
                }
            }
        }

        /// <summary>
        /// Validates the sources, settles the output directory, then saves one report per id file;
        /// it stops with 1 at the first file that fails.
        /// </summary>
        public int ExecuteJobReportCommand()
        {
            try
            {
                ProcessJobReportArgs();
            }
            catch (Exception e)
            {
                PrintException("Error processing job report command line arguments", e);
                PrintJobReportUsage();
                return 1;
            }
            if (_showReportUsage)
            {
                PrintJobReportUsage();
                return 0;
            }
            if (_useFileOption && _useDirectoryOption)
            {
                Console.WriteLine("-file and -directory options are mutually exclusive, only one option can be used.");
                return 1;
            }
            if (_sessionIdFiles.Count == 0)
            {
                Console.WriteLine("No job id file found");
                return 1;
            }
            // The default comes from whichever path the set yields first; for example,
            // "C:\jobs\a.jobId" gives "C:\jobs".
            if (string.IsNullOrEmpty(_reportSaveToDirectory))
            {
                _reportSaveToDirectory = Path.GetDirectoryName(_sessionIdFiles.First());
            }
            // A bare file name such as "a.jobId" has an empty directory part, which lands here;
            // this throw is outside any catch in this method.
            if (string.IsNullOrEmpty(_reportSaveToDirectory))
            {
                throw new InvalidOperationException("No directory for saving reports");
            }
            if (!Directory.Exists(_reportSaveToDirectory))
            {
                // Creates the directory, including any missing parent directories, so the per-file
                // saves can write into it.
                Directory.CreateDirectory(_reportSaveToDirectory);
            }
            // Each file goes through load, name, save and log; any exception in these steps is
            // handled by the catch below.
            foreach (var sessionIdFile in _sessionIdFiles)
            {
                try
                {
                    LogTimedMessageToConsole("Loading job id from {0} ...", sessionIdFile);
                    string reportFile = MakeReportFileName(sessionIdFile, _reportSaveToDirectory, _reportFormat);
                    LogTimedMessageToConsole(string.Format("Saving Job report to {0}...", reportFile));
                    IPersistableId jobId = LoadNewArchJobId(sessionIdFile);
                    if (jobId == null)
                    {
                        throw new InvalidOperationException("Job ID file failed to load.");
                    }
                    SaveNewArchJobReport(jobId, reportFile, _reportFormat, _includeTimeStamp, _includeDebug, _includeLineNumber);
                    LogTimedMessageToConsole("    Done!");
                }
                catch (Exception e)
                {
                    LogTimedMessageToConsole("Error saving job report: {0}", e.Message);
                    Console.WriteLine(e.StackTrace);
                    if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TESTBENCH_RUN")))
                    {
                        // When the TESTBENCH_RUN environment variable is set, a marker with the
                        // error text and stack trace is written next to the id file; for example,
                        // "C:\jobs\a.jobId" gives "C:\jobs\a.reportFailed".
                        string failedFile = Path.ChangeExtension(sessionIdFile, ".reportFailed");
                        using (var writer = new StreamWriter(failedFile))
                        {
                            writer.Write("Error saving job report: {0}", e.Message);
                            writer.Write(e.StackTrace);
                        }
                    }
                    // Returning on the first failure leaves any later id files without a report.
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads the whole file as the persisted id text and returns null rather than throwing when
        /// it does not parse.
        /// </summary>
        private static IPersistableId LoadNewArchJobId(string jobIdFile)
        {
            using (StreamReader reader = new StreamReader(jobIdFile))
            {
                string id = reader.ReadToEnd();
                IPersistableId jobId;
                // CreateAuto builds a factory whose TryParseId turns the persisted text back into
                // an id.
                var loadSucceeded = InteractionFactory.CreateAuto().TryParseId(id, out jobId);
                return loadSucceeded ? jobId : null;
            }
        }

        /// <summary>
        /// The interaction client for the job is used as a log-access client, and the format picks
        /// between saving an HTML log and saving a text log.
        /// </summary>
        private static void SaveNewArchJobReport(IPersistableId jobId, string reportFilePath, JobReportType reportFormat,
            bool timeStamps, bool debug, bool lineNumbers)
        {
            var interactionClient = jobId.ResumeInteraction();
            // This is a direct cast, so a client that lacks ILogAccessClientAdvanced throws
            // InvalidCastException, which the report loop catches.
            var logAccessClient = (ILogAccessClientAdvanced)interactionClient;
            if (reportFormat == JobReportType.Html)
            {
                logAccessClient.SaveHtmlLog(reportFilePath, debug, timeStamps, lineNumbers);
            }
            else
            {
                logAccessClient.SaveTextLog(reportFilePath, debug, timeStamps, lineNumbers);
            }
        }

        /// <summary>
        /// Keeps the id file's base name and sets the extension from the format; for example,
        /// "C:\jobs\a.jobId" with HTML and "D:\out" gives "D:\out\a.html".
        /// </summary>
        private static string MakeReportFileName(string idFile, string reportSaveToDirectory, JobReportType reportFormat)
        {
            string name = Path.GetFileNameWithoutExtension(idFile);
            name = name + ((reportFormat == JobReportType.Html) ? ".html" : ".txt");
            return Path.Combine(reportSaveToDirectory, name);
        }

        #endregion

        #region JobList

        /// <summary>
        /// Lists the jobs known to the configuration services for the chosen architecture, either
        /// as persisted ids or with details, and returns 0 once the arguments parse.
        /// </summary>
        private int ExecuteJobListCommand()
        {
            try
            {
                ProcessJobListArgs();
            }
            catch (Exception e)
            {
                PrintException("Error processing job list command line arguments", e);
                PrintJobListUsage();
                return 1;
            }
            if (_showListUsage)
            {
                PrintJobListUsage();
                return 0;
            }
            var cfg = GetConfigurationServicesAdvancedBasedOnArch(_listArch);
            // Without -info, each job prints as a blank line followed by its persisted id text.
            if (!_listInfo)
            {
                ReadOnlyCollection<IPersistableId> allJobs = cfg.GetAllJobs();
                if (allJobs.Count == 0)
                {
                    Console.WriteLine("No jobs found.");
                }
                foreach (var jobId in allJobs)
                {
                    Console.WriteLine();
                    Console.WriteLine(jobId.ToPersistableFormat());
                }
            }
            else
            {
                ReadOnlyCollection<IJobInformation> allJobInformation = cfg.GetAllJobInformation();
                if (allJobInformation.Count == 0)
                {
                    Console.WriteLine("No jobs found.");
                }
                foreach (var jobInformation in allJobInformation)
                {
                    Console.WriteLine("\n{0} [{1}]", jobInformation.Name, jobInformation.Owner);
                    Console.WriteLine("   Queue: {0} [{1},{2}]", jobInformation.Queue, jobInformation.ClusterConfiguration, jobInformation.ClusterQueue);
                    // "g" gives the short date and short time in the current culture.
                    Console.WriteLine("   Submitted: {0}", jobInformation.SubmitTime.ToString("g", DateTimeFormatInfo.CurrentInfo));
                    Console.WriteLine("\n{0}", jobInformation.Id.ToPersistableFormat());
                }
            }
            return 0;
        }

        private void PrintJobListUsage()
        {
            Console.WriteLine("   rsm job list [-info]");
            Console.WriteLine("      Where");
            Console.WriteLine("         -info: List additional Job information.");
            AddArchUsage();
        }

        /// <summary>
        /// Options are optional here, so with none the defaults are kept: no info and the default
        /// architecture.
        /// </summary>
        private void ProcessJobListArgs()
        {
            if (Args.Length <= 2)
            {
                return;
            }
            for (int i = 2; i < Args.Length; ++i)
            {
                if (Args[i].Equals("-arch"))
                {
                    // The architecture name is matched case-insensitively; a trailing -arch or an
                    // unknown name throws, which leads to the usage; Portal is refused here
                    // because it would need more settings.
                    this._listArch = (TargetArchitecture)Enum.Parse(typeof(TargetArchitecture), Args[++i], true);
                    if (this._listArch == TargetArchitecture.Portal)
                    {
                        throw new NotImplementedException("Portal not implemented.  Need more arguments.");
                    }
                }
                else if (Args[i].Equals("-info"))
                {
                    this._listInfo = true;
                }
                else if (Args[i].Equals("-h") || Args[i].Equals("-?"))
                {
                    this._showListUsage = true;
                }
                else
                {
                    throw new ArgumentException("Unknown option", Args[i]);
                }
            }
        }

        /// <summary>
        /// Maps three architectures to their factory methods; any other value, including Portal,
        /// throws NotSupportedException.
        /// </summary>
        private static IConfigurationServicesAdvanced GetConfigurationServicesAdvancedBasedOnArch(TargetArchitecture arch)
        {
            if (arch == TargetArchitecture.Native)
            {
                return ConfigurationServicesAdvanced.CreateNative() as IConfigurationServicesAdvanced;
            }
            if (arch == TargetArchitecture.XmlRpc)
            {
                return ConfigurationServicesAdvanced.CreateXmlRpcLocalhostDefault() as IConfigurationServicesAdvanced;
            }
            if (arch == TargetArchitecture.XmlRpcInProc)
            {
                return ConfigurationServicesAdvanced.CreateXmlRpcInProcess() as IConfigurationServicesAdvanced;
            }
            // This throw happens outside the argument-parsing try blocks, so callers do not turn
            // it into the usage.
            throw new NotSupportedException();
        }

        #endregion

        #region JobStatus

        /// <summary>
        /// For each job, resumes its interaction, queries the status synchronously and prints the
        /// id followed by a status line.
        /// </summary>
        private int ExecuteJobStatusCommand()
        {
            try
            {
                ProcessJobStatusArgs();
            }
            catch (Exception e)
            {
                PrintException("Error processing job status command arguments", e);
                PrintJobStatusUsage();
                return 1;
            }
            // The status parser sets the same help flag that list uses.
            if (_showListUsage)
            {
                PrintJobStatusUsage();
                return 0;
            }
            var cfg = GetConfigurationServicesAdvancedBasedOnArch(_listArch);
            ReadOnlyCollection<IPersistableId> allJobs = cfg.GetAllJobs();
            if (allJobs.Count == 0)
            {
                Console.WriteLine("No jobs found.");
            }
            foreach (var jobId in allJobs)
            {
                var interactionClient = jobId.ResumeInteraction();
                // This runs one status query per job, one job after another, so the total time
                // grows with the number of jobs.
                string statusAsString = JobStatusToString(interactionClient.QueryStatusAndWait());
                Console.WriteLine();
                Console.WriteLine(jobId.ToPersistableFormat());
                Console.WriteLine("Status: {0}", statusAsString);
            }
            return 0;
        }

        /// <summary>
        /// Picks the first state that holds: missing, active, then, for terminal jobs, successful,
        /// failed or aborted; the released suffix is added in every case, for example "Aborted
        /// [Released]".
        /// </summary>
        private string JobStatusToString(IJobStatus jobStatus)
        {
            string str;
            // A job that does not exist is labelled "Not Found" before any other flag is read.
            if (!jobStatus.Exists)
            {
                str = SystemMessage.Format("Not Found");
            }
            else
            {
                if (jobStatus.IsActive)
                {
                    str = SystemMessage.Format("Active");
                }
                else if (jobStatus.IsTerminal)
                {
                    if (jobStatus.Successful)
                    {
                        str = SystemMessage.Format("Finished");
                    }
                    else
                    {
                        if (jobStatus.Failed)
                        {
                            str = SystemMessage.Format("Failed");
                        }
                        else
                        {
                            if (jobStatus.Aborted)
                            {
                                str = SystemMessage.Format("Aborted");
                            }
                            else
                            {
                                str = SystemMessage.Format("Invalid Terminal State");
                            }
                        }
                    }
                }
                else
                {
                    str = SystemMessage.Format("Invalid Job State");
                }
            }
            // Applied after the main label, even for "Not Found" or an invalid state.
            if (jobStatus.IsReleased)
            {
                str += SystemMessage.Format(" [Released]");
            }
            return str;
        }

        private void PrintJobStatusUsage()
        {
            Console.WriteLine("   rsm job status");
            AddArchUsage();
        }

        private void ProcessJobStatusArgs()
        {
            if (Args.Length <= 2)
            {
                return;
            }
            for (int i = 2; i < Args.Length; ++i)
            {
                if (Args[i].Equals("-arch"))
                {
                    this._listArch = (TargetArchitecture)Enum.Parse(typeof(TargetArchitecture), Args[++i], true);
                    if (this._listArch == TargetArchitecture.Portal)
                    {
                        throw new NotImplementedException("Portal not implemented.  Need more arguments.");
                    }
                }
                else if (Args[i].Equals("-h") || Args[i].Equals("-?"))
                {
                    this._showListUsage = true;
                }
                else
                {
                    throw new ArgumentException("Unknown option", Args[i]);
                }
            }
        }

        #endregion

        #region JobRelease

        /// <summary>
        /// Releases every job for the chosen architecture, returning 0 when no jobs are found and
        /// when the releases are done.
        /// </summary>
        private int ExecuteJobReleaseCommand()
        {
            try
            {
                // A help flag makes the parser return false, so asking for help prints the usage
                // and exits with 1.
                if (!this.ProcessJobReleaseArgs())
                {
                    this.PrintJobReleaseUsage();
                    return 1;
                }
            }
            catch (Exception ex)
            {
                PrintException("Error processing job deleteAll command line arguments", ex);
                this.PrintJobReleaseUsage();
                return 1;
            }
            var cfg = GetConfigurationServicesAdvancedBasedOnArch(this._listArch);
            ReadOnlyCollection<IPersistableId> allJobs = cfg.GetAllJobs();
            if (allJobs.Count == 0)
            {
                Console.WriteLine("No jobs found.");
                return 0;
            }
            var interactionFactory = InteractionFactory.CreateAuto();
            // The first job is resumed and released on its own, before the list is read again.
            IInteractionClientAdvanced ica = (IInteractionClientAdvanced)interactionFactory.ResumeInteraction(allJobs[0]);
            ica.ReleaseAndWait(true);

            // The list is fetched again after that first release, so the loop releases the jobs
            // that remain at that point.
            allJobs = cfg.GetAllJobs();
            foreach (var jobId in allJobs)
            {
                ica = (IInteractionClientAdvanced)interactionFactory.ResumeInteraction(jobId);
                ica.ReleaseAndWait(true);
            }
            return 0;
        }

        /// <summary>
        /// Returns true to proceed or false when help is requested; with no options, the loop does
        /// not run and the default architecture is used.
        /// </summary>
        private bool ProcessJobReleaseArgs()
        {
            for (int i = 2; i < Args.Length; ++i)
            {
                if (Args[i].Equals("-arch"))
                {
                    this._listArch = (TargetArchitecture)Enum.Parse(typeof(TargetArchitecture), Args[++i], true);
                    if (this._listArch == TargetArchitecture.Portal)
                    {
                        throw new NotImplementedException("Portal not implemented.  Need more arguments.");
                    }
                }
                else if (Args[i].Equals("-h") || Args[i].Equals("-?"))
                {
                    // This returns immediately, so any options after the help flag are not parsed.
                    return false;
                }
                else
                {
                    throw new ArgumentException("Unknown option", Args[i]);
                }
            }
            return true;
        }

        private void PrintJobReleaseUsage()
        {
            Console.WriteLine("   rsm job deleteAll");
            AddArchUsage();
        }

        #endregion
    }
}
