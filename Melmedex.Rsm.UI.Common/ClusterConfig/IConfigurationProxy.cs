namespace Melmedex.Rsm.UI.Common.ClusterConfig
{
    /// <summary>
    /// A configuration that can tell whether it has unsaved changes.
    /// </summary>
    public interface IConfigurationProxy
    {
        bool NeedsSaving { get; }
        /// <returns>null for success, a error message otherwise.</returns>
        string SaveIfNeeded();
    }
}
