namespace Melmedex.Rsm.Utilities.Remoting.Optimizer
{
    using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Class for optimizing remoting access on Windows for .Net Remoting
    /// </summary>
    internal static class RemotingOptimizer
    {
        #region Cache cleaning static flags

        /// <summary>
        /// The number of milliseconds to ping remote machine
        /// </summary>
        private static readonly int pingServerTimeout = AppSettingsConfiguration.GlobalSettings.Get<int>("RemotingOptimizer.PingServerTimeoutInMilliseconds");

        /// <summary>
        /// The number of times to attempt ping the remote machine
        /// </summary>
        private static readonly int pingServerMaxRetries = AppSettingsConfiguration.GlobalSettings.Get<int>("RemotingOptimizer.PingServerMaxRetries");

        /// <summary>
        /// The amount of time to wait when trying to determine is ported in use if the port is not open nornally
        /// </summary>
        private static readonly TimeSpan portInUseTimeout = TimeSpan.FromMilliseconds(AppSettingsConfiguration.GlobalSettings.Get<int>("RemotingOptimizer.PortInUseTimeoutInMilliseconds"));

        /// <summary>
        /// The amount of time to wait when validating a retrieved remote object before throwing a timeout exception
        /// </summary>
        private static readonly TimeSpan validationTimeout = TimeSpan.FromSeconds(AppSettingsConfiguration.GlobalSettings.Get<double>("RemotingOptimizer.ObjectValidationTimeoutInSeconds"));

        /// <summary>
        /// Indicates legacy behavior for validation, this should not really ever be true as we find this unexpected even though it was the way the legacy checking behaved
        /// No new releases are likely to have this option on, this is left for backwards compatibility which should only be enabled if that level of backwards compatibility is really needed
        /// </summary>
        private static readonly bool matchLegacyValidationBehavior = AppSettingsConfiguration.GlobalSettings.Get<bool>("RemotingOptimizer.MatchLegacyValidationBehavior");

        /// <summary>
        /// The amount of time to wait when retrying failed checks when a non-zero timeout is provided
        /// </summary>
        private static readonly TimeSpan retryDelay = TimeSpan.FromMilliseconds(AppSettingsConfiguration.GlobalSettings.Get<int>("RemotingOptimizer.RetryDelayInMilliseconds"));

        /// <summary>
        /// The frequency that cache cleanups will be attempted (if the cache cleanup setting is enabled and cleanup functions are being used)
        /// </summary>
        private static readonly TimeSpan cacheCleanupFrequency = TimeSpan.FromMinutes(AppSettingsConfiguration.GlobalSettings.Get<double>("RemotingOptimizer.CacheCleanupFrequencyInMinutes"));

        /// <summary>
        /// The amount of time that cached object data will be preserved from its last use during cleanups
        /// </summary>
        private static readonly TimeSpan removeCachedDataLastUsedMoreThanTime = TimeSpan.FromMinutes(AppSettingsConfiguration.GlobalSettings.Get<double>("RemotingOptimizer.DiscardCacheDataLastUsedMoreInMinutes"));

        /// <summary>
        /// A wrapper of the default remote operations that does not require an explicitly created instance
        /// </summary>
        private static readonly IRemoteOperations defaultRemoteOperations = new DefaultRemoteOperations();

        /// <summary>
        /// Store a cache for each server we need to check
        /// </summary>
        private static readonly Dictionary<string, ServerObjectCache> serverCaches = new Dictionary<string, ServerObjectCache>();

        /// <summary>
        /// Lock object for accessing server caches collection
        /// </summary>
        private static readonly object serverCachesLock = new object();

        /// <summary>
        /// Lock for checking if cache cleaning is in progress across all servers
        /// </summary>
        private static readonly object cleanupInProgressLock = new object();

        /// <summary>
        /// Lock for preventing concurrent attempts to begin cache cleanup across all servers
        /// </summary>
        private static readonly object preStartAsyncCleanupLock = new object();

        /// <summary>
        /// Execution control event for waiting on any asynchronous cache cleanup taking place across all servers
        /// </summary>
        private static readonly ManualResetEvent asyncCleanUpInProgress = new ManualResetEvent(false);

        /// <summary>
        /// Whether cache cleanup should occur automatically when checking the object cache
        /// </summary>
        private static bool enableAutoCacheCleanup = AppSettingsConfiguration.GlobalSettings.Get<bool>("RemotingOptimizer.EnableCacheCleanup");

        /// <summary>
        /// The last time that a cache cleanup was performed
        /// </summary>
        private static DateTime lastCleanupTime = DateTime.Now;

        /// <summary>
        /// Stores an exception that occurs on the background cleanup thread so the exception can be rethrown on the current thread during the next attempt that triggers evaluation of IsCleanupNeeded
        /// </summary>
        private static Exception cleanupBackgroundThreadException = null;

        #endregion Cache cleaning static flags

        #region Properties

        /// <summary>
        /// Indicates whether the time lapsed threshold needed for a cache cleanup has been exceeded
        /// </summary>
        private static bool IsCleanupNeeded
        {
            // The getter reads lastCleanupTime and the in-progress event without a lock, so two
            // callers can both see true; RunCacheCleanupIfNeededAsync repeats the check under
            // preStartAsyncCleanupLock to close that gap for the async path.
            get
            {
                // With the default frequency from configuration, a value of 5 minutes means a
                // cleanup becomes due once more than 5 minutes have passed since lastCleanupTime;
                // ForceCleanupOnNextCheck sets MinValue so this is true on the next call.
                if (DateTime.Now - lastCleanupTime > cacheCleanupFrequency)
                {
                    // We don't want another one to fire up if one is already actively cleaning up
                    if (asyncCleanUpInProgress.WaitOne(0))
                    {
                        // The async cleaning flag is being used to determine if cleaning is already in progress regardless of it is being done in
                        // an async manner.  Even if it was performed synchronously, and somebody has called this method expecting an asynchronous
                        // prestart, we would want to return false until the cleaning has completed.
                        return false;
                    }
                    // Reaching here means the interval has elapsed and the in-progress event is
                    // not set, so the caller may start a cleanup.
                    return true;
                }

                // Not enough time has passed since the last cleanup, whatever the state of the
                // in-progress event.
                return false;
            }
        }

