namespace Melmedex.Rsm.Client.Core.Data
{
    /// <summary>
    /// A queue of a cluster configuration.
    /// </summary>
    public interface IQueueInformation
    {
        string Name { get; }
        bool Enabled { get; }
    }
}
