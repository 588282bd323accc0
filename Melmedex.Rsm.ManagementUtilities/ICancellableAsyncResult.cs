namespace Melmedex.Rsm.ManagementUtilities
{
    /// <summary>
    ///     Result of an asynchronous operation that can be canceled.
    /// </summary>
    public interface ICancellableAsyncResult
    {
        /// <summary>
        /// Cancel the operation.
        /// </summary>
        void Cancel();
        /// <summary>
        /// Cancel the operation and wait until the operation is finished.
        /// </summary>
        void CancelAndWait();
    }

}
