/*
 * Records how a job ended: its final JobStatus, whether it was released, and the exit codes of its
 * commands, exposed through IJobConclusionInformation.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Melmedex.Rsm.Web.Data.Results
{
    public class JobConclusionInformation : AbstractSerializableData, IJobConclusionInformation
    {
        /// <summary>
        /// Keeps commandExitCodes as given, without copying.
        /// </summary>
        public JobConclusionInformation(JobStatus finalStatus, bool isReleased,
            IEnumerable<int> commandExitCodes)
        {
            FinalStatus = finalStatus;
            IsReleased = isReleased;
            CommandExitCodes = commandExitCodes;
        }

        public JobConclusionInformation() { }

        public JobStatus FinalStatus { get; set; }

        public bool IsReleased { get; set; }

        public IEnumerable<int> CommandExitCodes { get; set; }

        #region IJobConclusionInformation

        JobStatus IJobConclusionInformation.FinalStatus
        {
            get { return FinalStatus; }
        }

        /// <summary>
        /// Copies into a new read-only list on each read, so a deferred source is enumerated again
        /// every time; a null CommandExitCodes throws.
        /// </summary>
        ReadOnlyCollection<int> IJobConclusionInformation.CommandExitCodes
        {
            get { return CommandExitCodes.ToList().AsReadOnly(); }
        }

        #endregion
    }
}
