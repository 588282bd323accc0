using System;

namespace Melmedex.Rsm.Client.Core.Data.Submission
{
    /// <summary>
    /// Definition of resource requirements of the submitted job.
    /// </summary>
    /// <remarks>
    /// If any constructor parameter is missing, it will be left to its cluster configuration default.
    /// </remarks>
    public class JobResourceDefinition
    {
        readonly int _cores;
        readonly long _memory;
        /// <summary>
        /// Neither cores nor memory is range-checked. -1 is used as the not-set value.
        /// </summary>
        private readonly bool _exclusiveNodeReservation;
        private readonly bool _distributedModeRequested;
        private readonly bool _localScratchOnWindowsAllowed;

        /// <summary>
        /// Primary constructor for creation of an instance of <see cref="JobResourceDefinition" />.
        /// </summary>
        /// <param name="cores">Number of cores requested. Not definitive</param>
        /// <param name="distributedRequested">Is this a distributed parallel job?</param>
        /// <param name="exclusiveNodeReservation">Do we require exclusive access to the nodes?</param>
        /// <param name="memory">This size of memory requested, in MBytes. -1 if it is not set</param>
        /// <param name="localScratchOnWindowsAllowed">Allow RSM to run a job within a working directory which is on the local scratch directory for the user on Windowns nodes</param>
        public JobResourceDefinition(int cores, Boolean distributedRequested, Boolean exclusiveNodeReservation, long memory, Boolean localScratchOnWindowsAllowed)
        {
            _cores = cores;
            _memory = memory;
            _exclusiveNodeReservation = exclusiveNodeReservation;
            _distributedModeRequested = distributedRequested;
            _localScratchOnWindowsAllowed = localScratchOnWindowsAllowed;
        }

        /// <summary>
        /// Primary constructor using a default of <code>true</code> for allowing scrtach on Windows nodes.
        /// </summary>
        /// <param name="cores">Number of cores requested. Not definitive</param>
        /// <param name="distributedRequested">Is this a distributed parallel job?</param>
        /// <param name="exclusiveNodeReservation">Do we require exclusive access to the nodes?</param>
        /// <param name="memory">This size of memory requested, in MBytes. -1 if it is not set</param>
        public JobResourceDefinition(int cores, Boolean distributedRequested, Boolean exclusiveNodeReservation, long memory)
            : this(cores, distributedRequested, exclusiveNodeReservation, memory, true)
        {
        }

        /// <summary>
        /// Used to avoid setting memory.
        /// </summary>
        /// <param name="cores">Number of cores requested. Not definitive</param>
        /// <param name="distributedRequested">Is this a distributed parallel job?</param>
        /// <param name="exclusiveNodeReservation">Do we require exclusive access to the nodes?</param>
        public JobResourceDefinition(int cores, Boolean distributedRequested, Boolean exclusiveNodeReservation) 
            : this(cores, distributedRequested, exclusiveNodeReservation, -1)
        {
        }

        /// <summary>
        /// Used to avoid setting memory, and exclusiveNodeReservation
        /// </summary>
        /// <param name="cores">Number of cores requested. Not definitive</param>
        /// <param name="distributedRequested">Is this a distributed parallel job?</param>
        public JobResourceDefinition(int cores, Boolean distributedRequested)
            : this(cores, distributedRequested, false, -1)
        {
        }

        /// <summary>
        /// Used to set only the number of cores.
        /// </summary>
        /// <param name="cores">Number of cores requested. Not definitive</param>
        public JobResourceDefinition(int cores)
            : this(cores, false, false, -1)
        {
        }

        /// <summary>
        /// Default constructor that produces a job resource definition object with all the default values.
        /// </summary>
        public JobResourceDefinition()
            : this(-1, false, false, -1)
        {
        }
        /// <summary>
        /// Total number of core requested.  Not definitive.
        /// </summary>
        public int Cores
        {
            get { return _cores; }
        }

        /// <summary>
        /// Total amount of memory requested in MB.  Not definitive.
        /// </summary>
        public long Memory
        {
            get { return _memory; }
        }

        /// <summary>
        /// Is the user asking for distributed parallel processing?
        /// </summary>
        public bool DistributedModeRequested
        {
            get { return _distributedModeRequested; }
        }

        /// <summary>
        /// Is the user requesting exclsuive access to any compute node that might be used.
        /// </summary>
        public bool ExclusiveNodeReservation
        {
            get { return _exclusiveNodeReservation; }
        }

        /// <summary>
        /// Is RSM allowed to use hte local scratch directory if
        /// the job is going to run on a Windows node.
        /// </summary>
        public bool LocalScratchOnWindowsAllowed
        {
            get { return _localScratchOnWindowsAllowed; }
        }
    }
}
