using System;
using System.Collections.ObjectModel;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// An client interface which is used to monitor the state of a remote HPC cluster solving a job.
    /// </summary>
    public interface IInteractionClient : IJobBoundClient
    {
        #region Job Termination Methods

        /// <summary>
        /// Forces a job termination and causes monitoring of the job completion.
        /// </summary>
        /// <returns>An async result describing the process.</returns>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If the job id doesn't refer to a real job.</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If internal failure starting job thread</exception>
        /// <exception cref="XPlatformExceptions.FileTransferFailedException">If a file or directory listings couldn't be accessed.</exception>
        IAbortAsyncResult AbortAsync();

        /// <summary>
        /// Forces a job termination and causes monitoring of the job completion.
        /// </summary>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If the job id doesn't refer to a real job.</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If internal failure starting job thread</exception>
        /// <exception cref="XPlatformExceptions.FileTransferFailedException">If a file or directory listings couldn't be accessed.</exception>
        void AbortAndWait();

        /// <summary>
        /// Calls AbortJobAsync and provides an boolean indication as to whether the service management
        /// operation succeeded or failed.
        /// </summary>
        /// <param name="asyncResult">If the result is true, this async result stores any error messages or exceptions.</param>
        /// <returns>True on success, false on failure.</returns>
        Boolean TryAbortAsync(out IAbortAsyncResult asyncResult);

        /// <summary>
        /// Calls AbortAndWait and provides an boolean indication as to whether the service management
        /// operation succeeded or failed.
        /// </summary>
        /// <returns>True on success, false on failure.</returns>
        Boolean TryAbortAndWait();


        /// <summary>
        /// Forces a job termination and causes monitoring of the job completion.
        /// This method will block the calling thread until the job is aborted.
        /// </summary>
        /// <returns>An client async result describing the process.</returns>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If the job id doesn't refer to a real job. Or a job in the appropriate state.</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If internal failure starting monitor operation</exception>
        IJobStatus AbortAndWaitForCompletion();

        /// <summary>
        /// Calls AbortAndWaitForCompletion and provides an indication as to whether the service management
        /// operation succeeded or failed.
        /// </summary>
        /// <returns>True on success, false on failure.</returns>
        Boolean TryAbortAndWaitForCompletion(out IJobStatus finalStatus);
        #endregion

        #region Job Interruption Methods

        /// <summary>
        /// Forces the attempt to gracefully stop the execution of a job.
        /// This method will return an IInterruptAsyncResult object, which allows
        /// the user to wait for confirmation that the job was successfully interrupted.
        /// </summary>
        /// <returns>An interrupt async result describing the job interrupt operation</returns>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If the job id doesn't refer to a real job.</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If internal failure starting job thread</exception>
        /// <exception cref="XPlatformExceptions.FileTransferFailedException">If a file or directory listings couldn't be accessed.</exception>
        IInterruptAsyncResult InterruptAsync();

        /// <summary>
        /// Forces the attempt to gracefully stop the execution of a job.
        /// This method will block calling thread until the job is interrupted.
        /// </summary>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If the job id doesn't refer to a real job. Or a job in the appropriate state.</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If internal failure starting monitor operation</exception>
        void InterruptAndWait();

        /// <summary>
        /// Calls InterruptAsync and provides an boolean indication as to whether the job interrupt
        /// operation could be started.
        /// </summary>
        /// <param name="asyncResult">The result of InterruptAsync</param>
        /// <returns>True on success, false on failure.</returns>
        Boolean TryInterruptAsync(out IInterruptAsyncResult asyncResult);

        /// <summary>
        /// Calls InterruptAndWait and provides an boolean indication as to whether the job interrupted successfully.
        /// </summary>
        /// <returns>True on success, false on failure.</returns>
        Boolean TryInterruptAndWait();
        #endregion

        #region File Inquiry Methods based on Tag

        /// <summary>
        /// Inquires the current working directory for certain files specified by tags.
        /// The files specified by the desired tag will be downloaded locally onto the disk.
        /// </summary>
        /// <param name="tags">A collection of tag names. Tag names are unique within the job definition.</param>
        /// <returns>A download async result describing the state of the remote query.</returns>
        /// <exception cref="XPlatformExceptions.ObjectNotFoundByTagException">If the tag doesn't refer to a real file specification</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If internal failure starting transfer</exception>
        /// <exception cref="XPlatformExceptions.FileTransferFailedException">If a file or directory listings couldn't be accessed.</exception>
        IDownloadAsyncResult InquireByTagAsync(ReadOnlyCollection<String> tags);

        /// <summary>
        /// Inquires the current working directory for files specified by tags.
        /// The files specified by the desired tag will be downloaded locally onto the disk.
        /// </summary>
        /// <param name="tag">A tag names. Tag names are unique within the job definition.</param>
        /// <returns>A download async result describing the state of the remote query.</returns>
        /// <exception cref="XPlatformExceptions.ObjectNotFoundByTagException">If the tag doesn't refer to a real file specification</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If internal failure starting transfer</exception>
        /// <exception cref="XPlatformExceptions.FileTransferFailedException">If a file or directory listings couldn't be accessed.</exception>
        IDownloadAsyncResult InquireByTagAsync(string tag);

        /// <summary>
        /// Inquires one or more tag's current files and waits for the process to complete. The files specified by
        /// the desired tag will be downloaded locally onto the disk. A tag may specify a file,
        /// globbed file, or directory to be downloaded for inquiry purposes.
        /// </summary>
        /// <param name="tags">One or more tags to inquire</param>
        /// <returns>The result of the inquiry</returns>
        /// <exception cref="XPlatformExceptions.ObjectNotFoundByTagException">If the tag doesn't refer to a real file specification</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If internal failure starting transfer</exception>
        /// <exception cref="XPlatformExceptions.FileTransferFailedException">If a file or directory listings couldn't be accessed.</exception>
        IDownloadResult InquireByTagAndWait(ReadOnlyCollection<String> tags);

        /// <summary>
        /// Inquires a single tag's current files and waits for the process to complete. The files specified by the
        /// desired tag will be downloaded locally onto the disk. A tag may specify a file,
        /// globbed file, or directory to be downloaded for inquiry purposes.
        /// </summary>
        /// <param name="tag">A single tag to inquire</param>
        /// <returns>The result of the inquiry</returns>
        /// <exception cref="XPlatformExceptions.ObjectNotFoundByTagException">If the tag doesn't refer to a real file specification</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If internal failure starting transfer</exception>
        /// <exception cref="XPlatformExceptions.FileTransferFailedException">If a file or directory listings couldn't be accessed.</exception>
        IDownloadResult InquireByTagAndWait(string tag);

        /// <summary>
        /// Calls the InquireByTagAsync method and returns a boolean indication as to whether the job interrupted
        /// successfully.
        /// </summary>
        /// <param name="tags">A collection of tag names. Tag names are unique within the job definition.</param>
        /// <param name="asyncResult">The result of InquireByNameAsync</param>
        /// <returns>True on success, false on failure.</returns>
        Boolean TryInquireByTagAsync(ReadOnlyCollection<String> tags, out IDownloadAsyncResult asyncResult);

        /// <summary>
        /// Calls the InquireByTagAsync method and returns a boolean indication as to whether the job
        /// interrupted successfully.
        /// </summary>
        /// <param name="tag">A tag name. Tag names are unique within the job definition.</param>
        /// <param name="asyncResult">The result of InquireByNameAsync</param>
        /// <returns>True on success, false on failure.</returns>
        Boolean TryInquireByTagAsync(string tag, out IDownloadAsyncResult asyncResult);

        #endregion

        #region File Inquiry Methods based on Name

        /// <summary>
        /// Inquires the current working directory for certain files specified by file names.
        /// The files specified by the desired file names will be downloaded locally onto the disk.
        /// </summary>
        /// <param name="names">A collection of object names. 
        /// Those object are defined during the submit step (either in the job template 
        /// or in the job definition or in both)</param>
        /// <returns>A download async result describing the state of the remote query.</returns>
        /// <exception cref="XPlatformExceptions.FileTransferFailedException">If a file or directory listings couldn't be accessed.</exception>
        /// <exception cref="XPlatformExceptions.ObjectNotFoundByNameException">If the name doesn't refer to a object defined in the job definition</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If internal failure starting transfer</exception>
        IDownloadAsyncResult InquireByNameAsync(ReadOnlyCollection<String> names);


        /// <summary>
        /// Inquires the current working directory for files specified by object names.
        /// The files specified by the desired object name will be downloaded locally onto the disk.
        /// </summary>
        /// <param name="name">A object name. 
        ///  Those object are defined during the submit step (either in the job template 
        /// or in the job definition or in both)</param>
        /// <returns>A download async result describing the state of the remote query.</returns>
        /// <exception cref="XPlatformExceptions.FileTransferFailedException">If a file or directory listings couldn't be accessed.</exception>
        /// <exception cref="XPlatformExceptions.ObjectNotFoundByNameException">If the name doesn't refer to a file object defined in the job definition</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If internal failure starting transfer</exception>
        IDownloadAsyncResult InquireByNameAsync(string name);

        /// <summary>
        /// Inquires one or more object current files and waits for the process to complete. 
        /// The files specified by the desired object name will be downloaded locally onto the disk.
        /// A object name may specify a file, globbed file, or directory to be downloaded for inquiry purposes.
        /// </summary>
        /// <param name="names">One or more object names to inquire</param>
        /// <returns>The result of the inquiry</returns>
        /// <exception cref="XPlatformExceptions.FileTransferFailedException">If a file or directory listings couldn't be accessed.</exception>
        /// <exception cref="XPlatformExceptions.ObjectNotFoundByNameException">If the name doesn't refer to a file object defined in the job definition</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If internal failure starting transfer</exception>
        IDownloadResult InquireByNameAndWait(ReadOnlyCollection<String> names);


        /// <summary>
        /// Inquires a single object name current files and waits for the process to complete. The files specified by the
        /// desired object name will be downloaded locally onto the disk. A object name may specify a file,
        /// globbed file, or directory to be downloaded for inquiry purposes.
        /// </summary>
        /// <param name="name">A single object name to inquire</param>
        /// <returns>The result of the inquiry</returns>
        /// <exception cref="XPlatformExceptions.FileTransferFailedException">If a file or directory listings couldn't be accessed.</exception>
        /// <exception cref="XPlatformExceptions.ObjectNotFoundByNameException">If the name doesn't refer to a file object defined in the job definition</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If internal failure starting transfer</exception>
        IDownloadResult InquireByNameAndWait(string name);

        /// <summary>
        /// Calls the InquireByNameAsync method and returns a boolean indication as to whether the job interrupted
        /// successfully.
        /// </summary>
        /// <param name="names">A collection of object names. 
        /// Those object are defined during the submit step (either in the job template 
        /// or in the job definition or in both)</param>
        /// <param name="asyncResult">The result of InquireByNameAsync</param>
        /// <returns>True on success, false on failure.</returns>
        /// <exception cref="XPlatformExceptions.FileTransferFailedException">If a file or directory listings couldn't be accessed.</exception>
        /// <exception cref="XPlatformExceptions.ObjectNotFoundByNameException">If the name doesn't refer to a file object defined in the job definition</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If internal failure starting transfer</exception>
        Boolean TryInquireByNameAsync(ReadOnlyCollection<String> names, out IDownloadAsyncResult asyncResult);


        /// <summary>
        /// Calls the InquireByNameAsync method and returns a boolean indication as to whether the job
        /// interrupted successfully.
        /// </summary>
        /// <param name="name">A object name. 
        ///  Those object are defined during the submit step (either in the job template 
        /// or in the job definition or in both)</param>
        /// <param name="asyncResult">The result of InquireByNameAsync</param>
        /// <returns>True on success, false on failure.</returns>
        /// <exception cref="XPlatformExceptions.FileTransferFailedException">If a file or directory listings couldn't be accessed.</exception>
        /// <exception cref="XPlatformExceptions.ObjectNotFoundByNameException">If the name doesn't refer to a file object defined in the job definition</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If internal failure starting transfer</exception>
        Boolean TryInquireByNameAsync(string name, out IDownloadAsyncResult asyncResult);
        #endregion

        #region Query Status Method
        /// <summary>
        /// Status a query asynchronously. This asynchronous method will wait up to the standard status query
        /// timeout for a status change. After the operation completes, you may then inquire
        /// the status of the job using TryGetLastQueryStatus.
        /// </summary>
        /// <returns>An async result describing the post processing of the request.</returns>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If the job wasn't found</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If the monitor thread could not start</exception>
        IQueryStatusAsyncResult QueryStatusAsync();

        /// <summary>
        /// Synchronized version of QueryStatusAsync. Wait for a change in state of the
        /// job to be indicated. If this method times out, you will get back the last
        /// known state of the job.
        /// </summary>
        /// <returns>The last known status of the job</returns>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If the job wasn't found</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If the monitor thread could not start</exception>
        IJobStatus QueryStatusAndWait();

        /// <summary>
        /// Calls QueryStatusAndWait and provides an boolean indication as to whether the query operation
        /// succeeded or failed. You may also request the status which will be returned.
        /// </summary>
        /// <returns>True if the synchronous operation succeeded</returns>
        Boolean TryQueryStatusAndWait(out IJobStatus status);

        /// <summary>
        /// Calls the QueryStatusAsync method and stores information about the requested operation
        /// in an output property if the method was successful.
        /// </summary>
        /// <param name="asyncResult">An IAsyncResult data structure describing the state of the operation.</param>
        /// <returns>True if the asynchronous operation was launched</returns>
        Boolean TryQueryStatusAsync(out IQueryStatusAsyncResult asyncResult);

        #endregion

        #region Monitoring Method

        /// <summary>
        /// Starts a solver job monitoring using  SetCallback callbacks. By default RSM polls at 
        /// a 30 second frequency for a change in state although it expects to receive events
        /// from the queuing system in both timing and non timing abort/cancellation. If an
        /// excessive number of job monitorings is active at one time, you should change this polling
        /// frequency to a larger value. 
        /// with the <see cref="BeginMonitoring(Int32)"/> method.
        /// </summary>
        /// <returns>An monitor handle which represents the async operation which is ongoing</returns>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If the job wasn't found</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If the monitor thread could not start</exception>
        IMonitorHandle BeginMonitoring();

        /// <summary>
        /// Starts a solver job monitoring using  SetCallback callbacks.
        /// </summary>
        /// <param name="millisecondsPollFrequency">The frequency at which RSM polls for a change in job state</param>
        /// <returns>An monitor handle which represents the async operation which is ongoing</returns>
        IMonitorHandle BeginMonitoring(int millisecondsPollFrequency);
        #endregion

        #region Request Behavior Methods

        /// <summary>
        /// Wait for a job to complete. This will return the final job status and will
        /// generate most standard and exceptional events depending upon how the register
        /// for callbacks and the behavior of the solver. A job is considered "D
        /// completed" when it comes to some conclusion. A job is defined as completed when
        /// it reaches the finished, aborted, or failed state, or if it has been released.
        /// </summary>
        /// <returns>The final status of the job</returns>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If the job wasn't found</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If the monitor thread could not start</exception>
        IJobStatus WaitForCompletion();

        /// <summary>
        /// This is the timed version of <see cref="M:ClientContextServiceV1.WaitForCompletion"/>. It performs the same
        /// wait operation, but returns early if the timeout elapses. This method allows the
        /// caller to poll job completion or allow a synchronization object like an event
        /// to interrupt the wait.
        /// </summary>
        /// <param name="breakHandle">The break handle. In a windows programming environment this might
        /// something like stopJobCompletionEvent or cancelJobCompletionEvent. If this object signals,
        /// the method returns false.</param>
        /// <param name="finalStatus">The final job status</param>
        /// <returns>True on success, false on failure such as break or timeout.</returns>
        Boolean WaitForCompletion(System.Threading.WaitHandle breakHandle, out IJobStatus finalStatus);

        /// <summary>
        /// This is the timed version of <see cref="M:ClientContextServiceV1.WaitForCompletion"/>. It performs the same
        /// wait operation, but returns early if the timeout elapses. This method allows the
        /// caller to poll job completion or allow a synchronization object like an event
        /// to interrupt the wait.
        /// </summary>
        /// <param name="finalStatus">The final job status</param>
        /// <param name="millisecondTimeout">The maximum amount of time to allow this method to
        /// wait for job completion</param>
        /// <returns>True on success, false on failure such as break or timeout.</returns>
        Boolean WaitForCompletion(int millisecondTimeout, out IJobStatus finalStatus);

        /// <summary>
        /// This is the timed version of <see cref="M:ClientContextServiceV1.WaitForCompletion"/>. It performs the same
        /// wait operation, but returns early if the timeout elapses. This method allows the
        /// caller to poll job completion or allow a synchronization object like an event
        /// to interrupt the wait.
        /// </summary>
        /// <param name="finalStatus">The final job status</param>
        /// <param name="timeout">The maximum amount of time to allow this method to
        /// wait for job completion</param>
        /// <returns>True on success, false on failure such as break or timeout.</returns>
        Boolean WaitForCompletion(TimeSpan timeout, out IJobStatus finalStatus);

        /// <summary>
        /// Finalizes the job. This is a non blocking call which will start a thread which
        /// moves the job from the running into the complete state.  After the complete, this
        /// interaction session is ended and you may only interact with the job via the Finalization
        /// client. This method returns an async result which indicates when the download of job data
        /// to the client machine is complete.
        /// </summary>
        /// <returns>Returns when the job finalize process has completed</returns>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If the job wasn't found</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If the monitor thread could not start</exception>
        IFinalizeAsyncResult FinalizeAsync();

        /// <summary>
        /// Finalizes the job. This operation is blocking thread and does not return until the
        /// job post processing is completed. The job may load result files into the client directory asynchronously.
        /// </summary>
        /// <returns>The synchronous completion result of the job finalize</returns>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If the job wasn't found</exception>
        /// <exception cref="XPlatformExceptions.FailedToBeginMonitoringException">If the monitor thread could not start</exception>
        IFinalizationClient FinalizeAndWait();

        /// <summary>
        /// Calls FinalizeAndWait and provides an boolean indication as to whether the operation
        /// succeeded or failed. You may also request the finalization client information if the
        /// operation succeeded.
        /// </summary>
        /// <param name="finalizationClient">An client which may be used to take additional action
        /// on the job once it finalized and in the complete state</param>
        /// <returns><c>true</c> if [try finalize and wait] [the specified async result]; <c>false</c> otherwise.</returns>
        Boolean TryFinalizeAndWait(out IFinalizationClient finalizationClient);

        /// <summary>
        /// A combined finalize and release operation. This is a blocking operation and may take a long
        /// time to complete. You may generate events on file transfer progress or listen for client
        /// lifetime events during the blocking operation using the events interface. If an error
        /// happens during the finalize/release sequence, that error is thrown to your call on the
        /// method.
        /// </summary>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If something happened to the job</exception>
        void ReleaseAndWait();

        /// <summary>
        /// This method allows a client user to add log messages to the RSM log. The log which captures
        /// this information has a OS dependent location. RSM replicates log messages back in some cases.
        /// </summary>
        /// <param name="msgType">The log type for the message. Debug, Informational, Warning, Error or Custom. For most
        /// purposes an Error type indicates a failure within the OS or JM and not a client caller. Informational is
        /// right for most messages.</param>
        /// <param name="messages">One or more messages to add to the log</param>
        /// <exception cref="XPlatformExceptions.JobIdNotFoundException">If the job wasn't found</exception>
        void AddLogMessages(LogMessageType msgType, System.Collections.Generic.IEnumerable<String> messages);

        #endregion
    }
}
