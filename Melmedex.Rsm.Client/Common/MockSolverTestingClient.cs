/*
 * Builds mock-solver test jobs, submits them through a native submission client, and checks what
 * comes back. BasicTestAsync first reads the queue's cluster configuration. It then writes the
 * input files and a commands file into a client directory and builds upload and download lists
 * from the controller's action, filtering and file-size settings. The submitted job is wrapped in
 * a TestingClientAsyncResult together with three callbacks: one performs the inquire, interrupt or
 * abort step, one deletes client-side helper files, and one checks the final client directory file
 * by file and by total count. The Results list is shared state. Each controller's InstanceData
 * holds its index there, so every message a callback writes lands on that job's result, and
 * Dispose disposes every stored result.
 */
namespace Melmedex.Rsm.Client.Common
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    using Melmedex.Rsm.Client.CommandsXml;
    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.Client.Core.Data.Runtime;
    using Melmedex.Rsm.Client.Core.Data.Submission;
    using Melmedex.Rsm.Client.Native;
    using Melmedex.Rsm.GeneralUtilities;
    using Melmedex.Rsm.ManagementUtilities;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Locale;

    /// <summary>
    /// One instance holds a single submission client and the results of every job it submitted. The
    /// instance-level callbacks reach the right result only through the controller's InstanceData,
    /// so a controller must come from BasicTestAsync on this same instance.
    /// </summary>
    public class MockSolverTestingClient : IDisposable
    {
        #region Constants

        /// <summary>
        /// Written into the client directory by WriteCommandsXmlFile. It is listed for upload
        /// unless input handling is automatic, and final validation always expects it locally.
        /// </summary>
        private const string CommandsXmlFileName = "commands.xml";
        /// <summary>
        /// The solver is told to write this progress file only for inquire jobs. It is downloaded
        /// under the progress tag, checked once, then deleted so a later write of the same name can
        /// arrive.
        /// </summary>
        private const string InquireOutputFileName = "progress.prog";
        /// <summary>
        /// The solver log is always downloaded with the normal tag. Abort jobs also list it under
        /// the cancel tag, and jobs with a nonzero exit code list it under the failure tag.
        /// </summary>
        private const string BaseOutputFileName = "outputfile.out";
        /// <summary>
        /// Created in the client directory just before an interrupt call and uploaded with the
        /// cancel tag. Its mangled path follows the input handler's subdirectory setting.
        /// </summary>
        private const string InterruptInputFileName = "cancelfile.stop";
        /// <summary>
        /// Handed to the solver unmangled as the listing name. CheckDirectoryListingIsCorrect reads
        /// each line of the downloaded copy as one remote file name.
        /// </summary>
        private const string DirectoryListingFileName = "directorylistingfile";

        /// <summary>
        /// Always created in the client root, even without the subdirectory flag. Its mangled name
        /// is also the input-file argument given to the solver.
        /// </summary>
        private const string BaseInputFileName1 = "testing.in";

        // ReSharper disable once StringLiteralTypo
        private const string BaseInputFileName2 = "testsub1.db";

        // ReSharper disable once StringLiteralTypo
        private const string BaseInputFileName3 = "testbbbbbsub2.txt";

        // ReSharper disable once StringLiteralTypo
        private const string BaseInputFileName4 = "testaaaasub3.inp";

        // ReSharper disable once StringLiteralTypo
        private const string BaseInputFileName5 = "testsub3";

        // ReSharper disable once StringLiteralTypo
        private const string BaseInputFileTransferTestingName = "inputfiletransfertest";

        /// <summary>
        /// First input subdirectory. When the subdirectory flag is set, it also determines where
        /// the interrupt file is written and where validation looks for it.
        /// </summary>
        private const string BaseInputSubdirName1 = "testinputsubdir";

        // ReSharper disable once StringLiteralTypo
        private const string BaseInputSubdirName2 = "testinginputsubdir";

        // ReSharper disable once StringLiteralTypo
        private const string BaseInputSubdirName3 = "testinginputsubsubdir";

        /// <summary>
        /// Used only when the output handler has the UseSubdirectory flag. It is mangled by the
        /// output handler before use in globs, solver arguments and checks.
        /// </summary>
        private const string BaseOutputSubdirectory = "outputsubdir";

        /// <summary>
        /// Passed to the solver as the large-file name. Each core's file adds the suffix below, so
        /// N cores mean N large output files are expected.
        /// </summary>
        private const string BaseOutputLargeFileName = "largefileoutput";

        /// <summary>
        /// For example, core index 1 gives "_1_output.dat", so the full name becomes
        /// "largefileoutput_1_output.dat".
        /// </summary>
        private const string OutputLargeFileAppendedFormat = "_{0}_output.dat";

        /// <summary>
        /// One file per rank pair. For example, ranks 0 and 1 in a two-core run give
        /// "dataFromRank_0_to_1_of_2.dat".
        /// </summary>
        private const string MockSolverOutputFileFormat = "dataFromRank_{0}_to_{1}_of_{2}.dat";
        /// <summary>
        /// Companion name for the same rank pair. CheckForDistributedMpiFiles compares the two
        /// files' full text for equality.
        /// </summary>
        private const string MockSolverOutputFileFormatExpected = "dataFromRank_{0}_to_{1}_of_{2}_expected.dat";

        /// <summary>
        /// Expected in the client directory after inquire and interrupt jobs. For filtered output
        /// it is downloaded by an explicit name under the normal tag.
        /// </summary>
        private const string MockSolverInterruptCompleteFileExpected = "interrupted.solve";

        /// <summary>
        /// Checked when output handling is automatic, when the no-file-copy option is on, or when a
        /// nonzero exit code was requested.
        /// </summary>
        private const string MockSolverExitCodeFileExpected = "exitcodeout.mockslv";

        /// <summary>
        /// Small transfer-test inputs are 100 × 1024 = 102,400 bytes each.
        /// </summary>
        private const int SmallFileSizeKb = 100;
        /// <summary>
        /// Medium transfer inputs are 5 × 1024 × 1024 = 5,242,880 bytes each. The same number, 5,
        /// is also the size argument given to the solver for medium output.
        /// </summary>
        private const int MediumFileSizeMb = 5;
        /// <summary>
        /// Large transfer inputs are 100 × 1024 × 1024 = 104,857,600 bytes each. The value 100 is
        /// also passed to the solver for large output.
        /// </summary>
        private const int LargeFileSizeMb = 100;

        #endregion

        #region Readonly fields

        /// <summary>
        /// Created once in the constructor and used for every submission this instance makes.
        /// </summary>
        private readonly ICommandsXmlBasedSubmissionClient _submissionClient;

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the native submission client from the default job-management factory and default
        /// polling settings. Results starts empty, and the per-action sleep time starts at zero.
        /// </summary>
        public MockSolverTestingClient()
        {
            _submissionClient = new NativeSubmissionClient(JobManagementObjectFactory.CreateDefault(), ClientPollingDefaults.CreateDefault());
            Results = new List<ITestingClientAsyncResult>();
            ClientSleepTimeAfterAction = 0;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Entries keep submission order. A controller's InstanceData is its entry's index, and
        /// every WriteMessage and CheckForCommonFailures call looks its result up by that index.
        /// </summary>
        public List<ITestingClientAsyncResult> Results { get; private set; }

        /// <summary>
        /// Copied onto each result when it is created, so a change here affects only jobs submitted
        /// afterwards.
        /// </summary>
        public int ClientSleepTimeAfterAction { get; set; }

        #endregion

        #region Public Interface methods

        /// <summary>
        /// Quick overload. It uses clientDirectory exactly as given, without creating a random
        /// subdirectory, and wires the no-op callbacks, so no intermediate action runs and the
        /// final validation always reports success.
        /// </summary>
        public ITestingClientAsyncResult BasicTestAsync(
            string queue,
            string clientDirectory,
            int numberOfCores,
            string application,
            string arguments)
        {
            // This fresh controller is the only one used for the job; any other settings come from
            // whatever TestJobController's constructor assigns.
            var testController = new TestJobController(numberOfCores, application, arguments);

            // Passes all three no-op callbacks, so none of this class's checks run for this job.
            return BasicTestAsync(
                queue,
                clientDirectory,
                NoIntermediateActionOrValidation,
                NoCleanupAction,
                NoValidateResult,
                testController);
        }

        /// <summary>
        /// Full-validation overload. Each call gets its own random subdirectory, so leftover files
        /// from other jobs cannot affect the strict file counts in ValidateFinalResult.
        /// </summary>
        public ITestingClientAsyncResult BasicTestAsync(
            string queue,
            string baseClientDirectory,
            TestJobController jobController)
        {
            // Throws DirectoryNotFoundException if the expanded root does not exist. An empty root
            // falls back to the user temp directory.
            string clientDirectory = CreateNewClientDirectory(baseClientDirectory);
            return BasicTestAsync(
                queue,
                clientDirectory,
                PerformAndValidateIntermediateResult,
                IntermediateClientDirectoryCleanup,
                ValidateFinalResult,
                jobController);
        }

        /// <summary>
        /// Core path. The steps run in order: settle the no-file-copy flag, write the files and
        /// build the definition, submit, then record the result.
        /// </summary>
        public ITestingClientAsyncResult BasicTestAsync(
            string queue,
            string clientDirectory,
            PerformActionAndValidate performAndValidateIntermediateAction,
            PreFinalizeCleanup preFinalizeCleanup,
            ValidateFinalResults validateFinalResults,
            TestJobController jobController)
        {
            // Sets NoFileCopyOption on the controller, which ValidateFinalResult later reads. The
            // method only ever sets the option to true, so a controller reused across queues keeps
            // true once set.
            SetNoFileTransferOptionInJobController(queue, jobController);

            // Writes every input file and commands.xml into clientDirectory as a side effect.
            // These writes must happen before submission, because the upload list already names
            // them.
            FullJobDefinition fullJobDefinition = SetupClientDirectoryAndJobDefinition(
                new JobDestinationDefinition(queue),
                clientDirectory,
                jobController);

            // The returned asynchronous result is handed to the testing result below, which drives
            // the rest of the job.
            ISubmissionAsyncResult result = SubmitJobFromJobDefinition(fullJobDefinition);

            // InstanceData is set to the index the new result will occupy in Results before it is
            // added, so WriteMessage(controller, ...) can find this job's result; adding results
            // from elsewhere would break that mapping.
            jobController.InstanceData = Results.Count;
            // The controller fills several object-typed positions. Each callback in this class
            // casts its object argument back to TestJobController and throws if the cast fails.
            Results.Add(
                new TestingClientAsyncResult(
                    result,
                    clientDirectory,
                    jobController,
                    performAndValidateIntermediateAction,
                    preFinalizeCleanup,
                    validateFinalResults,
                    jobController,
                    jobController) {ClientSleepTimeAfterAction = ClientSleepTimeAfterAction});

            // Returns the entry just appended, found through the index stored in InstanceData.
            return Results[jobController.InstanceData];
        }

        #endregion

        #region Default Actions

        /// <summary>
        /// Reports success without calling the interaction client, so the job runs untouched.
        /// </summary>
        public static bool NoIntermediateActionOrValidation(
            string clientDirectory,
            IInteractionClient client,
            object actionAndValidationInfo)
        {
            return true;
        }

        /// <summary>
        /// Does nothing, so every file written for the job stays in the client directory.
        /// </summary>
        public static void NoCleanupAction(
            string clientDirectory,
            object jobController)
        {
        }

        /// <summary>
        /// Returns true whatever the download result or final status, so a job using it can only
        /// fail outside this class.
        /// </summary>
        public static bool NoValidateResult(
            string clientDirectory,
            IDownloadResult downloadResult,
            IJobStatus finalStatus,
            object jobController)
        {
            return true;
        }

        #endregion

        #region Private Static Helpers

        /// <summary>
        /// The file-handling definition is built first because building it writes the input files
        /// and the commands file. The job data then only carries names and the client directory.
        /// </summary>
        private static FullJobDefinition SetupClientDirectoryAndJobDefinition(
            JobDestinationDefinition destination,
            string clientDirectory,
            TestJobController jobController)
        {
            var fileHandling = GenerateJobFileHandlingDefinition(clientDirectory, jobController);
            // Enum values print by name. For example, queue "q" with Inquire, AfterRunning,
            // Explicit input and GlobMatch output gives "q Inquire AfterRunning input:Explicit
            // output:GlobMatch Test Job".
            string jobName = destination.ConfiguredQueue
                             + " " + jobController.RuntimeOption + " " + jobController.TimingOption
                             + " input:" + jobController.InputFileHandler.Filtering
                             + " output:" + jobController.OutputFileHandler.Filtering + " Test Job";

            // ReSharper disable once StringLiteralTypo
            var jobData = new JobDataDefinition(
                jobName,
                "MockSolver",
                jobController.RuntimeOption + "_Test",

                // ReSharper disable once StringLiteralTypo
                "NoTemplateFile.xml",
                clientDirectory);

            // Bundles the destination, the job data and the upload and download lists into one
            // submission definition.
            return new FullJobDefinition(destination, jobData, fileHandling);
        }

        /// <summary>
        /// Builds the upload list, with files created on disk, and the download list with tags for
        /// normal, cancel, progress, failure and exclusion, all chosen by the controller's
        /// settings. It writes commands.xml last. Entries with no pattern are dropped before the
        /// lists are frozen into the returned definition.
        /// </summary>
        private static JobFileHandlingDefinition GenerateJobFileHandlingDefinition(
            string clientDirectory,
            TestJobController jobController)
        {
            // Both handlers decide mangled names, glob patterns and subdirectory use for their
            // side of the transfer.
            TestFileHandler inputFileHandler = jobController.InputFileHandler;
            TestFileHandler outputFileHandler = jobController.OutputFileHandler;

            // These flags only say whether the server may choose the files itself; explicit
            // entries are still added for many cases below.
            bool allowInputFileHandlingAutomatic = false;
            bool allowOutputFileHandlingAutomatic = false;

            if (inputFileHandler.Filtering == TestJobFileFiltering.Automatic)
            {
                allowInputFileHandlingAutomatic = true;
            }

            if (outputFileHandler.Filtering == TestJobFileFiltering.Automatic)
            {
                allowOutputFileHandlingAutomatic = true;
            }

            // Creates the base input and, with the subdirectory flag, four more files in three
            // nested folders. Each file's line count equals the number of cores.
            List<JobFileDefinition> jobFilesToUpload = CreateInputTestFilesAndFolders(
                clientDirectory,
                jobController.NumberOfCores,
                inputFileHandler);

            // Every download entry is appended in the steps below; the only removals come from the
            // null and blank pattern filter near the end.
            var jobFilesToDownload = new List<JobFileDefinition>();

            // Both subdirectory values are null unless the matching handler has UseSubdirectory;
            // null then means the client root.
            string finalOutputSubdirectory = DetermineFinalOutputSubdirectory(outputFileHandler);
            string finalInputSubdirectory = DetermineFinalInputSubdirectory(inputFileHandler);

            // Upload the command file unless input handling is automatic
            if (jobController.InputFileHandler.Filtering != TestJobFileFiltering.Automatic)
            {
                // The glob comes from the bare file name with allowAutoNull true. A null or blank
                // pattern that comes back is removed by the cleanup filter below.
                jobFilesToUpload.Add(
                    new JobFileDefinition(
                        inputFileHandler.GetGlobFromName(null, CommandsXmlFileName, true),
                        MockSolverTestingClient.NormalFileTag));
            }

            // Always download the Mock Solver log
            jobFilesToDownload.Add(
                MangleNameIntoFileDefinition(
                    finalOutputSubdirectory,
                    BaseOutputFileName,
                    outputFileHandler,
                    MockSolverTestingClient.NormalFileTag,
                    true));

            // The directory listing is listed explicitly only for filtered output, since
            // ValidateFinalResult needs it for non-abort jobs.
            if (jobController.OutputFileHandler.Filtering != TestJobFileFiltering.Automatic)
            {
                jobFilesToDownload.Add(
                    new JobFileDefinition(
                        outputFileHandler.GetGlobFromName(null, DirectoryListingFileName, true),
                        MockSolverTestingClient.NormalFileTag));
            }

            // Always exclude the hostfile
            jobFilesToDownload.Add(new JobFileDefinition("hostfile", MockSolverTestingClient.ExcludeFileTag));

            // The jobid file written by the test bench sits in the client directory and is
            // excluded so it is not uploaded.
            if (TestbenchRunSet)
            {
                // Only added when the TESTBENCH_RUN environment variable was set when this type
                // loaded.
                jobFilesToUpload.Add(new JobFileDefinition(jobController.TestJobName + ".jobid", MockSolverTestingClient.ExcludeFileTag));
            }

            // Handle the specific runtime options
            switch (jobController.RuntimeOption)
            {
                // Interrupt uploads the interrupt file with the cancel tag, which
                // PerformAndValidateIntermediateResult writes just before calling interrupt.
                // Filtered output also fetches the interrupted marker file.
                case TestJobAction.Interrupt:

                    // Need the interrupt file uploaded
                    jobFilesToUpload.Add(
                        MangleNameIntoFileDefinition(
                            null, // needs to be null since it is programmatically written to root
                            InterruptInputFileName,
                            inputFileHandler,
                            MockSolverTestingClient.CancelFileTag,
                            false));

                    // Need the interrupt output downloaded
                    if (jobController.OutputFileHandler.Filtering != TestJobFileFiltering.Automatic)
                    {
                        jobFilesToDownload.Add(
                            new JobFileDefinition(
                                outputFileHandler.GetGlobFromName(null, MockSolverInterruptCompleteFileExpected, true),
                                MockSolverTestingClient.NormalFileTag));
                    }

                    break;
                // Abort lists the log and the listing under the cancel tag with allowAutoNull
                // false, so the files that come back at abort time include them when the solver
                // wrote them.
                case TestJobAction.Abort:

                    // copy with a cancel tag.
                    jobFilesToDownload.Add(
                        MangleNameIntoFileDefinition(
                            finalOutputSubdirectory,
                            BaseOutputFileName,
                            outputFileHandler,
                            MockSolverTestingClient.CancelFileTag,
                            false));
                    jobFilesToDownload.Add(
                        new JobFileDefinition(
                            outputFileHandler.GetGlobFromName(null, DirectoryListingFileName, false),
                            MockSolverTestingClient.CancelFileTag));

                    break;
                // Inquire combines both needs. The progress file comes down under the progress tag
                // for the inquire call, and the interrupt file goes up for the interrupt that ends
                // the job.
                case TestJobAction.Inquire:

                    // Need the progress file downloaded and the interrupt file uploaded
                    jobFilesToDownload.Add(
                        MangleNameIntoFileDefinition(
                            finalOutputSubdirectory,
                            InquireOutputFileName,
                            outputFileHandler,
                            MockSolverTestingClient.ProgressFileTag,
                            false));

                    // The same cancel-tagged interrupt upload as the interrupt case, because an
                    // inquire job is also stopped by an interrupt.
                    jobFilesToUpload.Add(
                        MangleNameIntoFileDefinition(
                            null, // needs to be null since it is programmatically written to root
                            InterruptInputFileName,
                            inputFileHandler,
                            MockSolverTestingClient.CancelFileTag,
                            false));

                    // Only download the interrupt output if we are also downloading the expected inputs
                    if (jobController.OutputFileHandler.Filtering != TestJobFileFiltering.Automatic)
                    {
                        // Mirrors the interrupt case. ValidateFinalResult expects the interrupted
                        // marker for inquire jobs too.
                        jobFilesToDownload.Add(
                            new JobFileDefinition(
                                outputFileHandler.GetGlobFromName(null, MockSolverInterruptCompleteFileExpected, true),
                                MockSolverTestingClient.NormalFileTag));
                    }

                    break;

                // A plain run adds nothing here when the exit code is zero. The log and listing
                // then come only from the entries added earlier.
                case TestJobAction.None:
                    // A nonzero exit code makes the job fail, so the log, exit-code file and
                    // listing are also tagged for failure download.
                    if (jobController.ExitCode != 0)
                    {
                        jobFilesToDownload.Add(
                            MangleNameIntoFileDefinition(
                                finalOutputSubdirectory,
                                BaseOutputFileName,
                                outputFileHandler,
                                MockSolverTestingClient.FailureFileTag,
                                false));
                        jobFilesToDownload.Add(
                            new JobFileDefinition(
                                outputFileHandler.GetGlobFromName(null, MockSolverExitCodeFileExpected, false),
                                MockSolverTestingClient.FailureFileTag));
                        jobFilesToDownload.Add(
                            new JobFileDefinition(
                                outputFileHandler.GetGlobFromName(null, DirectoryListingFileName, false),
                                MockSolverTestingClient.FailureFileTag));
                    }

                    break;

                // An unknown runtime option stops the job from being built.
                default:
                    // Rejects any runtime option outside the four handled cases before the
                    // commands file is written.
                    throw new ArgumentException("TestRuntimeOption is out of bounds.");
            }

            // Mpi files if applicable
            if (jobController.NumberOfCores > 1)
            {
                // Glob filtering fetches every .dat file under both normal and cancel tags, which
                // covers the pair files whatever the core count.
                if (outputFileHandler.Filtering == TestJobFileFiltering.GlobMatch)
                {
                    jobFilesToDownload.Add(
                        new JobFileDefinition("*.dat", MockSolverTestingClient.NormalFileTag));
                    jobFilesToDownload.Add(
                        new JobFileDefinition("*.dat", MockSolverTestingClient.CancelFileTag));
                }

                // For explicit and automatic filtering the exact pair names are listed instead of
                // a wildcard.
                if (outputFileHandler.Filtering == TestJobFileFiltering.Explicit ||
                    outputFileHandler.Filtering == TestJobFileFiltering.Automatic)
                {
                    // The number of pair files grows with the core count, not linearly. For
                    // example, 4 cores give 6 pairs and 12 names.
                    int numberOfFiles = jobController.NumberOfCores;
                    // With 3 cores this returns six names: the actual and expected files for pairs
                    // (0,1), (0,2) and (1,2).
                    List<string> expectedFiles = GetBasicMockSolverOutputDataFileNames(numberOfFiles);

                    if (outputFileHandler.Filtering == TestJobFileFiltering.Explicit)
                    {
                        // Only explicit filtering names the pair files under the normal tag;
                        // automatic filtering leaves normal downloads to the server.
                        jobFilesToDownload.AddRange(
                            expectedFiles.Select(
                                x => new JobFileDefinition(x, MockSolverTestingClient.NormalFileTag)));
                    }

                    // These are always downloaded since only some get renamed to the expected names.
                    jobFilesToDownload.AddRange(
                        expectedFiles.Select(x => new JobFileDefinition(x, MockSolverTestingClient.CancelFileTag)));
                }
            }

            // Writes the transfer-test files of each requested size into the client root and
            // uploads them by glob. IntermediateClientDirectoryCleanup deletes them later by the
            // same numbered names.
            jobFilesToUpload.AddRange(CreateFilesForInputFileTransferTesting(clientDirectory, BaseInputFileTransferTestingName, jobController));
            // With automatic output handling the server chooses the downloads, so the large-file
            // patterns are only listed for filtered handling.
            if (outputFileHandler.Filtering != TestJobFileFiltering.Automatic)
            {
                // Reads the sizes from the output handler here, unlike the transfer files above,
                // which use the input handler.
                GetAdditionalFileSizeNumbers(outputFileHandler, out int small, out int medium, out int large);
                // Small sizes alone never request large outputs, so only medium or large entries
                // add these per-core patterns.
                if (medium > 0 || large > 0)
                {
                    // One pattern per core, indexed from 0, matching the suffix the solver uses
                    // for each core's large file.
                    int coreIndex = 0;

                    // ReSharper disable once PossibleMultipleEnumeration
                    while (coreIndex < jobController.NumberOfCores)
                    {
                        // For example, 2 cores add globs for "largefileoutput_0_output.dat" and
                        // "largefileoutput_1_output.dat". The names are not mangled, and
                        // allowAutoNull is false.
                        jobFilesToDownload.Add(
                            new JobFileDefinition(
                                outputFileHandler.GetGlobFromName(
                                    string.Empty,
                                    MockSolverTestingClient.BaseOutputLargeFileName + SystemMessage
                                        .Format(OutputLargeFileAppendedFormat, coreIndex),
                                    false),
                                MockSolverTestingClient.NormalFileTag));
                        coreIndex++;
                    }
                }
            }

            // Cleanup null definitions
            jobFilesToUpload =
                jobFilesToUpload.Where(
                        x => x != null &&
                             !string.IsNullOrWhiteSpace(x.SearchPattern))
                    .ToList();
            // Several helpers return null when no pattern applies. This filter removes those
            // entries so every entry in the definition has a real pattern.
            jobFilesToDownload =
                jobFilesToDownload.Where(
                        x => x != null &&
                             !string.IsNullOrWhiteSpace(x.SearchPattern))
                    .ToList();

            // Lists are wrapped read-only, so later changes to the local lists would show through
            // the wrappers; nothing here changes them after this point.
            var fileHandling = new JobFileHandlingDefinition(
                allowInputFileHandlingAutomatic,
                allowOutputFileHandlingAutomatic,
                jobFilesToUpload.AsReadOnly(),
                jobFilesToDownload.AsReadOnly());

            // The command file is written after the file lists are built; because its name was
            // added to the upload list before it exists, it must be in place before submission.
            WriteCommandsXmlFile(
                clientDirectory,
                finalInputSubdirectory,
                finalOutputSubdirectory,
                jobController,
                "Test Job",
                inputFileHandler,
                outputFileHandler);
            // Returned after commands.xml exists on disk, so the first upload entry is satisfied
            // before BasicTestAsync submits.
            return fileHandling;
        }

        /// <summary>
        /// Small counts of 1 or less are treated as zero, while medium and large count from 1; a
        /// later entry for the same size overrides an earlier one and an unknown size throws.
        /// </summary>
        public static void GetAdditionalFileSizeNumbers(TestFileHandler fileHandler, out int small, out int medium, out int large)
        {
            // Sizes missing from the dictionary stay zero. For example, {Small: 1, Medium: 2}
            // gives small 0, medium 2, large 0.
            small = medium = large = 0;
            foreach (KeyValuePair<TestJobFileSize, int> kvp in fileHandler.FileDictionary)
            {
                switch (kvp.Key)
                {
                    case TestJobFileSize.Small:
                        if (kvp.Value > 1)
                        {
                            small = kvp.Value;
                        }

                        break;
                    case TestJobFileSize.Medium:
                        if (kvp.Value > 0)
                        {
                            medium = kvp.Value;
                        }

                        break;
                    case TestJobFileSize.Large:
                        if (kvp.Value > 0)
                        {
                            large = kvp.Value;
                        }

                        break;
                    default:
                        throw new ArgumentException("fileHandler has an invalid TestJobFileSize defined");
                }
            }
        }

        /// <summary>
        /// Produces one actual and one expected name for each pair i&lt;j of ranks, in that order;
        /// e.g. 3 cores give pairs (0,1), (0,2), (1,2), so 6 names. One core gives none.
        /// </summary>
        private static List<string> GetBasicMockSolverOutputDataFileNames(int coreCount)
        {
            // Stays empty for zero or one core, because the inner loop then never runs.
            var fileNames = new List<string>();
            // The actual/expected order in the list is relied on by CheckForDistributedMpiFiles.
            for (int i = 0; i < coreCount; i++)
            {
                // Starting j at i + 1 visits each unordered pair once. N cores give N(N-1)/2 pairs
                // and N(N-1) names.
                for (int j = i + 1; j < coreCount; j++)
                {
                    // Uses invariant formatting of the pair and core count, for example
                    // "dataFromRank_1_to_2_of_3.dat".
                    string expectation = SystemMessage.Format(MockSolverOutputFileFormat, i, j, coreCount);
                    string expectedOutput = SystemMessage.Format(MockSolverOutputFileFormatExpected, i, j, coreCount);

                    fileNames.Add(expectation);
                    fileNames.Add(expectedOutput);
                }
            }

            return fileNames;
        }

        private static List<JobFileDefinition> CreateInputTestFilesAndFolders(
            string clientDirectory,
            int numCores,
            TestFileHandler inputFileHandler)
        {
            // print out input files and directories needed for mock solver to work.
            var uploadFiles = new List<JobFileDefinition>();
            // Built by repeated concatenation, one line per core. Zero cores leave it empty, so
            // every input file is written with empty content.
            string content = string.Empty;

            // Create content for input file
            for (int i = 0; i < numCores; ++i)
            {
                // For 2 cores the content is "0 1\n1 2\n". Each line holds the index and the index
                // plus one, in invariant culture.
                content = content + i.ToString(CultureInfo.InvariantCulture) + " " +
                          (i + 1).ToString(CultureInfo.InvariantCulture) + "\n";
            }

            // Empty subdirectory, so the base input goes in the client root with its mangled name.
            uploadFiles.Add(
                CreateInputTestFileInDirectory(
                    clientDirectory,
                    string.Empty,
                    MockSolverTestingClient.BaseInputFileName1,
                    content,
                    inputFileHandler,
                    MockSolverTestingClient.NormalFileTag,
                    true));

            // Check Other flags for creation of other files.
            if (inputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory))
            {
                // Returns only the mangled leaf name, which is used below as a path relative to
                // the client directory.
                string validInputSubDirectory1 =
                    CreateDirectoryInDirectory(clientDirectory, MockSolverTestingClient.BaseInputSubdirName1, inputFileHandler);
                // Parent of the nested folder. The nested folder is created inside it by combining
                // it with the client directory.
                string validInputSubDirectory2 =
                    CreateDirectoryInDirectory(clientDirectory, MockSolverTestingClient.BaseInputSubdirName2, inputFileHandler);
                // The sub-subdirectory is returned relative to the client directory, e.g.
                // "testinginputsubdir/testinginputsubsubdir" after mangling, so it can be passed
                // as a subdirectory below.
                string validInputSubSubDirectory =
                    Path.Combine(
                        validInputSubDirectory2,
                        CreateDirectoryInDirectory(
                            Path.Combine(clientDirectory, validInputSubDirectory2),
                            MockSolverTestingClient.BaseInputSubdirName3,
                            inputFileHandler));

                // The second input goes into the first subdirectory. Its glob includes that
                // subdirectory, so the file uploads into the same relative place.
                uploadFiles.Add(
                    CreateInputTestFileInDirectory(
                        clientDirectory,
                        validInputSubDirectory1,
                        MockSolverTestingClient.BaseInputFileName2,
                        content,
                        inputFileHandler,
                        MockSolverTestingClient.NormalFileTag,
                        true));
                // The third input goes into the second subdirectory. ValidateFinalResult rebuilds
                // this same relative path for its check.
                uploadFiles.Add(
                    CreateInputTestFileInDirectory(
                        clientDirectory,
                        validInputSubDirectory2,
                        MockSolverTestingClient.BaseInputFileName3,
                        content,
                        inputFileHandler,
                        MockSolverTestingClient.NormalFileTag,
                        true));
                // Two files share the nested folder, so the upload must keep subdirectories two
                // levels deep.
                uploadFiles.Add(
                    CreateInputTestFileInDirectory(
                        clientDirectory,
                        validInputSubSubDirectory,
                        MockSolverTestingClient.BaseInputFileName4,
                        content,
                        inputFileHandler,
                        MockSolverTestingClient.NormalFileTag,
                        true));
                // The fifth input has no extension, unlike the others.
                uploadFiles.Add(
                    CreateInputTestFileInDirectory(
                        clientDirectory,
                        validInputSubSubDirectory,
                        MockSolverTestingClient.BaseInputFileName5,
                        content,
                        inputFileHandler,
                        MockSolverTestingClient.NormalFileTag,
                        true));
            }

            // Cleanup null definitions
            uploadFiles =
                uploadFiles.Where(
                        x => x != null &&
                             !string.IsNullOrWhiteSpace(x.SearchPattern))
                    .ToList();
            return uploadFiles;
        }

        /// <summary>
        /// Builds the solver command line as platform-tagged Application and Argument entries and
        /// saves it as commands.xml in the client root. Options follow the controller's sleep time,
        /// action, exit code, output sizes and core count.
        /// </summary>
        private static void WriteCommandsXmlFile(
            string clientDirectory,
            string inputSubdirectory,
            string outputSubdirectory,
            TestJobController controller,
            string jobName,
            TestFileHandler inputFileHandler,
            TestFileHandler outputFileHandler)
        {
            // An entry tagged with one of these lists applies only on that platform; entries
            // without a list apply on every platform.
            var windowsPlatform = new List<string> {"winx64"};
            var linuxPlatform = new List<string> {"linx64"};

            // Both paths start from the same root environment variable. Windows uses %VAR% under
            // RSM\bin, and Linux uses $VAR under RSM/Config/tools/linux.
            var applications = new List<Application>
                               {
                                   new Application(
                                       string.Format(
                                           "%{0}%\\RSM\\bin\\{1}",
                                           ApplicationConfiguration.AwpRootEnvironmentVariableName,
                                           MockExecutableName),
                                       windowsPlatform),
                                   new Application(
                                       string.Format(
                                           "${0}/RSM/Config/tools/linux/{1}",
                                           ApplicationConfiguration.AwpRootEnvironmentVariableName,
                                           MockExecutableNameLin64),
                                       linuxPlatform)
                               };

            // Options come as a flag entry followed by its value. Directory values are quoted and
            // given once per platform with that platform's variable syntax.
            var arguments = new List<Argument>
                            {
                                new Argument(MockSolverParameterPrefix + MockSolverParameterNameSharedStagingDirectory),
                                new Argument(
                                    string.Format(
                                        "\"%{0}%\"",
                                        RsmEnvironmentVariableSharedStagingDirectory),
                                    windowsPlatform),
                                new Argument(
                                    string.Format(
                                        "\"${0}\"",
                                        RsmEnvironmentVariableSharedStagingDirectory),
                                    linuxPlatform),
                                new Argument(MockSolverParameterPrefix + MockSolverParameterNameLocalScratchDirectory),
                                new Argument(
                                    string.Format(
                                        "\"%{0}%\"",
                                        RsmEnvironmentVariableLocalScratchDirectory),
                                    windowsPlatform),
                                new Argument(
                                    string.Format(
                                        "\"${0}\"",
                                        RsmEnvironmentVariableLocalScratchDirectory),
                                    linuxPlatform),
                                new Argument(MockSolverParameterPrefix + MockSolverParameterNameInputFileName),
                                new Argument(
                                    "\"" +
                                    inputFileHandler.MangleBaseNameWithOptions(
                                        MockSolverTestingClient.BaseInputFileName1,
                                        null) +
                                    "\""),
                                new Argument(MockSolverParameterPrefix + MockSolverParameterNameOutputFileName),
                                new Argument(
                                    "\"" +
                                    outputFileHandler.MangleBaseNameWithOptions(
                                        MockSolverTestingClient.BaseOutputFileName,
                                        outputSubdirectory) +
                                    "\""),
                                new Argument(MockSolverParameterPrefix + MockSolverParameterNameDirectoryListingFileName),
                                new Argument("\"" + MockSolverTestingClient.DirectoryListingFileName + "\"")
                            };

            // The sleep argument is only passed for a positive time; zero or less lets the solver
            // use its own.
            if (controller.SolverSleepTime > 0)
            {
                // The flag and value go into one argument separated by a space. For example, a
                // sleep time of 30 gives "-sleep 30".
                arguments.Add(new Argument(MockSolverParameterPrefix + MockSolverParameterNameSolverSleepTime + " " + controller.SolverSleepTime));
            }

            if (controller.RuntimeOption == TestJobAction.Inquire)
            {
                // The progress id is always 1 for an inquire job.
                arguments.Add(new Argument(MockSolverParameterPrefix + MockSolverParameterNameProgressId + " 1"));
                // The progress file name is mangled with the output subdirectory, so the solver
                // writes it where CheckForOutputFile later looks.
                arguments.Add(new Argument(MockSolverParameterPrefix + MockSolverParameterNameProgressFileName));
                // Quoted so a mangled name containing spaces stays one value.
                arguments.Add(
                    new Argument(
                        "\"" +
                        outputFileHandler.MangleBaseNameWithOptions(
                            MockSolverTestingClient.InquireOutputFileName,
                            outputSubdirectory) +
                        "\""));
            }

            // Only interrupt and inquire jobs get the interrupt file argument, matching the jobs
            // that upload that file.
            if (controller.RuntimeOption == TestJobAction.Interrupt ||
                controller.RuntimeOption == TestJobAction.Inquire)
            {
                arguments.Add(new Argument(MockSolverParameterPrefix + MockSolverParameterNameInterruptFileName));
                arguments.Add(
                    new Argument(
                        "\"" +
                        inputFileHandler.MangleBaseNameWithOptions(
                            MockSolverTestingClient.InterruptInputFileName,
                            inputSubdirectory) +
                        "\""));
            }

            // A zero exit code adds nothing, leaving the solver's own default.
            if (controller.ExitCode != 0)
            {
                arguments.Add(new Argument(MockSolverParameterPrefix + MockSolverParameterNameExitCode));
                // Concatenating with an empty string turns the invariant-formatted code into the
                // argument text, for example "3".
                arguments.Add(new Argument("" + controller.ExitCode.ToString(CultureInfo.InvariantCulture)));
            }

            // Generate Mock Solver argument to force creation of added files.
            foreach (KeyValuePair<TestJobFileSize, int> kvp in controller.OutputFileHandler.FileDictionary)
            {
                // Each positive medium or large entry adds its own pair of name and size options.
                // With both present, both pairs are added in the dictionary's enumeration order.
                // Any positive count gives the same arguments as a count of one.
                switch (kvp.Key)
                {
                    case TestJobFileSize.Medium:
                        if (kvp.Value > 0)
                        {
                            arguments.Add(new Argument(MockSolverParameterPrefix + MockSolverParameterNameLargeFileName));
                            arguments.Add(new Argument(MockSolverTestingClient.BaseOutputLargeFileName));
                            arguments.Add(new Argument(MockSolverParameterPrefix + MockSolverParameterNameLargeFile));
                            arguments.Add(
                                new Argument(MockSolverTestingClient.MediumFileSizeMb.ToString(CultureInfo.InvariantCulture)));
                        }

                        break;
                    case TestJobFileSize.Large:
                        if (kvp.Value > 0)
                        {
                            arguments.Add(new Argument(MockSolverParameterPrefix + MockSolverParameterNameLargeFileName));
                            arguments.Add(new Argument(MockSolverTestingClient.BaseOutputLargeFileName));
                            arguments.Add(new Argument(MockSolverParameterPrefix + MockSolverParameterNameLargeFile));
                            arguments.Add(
                                new Argument(
                                    MockSolverTestingClient.LargeFileSizeMb.ToString(CultureInfo.InvariantCulture)));
                        }

                        break;
                    case TestJobFileSize.Small:
                        // Small files handled separately
                        break;
                    default:
                        throw new ArgumentException("TesJobFileSize is out of expected range");
                }
            }

            // If we are running in distributed mode we need MPI arguments
            if (controller.NumberOfCores > 1)
            {
                // The MPI type is fixed whenever more than one core is used.
                arguments.Add(new Argument(MockSolverParameterPrefix + MockSolverParameterNameMpiType));
                arguments.Add(new Argument("Ibm"));
                arguments.Add(new Argument(MockSolverParameterPrefix + MockSolverParameterNameMachineList));
                // The machine list comes from the environment variable, in each platform's syntax,
                // and is not quoted, unlike the directory values.
                arguments.Add(
                    new Argument(
                        string.Format(
                            "%{0}%",
                            RsmEnvironmentVariableMachineList),
                        windowsPlatform));
                arguments.Add(
                    new Argument(
                        string.Format(
                            "${0}",
                            RsmEnvironmentVariableMachineList),
                        linuxPlatform));
            }

            // The command waits for completion, runs on the controller's core count, uses no
            // redirection and sets no extra environment variables.
            var commandsXmlFile = new CommandsXmlFile(
                jobName,
                SynchronousExecution.WaitForCompletion,
                controller.NumberOfCores,
                Redirect.NoRedirect,
                applications,
                arguments,
                new List<EnvironmentVariable>());
            // This file must exist before submission, because its name is already in the upload
            // list unless input handling is automatic.
            commandsXmlFile.SaveToDirectory(clientDirectory, MockSolverTestingClient.CommandsXmlFileName);
        }

        /// <summary>
        /// A random subdirectory is created under the given root, or under the user temp directory
        /// when none is given, so each job has its own client directory; a root that does not exist
        /// throws.
        /// </summary>
        private static string CreateNewClientDirectory(string rootTemporaryClientDirectory)
        {
            // A null or empty root falls back to the user temp directory; a whitespace-only root
            // is kept and then fails the existence check.
            if (string.IsNullOrEmpty(rootTemporaryClientDirectory))
            {
                rootTemporaryClientDirectory = ApplicationConfiguration.UserTempDirectory;
            }

            // Environment variables in the root are expanded before the existence check, so
            // something like %TEMP% works.
            string expanded = PathHelper.ExpandEnvironmentVariables(rootTemporaryClientDirectory, true);
            if (!Directory.Exists(expanded))
            {
                throw new DirectoryNotFoundException(
                    Message.Format(
                        "Directory does not exist : {0}",
                        expanded));
            }

            // Path.GetRandomFileName gives a fresh random name, so separate calls get separate
            // client directories under the same root.
            string subDirectoryPath = Path.Combine(expanded, Path.GetRandomFileName());
            Directory.CreateDirectory(subDirectoryPath);

            return subDirectoryPath;
        }

        /// <summary>
        /// A queue whose cluster neither transfers files nor has a local scratch directory runs in
        /// the staging directory, which changes the files the validation expects.
        /// </summary>
        private static void SetNoFileTransferOptionInJobController(string queue, TestJobController jobController)
        {
            // Looks up the cluster configuration for the queue name. Its file-transfer mode and
            // local scratch path decide the flag below.
            var configurationManager = new ConfigurationManager();

            ClusterConfiguration clusterConfiguration = configurationManager.GetClusterConfigFromQueueName(queue);

            // Both conditions must hold. A cluster with no transfer but with a scratch directory
            // leaves the flag as it was.
            if (clusterConfiguration.FileTransferOption == FileTransferOption.None &&
                String.IsNullOrWhiteSpace(clusterConfiguration.LocalScratchDirectory))
            {
                jobController.NoFileCopyOption = true;
            }
        }

        /// <summary>
        /// Null without the subdirectory flag. Otherwise it is the mangled first input
        /// subdirectory, which the interrupt argument is mangled against.
        /// </summary>
        private static string DetermineFinalInputSubdirectory(TestFileHandler inputFileHandler)
        {
            string finalSubdirectory = null;

            if (inputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory))
            {
                // ReSharper disable once StringLiteralTypo
                finalSubdirectory = inputFileHandler.MangleBaseNameWithOptions(
                    MockSolverTestingClient.BaseInputSubdirName1,
                    null);
            }

            return finalSubdirectory;
        }

        /// <summary>
        /// Null without the flag. Otherwise it is the mangled output subdirectory, used for the
        /// log, progress file and their globs.
        /// </summary>
        private static string DetermineFinalOutputSubdirectory(TestFileHandler outputFileHandler)
        {
            string finalSubdirectory = null;

            // ReSharper disable once InvertIf
            if (outputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory))
            {
                // ReSharper disable once StringLiteralTypo
                finalSubdirectory = outputFileHandler.MangleBaseNameWithOptions(
                    MockSolverTestingClient.BaseOutputSubdirectory,
                    null);
            }

            return finalSubdirectory;
        }

        /// <summary>
        /// Writes the numbered transfer-test files for each size and returns upload definitions by
        /// glob. Medium and large loops rewrite the same numbered names, so the final file size
        /// comes from the last size written.
        /// </summary>
        private static List<JobFileDefinition> CreateFilesForInputFileTransferTesting(
            string baseDirectory,
            string baseFileName,
            TestJobController controller)
        {
            var inputFiles = new List<JobFileDefinition>();

            // Counts come from GetAdditionalFileSizeNumbers, so a Small count of 1 produces no
            // transfer files here.
            GetAdditionalFileSizeNumbers(controller.InputFileHandler, out int small, out int medium, out int large);

            // Transfer files use the same names "inputfiletransfertest1", "...2", etc. for every
            // size, so a later size overwrites the earlier ones of the same index.
            if (small > 0)
            {
                // Names count from 1, for example "inputfiletransfertest1" through
                // "inputfiletransfertest3" for a count of 3.
                for (int i = 1; i <= small; i++)
                {
                    inputFiles.Add(
                        CreateBasicInputFileWithoutManglingAndWithGlobbing(
                            baseDirectory,
                            baseFileName + i,
                            controller.InputFileHandler,
                            SmallFileSizeKb * 1024L,
                            controller.InputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.IsBinary)));
                }
            }

            if (medium > 0)
            {
                for (int i = 1; i <= medium; i++)
                {
                    inputFiles.Add(
                        CreateBasicInputFileWithoutManglingAndWithGlobbing(
                            baseDirectory,
                            baseFileName + i,
                            controller.InputFileHandler,
                            MediumFileSizeMb * 1024L * 1024,
                            controller.InputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.IsBinary)));
                }
            }

            if (large > 0)
            {
                for (int i = 1; i <= large; i++)
                {
                    inputFiles.Add(
                        CreateBasicInputFileWithoutManglingAndWithGlobbing(
                            baseDirectory,
                            baseFileName + i,
                            controller.InputFileHandler,
                            LargeFileSizeMb * 1024L * 1024,
                            controller.InputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.IsBinary)));
                }
            }

            // Cleanup null definitions
            return
                inputFiles.Where(x => x != null && !string.IsNullOrWhiteSpace(x.SearchPattern)).ToList();
        }

        /// <summary>
        /// The file is written with its plain name, and a null definition is returned when the
        /// filter gives no pattern.
        /// </summary>
        private static JobFileDefinition CreateBasicInputFileWithoutManglingAndWithGlobbing(
            string baseDirectory,
            string fileName,
            TestFileHandler fileHandler,
            long size,
            bool isBinary)
        {
            // The name is not mangled. The size is passed in bytes, for example 102,400 for a
            // small file, and the binary flag comes from the input handler.
            FileUtilities.CreateTestFile(Path.Combine(baseDirectory, fileName), "JustSomeJunkDataHere", size, isBinary);

            // ReSharper disable once StringLiteralTypo
            string parameterString = fileHandler.GetGlobFromName(string.Empty, fileName, true);
            // A blank pattern means the file was written but is not listed, so it will not be
            // uploaded by this entry.
            if (string.IsNullOrWhiteSpace(parameterString))
            {
                return null;
            }

            return new JobFileDefinition(parameterString, MockSolverTestingClient.NormalFileTag);
        }

        /// <summary>
        /// Builds a download or upload entry for a generated file. It mangles the base name, globs
        /// it under the given subdirectory, and returns null when no pattern results.
        /// </summary>
        private static JobFileDefinition MangleNameIntoFileDefinition(
            string subDirectory,
            string baseFileName,
            TestFileHandler fileHandler,
            string fileTag,
            bool allowAutoNull)
        {
            // The name is mangled without a subdirectory; the subdirectory goes only into the glob
            // pattern.
            string mangled = fileHandler.MangleBaseNameWithOptions(baseFileName, null);
            // allowAutoNull is passed through unchanged. With true, a blank result leads to a null
            // entry that the callers' filters remove.
            string fileName = fileHandler.GetGlobFromName(
                subDirectory,
                mangled,
                allowAutoNull);
            // A null return here becomes a dropped entry in every caller's list.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            return new JobFileDefinition(fileName, fileTag);
        }

        /// <summary>
        /// Writes a mangled input file under baseDirectory/subDirectory with the given content. It
        /// returns its upload entry with the glob relative to the client directory, or null when no
        /// pattern results.
        /// </summary>
        private static JobFileDefinition CreateInputTestFileInDirectory(
            string baseDirectory,
            string subDirectory,
            string baseFileName,
            string content,
            TestFileHandler fileHandler,
            string fileTag,
            bool allowAutoNull)
        {
            // Mangling ignores the subdirectory. The subdirectory is added separately both to the
            // on-disk path and to the glob.
            string mangled = fileHandler.MangleBaseNameWithOptions(baseFileName, null);
            // An empty subdirectory puts the file in the client root.
            FileUtilities.CreateTestFile(
                PathHelper.Combine(baseDirectory, subDirectory, mangled),
                content,
                1);
            // The glob is built from the same subdirectory and mangled name as the file on disk,
            // so the pattern matches the file just written.
            string parameterString = fileHandler.GetGlobFromName(
                subDirectory,
                mangled,
                allowAutoNull);
            if (string.IsNullOrWhiteSpace(parameterString))
            {
                return null;
            }

            return new JobFileDefinition(parameterString, fileTag);
        }

        /// <summary>
        /// Creates a mangled subdirectory and returns only its leaf name. Callers combine that name
        /// with their own base to get relative paths.
        /// </summary>
        private static string CreateDirectoryInDirectory(
            string directory,
            string baseSubDirectoryName,
            TestFileHandler fileHandler)
        {
            string mangled = fileHandler.MangleBaseNameWithOptions(baseSubDirectoryName, null);

            // DirectoryInfo.Name is the last path component, and creating an existing directory
            // succeeds. That is why validation can call this again on folders that already exist.
            return Directory.CreateDirectory(Path.Combine(directory, mangled)).Name;
        }

        /// <summary>
        /// The base file name and client directory must not be empty; otherwise
        /// ArgumentNullException is thrown with the value itself as its parameter name.
        /// </summary>
        private static string GetFullPathOfFileWithSubdirAndMangling(
            string clientDirectory,
            string baseSubDirectoryName,
            string baseFileName,
            TestFileHandler fileHandler)
        {
            if (string.IsNullOrWhiteSpace(baseFileName))
            {
                throw new ArgumentNullException(baseFileName);
            }

            if (string.IsNullOrWhiteSpace(clientDirectory))
            {
                throw new ArgumentNullException(clientDirectory);
            }

            // The subdirectory is used only when the handler's flag is set; otherwise the file
            // sits directly in the client directory.
            string subDirectory = null;
            if (fileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory))
            {
                // This is the same mangled first-subdirectory name that
                // DetermineFinalInputSubdirectory gives for input handlers.
                subDirectory = fileHandler.MangleBaseNameWithOptions(baseSubDirectoryName, null);
            }

            // Here the subdirectory is passed into mangling, so the returned name already includes
            // it before it is joined to the client directory.
            string mangled = fileHandler.MangleBaseNameWithOptions(baseFileName, subDirectory);

            // Joined to the client directory, giving the absolute path used for writing, checking
            // or deleting.
            return Path.Combine(clientDirectory, mangled);
        }


        #endregion

        #region Private Helpers

        /// <summary>
        /// Runs the mid-job step for the controller's action and returns false on any failed call
        /// or check. Inquire fetches and checks the progress file, deletes it, writes the interrupt
        /// file and interrupts. Interrupt writes the file and interrupts. Abort aborts and waits.
        /// </summary>
        private bool PerformAndValidateIntermediateResult(
            string clientDirectory,
            IInteractionClient client,
            object actionAndValidationInfo)
        {
            // Every action callback gets the controller as its info object and fails at once on
            // anything else.
            var controller = actionAndValidationInfo as TestJobController;
            if (controller == null)
            {
                throw new InvalidOperationException("validation info must be the controller");
            }

            IDownloadResult downloadResult;
            switch (controller.RuntimeOption)
            {
                // A plain run must never reach this callback. Its appearance means the result was
                // set up with the wrong callback for this action.
                case TestJobAction.None:
                    throw new InvalidOperationException(
                        "Jobs with no Action defined should never get the PerformSpecialOperation Call");
                case TestJobAction.Inquire:
                    // For an inquire job the progress file is requested by tag, by glob or by
                    // exact name, matching the output filtering.
                    string finalOutputSubdirectory = DetermineFinalOutputSubdirectory(controller.OutputFileHandler);
                    // Mangled with the subdirectory included, so in explicit mode the name sent to
                    // the inquire call already carries the subdirectory.
                    string sansSubdirectoryName = controller.OutputFileHandler.MangleBaseNameWithOptions(
                        MockSolverTestingClient.InquireOutputFileName, finalOutputSubdirectory);
                    // The glob is built from that subdirectory-bearing name and the subdirectory
                    // again, with allowAutoNull false.
                    string sansSubdirectoryGlob = controller.OutputFileHandler.GetGlobFromName(finalOutputSubdirectory, sansSubdirectoryName, false);

                    switch (controller.OutputFileHandler.Filtering)
                    {
                        // Automatic filtering asks for files by the progress tag, matching the tag
                        // the download list gave the progress file.
                        case TestJobFileFiltering.Automatic:
                            WriteMessage(
                                controller,
                                false,
                                1,
                                true,
                                "Calling inquire by tag for: {0}",
                                MockSolverTestingClient.ProgressFileTag);
                            downloadResult = client.InquireByTagAndWait(MockSolverTestingClient.ProgressFileTag);
                            break;
                        // Glob filtering sends the pattern; explicit filtering below sends the
                        // exact mangled name.
                        case TestJobFileFiltering.GlobMatch:
                            WriteMessage(
                                controller,
                                false,
                                1,
                                true,
                                "Calling inquire by name for: {0}",
                                sansSubdirectoryGlob);
                            downloadResult = client.InquireByNameAndWait(sansSubdirectoryGlob);
                            break;
                        case TestJobFileFiltering.Explicit:
                            WriteMessage(
                                controller,
                                false,
                                1,
                                true,
                                "Calling inquire by name for: {0}",
                                sansSubdirectoryName);
                            downloadResult = client.InquireByNameAndWait(sansSubdirectoryName);
                            break;
                        default:
                            throw new ArgumentException("Invalid output file handler Filtering option.");
                    }

                    // A failed inquire download ends the intermediate step as a failure without
                    // interrupting the job.
                    if (!downloadResult.Successful)
                    {
                        // The job stays running; the return value is the only signal of the
                        // failure.
                        return false;
                    }

                    // Check intermediate results
                    if (!CheckForOutputFile(
                        clientDirectory,
                        MockSolverTestingClient.BaseOutputSubdirectory,
                        MockSolverTestingClient.InquireOutputFileName,
                        controller))
                    {
                        // The progress file must have arrived at its mangled path in the client
                        // directory, otherwise the step fails before any interrupt.
                        return false;
                    }

                    // this needs to be removed for the next write out to work
                    string fullPath = GetFullPathOfFileWithSubdirAndMangling(
                        clientDirectory,
                        MockSolverTestingClient.BaseOutputSubdirectory,
                        MockSolverTestingClient.InquireOutputFileName,
                        controller.OutputFileHandler);

                    // The path is built from the output handler, with the subdirectory only when
                    // its flag is set, matching where the check above found the file.
                    WriteMessage(
                        controller,
                        false,
                        1,
                        true,
                        "Removing inquired file: {0}",
                        fullPath);
                    // Deletion is skipped with a log line if the file is already gone; the step
                    // still carries on.
                    TryDeleteFile(fullPath, controller);

                    // The interrupt file is written before the interrupt call so the solver sees
                    // it when it is asked to stop.
                    IntermediateClientDirectoryWriter(clientDirectory, actionAndValidationInfo);

                    // now finish up the job
                    WriteMessage(
                        controller,
                        false,
                        1,
                        true,
                        "Stopping inquire job by calling interrupt");
                    // If the interrupt fails, the callback returns false, and the interrupt file
                    // just written stays in the client directory.
                    if (!client.TryInterruptAndWait())
                    {
                        return false;
                    }

                    break;
                case TestJobAction.Interrupt:

                    // Need to write out the interrupt file now
                    IntermediateClientDirectoryWriter(clientDirectory, actionAndValidationInfo);
                    WriteMessage(
                        controller,
                        false,
                        1,
                        true,
                        "Calling Interrupt");
                    if (!client.TryInterruptAndWait())
                    {
                        return false;
                    }

                    break;
                // Abort writes no file. Only the success of the abort-and-wait call decides the
                // result, and the returned status is not used here.
                case TestJobAction.Abort:
                    WriteMessage(
                        controller,
                        false,
                        1,
                        true,
                        "Calling Abort");
                    if (!client.TryAbortAndWaitForCompletion(out IJobStatus abortStatus))
                    {
                        return false;
                    }

                    break;
                default:
                    throw new InvalidOperationException("Invalid Job runtime timing option");
            }

            // Reached only after the action call for the job's option has succeeded.
            return true;
        }

        // ReSharper disable once UnusedParameter.Local
        private void IntermediateClientDirectoryWriter(string clientDirectory, object actionInfo)
        {
            // Fails with ArgumentException rather than the InvalidOperationException used by the
            // other callbacks.
            var controller = actionInfo as TestJobController;
            if (controller == null)
            {
                throw new ArgumentException("actionInfo must be the controller");
            }

            // Other actions write nothing here, so this is a no-op for plain and abort jobs.
            if (controller.RuntimeOption == TestJobAction.Inquire ||
                controller.RuntimeOption == TestJobAction.Interrupt)
            {
                // Uses the input handler and the first input subdirectory, giving the same path
                // the solver's interrupt argument was mangled with.
                string fullPath = GetFullPathOfFileWithSubdirAndMangling(
                    clientDirectory,
                    MockSolverTestingClient.BaseInputSubdirName1,
                    MockSolverTestingClient.InterruptInputFileName,
                    controller.InputFileHandler);
                WriteMessage(
                    controller,
                    false,
                    1,
                    true,
                    "Creating interrupt file: {0}",
                    fullPath);
                // One line of fixed content; the file only needs to exist for the solver to react.
                FileUtilities.CreateTestFile(
                    fullPath,
                    "This file is supposed to trigger an interrupt",
                    1);
            }
        }

        // ReSharper disable once UnusedParameter.Local
        private void IntermediateClientDirectoryCleanup(string clientDirectory, object actionInfo)
        {
            var controller = actionInfo as TestJobController;
            if (controller == null)
            {
                throw new ArgumentException("actionInfo must be the controller");
            }

            // Stays true only when there was neither a transfer file nor an interrupt file to
            // remove, and is used only to log that fact.
            bool nothingToCleanUp = true;
            // Mirrors the transfer-file counts. Each size deletes names 1 to its count, so
            // overlapping names across sizes are attempted more than once, and repeats only log a
            // missing file.
            foreach (KeyValuePair<TestJobFileSize, int> kvp in controller.InputFileHandler.FileDictionary)
            {
                switch (kvp.Key)
                {
                    case TestJobFileSize.Small:
                        // Same threshold as GetAdditionalFileSizeNumbers: a Small count of 1 made
                        // no file, so there is nothing to delete.
                        if (kvp.Value > 1)
                        {
                            nothingToCleanUp = false;
                            // Paths are unmangled and in the client root, matching how
                            // CreateBasicInputFileWithoutManglingAndWithGlobbing wrote them.
                            for (int i = 1; i <= kvp.Value; i++)
                            {
                                string fullPath = Path.Combine(
                                    clientDirectory,
                                    MockSolverTestingClient.BaseInputFileTransferTestingName + i);
                                WriteMessage(
                                    controller,
                                    false,
                                    1,
                                    true,
                                    "Removing input FileTransfer file: {0}",
                                    fullPath);
                                TryDeleteFile(fullPath, controller);
                            }
                        }

                        break;
                    case TestJobFileSize.Medium:
                    case TestJobFileSize.Large:
                        // Medium and large share one branch because both wrote the same numbered
                        // names in the client root.
                        if (kvp.Value > 0)
                        {
                            nothingToCleanUp = false;
                            for (int i = 1; i <= kvp.Value; i++)
                            {
                                string fullPath = Path.Combine(
                                    clientDirectory,
                                    MockSolverTestingClient.BaseInputFileTransferTestingName + i);
                                WriteMessage(
                                    controller,
                                    false,
                                    1,
                                    true,
                                    "Removing input FileTransfer file: {0}",
                                    fullPath);
                                TryDeleteFile(fullPath, controller);
                            }
                        }

                        break;
                    default:
                        throw new ArgumentException("the TestJobFileSize was invalid");
                }
            }

            // Inquire and interrupt both remove the interrupt file at the same mangled path it was
            // written to, so final validation does not count it.
            if (controller.RuntimeOption == TestJobAction.Inquire)
            {
                nothingToCleanUp = false;
                string fullPath = GetFullPathOfFileWithSubdirAndMangling(
                    clientDirectory,
                    MockSolverTestingClient.BaseInputSubdirName1,
                    MockSolverTestingClient.InterruptInputFileName,
                    controller.InputFileHandler);
                WriteMessage(
                    controller,
                    false,
                    1,
                    true,
                    "Removing interrupt file: {0}",
                    fullPath);
                TryDeleteFile(fullPath, controller);
            }
            else if (controller.RuntimeOption == TestJobAction.Interrupt)
            {
                nothingToCleanUp = false;
                string fullPath = GetFullPathOfFileWithSubdirAndMangling(
                    clientDirectory,
                    MockSolverTestingClient.BaseInputSubdirName1,
                    MockSolverTestingClient.InterruptInputFileName,
                    controller.InputFileHandler);
                WriteMessage(
                    controller,
                    false,
                    1,
                    true,
                    "Removing interrupt file: {0}",
                    fullPath);
                TryDeleteFile(fullPath, controller);
            }

            // Logged only when no transfer file and no interrupt file was involved.
            if (nothingToCleanUp)
            {
                WriteMessage(
                    controller,
                    false,
                    1,
                    true,
                    "No cleanup necessary for intermediate task {0}.",
                    controller.RuntimeOption);
            }
        }

        /// <summary>
        /// A missing file is logged and reported as false instead of throwing; the caller here
        /// ignores the result.
        /// </summary>
        private bool TryDeleteFile(string fullFilePath, TestJobController controller)
        {
            // Checked first so a file that is already gone only logs its bare name instead of
            // raising an error.
            if (!File.Exists(fullFilePath))
            {
                WriteMessage(
                    controller,
                    false,
                    1,
                    true,
                    "Failed to remove Non-Existant file: {0}",
                    Path.GetFileName(fullFilePath));
                return false;
            }

            // File.Delete can still throw, for example when another process holds the file open.
            File.Delete(fullFilePath);
            return true;
        }

        private bool CheckForOutputFile(
            string clientDirectory,
            string baseOutputSubdirectory,
            string baseOutputFileName,
            TestJobController controller)
        {
            // With a subdirectory the output path is built from the client directory plus that
            // subdirectory, otherwise from the client directory alone.
            string subdirName = controller.OutputFileHandler.OtherFlags.HasFlag(
                TestJobFileCreationFlags.UseSubdirectory)
                ? controller.OutputFileHandler.MangleBaseNameWithOptions(baseOutputSubdirectory, null)
                : null;

            // The mangled name includes the full client path, for example the client directory
            // joined with the mangled output subdirectory, so the result is checked as an absolute
            // path.
            string mangledOutputFile = controller.OutputFileHandler.MangleBaseNameWithOptions(
                baseOutputFileName,
                subdirName != null ? Path.Combine(clientDirectory, subdirName) : clientDirectory);

            // Logs a validation line either way and returns whether the file exists.
            return CheckFileExistsAndWriteValidationStatement(mangledOutputFile, controller);
        }

        private bool CheckFileExistsAndWriteValidationStatement(string expectedOutputFileName, TestJobController controller)
        {
            // A missing file is logged with the error marker at indent level 2.
            if (!File.Exists(expectedOutputFileName))
            {
                WriteMessage(
                    controller,
                    true,
                    2,
                    true,
                    ValidationFileNotFoundFormat,
                    expectedOutputFileName);
                return false;
            }

            WriteMessage(
                controller,
                false,
                2,
                true,
                SuccessfullyValidatedOutputFileFormat,
                expectedOutputFileName);
            return true;
        }

        /// <summary>
        /// Checks the finished client directory. Every expected input, the commands file and the
        /// remote listing must be present; status and download must match the action; MPI pair
        /// files must match; outputs must exist per action. The total file count must then equal
        /// the number of files proven present. Transfer-test and interrupt files are not counted,
        /// so cleanup must have removed them.
        /// </summary>
        private bool ValidateFinalResult(
            string clientDirectory,
            IDownloadResult downloadResult,
            IJobStatus finalStatus,
            object validationInfo)
        {
            // Every file under the client directory is counted, so the final count check fails on
            // any stray file, including the directories this method creates further down only if
            // files are put in them.
            string[] files = Directory.EnumerateFiles(clientDirectory, "*", SearchOption.AllDirectories).ToArray();
            // Paths are made relative to the client directory with forward slashes, e.g.
            // "C:\tmp\abc\testinputsubdir\testsub1.db" becomes "testinputsubdir/testsub1.db", so
            // they compare ordinally against the expected names.
            string[] virtualFiles = files.Select(x => x.Replace(clientDirectory, string.Empty).Replace('\\', '/').TrimStart('/')).ToArray();

            // The client directory's files were already listed before this cast, so a failed cast
            // throws after that work.
            var controller = validationInfo as TestJobController;
            if (controller == null)
            {
                throw new InvalidOperationException("validation info must be the controller");
            }

            // The base input is always expected, in the client root with its mangled name.
            var expectedFilesToUpload = new List<string>{controller.InputFileHandler.MangleBaseNameWithOptions(MockSolverTestingClient.BaseInputFileName1, string.Empty)};
            // Rebuilds the same relative folder names CreateInputTestFilesAndFolders used; the
            // folders already exist, so these calls return their names.
            if (controller.InputFileHandler.OtherFlags.HasFlag(TestJobFileCreationFlags.UseSubdirectory))
            {
                // ReSharper disable once StringLiteralTypo
                string validInputSubDirectory1 =
                    CreateDirectoryInDirectory(clientDirectory, MockSolverTestingClient.BaseInputSubdirName1, controller.InputFileHandler);

                // ReSharper disable once StringLiteralTypo
                string validInputSubDirectory2 =
                    CreateDirectoryInDirectory(clientDirectory, MockSolverTestingClient.BaseInputSubdirName2, controller.InputFileHandler);

                // ReSharper disable once StringLiteralTypo
                string validInputSubSubDirectory = Path.Combine(
                    validInputSubDirectory2,
                    CreateDirectoryInDirectory(
                        Path.Combine(clientDirectory, validInputSubDirectory2),
                        MockSolverTestingClient.BaseInputSubdirName3,
                        controller.InputFileHandler));

                // ReSharper disable once StringLiteralTypo
                expectedFilesToUpload.Add(
                    controller.InputFileHandler.MangleBaseNameWithOptions(
                        MockSolverTestingClient.BaseInputFileName2,
                        validInputSubDirectory1));

                // ReSharper disable once StringLiteralTypo
                expectedFilesToUpload.Add(
                    controller.InputFileHandler.MangleBaseNameWithOptions(
                        MockSolverTestingClient.BaseInputFileName3,
                        validInputSubDirectory2));

                // ReSharper disable once StringLiteralTypo
                expectedFilesToUpload.Add(
                    controller.InputFileHandler.MangleBaseNameWithOptions(
                        MockSolverTestingClient.BaseInputFileName4,
                        validInputSubSubDirectory));

                // ReSharper disable once StringLiteralTypo
                expectedFilesToUpload.Add(
                    controller.InputFileHandler.MangleBaseNameWithOptions(
                        MockSolverTestingClient.BaseInputFileName5,
                        validInputSubSubDirectory));
            }

            // commands.xml stays in the client directory, so it is expected there too.
            var expectedFilesDownloaded = new List<string>
                                          {
                                              MockSolverTestingClient.CommandsXmlFileName
                                          };

            // Every name in this list must be found locally, or validation stops at the first
            // missing one.
            var finalList = new List<string>();
            finalList.AddRange(expectedFilesToUpload);
            finalList.AddRange(expectedFilesDownloaded);

            // Some files that could have been downloaded, but don't need to exist to validate.
            var optionalFiles = new List<string>
                                {
                                    // RSM v20.1 startup files
                                    "control.txt",
                                    "restart.xml",
                                    "stdout.rsmout",
                                    "stderr.rsmout",
                                    "stdout_kill.rsmout",
                                    "stderr_kill.rsmout",
                                    "stderr.live",
                                    "stdout.live",
                                    "liveLogLastPositions.rsm",

                                    // Generated soon after the v20.1 startup files
                                    "clusterjob.bat",
                                    "clusterjob.sh",
                                    "UploadFileInfo.rsmxml",
                                    "DirectoryLocker.lock",
                                    "hostfile"
                                };

            // These names only widen the remote listing check. Locally, none of the optional
            // startup files are counted, so any that appear make the count check fail.
            var clientFileList = new List<string>();
            clientFileList.AddRange(expectedFilesDownloaded);
            clientFileList.AddRange(optionalFiles);

            // With the no-file-copy option, the job id file can also appear in the remote listing,
            // so it is allowed there.
            if (TestbenchRunSet && controller.NoFileCopyOption)
            {
                clientFileList.Add(controller.TestJobName + ".jobid");
            }

            // Files in this list are counted only when present. Their absence never fails
            // validation.
            var allOptionalFiles = new List<string>();
            if (TestbenchRunSet)
            {
                allOptionalFiles.Add(controller.TestJobName + ".jobid");
            }
            // The hostfile is only allowed locally when the no-file-copy option is set; otherwise
            // a local hostfile throws off the count.
            if (controller.NoFileCopyOption)
            {
                allOptionalFiles.Add("hostfile");
            }

            // expectedCountOfFiles must be raised exactly once for every file that a check below
            // proves present, because the total is compared with the real file count at the end.
            int expectedCountOfFiles = 0;

            // Backslashes become forward slashes so subdirectory paths compare ordinally with the
            // relative client paths.
            foreach (string expected in
                finalList.Select(x => x.Replace('\\', '/')))
            {
                // Matching is exact and case-sensitive.
                if (virtualFiles.Contains(expected, StringComparer.Ordinal))
                {
                    WriteMessage(
                        controller,
                        false,
                        2,
                        true,
                        MockSolverTestingClient.SuccessfullyValidatedInputFileFormat,
                        expected);
                    expectedCountOfFiles++;
                }
                else
                {
                    WriteMessage(
                        controller,
                        true,
                        2,
                        true,
                        MockSolverTestingClient.ValidationFileNotFoundFormat,
                        expected);
                    WriteMessage(
                        controller,
                        true,
                        3,
                        true,
                        "FileList:");
                    foreach (string virtualFile in virtualFiles)
                    {
                        WriteMessage(
                            controller,
                            true,
                            4,
                            true,
                            "File: {0}",
                            virtualFile);
                    }

                    return false;
                }
            }

            // Each optional file found adds one to the count.
            foreach (string expected in
                allOptionalFiles.Select(x => x.Replace('\\', '/')))
            {
                if (virtualFiles.Contains(expected, StringComparer.Ordinal))
                {
                    WriteMessage(
                        controller,
                        false,
                        2,
                        true,
                        MockSolverTestingClient.SuccessfullyValidatedInputFileFormat,
                        expected);
                    expectedCountOfFiles++;
                }
            }

            // The remote directory listing is only produced when the solver actually ran, so an
            // abort is checked only when the abort came after the job was running.
            if (controller.RuntimeOption != TestJobAction.Abort ||
                ShouldFilesShouldBeProducedFromACancelledJob(controller))
            {
                // The listing must be in the client root. The checker receives the uploaded-input
                // list and the allowed extras.
                if (!CheckDirectoryListingIsCorrect(Path.Combine(clientDirectory, DirectoryListingFileName),
                    expectedFilesToUpload, clientFileList, controller))
                {
                    return false;
                }
            }

            // CheckForCommonFailures returns true when something failed, unlike the other checks,
            // which return true on success.
            if (CheckForCommonFailures(controller, downloadResult, finalStatus))
            {
                return false;
            }

            // Check to see that MPI files are found and properly renamed
            int mpiCount;
            // On success mpiCount is the number of pair files seen. For example, 3 cores give 6,
            // while aborts before running or nonzero exit codes give 0.
            if (!CheckForDistributedMpiFiles(clientDirectory, controller, out mpiCount))
            {
                return false;
            }

            // MPI files are counted only through this total; no other check counts them.
            expectedCountOfFiles += mpiCount;

            // Validate outputs
            if (controller.RuntimeOption != TestJobAction.Abort)
            {
                // The count goes up before each check. A failed check returns at once, so a count
                // raised this way is never used after a failure.
                expectedCountOfFiles++;

                if (!CheckForOutputFile(
                    clientDirectory,
                    MockSolverTestingClient.BaseOutputSubdirectory,
                    MockSolverTestingClient.BaseOutputFileName,
                    controller))
                {
                    return false;
                }

                // The listing was already checked for content above. Here it is counted once as a
                // local file.
                expectedCountOfFiles++;
                if (!CheckFileExistsAndWriteValidationStatement(
                    Path.Combine(clientDirectory, MockSolverTestingClient.DirectoryListingFileName),
                    controller))
                {
                    return false;
                }

                // if no file filtering was used in this method, the extra exit code file still gets downloaded
                if (controller.OutputFileHandler.Filtering == TestJobFileFiltering.Automatic ||
                    controller.NoFileCopyOption ||
                    controller.ExitCode != 0)
                {
                    // Automatic output, no file copy, or a nonzero exit code each make the
                    // exit-code file appear locally.
                    expectedCountOfFiles++;
                    if (!CheckFileExistsAndWriteValidationStatement(
                        Path.Combine(clientDirectory, MockSolverTestingClient.MockSolverExitCodeFileExpected),
                        controller))
                    {
                        return false;
                    }
                }

                // Check large file creation
                foreach (KeyValuePair<TestJobFileSize, int> kvp in controller.OutputFileHandler.FileDictionary)
                {
                    // Each positive medium or large entry adds one file per core. With both
                    // present, the same names are checked twice and counted twice.
                    switch (kvp.Key)
                    {
                        case TestJobFileSize.Medium:
                        case TestJobFileSize.Large:

                            if (kvp.Value > 0)
                            {
                                // One large output file is expected per core, suffixed from 0,
                                // e.g. 2 cores give "largefileoutput_0_output.dat" and
                                // "largefileoutput_1_output.dat".
                                for (int i = 0; i < controller.NumberOfCores; i++)
                                {
                                    expectedCountOfFiles++;
                                    if (!CheckFileExistsAndWriteValidationStatement(
                                        Path.Combine(
                                            clientDirectory,
                                            MockSolverTestingClient.BaseOutputLargeFileName + SystemMessage.Format(
                                                OutputLargeFileAppendedFormat,
                                                i)),
                                        controller))
                                    {
                                        return false;
                                    }
                                }
                            }

                            break;
                        case TestJobFileSize.Small:

                            // small handled above
                            break;
                        default:
                            throw new ArgumentException("TestJobFileSize had an unexpected value");
                    }
                }
            }

            // Adds the action-specific files on top of the common ones.
            switch (controller.RuntimeOption)
            {
                // The progress file is counted here only for automatic output with file copying.
                // In other cases the intermediate step deleted it, and it is not expected again.
                case TestJobAction.Inquire:

                    // ReSharper disable once InvertIf
                    if (controller.OutputFileHandler.Filtering == TestJobFileFiltering.Automatic &&
                        !controller.NoFileCopyOption)
                    {
                        expectedCountOfFiles++;
                        if (!CheckForOutputFile(
                                clientDirectory,
                                MockSolverTestingClient.BaseOutputSubdirectory,
                                MockSolverTestingClient.InquireOutputFileName,
                                controller))
                        {
                            return false;
                        }
                    }

                    // Inquire jobs are ended by an interrupt, so they also leave the interrupted
                    // marker.
                    expectedCountOfFiles++;
                    if (!CheckFileExistsAndWriteValidationStatement(
                        Path.Combine(clientDirectory, MockSolverTestingClient.MockSolverInterruptCompleteFileExpected),
                        controller))
                    {
                        return false;
                    }

                    break;
                case TestJobAction.Interrupt:
                    // The marker written by the solver when it stops on the interrupt file.
                    expectedCountOfFiles++;
                    if (!CheckFileExistsAndWriteValidationStatement(
                        Path.Combine(clientDirectory, MockSolverTestingClient.MockSolverInterruptCompleteFileExpected),
                        controller))
                    {
                        return false;
                    }

                    break;
                // An abort before running leaves only inputs and commands.xml. An abort after
                // running also gives the log and the listing.
                case TestJobAction.Abort:

                    // only some inputs/outputs will get copied
                    if (ShouldFilesShouldBeProducedFromACancelledJob(controller))
                    {
                        // These two were not counted in the non-abort block above, which skips
                        // abort jobs.
                        expectedCountOfFiles++;
                        if (!CheckForOutputFile(
                            clientDirectory,
                            MockSolverTestingClient.BaseOutputSubdirectory,
                            MockSolverTestingClient.BaseOutputFileName,
                            controller))
                        {
                            return false;
                        }

                        expectedCountOfFiles++;
                        if (!CheckFileExistsAndWriteValidationStatement(
                            Path.Combine(clientDirectory, MockSolverTestingClient.DirectoryListingFileName),
                            controller))
                        {
                            return false;
                        }
                    }

                    break;
                case TestJobAction.None:
                    break;
                default:
                    throw new ArgumentException("RuntimeOption is out of bounds.");
            }

            // Any file beyond those counted, or a missing one that was never checked, makes the
            // test fail here.
            if (files.Length != expectedCountOfFiles)
            {
                // Logs both counts and then every absolute path found, so the extra or missing
                // file can be found from the messages.
                WriteMessage(
                    controller,
                    true,
                    2,
                    true,
                    "Expected {0} files in the client directory, but found {1}",
                    expectedCountOfFiles,
                    files.Length);

                WriteMessage(
                    controller,
                    true,
                    3,
                    true,
                    "FileList:");
                foreach (string file in files)
                {
                    WriteMessage(
                        controller,
                        true,
                        4,
                        true,
                        "File: {0}",
                        file);
                }

                return false;
            }

            // The count matched: every file present was accounted for by exactly one check above.
            WriteMessage(
                controller,
                false,
                2,
                true,
                "Successfully Validated output file count of {0}",
                expectedCountOfFiles);
            return true;
        }

        /// <summary>
        /// Reads the remote listing and checks that every expected input name is a line in it. The
        /// number of lines must equal the expected names plus the optional names found plus at most
        /// one identifier line. Failures are gathered and the full listing is logged once at the
        /// end.
        /// </summary>
        private bool CheckDirectoryListingIsCorrect(
            string fullPathToListingFile,
            List<string> expectedFiles,
            List<string> optionalFiles,
            TestJobController controller)
        {
            // Stays false unless a name is missing or the count differs. Both problems are
            // reported before returning.
            bool errorOccurred = false;

            // Adds the numbered transfer-test names with the same thresholds used when the files
            // were created, because the remote side should have received them.
            foreach (KeyValuePair<TestJobFileSize, int> kvp in controller.InputFileHandler.FileDictionary)
            {
                switch (kvp.Key)
                {
                    case TestJobFileSize.Small:
                        if (kvp.Value > 1)
                        {
                            for (int i = 1; i <= kvp.Value; i++)
                            {
                                // This appends to the caller's list, so expectedFiles grows on
                                // every call.
                                expectedFiles.Add(
                                    MockSolverTestingClient.BaseInputFileTransferTestingName + i);
                            }
                        }

                        break;
                    case TestJobFileSize.Medium:
                    case TestJobFileSize.Large:
                        if (kvp.Value > 0)
                        {
                            for (int i = 1; i <= kvp.Value; i++)
                            {
                                expectedFiles.Add(
                                    MockSolverTestingClient.BaseInputFileTransferTestingName + i);
                            }
                        }

                        break;
                    default:
                        throw new ArgumentException("InputFileHandler has values out of the expected range");
                }
            }

            // With no listing file the method returns false at once, without the count check or
            // the listing dump.
            if (!File.Exists(fullPathToListingFile))
            {
                WriteMessage(
                    controller,
                    false,
                    2,
                    true,
                    ValidationFileNotFoundFormat,
                    fullPathToListingFile);
                return false;
            }

            // Each line is taken as one relative path, exactly as the solver wrote it.
            string[] lines =
                File.ReadAllLines(fullPathToListingFile);

            // Leading slashes are trimmed after the slash change, so rooted-looking names still
            // compare with the listing lines.
            foreach (string expectedFile in expectedFiles
                .Select(x => x.Replace('\\', '/').TrimStart('/')))
            {
                // Ordinal comparison, so case and separators must match exactly.
                if (!lines.Contains(expectedFile, StringComparer.Ordinal))
                {
                    WriteMessage(
                        controller,
                        true,
                        2,
                        true,
                        "Expected Input file not found: {0}.",
                        expectedFile);
                    errorOccurred = true;
                }
                else
                {
                    WriteMessage(
                        controller,
                        false,
                        2,
                        true,
                        SuccessfullyValidatedRemoteFileFormat,
                        expectedFile);
                }
            }

            // The count starts from the expected list after the transfer-test inputs were added
            // above, so the remote listing must hold exactly these plus any optional files that
            // were found.
            int expectedCount = expectedFiles.Count;
            // Optional names are compared as given, without changing slashes.
            foreach (string optionalFile in optionalFiles)
            {
                if (lines.Contains(optionalFile, StringComparer.Ordinal))
                {
                    expectedCount++;
                    WriteMessage(
                        controller,
                        false,
                        2,
                        true,
                        SuccessfullyValidatedRemoteFileFormat,
                        optionalFile);
                }
            }

            // In RSM v20.1 startup files could be copied first, check for a UUID
            string uuid = lines.FirstOrDefault(
                x => new Regex(
                        @"^[{(]?[0-9A-F]{8}[-]?([0-9A-F]{4}[-]?){3}[0-9A-F]{12}[)}]?$",
                        RegexOptions.IgnoreCase)
                    .IsMatch(x));
            // Only the first line matching the identifier pattern is counted, so a second such
            // line makes the count check fail.
            if (!string.IsNullOrWhiteSpace(uuid))
            {
                WriteMessage(
                    controller,
                    false,
                    2,
                    true,
                    SuccessfullyValidatedRemoteFileFormat,
                    uuid);
                expectedCount++;
            }

            // For example, 5 expected inputs plus 1 optional file found plus 1 identifier line
            // require exactly 7 lines.
            if (lines.Length != expectedCount)
            {
                WriteMessage(
                    controller,
                    true,
                    2,
                    true,
                    "Expected {0} files in the remote directory, but found {1}",
                    expectedCount,
                    lines.Length);

                errorOccurred = true;
            }
            else
            {
                WriteMessage(
                    controller,
                    false,
                    2,
                    true,
                    "Successfully validated remote input file count of {0}",
                    expectedCount);
            }

            // The whole listing is dumped once, whichever check failed.
            if (errorOccurred)
            {
                WriteMessage(
                    controller,
                    true,
                    3,
                    true,
                    "FileList:");
                foreach (string line in lines)
                {
                    WriteMessage(
                        controller,
                        true,
                        4,
                        true,
                        "File: {0}",
                        line);
                }
            }

            // The method returns true only when no name was missing and the count matched.
            return !errorOccurred;
        }

        private bool CheckForDistributedMpiFiles(
            string clientDirectory,
            TestJobController controller,
            out int additionalFileCount)
        {
            // Set before any early return, so callers always receive zero when nothing was
            // checked.
            additionalFileCount = 0;
            int coreCount = controller.NumberOfCores;

            // An abort before running, or a nonzero exit code, produces no MPI data files, so
            // nothing is checked or counted.
            if (controller.RuntimeOption == TestJobAction.Abort)
            {
                if (!ShouldFilesShouldBeProducedFromACancelledJob(controller))
                {
                    return true;
                }
            }
            else if (controller.ExitCode != 0)
            {
                return true;
            }

            // A single core produces no pair files, so the method returns true with a count of
            // zero.
            if (coreCount > 1)
            {
                List<string> expectedFiles = GetBasicMockSolverOutputDataFileNames(coreCount);

                // The names come in pairs from GetBasicMockSolverOutputDataFileNames, actual then
                // expected, so the step is 2 and expectedFiles[i + 1] is always the matching
                // expected file.
                for (int i = 0; i < expectedFiles.Count; i += 2)
                {
                    // Paths are unmangled and in the client root, whatever the output subdirectory
                    // setting.
                    string eActualFile = Path.Combine(clientDirectory, expectedFiles[i]);

                    // Check that the Actual exists
                    if (!File.Exists(eActualFile))
                    {
                        WriteMessage(
                            controller,
                            true,
                            2,
                            true,
                            ValidationFileNotFoundFormat,
                            eActualFile);
                        return false;
                    }

                    // Each existing file adds one, so a full pass adds two per pair.
                    additionalFileCount++;

                    // Check that the Expected exists too
                    string expFile = Path.Combine(clientDirectory, expectedFiles[i + 1]);
                    if (!File.Exists(expFile))
                    {
                        WriteMessage(
                            controller,
                            true,
                            2,
                            true,
                            ValidationFileNotFoundFormat,
                            expFile);
                        return false;
                    }

                    // The expected file counts too, because it is also downloaded into the client
                    // directory.
                    additionalFileCount++;

                    // Check that both files match
                    if (File.ReadAllText(eActualFile) != File.ReadAllText(expFile))
                    {
                        // Both texts are written into the message, so large files make the log
                        // entry large.
                        WriteMessage(
                            controller,
                            true,
                            2,
                            true,
                            "Test validation failed, File does not match with expected output {0} \r\n {1} \r\n {2}",
                            eActualFile,
                            File.ReadAllText(eActualFile),
                            File.ReadAllText(expFile));
                        return false;
                    }

                    // The shared success format is extended with a second placeholder for the
                    // expected file's name.
                    WriteMessage(
                        controller,
                        false,
                        2,
                        true,
                        MockSolverTestingClient.SuccessfullyValidatedOutputFileFormat +
                        " with expected values from: {1}",
                        Path.GetFileName(eActualFile),
                        Path.GetFileName(expFile));
                }
            }

            // All pairs existed and matched, and the output count covers both files of each pair.
            return true;
        }

        /// <summary>
        /// Only AfterRunning leaves the solver enough time to write outputs; an abort with no
        /// timing is a setup error and throws.
        /// </summary>
        private static bool ShouldFilesShouldBeProducedFromACancelledJob(TestJobController controller)
        {
            // Used both to choose checks and counts in validation. It throws for an abort with no
            // timing, so any abort controller must set a timing.
            switch (controller.TimingOption)
            {
                case TestJobActionTiming.None:
                    throw new ArgumentException("Must define a timing option when specifying cancel.");
                case TestJobActionTiming.DuringSubmit:
                case TestJobActionTiming.AfterSubmit:
                case TestJobActionTiming.AfterPending:
                    return false;
                case TestJobActionTiming.AfterRunning:
                    return true;
                default:
                    throw new ArgumentException("controller timing option not valid.");
            }
        }

        /// <summary>
        /// Returns true on failure. A failed download always fails. A requested nonzero exit code
        /// needs only a failed status. Plain, inquire and interrupt jobs need a successful status,
        /// and abort jobs need an aborted status.
        /// </summary>
        private bool CheckForCommonFailures(
            TestJobController controller,
            IDownloadResult downloadResult,
            IJobStatus finalStatus)
        {
            // A failed download fails every kind of job, before the exit code or action is looked
            // at.
            if (!downloadResult.Successful)
            {
                // Writes directly to the result at the controller's index, using the static
                // overload.
                WriteMessage(
                    Results[controller.InstanceData],
                    true,
                    3,
                    true,
                    "Download result failed.");
                return true;
            }

            // When a nonzero exit code was requested, only a failed status is required, and the
            // action-specific status checks are skipped.
            if (controller.ExitCode != 0)
            {
                if (!finalStatus.Failed)
                {
                    WriteMessage(
                        Results[controller.InstanceData],
                        true,
                        3,
                        true,
                        "Job Status was expected to be failed but was not.");
                    return true;
                }

                // Exit Code test
                return false;
            }

            // These three actions all end normally, an interrupt included, so each must report
            // success.
            if (controller.RuntimeOption == TestJobAction.None ||
                controller.RuntimeOption == TestJobAction.Inquire ||
                controller.RuntimeOption == TestJobAction.Interrupt)
            {
                if (!finalStatus.Successful)
                {
                    WriteMessage(
                        Results[controller.InstanceData],
                        true,
                        3,
                        true,
                        "Job Status was expected to be successful but was not.");
                    return true;
                }
            }

            // Abort jobs must report the aborted status; a plain failure is not accepted.
            if (controller.RuntimeOption == TestJobAction.Abort && !finalStatus.Aborted)
            {
                WriteMessage(
                    Results[controller.InstanceData],
                    true,
                    3,
                    true,
                    "Job Status was expected to be aborted but was not.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// The single place jobs are handed to the submission client; every result in Results comes
        /// from here.
        /// </summary>
        private ISubmissionAsyncResult SubmitJobFromJobDefinition(FullJobDefinition fullJobDefinition)
        {
            return _submissionClient.SubmitAsync(fullJobDefinition);
        }

        #endregion

        #region UI Writing out

        /// <summary>
        /// Messages go to the result found by the controller's InstanceData, so this must not be
        /// called before BasicTestAsync has set it.
        /// </summary>
        public void WriteMessage(
            TestJobController controller,
            bool error,
            int indentLevel,
            bool addPrefix,
            string messageFormat,
            params object[] parameters)
        {
            // The result is looked up by index at call time, so an InstanceData value outside
            // Results throws ArgumentOutOfRangeException.
            WriteMessage(
                Results[controller.InstanceData],
                error,
                indentLevel,
                addPrefix,
                messageFormat,
                parameters);
        }

        /// <summary>
        /// Formats the message, then prepends an optional timestamp, the indentation and an error
        /// marker, and appends the line to the result's Messages.
        /// </summary>
        public static void WriteMessage(
            ITestingClientAsyncResult result,
            bool error,
            int indentLevel,
            bool addPrefix,
            string messageFormat,
            params object[] parameters)
        {
            // The caller's format and arguments are applied exactly once, here.
            string message = SystemMessage.Format(messageFormat, parameters);
            string indentation = "  ";
            // Indentation is two spaces plus four per level, e.g. level 2 gives ten spaces.
            for (int i = 0; i < indentLevel; i++)
            {
                indentation += "    ";
            }

            string messageFormatted = message;
            // The timestamp uses the local clock in invariant culture, as month/day/two-digit year
            // followed by 24-hour time in square brackets.
            string prefix = addPrefix ? SystemMessage.Format("[{0}]", DateTime.Now.ToString("MM/dd/yy HH:mm:ss", CultureInfo.InvariantCulture)) : string.Empty;
            // The error marker goes after the indentation, so error lines stay aligned with their
            // level.
            string errorString = error ? "++ERROR++" : string.Empty;
            // The assembled text is not formatted again, so braces in the message or its
            // arguments are kept as they are.
            messageFormatted = prefix + indentation + errorString + messageFormatted;
            // Both branches add to the same Messages list; only the marker text tells errors
            // apart.
            if (error)
            {
                result.Messages.Add(messageFormatted);
            }
            else
            {
                result.Messages.Add(messageFormatted);
            }
        }

        #endregion

        #region Mock Solver Based Fields

        #region Command Line Options

        /// <summary>
        /// Option names are joined to the dash prefix when the commands file is built, for example
        /// "-interruptFileName".
        /// </summary>
        private const string MockSolverParameterNameInterruptFileName = "interruptFileName";

        private const string MockSolverParameterNameSharedStagingDirectory = "sharedDir";

        private const string MockSolverParameterNameLocalScratchDirectory = "scratchDir";

        private const string MockSolverParameterNameMachineList = "machines";

        private const string MockSolverParameterNameMpiType = "mpi";

        private const string MockSolverParameterNameSolverSleepTime = "sleep";

        private const string MockSolverParameterNameInputFileName = "inp";

        private const string MockSolverParameterNameOutputFileName = "outputFileName";

        private const string MockSolverParameterNameProgressId = "progress";

        private const string MockSolverParameterNameProgressFileName = "progressFileName";

        private const string MockSolverParameterNameDirectoryListingFileName = "directoryListingFileName";

        private const string MockSolverParameterNameLargeFile = "largeFile";

        private const string MockSolverParameterNameLargeFileName = "largeFileName";

        private const string MockSolverParameterNameExitCode = "exitCode";

        #endregion

        #region General Mock Solver field Variables

        /// <summary>
        /// Every solver option starts with this, for example "-sharedDir" or "-mpi".
        /// </summary>
        private const string MockSolverParameterPrefix = "-";

        #endregion

        #region Environment variables

        /// <summary>
        /// Referenced as %NAME% for Windows arguments and $NAME for Linux arguments, so the values
        /// are filled in where the solver runs.
        /// </summary>
        private const string RsmEnvironmentVariableSharedStagingDirectory = "RSM_SHARE_STAGING_DIRECTORY";

        private const string RsmEnvironmentVariableLocalScratchDirectory = "RSM_LOCAL_SCRATCH_DIRECTORY";

        /// <summary>
        /// Used only for runs with more than one core, as the value of the machines option.
        /// </summary>
        private const string RsmEnvironmentVariableMachineList = "RSM_MACHINES";

        #endregion

        #region Tags

        /// <summary>
        /// Download and upload entries are grouped by these tags. The inquire step asks for the
        /// progress tag by name, and the exclude tag marks files kept out of transfer.
        /// </summary>
        private const string NormalFileTag = "normal";
        private const string CancelFileTag = "cancel";
        private const string ProgressFileTag = "progress";
        private const string FailureFileTag = "failure";
        private const string ExcludeFileTag = "exclude";

        #endregion

        #endregion

        #region Not Mock Solver based fields

        // Assumes the mock solver executable is in the products bin directory
        // ReSharper disable once StringLiteralTypo - silly Resharper.
        private const string MockExecutableName = "MelvirenMockSolver.exe";
        /// <summary>
        /// Linux executable name, placed under RSM/Config/tools/linux in the commands file.
        /// </summary>
        private const string MockExecutableNameLin64 = "mocksolver";

        /// <summary>
        /// Read once when the type loads, so setting the variable later in the process has no
        /// effect.
        /// </summary>
        private static readonly bool TestbenchRunSet = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TESTBENCH_RUN"));

        #endregion

        #region named format strings

        /// <summary>
        /// Formatting "{0}" into itself keeps a "{0}" placeholder in the resulting text, so these
        /// strings can be used as formats later.
        /// </summary>
        private static readonly string ValidationFileNotFoundFormat = SystemMessage.Format("Validation +FAILED+. Expected file not found {0}", "{0}");

        /// <summary>
        /// Holds a "{0}" placeholder after this first formatting, and is filled with a file path at
        /// each use.
        /// </summary>
        private static readonly string SuccessfullyValidatedOutputFileFormat = SystemMessage.Format("Successfully validated output file {0}", "{0}");

        /// <summary>
        /// Used when an expected input or optional file is found in the local client directory.
        /// </summary>
        private static readonly string SuccessfullyValidatedInputFileFormat = SystemMessage.Format("Successfully validated input file on client {0}", "{0}");

        /// <summary>
        /// Used for names found in the remote directory listing, including the identifier line.
        /// </summary>
        private static readonly string SuccessfullyValidatedRemoteFileFormat =
            SystemMessage.Format("Successfully validated remote input file {0}", "{0}");

        #endregion

        #region Disposable

        /// <summary>
        /// Disposes the results, then suppresses finalization, since this class defines no
        /// finalizer of its own.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing the client disposes every result it created.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only the disposing path does work. Each stored result is disposed in order, and an
            // exception from one stops the rest.
            if (disposing)
            {
                if (Results != null)
                {
                    foreach (ITestingClientAsyncResult result in Results)
                    {
                        result.Dispose();
                    }
                }
            }
        }

        #endregion
    }
}
