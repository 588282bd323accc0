/*
 * Parses command-line flags, turns them into a list of test jobs, submits each job through its own
 * MockSolverTestingClient, then waits on every job and reports the result. Control runs from Main
 * through Initialize, which installs the assembly resolver and crash handler, into SubMain.
 * SubMain calls CheckArgs, then CreateJobsFromFlags (or SetupGroupJobs for a named group), then
 * SubmitJobs, then WaitOnJobResults. The static flag lists are built once in the static
 * constructor and read by flag name after CheckArgs has run. The process returns 0 on success or
 * preview, 1 on bad arguments or a failed test, and 2 when building the job list throws.
 */
namespace Melmedex.Rsm.TestingClient
{
    using Melmedex.Rsm.Arc.Core;
    using Melmedex.Rsm.Client.Common;
    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.GeneralUtilities;
    using Melmedex.Rsm.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.CompilerServices;
    internal class Program
    {
        /// <summary>
        /// Action, timing and exit-code triples used for every group whose name contains BASIC.
        /// </summary>
        private static readonly List<Tuple<TestJobAction, TestJobActionTiming, int>> Standard5;
        /// <summary>
        /// Action, timing and exit-code triples added for a group whose name contains both CANCEL
        /// and ALLTIMING.
        /// </summary>
        private static readonly List<Tuple<TestJobAction, TestJobActionTiming, int>> Cancel3;
        /// <summary>
        /// Shown in the usage text and used as the first word of the command line WriteMessage
        /// prints to rerun a job.
        /// </summary>
        private static readonly string ExecutableName;
        /// <summary>
        /// Flags accepted in both modes: queue, cores, sleep, verbose and preview.
        /// </summary>
        private static readonly List<CommandLineFlag> CommonUsageList;
        /// <summary>
        /// Two alternative flag sets. Index 0 holds the group flag and index 1 the individual job
        /// options. CreateJobsFromFlags reads them by index, so their order matters.
        /// </summary>
        private static readonly List<CommandLineFlag>[] ArgumentLists;

        // Commandline flags
        private const string QueueFlag = "-queue";
        /// <summary>
        /// Each constant is both registered in the static constructor and written out by
        /// WriteMessage when it rebuilds a command line, so renaming one changes both.
        /// </summary>
        private const string CoresFlag = "-numCores";
        private const string GroupFlag = "-group";
        private const string ActionFlag = "-action";
        private const string TimingFlag = "-timing";
        private const string ExitcodeFlag = "-exitcode";
        private const string CleanupFlag = "-cleanup";
        private const string InputFileSizeFlag = "-ifsize";
        private const string OutputFileSizeFlag = "-ofsize";
        private const string InputFileFilterFlag = "-iffilter";
        private const string OutputFileFilterFlag = "-offilter";
        private const string InputFileCreationFlag = "-ifcreate";
        private const string OutputFileCreationFlag = "-ofcreate";
        private const string ClientSleepFlag = "-sleep";
        private const string VerboseFlag = "-verbose";
        private const string PreviewFlag = "-preview";

        [STAThread]
        private static int Main(string[] args)
        {
            // Initialize must finish before SubMain is compiled. Types from the resolved
            // assemblies are only referenced inside SubMain, so they load after the resolver is
            // hooked up.
            Initialize();
            return SubMain(args);
        }

