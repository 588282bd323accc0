namespace Melmedex.Rsm.Client.Common
{
    using System;
    using System.IO;
    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.Client.Core.Data.Runtime;
    using Melmedex.Rsm.Client.Core.Data.Submission;
    using Melmedex.Rsm.GeneralUtilities;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Locale;

    /// <summary>
    /// The TestingClient uses the <see cref="ICommandsXmlBasedSubmissionClient"/> to test out basic job submission
    /// and retrieval.  It does the submission and let's you wait; or there are async operations as well - you call
    /// it and then you use the <see cref="ITestingClientAsyncResult"/> to either wait for completion or get access
    /// to the underlying <see cref="IInteractionClient"/>.
    /// </summary>
    internal class TestingClient : ITestingClient
    {
        /// <summary>
        /// The basic and big file tests copy different command templates from the template
        /// directory. Both are renamed to commands.xml in the client directory, so only one of them
        /// can be present in a job.
        /// </summary>
        private const string BasicTestCommandsXmlFileName = "serverTestCommands.xml";
        private const string BigFileTestCommandsXmlFileName = "serverTestCommands_BFT.xml";
        /// <summary>
        /// The mixed case is deliberate and must stay as it is, because the same name is reused for
        /// the copy placed in the testdir subdirectory.
        /// </summary>
        private const string StandardTestInputFileName = "tEsT.in";
        /// <summary>
        /// This second input file has spaces in its name. It is created only for the basic test,
        /// never for the big file test.
        /// </summary>
        private const string StandardTestInputFileNameWithSpaces = "tEst WiTh sPaCe.in";

        /// <summary>
        /// All submissions go through this client. A null value is accepted here and fails only
        /// when DoSubmitAsync calls it.
        /// </summary>
        private readonly ICommandsXmlBasedSubmissionClient _submissionClient;

        /// <summary>
        /// Creates a new instance by registering the given commands xml based submission client with the testing client
        /// to do the actual job submission.
        /// </summary>
        /// <param name="submissionClient">commands xml based job submission client.</param>
        internal TestingClient(ICommandsXmlBasedSubmissionClient submissionClient)
        {
            _submissionClient = submissionClient;
        }

        #region ITestingClient Basic Testing Support

        /// <summary>
        /// Submits a job to e.g. server, and client finalization if specified and waits until the job completes.  If
        /// any command or file copy fails, or if any failure occurs in validation checking of the results it is reported
        /// from Submit.  If everything succeeds then true is returned. If only client finalization is enabled (i.e.
        /// not <see cref="JobDestinationDefinition.StopClientAfterSubmit"/> the result is only considered successful
        /// if the finalization checks out OK (i.e. if the results are downloaded directly to the directory passed to
        /// Submit, the files are checked for accuracy, or if only the file names downloaded are checked they are computed
        /// via knowledge of what the job does and what files it is known to download for client checking purposes).
        /// </summary>
        /// <param name="jobName">the job name for the job being submitted, used for client side reporting.</param>
        /// <param name="jobType">the job type for the job being submitted, used for testing.</param>
        /// <param name="destination">Defines where the job should run, to only run locally use <see cref="EnumClusterType.ShellExecute"/>
        /// (someday <see cref="EnumClusterType.Direct"/>), this is the primary configuration for where a job will be submitted. </param>
        /// <param name="clientDirectory">the client directory where the files to upload for the job reside.</param>
        /// <param name="template">name of the template to submit.</param>
        /// <returns>true if the job is submitted an returns successfully, false if it runs but has a failure condition, exception if a problem
        /// occurs submitting.</returns>
        public bool SubmitJobAndWait(string jobName, string jobType, JobDestinationDefinition destination,
            string clientDirectory, string template)
        {
            // Disposing the async result also disposes the submission result and its wait event.
            // The using block therefore has to enclose the wait, not end before it.
            using (var result = SubmitJobAsync(jobName, jobType, destination,
                                               clientDirectory, template))
            {
                return result.WaitForCompletion();
            }
        }

        /// <summary>
        /// Asynchronously Submits a job to e.g. server, and client finalization if specified and waits until the job completes.  If
        /// any command or file copy fails, or if any failure occurs in validation checking of the results it is reported
        /// from Submit.  If everything succeeds then true is returned. If only client finalization is enabled (i.e.
        /// not <see cref="JobDestinationDefinition.StopClientAfterSubmit"/> the result is only considered successful
        /// if the finalization checks out OK (i.e. if the results are downloaded directly to the directory passed to
        /// Submit, the files are checked for accuracy, or if only the file names downloaded are checked they are computed
        /// via knowledge of what the job does and what files it is known to download for client checking purposes).
        /// </summary>
        /// <param name="jobName">the job name for the job being submitted, used for client side reporting.</param>
        /// <param name="jobType">the job type for the job being submitted, used for testing.</param>
        /// <param name="destination">Defines where the job should run, to only run locally use <see cref="EnumClusterType.ShellExecute"/>
        /// (someday <see cref="EnumClusterType.Direct"/>), this is the primary configuration for where a job will be submitted. </param>
        /// <param name="clientDirectory">the client directory where the files to upload for the job reside.</param>
        /// <param name="template">name of the template to submit.</param>
        /// <returns>true if the job is submitted an returns successfully, false if it runs but has a failure condition, exception if a problem
        /// occurs submitting.</returns>
        public ITestingClientAsyncResult SubmitJobAsync(string jobName, string jobType, JobDestinationDefinition destination,
            string clientDirectory, string template)
        {
            // validate arguments
            ValidateSubmitArguments(destination, "not used");

            // create options objects
            JobDataDefinition jobData = new JobDataDefinition(jobName, jobType, jobName, template, clientDirectory);
            // The job's client directory must already hold the files to upload, because nothing is
            // created or copied for this path.
            var jobDefinition = new FullJobDefinition(destination, jobData, new JobFileHandlingDefinition());

            // Submission starts here, before the controller exists. The controller only affects
            // how TestingClientAsyncResult monitors the job, not how it is submitted.
            ISubmissionAsyncResult submissionResult = DoSubmitAsync(jobDefinition);

            // setup job controller
            TestJobController controller = new TestJobController(1, 0, new TestFileHandler(),
                                                                 new TestFileHandler(), TestJobAction.None, TestJobActionTiming.None,
                                                                 TestJobCleanupOption.Always);

            // The basic validator only checks for test.out, so that file has to be among the
            // downloaded results. A null validation info is fine because the basic validator
            // ignores it.
            return new TestingClientAsyncResult(submissionResult,
                clientDirectory, controller, NoIntermediateActionOrValidation, DoNothing,
                BasicTestValidateResultClientDirectory, null, null);
        }

        /// <summary>
        /// Asynchronously, end to end test of a job on the given server and configured queue, with no special job parameters 
        /// or job parameters.  The testCommands.xml file and test.in file in the template directory are used for this, and 
        /// the only input file provided is the test.in file, so that data can be copied, then a simple dir listing
        /// performed to make sure the files are listed, and then a copy (equivalent of copy "file1" "file2") 
        /// is tested and the result is returned to the client and verified as well.
        /// 
        /// This operation returns an async result which you can wait on, or you can get error details (the ErrorMessage
        /// property on the async result) to understand the failure after the result (true false) is returned
        /// and the <see cref="TaskBasedClientAsyncResult{T,Y}.FinalResult"/> is populated.
        /// </summary>
        /// <param name="configuredQueue">the queue chosen for the server to submit the job to on PBS or another, or 
        /// SHELL_EXECUTE to run locally.</param>
        /// <param name="rootTemporaryClientDirectory">a local client temporary directory where the job will be written, 
        /// followed by a directory below this with a random name (to allow for this test to be running at the same time).
        /// If no directory is specified it will use C:\Temp or another location.</param>
        /// <param name="extraArg">Used to pass down server specific parameters, or not used.</param>
        /// <returns>true if the test passes, false or an exception if it fails in any event.</returns>
        public ITestingClientAsyncResult BasicTestAsync(string configuredQueue, string rootTemporaryClientDirectory, string extraArg)
        {
            // The overloads without a cleanup flag delete the temporary directory by default.
            return BasicTestAsync(configuredQueue, rootTemporaryClientDirectory, true, extraArg);
        }

        /// <summary>
        /// Asynchronously, end to end test of a job on the given server and configured queue, with no special job parameters 
        /// or job parameters.  The testCommands.xml file and test.in file in the template directory are used for this, and 
        /// the only input file provided is the test.in file, so that data can be copied, then a simple dir listing
        /// performed to make sure the files are listed, and then a copy (equivalent of copy "file1" "file2") 
        /// is tested and the result is returned to the client and verified as well.
        /// 
        /// This operation returns an async result which you can wait on, or you can get error details (the ErrorMessage
        /// property on the async result) to understand the failure after the result (true false) is returned
        /// and the <see cref="TaskBasedClientAsyncResult{T,Y}.FinalResult"/> is populated.
        /// </summary>
        /// <param name="configuredQueue">the queue chosen for the server to submit the job to on PBS or another, or 
        /// SHELL_EXECUTE to run locally.</param>
        /// <param name="rootTemporaryClientDirectory"> a local client temporary directory where the job will be written, 
        /// followed by a directory below this with a random name (to allow for this test to be running at the same time).
        /// If no directory is specified it will use C:\Temp or another location.</param>
        /// <param name="cleanUpClientDirectory"> the client side temporary directory
        /// will remain to clean up (for debugging), else it will be deleted.</param>
        /// <param name="extraArg">Used to pass down server specific parameters, or not used.</param>
        /// <returns>true if the test passes, false or an exception if it fails in any event.</returns>
        public ITestingClientAsyncResult BasicTestAsync(string configuredQueue, string rootTemporaryClientDirectory, bool cleanUpClientDirectory, string extraArg)
        {
            // A queue string becomes a destination with only the configured queue set. A null
            // queue is not rejected here, because ValidateSubmitArguments only checks the
            // destination object.
            return BasicTestAsync(new JobDestinationDefinition(configuredQueue), rootTemporaryClientDirectory, cleanUpClientDirectory, extraArg);
        }

        /// <summary>
        /// Asynchronously, end to end test of a job on the given server and configured queue, with no special job parameters 
        /// or job parameters.  The testCommands.xml file and test.in file in the template directory are used for this, and 
        /// the only input file provided is the test.in file, so that data can be copied, then a simple dir listing
        /// performed to make sure the files are listed, and then a copy (equivalent of copy "file1" "file2") 
        /// is tested and the result is returned to the client and verified as well.
        /// 
        /// This operation returns an async result which you can wait on, or you can get error details (the ErrorMessage
        /// property on the async result) to understand the failure after the result (true false) is returned
        /// and the <see cref="TaskBasedClientAsyncResult{T,Y}.FinalResult"/> is populated.
        /// </summary>
        /// <param name="destination">the non-null job destination for this job, see <see cref="JobDestinationDefinition"/>.</param>
        /// <param name="rootTemporaryClientDirectory">a local client temporary directory where the job will be written, 
        /// followed by a directory below this with a random name (to allow for this test to be running at the same time).
        /// If no directory is specified it will use C:\Temp or another location.</param>
        /// <param name="extraArg">Used to pass down server specific parameters, or not used.</param>
        /// <returns>true if the test passes, false or an exception if it fails in any event.</returns>
        public ITestingClientAsyncResult BasicTestAsync(JobDestinationDefinition destination,
                                                        string rootTemporaryClientDirectory,
                                                        string extraArg)
        {
            // Cleanup defaults to true, as in the other overloads without a cleanup flag.
            return BasicTestAsync(destination, rootTemporaryClientDirectory, true, extraArg);
        }

        /// <summary>
        /// Asynchronously, end to end test of a job on the given server and configured queue, with no special job parameters 
        /// or job parameters.  The testCommands.xml file and test.in file in the template directory are used for this, and 
        /// the only input file provided is the test.in file, so that data can be copied, then a simple dir listing
        /// performed to make sure the files are listed, and then a copy (equivalent of copy "file1" "file2") 
        /// is tested and the result is returned to the client and verified as well.
        /// 
        /// This operation returns an async result which you can wait on, or you can get error details (the ErrorMessage
        /// property on the async result) to understand the failure after the result (true false) is returned
        /// and the <see cref="TaskBasedClientAsyncResult{T,Y}.FinalResult"/> is populated.
        /// </summary>
        /// <param name="destination">the non-null job destination for this job, see <see cref="JobDestinationDefinition"/>.</param>
        /// <param name="rootTemporaryClientDirectory">a local client temporary directory where the job will be written, 
        /// followed by a directory below this with a random name (to allow for this test to be running at the same time).
        /// If no directory is specified it will use C:\Temp or another location.</param>
        /// <param name="cleanUpClientDirectory">the client side temporary directory
        /// will remain to clean up (for debugging), else it will be deleted.</param>
        /// <param name="extraArg">Used to pass down server specific parameters, or not used.</param>
        /// <returns>true if the test passes, false or an exception if it fails in any event.</returns>
        public ITestingClientAsyncResult BasicTestAsync(JobDestinationDefinition destination,
                                                        string rootTemporaryClientDirectory,
                                                        bool cleanUpClientDirectory,
                                                        string extraArg)
        {
            // This is assigned by TestFullJobDefinition, which creates a new random folder.
            // Passing zero as the size selects the basic test files.
            string clientDirectory;
            // This call can throw before anything is submitted, for example on a null destination
            // or a missing root directory. In that case no folder is left behind only if the root
            // check fails; a later failure leaves the created folder in place.
            var jobDefinition = TestFullJobDefinition(destination, rootTemporaryClientDirectory, out clientDirectory, 0L, extraArg);

            // The extraArg overload is used here so that subclasses can act on server specific
            // parameters. The base implementation ignores the argument.
            ISubmissionAsyncResult submissionResult = this.DoSubmitAsync(jobDefinition, extraArg);

            // setup job controller
            TestJobController controller = new TestJobController(1, 0, new TestFileHandler(),
                                                                 new TestFileHandler(), TestJobAction.None, TestJobActionTiming.None,
                                                                 cleanUpClientDirectory ? TestJobCleanupOption.Always : TestJobCleanupOption.Never);
            
            // With TestJobCleanupOption.Never, CleanupDirectory returns early and the folder stays
            // on disk for debugging. The job is still released either way.
            return new TestingClientAsyncResult(submissionResult,
                clientDirectory, controller, NoIntermediateActionOrValidation, DoNothing,
                BasicTestValidateResultClientDirectory, null, null);
        }
        #endregion

        #region ITestingClient Basic Testing Support

        /// <summary>
        /// Performs an end to end test of a job on the given server and configured queue, with no special job parameters 
        /// or job parameters.  The testCommands.xml file and test.in file in the template directory are used for this, and 
        /// the only input file provided is the test.in file, so that data can be copied, then a simple dir listing
        /// performed to make sure the files are listed, and then a copy (equivalent of copy "file1" "file2") 
        /// is tested and the result is returned to the client and verified as well.  An exception is thrown if this is the case.
        /// </summary>
        /// <param name="configuredQueue">the queue chosen for the server to submit the job to on PBS or another, or 
        /// SHELL_EXECUTE to run locally.</param>
        /// <param name="rootTemporaryClientDirectory">a local client temporary directory where the job will be written, 
        /// followed by a directory below this with a random name (to allow for this test to be running at the same time).
        /// If no directory is specified it will use C:\Temp or another location.</param>
        /// <param name="extraArg">Used to pass down server specific parameters, or not used.</param>
        /// <returns>true if the test passes, false or an exception if it fails in any event.</returns>
        public bool BasicTestAndWait(string configuredQueue, string rootTemporaryClientDirectory, string extraArg = null)
        {
            // extraArg defaults to null and cleanup to true.
            return BasicTestAndWait(configuredQueue, rootTemporaryClientDirectory, true, extraArg);
        }

        /// <summary>
        /// Performs an end to end test of a job on the given server and configured queue, with no special job parameters 
        /// or job parameters.  The testCommands.xml file and test.in file in the template directory are used for this, and 
        /// the only input file provided is the test.in file, so that data can be copied, then a simple dir listing
        /// performed to make sure the files are listed, and then a copy (equivalent of copy "file1" "file2") 
        /// is tested and the result is returned to the client and verified as well.  An exception is thrown if this is the case.
        /// </summary>
        /// <param name="configuredQueue">the queue chosen for the server to submit the job to on PBS or another, or 
        /// SHELL_EXECUTE to run locally.</param>
        /// <param name="rootTemporaryClientDirectory"> a local client temporary directory where the job will be written, 
        /// followed by a directory below this with a random name (to allow for this test to be running at the same time).
        /// If no directory is specified it will use C:\Temp or another location.</param>
        /// <param name="cleanUpClientDirectory"> the client side temporary directory
        /// will remain to clean up (for debugging), else it will be deleted.</param>
        /// <param name="extraArg">Used to pass down server specific parameters, or not used.</param>
        /// <returns>true if the test passes, false or an exception if it fails in any event.</returns>
        public bool BasicTestAndWait(string configuredQueue, string rootTemporaryClientDirectory, bool cleanUpClientDirectory, string extraArg)
        {
            // This wraps the queue name the same way the async overload does.
            return BasicTestAndWait(new JobDestinationDefinition(configuredQueue), rootTemporaryClientDirectory, cleanUpClientDirectory, extraArg);
        }

        /// <summary>
        /// Performs an end to end test of a job on the given server and configured queue, with no special job parameters 
        /// or job parameters.  The testCommands.xml file and test.in file in the template directory are used for this, and 
        /// the only input file provided is the test.in file, so that data can be copied, then a simple dir listing
        /// performed to make sure the files are listed, and then a copy (equivalent of copy "file1" "file2") 
        /// is tested and the result is returned to the client and verified as well.  An exception is thrown if this is the case.
        /// </summary>
        /// <param name="destination">the non-null job destination for this job, see <see cref="JobDestinationDefinition"/>.</param>
        /// <param name="rootTemporaryClientDirectory">a local client temporary directory where the job will be written, 
        /// followed by a directory below this with a random name (to allow for this test to be running at the same time).
        /// If no directory is specified it will use C:\Temp or another location.</param>
        /// <param name="extraArg">Used to pass down server specific parameters, or not used.</param>
        /// <returns>true if the test passes, false or an exception if it fails in any event.</returns>
        public bool BasicTestAndWait(JobDestinationDefinition destination, string rootTemporaryClientDirectory, string extraArg)
        {
            // This forwards with cleanup enabled.
            return BasicTestAndWait(destination, rootTemporaryClientDirectory, true, extraArg);
        }

        /// <summary>
        /// Performs an end to end test of a job on the given server and configured queue, with no special job parameters 
        /// or job parameters.  The testCommands.xml file and test.in file in the template directory are used for this, and 
        /// the only input file provided is the test.in file, so that data can be copied, then a simple dir listing
        /// performed to make sure the files are listed, and then a copy (equivalent of copy "file1" "file2") 
        /// is tested and the result is returned to the client and verified as well.  An exception is thrown if this is the case.
        /// </summary>
        /// <param name="destination">the non-null job destination for this job, see <see cref="JobDestinationDefinition"/>.</param>
        /// <param name="rootTemporaryClientDirectory">a local client temporary directory where the job will be written, 
        /// followed by a directory below this with a random name (to allow for this test to be running at the same time).
        /// If no directory is specified it will use C:\Temp or another location.</param>
        /// <param name="cleanUpClientDirectory">the client side temporary directory will remain to clean up (for debugging), 
        /// else it will be deleted.</param>
        /// <param name="extraArg">Used to pass down server specific parameters, or not used.</param>
        /// <returns>true if the test passes, false or an exception if it fails in any event.</returns>
        public bool BasicTestAndWait(JobDestinationDefinition destination, string rootTemporaryClientDirectory, bool cleanUpClientDirectory, string extraArg)
        {
            // This blocks the caller until the test finishes, and returns the validation result.
            // Exceptions from the task surface through WaitForCompletion.
            using (ITestingClientAsyncResult result = BasicTestAsync(destination, rootTemporaryClientDirectory, cleanUpClientDirectory, extraArg))
            {
                // Disposal happens after the wait returns, so the job has already been released or
                // deliberately kept.
                return result.WaitForCompletion();
            }
        }
        #endregion

        #region Big File Testing Support

        /// <summary>
        /// Performs an end to end test of a job on the given server and configured queue, with no special job parameters 
        /// or job parameters.  The testCommands.xml file and test.in file in the template directory are used for this, and 
        /// the only input file provided is the test.in file, so that data can be copied, then a simple dir listing
        /// performed to make sure the files are listed, and then a copy (equivalent of copy "file1" "file2") 
        /// is tested and the result is returned to the client and verified as well.  An exception is thrown if this is the case.
        /// </summary>
        /// <param name="destination">the non-null job destination for this job, see <see cref="JobDestinationDefinition"/>.</param>
        /// <param name="rootTemporaryClientDirectory">a local client temporary directory where the job will be written, 
        /// followed by a directory below this with a random name (to allow for this test to be running at the same time).
        /// If no directory is specified it will use C:\Temp or another location.</param>
        /// <param name="bigFileSizeInMegabytes">size of the big file test to create and check for download.</param>
        /// <param name="extraArg">Used to pass down server specific parameters, or not used.</param>
        /// <returns>true if the test passes, false or an exception if it fails in any event.</returns>
        public ITestingClientAsyncResult BigFileTestAsync(JobDestinationDefinition destination,
                                                          string rootTemporaryClientDirectory,
                                                          long bigFileSizeInMegabytes,
                                                          string extraArg)
        {
            // This forwards with cleanup enabled.
            return BigFileTestAsync(destination, rootTemporaryClientDirectory, true, bigFileSizeInMegabytes, extraArg);
        }

        /// <summary>
        /// Performs an end to end test of a job on the given server and configured queue, with no special job parameters 
        /// or job parameters.  The testCommands.xml file and test.in file in the template directory are used for this, and 
        /// the only input file provided is the test.in file, so that data can be copied, then a simple dir listing
        /// performed to make sure the files are listed, and then a copy (equivalent of copy "file1" "file2") 
        /// is tested and the result is returned to the client and verified as well.  An exception is thrown if this is the case.
        /// </summary>
        /// <param name="destination">the non-null job destination for this job, see <see cref="JobDestinationDefinition"/>.</param>
        /// <param name="rootTemporaryClientDirectory">a local client temporary directory where the job will be written, 
        /// followed by a directory below this with a random name (to allow for this test to be running at the same time).
        /// If no directory is specified it will use C:\Temp or another location.</param>
        /// <param name="cleanUpClientDirectory">the client side temporary directory will remain to clean up (for debugging), 
        /// else it will be deleted.</param>
        /// <param name="bigFileSizeInMegabytes">size of the big file test to create and check for download.</param>
        /// <param name="extraArg">Used to pass down server specific parameters, or not used.</param>
        /// <returns>true if the test passes, false or an exception if it fails in any event.</returns>
        public ITestingClientAsyncResult BigFileTestAsync(JobDestinationDefinition destination,
                                                          string rootTemporaryClientDirectory,
                                                          bool cleanUpClientDirectory,
                                                          long bigFileSizeInMegabytes,
                                                          string extraArg)
        {
            // This is set by TestFullJobDefinition to a new random subfolder.
            string clientDirectory;

            // The conversion uses decimal megabytes, not 1024-based ones. For example, 5 MB gives
            // 5,000,000 bytes, and both the input file and the expected copy.out size use that
            // value. A value of 0 silently falls back to the basic test, because
            // TestFullJobDefinition switches on zero while the big file validator would still
            // expect 0 bytes. Very large values overflow a long without any check.
            long bigFileSizeInBytes = bigFileSizeInMegabytes * 1000000L;
            // The byte size is passed on both to the file creation and to the validator, so the
            // two stay consistent.
            var jobDefinition = TestFullJobDefinition(destination, rootTemporaryClientDirectory, out clientDirectory, bigFileSizeInBytes, extraArg);

            // This uses the extraArg submit overload, as BasicTestAsync does.
            ISubmissionAsyncResult submissionResult = this.DoSubmitAsync(jobDefinition, extraArg);

            // The controller settings are the same as for the basic test. Only the validator and
            // the validation info differ.
            TestJobController controller = new TestJobController(1, 0, new TestFileHandler(),
                                                                 new TestFileHandler(), TestJobAction.None, TestJobActionTiming.None,
                                                                 cleanUpClientDirectory ? TestJobCleanupOption.Always : TestJobCleanupOption.Never);

            // The size is boxed as a long, because the big file validator unboxes it with a (long)
            // cast. Passing an int here would throw an InvalidCastException at validation.
            return new TestingClientAsyncResult(submissionResult,
               clientDirectory, controller, NoIntermediateActionOrValidation, DoNothing,
               BigFileTestValidateResultClientDirectory, bigFileSizeInBytes, null);
        }

        /// <summary>
        /// Performs an end to end test of a job on the given server and configured queue, with no special job parameters 
        /// or job parameters.  The testCommands.xml file and test.in file in the template directory are used for this, and 
        /// the only input file provided is the test.in file, so that data can be copied, then a simple dir listing
        /// performed to make sure the files are listed, and then a copy (equivalent of copy "file1" "file2") 
        /// is tested and the result is returned to the client and verified as well.  An exception is thrown if this is the case.
        /// </summary>
        /// <param name="destination">the non-null job destination for this job, see <see cref="JobDestinationDefinition"/>.</param>
        /// <param name="rootTemporaryClientDirectory">a local client temporary directory where the job will be written, 
        /// followed by a directory below this with a random name (to allow for this test to be running at the same time).
        /// If no directory is specified it will use C:\Temp or another location.</param>
        /// <param name="bigFileSizeInMegabytes">size of the big file test to create and check for download.</param>
        /// <param name="extraArg">Used to pass down server specific parameters, or not used.</param>
        /// <returns>true if the test passes, false or an exception if it fails in any event.</returns>
        public bool BigFileTestAndWait(JobDestinationDefinition destination, string rootTemporaryClientDirectory,
                                        long bigFileSizeInMegabytes, string extraArg)
        {
            return BigFileTestAndWait(destination, rootTemporaryClientDirectory, true, bigFileSizeInMegabytes, extraArg);
        }

        /// <summary>
        /// Performs an end to end test of a job on the given server and configured queue, with no special job parameters 
        /// or job parameters.  The testCommands.xml file and test.in file in the template directory are used for this, and 
        /// the only input file provided is the test.in file, so that data can be copied, then a simple dir listing
        /// performed to make sure the files are listed, and then a copy (equivalent of copy "file1" "file2") 
        /// is tested and the result is returned to the client and verified as well.  An exception is thrown if this is the case.
        /// </summary>
        /// <param name="destination">the non-null job destination for this job, see <see cref="JobDestinationDefinition"/>.</param>
        /// <param name="rootTemporaryClientDirectory">a local client temporary directory where the job will be written, 
        /// followed by a directory below this with a random name (to allow for this test to be running at the same time).
        /// If no directory is specified it will use C:\Temp or another location.</param>
        /// <param name="cleanUpClientDirectory">the client side temporary directory will remain to clean up (for debugging), 
        /// else it will be deleted.</param>
        /// <param name="bigFileSizeInMegabytes">size of the big file test to create and check for download.</param>
        /// <param name="extraArg">Used to pass down server specific parameters, or not used.</param>
        /// <returns>true if the test passes, false or an exception if it fails in any event.</returns>
        public bool BigFileTestAndWait(JobDestinationDefinition destination, string rootTemporaryClientDirectory,
                                       bool cleanUpClientDirectory, long bigFileSizeInMegabytes, string extraArg)
        {
            using (ITestingClientAsyncResult result = BigFileTestAsync(destination, rootTemporaryClientDirectory, cleanUpClientDirectory, bigFileSizeInMegabytes, extraArg))
            {
                return result.WaitForCompletion();
            }
        }
        #endregion

        #region ITestingClient Project Tools Support

        /// <summary>
        /// Generates a default created job definition for basic test file submissions (with default input files, that go to the same directory,
        /// and are output by the commands.xml on the server to be brought back to the client.
        /// </summary>
        /// <param name="destination">the non-null job destination for this job, see <see cref="JobDestinationDefinition"/>.</param>
        /// <param name="rootTemporaryClientDirectory">a local client temporary directory where the job will be written, 
        /// followed by a directory below this with a random name (to allow for this test to be running at the same time).
        /// If no directory is specified it will use C:\Temp or another location.</param>
        /// <param name="clientDirectory">the newly created client directory for this job in this method.</param>
        /// <param name="bigFileSizeInBytes">optional parameter, if specified a session input data file will be created with this size and
        /// used to create a larger test, with input/output files increased per this size.</param>
        /// <param name="extraArg">Used to pass down server specific parameters, or not used.</param>
        /// <returns>a default job definition for the created job.</returns>
        public FullJobDefinition TestFullJobDefinition(JobDestinationDefinition destination,
                                                       string rootTemporaryClientDirectory, out string clientDirectory, long bigFileSizeInBytes = 0L,
                                                       string extraArg = null)
        {
            // validate arguments
            ValidateSubmitArguments(destination, extraArg);

            // create client directory for the job
            clientDirectory = CreateNewClientDirectory(rootTemporaryClientDirectory);

            // create options objects
            return bigFileSizeInBytes != 0L ? 
                BigFileTestJobDefinition(destination, clientDirectory, bigFileSizeInBytes) : BasicTestJobDefinition(destination, clientDirectory);
        }

        /// <summary>
        /// Validates the given output Test result (which might have been 'BasicTestAndWait' or another generated result)
        /// against the job that was just done.  Mostly used by project ui to validate test job results customized by the user
        /// to run from xml for the MelmedexOnlyJobType in the XSD.
        /// </summary>
        /// <param name="clientDirectory">the client directory for the job (in, in case they deleted this in the user configured xml)</param>
        /// <param name="downloadResult">the download result for the job, how it went.</param>
        /// <param name="finalStatus">the final status, if the job failed etc.</param>
        /// <param name="expectedOutputFileSizeInBytes">if specified, and the bigfile test was used to generate the expected file size
        /// for appropriate validation.</param>
        /// <returns>true if the job validates as far as it can tell against the user specified job options</returns>
        public bool ValidateTestResult(string clientDirectory, IDownloadResult downloadResult, IJobStatus finalStatus, long expectedOutputFileSizeInBytes = 0L)
        {
            // Zero means the basic validator. Any other value means a big file test expecting
            // copy.out of exactly this many bytes.
            if (expectedOutputFileSizeInBytes != 0L)
            {
                // The long is boxed here, which matches the unboxing cast in the big file
                // validator.
                return BigFileTestValidateResultClientDirectory(clientDirectory, downloadResult, finalStatus, expectedOutputFileSizeInBytes);
            }

            // The basic validator only needs test.out to exist, so no tag is passed.
            return BasicTestValidateResultClientDirectory(clientDirectory, downloadResult, finalStatus, null);
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Validates submit arguments for client submission, override in server implementation.
        /// </summary>
        /// <param name="destination">non-null non-empty arg, else exception is thrown.</param>
        /// <param name="extraArg">Used to pass down server specific parameters, or not used.</param>
        protected virtual void ValidateSubmitArguments(JobDestinationDefinition destination, string extraArg)
        {
            // Subclasses that override this method should still reject null, because
            // BasicTestJobDefinition dereferences destination.ConfiguredQueue.
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
        }

        /// <summary>
        /// Does the actual submission, overridable by subclasses (*hint) for having a test to do other steps like explicit cancel or
        /// such beyond the most basic of testing.
        /// </summary>
        /// <param name="fullJobDefinition">Job definition constructed by.</param>
        protected virtual ISubmissionAsyncResult DoSubmitAsync(FullJobDefinition fullJobDefinition)
        {
            // This overload is used only by SubmitJobAsync, which has no extraArg.
            return _submissionClient.SubmitAsync(fullJobDefinition);
        }

        /// <summary>
        /// Does the actual submission, overridable by subclasses for having a test to do other steps like explicit cancel or
        /// such beyond the most basic of testing.
        /// </summary>
        /// <param name="fullJobDefinition">Job definition constructed by.</param>
        /// <param name="extraArg">Used to pass down server specific parameters, or not used.</param>
        protected virtual ISubmissionAsyncResult DoSubmitAsync(FullJobDefinition fullJobDefinition, string extraArg)
        {
            // extraArg is not forwarded to the submission client. Server specific handling has to
            // come from an override.
            return _submissionClient.SubmitAsync(fullJobDefinition);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Generates a job for a basic job submission to validate RSM operation is working
        /// </summary>
        /// <param name="destination">the destination of the job.</param>
        /// <param name="clientDirectory">the client directory for the job.</param>
        /// <returns>the test job definition to use for roll up testing.</returns>
        private static FullJobDefinition BasicTestJobDefinition(JobDestinationDefinition destination, string clientDirectory)
        {
            // create the input file
            FileUtilities.CreateTestFile(Path.Combine(clientDirectory, StandardTestInputFileName),
                                         Message.Format("This file is input for an RSM server test"), 1); //Do not localize

            // space test input file
            FileUtilities.CreateTestFile(Path.Combine(clientDirectory, StandardTestInputFileNameWithSpaces),
                                         Message.Format("This file is input for an RSM server test"), 1); //Do not localize

            // create another input file in a subdirectory
            string clientTestDirPath = Path.Combine(clientDirectory, "testdir");
            // The subdirectory must exist before the third file is written into it.
            // CreateDirectory does nothing if the directory is already there.
            Directory.CreateDirectory(clientTestDirPath);
            // This reuses the standard input name inside testdir, so the same file name appears at
            // two levels of the job.
            FileUtilities.CreateTestFile(Path.Combine(clientTestDirPath, StandardTestInputFileName),
                                         Message.Format("This file is input for an RSM server test"), 1); //Do not localize

            // copy the xml file into the input directory for the test
            File.Copy(Path.Combine(ApplicationConfiguration.RsmJobTemplateDirectoryPath, BasicTestCommandsXmlFileName),
                Path.Combine(clientDirectory, "commands.xml"));  //Do not localize

            // submit the job, they always get run in the client directory currently, so we don't need to 
            // know any submission directory info here.
            JobDataDefinition jobData = new JobDataDefinition(
                destination.ConfiguredQueue + " Test Job",  //Do not localize
                "SERVERTEST",
                "RSMTest",
                "SERVERTEST",
                clientDirectory);  //Do not localize
            // The default file handling definition is used, so all client directory files are
            // uploaded.
            return new FullJobDefinition(destination, jobData, new JobFileHandlingDefinition());
        }

        /// <summary>
        /// Creates a job definition for a basic job submission with a large input file, for stress testing.
        /// </summary>
        /// <param name="destination">the destination of the job.</param>
        /// <param name="clientDirectory">the client directory for the job.</param>
        /// <param name="testFileSizeInBytes">the size of the input file we're going to create.</param>
        /// <returns>the test job definition to use for roll up testing.</returns>
        private static FullJobDefinition BigFileTestJobDefinition(JobDestinationDefinition destination,
            string clientDirectory, long testFileSizeInBytes)
        {
            // create the input file of the appropriate size
            FileUtilities.CreateTestFile(Path.Combine(clientDirectory, StandardTestInputFileName),
                                         Message.Format("This file is input for an RSM server test"), testFileSizeInBytes); //Do not localize

            // copy the xml file into the input directory for the test
            File.Copy(Path.Combine(ApplicationConfiguration.RsmJobTemplateDirectoryPath, BigFileTestCommandsXmlFileName),
                Path.Combine(clientDirectory, "commands.xml"));  //Do not localize

            // submit the job, they always get run in the client directory currently, so we don't need to 
            // know any submission directory info here.
            JobDataDefinition jobData = new JobDataDefinition(
                destination.ConfiguredQueue + " Test Job - Big File",  //Do not localize
                "SERVERTEST",
                "RSMTest-Big",  //Do not localize
                "SERVERTEST",  //Do not localize
                clientDirectory);  //Do not localize
            // This uses the same default file handling definition as the basic test.
            return new FullJobDefinition(destination, jobData, new JobFileHandlingDefinition());
        }

        /// <summary>
        /// Validate the ability to create a new client directory, with error details about failing to use it if any occur.
        /// </summary>
        /// <param name="rootTemporaryClientDirectory">the root of the client directory.</param>
        /// <returns></returns>
        private static string CreateNewClientDirectory(string rootTemporaryClientDirectory)
        {
            // A null or empty root falls back to the configured user temp directory.
            if (string.IsNullOrEmpty(rootTemporaryClientDirectory))
            {
                rootTemporaryClientDirectory = ApplicationConfiguration.UserTempDirectory;
            }

            // Environment variables such as %TEMP% are expanded before the existence check, so
            // that the check applies to the real path.
            var expandedClientDirRoot = PathHelper.ExpandEnvironmentVariables(rootTemporaryClientDirectory, true);

            // Directory does not have to exist technically for a test to be OK, but do check
            // the one that will be used to create the new dir is found
            if (!Directory.Exists(expandedClientDirRoot))
            {
                // Only the root has to exist. The subfolder below it is always created here.
                throw new DirectoryNotFoundException(Message.Format("Directory does not exist : {0}", expandedClientDirRoot));
            }

            // GetRandomFileName gives each concurrent test its own folder. Its 8.3 style name is
            // random but not checked for collisions.
            string testDirPath = Path.Combine(expandedClientDirRoot, Path.GetRandomFileName());
            // This call succeeds even in the unlikely case that the folder already exists.
            Directory.CreateDirectory(testDirPath);
            return testDirPath;
        }

        /// <summary>
        /// Validates the results from a basic client directory. Validate the test result from checking the files downloaded to the client directory
        /// match what is expected from running a basic job, which is that the test.out file is downloaded.
        /// </summary>
        /// <param name="clientDirectory">The client directory where the test was run.</param>
        /// <param name="downloadResult">result information on the download.</param>
        /// <param name="finalStatus">the final job status.</param>
        /// <param name="validationTag">not used info.</param>
        /// <returns>true if the test validates, false if it doesn't.</returns>
        private static bool BasicTestValidateResultClientDirectory(string clientDirectory, IDownloadResult downloadResult, IJobStatus finalStatus, object validationTag)
        {
            // Any download failure or failed job status fails the test before any files are
            // checked.
            if (CheckForCommonFailures(downloadResult, finalStatus))
            {
                return false;
            }

            // Only the existence of test.out is checked. Its content and size are not.
            string outputFile = Path.Combine(clientDirectory, "test.out");
            if (!File.Exists(outputFile))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Default no action or validation which always validates.
        /// </summary>
        /// <param name="clientDirectory">the client directory.</param>
        /// <param name="client">the interaction client.</param>
        /// <param name="actionAndValidationInfo">validation info.</param>
        /// <returns></returns>
        private static bool NoIntermediateActionOrValidation(string clientDirectory, IInteractionClient client, object actionAndValidationInfo)
        {
            // This always reports success, so runs with no intermediate action never lower
            // validationSuccess.
            return true;
        }

        /// <summary>
        /// Do nothing action which is the default.
        /// </summary>
        /// <param name="clientDirectory">the client directory.</param>
        /// <param name="actionInfo">action info (won't be used in this implementation).</param>
        private static void DoNothing(string clientDirectory, object actionInfo)
        {

        }
        
        /// <summary>
        /// Validates the results from a big file client directory - checking that the downloaded copy of test.out is
        /// downloaded and the right size.
        /// </summary>
        /// <param name="clientDirectory">The client directory where the test was run.</param>
        /// <param name="downloadResult">result information on the download.</param>
        /// <param name="finalStatus">the final job status.</param>
        /// <param name="validationTag">expected file size - as Int64.</param>
        /// <returns>true if the test validates, false if it doesn't.</returns>
        private static bool BigFileTestValidateResultClientDirectory(string clientDirectory, IDownloadResult downloadResult, IJobStatus finalStatus, object validationTag)
        {
            // The common checks run first, so a failed job is never judged by its file size.
            if (CheckForCommonFailures(downloadResult, finalStatus))
            {
                return false;
            }

            // The big file test checks copy.out, unlike the basic test, which checks test.out.
            string outputFile = Path.Combine(clientDirectory, "copy.out");
            if (!File.Exists(outputFile))
            {
                return false;
            }

            // This throws a NullReferenceException for a null tag and an InvalidCastException for
            // a boxed int. Callers must pass a boxed long.
            long expectedFileSize = (long)validationTag;
            var fileInfo = new FileInfo(outputFile);

            // An exact byte match is required. For example, 5 MB means copy.out must be exactly
            // 5,000,000 bytes.
            if (fileInfo.Length != expectedFileSize)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Some quick validation which is common for both the download result and the final status.
        /// </summary>
        /// <param name="downloadResult">the result of download (non-null).</param>
        /// <param name="finalStatus">the final status (non-null).</param>
        /// <returns>true if a common failure was found, false if the validation is OK so far.</returns>
        private static bool CheckForCommonFailures(IDownloadResult downloadResult, IJobStatus finalStatus)
        {
            // Both arguments are dereferenced without a null check, so null values throw here.
            if (!downloadResult.Successful)
            {
                return true;
            }

            if (finalStatus.Failed)
            {
                return true;
            }

            return false;
        }
        #endregion
    }
}
