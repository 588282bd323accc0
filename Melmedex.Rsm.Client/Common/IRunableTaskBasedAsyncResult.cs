namespace Melmedex.Rsm.Client.Common
{
    /// <summary>
    /// An async result whose work can be started explicitly.
    /// </summary>
    internal interface IRunableTaskBasedAsyncResult
    {
        /// <summary>
        /// Runs the work of the async result.
        /// </summary>
        void Run();
    }
}
