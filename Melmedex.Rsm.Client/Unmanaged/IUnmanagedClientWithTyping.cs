using Melmedex.Rsm.Client.Core.Data.Submission;

namespace Melmedex.Rsm.Client.Unmanaged
{
    /// <summary>
    /// The unmanaged client calls that take typed definitions.
    /// </summary>
    public interface IUnmanagedClientWithTyping
    {
        string SubmitJob(FullJobDefinition fullJobDefinition);
    }
}