        #endregion Properties

        #region Exposed Static Methods

        /// <summary>
        /// Will attempt to connect to a remote object and determine whether it is active
        /// </summary>
        /// <typeparam name="T">The type of object to check</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="serviceName">The name of the service to connect to</param>
        /// <param name="args">Any key/value pairs to pass to the object being activated</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T ActivateRemoteObject<T>(string server, int port, string serviceName, object[] args) where T : class, IOptimizedRemotingObject
        {
            // Defaults to logging errors and not forcing, so machine-wide and port fail fast skips
            // still apply.
            return ActivateRemoteObject<T>(server, port, serviceName, args, true, false);
        }

        /// <summary>
        /// Will attempt to connect to a remote object and determine whether it is active
        /// </summary>
        /// <typeparam name="T">The type of object to check</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="serviceName">The name of the service to connect to</param>
        /// <param name="args">Any key/value pairs to pass to the object being activated</param>
        /// <param name="logErrors">Whether to log any errors to the log4net log (START_SERVER logging level)</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T ActivateRemoteObject<T>(string server, int port, string serviceName, object[] args, bool logErrors) where T : class, IOptimizedRemotingObject
        {
            return ActivateRemoteObject<T>(server, port, serviceName, args, logErrors, false);
        }

        /// <summary>
        /// Will attempt to connect to a remote object and determine whether it is active
        /// </summary>
        /// <typeparam name="T">The type of object to check</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="serviceName">The name of the service to connect to</param>
        /// <param name="args">Any key/value pairs to pass to the object being activated</param>
        /// <param name="logErrors">Whether to log any errors to the log4net log (START_SERVER logging level)</param>
        /// <param name="forced">Whether to bypass the fail fast mechanism for machine wide or port-specific failures and issue the checks regardless</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T ActivateRemoteObject<T>(string server, int port, string serviceName, object[] args, bool logErrors, bool forced) where T : class, IOptimizedRemotingObject
        {
            // Activation never uses the cache: the activate conversion always adds
            // DontUseCachedValues and DontCacheResult.
            return ActivateRemoteObject<T>(server, port, serviceName, args, LegacyBoolOptionsToFlagsForActivate(logErrors, forced), defaultRemoteOperations);
        }

        /// <summary>
        /// Will attempt the activate the remote object with repeated retries (unlike GetRemoteObject the minimum time each retry occurs is dictated by the ping method timeout which has a minimum of 1 second).
        /// </summary>
        /// <typeparam name="T">The type of object to check</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="serviceName">The name of the service to connect to</param>
        /// <param name="args">Any key/value pairs to pass to the object being activated</param>
        /// <param name="numberOfRetries">The number of times to attempt retrieval of the remote object</param>
        /// <param name="logErrors">Whether to log any errors to the log4net log (START_SERVER logging level)</param>
        /// <param name="forced">Whether to bypass the fail fast mechanism for machine wide or port-specific failures and issue the checks regardless</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T ActivateRemoteObjectWithRetries<T>(string server, int port, string serviceName, object[] args, int numberOfRetries, bool logErrors, bool forced) where T : class, IOptimizedRemotingObject
        {
            return ActivateRemoteObjectWithRetries<T>(server, port, serviceName, args, numberOfRetries, logErrors, forced, false);
        }

        /// <summary>
        /// Will attempt the activate the remote object with repeated retries (unlike GetRemoteObject the minimum time each retry occurs is dictated by the ping method timeout which has a minimum of 1 second).
        /// </summary>
        /// <typeparam name="T">The type of object to check</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="serviceName">The name of the service to connect to</param>
        /// <param name="args">Any key/value pairs to pass to the object being activated</param>
        /// <param name="numberOfRetries">The number of times to attempt retrieval of the remote object</param>
        /// <param name="logErrors">Whether to log any errors to the log4net log (START_SERVER logging level)</param>
        /// <param name="forced">Whether to bypass the fail fast mechanism for machine wide or port-specific failures and issue the checks regardless</param>
        /// <param name="logFinalErrorOnly">Whether to only log errors on the final iteration. The logErrors option must be specified as true as well for this to be taken into account. Useful for future checks in loops accounting for a server spin up time</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T ActivateRemoteObjectWithRetries<T>(string server, int port, string serviceName, object[] args, int numberOfRetries, bool logErrors, bool forced, bool logFinalErrorOnly) where T : class, IOptimizedRemotingObject
        {
            // TValidation is IValidatableObject here, so an activated object must pass that
            // validation before it is returned or counted as reachable.
            return RetrieveRemoteObjectWithRetries<T, IValidatableObject>(server, port, serviceName, args, numberOfRetries, LegacyBoolOptionsToFlagsForActivate(logErrors, forced), defaultRemoteOperations, logFinalErrorOnly, RetrieveType.Activate);
        }

        /// <summary>
        /// Will attempt to connect to the remote object on the specific port
        /// </summary>
        /// <typeparam name="T">The type of the remote object</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T GetRemoteObject<T>(string server, int port) where T : class
        {
            return GetRemoteObject<T>(server, port, GetRemoteObjectFlags.None, defaultRemoteOperations);
        }

        /// <summary>
        /// Will attempt to connect to the remote object on the specific port
        /// </summary>
        /// <typeparam name="T">The type of the remote object</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="logErrors">Whether to log any errors to the log4net log (START_SERVER logging level)</param>
        /// <param name="forced">Whether to bypass the fail fast mechanism for machine wide or port-specific failures and issue the checks regardless</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T GetRemoteObject<T>(string server, int port, bool logErrors, bool forced, bool useCache) where T : class
        {
            // Unlike the activate path, the caller chooses here whether cached values are read and
            // whether the result is stored.
            return GetRemoteObject<T>(server, port, LegacyBoolOptionsToFlags(logErrors, forced, useCache));
        }

