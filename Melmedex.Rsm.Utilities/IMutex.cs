using System;
using System.Threading;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// Represents a non-recursive mutex, similarly to System.Threading.Mutex
    /// RSM Launcher does NOT currently support System.Threading.Mutex and this interface currently
    /// provides the necessary wrappers around System.Threading.Mutex functionality for RSM Launcher to
    /// use as a workaround.
    /// This requirement to provide and interface for the non-recommended functionality combination of
    /// mutex-plus-non-Interactive usage of RSM Launcher can be dropped when the Mutex support is documented
    /// in RSM Launcher.
    /// </summary>
    public interface IMutex : IDisposable
    {
        /// <summary>
        /// Overloads taking break handles return early when one of those handles is signalled;
        /// index reports which one.
        /// </summary>
        void WaitOne();

        bool WaitOne(int millisecondsTimeout);

        bool WaitOne(WaitHandle breakHandle);

        bool WaitOne(WaitHandle breakHandle, int millisecondsTimeout);

        bool WaitOne(WaitHandle[] breakHandles, out int index);

        bool WaitOne(WaitHandle[] breakHandles, int millisecondsTimeout, out int index);

        void ReleaseMutex();
    }
}
