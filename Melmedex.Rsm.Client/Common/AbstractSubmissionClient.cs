using System;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.Client.Core.Utilities;

namespace Melmedex.Rsm.Client.Common
{
    /// <summary>
    /// An abstract submission client.  It derives from the inquire client and provides the submit functionality.
    /// </summary>
    public abstract class AbstractSubmissionClient : AbstractCommandsXmlBasedSubmissionClient, ISubmissionClientAdvanced
    {
        #region Fields

        /// <summary>
        /// The flag is static and seeded once from application settings, so a value set through any
        /// instance applies to every instance.
        /// </summary>
        private static bool _allowBackgroundSubmit =
            ClientApplicationSettings.AllowBackgroundSubmission;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="jobCallbacks">Object containing all the job events to call back</param>
        /// <param name="pollingDefaults">The client polling defaults</param>
        protected AbstractSubmissionClient(IClientJobEventsListener jobCallbacks,
            ClientPollingDefaults pollingDefaults)
            : base(jobCallbacks, pollingDefaults)
        {
        }

        #endregion

        #region ISubmissionClient Members

        /// <summary>
        /// Asynchronously submits a job using the default resources.
        /// </summary>
        /// <param name="destination">The job destination definition</param>
        /// <param name="data">The job data definition</param>
        /// <param name="command">The command to execute</param>
        /// <returns>A submission async result</returns>
        public ISubmissionAsyncResult SubmitAsync(
            JobDestinationDefinition destination,
            JobDataDefinition data,
            CommandDefinition command)
        {
            // Adds a default resource definition and continues through the resources overload,
            // which in turn adds default file handling.
            return SubmitAsync(destination, new JobResourceDefinition(), data, command);
        }

        /// <summary>
        /// Asynchronously submits a job using the default resources.
        /// </summary>
        /// <param name="destination">The job destination definition</param>
        /// <param name="data">The job data definition</param>
        /// <param name="fileHandling">The job file handling definition</param>
        /// <param name="command">The command to execute</param>
        /// <returns>A submission async result</returns>
        public ISubmissionAsyncResult SubmitAsync(
            JobDestinationDefinition destination,
            JobDataDefinition data,
            JobFileHandlingDefinition fileHandling,
            CommandDefinition command)
        {
            // Only the resources are defaulted here; the given file handling is passed on
            // unchanged.
            return SubmitAsync(destination, new JobResourceDefinition(), data, fileHandling, command);
        }

        /// <summary>
        /// Asynchronously submits a job using the default file handling.
        /// </summary>
        /// <param name="destination">The job destination definition</param>
        /// <param name="resources">The job resource definition</param>
        /// <param name="data">The job data definition</param>
        /// <param name="command">The command to execute</param>
        /// <returns>A submission async result</returns>
        public ISubmissionAsyncResult SubmitAsync(
            JobDestinationDefinition destination,
            JobResourceDefinition resources,
            JobDataDefinition data,
            CommandDefinition command)
        {
            // Every overload without file handling reaches this point and gets a default file
            // handling definition.
            return SubmitAsync(destination, resources, data, new JobFileHandlingDefinition(), command);
        }

        /// <summary>
        /// Asynchronously submits a job to the specified
        /// job queue.
        /// </summary>
        /// <param name="destination">The job destination definition</param>
        /// <param name="cores">Number of cores to request</param>
        /// <param name="data">The job data definition</param>
        /// <param name="command">The command to execute</param>
        /// <returns>A submission async result</returns>
        public ISubmissionAsyncResult SubmitAsync(
            JobDestinationDefinition destination,
            int cores,
            JobDataDefinition data,
            CommandDefinition command)
        {
            // The cores count is wrapped into a resource definition; other resource settings are
            // left at that constructor's defaults.
            return SubmitAsync(
                destination,
                new JobResourceDefinition(cores),
                data,
                command);
        }

        /// <summary>
        /// Asynchronously submits a job to the specified
        /// job queue.
        /// </summary>
        /// <param name="destination">The job destination definition</param>
        /// <param name="cores">Number of cores to request</param>
        /// <param name="distributed">Whether the job can span compute nodes</param>
        /// <param name="data">The job data definition</param>
        /// <param name="command">The command to execute</param>
        /// <returns>A submission async result</returns>
        public ISubmissionAsyncResult SubmitAsync(
            JobDestinationDefinition destination,
            int cores,
            bool distributed,
            JobDataDefinition data,
            CommandDefinition command)
        {
            // Same chain as the cores-only overload, with the distributed flag also set on the
            // resource definition.
            return SubmitAsync(
                destination,
                new JobResourceDefinition(cores, distributed),
                data,
                command);
        }

