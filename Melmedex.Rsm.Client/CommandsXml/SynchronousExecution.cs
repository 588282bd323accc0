namespace Melmedex.Rsm.Client.CommandsXml
{
    /// <summary>
    /// When submitting a job, RSM has capabilities for providing a user submission interface which
    /// is not application specific. This interface allows for specification of a submission through
    /// arbitrary commands or scripting language and RSM acts on these commands artifically to
    /// get desired results. This enum allows you to specify synchronous or asynchronous file redirection.
    /// </summary>
    public enum SynchronousExecution
    {
        /// <summary>
        /// This option is a use case where RSM sends the user submitted arguments
        /// directly to the cluster manager. This is known as tightly coupled submission.
        /// The cluster manager will start one or more tasks on the cluster and the caller
        /// of the job will block until the result of those tasks is determined. Once this
        /// this has happened, the call will release and the result will be indicated.
        /// </summary>
        WaitForCompletion = 0,

        /// <summary>
        /// This option will cause RSM to submit a job using the cluster manager in an asynchronous
        /// manner. Which means before the tasks even start to run, control of the client thread
        /// will be released to the caller.
        /// </summary>
        DoNotWaitForCompletion = 1
    }
}
