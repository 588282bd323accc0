namespace Melmedex.Rsm.Client.Core.Data.Runtime.Advanced
{
    /// <summary>
    /// Job information with the portal connection and whether submission finished.
    /// </summary>
    public interface IJobInformationAdvanced : IJobInformation
    {
        string PortalConnectionName { get; }
        bool Submitted { get; }
    }
}
