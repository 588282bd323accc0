/*
 * Builds portal submission clients from a set of client requirements and a portal factory. The
 * constructor chain fills in defaults: the shortest uses PortalFactory.Ekm, the middle one
 * ClientPollingDefaults.CreateDefault(). The full constructor rejects null arguments and
 * requirements marked as limited. Each CreateSubmissionClient call asks
 * PortalUtilities.CreateService for a service. If that fails, the error is logged and rethrown as
 * ClientWebException with a message extracted from the exception. The advanced-client method
 * returns the plain client cast to ISubmissionClientAdvanced, and the testing client wraps the
 * base class's commands-XML-based submission client.
 */
using System;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Portal.Utilities;
using Melmedex.Rsm.Utilities.InjectableSettings;
using Melmedex.Rsm.Web.Portal;

namespace Melmedex.Rsm.Client.Portal
{
	internal class PortalSubmissionFactory : AbstractSubmissionFactory
	{
		#region Fields

		private readonly IPortalFactory _portalFactory;
		private readonly PortalClientRequirements _requirements;

		#endregion

		#region Constructors

		internal PortalSubmissionFactory(PortalClientRequirements requirements, IPortalFactory portalFactory, ClientPollingDefaults clientPollingDefaults)
			: base(clientPollingDefaults)
		{
			if (requirements == null)
			{
				throw new ArgumentNullException("requirements");
			}
			if (portalFactory == null)
			{
				throw new ArgumentNullException("portalFactory");
			}
			if (requirements.IsLimited)
			{
				throw new ArgumentException("A limited Requirements object cannot be used with the SubmissionFactory");
			}
			_portalFactory = portalFactory;
			_requirements = requirements;
		}

		internal PortalSubmissionFactory(PortalClientRequirements requirements, IPortalFactory portalFactory)
			: this(requirements, portalFactory, ClientPollingDefaults.CreateDefault())
		{
		}

		internal PortalSubmissionFactory(PortalClientRequirements requirements)
			: this(requirements, PortalFactory.Ekm)
		{
		}

		#endregion
		#region SubmissionFactory Methods

		public override ISubmissionClient CreateSubmissionClient(IClientJobEventsListener jobCallbacks)
		{
			IPortalService portalService;
			try
			{
				portalService = PortalUtilities.CreateService(_portalFactory, _requirements);
			}
			catch (Exception e)
			{
				Logging.LogException(e);
				string message = ClientWebException.ExtractMessageFromException(e);
				// Only e's inner exception is attached as the new inner exception, so e itself
				// survives only in the log entry above and the extracted message.
				throw new ClientWebException(message, e.InnerException);
			}
			return new PortalSubmissionClient(portalService, jobCallbacks, ClientPollingDefaults);
		}

		/// <summary>
		/// The job settings are not read on the submission path, so the client is the same as that
		/// of CreateSubmissionClient.
		/// </summary>
		public override ISubmissionClientAdvanced CreateAdvancedSubmissionClient(JobSettings jobSettings, IClientJobEventsListener jobCallbacks)
		{
			return (ISubmissionClientAdvanced)CreateSubmissionClient(jobCallbacks);
		}

		public override ITestingClient CreateTestingClient()
		{
			return new TestingClient(CreateCommandsXmlBasedSubmissionClient());
		}

		#endregion
	}
}
