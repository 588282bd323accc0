/*
 * Wraps a wait handle as a job handle whose kill and stop flags both report, without blocking,
 * whether the handle is signalled.
 */
using System.Threading;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.ClusterOperations
{
    public class ClusterJobHandle : IJobHandle
    {
        private readonly WaitHandle _handle;

        public ClusterJobHandle(WaitHandle handle)
        {
            _handle = handle;
        }

        public bool HasBeenKilled
        {
            get { return _handle.WaitOne(0); }
        }

        public virtual bool ShouldStop
        {
            get { return _handle.WaitOne(0); }
        }
    }
}
