using System;

namespace Melmedex.Rsm.Client.Core.Data.Runtime.Advanced
{
    /// <summary>
    /// Since RSM has the potential to work over a network this class has been created to allow operations
    /// of fetching remote RSM logs where no IO exceptions can be raised and the client side has control
    /// of what to do based upon the last log read. This is so, for example, two logs from a remote system
    /// can be merged seamlessly, which has been the main purpose of the introduction of this capability.
    /// </summary>
    public class GetLogResultState
    {
        /// <summary>
        /// The write time and size of the log at the last read, kept so the next read can tell
        /// whether the file changed.
        /// </summary>
        private readonly DateTime _lastWriteTime;
        private readonly long _lastSize;
        private readonly long _lastPosition;

        /// <summary>
        /// This is internal, so callers get states only from FromBeginning or from a returned
        /// result.
        /// </summary>
        internal GetLogResultState(DateTime lastWriteTime, long lastSize, long lastPosition)
        {
            _lastWriteTime = lastWriteTime;
            _lastSize = lastSize;
            _lastPosition = lastPosition;
        }

        /// <summary>
        /// This returns an initial state to start to read a log from the first index. This provides a handler
        /// to coordinate multiple logs over potential RSM network operations.
        /// </summary>
        /// <returns>Fetch state that is ready to start reading a log from the beginning.</returns>
        public static GetLogResultState FromBeginning ()
        {
            // The state is MinValue, size 0 and position 0, so any existing log looks new and is
            // read from offset 0.
            return new GetLogResultState (DateTime.MinValue, 0, 0);
        }

        /// <summary>
        /// These are readable only inside the library, so callers pass the state back unchanged.
        /// </summary>
        internal DateTime LastWriteTime {get{ return _lastWriteTime; }}
        internal long LastSize {get{ return _lastSize; }}
        internal long LastPosition {get{ return _lastPosition; }}
    }
}
