/*
 * Outcome of a terminate request: the base success state plus settable flags for aborted,
 * interrupt in progress and already finished.
 */
namespace Melmedex.Rsm.JobManagement.Core
{
    using Client;
    using System;
    using Melmedex.Rsm.Utilities;

    [Serializable]
    internal class TerminateResult : OperationResult, ITerminateResult
    {
        #region Properties

        public bool Aborted { get; set; }

        public bool InterruptInProgress { get; set; }

        public bool AlreadyFinished { get; set; }

        #endregion
    }
}
