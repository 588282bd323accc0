using System;

namespace Melmedex.Rsm.Web.Data.Results
{
    /// <summary>
    /// Extension of the base JobState class
    /// This is a mutable result data class
    /// </summary>
    [Serializable]
    public class JobState : AbstractSerializableData, IJobState
    {
        #region construction
        /// <summary>
        /// Sets both JobStatus and IsReleased.
        /// </summary>
        /// <param name="jobStatus">Value for the JobStatus.</param>
        /// <param name="isReleased">Value for IsReleased.</param>
        public JobState(JobStatus jobStatus, bool isReleased)
        {
            // Both values can still be changed through their public setters, so this instance is
            // not a fixed snapshot of the job.
            JobStatus = jobStatus;
            IsReleased = isReleased;
        }
       

        #pragma warning disable 0628 // IsProtected
        /// <summary>
        /// This overload satisfies serialization only
        /// </summary>
        public JobState()
        {
            
        }
        #endregion

        #region properties
        /// <summary>
        /// Gets or sets the job status.
        /// </summary>
        /// <value>The job status.</value>
        public JobStatus JobStatus { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is released.
        /// </summary>
        /// <value><c>true</c> if this instance is released; otherwise, <c>false</c>.</value>
        public bool IsReleased { get; set; }

        #endregion
    }
}
