using System;
using System.Collections.Generic;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.JobManagement.Core
{
    /// <summary>
    /// Cluster operation result class
    /// </summary>
    [Serializable]
    public class ClusterOperationResult : OperationResult, IClusterResult
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="result"></param>
        public ClusterOperationResult(ReadOnlyCollection<string> result)
		{
            // The caller's collection is stored as given, without copying.
            OutputData = result;
		}

        /// <summary>
        /// Constructor
        /// </summary>
        public ClusterOperationResult()
        {
            // An empty read-only list is used here, so OutputData is never null when this
            // constructor is used.
            OutputData = new List<string>().AsReadOnly();
		}

        /// <summary>
        /// Operation output data
        /// </summary>
        public ReadOnlyCollection<string> OutputData { get; private set; }

        /// <summary>
        /// Job id
        /// </summary>
        internal Id JobId { get; set; }
    }
}
