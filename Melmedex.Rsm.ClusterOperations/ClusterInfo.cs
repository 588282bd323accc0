/*
 * Holds the settings shared by cluster operations: user, keyword, cluster type and environment,
 * plus the remote account, machine and key path for jobs run through another machine. Three
 * constructors cover a local job, a remote job, and a remote job with working and staging
 * directories. Values are fixed at construction, except those with protected setters, which
 * ClusterJobInfo assigns after calling the base constructor.
 */
using System.Collections.Generic;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.ClusterOperations
{
    public class ClusterInfo
    {
        public ClusterInfo(string userName, string keyword, string submitHost, ClusterType clusterType, IDictionary<string, string> environment, IEnumerable<string> clientEnvironmentKeys)
        {
            UserName = userName;
            Keyword = keyword;
            SubmitHost = submitHost;
            ClusterType = clusterType;
            Environment = environment;
            ClientEnvironmentVariableNames = clientEnvironmentKeys;
            IsRemoteJob = false;
            // A local job runs on the current command platform, so the final platform is taken
            // from PlatformHelper here rather than passed in.
            FinalPlatform = PlatformHelper.GetCurrentCommandPlatform;
            //remote parameters are empty
            RemoteAccount = null;
            RemoteMachine = null;
            LocalKeyPathForSshJob = null;
            WorkingDirectory = null;
			ClusterStaging = null;
        }

        public ClusterInfo(string userName, string keyword, ClusterType clusterType, IDictionary<string, string> environment,
            IEnumerable<string> clientEnvironmentKeys, bool isRemote, CommandPlatform remotePlatform, string remoteAccount,
            string remoteMachine, string localKeyPathForSshJob)
        {
            UserName = userName;
            Keyword = keyword;
            // For a remote job the submit host is the remote machine, so both properties hold the
            // same value.
            SubmitHost = remoteMachine;
            ClusterType = clusterType;
            Environment = environment;
            ClientEnvironmentVariableNames = clientEnvironmentKeys;
            IsRemoteJob = isRemote;
            FinalPlatform = remotePlatform;
            RemoteAccount = remoteAccount;
            RemoteMachine = remoteMachine;
            LocalKeyPathForSshJob = localKeyPathForSshJob;
	        WorkingDirectory = null;
			ClusterStaging = null;
        }

	    /// <summary>
	    /// Unlike the other two, this constructor takes the working and staging directories and
	    /// never assigns SubmitHost, which therefore stays null.
	    /// </summary>
	    public ClusterInfo(string userName, string keyword, ClusterType clusterType, IDictionary<string, string> environment, IEnumerable<string> clientEnvironmentKeys, bool isRemote, CommandPlatform remotePlatform,
			string remoteAccount, string remoteMachine, string workingDirectory, string clusterStaging, string localKeyPathForSshJob)
	    {
		    UserName = userName;
		    Keyword = keyword;
		    ClusterType = clusterType;
		    Environment = environment;
		    ClientEnvironmentVariableNames = clientEnvironmentKeys;
		    WorkingDirectory = workingDirectory;
			ClusterStaging = clusterStaging;
		    IsRemoteJob = isRemote;
		    FinalPlatform = remotePlatform;
		    RemoteAccount = remoteAccount;
		    RemoteMachine = remoteMachine;
		    LocalKeyPathForSshJob = localKeyPathForSshJob;
	    }

        public string UserName { get; private set; }

        public string Keyword { get; private set; }

        public string SubmitHost { get; private set; }

        public ClusterType ClusterType { get; private set; }

        public IDictionary<string, string> Environment { get; private set; }

        public IEnumerable<string> ClientEnvironmentVariableNames { get; private set; }
        //we have these local variables - and the ones in the class that derives from this class because
        //we want clear distinction from between local and remote parameters
        //these might seem redundant in the case of local cluster jobs
        public string WorkingDirectory { get; protected set; }
        public string ClusterStaging { get; protected set; }
        /// <summary>
        /// False for objects built with the first constructor; with the others it is whatever the
        /// caller passes, independent of whether the remote fields are filled.
        /// </summary>
        public bool IsRemoteJob { get; protected set; }

        public string RemoteAccount { get; protected set; }

        public string RemoteMachine { get; protected set; }

        public CommandPlatform FinalPlatform { get; protected set; }

        public string LocalKeyPathForSshJob { get; protected set; }

    }
}
