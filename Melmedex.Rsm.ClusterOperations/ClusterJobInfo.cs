/*
 * Extends ClusterInfo with what one job needs: identifiers, command file, scratch and staging
 * locations, queue and parallel-environment names, and cleanup and MPI options. The first
 * constructor describes a local job and resets every remote field. The second chains to it with
 * the remote machine as submit host and then overwrites those remote fields, so the local defaults
 * always run first and are replaced only in the remote case.
 */
using System.Collections.Generic;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.ClusterOperations
{
    public class ClusterJobInfo : ClusterInfo
    {
        public string JobId { get; private set; }

        public string CommandsFileName { get; private set; }

        public bool UsesLocalScratch { get; private set; }
        public string ClusterLocalScratch { get; private set; }
        public string JobName { get; private set; }
        public string DirectoryIdentifier { get; private set; }
        public string RemoteWorkingDirectory{ get; private set; }

        public string ClusterQueue { get; private set; }
        public string ConfiguredQueue { get; private set; }
        public string ParallelEnvironmentDistributed { get; private set; }
        public string ParallelEnvironmentShared { get; private set; }

        public bool IsWorkingDirectorySharedWithClient { get; private set; }
        public string JobType { get; private set; }
        public bool ShouldCleanupDirectories { get; private set; }
        public bool ShouldUseSshForMpi { get; private set; }
        public string AlternateNativeOptions { get; private set; }
        public FileHandlingDefinition FileDefinition { get; private set; }

        public string ClusterLocalPartialUncScratch { get; private set; }
        public bool RemoteDirectoryIsShared { get; private set; }

        /// <summary>
        /// Goes through the local base constructor, which leaves WorkingDirectory and
        /// ClusterStaging null and sets FinalPlatform to the current platform.
        /// </summary>
        public ClusterJobInfo(string jobId, string commandsFileName,
            string workingDirectory, string clusterStaging, bool usesLocalScratch, string clusterLocalScratch,
            string clusterLocalPartialUncScratch, 
            string userName, string keyword, string submitHost, ClusterType clusterType, IDictionary<string, string> environment,
            IEnumerable<string> clientEnvironmentKeys, 
            string queue, string configuredQueue, string peDistributed, string peShared, bool workingDirectorySharedWithClient, 
            string jobType, bool cleanupDirectories, bool useSshForMpi, string alternateNativeOptions, FileHandlingDefinition fileDefinition, string jobName)
            :base(userName, keyword, submitHost, clusterType, environment, clientEnvironmentKeys)
        {
            JobId = jobId;
            CommandsFileName = commandsFileName;
            // The base local constructor set these to null, so assigning them here through the
            // protected setters is how the job's directories get stored.
            base.WorkingDirectory = workingDirectory;
            base.ClusterStaging = clusterStaging;
            UsesLocalScratch = usesLocalScratch;
            ClusterLocalScratch = clusterLocalScratch;
            ClusterLocalPartialUncScratch = clusterLocalPartialUncScratch;
            ClusterQueue = queue;
            ConfiguredQueue = configuredQueue;
            ParallelEnvironmentDistributed = peDistributed;
            ParallelEnvironmentShared = peShared;
            IsWorkingDirectorySharedWithClient = workingDirectorySharedWithClient;
            JobType = jobType;
            ShouldCleanupDirectories = cleanupDirectories;
            ShouldUseSshForMpi = useSshForMpi;
            AlternateNativeOptions = alternateNativeOptions;
            FileDefinition = fileDefinition;
            // A null, empty or whitespace-only job name becomes "RSM"; a name of three spaces
            // yields "RSM", while " job " is kept with its spaces.
            JobName = string.IsNullOrWhiteSpace(jobName) ? "RSM" : jobName;
            
            //local jobs don't have these parameters
            base.IsRemoteJob = false;
            // Becomes an empty string rather than null, unlike the remote values below, so readers
            // of a local job's identifier still get a string.
            DirectoryIdentifier = string.Empty;
            base.RemoteAccount = null;
            base.RemoteMachine = null;
            RemoteWorkingDirectory = null;
            base.LocalKeyPathForSshJob = null;
            RemoteDirectoryIsShared = false;
        }

        /// <summary>
        /// Passes remoteMachine as the submit host to the local constructor and sets the remote
        /// settings in its own body, not through the base remote constructor.
        /// </summary>
        public ClusterJobInfo(string jobId, string commandsFileName, 
            string workingDirectory, string clusterStaging, bool usesLocalScratch, string clusterLocalScratch, 
            string clusterLocalPartialUncScratch, 
            string userName, string keyword, ClusterType clusterType,
            IDictionary<string, string> environment,
            IEnumerable<string> clientEnvironmentKeys,
            string queue, string configuredQueue, string peDistributed, string peShared, bool workingDirectorySharedWithClient,
            string jobType, bool cleanupDirectories, bool useSshForMpi, string alternateNativeOptions, 
            FileHandlingDefinition fileDefinition, string jobName,
            bool isRemote, string directoryIdentifier, CommandPlatform remotePlatform, string remoteAccount, string remoteMachine,
            string remoteWorkingDirectory, string localKeyPathForSshJob, bool isRemoteDirectoryShared)
            //In the constructor with submit host parameter we use remoteMachine for the submit host
            : this(jobId, commandsFileName, workingDirectory, clusterStaging, usesLocalScratch, clusterLocalScratch, 
            clusterLocalPartialUncScratch, 
            userName, keyword, remoteMachine, clusterType, environment, clientEnvironmentKeys, 
            queue, configuredQueue, peDistributed, peShared, workingDirectorySharedWithClient, 
            jobType, cleanupDirectories, useSshForMpi, alternateNativeOptions, fileDefinition, jobName)
        {
            
            // These run after the chained constructor has applied the local defaults, so the
            // values given here win; FinalPlatform replaces the current platform chosen by the
            // base local constructor.
            base.IsRemoteJob = isRemote;
            DirectoryIdentifier = directoryIdentifier;
            base.FinalPlatform = remotePlatform;
            base.RemoteAccount = remoteAccount;
            base.RemoteMachine = remoteMachine;
            RemoteWorkingDirectory = remoteWorkingDirectory;
            base.LocalKeyPathForSshJob = localKeyPathForSshJob;
            RemoteDirectoryIsShared = isRemoteDirectoryShared;
        }
    }
}
