namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// A non blocking abort request.
    /// </summary>
    public interface IAbortAsyncResult : IClientAsyncResult<bool>
    {}
}
