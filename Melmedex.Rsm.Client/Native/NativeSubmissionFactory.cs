namespace Melmedex.Rsm.Client.Native
{
    using System;
    using Melmedex.Rsm.Client.Common;
    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.Client.Core.Advanced;
    using Melmedex.Rsm.JobManagement.Client;
    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.InjectableSettings;

    /// <summary>
    /// This submission factory class defines the methods to create submissions using the Native architecture.
    /// </summary>
    /// <remarks>
    /// This class is less than thread safe.
    /// </remarks>
    /// <threadsafety static="false" instance="false" />
    /// <exception cref="ArgumentNullException"><c>jobManagementObjectFactory</c> is <c>null</c>.</exception>
    /// <exception cref="ArgumentNullException"><c>clientPollingDefaults</c> is <c>null</c>.</exception>
    internal class NativeSubmissionFactory : AbstractSubmissionFactory
    {
        private readonly JobManagementObjectFactory _jobManagementObjectFactory;

        internal NativeSubmissionFactory(JobManagementObjectFactory jobManagementObjectFactory, ClientPollingDefaults clientPollingDefaults)
            : base(clientPollingDefaults)
        {
            if (jobManagementObjectFactory == null)
            {
                throw new ArgumentNullException("jobManagementObjectFactory");
            }

            _jobManagementObjectFactory = jobManagementObjectFactory;
        }

        /// <summary>
        /// This uses the default job-management factory and the default polling settings.
        /// </summary>
        internal NativeSubmissionFactory()
            : this(JobManagementObjectFactory.CreateDefault(), ClientPollingDefaults.CreateDefault())
        {
        }

        /// <summary>
        /// Gets a new submission client.
        /// </summary>
        /// <param name="jobCallbacks">the callbacks for this job.  Can be <c>null</c> or can contain <c>null</c> values for individual event handlers.</param>
        public override ISubmissionClient CreateSubmissionClient(IClientJobEventsListener jobCallbacks)
        {
            // Callbacks may be null, so the base class has to handle a null listener.
            return new NativeSubmissionClient(_jobManagementObjectFactory, jobCallbacks, ClientPollingDefaults);
        }

        /// <summary>
        /// Gets a new submission client for the given job settings. The settings are not read on the
        /// submission path, so the client is the same as that of <see cref="CreateSubmissionClient(IClientJobEventsListener)"/>.
        /// </summary>
        public override ISubmissionClientAdvanced CreateAdvancedSubmissionClient(JobSettings jobSettings, IClientJobEventsListener jobCallbacks)
        {
            return new NativeSubmissionClient(_jobManagementObjectFactory, jobCallbacks, ClientPollingDefaults);
        }

        /// <summary>
        /// Returns a submission client for testing purposes.
        /// </summary>
        /// <returns>the testing client</returns>
        /// <remarks>
        /// This special client will first submit the job through the publicly available submission method, but then use the testing client
        /// style interactions to update, finish, and clean up the job.  This allows the testing harness to use the public
        /// API and also use the testing client in certain instances and still make jobs work correctly.
        /// </remarks>
        public override ITestingClient CreateTestingClient()
        {
            // The testing client wraps a commands-XML submission client, so it submits through the
            // public path and then uses the testing style for later steps.
            return new TestingClient(CreateCommandsXmlBasedSubmissionClient());
        }
    }
}