        /// <summary>
        /// Will attempt to connect to the remote object on the specific port
        /// </summary>
        /// <typeparam name="T">The type of the remote object</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="flags">Flags to use for retrieving the remote object</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T GetRemoteObject<T>(string server, int port, GetRemoteObjectFlags flags) where T : class
        {
            return GetRemoteObject<T>(server, port, flags, defaultRemoteOperations);
        }

        /// <summary>
        /// Will attempt to connect to a remote object with repeated retries (unlike ActivateRemoteObject the minimum time each retry occurs is .1 seconds instead of the length of the ping server timeout).
        /// </summary>
        /// <typeparam name="T">The type of the remote object</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="numberOfRetries">The number of times to attempt retrieval of the remote object</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T GetRemoteObjectWithRetries<T>(string server, int port, int numberOfRetries) where T : class
        {
            return GetRemoteObjectWithRetries<T>(server, port, numberOfRetries, GetRemoteObjectFlags.None);
        }

        /// <summary>
        /// Will attempt to connect to a remote object with repeated retries (unlike ActivateRemoteObject the minimum time each retry occurs is .1 seconds instead of the length of the ping server timeout).
        /// </summary>
        /// <typeparam name="T">The type of the remote object</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="numberOfRetries">The number of times to attempt retrieval of the remote object</param>
        /// <param name="logErrors">Whether to log any errors to the log4net log (START_SERVER logging level)</param>
        /// <param name="forced">Whether to bypass the fail fast mechanism for machine wide or port-specific failures and issue the checks regardless</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T GetRemoteObjectWithRetries<T>(string server, int port, int numberOfRetries, bool logErrors, bool forced) where T : class
        {
            return GetRemoteObjectWithRetries<T>(server, port, numberOfRetries, logErrors, forced, false);
        }

        /// <summary>
        /// Will attempt to connect to a remote object with repeated retries (unlike ActivateRemoteObject the minimum time each retry occurs is .1 seconds instead of the length of the ping server timeout).
        /// </summary>
        /// <typeparam name="T">The type of the remote object</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="numberOfRetries">The number of times to attempt retrieval of the remote object</param>
        /// <param name="logErrors">Whether to log any errors to the log4net log (START_SERVER logging level)</param>
        /// <param name="forced">Whether to bypass the fail fast mechanism for machine wide or port-specific failures and issue the checks regardless</param>
        /// <param name="logFinalErrorOnly">Whether to only log errors on the final iteration. The logErrors option must be specified as true as well for this to be taken into account. Useful for future checks in loops accounting for a server spin up time</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T GetRemoteObjectWithRetries<T>(string server, int port, int numberOfRetries, bool logErrors, bool forced, bool logFinalErrorOnly) where T : class
        {
            // This conversion passes useCache as true, so these retry overloads read and write the
            // cache unless flags say otherwise.
            return GetRemoteObjectWithRetries<T>(server, port, numberOfRetries, LegacyBoolOptionsToFlags(logErrors, forced), logFinalErrorOnly);
        }

        /// <summary>
        /// Will attempt to connect to a remote object with repeated retries (unlike ActivateRemoteObject the minimum time each retry occurs is .1 seconds instead of the length of the ping server timeout).
        /// </summary>
        /// <typeparam name="T">The type of the remote object</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="numberOfRetries">The number of times to attempt retrieval of the remote object</param>
        /// <param name="flags">Flags to use for retrieving the remote object</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T GetRemoteObjectWithRetries<T>(string server, int port, int numberOfRetries, GetRemoteObjectFlags flags) where T : class
        {
            return GetRemoteObjectWithRetries<T>(server, port, numberOfRetries, flags, false);
        }

        /// <summary>
        /// Will attempt to connect to a remote object with repeated retries (unlike ActivateRemoteObject the minimum time each retry occurs is .1 seconds instead of the length of the ping server timeout).
        /// </summary>
        /// <typeparam name="T">The type of the remote object</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="numberOfRetries">The number of times to attempt retrieval of the remote object</param>
        /// <param name="flags">Flags to use for retrieving the remote object</param>
        /// <param name="logFinalErrorOnly">Whether to only log errors on the final iteration. The logErrors option must be specified as true as well for this to be taken into account. Useful for future checks in loops accounting for a server spin up time</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T GetRemoteObjectWithRetries<T>(string server, int port, int numberOfRetries, GetRemoteObjectFlags flags, bool logFinalErrorOnly) where T : class
        {
            // Get lookups carry no service name or arguments, so the URL is derived from T, server
            // and port only, and validation is done against T itself.
            return RetrieveRemoteObjectWithRetries<T, T>(server, port, null, null, numberOfRetries, flags, defaultRemoteOperations, logFinalErrorOnly, RetrieveType.Get);
        }