        /// <summary>
        /// NoInlining keeps this body out of Main.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Initialize()
        {
            // if loading rsm assemblies fails, it is probably because the Rsm folder is not in the path
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.LoadFromRsmFolder;
            // Reports any exception that escapes every handler, on any thread, to standard error.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// NoInlining stops SubMain from being merged into Main, where its assembly references
        /// could be resolved before Initialize runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int SubMain(string[] args)
        {
            // Each entry holds the queue name, the client directory and the job settings.
            List<Tuple<string, string, TestJobController>> jobsToRun;

            try
            {
                // CheckArgs receives PrintUsage as a callback. A false result means the arguments
                // were rejected, and the process returns 1.
                if (!CommandLineUtilities.CheckArgs(args, CommonUsageList, PrintUsage, ArgumentLists)) return 1;

                // CreateJobsFromFlags only ever returns true, so exit code 2 comes from an
                // exception caught below.
                if (!CreateJobsFromFlags(out jobsToRun)) return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                // The full stack trace is printed only when development functionality is enabled;
                // otherwise only the message is printed.
                if (ApplicationConfiguration.EnableDevelopmentFunctionality)
                    Console.Error.WriteLine(e.ToFullStackTrace());
                return 2;
            }

            // First cannot miss here, because both switches are registered in the static
            // constructor.
            bool verbose = CommonUsageList.First(x => x.Flag == VerboseFlag).Set;
            bool preview = CommonUsageList.First(x => x.Flag == PreviewFlag).Set;

            bool failed;

            // Jobs submitted before an exception are still returned, and failed is set to true.
            var results = SubmitJobs(jobsToRun, verbose, preview, out failed);

            // In preview mode no clients were created, so there is nothing to wait on.
            if (preview) return 0;

            // The submission failure flag is passed in so it survives. Jobs that did get submitted
            // are still awaited and their clients disposed.
            failed = WaitOnJobResults(results, failed);

            if (failed)
            {
                Console.Error.WriteLine();
                Console.Error.WriteLine("++++++++++++ TEST FAILURE +++++++++++++");
                return 1;
            }

            Console.WriteLine();
            Console.WriteLine("============ TEST SUCCESS =============");
            return 0;
        }

        /// <summary>
        /// Returns one entry per submitted job: the client, its async handle, the queue and the
        /// controller.
        /// </summary>
        private static List<Tuple<MockSolverTestingClient, ITestingClientAsyncResult, string, TestJobController>>
            SubmitJobs(List<Tuple<string, string, TestJobController>> jobsToRun, bool verbose, bool preview, out bool failed)
        {
            List<Tuple<MockSolverTestingClient, ITestingClientAsyncResult, string, TestJobController>> results
                = new List<Tuple<MockSolverTestingClient, ITestingClientAsyncResult, string, TestJobController>>();
            failed = false;
            int counter = 0;
            try
            {
                // Read once and applied to every client created below.
                int sleepTime = CommonUsageList.First(x => x.Flag == ClientSleepFlag).GetValueOfType<int>();

                foreach (var entry in jobsToRun)
                {
                    Console.WriteLine();
                    // The pre-increment numbers jobs from 1. The full description is always
                    // printed, and the command line only with verbose.
                    WriteMessage(entry.Item1, entry.Item3, "Submitting Job " + ++counter, false, true, verbose);
                    if (!preview)
                    {
                        // Each job gets its own client, kept in the result so WaitOnJobResults can
                        // dispose it later.
                        MockSolverTestingClient client = new MockSolverTestingClient
                        {
                            ClientSleepTimeAfterAction = sleepTime
                        };
                        // Starts the job and returns a handle that WaitOnJobResults blocks on
                        // through WaitForCompletion.
                        var result = client.BasicTestAsync(entry.Item1, entry.Item2, entry.Item3);
                        results.Add(new Tuple<MockSolverTestingClient, ITestingClientAsyncResult, string, TestJobController>(client, result, entry.Item1, entry.Item3));
                    }
                }
                Console.WriteLine();
                Console.WriteLine(preview ? "============ JOB PREVIEW ONLY ==============" : "============ ALL JOB SUBMISSIONS COMPLETE ==============");
            }
            catch (Exception e)
            {
                // An exception ends the loop, so the remaining jobs are never submitted.
                failed = true;
                Console.Error.WriteLine(e.ToFullStackTrace());
                Console.WriteLine();
                Console.WriteLine("============ A JOB FAILED TO SUBMIT SUCCESSFULLY ==============");
            }
            return results;
        }

        /// <summary>
        /// Blocks on each job in submission order. It returns true when either the incoming flag or
        /// any job failed.
        /// </summary>
        private static bool WaitOnJobResults(List<Tuple<MockSolverTestingClient, ITestingClientAsyncResult, string, TestJobController>> results, bool failed)
        {
            int counter = 0;
            foreach (var result in results)
            {
                TestJobController controller = result.Item4;
                string queue = result.Item3;
                MockSolverTestingClient client = result.Item1;
                Console.WriteLine();
                WriteMessage(queue, controller, "Waiting on Job " + ++counter, true, false, false);
                try
                {
                    // When validation fails, the job's messages go to standard error, followed by
                    // the full description and a command line that reruns this single job.
                    if (!result.Item2.WaitForCompletion())
                    {
                        failed = true;
                        foreach (var error in result.Item2.Messages)
                        {
                            Console.Error.WriteLine(error);
                        }
                        WriteMessage(queue, controller, "FAILED to validate Job " + counter, true, true, true);
                        // The continue still runs the finally block, so the client is disposed.
                        continue;
                    }

                    // Messages from successful jobs are shown only in development mode or when
                    // there is a single job, which keeps multi-job output short.
                    if (ApplicationConfiguration.EnableDevelopmentFunctionality || results.Count <= 1)
                    {
                        foreach (var message in result.Item2.Messages)
                        {
                            Console.WriteLine(message);
                        }
                    }
                    WriteMessage(queue, controller, "Successfully validated Job " + counter, true, false, false);
                }
                catch (Exception e)
                {
                    // An exception marks the run as failed, but the loop goes on to the next job.
                    failed = true;
                    Console.Error.WriteLine(e.ToFullStackTrace());
                }
                finally
                {
                    // Every client is disposed, whether its job passed, failed or threw.
                    client.Dispose();
                }
            }
            return failed;
        }

        /// <summary>
        /// Registered in Initialize. It only writes to standard error and does not change the exit
        /// code.
        /// </summary>
        public static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var message = string.Format("An Unhandled Exception has occurred");
            Console.Error.WriteLine(message);
            // ExceptionObject is cast directly to Exception.
            var exceptionToString = Diagnostics.FullExceptionTrace((Exception)e.ExceptionObject);
            Console.Error.WriteLine(exceptionToString);
        }

