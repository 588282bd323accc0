using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Rsm.Client.CommandsXml;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Client.Common
{
    /// <summary>
    /// Allows test method to specify options for the test in a single parameter object
    /// <para>Main points are to specify number of cores, the exit code of the job, whether the job should be cancelled in a specified manner and
    /// how the files should be handled
    /// </para>
    /// </summary>
    public class TestJobController
    {
        /// <summary>
        /// Aim is to create object that specifies the input and output lists of test files, the job exit code (where important),
        /// the number of cores and the job run options (in actionOption and timingOption) -used for cancel, abort and interrupt jobs.
        /// </summary>
        /// <param name="numberOfCores">the number of cores to request</param>
        /// <param name="exitCode">the exit code when the job is successfully run to completion</param>
        /// <param name="inputFileHandler">specifies whether some or all test files were chosen and add as part of submission</param>
        /// <param name="outputFileHandler">specifies whether some or all test files were chosen and add object list of output files</param>
        /// <param name="actionOption">specifies the running situation and type of command/action required of submit methods</param>
        /// <param name="timingOption">indicates the stage in the solver job's  life cycle for requested action </param>
        /// <param name="cleanupOption">used to specific whether server files should be deleted after job finishes</param>
        public TestJobController(int numberOfCores, int exitCode, TestFileHandler inputFileHandler, TestFileHandler outputFileHandler, TestJobAction actionOption, TestJobActionTiming timingOption, TestJobCleanupOption cleanupOption)
        {
            NumberOfCores = numberOfCores;
            InputFileHandler = inputFileHandler;
            OutputFileHandler = outputFileHandler;
            RuntimeOption = actionOption;
            TimingOption = timingOption;
            CleanupOption = cleanupOption;
            ExitCode = exitCode;
            // Runs last so the validity check sees the options already stored; it may throw
            // InvalidDataException or ArgumentOutOfRangeException, leaving no object.
            SetVariablesForSpecificJobRunOptionsAndCheckValidity(actionOption, timingOption);
        }

        /// <summary>
        /// Read once when the type is first used, so a settings change after that has no effect on
        /// later controllers.
        /// </summary>
        private static readonly int AfterRunningDelay = AppSettingsConfiguration.ClientSettings.Get<int>("MockSolverTestingClientRunningDelaySeconds");

        /// <summary>
        /// This is used via SolverTestMenuAction.SolverTestingFramework_TestSubmit to allow client to send a canned job to test-solver
        /// </summary>
        public TestJobController()
        {
            NumberOfCores = 1;
            ExitCode = 0;
            // The defaults are a plain job: one core, exit code 0, no action, no timing, cleanup
            // after success.
            InputFileHandler = new TestFileHandler(); // Ie. cleanDirectory is empty.
            OutputFileHandler = new TestFileHandler();
            RuntimeOption = TestJobAction.None;
            TimingOption = TestJobActionTiming.None;
            CleanupOption = TestJobCleanupOption.AfterSuccess;
        }

        /// <summary>
        /// This is used by test Xml Rcp method to define the command and arguments for a python command to execute
        /// </summary>
        /// <param name="numberOfCores"></param>
        /// <param name="application"></param>
        /// <param name="arguments"></param>
        internal TestJobController(int numberOfCores, string application, string arguments) : this()
        {
            // The values from this() are set first, so only the cores, application and arguments
            // differ from the canned job.
            NumberOfCores = numberOfCores;
            Application = new Application(application);
            // Need convertible list to handle whitespace strings properly.
            Arguments = new List<Argument>(new ConvertibleList(arguments).Select(x => new Argument(x)));
        }

        /// <summary>
        /// the number of cores to request
        /// </summary>
        public int NumberOfCores { get; private set; }

        /// <summary>
        ///  the exit code when the job is successfully run to completion
        /// </summary>
        public int ExitCode { get; private set; }

        /// <summary>
        ///  specifies whether all or subset (or none) of test files should have been chosen as part of submission
        /// </summary>
        public TestFileHandler InputFileHandler { get; private set; }

        /// <summary>
        ///  specifies whether all or subset (or none) of test files should have been chosen for output
        /// </summary>
        public TestFileHandler OutputFileHandler { get; private set; }

        /// <summary>
        /// specifies the running situation and type of command/action required of submit methods
        /// </summary>
        public TestJobAction RuntimeOption { get; private set; }

        /// <summary>
        /// indicates the stage in the solver job's  life cycle for requested action
        /// </summary>
        public TestJobActionTiming TimingOption { get; private set; }

        /// <summary>
        /// used to specific whether server files should be deleted after job finishes
        /// </summary>
        public TestJobCleanupOption CleanupOption { get; private set; }


        /// <summary>
        /// used by test method that executes python program
        /// </summary>
        internal Application Application { get; private set; }

        /// <summary>
        /// used by test method that executes python program
        /// </summary>
        internal List<Argument> Arguments { get; private set; }

        /// <summary>
        /// This is used to compensate for some tests taking longer and requiring more accurate start and stop times for checking.
        /// Eg . where the solver running time is fixed independent of the client to start and solver times
        /// </summary>
        public int ClientAfterRunningTime { get; private set; }

        /// <summary>
        /// This is used to compensate for some tests taking longer and requiring more accurate start and stop times for checking.
        /// Eg . where the solver running time is fixed independent of the client to start and solver times
        /// </summary>
        public int SolverSleepTime { get; private set; }

        /// <summary>
        /// Recent Client changes mean that enhanced and ordinary client behave the same way regarding files
        /// </summary>
        public bool NoFileCopyOption { get; set; }

        /// <summary>
        /// This setting has now been added for test purposes for attaching instance data as for Melmedex Jobs
        /// </summary>
        internal int InstanceData { get; set; }

        internal string TestJobName
        {
            get
            {
                int inSmall;
                int inMedium;
                int inLarge;

                // Only the medium and large counts are used; the small count is read but not part
                // of the name.
                MockSolverTestingClient.GetAdditionalFileSizeNumbers(
                    InputFileHandler, out inSmall, out inMedium, out inLarge);
                int outSmall;
                int outMedium;
                int outLarge;
                MockSolverTestingClient.GetAdditionalFileSizeNumbers(
                    OutputFileHandler, out outSmall, out outMedium, out outLarge);
                // Large wins over medium, and anything else is small. For example inLarge = 0 and
                // inMedium = 2 gives "Medium".
                var inputFileSize = inLarge > 0 ? "Large" : (inMedium > 0 ? "Medium" : "Small");
                var outputFileSize = outLarge > 0 ? "Large" : (outMedium > 0 ? "Medium" : "Small");
                // The name holds every option that tells the tests apart, so two controllers with
                // the same options get the same name.
                return SystemMessage.Format("Test {0}, {1}, ExitCode={2}, Cores={3}, InputOptions={4}, {5}, {6}, OutputOptions={7}, {8}, {9}",
                    RuntimeOption, TimingOption, ExitCode, NumberOfCores, inputFileSize, InputFileHandler.Filtering, InputFileHandler.OtherFlags, outputFileSize,
                        OutputFileHandler.Filtering, OutputFileHandler.OtherFlags);
            }
        }

        /// <summary>
        /// Retrieve the describe job option as three values for the mock solver
        /// </summary>
        public void GetOperationOptionsAsBooleans(out bool inquire, out bool interrupt, out bool cancel)
        {
            inquire = false;
            interrupt = false;
            cancel = false;
            // Abort maps to the cancel flag. At most one of the three flags is true, and None
            // leaves all three false.
            switch (RuntimeOption)
            {
                case TestJobAction.Inquire: inquire = true; break;
                case TestJobAction.Interrupt: interrupt = true; break;
                case TestJobAction.Abort: cancel = true; break;
                // The default case sits before None; since None has its own label, this order does
                // not change the result.
                default: throw new InvalidOperationException("Bad Job Run Option");
                case TestJobAction.None: break;
            }
        }

        /// <summary>
        /// Specifies timing must be AfterRunning for Inquire, Interrupt and Abort jobs
        /// Also calculates how long client and solver needs to sleep because of these actions
        /// </summary>
        /// <param name="actionOption"></param>
        /// <param name="timing"></param>
        private void SetVariablesForSpecificJobRunOptionsAndCheckValidity(TestJobAction actionOption, TestJobActionTiming timing)
        {
            switch (actionOption)
            {
                case TestJobAction.None:
                    // A plain job must have no timing, so it never gets extra sleep times and both
                    // stay 0.
                    if (timing != TestJobActionTiming.None)
                    {
                        throw new InvalidDataException("For normal jobs the timingOption should be set to " + TestJobActionTiming.None);
                    }
                    break;
                case TestJobAction.Inquire:
                case TestJobAction.Interrupt:
                    if (timing != TestJobActionTiming.AfterRunning)
                    {
                        throw new InvalidDataException("For inquire and interrupt jobs, the timingOption should be set to " + TestJobActionTiming.AfterRunning);
                    }
                    // Timing is always AfterRunning here, so this picks up the configured
                    // AfterRunningDelay.
                    ClientAfterRunningTime = SetAdditionalSleepTime(timing);
                    // Need solverAfterRunningTime to be large (arbitrary 20 mins) to allow client to take control of action e.g. interrupt.
                    SolverSleepTime = ClientAfterRunningTime + 20 * 60;
                    break;
                case TestJobAction.Abort:
                    // Need solverAfterRunningTime to specifically set so can (probably not needed) and can check aborted has taken affect
                    ClientAfterRunningTime = SetAdditionalSleepTime(timing);
                    SolverSleepTime = ClientAfterRunningTime + 20 * 60;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("actionOption", actionOption, "The job run option was out of range");
            }
        }


        private static int SetAdditionalSleepTime(TestJobActionTiming timing)
        {
            switch (timing)
            {
                case TestJobActionTiming.None:
                case TestJobActionTiming.DuringSubmit:
                case TestJobActionTiming.AfterSubmit:
                case TestJobActionTiming.AfterPending:
                    // Timings before the running stage add no client delay.
                    return 0;
                case TestJobActionTiming.AfterRunning:
                    return AfterRunningDelay;
                default:
                    throw new ArgumentOutOfRangeException("timing", timing, "The job timingOption option was out of range");
            }
        }
    }
}
