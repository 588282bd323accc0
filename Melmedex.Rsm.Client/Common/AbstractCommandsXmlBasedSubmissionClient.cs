/*
 * Provides the base for submission clients, where every public submit overload narrows down to
 * SubmitAsync(FullJobDefinition). That method passes the constructor's listener to
 * SubmitAsyncWithPreprocessing. It runs JobPreprocessor.Process with Architecture when
 * EnableJobPreprocessor is true, then hands the result to the abstract DoSubmitAsync. Blocking
 * overloads submit, wait for completion and dispose the async result. Try overloads turn any
 * exception into a logged false with a null out value.
 */
using System;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;

namespace Melmedex.Rsm.Client.Common
{
	public abstract class AbstractCommandsXmlBasedSubmissionClient : ICommandsXmlBasedSubmissionClient
	{
		private readonly IClientJobEventsListener _jobCallbacks;
		private readonly ClientPollingDefaults _clientPollingDefaults;

		#region Construction

		/// <summary>
		/// Both dependencies are checked before either field is set, so derived classes can count
		/// on JobCallbacks and PollingDefaults being non-null.
		/// </summary>
		protected AbstractCommandsXmlBasedSubmissionClient (IClientJobEventsListener jobCallbacks, ClientPollingDefaults pollingDefaults)
		{
			if (jobCallbacks == null)
			{
				throw new ArgumentNullException("jobCallbacks");
			}

			if (pollingDefaults == null)
			{
				throw new ArgumentNullException("pollingDefaults");
			}

			_jobCallbacks = jobCallbacks;
			_clientPollingDefaults = pollingDefaults;
		}

		#endregion

		#region Properties

		protected ClientPollingDefaults PollingDefaults
		{
			get { return _clientPollingDefaults; }
		}

		protected IClientJobEventsListener JobCallbacks
		{
			get { return _jobCallbacks; }
		}

		/// <summary>
		/// SubmitAsyncWithPreprocessing reads this whenever preprocessing is enabled, so a derived
		/// class that keeps EnableJobPreprocessor true without overriding it gets
		/// NotSupportedException on every submit.
		/// </summary>
		internal virtual ClientArchitecture Architecture
		{
			get { throw new NotSupportedException("Must be overridden by derived class"); }
		}

		/// <summary>
		/// A derived class returns false here to submit definitions unchanged; Architecture is then
		/// never read.
		/// </summary>
		protected virtual bool EnableJobPreprocessor
		{
			get { return true; }
		}

		#endregion

		#region Submit Functions

		public ISubmissionAsyncResult SubmitAsync(JobDestinationDefinition destination, JobDataDefinition data, JobFileHandlingDefinition fileHandling)
		{
			return SubmitAsync(new FullJobDefinition(destination, data, fileHandling));
		}

		/// <summary>
		/// An omitted file-handling argument becomes a default-constructed
		/// JobFileHandlingDefinition; the blocking overloads default it the same way.
		/// </summary>
		public ISubmissionAsyncResult SubmitAsync(JobDestinationDefinition destination, JobDataDefinition data)
		{
			return SubmitAsync(destination, data, new JobFileHandlingDefinition());
		}

		public ISubmissionAsyncResult SubmitAsync(FullJobDefinition fullJobDefinition)
		{
			// Every async overload, and through it every blocking and Try overload, ends at this
			// call.
			return SubmitAsyncWithPreprocessing(fullJobDefinition, JobCallbacks);
		}

		public IInteractionClient SubmitAndWait(JobDestinationDefinition destination, JobDataDefinition data)
		{
			return SubmitAndWait(destination, data, new JobFileHandlingDefinition());
		}

		public IInteractionClient SubmitAndWait(JobDestinationDefinition destination, JobDataDefinition data, JobFileHandlingDefinition fileHandling)
		{
			return SubmitAndWait(new FullJobDefinition(destination, data, fileHandling));
		}

		public IInteractionClient SubmitAndWait(FullJobDefinition fullJobDefinition)
		{
			// The using disposes the async result whether WaitForCompletion returns or throws;
			// only the returned interaction client outlives it.
			using (ISubmissionAsyncResult result = SubmitAsync(fullJobDefinition))
			{
				return result.WaitForCompletion();
			}
		}

		/// <summary>
		/// Exceptions from any step, including argument checks in the definition constructors, are
		/// caught here, so callers must test the return value before using asyncResult.
		/// </summary>
		public bool TrySubmitAsync(JobDestinationDefinition destination, JobDataDefinition data, JobFileHandlingDefinition fileHandling, out ISubmissionAsyncResult asyncResult)
		{
			try
			{
				asyncResult = SubmitAsync(destination, data, fileHandling);
				return (true);
			}
			catch (Exception ex)
			{
				Logging.LogException(ex);
				asyncResult = null;
				return (false);
			}
		}

