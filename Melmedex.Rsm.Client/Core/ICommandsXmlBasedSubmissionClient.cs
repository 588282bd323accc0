/*
 * Declares the job submission contract. A job's destination is given either as a
 * JobDestinationDefinition or as a configured queue name string, optionally with a
 * JobFileHandlingDefinition, or bundled into one FullJobDefinition. Each entry point comes in a
 * non-blocking form returning an ISubmissionAsyncResult, a blocking form returning an
 * IInteractionClient bound to the submitted job, and Try forms that report the outcome as a
 * Boolean and hand the result back through an out parameter.
 */
using System;
using Melmedex.Rsm.Client.Core.Data.Submission;

namespace Melmedex.Rsm.Client.Core
{
    public interface ICommandsXmlBasedSubmissionClient
    {
        /// <summary>
        /// These overloads return an async result whose completion value the caller waits on; the
        /// two-argument forms leave file handling unspecified.
        /// </summary>
        ISubmissionAsyncResult SubmitAsync(JobDestinationDefinition destination, JobDataDefinition data);
        ISubmissionAsyncResult SubmitAsync(JobDestinationDefinition destination, JobDataDefinition data, JobFileHandlingDefinition fileHandling);
        ISubmissionAsyncResult SubmitAsync(String configuredQueueName, JobDataDefinition data);
        ISubmissionAsyncResult SubmitAsync(String configuredQueueName, JobDataDefinition data, JobFileHandlingDefinition fileHandling);
        ISubmissionAsyncResult SubmitAsync(FullJobDefinition fullJobDefinition);

        /// <summary>
        /// Same destination and data combinations as SubmitAsync, but the caller receives the
        /// interaction client directly once submission returns.
        /// </summary>
        IInteractionClient SubmitAndWait(JobDestinationDefinition destination, JobDataDefinition data);
        IInteractionClient SubmitAndWait(JobDestinationDefinition destination, JobDataDefinition data, JobFileHandlingDefinition fileHandling);
        IInteractionClient SubmitAndWait(String configuredQueueName, JobDataDefinition data);
        IInteractionClient SubmitAndWait(FullJobDefinition fullJobDefinition);
        IInteractionClient SubmitAndWait(String configuredQueueName, JobDataDefinition data, JobFileHandlingDefinition fileHandling);

        /// <summary>
        /// Has a single overload, and it takes all three definitions; like SubmitAndWait it returns
        /// an IInteractionClient directly.
        /// </summary>
        IInteractionClient BeginPendingSubmit(JobDestinationDefinition destination, JobDataDefinition data, JobFileHandlingDefinition fileHandling);

        /// <summary>
        /// Only one non-blocking Try form exists, and it requires the file handling argument; the
        /// blocking Try forms cover both destination styles, each with and without file handling.
        /// </summary>
        bool TrySubmitAsync(JobDestinationDefinition destination, JobDataDefinition data, JobFileHandlingDefinition fileHandling, out ISubmissionAsyncResult asyncResult);
        bool TrySubmitAndWait(JobDestinationDefinition destination, JobDataDefinition data, out IInteractionClient interactionClient);
        bool TrySubmitAndWait(JobDestinationDefinition destination, JobDataDefinition data, JobFileHandlingDefinition fileHandling, out IInteractionClient interactionClient);
        bool TrySubmitAndWait(String configuredQueueName, JobDataDefinition data, out IInteractionClient interactionClient);
        bool TrySubmitAndWait(String configuredQueueName, JobDataDefinition data, JobFileHandlingDefinition fileHandling, out IInteractionClient interactionClient);
    }
}
