/*
 * Submits jobs and, through its base interface, also accepts commands-XML based submissions. The
 * SubmitAsync overloads all return an ISubmissionAsyncResult that completes with the job's
 * IInteractionClient. They run from a destination, data and one command up to full resource, file
 * handling and command-collection definitions. The SubmitAndWait overloads take the same kinds of
 * arguments but return the IInteractionClient directly.
 */
using Melmedex.Rsm.Client.Core.Data.Submission;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// Submits jobs given as a destination, data and commands.
    /// </summary>
    public interface ISubmissionClient : ICommandsXmlBasedSubmissionClient
    {
        ISubmissionAsyncResult SubmitAsync(JobDestinationDefinition destination, JobDataDefinition data, CommandDefinition command);
        ISubmissionAsyncResult SubmitAsync(JobDestinationDefinition destination, JobDataDefinition data, JobFileHandlingDefinition fileHandling, CommandDefinition command);
        ISubmissionAsyncResult SubmitAsync(JobDestinationDefinition destination, JobResourceDefinition resources, JobDataDefinition data, CommandDefinition command);
        /// <summary>
        /// Instead of a JobResourceDefinition, the next four overloads take the resources as plain
        /// values: the core count, then optionally the distributed and exclusive flags and the
        /// memory per core.
        /// </summary>
        ISubmissionAsyncResult SubmitAsync(JobDestinationDefinition destination, int cores, JobDataDefinition data, CommandDefinition command);
        ISubmissionAsyncResult SubmitAsync(JobDestinationDefinition destination, int cores, bool distributed, JobDataDefinition data, CommandDefinition command);
        ISubmissionAsyncResult SubmitAsync(JobDestinationDefinition destination, int cores, bool distributed, bool exclusive, JobDataDefinition data, CommandDefinition command);
        /// <summary>
        /// The only overload that also takes localScratchOnWindowsAllowed. The next overload has
        /// the same arguments without it.
        /// </summary>
        ISubmissionAsyncResult SubmitAsync(JobDestinationDefinition destination, int cores, bool distributed, bool exclusive, long memoryPerCore, bool localScratchOnWindowsAllowed, JobDataDefinition data, CommandDefinition command);
        ISubmissionAsyncResult SubmitAsync(JobDestinationDefinition destination, int cores, bool distributed, bool exclusive, long memoryPerCore, JobDataDefinition data, CommandDefinition command);
        ISubmissionAsyncResult SubmitAsync(JobDestinationDefinition destination, JobResourceDefinition resources, JobDataDefinition data, JobFileHandlingDefinition fileHandling, CommandDefinition command);
        /// <summary>
        /// The only plain overload that takes a CommandCollectionDefinition instead of a single
        /// CommandDefinition.
        /// </summary>
        ISubmissionAsyncResult SubmitAsync(JobDestinationDefinition destination, JobResourceDefinition resources, JobDataDefinition data, JobFileHandlingDefinition fileHandling, CommandCollectionDefinition commands);
        /// <summary>
        /// Takes the whole job as one FullJobDefinition, and the listener given here is used in
        /// place of the client's job callbacks.
        /// </summary>
        ISubmissionAsyncResult SubmitAsync(FullJobDefinition fullJobDefinition, IClientJobEventsListener overriddenJobCallbacks);
        /// <summary>
        /// These three blocking forms mirror the first, second and ninth SubmitAsync overloads.
        /// </summary>
        IInteractionClient SubmitAndWait(JobDestinationDefinition destination, JobDataDefinition data, CommandDefinition command);
        IInteractionClient SubmitAndWait(JobDestinationDefinition destination, JobDataDefinition data, JobFileHandlingDefinition fileHandling, CommandDefinition command);
        IInteractionClient SubmitAndWait(JobDestinationDefinition destination, JobResourceDefinition resources, JobDataDefinition data, JobFileHandlingDefinition fileHandling, CommandDefinition command);
    }
}