		public bool TrySubmitAndWait(JobDestinationDefinition destination, JobDataDefinition data, out IInteractionClient interactionClient)
		{
			try
			{
				interactionClient = SubmitAndWait(destination, data);
				return (true);
			}
			catch (Exception ex)
			{
				Logging.LogException(ex);
				interactionClient = null;
				return (false);
			}
		}

		public bool TrySubmitAndWait(JobDestinationDefinition destination, JobDataDefinition data, JobFileHandlingDefinition fileHandling, out IInteractionClient interactionClient)
		{
			try
			{
				interactionClient = SubmitAndWait(destination, data, fileHandling);
				return (true);
			}
			catch (Exception ex)
			{
				Logging.LogException(ex);
				interactionClient = null;
				return (false);
			}
		}

		/// <summary>
		/// The queue name is only wrapped in a JobDestinationDefinition; the string-based overloads
		/// otherwise behave like their destination-based counterparts.
		/// </summary>
		public ISubmissionAsyncResult SubmitAsync(string configuredQueueName, JobDataDefinition data)
		{
			return SubmitAsync(new JobDestinationDefinition(configuredQueueName), data);
		}

		public ISubmissionAsyncResult SubmitAsync(string configuredQueueName, JobDataDefinition data, JobFileHandlingDefinition fileHandling)
		{
			return SubmitAsync(new JobDestinationDefinition(configuredQueueName), data, fileHandling);
		}

		public IInteractionClient SubmitAndWait(string configuredQueueName, JobDataDefinition data)
		{
			return SubmitAndWait(new JobDestinationDefinition(configuredQueueName), data);
		}

		public IInteractionClient SubmitAndWait(string configuredQueueName, JobDataDefinition data, JobFileHandlingDefinition fileHandling)
		{
			return SubmitAndWait(new JobDestinationDefinition(configuredQueueName), data, fileHandling);
		}

		public IInteractionClient BeginPendingSubmit(JobDestinationDefinition destination, JobDataDefinition data, JobFileHandlingDefinition fileHandling)
		{
			return BeginPendingSubmit(new FullJobDefinition(destination, data, fileHandling));
		}

		/// <summary>
		/// The three-argument overload routes here without calling SubmitAsyncWithPreprocessing, so
		/// whether pending submits are preprocessed is up to the override.
		/// </summary>
		public abstract IInteractionClient BeginPendingSubmit(FullJobDefinition fullJobDefinition);

		public bool TrySubmitAndWait(string configuredQueueName, JobDataDefinition data, out IInteractionClient interactionClient)
		{
			try
			{
				interactionClient = SubmitAndWait(configuredQueueName, data);
				return (true);
			}
			catch (Exception ex)
			{
				Logging.LogException(ex);
				interactionClient = null;
				return (false);
			}
		}

		public bool TrySubmitAndWait(string configuredQueueName, JobDataDefinition data, JobFileHandlingDefinition fileHandling, out IInteractionClient interactionClient)
		{
			try
			{
				interactionClient = SubmitAndWait(configuredQueueName, data, fileHandling);
				return (true);
			}
			catch (Exception ex)
			{
				Logging.LogException(ex);
				interactionClient = null;
				return (false);
			}
		}

		#endregion

		/// <summary>
		/// Implementations receive the definition after any preprocessing, together with the
		/// listener that should receive job events.
		/// </summary>
		protected abstract ISubmissionAsyncResult DoSubmitAsync(FullJobDefinition fullJobDefinition, IClientJobEventsListener jobCallbacks);

		/// <summary>
		/// Because it takes the listener as a parameter, derived classes can submit with a listener
		/// other than JobCallbacks.
		/// </summary>
		protected ISubmissionAsyncResult SubmitAsyncWithPreprocessing(FullJobDefinition fullJobDefinition, IClientJobEventsListener jobCallbacks)
		{
			FullJobDefinition processedJobDefinition = fullJobDefinition;
			if (EnableJobPreprocessor)
			{
				// The processed definition replaces the caller's; when preprocessing is off, the
				// original object is submitted as is.
				processedJobDefinition = JobPreprocessor.Process(fullJobDefinition, Architecture);
			}

			return DoSubmitAsync(processedJobDefinition, jobCallbacks);
		}
	}
}