        /// <summary>
        /// Writes a timestamped line, optionally followed by the job's settings and a command line
        /// that would recreate the same job through the individual option flags.
        /// </summary>
        private static void WriteMessage(string queue, TestJobController controller, string message, bool prefixAlert, bool appendFullDescription, bool appendCommandLine)
        {
            int inSmall, inMedium, inLarge;
            // Each size label is derived from the handler's counts of additional files: Large if
            // any large file exists, else Medium if any medium file exists, else Small. For
            // example, large 0 and medium 2 gives Medium.
            MockSolverTestingClient.GetAdditionalFileSizeNumbers(controller.InputFileHandler, out inSmall, out inMedium, out inLarge);
            int outSmall, outMedium, outLarge;
            MockSolverTestingClient.GetAdditionalFileSizeNumbers(controller.OutputFileHandler, out outSmall, out outMedium, out outLarge);
            var inSize = inLarge > 0 ? "Large" : inMedium > 0 ? "Medium" : "Small";
            var outSize = outLarge > 0 ? "Large" : outMedium > 0 ? "Medium" : "Small";

            // The placeholders exist only when appendFullDescription is true. Otherwise the format
            // string has none, and String.Format ignores the unused arguments.
            Console.WriteLine(DateTime.Now.ToString("[MM/dd/yy HH:mm:ss] ") + (prefixAlert ? "**** " : "") + message +
                              (appendFullDescription ? " -- [Action={0}, ActionTiming={1}, ExitCode={2}, Cores={3}, InputSize={4}, InputFilter={5}, InputFlag={6}, OutputSize={7}, OutputFilter={8}, OutputFlag={9}] -- to RSM Queue {10}" : ""),
                              controller.RuntimeOption, controller.TimingOption, controller.ExitCode, controller.NumberOfCores,
                              inSize, controller.InputFileHandler.Filtering, controller.InputFileHandler.OtherFlags,
                              outSize, controller.OutputFileHandler.Filtering, controller.OutputFileHandler.OtherFlags,
                              queue);
            if (appendCommandLine)
            {

                // Group jobs are also printed with the individual option flags, so any job can be
                // rerun on its own. The sizes are written as the derived labels, not as exact file
                // counts.
                ConvertibleList list = new ConvertibleList
            {
                ExecutableName,
                QueueFlag, queue,
                CoresFlag, controller.NumberOfCores.ToString(CultureInfo.InvariantCulture),
                ActionFlag, controller.RuntimeOption.ToString(),
                TimingFlag, controller.TimingOption.ToString(),
                CleanupFlag, controller.CleanupOption.ToString(),
                ExitcodeFlag, controller.ExitCode.ToString(CultureInfo.InvariantCulture),
                InputFileSizeFlag, inSize,
                InputFileCreationFlag, controller.InputFileHandler.OtherFlags.ToString(),
                InputFileFilterFlag, controller.InputFileHandler.Filtering.ToString(),
                OutputFileSizeFlag, outSize,
                OutputFileCreationFlag, controller.OutputFileHandler.OtherFlags.ToString(),
                OutputFileFilterFlag, controller.OutputFileHandler.Filtering.ToString()
            };
                Console.WriteLine(list.GetQuotedStringForArgumentsWithSpaces("\""));
            }
        }