        /// <summary>
        /// Will attempt a cache cleanup, if a cache cleanup is needed based upon the currently prescribed configuration for cache cleanup tasks
        /// This includes whether the timing threshold is exceeded as well as the enablement of cache cleanup overall
        /// This will attempt the cache cleanup actions on the current thread
        /// </summary>
        /// <returns>The number of cached object entries that were removed.  This will be 0 if nothing was removed or no cleanup was needed</returns>
        internal static int RunCacheCleanup()
        {
            // The finally block runs on success and on failure, so a failing cleanup still moves
            // lastCleanupTime forward and clears the in-progress event; a failure is therefore not
            // retried until the next interval.
            try
            {
                // Serializes whole cleanups so a synchronous and a background cleanup cannot
                // interleave; the server cache lock is held only briefly below so lookups are not
                // blocked for the whole sweep.
                lock (cleanupInProgressLock)
                {
                    // Entries last used before this moment are removed. With a 30 minute setting
                    // and a cleanup at 12:00, anything last used before 11:30 goes.
                    DateTime cacheReferenceMinimumDate = DateTime.Now - removeCachedDataLastUsedMoreThanTime;

                    List<ServerObjectCache> copiedValues;
                    lock (serverCachesLock)
                    {
                        // A snapshot is taken so each server cache can be swept without holding
                        // serverCachesLock; caches added after the copy are only swept on a later
                        // cleanup.
                        copiedValues = new List<ServerObjectCache>(serverCaches.Values);
                    }

                    int removedCount = 0;
                    foreach (var serverCache in copiedValues)
                    {
                        // Each server cache does its own removal and reports how many entries it
                        // dropped; the counts are summed across servers.
                        removedCount += serverCache.RemoveCachedDataLastUsedEarlierThan(cacheReferenceMinimumDate);
                    }

                    return removedCount;
                }
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.ERROR, "Exception during remoting object cache cleanup: {0}", ex.Message);
                LogService.Log(LogLevel.ERROR, ex.StackTrace);

                // Rethrows after logging; when run in the background the wrapper captures this
                // exception instead of letting it escape the thread.
                throw;
            }
            finally
            {
                // Reset the timer and the in-progress event even when the sweep threw, or
                // IsCleanupNeeded would keep returning false forever once the event was left set.
                lastCleanupTime = DateTime.Now;
                // Clearing this event lets IsCleanupNeeded report true again once the interval
                // passes.
                asyncCleanUpInProgress.Reset();
            }
        }

        /// <summary>
        /// Will attempt a cache cleanup, if a cache cleanup is needed based upon the currently prescribed configuration for cache cleanup tasks
        /// This includes whether the timing threshold is exceeded as well as the enablement of cache cleanup overall
        /// This will attempt the cache cleanup actions on the current thread
        /// </summary>
        /// <returns>A boolean that indicates whether a cleanup actually occurred</returns>
        internal static bool RunCacheCleanupIfNeeded()
        {
            int dummyRemovedCount;
            return RunCacheCleanupIfNeeded(out dummyRemovedCount);
        }

        /// <summary>
        /// Will attempt a cache cleanup, if a cache cleanup is needed based upon the currently prescribed configuration for cache cleanup tasks
        /// This includes whether the timing threshold is exceeded as well as the enablement of cache cleanup overall
        /// This will attempt the cache cleanup actions on the current thread
        /// </summary>
        /// <param name="removedCount">An out parameter value indicating how many cached object entries were removed during the check</param>
        /// <returns>A boolean that indicates whether a cleanup actually occurred</returns>
        internal static bool RunCacheCleanupIfNeeded(out int removedCount)
        {
            // The synchronous path does not take preStartAsyncCleanupLock or set the in-progress
            // event, so it can overlap with an async prestart; cleanupInProgressLock in
            // RunCacheCleanup still keeps the sweeps themselves one at a time.
            if (!IsCleanupNeeded)
            {
                removedCount = 0;
                return false;
            }

            // Exceptions from the sweep propagate to the caller on this path, unlike the async
            // path which stores them.
            removedCount = RunCacheCleanup();
            return true;
        }

        /// <summary>
        /// Will attempt a cache cleanup, if a cache cleanup is needed based upon the currently prescribed configuration for cache cleanup tasks
        /// This includes whether the timing threshold is exceeded as well as the enablement of cache cleanup overall
        /// The cleanup is asynchronous and is performed on a different processing thread from where this method is called
        /// At any point, the cleanup can be forced to finish by calling the method contained in the provided waitForFinish delegate
        /// </summary>
        /// <returns>Whether a cleanup needed to be run</returns>
        internal static bool RunCacheCleanupIfNeededAsync()
        {
            Func<int> dummyWaitFunction;
            return RunCacheCleanupIfNeededAsync(out dummyWaitFunction);
        }

        /// <summary>
        /// Will attempt a cache cleanup, if a cache cleanup is needed based upon the currently prescribed configuration for cache cleanup tasks
        /// This includes whether the timing threshold is exceeded as well as the enablement of cache cleanup overall
        /// The cleanup is asynchronous and is performed on a different processing thread from where this method is called
        /// At any point, the cleanup can be forced to finish by calling the method contained in the provided waitForFinish delegate
        /// </summary>
        /// <param name="waitForFinish">A out value for allowing the value contained such that if method happens to perform an async cleanup the cleanup can be forced to finish</param>
        /// <returns>Whether a cleanup needed to be run</returns>
        internal static bool RunCacheCleanupIfNeededAsync(out Func<int> waitForFinish)
        {
            // A failure from a previous background cleanup is surfaced here, on the next caller's
            // thread, and then cleared so it is thrown only once.
            if (cleanupBackgroundThreadException != null)
            {
                var exceptionToRethrow = cleanupBackgroundThreadException;
                cleanupBackgroundThreadException = null;
                throw new RemotingOptimizerBackgroundException("An unexpected exception happened on the background cleanup thread", exceptionToRethrow);
            }

            // Cheap unlocked check first so the common case of no cleanup due does not contend on
            // the lock.
            if (!IsCleanupNeeded)
            {
                waitForFinish = null;
                return false;
            }

            // Between the first check and taking this lock another caller may have started a
            // cleanup; setting the event inside the lock makes that caller's check see it and back
            // off.
            lock (preStartAsyncCleanupLock)
            {
                // Double check as waiting on the prestart has any lock could have altered the situation
                if (!IsCleanupNeeded)
                {
                    waitForFinish = null;
                    return false;
                }
                // Set before the background work is queued so IsCleanupNeeded already returns
                // false for other callers; RunCacheCleanup resets it when done.
                asyncCleanUpInProgress.Set();
            }

            Func<int> cleanUpFunc = WrapperForAsyncRunCleanupIfNeeded;
            // BeginInvoke on a delegate runs the cleanup on a thread pool thread, which .NET
            // Framework supports for delegates.
            var asyncResult = cleanUpFunc.BeginInvoke(null, null);

            // EndInvoke must be called at most once per BeginInvoke, so the returned delegate
            // should be invoked no more than once; callers that discard it leave the async result
            // unended.
            waitForFinish = () =>
            {
                asyncResult.AsyncWaitHandle.WaitOne();
                // The wrapper catches everything, so this returns 0 on failure rather than
                // throwing; the failure surfaces on a later call instead.
                return cleanUpFunc.EndInvoke(asyncResult);
            };

            return true;
        }