        /// <summary>
        /// Asynchronously submits a job to the specified
        /// job queue.
        /// </summary>
        /// <param name="destination">The job destination definition</param>
        /// <param name="cores">Number of cores to request</param>
        /// <param name="distributed">Whether the job can span compute nodes</param>
        /// <param name="exclusive">Whether the job requires exclusive nodes</param>
        /// <param name="data">The job data definition</param>
        /// <param name="command">The command to execute</param>
        /// <returns>A submission async result</returns>
        public ISubmissionAsyncResult SubmitAsync(
            JobDestinationDefinition destination,
            int cores,
            bool distributed,
            bool exclusive,
            JobDataDefinition data,
            CommandDefinition command)
        {
            // Same chain again, with the exclusive-node flag added to the resource definition.
            return SubmitAsync(
                destination,
                new JobResourceDefinition(cores, distributed, exclusive),
                data,
                command);
        }

        /// <summary>
        /// Asynchronously submits a job to the specified
        /// job queue.
        /// </summary>
        /// <param name="destination">The job destination definition</param>
        /// <param name="cores">Number of cores to request</param>
        /// <param name="distributed">Whether the job can span compute nodes</param>
        /// <param name="exclusive">Whether the job requires exclusive nodes</param>
        /// <param name="memoryPerCore">The amount of memory required for each core</param>
        /// <param name="localScratchOnWindowsAllowed">Whether local scratch on Windows machines should be used</param>
        /// <param name="data">The job data definition</param>
        /// <param name="command">The command to execute</param>
        /// <returns>A submission async result</returns>
        public ISubmissionAsyncResult SubmitAsync(
            JobDestinationDefinition destination,
            int cores,
            bool distributed,
            bool exclusive,
            long memoryPerCore,
            bool localScratchOnWindowsAllowed,
            JobDataDefinition data,
            CommandDefinition command)
        {
            // Every resource setting is given explicitly here, so no resource value is defaulted
            // on this path.
            return SubmitAsync(
                destination,
                new JobResourceDefinition(cores, distributed, exclusive, memoryPerCore, localScratchOnWindowsAllowed),
                data,
                command);
        }

        /// <summary>
        /// Asynchronously submits a job to the specified
        /// job queue.
        /// </summary>
        /// <param name="destination">The job destination definition</param>
        /// <param name="cores">Number of cores to request</param>
        /// <param name="distributed">Whether the job can span compute nodes</param>
        /// <param name="exclusive">Whether the job requires exclusive nodes</param>
        /// <param name="memoryPerCore">The amount of memory required for each core</param>
        /// <param name="data">The job data definition</param>
        /// <param name="command">The command to execute</param>
        /// <returns>A submission async result</returns>
        /// <remarks>localScratchOnWindowsAllowed is true</remarks>
        public ISubmissionAsyncResult SubmitAsync(
            JobDestinationDefinition destination,
            int cores,
            bool distributed,
            bool exclusive,
            long memoryPerCore,
            JobDataDefinition data,
            CommandDefinition command)
        {
            // Local scratch on Windows is always passed as true on this overload; callers that
            // need false must use the overload that takes it.
            return SubmitAsync(
                destination,
                new JobResourceDefinition(cores, distributed, exclusive, memoryPerCore, true),
                data,
                command);
        }

        /// <summary>
        /// Asynchronously submits a job to the specified
        /// job queue.
        /// </summary>
        /// <param name="destination">The job destination definition</param>
        /// <param name="resources">The job resource definition</param>
        /// <param name="data">The job data definition</param>
        /// <param name="fileHandling">The job file handling definition</param>
        /// <param name="command">The command to execute</param>
        /// <returns>A submission async result</returns>
        public ISubmissionAsyncResult SubmitAsync(
            JobDestinationDefinition destination,
            JobResourceDefinition resources,
            JobDataDefinition data,
            JobFileHandlingDefinition fileHandling,
            CommandDefinition command)
        {
            // A single command is wrapped in a one-item collection so that all overloads end in
            // the collection overload.
            return SubmitAsync(
                destination,
                resources,
                data,
                fileHandling,
                new CommandCollectionDefinition(command));
        }

