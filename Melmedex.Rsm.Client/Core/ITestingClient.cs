/*
 * Runs test jobs and judges whether they passed. The basic test can target a configured queue name
 * or a JobDestinationDefinition, and the big-file test targets a destination only. Each test has
 * an async form returning ITestingClientAsyncResult and an AndWait form returning bool.
 * TestFullJobDefinition builds a test job and reports the client directory it chose.
 * ValidateTestResult checks a finished test from that directory, the download result and the final
 * status.
 */
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// Submits test jobs (basic and big file) and checks their results.
    /// </summary>
    public interface ITestingClient
    {
        bool SubmitJobAndWait(string jobName, string jobType, JobDestinationDefinition destination, string clientDirectory, string template);
        ITestingClientAsyncResult SubmitJobAsync(string jobName, string jobType, JobDestinationDefinition destination, string clientDirectory, string template);
        /// <summary>
        /// The four-argument forms add cleanUpClientDirectory between the directory root and
        /// extraArg.
        /// </summary>
        ITestingClientAsyncResult BasicTestAsync(string configuredQueue, string rootTemporaryClientDirectory, string extraArg);
        ITestingClientAsyncResult BasicTestAsync(string configuredQueue, string rootTemporaryClientDirectory, bool cleanUpClientDirectory, string extraArg);
        ITestingClientAsyncResult BasicTestAsync(JobDestinationDefinition destination, string rootTemporaryClientDirectory, string extraArg);
        ITestingClientAsyncResult BasicTestAsync(JobDestinationDefinition destination, string rootTemporaryClientDirectory, bool cleanUpClientDirectory, string extraArg);
        /// <summary>
        /// The only overload where extraArg is optional and defaults to null.
        /// </summary>
        bool BasicTestAndWait(string configuredQueue, string rootTemporaryClientDirectory, string extraArg = null);
        bool BasicTestAndWait(string configuredQueue, string rootTemporaryClientDirectory, bool cleanUpClientDirectory, string extraArg);
        bool BasicTestAndWait(JobDestinationDefinition destination, string rootTemporaryClientDirectory, string extraArg);
        bool BasicTestAndWait(JobDestinationDefinition destination, string rootTemporaryClientDirectory, bool cleanUpClientDirectory, string extraArg);
        /// <summary>
        /// The size is given in megabytes here, while TestFullJobDefinition and ValidateTestResult
        /// take sizes in bytes.
        /// </summary>
        ITestingClientAsyncResult BigFileTestAsync(JobDestinationDefinition destination, string rootTemporaryClientDirectory, long bigFileSizeInMegabytes, string extraArg);
        ITestingClientAsyncResult BigFileTestAsync(JobDestinationDefinition destination, string rootTemporaryClientDirectory, bool cleanUpClientDirectory, long bigFileSizeInMegabytes, string extraArg);
        bool BigFileTestAndWait(JobDestinationDefinition destination, string rootTemporaryClientDirectory, long bigFileSizeInMegabytes, string extraArg);
        bool BigFileTestAndWait(JobDestinationDefinition destination, string rootTemporaryClientDirectory, bool cleanUpClientDirectory, long bigFileSizeInMegabytes, string extraArg);
        /// <summary>
        /// Returns the job definition and sets clientDirectory through the out parameter. A size of
        /// 0, the default, is the value the basic forms would pass.
        /// </summary>
        FullJobDefinition TestFullJobDefinition(JobDestinationDefinition destination, string rootTemporaryClientDirectory, out string clientDirectory, long bigFileSizeInBytes = 0L, string extraArg = null);
        /// <summary>
        /// The expected output size defaults to 0, to match a test built without a big file.
        /// </summary>
        bool ValidateTestResult(string clientDirectory, IDownloadResult downloadResult, IJobStatus finalStatus, long expectedOutputFileSizeInBytes = 0L);
    }
}