        #endregion Exposed Static Methods

        #region Static Methods for Testing

        /// <summary>
        /// Will attempt to connect to the remote object on the specific port
        /// </summary>
        /// <typeparam name="T">The type of the remote object</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="remoteOperations">An object for controlling the underlying remote calls</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T GetRemoteObject<T>(string server, int port, IRemoteOperations remoteOperations) where T : class
        {
            return GetRemoteObject<T>(server, port, GetRemoteObjectFlags.None, remoteOperations);
        }

        /// <summary>
        /// Will attempt to connect to the remote object on the specific port
        /// </summary>
        /// <typeparam name="T">The type of the remote object</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="flags">Flags to use for retrieving the remote object</param>
        /// <param name="remoteOperations">An object for controlling the underlying remote calls</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T GetRemoteObject<T>(string server, int port, GetRemoteObjectFlags flags, IRemoteOperations remoteOperations) where T : class
        {
            bool wasSkipped;
            return GetRemoteObject<T>(server, port, flags, remoteOperations, out wasSkipped);
        }

        /// <summary>
        /// Will attempt to connect to the remote object on the specific port
        /// </summary>
        /// <typeparam name="T">The type of the remote object</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="flags">Flags to use for retrieving the remote object</param>
        /// <param name="remoteOperations">An object for controlling the underlying remote calls</param>
        /// <param name="wasSkipped">An indicator of whether the connection attempt was skipped due to a fail fast situation.  Will always be false if forced is set to true</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T GetRemoteObject<T>(string server, int port, GetRemoteObjectFlags flags, IRemoteOperations remoteOperations, out bool wasSkipped) where T : class
        {
            // Single attempt with no retries; a background cleanup may be started afterwards if
            // auto cleanup is enabled.
            return RetrieveRemoteObjectWithCleaningSupport<T, T>(server, port, null, null, flags, remoteOperations, RetrieveType.Get, out wasSkipped);
        }

        /// <summary>
        /// Will attempt to connect to a remote object and determine whether it is active
        /// </summary>
        /// <typeparam name="T">The type of object to check</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="serviceName">The name of the service to connect to</param>
        /// <param name="args">Any key/value pairs to pass to the object being activated</param>
        /// <param name="remoteOperations">An object for controlling the underlying remote calls</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T ActivateRemoteObject<T>(string server, int port, string serviceName, object[] args, IRemoteOperations remoteOperations) where T : class, IOptimizedRemotingObject
        {
            return ActivateRemoteObject<T>(server, port, serviceName, args, GetRemoteObjectFlags.None, remoteOperations);
        }

        /// <summary>
        /// Will attempt to connect to a remote object and determine whether it is active
        /// </summary>
        /// <typeparam name="T">The type of object to check</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="serviceName">The name of the service to connect to</param>
        /// <param name="args">Any key/value pairs to pass to the object being activated</param>
        /// <param name="flags">Flags to use for retrieving the remote object</param>
        /// <param name="remoteOperations">An object for controlling the underlying remote calls</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T ActivateRemoteObject<T>(string server, int port, string serviceName, object[] args, GetRemoteObjectFlags flags, IRemoteOperations remoteOperations) where T : class, IOptimizedRemotingObject
        {
            bool wasSkipped;
            return ActivateRemoteObject<T>(server, port, serviceName, args, flags, remoteOperations, out wasSkipped);
        }

        /// <summary>
        /// Will attempt to connect to a remote object and determine whether it is active
        /// </summary>
        /// <typeparam name="T">The type of object to check</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="serviceName">The name of the service to connect to</param>
        /// <param name="args">Any key/value pairs to pass to the object being activated</param>
        /// <param name="flags">Flags to use for retrieving the remote object</param>
        /// <param name="remoteOperations">An object for controlling the underlying remote calls</param>
        /// <param name="wasSkipped">An indicator of whether the connection attempt was skipped due to a fail fast situation.  Will always be false if forced is set to true</param>
        /// <returns>The type of object that is remotely served</returns>
        internal static T ActivateRemoteObject<T>(string server, int port, string serviceName, object[] args, GetRemoteObjectFlags flags, IRemoteOperations remoteOperations, out bool wasSkipped) where T : class, IOptimizedRemotingObject
        {
            // Activation validates against IValidatableObject, which every T here satisfies
            // through IOptimizedRemotingObject's constraint.
            return RetrieveRemoteObjectWithCleaningSupport<T, IValidatableObject>(server, port, serviceName, args, flags, remoteOperations, RetrieveType.Activate, out wasSkipped);
        }

        /// <summary>
        /// A method designed specially for tests that need to clear the cache as a way to reset the state of the checker
        /// </summary>
        internal static void ClearCacheAndResetFlags()
        {
            // Each cache is disposed before the dictionary is cleared so resources they hold are
            // released.
            lock (serverCachesLock)
            {
                foreach (var serverCache in serverCaches.Values)
                {
                    serverCache.Dispose();
                }

                serverCaches.Clear();
            }

            // Ensure that new checks against this intance don't clean right away
            // The timestamps are really the only reason a prior instance's cache being cleared could be influenced
            lastCleanupTime = DateTime.Now;
            // Drops any stored background failure so a test does not see an exception left over
            // from a previous test.
            cleanupBackgroundThreadException = null;

            // Reset this setting just in case it was adjusted previously
            enableAutoCacheCleanup = AppSettingsConfiguration.GlobalSettings.Get<bool>("RemotingOptimizer.EnableCacheCleanup");
        }

