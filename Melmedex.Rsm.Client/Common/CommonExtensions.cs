/*
 * Runs a task-based async result, then returns it so it can be created and started inline.
 */
namespace Melmedex.Rsm.Client.Common
{
    internal static class CommonExtensions
    {
        internal static T Start<T>(this T asyncResult) where T : IRunableTaskBasedAsyncResult
        {
            asyncResult.Run();
            return asyncResult;
        }
    }
}
