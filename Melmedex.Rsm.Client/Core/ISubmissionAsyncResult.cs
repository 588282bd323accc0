namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// A non blocking submission; completes with the interaction client of the job.
    /// </summary>
    public interface ISubmissionAsyncResult : IClientAsyncResult<IInteractionClient>
    {}
}
