/*
 * Holds a job's command exit codes and final status as a base for failure analysis. Abort and
 * failure are read straight from the status. Whether a definitive cause is known depends on the
 * first exit code, and the message depends on a single submission-failure code. The exception,
 * error and warning lists are always empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Client.Common
{
    internal abstract class NewArchitectureBasedFailureCauseAnalysis : IFailureCauseAnalysis
    {
        private readonly ReadOnlyCollection<int> _commandExitCodes;
        private readonly IJobStatus _finalStatus;

        /// <summary>
        /// Both arguments are required, and null for either throws ArgumentNullException before any
        /// field is set.
        /// </summary>
        internal NewArchitectureBasedFailureCauseAnalysis(ReadOnlyCollection<int> commandExitCodes, IJobStatus finalStatus)
        {
            if (commandExitCodes == null)
            {
                throw new ArgumentNullException("commandExitCodes");
            }

            if (finalStatus == null)
            {
                throw new ArgumentNullException("finalStatus");
            }

            _commandExitCodes = commandExitCodes;
            _finalStatus = finalStatus;
        }

        public ReadOnlyCollection<int> CommandExitCodes
        {
            get
            {
                return _commandExitCodes;
            }
        }

        public bool WasJobAborted
        {
            get
            {
                return _finalStatus.Aborted;
            }
        }

        public bool DidJobFail
        {
            get
            {
                return _finalStatus.Failed;
            }
        }

        /// <summary>
        /// A cause counts as known only when the job failed and the first exit code is not
        /// positive. An empty list gives FirstOrDefault 0, so it counts as known. For example,
        /// failed with {} or {0} gives true, {3} gives false, and a job that did not fail gives
        /// false.
        /// </summary>
        public bool IsDefinitiveFailureCauseKnown
        {
            get
            {
                if (DidJobFail)
                {
                    if (CommandExitCodes.FirstOrDefault() > 0)
                    {
                        return false;
                    }

                    return true;
                }

                return false;
            }
        }

        public string DefinitiveFailureCauseMessage
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // The submission message needs exactly one exit code equal to the
                // submission-failure code. Two codes whose first one matches still fall through to
                // the unknown-error text. DidJobFail is not consulted here.
                if (CommandExitCodes.Count == 1 && CommandExitCodes[0] == Melmedex.Rsm.ManagementUtilities.GlobalProperties.SubmissionFailureExitCode)
                {
                    return Message.Format("The job failed during submission to the cluster.  See the log for more details");
                }

                return Message.Format("The job failed with an unknown error.  See the log for more details");
            }
        }

        public ReadOnlyCollection<string> ExceptionMessages
        {
            get
            {
                // Each call returns a new empty read-only list.
                return new List<string>().AsReadOnly();
            }
        }

        public ReadOnlyCollection<string> ErrorMessages
        {
            get
            {
                return new List<string>().AsReadOnly();
            }
        }

        public ReadOnlyCollection<string> WarningMessages
        {
            get
            {
                return new List<string>().AsReadOnly();
            }
        }
    }
}
