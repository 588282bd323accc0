/*
 * An immutable IJobStatus built from three flags. The constructor throws if the active flag is
 * combined with failed or aborted. Pending and IsActive mirror the active flag, and IsTerminal is
 * its inverse. Successful is true whenever the job is neither failed nor aborted, which includes
 * while it is active.
 */
using System;
using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Core.Utilities
{
    internal class ActiveSubmitStatus : IJobStatus
    {
        internal ActiveSubmitStatus(bool stillActive, bool failed, bool aborted)
        {
            _stillActive = stillActive;
            _failed = failed;
            _aborted = aborted;
            if ((stillActive && failed) || (stillActive && aborted))
            {
                throw new ArgumentException("ActiveSubmitStatus cannot be active and also failed or aborted");
            }
        }
        private readonly bool _stillActive, _failed, _aborted;

        public bool IsTerminal { get { return !_stillActive; } }
        public bool IsActive { get { return Pending; } }
        public bool Pending { get { return _stillActive; } }
        public bool Failed { get { return _failed; } }
        public bool Successful { get { return !_failed && !_aborted; } }
        public bool Aborted { get { return _aborted; } }
        public bool Exists { get { return true; } }
        public bool IsReleased { get { return false; } }
    }
}
