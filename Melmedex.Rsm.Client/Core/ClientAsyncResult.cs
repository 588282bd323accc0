namespace Melmedex.Rsm.Client.Core
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading;

    using Melmedex.Rsm.Client.Core.Data.Runtime;
    using Melmedex.Rsm.Client.Core.Data.Submission;
    using Melmedex.Rsm.GeneralUtilities;

    /// <summary>
    /// Contains static helper functions for dealing with IClientAsyncResult
    /// </summary>
    public static class ClientAsyncResult
    {
        /// <summary>
        /// Block the current thread until all elements of the asyncResultCollection have called set on their CompleteHandle's, or the optional timeout exceeds
        /// </summary>
        /// <returns>true when all the handles are signaled; otherwise, false.</returns>
        public static bool WaitAll<TResult>(ReadOnlyCollection<IClientAsyncResult<TResult>> asyncResultCollection)
        {
            return WaitAll(asyncResultCollection, -1);
        }

        /// <summary>
        /// Block the current thread until all elements of the asyncResultCollection have called set on their CompleteHandle's, or the optional timeout exceeds
        /// </summary>
        /// <returns>true when all the handles are signaled; otherwise, false.</returns>
        public static bool WaitAll<TResult>(ReadOnlyCollection<IClientAsyncResult<TResult>> asyncResultCollection, TimeSpan timeout)
        {
            // Fractional milliseconds are truncated, and TimeSpan.FromMilliseconds(-1) maps to
            // infinite.
            return WaitAll(asyncResultCollection, (int)timeout.TotalMilliseconds);
        }

        /// <summary>
        /// Block the current thread until all elements of the asyncResultCollection have called set on their CompleteHandle's, or the optional timeout exceeds
        /// </summary>
        /// <returns>true when all the handles are signaled; otherwise, false.</returns>
        public static bool WaitAll<TResult>(ReadOnlyCollection<IClientAsyncResult<TResult>> asyncResultCollection, int millisecondsTimeout)
        {
            // WaitHandle.WaitAll throws on an empty array, on more than 64 handles, and, in this
            // framework version, on duplicate handle instances.
            var handleArray = asyncResultCollection.Select(ar => ar.CompleteHandle).ToArray();
            return WaitHandle.WaitAll(handleArray, millisecondsTimeout);
        }

        /// <summary>
        /// Block the current thread until all elements of the asyncResultCollection have called set on their CompleteHandle's, or the optional timeout exceeds
        /// </summary>
        /// <returns>the result of all calls to IClientAsyncResult.WaitForCompletion, or null of the timeout is exceeded</returns>
        public static ReadOnlyCollection<TResult> WaitAllWithCompletion<TResult>(ReadOnlyCollection<IClientAsyncResult<TResult>> asyncResultCollection)
        {
            ReadOnlyCollection<TResult> resultCollection;
            // The timeout is infinite, so the result is only null if waiting returns false.
            WaitAllWithCompletion(asyncResultCollection, -1, out resultCollection);
            return resultCollection;
        }

        /// <summary>
        /// Block the current thread until all elements of the asyncResultCollection have called set on their CompleteHandle's, or the optional timeout exceeds
        /// </summary>
        public static bool WaitAllWithCompletion<TResult>(ReadOnlyCollection<IClientAsyncResult<TResult>> asyncResultCollection, TimeSpan timeout, out ReadOnlyCollection<TResult> resultCollection)
        {
            return WaitAllWithCompletion(asyncResultCollection, (int)timeout.TotalMilliseconds, out resultCollection);
        }

        /// <summary>
        /// Block the current thread until all elements of the asyncResultCollection have called set on their CompleteHandle's, or the optional timeout exceeds
        /// </summary>
        /// <returns>true of all IClientAsyncResults singaled before completion; otherwise, false.</returns>
        public static bool WaitAllWithCompletion<TResult>(ReadOnlyCollection<IClientAsyncResult<TResult>> asyncResultCollection, int millisecondsTimeout, out ReadOnlyCollection<TResult> resultCollection)
        {
            var handleArray = asyncResultCollection.Select(ar => ar.CompleteHandle).ToArray();
            if (WaitHandle.WaitAll(handleArray, millisecondsTimeout))
            {
                // Every handle is already signaled, so each WaitForCompletion only collects its
                // result; results keep the input order.
                resultCollection = asyncResultCollection.Select(ar => ar.WaitForCompletion()).ToList().AsReadOnly();
                return true;
            }

            resultCollection = null;
            return false;
        }

        /// <summary>
        /// Block the current thread until at least one element of the asyncResultCollection has called set on their CompleteHandle's, or the optional timeout exceeds
        /// </summary>
        /// <returns>The index in <paramref name="asyncResultCollection"/> that was signaled.</returns>
        public static int WaitAny<TResult>(ReadOnlyCollection<IClientAsyncResult<TResult>> asyncResultCollection)
        {
            return WaitAny(asyncResultCollection, -1);
        }

        /// <summary>
        /// Block the current thread until at least one element of the asyncResultCollection has called set on their CompleteHandle's, or the optional timeout exceeds
        /// </summary>
        /// <returns>The index in <paramref name="asyncResultCollection"/> that was signaled.</returns>
        public static int WaitAny<TResult>(ReadOnlyCollection<IClientAsyncResult<TResult>> asyncResultCollection, TimeSpan timeout)
        {
            return WaitAny(asyncResultCollection, (int)timeout.TotalMilliseconds);
        }

        /// <summary>
        /// Block the current thread until at least one element of the asyncResultCollection has called set on their CompleteHandle's, or the optional timeout exceeds
        /// </summary>
        /// <returns>The index in <paramref name="asyncResultCollection"/> that was signaled.</returns>
        public static int WaitAny<TResult>(ReadOnlyCollection<IClientAsyncResult<TResult>> asyncResultCollection, int millisecondsTimeout)
        {
            var handleArray = asyncResultCollection.Select(ar => ar.CompleteHandle).ToArray();
            // Returns WaitHandle.WaitTimeout (258) on timeout, not -1, and the lowest index when
            // several handles are signaled.
            return WaitHandle.WaitAny(handleArray, millisecondsTimeout);
        }

        /// <summary>
        /// Block the current thread until at least one element of the asyncResultCollection has called set on their CompleteHandle's, or the optional timeout exceeds
        /// </summary>
        /// <returns>
        /// Returns -1 on timeout; otherwise, the array index of the element of asyncResultCollection that was signaled. Note that the array used to construct asyncResultCollection
        /// can be vary in length depending on the number of duplicate elements.
        /// </returns>
        public static int WaitAnyWithCompletion<TResult>(ReadOnlyCollection<IClientAsyncResult<TResult>> asyncResultCollection, out TResult result)
        {
            return WaitAnyWithCompletion(asyncResultCollection, -1, out result);
        }

        /// <summary>
        /// Block the current thread until at least one element of the asyncResultCollection has called set on their CompleteHandle's, or the optional timeout exceeds
        /// </summary>
        /// <returns>
        /// Returns -1 on timeout; otherwise, the array index of the element of asyncResultCollection that was signaled. Note that the array used to construct asyncResultCollection
        /// can be vary in length depending on the number of duplicate elements.
        /// </returns>
        public static int WaitAnyWithCompletion<TResult>(ReadOnlyCollection<IClientAsyncResult<TResult>> asyncResultCollection, TimeSpan timeout, out TResult result)
        {
            return WaitAnyWithCompletion(asyncResultCollection, (int)timeout.TotalMilliseconds, out result);
        }

        /// <summary>
        /// Block the current thread until at least one element of the asyncResultCollection has called set on their CompleteHandle's, or the optional timeout exceeds
        /// </summary>
        /// <returns>
        /// Returns -1 on timeout; otherwise, the array index of the element of asyncResultCollection that was signaled. Note that the array used to construct asyncResultCollection
        /// can be vary in length depending on the number of duplicate elements.
        /// </returns>
        public static int WaitAnyWithCompletion<TResult>(ReadOnlyCollection<IClientAsyncResult<TResult>> asyncResultCollection, int millisecondsTimeout, out TResult result)
        {
            var handleArray = asyncResultCollection.Select(ar => ar.CompleteHandle).ToArray();
            var index = WaitHandle.WaitAny(handleArray, millisecondsTimeout);
            // A timeout returns WaitTimeout (258), which is mapped to -1 here; otherwise the
            // index is used directly in the lookup below.
            if (index == WaitHandle.WaitTimeout)
            {
                result = default(TResult);
                return -1;
            }

            result = asyncResultCollection[index].WaitForCompletion();
            return index;
        }
    }
}