        /// <summary>
        /// A method designed specially for tests that need to control initial isolation of cache values to prove cleaning timestamps behave correctly
        /// </summary>
        /// <param name="initialCacheValues">Pass new cache values that will be used once old cache has been cleanly removed</param>
        /// <param name="enableAutoCacheCleaning">whether cache cleaning should be performed</param>
        internal static void ClearAndInitializeCheckerCache(IEnumerable<KeyValuePair<string, ServerObjectCache>> initialCacheValues, bool enableAutoCacheCleaning)
        {
            lock (serverCachesLock)
            {
                // ClearCacheAndResetFlags takes serverCachesLock again; Monitor locks are
                // reentrant, so this nested lock does not deadlock.
                ClearCacheAndResetFlags();
                foreach (var pair in initialCacheValues)
                {
                    // Add throws on a duplicate key, so initialCacheValues must not repeat a
                    // server name.
                    serverCaches.Add(pair.Key, pair.Value);
                }
            }

            // Set after the reset so it overrides the configured value that the reset just
            // restored.
            enableAutoCacheCleanup = enableAutoCacheCleaning;
        }

        /// <summary>
        /// A method designed specially for tests that need to force the last cleanup time to appear large
        /// Specifically, this obtains the smallest possible value for DateTime so that the fastest times in the future will exceed the time range
        /// </summary>
        internal static void ForceCleanupOnNextCheck()
        {
            lastCleanupTime = DateTime.MinValue;
        }

        #endregion Static Methods for Testing

        #region Utility methods

        /// <summary>
        /// Given the legacy options specified that apply for activating objects, converts them to <see cref="GetRemoteObjectFlags"/> to allow usage of the flag-based method overloads
        /// </summary>
        /// <param name="logErrors">Whether to log any errors to the log4net log (START_SERVER logging level)</param>
        /// <param name="forced">Whether to bypass the fail fast mechanism for machine wide or port-specific failures and issue the checks regardless</param>
        /// <returns>A <see cref="GetRemoteObjectFlags"/> giving the flags associated with the specified legacy options</returns>
        private static GetRemoteObjectFlags LegacyBoolOptionsToFlagsForActivate(bool logErrors, bool forced)
        {
            // Activation always bypasses the cache in both directions.
            return LegacyBoolOptionsToFlags(logErrors, forced, false);
        }

        /// <summary>
        /// Given the legacy options specified, converts them to <see cref="GetRemoteObjectFlags"/> to allow usage of the flag-based method overloads
        /// </summary>
        /// <param name="logErrors">Whether to log any errors to the log4net log (START_SERVER logging level)</param>
        /// <param name="forced">Whether to bypass the fail fast mechanism for machine wide or port-specific failures and issue the checks regardless</param>
        /// <returns>A <see cref="GetRemoteObjectFlags"/> giving the flags associated with the specified legacy options</returns>
        private static GetRemoteObjectFlags LegacyBoolOptionsToFlags(bool logErrors, bool forced)
        {
            return LegacyBoolOptionsToFlags(logErrors, forced, true);
        }

        /// <summary>
        /// Given the legacy options specified, converts them to <see cref="GetRemoteObjectFlags"/> to allow usage of the flag-based method overloads
        /// </summary>
        /// <param name="logErrors">Whether to log any errors to the log4net log (START_SERVER logging level)</param>
        /// <param name="forced">Whether to bypass the fail fast mechanism for machine wide or port-specific failures and issue the checks regardless</param>
        /// <param name="useCache">Whether to use cached results when validation is done if cached results are available</param>
        /// <returns>A <see cref="GetRemoteObjectFlags"/> giving the flags associated with the specified legacy options</returns>
        private static GetRemoteObjectFlags LegacyBoolOptionsToFlags(bool logErrors, bool forced, bool useCache)
        {
            GetRemoteObjectFlags flags = GetRemoteObjectFlags.None;
            if (logErrors)
            {
                flags |= GetRemoteObjectFlags.LogErrors;
            }

            if (forced)
            {
                flags |= GetRemoteObjectFlags.Forced;
            }

            // Turning off the cache sets two flags, so neither a stale cached object is returned
            // nor a fresh result stored.
            if (!useCache)
            {
                // Don't use the cache means both don't use the cached value and don't cache the new value
                flags |= GetRemoteObjectFlags.DontUseCachedValues | GetRemoteObjectFlags.DontCacheResult;
            }

            return flags;
        }

        /// <summary>
        /// A wrapper around the instance RunCacheCleanup method that supports use in the asynchronous 
        /// </summary>
        /// <returns>The number of cached object entries that were removed.  This will be 0 if nothing was removed or no cleanup was needed</returns>
        private static int WrapperForAsyncRunCleanupIfNeeded()
        {
            try
            {
                return RunCacheCleanup();
            }
            catch (Exception ex)
            {
                // Stored rather than thrown, since an exception escaping a pool thread would not
                // reach any caller; RunCacheCleanupIfNeededAsync rethrows it later.
                cleanupBackgroundThreadException = ex;
                return 0;
            }
        }

