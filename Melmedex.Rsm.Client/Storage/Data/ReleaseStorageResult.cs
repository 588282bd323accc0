/*
 * Holds the outcome of a storage release, and the flag passed in is all it stores.
 */
using Melmedex.Rsm.Client.Storage.Data;

namespace Melmedex.Rsm.Client.Storage.Data
{
    internal class ReleaseStorageResult : IReleaseStorageResult
    {
        internal ReleaseStorageResult(bool success)
        {
            Successful = success;
        }

        public bool Successful { get; private set; }
    }
}
