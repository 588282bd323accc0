using System;
using System.Net;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.StorageManagement.Factories;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.StorageManagement.EKM;
using Melmedex.Rsm.StorageManagement.SSH;
using Melmedex.Rsm.StorageManagement.UserProxy;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Utility methods for the storage module.
    /// </summary>
    internal static class StorageUtilities
    {
        /// <summary>
        /// Creates IStorage object depending on the storage architecture contained in the identifier.
        /// </summary>
        /// <param name="factory">The factory that will be used to generate the new objects.</param>
        /// <param name="id">Storage Id object.</param>
        /// <returns>Specific IStorageManagement object.</returns>
        internal static IStorageManagement CreateStorageManagementObject(IStorageManagementFactory factory, Id id)
        {
            // Only the architecture tag is read from RealId; the rest of the id is left for the
            // chosen manager.
            var arch = StorageIdUtilities.PeekArchitecture(id.RealId);

            switch (arch)
            {
                case StorageArchitecture.LocalNoCopy:
                    return factory.CreateNoCopyStorageManagement();
                case StorageArchitecture.LocalOS:
                    return factory.CreateFileCopyStorageManagement();
                case StorageArchitecture.RsmSocket:
                    return factory.CreateRsmStorageManagement();
                case StorageArchitecture.Ssh:
                    return factory.CreateSshStorageManagement();
                case StorageArchitecture.Portal:
                    return factory.CreatePortalStorageManagement();
                case StorageArchitecture.Azure:
                    return factory.CreateAzureStorageManagement();
                default:
                    // Reached for Undefined or any architecture without a manager, including ids
                    // built outside these back ends.
                    throw new InvalidOperationException("Unknown Storage Management platform.");
            }
        }

        /// <summary>
        /// Creates IStorage object depending on the cluster type.
        /// </summary>
        /// <param name="factory">Storage factory.</param>
        /// <param name="clusterType">Cluster type</param>
        /// <param name="transferOption">Transfer option from cluster configuration.</param>
        /// <returns>Storage management object.</returns>
        internal static IStorageManagement CreateStorageManagementObject(IStorageManagementFactory factory, ClusterType clusterType, FileTransferOption transferOption)
        {
            if (factory == null) throw new ArgumentNullException("factory");

            // Portal and Azure clusters ignore the transfer option completely; only on-premises or
            // IaaS clusters use it.
            if (clusterType == ClusterType.Portal)
                return factory.CreatePortalStorageManagement();

            if (clusterType == ClusterType.Azure)
                return factory.CreateAzureStorageManagement();

            //transfer on-premises / IaaS clusters are based on the transfer type
            switch (transferOption)
            {
                case FileTransferOption.External:
                    return factory.CreateSshStorageManagement();
                case FileTransferOption.NativeOS:
                    return factory.CreateFileCopyStorageManagement();
                case FileTransferOption.NativeRsm:
                    return factory.CreateRsmStorageManagement();
                case FileTransferOption.None:
                    return factory.CreateNoCopyStorageManagement();
            }

            // Reached when the transfer option matches none of the cases above.
            throw new InvalidOperationException("Could not determine Storage Management platform.");
        }

        /// <summary>
        /// Creates specific (architecture and cluster) object containing communication data for Storage Creation.
        /// </summary>
        /// <remarks>Architecture is used since one cluster type could be associated to multiple storage managers with different needs.
        /// An example would be Native to Portal or to Windows (dependent on file transfer option).</remarks>
        /// <param name="arch">Storage architecture.</param>
        /// <param name="clusterConfiguration">Cluster configuration.</param>
        /// <returns>Storage requirements.</returns>
        internal static IStorageRequirements CreateStorageRequirements(StorageArchitecture arch, ClusterConfiguration clusterConfiguration)
        {
            // LocalNoCopy still needs a configuration even though it then returns null.
            if (clusterConfiguration == null) throw new ArgumentNullException("clusterConfiguration");

            // We assume that everytime storage requires Architechture NoCopy the STorage Creation will be complete. No other data will be needeed
            if (arch == StorageArchitecture.LocalNoCopy)
                return null;

            if (arch == StorageArchitecture.LocalOS)
            {
                // Local copy uses this machine's name with port 0, because no remote proxy is
                // contacted.
                return new UserProxyStorageRequirements
                {
                    Directory = clusterConfiguration.InternalStagingDirectory,
                    Mappings = clusterConfiguration.DirectoryMappings,
                    Machine = Dns.GetHostName(),
                    Port = 0
                };
            }

            // SubmitHost may be a URL or a bare host; for example, a URL gives only its host part,
            // while a bare name is used unchanged.
            string machine = NetworkUtilities.IsUrl(clusterConfiguration.SubmitHost) ? NetworkUtilities.GetHostNameFromUrl(clusterConfiguration.SubmitHost) : clusterConfiguration.SubmitHost;

            if (arch == StorageArchitecture.RsmSocket)
            {
                return new UserProxyStorageRequirements
                {
                    Directory = clusterConfiguration.InternalStagingDirectory,
                    Mappings = clusterConfiguration.DirectoryMappings,
                    Machine = machine,
                    Port = ManagementUtilities.Utilities.GetUserProxyPort(clusterConfiguration.Name, machine)
                };
            }

            if (arch == StorageArchitecture.Ssh)
            {
                return new SshStorageRequirements
                {
                    Directory = clusterConfiguration.InternalStagingDirectory,
                    Mappings = clusterConfiguration.DirectoryMappings,
                    Machine = machine,
                    Account = clusterConfiguration.RemoteAccount
                };
            }

            if (arch == StorageArchitecture.Portal)
            {
                var nativeOptions = clusterConfiguration.NativeSubmitOptions;
                // Empty parts are dropped, so "Ws;;Conn" still gives two tokens while "Ws;Conn;X"
                // fails below.
                var nativeOptionsTokens = nativeOptions.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                // we assume that we have a workspace name and a connection name
                if (nativeOptionsTokens.Length != 2)
                {
                    throw new InvalidOperationException("Native submit options should be \"Workspace;ConnectionName\"");
                }

                // Built as a placeholder credential beside the current identity; the requirements
                // need a password object here.
                var dummyPassword = new SecureStringWrapper(false);
                // Here SubmitHost must be a full absolute URI, unlike the bare-host case above, or
                // the Uri constructor throws.
                return new EkmStorageRequirements(new Uri(clusterConfiguration.SubmitHost), IdentityHelper.CurrentIdentity, dummyPassword, nativeOptionsTokens[0], nativeOptionsTokens[1]);
            }

            // Any architecture not handled above, Azure included, ends up here.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Get the Platform dependent local path for LocalOS and RsmSocket transfer options.
        /// </summary>
        /// <param name="storageId">Storage Id object.</param>
        /// <param name="factory">Storage factory.</param>
        /// <returns>A Platform dependent string containing, for instance, a Windows path on a Windows OS.</returns>
        internal static string GetPlatformDependentPath(Id storageId, IStorageManagementFactory factory)
        {
            IStorageManagement manager = CreateStorageManagementObject(factory, storageId);
            return manager.PlatformDependentPath(storageId.RealId);
        }

        /// <summary>
        /// Updates the remote host connection in the given id.
        /// </summary>
        /// <param name="id">Storage Id object.</param>
        /// <param name="port">New port.</param>
        /// <param name="factory">Storage factory.</param>
        /// <returns>Updated Id.</returns>
        internal static string UpdatePersistedStorageId(Id id, int port, IStorageManagementFactory factory)
        {
            var manager = CreateStorageManagementObject(factory, id);
            // The id is changed in place, so the caller's Id object also carries the new port
            // after this call.
            id.RealId = manager.UpdatePersistedStorageId(id.RealId, port);
            return id.PersistableId;
        }
    }
}
