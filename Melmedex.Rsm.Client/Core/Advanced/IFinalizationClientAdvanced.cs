namespace Melmedex.Rsm.Client.Core.Advanced
{
    /// <summary>
    /// A finalization client that can release at once and read the job log.
    /// </summary>
    public interface IFinalizationClientAdvanced : IFinalizationClient, ILogAccessClientAdvanced
    {
        void Release(bool immediately);
        bool TryRelease(bool immediately);
    }
}
