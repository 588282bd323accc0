using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Events;
using Melmedex.Rsm.Utilities.InjectableSettings;

namespace Melmedex.Rsm.Client.Common
{
    /// <summary>
    /// An abstract submission client factory
    /// </summary>
    internal abstract class AbstractSubmissionFactory : ISubmissionFactory
    {
        #region Member Variables

        /// <summary>
        /// Shared by every client this factory creates; the constructor guarantees it is never
        /// null.
        /// </summary>
        private readonly ClientPollingDefaults _clientPollingDefaults;

        #endregion

        #region Constructor

        protected AbstractSubmissionFactory(ClientPollingDefaults clientPollingDefaults)
        {
            // Fails at construction time rather than later, when a client is first created with
            // missing defaults.
            if (clientPollingDefaults == null) throw new System.ArgumentNullException("clientPollingDefaults");
            _clientPollingDefaults = clientPollingDefaults;
        }

        #endregion

        #region Implementation

        protected ClientPollingDefaults ClientPollingDefaults
        {
            get { return _clientPollingDefaults; }
        }

        #endregion

        #region Public Members

        //Commands xml based ISC

        /// <summary>
        /// Create a submission client using the specified job event callbacks.
        /// </summary>
        /// <param name="jobCallbacks">Client job events to listen for</param>
        /// <returns>A submission client</returns>
        public abstract ISubmissionClient CreateSubmissionClient(IClientJobEventsListener jobCallbacks);

        /// <summary>
        /// Create an advanced submission client using the specified job event callbacks.
        /// </summary>
        /// <param name="jobSettings">Job settings</param>
        /// <param name="jobCallbacks">Client job events to listen for</param>
        /// <returns>An advanced submission client</returns>
        public abstract ISubmissionClientAdvanced CreateAdvancedSubmissionClient(JobSettings jobSettings,
            IClientJobEventsListener jobCallbacks);

        /// <summary>
        /// Create a testing client.
        /// </summary>
        /// <returns>A testing client</returns>
        public abstract ITestingClient CreateTestingClient();

        /// <summary>
        /// Create a commands xml based submission client using the specified job event callbacks.
        /// </summary>
        /// <param name="jobCallbacks">Client job events to listen for</param>
        /// <returns>The client</returns>
        public ICommandsXmlBasedSubmissionClient CreateCommandsXmlBasedSubmissionClient(
            IClientJobEventsListener jobCallbacks)
        {
            // The submission client returned here also counts as a commands xml based client, so
            // no separate construction path is needed.
            return CreateSubmissionClient(jobCallbacks);
        }

        /// <summary>
        /// Create a commands xml based submission client with no event handling.
        /// </summary>
        /// <returns>The client</returns>
        public ICommandsXmlBasedSubmissionClient CreateCommandsXmlBasedSubmissionClient()
        {
            // A listener that ignores events stands in for null, so clients never need to check
            // their callbacks for null.
            return CreateCommandsXmlBasedSubmissionClient(new NullClientJobEventsListener());
        }

        /// <summary>
        /// Create a submission client using the specified job events.
        /// </summary>
        /// <param name="jobEvents">Client job event handlers</param>
        /// <returns>A submission client</returns>
        public ICommandsXmlBasedSubmissionClient CreateCommandsXmlBasedSubmissionClient(
            ClientJobEvents jobEvents)
        {
            // The event handlers are wrapped in a publisher so that they reach the client through
            // the listener interface.
            return CreateCommandsXmlBasedSubmissionClient(new ClientJobEventsPublisher(jobEvents));
        }

        /// <summary>
        /// Create a submission client using the no event handling.
        /// </summary>
        /// <returns>The client</returns>
        public ISubmissionClient CreateSubmissionClient()
        {
            // Same no-event default as the commands xml based overload.
            return CreateSubmissionClient(new NullClientJobEventsListener());
        }

        /// <summary>
        /// Create a submission client using the specified job events.
        /// </summary>
        /// <param name="jobEvents">Client job event handlers</param>
        /// <returns>A submission client</returns>
        public ISubmissionClient CreateSubmissionClient(ClientJobEvents jobEvents)
        {
            // Same handler wrapping as the commands xml based overload.
            return CreateSubmissionClient(new ClientJobEventsPublisher(jobEvents));
        }

        /// <summary>
        /// Create an advanced submission client with no handlers for events.
        /// </summary>
        /// <param name="jobSettings">Job settings</param>
        /// <returns>An advanced submission client</returns>
        public ISubmissionClientAdvanced CreateAdvancedSubmissionClient(JobSettings jobSettings)
        {
            // The advanced client also gets the no-event listener when no handlers are supplied.
            return CreateAdvancedSubmissionClient(jobSettings, new NullClientJobEventsListener());
        }

        /// <summary>
        /// Create an advanced submission client using the specified job events.
        /// </summary>
        /// <param name="jobSettings">Job settings</param>
        /// <param name="jobEvents">Client job event handlers</param>
        /// <returns>An advanced submission client</returns>
        public ISubmissionClientAdvanced CreateAdvancedSubmissionClient(
            JobSettings jobSettings,
            ClientJobEvents jobEvents)
        {
            // The handlers are wrapped in a publisher just as they are for the plain submission
            // client.
            return CreateAdvancedSubmissionClient(jobSettings, new ClientJobEventsPublisher(jobEvents));
        }

        #endregion
    }
}
