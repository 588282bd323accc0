using System;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Remoting;

namespace Melmedex.Rsm.UPUtilities
{
    /// <summary>
    /// Served from the helper process. Callers read ProcessId as a liveness probe, so any call on
    /// it must reach the live process.
    /// </summary>
    public class UserProxy : MarshalByRefObject, IUserProxy, IDisposable
    {
        bool _disposed;

        /// <summary>
        /// Obtains a lifetime service object to control the lifetime policy for this instance. Returns a null reference
        /// (Nothing in Visual Basic) to indicate that this instance should live forever.
        /// </summary>
        /// <remarks>Remoting by default destroys objects if they don't participate in its "lease based" lifetime management scheme.
        /// Returning null from InitializeLifetimeService here gets around that.</remarks>
        /// <returns>A null reference (Nothing in Visual Basic).</returns>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public int ProcessId
        {
            // Reports the pid of the hosting process, which is never 0 for a running process.
            get { return Process.GetCurrentProcess().Id; }
        }



        #region dtor IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~UserProxy()
        {
            Dispose(false);
        }

        /// <summary>
        /// There is nothing to release. This only records that disposal happened.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _disposed = true;
        }

        #endregion dtor IDisposable Members
    }
}
