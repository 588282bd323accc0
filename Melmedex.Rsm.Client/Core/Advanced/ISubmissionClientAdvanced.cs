namespace Melmedex.Rsm.Client.Core.Advanced
{
    /// <summary>
    /// A submission client made with explicit job settings.
    /// </summary>
    public interface ISubmissionClientAdvanced : ISubmissionClient
    {
    }
}
