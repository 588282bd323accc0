/*
 * Answers configuration and job queries for the Portal architecture by delegating to a portal
 * factory for connections and to a portal service for queues, cluster configurations, jobs and
 * directory checks. The portal service is created once, on first need, by
 * InitializePortalServiceIfNeeded and kept in _portalService. Every method that reads the service
 * calls that method first, because the PortalService getter throws instead of creating it. When
 * the requirements are limited, the base class gets no submission or interaction factory, and most
 * members refuse to run through AssertNotLimitedRequirements. Web results are checked in a fixed
 * order: any carried exception is rethrown first, then an unsuccessful result either becomes an
 * empty list or a JobClientException, depending on the member.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.EkmPortal;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using static Melmedex.Rsm.Utilities.SecureStringWrapper;
using Melmedex.Rsm.Web.Core;
using Melmedex.Rsm.Web.Data;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Web.Portal;
using IConnection = Melmedex.Rsm.EkmPortal.IConnection;

namespace Melmedex.Rsm.Client.Portal
{
#pragma warning disable 1591
    internal class PortalConfigurationServices : AbstractConfigurationServices
    {
        /// <summary>
        /// Source of connections and connection names, and the factory handed to
        /// PortalUtilities.CreateService when the portal service is built.
        /// </summary>
        private readonly IPortalFactory _portalFactory;
        private readonly PortalClientRequirements _requirements;
        /// <summary>
        /// Stays null until InitializePortalServiceIfNeeded runs, then the same instance is reused
        /// for the rest of this object's life.
        /// </summary>
        private IPortalService _portalService;

        /// <summary>
        /// With limited requirements the base receives null for both factories, so the factory
        /// property overrides below throw before they would read base.
        /// </summary>
        internal PortalConfigurationServices(PortalClientRequirements requirements, IPortalFactory portalFactory)
            : base(requirements.IsLimited ? null : new PortalSubmissionFactory(requirements, portalFactory),
                requirements.IsLimited ? null : new PortalInteractionFactory(requirements, portalFactory), requirements)
        {
            if (requirements == null)
            {
                throw new ArgumentNullException("requirements");
            }
            if (portalFactory == null)
            {
                throw new ArgumentNullException("portalFactory");
            }

            _portalFactory = portalFactory;
            _requirements = requirements;
        }

        /// <summary>
        /// Uses PortalFactory.Ekm as the factory when none is supplied.
        /// </summary>
        internal PortalConfigurationServices(PortalClientRequirements requirements)
            : this(requirements, PortalFactory.Ekm)
        {
        }

        public override ISubmissionFactory SubmissionFactory
        {
            get
            {
                AssertNotLimitedRequirements();
                return base.SubmissionFactory;
            }
        }

        public override IInteractionFactory InteractionFactory
        {
            get
            {
                AssertNotLimitedRequirements();
                return base.InteractionFactory;
            }
        }

        internal override IInteractionFactory RealArchitectureInteractionFactory
        {
            get
            {
                AssertNotLimitedRequirements();
                return base.RealArchitectureInteractionFactory;
            }
        }

        /// <summary>
        /// Fails fast rather than creating the service, so a member that forgets to call
        /// InitializePortalServiceIfNeeded first gets InvalidOperationException.
        /// </summary>
        private IPortalService PortalService
        {
            get
            {
                if (_portalService == null)
                {
                    throw new InvalidOperationException("Portal service has not been initialized yet");
                }
                return _portalService;
            }
        }

        /// <summary>
        /// Nothing is awaited here; the call only rejects limited requirements.
        /// </summary>
        public override void WaitForReady(string clusterConfiguration)
        {
            AssertNotLimitedRequirements();
        }

        public override bool ShareComputeResource(string clusterConfiguration1, string queue1,
            string clusterConfiguration2, string queue2)
        {
            AssertNotLimitedRequirements();
            // Resources count as shared only when both the configuration and queue strings are
            // equal; two null queues on the same configuration also compare equal.
            return clusterConfiguration1 == clusterConfiguration2 && queue1 == queue2;
        }

        /// <summary>
        /// Availability is treated as the same thing as being enabled; the limited check happens
        /// inside IsQueueEnabled.
        /// </summary>
        public override bool IsQueueAvailable(string clusterConfiguration, string queue)
        {
            return IsQueueEnabled(clusterConfiguration, queue);
        }

        public override bool IsQueueEnabled(string clusterConfiguration, string queue)
        {
            AssertNotLimitedRequirements();
            IQueueInformation queueInfo;
            // Because && short-circuits, queueInfo is read only when TryGetQueue found the queue;
            // an unknown queue gives false.
            return TryGetQueue(clusterConfiguration, queue, out queueInfo) && queueInfo.Enabled;
        }

        public override bool IsConfiguredQueueAvailable(string configuredQueue)
        {
            AssertNotLimitedRequirements();
            return IsConfiguredQueueEnabled(configuredQueue);
        }

        public override bool IsConfiguredQueueEnabled(string configuredQueue)
        {
            AssertNotLimitedRequirements();
            IConfiguredQueue queueInfo;
            // An unknown configured queue gives false rather than throwing.
            return TryGetConfiguredQueue(configuredQueue, out queueInfo) && queueInfo.Enabled;
        }

        public override bool IsConfigurationActive(string clusterConfiguration)
        {
            AssertNotLimitedRequirements();
            // Always reports the configuration as inactive once the limited check passes.
            return false;
        }

        public override bool IsConfigurationReady(string clusterConfiguration)
        {
            AssertNotLimitedRequirements();
            // Always reports the configuration as ready once the limited check passes.
            return true;
        }

        public override bool IsCallerAdministrator()
        {
            // Returns false for every caller and, unlike most members, runs no limited check.
            return false;
        }

        public override ReadOnlyCollection<IPersistableId> GetAllJobs(string clusterConfiguration)
        {
            // Keeps only jobs whose ClusterConfiguration exactly equals the argument; for three
            // jobs, two of them on configuration "A", asking for "A" yields two IDs.
            IEnumerable<IJobInformation> infos = GetAllJobInformation().Where(info =>
                info.ClusterConfiguration == clusterConfiguration);
            // ToList takes a snapshot, so the returned read-only collection does not change as
            // jobs come and go.
            return infos.Select(jobInformation => jobInformation.Id).ToList().AsReadOnly();
        }

        public override bool IsFileTransferRequired(string configuredQueue, string clientDirectory)
        {
            AssertNotLimitedRequirements();
            InitializePortalServiceIfNeeded();
            // The service reports whether the server can see the client directory; the answer is
            // inverted below, so a visible directory means no file transfer.
            IWebResult<bool> visibilityResult = PortalService.CheckClientDirectoryVisibility(clientDirectory);
            PortalUtilities.ThrowIfException(visibilityResult);
            if (!visibilityResult.Successful())
            {
                // A non-exception failure is reported with the service's own failure message.
                throw new JobClientException(Message.Format(visibilityResult.FailureMessage));
            }
            return !visibilityResult.Data;
        }

        internal override ClientArchitecture Architecture
        {
            get { return ClientArchitecture.Portal; }
        }

        protected override IEnumerable<string> DoGetPortalConnectionNames()
        {
            return _portalFactory.GetConnectionNames();
        }

        protected override IEnumerable<string> DoGetPortalWorkspaceNames(string connectionName)
        {
            // A token with no Connection is taken to mean that no open connection has that name.
            ConnectionToken connectionToken = _portalFactory.OpenExistingConnection(connectionName, false);
            if (connectionToken.Connection == null)
            {
                throw new InvalidOperationException(Message.Format("No existing open connection named {0}", connectionName));
            }
            return connectionToken.Connection.Workspaces;
        }

        protected override IEnumerable<string> DoGetOpenPortalConnectionNames()
        {
            // Names of currently open connections only; the query is deferred, so IsOpen is read
            // when the caller enumerates.
            return _portalFactory.GetConnections().Where(c => c.IsOpen).Select(c => c.Name);
        }

        protected override IEnumerable<string> DoGetPortalConnectionNamesWithCachedCredentials()
        {
            // Names of connections that hold cached credentials; also evaluated lazily.
            return _portalFactory.GetConnections().Where(c => c.HasCredentials).Select(c => c.Name);
        }

        /// <summary>
        /// Picks the password in order: the secure password first, then the plain Password if that
        /// gave null or empty. If both are empty it throws before any connection attempt.
        /// </summary>
        protected override IConnection DoOpenConnection()
        {
            string password = null;
            if (_requirements.SecurePassword != null)
            {
                // Starts as an empty array, so if the callback never runs the result is an empty
                // string and the plain password is tried.
                char[] decryptedPassword = new char[] { };
                _requirements.SecurePassword.PerformActionWithPassword(chars =>
                    GiveMeThePassword(chars, out decryptedPassword));
                password = new String(decryptedPassword);
            }
            if (String.IsNullOrEmpty(password))
            {
                password = _requirements.Password;
            }
            if (String.IsNullOrEmpty(password))
            {
                throw new InvalidOperationException(Message.Format("No password available to open connection"));
            }
            // The final true argument differs from the false passed when looking up an existing
            // connection by name.
            ConnectionToken connectionToken = _portalFactory.OpenConnection(_requirements.Uri,
                _requirements.UserName,
                password,
                _requirements.Workspace,
                _requirements.ConnectionName,
                true);
            // A null token and a token without a Connection are both reported as a creation
            // failure.
            if (connectionToken == null || connectionToken.Connection == null)
            {
                throw new JobClientException(Message.Format("Portal connection was not created"));
            }
            return connectionToken.Connection;
        }

        /// <summary>
        /// Copies the characters out of the buffer given to the callback; it always returns true.
        /// </summary>
        private static bool GiveMeThePassword(char[] password, out char[] decryptedPassword)
        {
            decryptedPassword = new char[password.Length];
            // BlockCopy counts bytes, so the length is scaled by sizeof(char); 8 characters copy
            // 16 bytes.
            System.Buffer.BlockCopy(password, 0, decryptedPassword, 0, password.Length * sizeof (char));
            return true;
        }

        protected override IEnumerable<string> DoGetAllClusterConfigurations(bool enabledOnly)
        {
            AssertNotLimitedRequirements();
            InitializePortalServiceIfNeeded();
            IWebResult<ReadOnlyCollection<string>> result = PortalService.GetClusterConfigurations();
            PortalUtilities.ThrowIfException(result);
            // An unsuccessful result that carries no exception yields an empty list instead of an
            // error.
            if (result.Successful())
            {
                return result.Data;
            }
            return new List<string>();
        }

        protected override IEnumerable<IQueueInformation> DoGetQueues(string clusterConfiguration)
        {
            AssertNotLimitedRequirements();
            InitializePortalServiceIfNeeded();
            IWebResult<ReadOnlyCollection<Melmedex.Rsm.Web.Data.Results.IQueueInformation>> result =
                PortalService.GetQueues(clusterConfiguration);
            PortalUtilities.ThrowIfException(result);
            if (result.Successful())
            {
                // Select is deferred, so each web queue is converted to client form only as the
                // caller enumerates.
                IEnumerable<IQueueInformation> clientQueues =
                    result.Data.Select(q => DataModelConversions.ToClientForm(q));
                return clientQueues;
            }
            // A failed lookup gives an empty list, so TryGetQueue in the base sees no queues.
            return new List<IQueueInformation>();
        }

        protected override IEnumerable<IConfiguredQueue> DoGetConfiguredQueues()
        {
            AssertNotLimitedRequirements();
            InitializePortalServiceIfNeeded();
            IWebResult<ReadOnlyCollection<Melmedex.Rsm.Web.Data.Results.IConfiguredQueue>> result =
                PortalService.GetConfiguredQueues();
            PortalUtilities.ThrowIfException(result);
            if (result.Successful())
            {
                // Same deferred conversion as for queues, applied to configured queues.
                IEnumerable<IConfiguredQueue> clientQueues = result.Data.Select(q => DataModelConversions.ToClientForm(q));
                return clientQueues;
            }
            return new List<IConfiguredQueue>();
        }

        protected override IEnumerable<IPersistableId> DoGetAllJobsRealArchitectureOnly()
        {
            AssertNotLimitedRequirements();
            InitializePortalServiceIfNeeded();
            IWebResult<ReadOnlyCollection<Melmedex.Rsm.Web.Data.Results.IWebJobId>> allJobsResult = _portalService.GetJobs();
            // The whole web result, not just its Data, is handed to
            // DataModelConversions.ToClientForm, and ToList then materialises the IDs.
            return DataModelConversions.ToClientForm(allJobsResult).ToList();
        }

        protected override IEnumerable<IJobInformation> DoGetAllJobInformationRealArchitectureOnly()
        {
            AssertNotLimitedRequirements();
            InitializePortalServiceIfNeeded();
            IWebResult<ReadOnlyCollection<Melmedex.Rsm.Web.Data.Results.IJobInformation>> allJobInfoResult =
                _portalService.GetAllJobInformation();
            // Same pattern as the job list: the whole result is converted and then materialised.
            return DataModelConversions.ToClientForm(allJobInfoResult).ToList();
        }

        protected override IQueryStatusesAsyncResult DoQueryStatuses(IEnumerable<string> persistedIds, bool shallow)
        {
            AssertNotLimitedRequirements();
            InitializePortalServiceIfNeeded();
            // The status query is started here with Start(), whereas the bulk release result below
            // is returned without calling Start.
            return new PortalQueryStatusesAsyncResult(_portalService, persistedIds, shallow).Start();
        }

        protected override IBulkReleaseAsyncResult DoReleaseJobs(IEnumerable<string> persistableIds,
            bool immediateRelease)
        {
            AssertNotLimitedRequirements();
            InitializePortalServiceIfNeeded();
            return new PortalBulkReleaseAsyncResult(_portalService, persistableIds, immediateRelease);
        }

        /// <summary>
        /// The guard shared by nearly every member; it throws InvalidOperationException whenever
        /// the requirements are limited.
        /// </summary>
        private void AssertNotLimitedRequirements()
        {
            if (_requirements.IsLimited)
            {
                throw new InvalidOperationException(
                    "It is not valid to call this method when using a limited requirements object");
            }
        }

        /// <summary>
        /// Builds the service from the factory and requirements on the first call; later calls
        /// return at once.
        /// </summary>
        private void InitializePortalServiceIfNeeded()
        {
            if (_portalService != null)
            {
                return;
            }
            _portalService = PortalUtilities.CreateService(_portalFactory, _requirements);
        }
    }
#pragma warning restore 1591
}
