namespace Melmedex.Rsm.Client.Core.Data.Runtime.Advanced
{
    /// <summary>
    /// A job log message; RealObject is the underlying log message.
    /// </summary>
    public interface ILogMessageAdvanced
    {
        object RealObject { get; }
    }
}
