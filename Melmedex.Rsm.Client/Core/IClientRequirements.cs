namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// What a client needs to reach its jobs (local RSM, portal, XML-RPC); the factories pick the architecture by its type.
    /// </summary>
    public interface IClientRequirements
    {
    }
}