        private static void PrintUsage()
        {
            // Passes both flag sets to the generic usage printer, which lays them out as
            // alternatives next to the common flags.
            string description = "SydeTor allows you to submit MockSolver server tests from the command line.";
            CommandLineUtilities.PrintUsageGeneric(description, ExecutableName,
                CommonUsageList, ArgumentLists);
        }

        /// <summary>
        /// Expands the flag values into the cross product of all listed options, adding one entry
        /// per combination to jobsToRun.
        /// </summary>
        private static bool CreateJobsFromFlags(out List<Tuple<string, string, TestJobController>> jobsToRun)
        {
            jobsToRun = new List<Tuple<string, string, TestJobController>>();

            // Every job records the current working directory as its client directory.
            string clientDirectory = Environment.CurrentDirectory;

            List<string> queues = CommonUsageList.First(x => x.Flag == QueueFlag).GetListOfType<string>();

            List<int> coreNumbers = CommonUsageList.First(x => x.Flag == CoresFlag).GetListOfType<int>();

            // When the group flag is set, the individual job options in ArgumentLists[1] are never
            // read.
            bool isGroup = ArgumentLists[0].First(x => x.Flag == GroupFlag).Set;
            string group = null;
            if (isGroup)
            {
                group = ArgumentLists[0].First(x => x.Flag == GroupFlag).GetValueOfType<string>();
            }

            // The outer loops pair each core count with each queue. For example, -numCores 1,2
            // with -queue a,b gives four pairs, and each pair is expanded further below.
            foreach (var numCore in coreNumbers)
            {
                foreach (var queue in queues)
                {
                    if (isGroup)
                    {
                        SetupGroupJobs(jobsToRun, group, numCore, queue, clientDirectory);
                        continue;
                    }

                    // These values do not change between iterations; they are re-read for each
                    // core and queue pair.
                    TestJobAction runtimeChosen = ArgumentLists[1].First(x => x.Flag == ActionFlag).GetValueOfType<TestJobAction>();

                    TestJobActionTiming timingChosen = ArgumentLists[1].First(x => x.Flag == TimingFlag).GetValueOfType<TestJobActionTiming>();

                    TestJobCleanupOption cleanup = ArgumentLists[1].First(x => x.Flag == CleanupFlag).GetValueOfType<TestJobCleanupOption>();

                    List<TestJobFileSize> inputSizes = ArgumentLists[1].First(x => x.Flag == InputFileSizeFlag).GetListOfType<TestJobFileSize>();

                    List<TestJobFileSize> outputSizes = ArgumentLists[1].First(x => x.Flag == OutputFileSizeFlag).GetListOfType<TestJobFileSize>();

                    List<TestJobFileFiltering> inputFilters = ArgumentLists[1].First(x => x.Flag == InputFileFilterFlag).GetListOfType<TestJobFileFiltering>();

                    List<TestJobFileFiltering> outputFilters = ArgumentLists[1].First(x => x.Flag == OutputFileFilterFlag).GetListOfType<TestJobFileFiltering>();

                    // The listed creation flags are OR-ed into one value, so A,B gives a single
                    // job with A|B rather than two jobs. An empty list gives None.
                    var inputCreation =
                        ArgumentLists[1].First(x => x.Flag == InputFileCreationFlag)
                        .GetListOfType<TestJobFileCreationFlags>().Aggregate(
                        TestJobFileCreationFlags.None, (current, fileFlag) => current | fileFlag);

                    var outputCreation =
                        ArgumentLists[1].First(x => x.Flag == OutputFileCreationFlag)
                        .GetListOfType<TestJobFileCreationFlags>().Aggregate(
                        TestJobFileCreationFlags.None, (current, fileFlag) => current | fileFlag);

                    List<int> exitCodes = ArgumentLists[1].First(x => x.Flag == ExitcodeFlag).GetListOfType<int>();

                    // The five nested loops multiply the counts. For example, 2 input sizes, 1
                    // output size, 3 input filters, 1 output filter and 2 exit codes give 12 jobs
                    // for each core and queue pair.
                    foreach (var inputSize in inputSizes)
                    {
                        foreach (var outputSize in outputSizes)
                        {
                            foreach (var inputFilter in inputFilters)
                            {
                                foreach (var outputFilter in outputFilters)
                                {
                                    foreach (var exitCode in exitCodes)
                                    {
                                        // Fresh handlers are created for each job, so no two
                                        // controllers share a handler instance.
                                        TestFileHandler inputCreate = new TestFileHandler(inputSize, inputCreation, inputFilter);
                                        TestFileHandler outputCreate = new TestFileHandler(outputSize, outputCreation, outputFilter);
                                        TestJobController controller = new TestJobController(numCore, exitCode, inputCreate, outputCreate, runtimeChosen, timingChosen, cleanup);
                                        jobsToRun.Add(new Tuple<string, string, TestJobController>(queue, clientDirectory, controller));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Matches the group name by upper-cased substring, so any casing and any name containing
        /// the keywords is accepted.
        /// </summary>
        private static void SetupGroupJobs(List<Tuple<string, string, TestJobController>> jobsToRun, string group, int numCore, string queue, string clientDirectory)
        {
            // BasicAllFilters contains ALLFILTER, so it selects the all-filter variant just as
            // CancelAllTimingAllFilter does.
            bool allFilter = group.ToUpperInvariant().Contains("ALLFILTER");

            // Without allFilter, the loop stops after the first value Enum.GetValues returns,
            // which is the lowest underlying value.
            foreach (TestJobFileFiltering value in Enum.GetValues(typeof(TestJobFileFiltering)))
            {
                // A small input handler with no creation flags, used as both the input and the
                // output handler of every group job.
                TestFileHandler inputCreate = new TestFileHandler(TestJobFileSize.Small, TestJobFileCreationFlags.None, value);
                // to make things easier, basic and cancel don't use File Transfer, so we can just test the runtime action/settings with one file since the test is for action or timing
                if (group.ToUpperInvariant().Contains("BASIC"))
                {
                    foreach (var action in Standard5)
                    {
                        TestJobController controller = new TestJobController(numCore, action.Item3, inputCreate, inputCreate,
                        action.Item1, action.Item2, TestJobCleanupOption.Always);
                        jobsToRun.Add(new Tuple<string, string, TestJobController>(queue, clientDirectory, controller));
                    }
                    // Without allFilter, only the first filter value is used.
                    if (!allFilter)
                    {
                        break;
                    }
                    continue;
                }
                // Both keywords are required. A name that matches neither branch adds no jobs.
                if (group.ToUpperInvariant().Contains("CANCEL") && group.ToUpperInvariant().Contains("ALLTIMING"))
                {
                    foreach (var action in Cancel3)
                    {
                        TestJobController controller = new TestJobController(numCore, action.Item3, inputCreate, inputCreate,
                        action.Item1, action.Item2, TestJobCleanupOption.Always);
                        jobsToRun.Add(new Tuple<string, string, TestJobController>(queue, clientDirectory, controller));
                    }
                }
                if (!allFilter)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the job tables and flag definitions before Main runs.
        /// </summary>
        static Program()
        {
            // Each entry is action, timing and mock solver exit code. The last entry repeats
            // None with exit code 7, which the exit code flag description says makes the job
            // fail.
            Standard5 = new List<Tuple<TestJobAction, TestJobActionTiming, int>>
            {
                new Tuple<TestJobAction, TestJobActionTiming, int>(TestJobAction.None, default(TestJobActionTiming), 0),
                new Tuple<TestJobAction, TestJobActionTiming, int>(TestJobAction.Inquire, TestJobActionTiming.AfterRunning, 0),
                new Tuple<TestJobAction, TestJobActionTiming, int>(TestJobAction.Abort, TestJobActionTiming.AfterRunning, 0),
                new Tuple<TestJobAction, TestJobActionTiming, int>(TestJobAction.Interrupt, TestJobActionTiming.AfterRunning, 0),
                new Tuple<TestJobAction, TestJobActionTiming, int>(TestJobAction.None, default(TestJobActionTiming), 7)
            };
            // These entries cover Abort at the DuringSubmit, AfterSubmit and AfterPending timings. The
            // AfterRunning timing is already covered by Standard5.
            Cancel3 = new List<Tuple<TestJobAction, TestJobActionTiming, int>>
            {
                new Tuple<TestJobAction, TestJobActionTiming, int>(TestJobAction.Abort, TestJobActionTiming.DuringSubmit, 0),
                new Tuple<TestJobAction, TestJobActionTiming, int>(TestJobAction.Abort, TestJobActionTiming.AfterSubmit, 0),
                new Tuple<TestJobAction, TestJobActionTiming, int>(TestJobAction.Abort, TestJobActionTiming.AfterPending, 0)
            };
            // The executable name depends on the operating system.
            ExecutableName = PlatformHelper.IsOnWindows ? "SydeTor.exe" : "rsmtestingclient";
            List<CommandLineFlag> commonFlags = new List<CommandLineFlag>();
            // The queue is required and takes a comma-separated list with no default.
            commonFlags.Add(new CommandLineFlag(QueueFlag, "RSMQueue", true, "Any valid RSM queue name",
                "", typeof(List<string>), ',', null));
            // Optional comma-separated core counts, defaulting to 1.
            commonFlags.Add(new CommandLineFlag(CoresFlag, "numCores", false,
                "Number of cores for each job", "", typeof(List<int>), ',', new List<object> { 1 }));
            // Optional sleep time in milliseconds, defaulting to 0.
            commonFlags.Add(new CommandLineFlag(ClientSleepFlag, "sleepTime", false,
                "Sleep time in milliseconds", "After the job performs its action, it will sleep for this time" +
                " before calling status again and trying to finalize the job.", typeof(int), default(char?), 0));
            // Verbose and preview use the two-argument constructor, so each is a plain switch read
            // through Set.
            commonFlags.Add(new CommandLineFlag(VerboseFlag, "Trigger output of additional debugging information"));
            commonFlags.Add(new CommandLineFlag(PreviewFlag, "Force client to display jobs but not submit anything"));
            CommonUsageList = commonFlags;
            // Index 0 is the group mode and index 1 the individual job mode, matching how
            // CreateJobsFromFlags reads them.
            ArgumentLists = new List<CommandLineFlag>[2];
            ArgumentLists[0] = new List<CommandLineFlag>
        {
            new CommandLineFlag(GroupFlag, "groupName", true, "Basic | BasicAllFilters | CancelAllTiming | CancelAllTimingAllFilter",
                "Pre-defined test group name", typeof(string), null, null)
        };
            var jobOptionFlags = new List<CommandLineFlag>();
            // The help text lists the enum's names joined by " | ", so it follows any change to
            // the enum.
            jobOptionFlags.Add(new CommandLineFlag(ActionFlag, "jobAction", true, string.Join(" | ", Enum.GetNames(typeof(TestJobAction))),
                "The special action to be performed for this job", typeof(TestJobAction), default(char?), TestJobAction.None));
            jobOptionFlags.Add(new CommandLineFlag(TimingFlag, "actionTiming", true, string.Join(" | ", Enum.GetNames(typeof(TestJobActionTiming))),
                "The timing of the defined action", typeof(TestJobActionTiming), default(char?), default(TestJobActionTiming)));
            jobOptionFlags.Add(new CommandLineFlag(ExitcodeFlag, "exitCode", false, "Number from 0 to 255",
                "Exitcode for the mocksolver, job will fail when this is non-zero", typeof(List<int>), ',', new List<object> { 0 }));
            jobOptionFlags.Add(new CommandLineFlag(CleanupFlag, "cleanup", false, string.Join(" | ", Enum.GetNames(typeof(TestJobCleanupOption))),
                "The cleanup option for the job", typeof(TestJobCleanupOption), default(char?), TestJobCleanupOption.Always));
            jobOptionFlags.Add(new CommandLineFlag(InputFileSizeFlag, "inputFileSize", false, string.Join(" | ", Enum.GetNames(typeof(TestJobFileSize))),
                "The size of input files used for testing", typeof(List<TestJobFileSize>), ',', new List<object> { TestJobFileSize.Small }));
            jobOptionFlags.Add(new CommandLineFlag(OutputFileSizeFlag, "outputFileSize", false, string.Join(" | ", Enum.GetNames(typeof(TestJobFileSize))),
                "The size of output files used for testing", typeof(List<TestJobFileSize>), ',', new List<object> { TestJobFileSize.Small }));
            jobOptionFlags.Add(new CommandLineFlag(InputFileFilterFlag, "inputFileFilter", false, string.Join(" | ", Enum.GetNames(typeof(TestJobFileFiltering))),
                "The filter type used for transferring input files", typeof(List<TestJobFileFiltering>), ',', new List<object> { TestJobFileFiltering.Automatic }));
            jobOptionFlags.Add(new CommandLineFlag(OutputFileFilterFlag, "outputFileFilter", false, string.Join(" | ", Enum.GetNames(typeof(TestJobFileFiltering))),
                "The filter type used for transferring output files", typeof(List<TestJobFileFiltering>), ',', new List<object> { TestJobFileFiltering.Automatic }));
            jobOptionFlags.Add(new CommandLineFlag(InputFileCreationFlag, "inputFileCreation", false, string.Join(" | ", Enum.GetNames(typeof(TestJobFileCreationFlags))),
                "The flags that can be combined to create testing input files", typeof(List<TestJobFileCreationFlags>), ',', new List<object> { TestJobFileCreationFlags.None }));
            jobOptionFlags.Add(new CommandLineFlag(OutputFileCreationFlag, "outputFileCreation", false, string.Join(" | ", Enum.GetNames(typeof(TestJobFileCreationFlags))),
                "The flags that can be combined to create testing output files", typeof(List<TestJobFileCreationFlags>), ',', new List<object> { TestJobFileCreationFlags.None }));
            ArgumentLists[1] = jobOptionFlags;
        }
    }
}