        /// <summary>
        /// Asynchronously submits a job to the specified
        /// job queue.
        /// </summary>
        /// <param name="destination">The job destination definition</param>
        /// <param name="resources">The job resource definition</param>
        /// <param name="data">The job data definition</param>
        /// <param name="fileHandling">The job file handling definition</param>
        /// <param name="commands">The commands to execute</param>
        /// <returns>A submission async result</returns>
        public ISubmissionAsyncResult SubmitAsync(
            JobDestinationDefinition destination,
            JobResourceDefinition resources,
            JobDataDefinition data,
            JobFileHandlingDefinition fileHandling,
            CommandCollectionDefinition commands)
        {
            // Write file to commands.xml
            JobClientUtilities.WriteCommandsXmlFile(data, resources, commands);

            // The commands file is written before this call, so the job data already holds it when
            // the submission starts; swapping the order would submit without it.
            return SubmitAsync(destination, data, fileHandling);
        }


        /// <summary>
        /// Submits a job to the specified job queue and waits for the submission to complete.
        /// </summary>
        /// <param name="destination">The job destination definition</param>
        /// <param name="data">The job data definition</param>
        /// <param name="command">The command to execute</param>
        /// <returns>An interaction client</returns>
        public IInteractionClient SubmitAndWait(
            JobDestinationDefinition destination,
            JobDataDefinition data,
            CommandDefinition command)
        {
            // The async result is disposed once waiting ends, including when waiting throws.
            using (var ar = SubmitAsync(destination, data, command))
            {
                // This blocks the calling thread until the submission finishes and returns the
                // interaction client that the wait produced.
                return ar.WaitForCompletion();
            }
        }

        /// <summary>
        /// Submits a job to the specified job queue and waits for the submission to complete.
        /// </summary>
        /// <param name="destination">The job destination definition</param>
        /// <param name="data">The job data definition</param>
        /// <param name="fileHandling">The job file handling definition</param>
        /// <param name="command">The command to execute</param>
        /// <returns>An interaction client</returns>
        public IInteractionClient SubmitAndWait(
            JobDestinationDefinition destination,
            JobDataDefinition data,
            JobFileHandlingDefinition fileHandling,
            CommandDefinition command)
        {
            // Same as the overload above, with the given file handling passed through and default
            // resources.
            using (var ar = SubmitAsync(destination, data, fileHandling, command))
            {
                return ar.WaitForCompletion();
            }
        }

        /// <summary>
        /// Submits a job to the specified job queue and waits for the submission to complete.
        /// </summary>
        /// <param name="destination">The job destination definition</param>
        /// <param name="resources">The job resource definition</param>
        /// <param name="data">The job data definition</param>
        /// <param name="fileHandling">The job file handling definition</param>
        /// <param name="command">The command to execute</param>
        /// <returns>An interaction client</returns>
        public IInteractionClient SubmitAndWait(
            JobDestinationDefinition destination,
            JobResourceDefinition resources,
            JobDataDefinition data,
            JobFileHandlingDefinition fileHandling,
            CommandDefinition command)
        {
            // Same as the overloads above, with every definition passed through unchanged.
            using (var ar = SubmitAsync(destination, resources, data, fileHandling, command))
            {
                return ar.WaitForCompletion();
            }
        }

        /// <summary>
        /// Asynchronously submits a job.
        /// </summary>
        /// <param name="fullJobDefinition">Definition of job to submit</param>
        /// <param name="overriddenJobCallbacks">Object containing all the job events to call back for this particular submission</param>
        /// <returns>A submission async result</returns>
        public ISubmissionAsyncResult SubmitAsync(FullJobDefinition fullJobDefinition,
            IClientJobEventsListener overriddenJobCallbacks)
        {
            // This overload bypasses the commands file chain and sends the full job definition
            // through the preprocessing path with callbacks for this submission only.
            return SubmitAsyncWithPreprocessing(fullJobDefinition, overriddenJobCallbacks);
        }

        #endregion

        /// <summary>
        /// Governs whether a submission (SubmitAsync) will be allowed to run in the background in fire-and-forget scenarios
        /// </summary>
        public bool AllowBackgroundSubmission
        {
            //NOTE: The backing field is static, so a value set on one instance applies to every other instance as well.
            get { return _allowBackgroundSubmit; }
            // Setting this changes the behaviour of every submission client in the process, not
            // only this one.
            set { _allowBackgroundSubmit = value; }
        }

        /// <summary>
        /// Pending submits run the whole submission synchronously on the calling thread and return
        /// only once it has completed.
        /// </summary>
        public override IInteractionClient BeginPendingSubmit(FullJobDefinition fullJobDefinition)
        {
            //pending jobs do their submit on the main thread.  So just return the SubmitAndWait result immediately
            return SubmitAndWait(fullJobDefinition);
        }
    }
}