        /// <summary>
        /// Handles common logic for retrieving a remote object, including timeout and new attempts, as well as basic validation using timeouts and IValidatableObject (assuming
        /// those options are indicated by the parameters)
        /// </summary>
        /// <typeparam name="TObject">The type of the object to retrieve</typeparam>
        /// <typeparam name="TValidation">If validation is specified, indicates the required support interface to perform validation on the type, if validateObject is false this need not necessarily be required</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="serviceName">For objects that are not single-instances, indicates the service name to append to the url being used (or null if this doesn't apply)</param>
        /// <param name="args">Any remoting arguments required for the activation call (or null)</param>
        /// <param name="numberOfRetries">The number of times to attempt retrieval of the remote object</param>
        /// <param name="flags">Flags to use for retrieving the remote object</param>
        /// <param name="remoteOperations">An object for controlling the underlying remote calls</param>
        /// <param name="logFinalErrorOnly">Whether to only log errors on the final iteration. The logErrors option must be specified as true as well for this to be taken into account. Useful for future checks in loops accounting for a server spin up time</param>
        /// <param name="retrieveType">Indicates the type of retrieval to use, such as Get or Activate (generally corresponds to the underlying remoting method, with modifications as necessary for this framework)</param>
        /// <returns>If successful, the retrieved object, otherwise null</returns>
        private static TObject RetrieveRemoteObjectWithRetries<TObject, TValidation>(string server, int port, string serviceName, object[] args, int numberOfRetries, GetRemoteObjectFlags flags, IRemoteOperations remoteOperations, bool logFinalErrorOnly, RetrieveType retrieveType) where TObject : class, TValidation
        {
            // When numberOfRetries is zero or negative the loop never runs and null is returned
            // without any attempt.
            int failCounter = 0;
            object remoteObject = null;

            bool shouldLogErrors = flags.HasFlag(GetRemoteObjectFlags.LogErrors);
            GetRemoteObjectFlags attemptFlags = flags;
            if (logFinalErrorOnly && shouldLogErrors)
            {
                // With logFinalErrorOnly, logging is removed from every attempt but the last so
                // transient failures during spin up stay out of the log.
                attemptFlags = flags & ~GetRemoteObjectFlags.LogErrors;
            }

            while (failCounter < numberOfRetries)
            {
                failCounter++;

                if (shouldLogErrors)
                {
                    // Log errors on the last
                    if (logFinalErrorOnly && failCounter == numberOfRetries)
                    {
                        // On the final attempt logging is restored; if numberOfRetries is 1 the
                        // only attempt logs.
                        attemptFlags = flags | GetRemoteObjectFlags.LogErrors;
                    }
                }

                bool wasSkipped;
                remoteObject = RetrieveRemoteObjectWithCleaningSupport<TObject, TValidation>(server, port, serviceName, args, attemptFlags, remoteOperations, retrieveType, out wasSkipped);

                if (remoteObject != null)
                {
                    break;
                }

                // If we are forcing connection we shouldn't be ignoring; if it is ignored because one just failed then it probably isn't worth retrying since it will just be ignored
                if (!flags.HasFlag(GetRemoteObjectFlags.Forced))
                {
                    // A skip means the machine or port is already marked failed, so further
                    // retries would be skipped too; forced calls are never skipped so this only
                    // applies without Forced.
                    if (wasSkipped)
                    {
                        // No retry needed as the remote is definitely not active
                        return null;
                    }
                }

                // The delay also runs after the last failed attempt before returning null, so a
                // fully failed call takes numberOfRetries times retryDelay plus the attempts
                // themselves.
                Thread.Sleep(retryDelay);
            }

            // The cast is safe for null; a non-null result is the object returned from the
            // retrieval with type TObject.
            return (TObject)remoteObject;
        }

        /// <summary>
        /// Internal method that performs cache cleanup and active remote object setup to facilitate all the various combinations of method calls (which vary whether an object is cached, by allowed parameters like the ability to retry or supply activation arguments,
        /// and by type because some types are validated, some are not validated, and some have variations of retrieval processes, etc)
        /// </summary>
        /// <typeparam name="TObject">The type of the object to retrieve</typeparam>
        /// <typeparam name="TValidation">If validation is specified, indicates the required support interface to perform validation on the type, if validateObject is false this need not necessarily be required</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="serviceName">The name of the service on remote server to connect to</param>
        /// <param name="args">Any remoting arguments required for the activation call (or null)</param>
        /// <param name="flags">Flags to use for retrieving the remote object</param>
        /// <param name="remoteOperations">An object for controlling the underlying remote calls</param>
        /// <param name="retrieveType">Indicates the type of retrieval to use, such as Get or Activate (generally corresponds to the underlying remoting method, with modifications as necessary for this framework)</param>
        /// <param name="wasSkipped">An indicator of whether the connection attempt was skipped due to a fail fast situation.  Will always be false if forced is set to true</param>
        /// <returns>If successful, the retrieved object, otherwise null</returns>
        private static TObject RetrieveRemoteObjectWithCleaningSupport<TObject, TValidation>(string server, int port, string serviceName, object[] args, GetRemoteObjectFlags flags, IRemoteOperations remoteOperations, RetrieveType retrieveType, out bool wasSkipped) where TObject : class, TValidation
        {
            // Retrieval happens first so the caller's lookup is not delayed by deciding on
            // cleanup.
            TObject retVal = DoRetrieveRemoteObject<TObject, TValidation>(server, port, serviceName, args, flags, remoteOperations, retrieveType, out wasSkipped);

            // Perform cache cleanup tasks if necessary
            if (enableAutoCacheCleanup)
            {
                // Any stored background failure is thrown from here, after the retrieval already
                // succeeded or failed, so the caller loses retVal in that case.
                RunCacheCleanupIfNeededAsync();
            }

            return retVal;
        }

