namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// A non blocking release of several jobs.
    /// </summary>
    public interface IBulkReleaseAsyncResult : IClientAsyncResult<bool>
    {}
}
