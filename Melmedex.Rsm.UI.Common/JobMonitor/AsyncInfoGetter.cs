/*
 * Runs background threads that keep job information and job logs current for the native
 * destination and for portal connections, and hands out cloned snapshots of that information. The
 * constructor starts the native thread, the portal threads or both; each thread loops forever,
 * sleeping a fixed interval and doing work only when AsyncJobWatcher reports that a job on its
 * kind of destination is being watched. The native thread fetches the viewed job's log and the
 * list of native jobs. One portal thread fetches jobs per open portal connection, and the other
 * fetches the viewed portal job's log. Each polling thread writes to its own
 * DispatcherInformation, which readers clone under _ailock, and threads are stopped by aborting
 * them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Logging;
using Console = System.Console;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
	internal class AsyncInfoGetter : IDisposable
	{
		#region Fields

		/// <summary>
		/// Set only at the end of Dispose(bool), so StopPolling runs at most once through disposal.
		/// </summary>
		private bool _disposed;
		/// <summary>
		/// Guards _asyncInfos and the getter and thread fields that the public methods read,
		/// replace or abort; the polling loops themselves never take it.
		/// </summary>
		private readonly object _ailock = new object();
		/// <summary>
		/// Base interval in milliseconds; each loop divides it by 3 and sleeps that long per pass,
		/// so the default of 500 gives 166 ms.
		/// </summary>
		private static int _logQueryTimeout = 500;

		/// <summary>
		/// Key = dispatcher name, Value = info on polling.
		/// Includes only custom destinations and localhost, not Native. We only poll
		/// info for those dispatchers that we are actively queried for.
		/// </summary>
		private readonly Dictionary<string, AsyncInfoPair> _asyncInfos;

		/// <summary>
		/// List of already known-to-server configurations. Cached config needed for
		/// querying Portal. Will only contain custom configurations and localhost.
		/// </summary>
		private readonly List<string> _customSolveManagers;

		private AsyncInfoPair _asyncNativeGetter;
		private AsyncInfoPair _asyncPortalGetter;
		private Thread _asyncPortalLogThread;

		#endregion

		/// <summary>
		/// Each polling thread reads this once when it starts, so a new value affects only threads
		/// started afterwards, for example after ClearCustomSolveManagers restarts them.
		/// </summary>
		public static int LogQueryTimeout
		{
			get => _logQueryTimeout;
			set => _logQueryTimeout = value;
		}

		/// <summary>
		/// Per-pass bit set of what a polling loop fetches; a pass with None only sleeps.
		/// </summary>
		[Flags]
		private enum InfoUpdate
		{
			None = 0,
			Config = 0x01,
			Session = 0x02,
			JobLog = 0x04
		}

		/// <summary>
		/// Ties the information object a thread fills to that thread, so cloning reads the one and
		/// stopping aborts the other through a single entry.
		/// </summary>
		private class AsyncInfoPair
		{
			private readonly DispatcherInformation _dispatcherInfo;
			private readonly Thread _asyncThread;

			public AsyncInfoPair( DispatcherInformation dispInfo, Thread thread )
			{
				_dispatcherInfo = dispInfo;
				_asyncThread = thread;
			}

			public DispatcherInformation DispatcherInfo => _dispatcherInfo;

			public Thread AsyncThread => _asyncThread;
		}

		#region Constructors

		/// <summary>
		/// Any mode value not handled by the switch starts no threads, and the getter then returns
		/// only empty or null results.
		/// </summary>
		public AsyncInfoGetter( AsyncGetterMode asyncGetterMode = AsyncGetterMode.Default )
		{
			this._asyncInfos = new Dictionary<string, AsyncInfoPair>();
			this._customSolveManagers = new List<string>();

			switch( asyncGetterMode )
			{
				case AsyncGetterMode.Default:
					StartAsyncNativeGetterThread();
					StartAsyncPortalGetterThread();
					break;

				case AsyncGetterMode.PortalOnly:
					StartAsyncPortalGetterThread();
					break;

				case AsyncGetterMode.NativeOnly:
					StartAsyncNativeGetterThread();
					break;
			}
		}

		/// <summary>
		/// The finalizer also goes through StopPolling, so threads still running are aborted when
		/// the object is collected undisposed.
		/// </summary>
		~AsyncInfoGetter()
		{
			Dispose( false );
		}

		#endregion

		#region Interface

		/// <summary>
		/// Aborts every polling thread and starts the native and portal threads again if they were
		/// running. The new threads get fresh DispatcherInformation objects and empty local caches,
		/// so job lists and log positions are rebuilt from scratch.
		/// </summary>
		internal void ClearCustomSolveManagers()
		{
			if( _customSolveManagers == null )
				return;

			lock( _ailock )
			{
				foreach (var pair in _asyncInfos.Values)
					pair.AsyncThread.Abort();
				_asyncInfos.Clear();

				if (_asyncPortalGetter != null)
				{
					// The log thread is created together with the portal getter, so a non-null
					// getter means this field is set too.
					_asyncPortalLogThread.Abort();
					_asyncPortalLogThread = null;
					_asyncPortalGetter.AsyncThread.Abort();
					_asyncPortalGetter = null;
					StartAsyncPortalGetterThread();
				}

				if (_asyncNativeGetter != null)
				{
					_asyncNativeGetter.AsyncThread.Abort();
					_asyncNativeGetter = null;
					StartAsyncNativeGetterThread();
				}

				_customSolveManagers.Clear();
			}
		}

		/// <summary>
		/// Very core functionality of the UI, as this is the method that will spin
		/// off a thread for async info polling with the Client API, keeping jobs
		/// information for the native destination up-to-date.
		/// </summary>
		private void StartAsyncNativeGetterThread()
		{
			var destName = JobViewHelper.NativeDestination;
			// The DispatcherInformation built below is passed to the thread as its start argument;
			// the thread writes into it while readers clone it from _asyncNativeGetter.
			var thread = new Thread(GetNativeInformation)
			{
				Name = string.Format( "{0} AsyncNativeGetter Thread", destName )
			};

			var dispatcherInfo = new DispatcherInformation(destName)
			{
				ListNum = -1
			};

			// Stored before the thread starts so that readers find the getter as soon as it
			// exists.
			_asyncNativeGetter = new AsyncInfoPair( dispatcherInfo, thread );
			thread.Start( dispatcherInfo );
		}

		private void StartAsyncPortalGetterThread()
		{
			var destName = JobViewHelper.PortalDestination;
			var thread = new Thread(GetPortalInformation)
			{
				Name = string.Format( "{0} AsyncPortalGetter Thread", destName )
			};

			var dispatcherInfo = new DispatcherInformation(destName)
			{
				ListNum = -1
			};

			_asyncPortalGetter = new AsyncInfoPair( dispatcherInfo, thread );
			// The log thread has no information object of its own; it only feeds the cached log
			// kept by AsyncJobWatcher.
			_asyncPortalLogThread = new Thread( GetPortalLog)
			{
				Name = string.Format( "{0} AsyncPortalLog Thread", destName )
			};
			thread.Start( dispatcherInfo );
			_asyncPortalLogThread.Start();
		}

		/// <summary>
		/// Aborts all threads but leaves the _asyncInfos entries in place, so their last
		/// information can still be cloned; pending job actions are cancelled after the lock is
		/// released.
		/// </summary>
		public void StopPolling()
		{
			lock(_ailock)
			{
				foreach (var asyncMachine in _asyncInfos.Values)
					asyncMachine.AsyncThread.Abort();

				if (_asyncPortalGetter != null)
				{
					_asyncPortalLogThread.Abort();
					_asyncPortalLogThread = null;
					_asyncPortalGetter.AsyncThread.Abort();
					_asyncPortalGetter = null;
				}

				if (_asyncNativeGetter != null)
				{
					_asyncNativeGetter.AsyncThread.Abort();
					_asyncNativeGetter = null;
				}
			}

			AsyncJobActionTracker.AbortPendingAsyncActions();
		}

		/// <summary>
		/// This is the one that queries for the native Configuration instance.
		/// </summary>
		/// <param name="userState"></param>
		private static void GetNativeInformation(object userState)
		{
			// All job and log caches are locals of this thread, so they live exactly as long as
			// the thread.
			var dispatcherInfo = userState as DispatcherInformation;

			// Negative one to start
			var counter = -1;

			// Check if updated est. every quarter second
			const int updateEst = 3;

			// Amortize startup time of each thread, and delay materialize query to once per...

			// "Lazy"
			const int lazyUpdateFactor = updateEst*4;

			// "Lazier"
			const int lazierUpdateFactor = lazyUpdateFactor;

			// We perform these actions less often, forming a hierarchy; we get progressively
			// lazier for the sessions, and
			const int logUpdateFactor = lazierUpdateFactor*2;
			// With the constants above: lazy and lazier are 12, log is 24 and the cycle is 12*12*4
			// = 576 passes. At 166 ms a pass, work happens every 12 passes (about 2 s): multiples
			// of 24 fetch sessions only, odd multiples of 12 fetch sessions and the log.
			const int cycle = lazyUpdateFactor*12*4;

			int timeout = _logQueryTimeout / updateEst;

			var lastViewedJobId = ViewedJobId.Empty;
			GetLogResultState getLogResultState = null;

			var cachedJobs = new Dictionary<string, Dictionary<string, CachedJob>>();
			var jobsToGetStatuses = new Dictionary<string, CachedJob>();
			var cachedJobsToPopulate = new List<CachedJob>();

			dispatcherInfo.Status = DispatcherStatus.Available;

			while (true)
			{
				// Starting at -1 makes the first pass counter 0, so sessions are fetched right
				// away when the native destination is watched.
				counter = (counter + 1) % cycle;

				var infoUpdates = InfoUpdate.None;

				// Logic to determine what info to fetch
				if (AsyncJobWatcher.IsWatching)
				{
					// Are we updating something for the dispatcher, or just sleeping for our required information?
					var wd = AsyncJobWatcher.WatchingDispatcher;
					bool watchedNative = wd.Equals(dispatcherInfo.DispatcherName);
					if (watchedNative)
					{
						if (counter == 0)
							infoUpdates |= InfoUpdate.Session;

						// A newly viewed job resets the counter and fetches its log in this same
						// pass; the next pass has counter 1, so the regular schedule starts over
						// from there.
						if (lastViewedJobId != AsyncJobWatcher.WatchingJobId)
						{
							counter = 0; // Give log priority 
							infoUpdates |= InfoUpdate.JobLog;

							lastViewedJobId = AsyncJobWatcher.WatchingJobId;
							if (lastViewedJobId.JobInformation != null)
							{
								getLogResultState = GetLogResultState.FromBeginning(); // Restart the log in case selected job changed
							}
						}
						else if (counter % logUpdateFactor == 0)
						{
							infoUpdates |= InfoUpdate.Session;
						}
						else if (counter % lazierUpdateFactor == 0)
						{
							infoUpdates |= InfoUpdate.Session | InfoUpdate.JobLog;
						}
					}
					else
					{
						// Forgetting the viewed job means returning to the native destination
						// later counts as a change and fetches the log at once.
						lastViewedJobId = ViewedJobId.Empty;
					}
				}

				// Sleep
				if (infoUpdates == InfoUpdate.None)
				{
					Thread.Sleep(timeout);
					continue;
				}

				// Fetch updates
				var native = ConfigurationServices.CreateAuto(RequirementsAdvanced.CreateNative()) as IConfigurationServicesAdvanced;


				// Fetch job logs
				if ((infoUpdates & InfoUpdate.JobLog) != 0)
				{
					try
					{
						var jobInfo = lastViewedJobId.JobInformation;
						// A job with a portal connection name belongs to the portal log thread, so
						// it is skipped here.
						if (jobInfo != null && jobInfo.PortalConnectionName == null)
						{
							IInteractionClientAdvanced viewedJobInfoSvc = null;
							CachedJob cachedViewedJobInfo = null;

							// When the full log is already cached, no interaction is resumed,
							// viewedJobInfoSvc stays null and nothing below is fetched.
							if (!AsyncJobWatcher.HasFullLogCached(lastViewedJobId)) // See if we even need any log info
							{
								viewedJobInfoSvc =
										native.InteractionFactory.ResumeInteraction(jobInfo.Id) as
												IInteractionClientAdvanced;
								cachedViewedJobInfo = GetOrCacheJob(jobInfo, cachedJobs);
							}

							if (viewedJobInfoSvc != null)
							{
								var appendLog = true;
								bool isFullLogExpected = cachedViewedJobInfo.IsFullLogExpected();
								var numCachedLogMessages = AsyncJobWatcher.CachedLogCount(lastViewedJobId);
								// An empty cache means nothing exists to append to, so reading
								// restarts from the beginning and the result replaces the cache
								// rather than extending it.
								if (numCachedLogMessages <= 0) // Track that we need (or don't need) to fetch full log, despite cached messages
								{
									getLogResultState = GetLogResultState.FromBeginning();
									appendLog = false;
								}

								var getLogResult = viewedJobInfoSvc.GetLog(getLogResultState);
								var newMessages = getLogResult.Messages;
								// The returned state is kept across passes, so the next GetLog
								// returns only messages after those just read.
								getLogResultState = getLogResult.State;

								if (newMessages != null && newMessages.Count > 0)
								{
									var loggedMessages =
											newMessages.Select(msg => msg.RealObject as ILogMessage).ToList().AsReadOnly();
									var msgEntriesCount = loggedMessages.Count;

									if (appendLog)
									{
										AsyncJobWatcher.AppendCachedLog(
												loggedMessages, lastViewedJobId, msgEntriesCount, isFullLogExpected);
									}
									else
									{
										AsyncJobWatcher.UpdateCachedLog(
												loggedMessages, lastViewedJobId, msgEntriesCount, isFullLogExpected);
									}
									// New log output usually means the job's status changed, so a
									// session fetch is forced in this same pass.
									infoUpdates |= InfoUpdate.Session; // Update async info for the status change
								}
							}
						}
					}
					catch ( Exception e )
					{
						// Errors are printed and the loop goes on; the session fetch below still
						// runs.
						Console.WriteLine(e.Message);
						Console.WriteLine(e.StackTrace);
					}
				}

				// Fetch sessions
				bool jobsRetrievedSuccessfully = false;
				cachedJobsToPopulate.Clear();
				if ((infoUpdates & InfoUpdate.Session) != 0)
				{
					try
					{
						var jobInfos = native.GetAllJobInformation();
						if (jobInfos != null)
						{
							jobsRetrievedSuccessfully = true;
							if (jobInfos.Count > 0)
							{
								jobsToGetStatuses.Clear();
								// Jobs named "Storage" are left out. GetOrCacheJob reuses or
								// creates a cached entry for each job and gathers the ones whose
								// status needs a refresh into jobsToGetStatuses.
								cachedJobsToPopulate.AddRange(jobInfos.Where(jobInformation => jobInformation.Name != "Storage").Select(jobInformation => GetOrCacheJob(jobInformation as IJobInformationAdvanced, cachedJobs, jobsToGetStatuses)));
								if (jobsToGetStatuses.Count > 0)
								{
									UpdateCachedJobStatuses(native, jobsToGetStatuses);
								}
							}
						}
					}
					catch (Exception e)
					{
						Console.WriteLine(e.Message);
						Console.WriteLine(e.StackTrace);
					}
				}

				// Only a non-null job list replaces the dispatcher's jobs, so a failed fetch keeps
				// the previous list while an empty list is still passed on.
				if (jobsRetrievedSuccessfully)
					dispatcherInfo.ParseDestinationJobs(cachedJobsToPopulate);

				Thread.Sleep(timeout);
			}
		}

		private static void GetPortalLog()
		{
			// Negative one to start
			var counter = -1;

			// Check if updated est. every quarter second
			const int updateEst = 3;

			// Amortize startup time of each thread, and delay materialize query to once per...

			// "Lazy"
			const int lazyUpdateFactor = updateEst*3;

			// Lazy is 9 and the cycle 27 passes, so at 166 ms a pass the viewed portal job's log
			// is read about every 4.5 s, when the counter wraps to 0.
			const int cycle = lazyUpdateFactor*3;

			int timeout = _logQueryTimeout / updateEst;

			var lastViewedJobId = ViewedJobId.Empty;
			string lastConnectionName = null;
			// Kept across passes so one resumed interaction serves every log read for the same
			// job; it is dropped whenever the viewed job or destination changes.
			ILogAccessClientAdvanced viewedJobInfoSvc = null;

			GetLogResultState getLogResultState = null;
			// Used only to list open portal connections.
			var consumer = ConfigurationServices.CreatePortalLimited();

			while (true)
			{
				counter = (counter + 1) % cycle;

				var infoUpdates = InfoUpdate.None;

				// Logic to determine what info to fetch
				if (AsyncJobWatcher.IsWatching)
				{
					// Are we updating something for the dispatcher, or just sleeping for our required information?
					var wd = AsyncJobWatcher.WatchingDispatcher;
					var watchedPortal = JobViewHelper.IsPortalDestination(wd);
					if (watchedPortal)
					{
						if (lastViewedJobId != AsyncJobWatcher.WatchingJobId)
						{
							lastViewedJobId = AsyncJobWatcher.WatchingJobId;
							if (lastViewedJobId.JobInformation != null)
							{
								lastConnectionName = lastViewedJobId.JobInformation.PortalConnectionName;
								getLogResultState = GetLogResultState.FromBeginning();
								// A new job resets the counter so its log is read in this same
								// pass.
								counter = 0; // Give log priority 
							}
							else
							{
								lastConnectionName = null;
							}

							viewedJobInfoSvc = null; // Refetch the ILogClientAdvanced because job selection changed
						}

						if (counter == 0)
						{
							if (lastConnectionName != null)
							{
								infoUpdates |= InfoUpdate.JobLog;
							}
						}
					}
					else
					{
						lastViewedJobId = ViewedJobId.Empty;
						lastConnectionName = null;
						viewedJobInfoSvc = null;
					}
				}

				// Sleep
				if (infoUpdates == InfoUpdate.None)
				{
					Thread.Sleep(timeout);
					continue;
				}

				ReadOnlyCollection<string> openPortalConnections = consumer.GetOpenPortalConnectionNames();
				// Nothing is read while the job's connection is closed, so the loop just waits and
				// checks again on the next scheduled pass.
				if (!openPortalConnections.Contains(lastConnectionName))
				{
					Thread.Sleep(timeout);
					continue;
				}

				// Fetch job logs
				try
				{
					if (viewedJobInfoSvc == null)
					{
						viewedJobInfoSvc =
								ConfigurationServices.CreatePortal(lastConnectionName).InteractionFactory.ResumeInteraction(
										lastViewedJobId.JobInformation.Id) as ILogAccessClientAdvanced;
					}

					var appendLog = true;
					// Portal logs are always cached without expecting a full log.
					var isFullLogExpected = false;
					var numCachedLogMessages = AsyncJobWatcher.CachedLogCount(lastViewedJobId);
					// An empty cache restarts reading from the beginning and replaces the cache;
					// otherwise new messages are appended.
					if (numCachedLogMessages <= 0) // Track that we need (or don't need) to fetch full log, despite cached messages
					{
						getLogResultState = GetLogResultState.FromBeginning();
						appendLog = false;
					}

					// Now get new log messages, casting to log messages from portal
					var getLogResult = viewedJobInfoSvc.GetLog(getLogResultState);
					var newMessages = getLogResult.Messages;
					getLogResultState = getLogResult.State;

					if (newMessages != null && newMessages.Count > 0)
					{
						var loggedMessages =
								newMessages.Select(msg => msg.RealObject as ILogMessage).ToList().AsReadOnly();
						var msgEntriesCount = loggedMessages.Count;

						if (appendLog)
						{
							AsyncJobWatcher.AppendCachedLog(
									loggedMessages, lastViewedJobId, msgEntriesCount, isFullLogExpected);
						}
						else
						{
							AsyncJobWatcher.UpdateCachedLog(loggedMessages, lastViewedJobId, msgEntriesCount,
							                                isFullLogExpected);
						}
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
					Console.WriteLine(e.StackTrace);
				}

				Thread.Sleep(timeout);
			}

			// ReSharper disable once FunctionNeverReturns
		}

		private static void GetPortalInformation( object userState )
		{
			DispatcherInformation dispatcherInfo = userState as DispatcherInformation;

			// Negative one to start
			int counter = -1;

			// Check if updated est. every quarter second
			int updateEst = 3;

			// Amortize startup time of each thread, and delay materialize query to once per...
			int lazyFactor = updateEst * 32;

			// Lazy factor 96 means the portal job list is refreshed about every 16 s (96 × 166 ms)
			// while a portal destination is watched.
			int timeout = _logQueryTimeout / updateEst;

			string lastWatchedPortalDestination = null;
			string lastWatchedPortalDestinationDisplay = null;

			var services = new Dictionary<string, IConfigurationServicesAdvanced>();
			var cachedJobs = new Dictionary<string, Dictionary<string, CachedJob>>();
			List<CachedJob> cachedJobsToPopulate = new List<CachedJob>();
			
			dispatcherInfo.Status = DispatcherStatus.Available;

			IConfigurationServices consumer = ConfigurationServices.CreatePortalLimited();

			var jobsToGetStatuses = new Dictionary<string, CachedJob>();

			// Newly seen portal jobs get an initial status query unless the setting
			// JobView.NoPortalJobStatusInitially is true.
			var checkStatusInitially = !AppSettingsConfiguration.RsmUiSettings.TryGet("JobView.NoPortalJobStatusInitially", false);

			while (true)
			{
				counter = ( counter + 1 ) % lazyFactor;

				InfoUpdate infoUpdates = InfoUpdate.None;

				// Logic to determine what info to fetch
				if( AsyncJobWatcher.IsWatching )
				{
					// Are we updating something for the dispatcher, or just sleeping for our required information?
					string wd = AsyncJobWatcher.WatchingDispatcher;
					bool isPortalDestination = JobViewHelper.IsPortalDestination( wd );
					if( isPortalDestination )
					{
						// When the display name differs both from the raw destination name and
						// from the one already stored, it becomes the filter that limits polling
						// to that one connection; otherwise the filter is cleared and every open
						// connection is polled.
						if( lastWatchedPortalDestination != wd )
						{
							lastWatchedPortalDestination = wd;
							string displayName = JobViewHelper.GetDestinationDisplayName( wd );
							if( wd != displayName && lastWatchedPortalDestinationDisplay != displayName )
							{
								lastWatchedPortalDestinationDisplay = displayName;
							}
							else
							{
								lastWatchedPortalDestinationDisplay = null;
							}

							// Resetting the counter forces a session fetch on this same pass
							// instead of waiting up to a full cycle.
							counter = 0; // Need updated status for: initial animation, or DetermineBackgroundServices
							// otherwise we're waiting forever to be informed we're connectionless.
						}

						if( counter == 0 )
						{
							infoUpdates |= InfoUpdate.Session;
						}
					}
					else
					{
						lastWatchedPortalDestination = null;
						lastWatchedPortalDestinationDisplay = null;
					}
				}

				// Sleep
				if( infoUpdates == InfoUpdate.None )
				{
					Thread.Sleep( timeout );
					continue;
				}

				bool fetchStatus = false;
				cachedJobsToPopulate.Clear();

				var openConnections = consumer.GetOpenPortalConnectionNames();
				foreach ( var connectionName in openConnections )
				{
					if( !string.IsNullOrEmpty( lastWatchedPortalDestinationDisplay ) &&
					    lastWatchedPortalDestinationDisplay != connectionName )
					{
						continue;
					}
					// A failure on one connection is printed and the remaining connections are
					// still polled.
					try
					{
						var portalServices = GetOrCachePortalServices(connectionName, services);
						if (portalServices == null)
							continue;

						var jobInfos = portalServices.GetAllJobInformation(connectionName);

						if(jobInfos != null)
						{
							if (jobInfos.Count > 0)
							{
								// Only jobs whose PortalConnectionName matches the connection
								// queried are kept.
								var jobsWithConnectionName =
											jobInfos.Select(job => job as IJobInformationAdvanced).Where(
													advJob => advJob.PortalConnectionName == connectionName).
													ToList();

								if (jobsWithConnectionName.Count > 0)
								{
									fetchStatus = true;
									// The status list is cleared per connection, so each batch of
									// status queries goes through that connection's own services.
									jobsToGetStatuses.Clear();
									cachedJobsToPopulate.AddRange(jobsWithConnectionName.Select( job => GetOrCacheJob( connectionName, job, cachedJobs, jobsToGetStatuses, checkStatusInitially ) ) );
									if( jobsToGetStatuses.Count > 0)
									{
										UpdateCachedJobStatuses( portalServices, jobsToGetStatuses );
									}
								}
							}
							else
							{
								// An empty list still counts as a successful fetch, so the
								// dispatcher's jobs are replaced with an empty result.
								fetchStatus = true;
							}
						}
					}
					catch ( Exception e )
					{
						Console.WriteLine( e.Message );
						Console.WriteLine( e.ToFullStackTrace() );
					}
				}

				if (fetchStatus)
					dispatcherInfo.ParseDestinationJobs( cachedJobsToPopulate );

				Thread.Sleep( timeout );
			}
		}

#region Helpers

		/// <summary>
		/// Creates at most one services object per connection name. A null result from the cast is
		/// cached as well, so that connection is skipped on later passes without being created
		/// again.
		/// </summary>
		private static IConfigurationServicesAdvanced GetOrCachePortalServices( string connectionName, Dictionary<string, IConfigurationServicesAdvanced> cachedServices )
		{
			IConfigurationServicesAdvanced portalServices;
			if( !cachedServices.TryGetValue( connectionName, out portalServices ) )
			{
				portalServices = ConfigurationServices.CreatePortal( connectionName ) as IConfigurationServicesAdvanced;
				cachedServices.Add( connectionName, portalServices );
			}

			return portalServices;
		}

		/// <summary>
		/// Native jobs are grouped by their ClusterConfiguration, while portal jobs are grouped by
		/// connection name through the other overload.
		/// </summary>
		private static CachedJob GetOrCacheJob( IJobInformationAdvanced job, Dictionary<string, Dictionary<string, CachedJob>> cachedJobs, IDictionary<string, CachedJob> jobsNeededStatusUpdate = null )
		{
			string destination = job.ClusterConfiguration;
			return GetOrCacheJob( destination, job, cachedJobs, jobsNeededStatusUpdate );
		}

		/// <summary>
		/// Two-level cache: destination name, then the job id in persistable form, then CachedJob.
		/// A job seen for the first time is added and is queued for a status query only when
		/// checkJobStatusInitially is true; a known job is queued whenever IsStatusUpdateNeeded
		/// says its stored status is out of date.
		/// </summary>
		private static CachedJob GetOrCacheJob( string destination, IJobInformationAdvanced job, IDictionary<string, Dictionary<string, CachedJob>> cachedJobs, IDictionary<string, CachedJob> jobsNeededStatusUpdate, bool checkJobStatusInitially = true )
		{
			Dictionary<string, CachedJob> jobsPerDestCache;
			if (!cachedJobs.TryGetValue( destination, out jobsPerDestCache ) )
			{
				jobsPerDestCache = new Dictionary<string, CachedJob>();
				cachedJobs.Add( destination, jobsPerDestCache );
			}

			// The same persistable form is used by UpdateCachedJobStatuses to map query results
			// back to these entries.
			string key = job.Id.ToPersistableFormat();
			CachedJob cachedJob;
			var checkStatus = true;

			if (!jobsPerDestCache.TryGetValue(key, out cachedJob) )
			{
				cachedJob = new CachedJob(job, null, destination);
				jobsPerDestCache.Add( key, cachedJob );
				checkStatus = checkJobStatusInitially;
			}

			if (jobsNeededStatusUpdate != null)
			{
				if( checkStatus && cachedJob.IsStatusUpdateNeeded( job ) )
				{
					jobsNeededStatusUpdate[ key ] = cachedJob;
				}
			}

			return cachedJob;
		}

		/// <summary>
		/// Blocks the polling thread until all queried statuses arrive, then stores each status on
		/// its cached job by id. The server is asked only when SingleInstance.UseLiveJobInformation
		/// is false.
		/// </summary>
		private static void UpdateCachedJobStatuses( IConfigurationServices configServices, IDictionary<string, CachedJob> jobsNeededStatusUpdate )
		{
			var updateViaServer = !SingleInstance.UseLiveJobInformation;
			using (IQueryStatusesAsyncResult queryResult = configServices.QueryStatusesAsync(jobsNeededStatusUpdate.Keys, updateViaServer))
			{
				var jobStatuses = queryResult.WaitForCompletion();

				foreach (var statusTuple in jobStatuses)
				{
					var resultStringId = statusTuple.Item1.ToPersistableFormat();
					jobsNeededStatusUpdate[resultStringId].SetStatus(statusTuple.Item2 as IJobStatusAdvanced);
				}
			}
		}

#endregion

		#endregion

		#region Properties

		/// <summary>
		/// Returns infomation objects for all machines that we're actively monitoring
		/// </summary>
		public List<DispatcherInformation> GetDispatcherInfoCopies()
		{
			// Every entry is a clone made under the lock, so callers get a fixed snapshot that the
			// polling threads never touch. The order is custom destinations, then native, then
			// portal.
			List<DispatcherInformation> infos = new List<DispatcherInformation>();

			lock( _ailock )
			{
				// Include the custom solve managers, i.e. _asyncInfos
				foreach( var machine in _asyncInfos.Values )
				{
					infos.Add( machine.DispatcherInfo.Clone() as DispatcherInformation );
				}

				// Include the native manager
				if( _asyncNativeGetter != null )
					infos.Add( _asyncNativeGetter.DispatcherInfo.Clone() as DispatcherInformation );

				if( _asyncPortalGetter != null )
					infos.Add(_asyncPortalGetter.DispatcherInfo.Clone() as DispatcherInformation);
			}

			return infos;
		}

		public DispatcherInformation GetDispatcherInfoCopy( string solveManagerName )
		{
			lock( _ailock )
			{
				// Portal and native names are checked before the custom map. CloneAsDispatcher
				// labels the copy with the name asked for, so any portal name is answered from the
				// one shared portal information; null is returned when nothing matches.
				if( JobViewHelper.IsPortalDestination( solveManagerName ) )
				{
					if( _asyncPortalGetter != null )
						return _asyncPortalGetter.DispatcherInfo.CloneAsDispatcher(solveManagerName);
				}

				if (JobViewHelper.IsNativeDestination(solveManagerName))
				{
					if (_asyncNativeGetter != null)
						return _asyncNativeGetter.DispatcherInfo.CloneAsDispatcher(solveManagerName);
				}

				if ( _asyncInfos.ContainsKey (solveManagerName) )
				{
					return _asyncInfos[solveManagerName].DispatcherInfo.Clone() as DispatcherInformation;
				}
			}

			return null;
		}

		#endregion

		#region IDisposable

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The disposing flag is not consulted; both Dispose and the finalizer stop polling the
		/// same way.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if( _disposed ) 
				return;

			StopPolling();
			_disposed = true;
		}

		#endregion
	}
}