        /// <summary>
        /// Internal method that performs cache cleanup and active remote object setup to facilitate all the various combinations of method calls (which vary whether an object is cached, by allowed parameters like the ability to retry or supply activation arguments,
        /// and by type because some types are validated, some are not validated, and some have variations of retrieval processes, etc)
        /// </summary>
        /// <typeparam name="TObject">The type of the object to retrieve</typeparam>
        /// <typeparam name="TValidation">If validation is specified, indicates the required support interface to perform validation on the type, if validateObject is false this need not necessarily be required</typeparam>
        /// <param name="server">The name of the remote server</param>
        /// <param name="port">The port on the remote server to connect to</param>
        /// <param name="serviceName">The name of the service on remote server to connect to</param>
        /// <param name="args">Any remoting arguments required for the activation call (or null)</param>
        /// <param name="flags">Flags to use for retrieving the remote object</param>
        /// <param name="remoteOperations">An object for controlling the underlying remote calls</param>
        /// <param name="retrieveType">Indicates the type of retrieval to use, such as Get or Activate (generally corresponds to the underlying remoting method, with modifications as necessary for this framework)</param>
        /// <param name="wasSkipped">An indicator of whether the connection attempt was skipped due to a fail fast situation.  Will always be false if forced is set to true</param>
        /// <returns>If successful, the retrieved object, otherwise null</returns>
        private static TObject DoRetrieveRemoteObject<TObject, TValidation>(string server, int port, string serviceName, object[] args, GetRemoteObjectFlags flags, IRemoteOperations remoteOperations, RetrieveType retrieveType, out bool wasSkipped) where TObject : class, TValidation
        {
            var cache = GetServerCache(server, remoteOperations);

            bool doNotUseCachedValues = flags.HasFlag(GetRemoteObjectFlags.DontUseCachedValues);

            // Disposing the context releases ownership if it was taken, so every exit below,
            // including exceptions, frees the per-server check for other callers.
            using (SafeCheckContext context = cache.BeginSafeCheck(port, serviceName))
            {
                // The wait uses an infinite timeout, so NotObtainedTimeout should not occur on
                // this path.
                var waitKind = context.WaitForOwnership<TObject>(flags.HasFlag(GetRemoteObjectFlags.Forced), doNotUseCachedValues, matchLegacyValidationBehavior);
                if (waitKind == OwnershipObtainedCode.NotObtainedTimeout)
                {
                    throw new InvalidOperationException("Ownership was not obtained due to a timeout when not using a timeout.  Something is not working correctly");
                }

                if (waitKind == OwnershipObtainedCode.FailFast)
                {
                    // Wait for ownership took into account the fail fast code; further checks don't need to be performed
                    wasSkipped = true;
                    return null;
                }

                wasSkipped = false;

                // Another caller just finished a successful check while this one waited, so its
                // freshly cached object is reused without validating it again.
                if (waitKind == OwnershipObtainedCode.UseCacheAndSkipValidation)
                {
                    if (doNotUseCachedValues)
                    {
                        throw new InvalidOperationException("OwnershipObtainedCode.UseCacheAndSkipValidation should not be returned when dontUseCachedValues is true");
                    }
                    if (matchLegacyValidationBehavior)
                    {
                        throw new InvalidOperationException("OwnershipObtainedCode.UseCacheAndSkipValidation should not be returned when matchLegacyValidationBehavior is true");
                    }

                    TObject cachedObject;
                    // Validation is skipped and last access is not updated because the finishing
                    // caller already validated and touched the entry.
                    if (!context.TryCheckCache<TObject, TValidation>(false, validationTimeout, false, out cachedObject))
                    {
                        throw new InvalidOperationException("Expected the object to be cached but it was not.  Something must be out of sync");
                    }

                    return cachedObject;
                }

                if (!doNotUseCachedValues)
                {
                    // If we are allowed to use cached values then check for same
                    // No need for pre-checks (machine or port-based), as we already cached object
                    TObject cachedObject;
                    // A cached object is validated and its last access refreshed so cleanup does
                    // not discard an entry still in use.
                    if (context.TryCheckCache<TObject, TValidation>(true, validationTimeout, true, out cachedObject))
                    {
                        return cachedObject;
                    }
                }

                // Order matters: machine then port then retrieval, so an unreachable machine is
                // not probed port by port; each failed check records a failure that later non
                // forced calls fail fast on.
                if (!context.PerformMachineWidePreCheck(pingServerTimeout, pingServerMaxRetries))
                {
                    // Fail fast machine wide attempt
                    return null;
                }

                if (!context.PerformPortPreCheck(portInUseTimeout))
                {
                    // Fail fast port attempt
                    return null;
                }

                // Forced retrieval still stores the result unless DontCacheResult is set.
                bool dontCacheResult = flags.HasFlag(GetRemoteObjectFlags.DontCacheResult);

                // Validation is always requested for a new object; failures are logged only if
                // LogErrors is set and yield null.
                return context.TryRetrieveRemoteObject<TObject, TValidation>(args, true, validationTimeout, flags.HasFlag(GetRemoteObjectFlags.LogErrors), !dontCacheResult, retrieveType);
            }
        }

        /// <summary>
        /// Gets the cache associated with the specified server, and creates one if none already exist
        /// This includes validation of the remote operations instance, and thus should only be used by legal instances associated with this server
        /// </summary>
        /// <param name="server">The name of the remote server to retrieve the cache for</param>
        /// <param name="remoteOperations">The associated instance of remote operations that is permissible for remote actions; this validates the unusual case where two remote operations instances access a server with the same representation but that may differ in mapped representation</param>
        /// <returns>The corresponding object cache for the specified server</returns>
        private static ServerObjectCache GetServerCache(string server, IRemoteOperations remoteOperations)
        {
            // Lookup and insert happen under one lock so two threads cannot both create a cache
            // for the same server.
            lock (serverCachesLock)
            {
                ServerObjectCache serverCache;
                if (serverCaches.TryGetValue(server, out serverCache))
                {
                    // Already exists
                    serverCache.AssertRemoteOperationIsSameAsExisting(remoteOperations);
                    return serverCache;
                }

                serverCache = new ServerObjectCache(server, remoteOperations, matchLegacyValidationBehavior);
                serverCaches.Add(server, serverCache);

                return serverCache;
            }
        }

        #endregion Utility methods
    }

    /// <summary>
    /// Contains informationa for exceptions that may be thrown by the RemotingOptimizer background cleanup thread.
    /// </summary>
    public class RemotingOptimizerBackgroundException : Exception
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">The message to be attached to the background exception.</param>
        /// <param name="innerException">The inner exception for the background exception.</param>
        internal RemotingOptimizerBackgroundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
