namespace Melmedex.Rsm.ClusterOperations
{
    /// <summary>
    /// Event id of the messages about commands run on the local machine.
    /// </summary>
    internal static class MachineCommandLogging
    {
        public const int EventId = 0;
    }

    /// <summary>
    /// Event id of the messages about commands run on (or transfers to) the remote machine.
    /// </summary>
    internal static class RemoteCommandLogging
    {
        public const int EventId = 0;
    }
}
