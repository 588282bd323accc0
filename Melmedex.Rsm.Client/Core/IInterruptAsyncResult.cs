namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// A non blocking interrupt request.
    /// </summary>
    public interface IInterruptAsyncResult : IClientAsyncResult<bool>
    {}
}
