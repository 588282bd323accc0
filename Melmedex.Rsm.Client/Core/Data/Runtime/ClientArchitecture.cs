namespace Melmedex.Rsm.Client.Core.Data.Runtime
{
    /// <summary>
    /// The architecture a job was submitted through; its name prefixes persisted job ids ("Native@", "Portal@").
    /// </summary>
    public enum ClientArchitecture
    {
        Native,
        Portal
    }
}
