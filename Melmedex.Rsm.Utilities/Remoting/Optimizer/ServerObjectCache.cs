/*
 * Caches remote objects for one server, keyed by URL, and records recent failures for the server
 * and for each port. It is the ICheckerCallbacks object that each SafeCheckContext made by
 * BeginSafeCheck calls back into. TryTakeOwnership lets only one caller own the cache at a time;
 * other callers block in WaitForOwnershipRelease and then learn whether the owner cached their
 * URL. A failure recorded within FailureStaleTimeSpan makes ShouldSkipAttemptOnPort return true,
 * and server-wide or port failures drop the matching cached objects. Validation is skipped while
 * an entry was validated within ValidateStaleTimeSpan; the DateTime.MaxValue timestamp that marks
 * this case is resolved back to the stored one by UpdateCache.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Melmedex.Rsm.Utilities.Remoting.Optimizer
{
    internal class ServerObjectCache : ICheckerCallbacks, IDisposable
    {
        #region Instance fields

        /// <summary>
        /// Guards _owned, and the clearing of _urlsCachedDuringCurrentOwnership when ownership is
        /// taken.
        /// </summary>
        private readonly object _ownedLock = new object();

        /// <summary>
        /// Guards _objectCache, and the additions UpdateCache makes to
        /// _urlsCachedDuringCurrentOwnership.
        /// </summary>
        private readonly object _objectCacheLock = new object();

        /// <summary>
        /// Guards _portSpecificLastFailureTimes; the server-wide failure time is read and written
        /// without a lock.
        /// </summary>
        private readonly object _portSpecificFailureTimesLock = new object();

        /// <summary>
        /// Starts signalled because there is no owner. It is reset when ownership is taken and set
        /// again on release, so waiters and the eviction pass block while an owner exists.
        /// </summary>
        private readonly ManualResetEvent _ownershipReleased =
             new ManualResetEvent(true);
        /// <summary>
        /// Reset only while RemoveCachedDataLastUsedEarlierThan runs, so no thread can take ownership
        /// or read the cache mid-removal.
        /// </summary>
        private readonly ManualResetEvent _okayToTryAndTakeOwnership =
            new ManualResetEvent(true);

        /// <summary>
        /// URLs the current owner stored through UpdateCache. It is emptied on each new ownership
        /// so waiters can tell whether the owner they waited on cached their URL.
        /// </summary>
        private readonly HashSet<string> _urlsCachedDuringCurrentOwnership =
            new HashSet<string>();

        /// <summary>
        /// Cached remote objects keyed by URL; each entry carries its port, last access time and
        /// last validation time.
        /// </summary>
        private readonly Dictionary<string, CacheEntry> _objectCache =
            new Dictionary<string, CacheEntry>();

        /// <summary>
        /// Time of the latest failure on each port; a port with no entry counts as never failed.
        /// </summary>
        private readonly Dictionary<int, DateTime> _portSpecificLastFailureTimes =
            new Dictionary<int, DateTime>();

        /// <summary>
        /// Server name passed to every SafeCheckContext and to the local-machine checks.
        /// </summary>
        private readonly string _server;

        /// <summary>
        /// Runs the local-machine test and remote validation. AssertRemoteOperationIsSameAsExisting
        /// compares callers' instances against this one by reference.
        /// </summary>
        private readonly IRemoteOperations _remoteOperations;

        // Factory method delegate primarily to make take IRemoteOperations as a constructor parameter easier to manage

        private readonly Func<string, int, string, ICheckerCallbacks, IRemoteOperations, SafeCheckContext> _contextFactoryFunc;

        /// <summary>
        /// Staleness spans and switches. Because this is a struct, the cache holds its own copy.
        /// </summary>
        private readonly ServerObjectCacheSettings _settings;

        /// <summary>
        /// True while a caller holds ownership; read and written under _ownedLock.
        /// </summary>
        private bool _owned;

        /// <summary>
        /// Set by Dispose so that a second call does nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Becomes true once IsLocalMachine gives a conclusive answer; after that,
        /// _cachedIsLocalMachineValue is returned without asking again.
        /// </summary>
        private bool _conclusiveIsLocalMachineResultCached;

        private bool _cachedIsLocalMachineValue;

        /// <summary>
        /// DateTime.MinValue means no server-wide failure. Any later value makes
        /// DoWaitForOwnershipRelease report Unreachable, and within FailureStaleTimeSpan it also
        /// makes port attempts be skipped.
        /// </summary>
        private DateTime _serverWideLastFailureTime = DateTime.MinValue;

        #endregion

        #region Constructors

        /// <summary>
        /// A null or empty server, a null remoteOperations or a null factory throws
        /// ArgumentNullException. Initial pairs are added with Dictionary.Add, so a duplicate URL
        /// throws ArgumentException.
        /// </summary>
        internal ServerObjectCache(string server, IRemoteOperations remoteOperations,
            Func<string, int, string, ICheckerCallbacks, IRemoteOperations, SafeCheckContext> contextFactoryFunc,
             IEnumerable<KeyValuePair<string, CacheEntry>> initialObjectCache,
            ServerObjectCacheSettings settings)
        {
            if (string.IsNullOrEmpty(server))
            {
                throw new ArgumentNullException(nameof(server));
            }
            if (remoteOperations == null)
            {
                throw new ArgumentNullException(nameof(remoteOperations));
            }
            if (contextFactoryFunc == null)
            {
                throw new ArgumentNullException(nameof(contextFactoryFunc));
            }

            _server = server;
            _contextFactoryFunc = contextFactoryFunc;
            _remoteOperations = remoteOperations;
            _settings = settings;

            if (initialObjectCache != null)
            {
                foreach (var initialObjectCachePair in initialObjectCache)
                {
                    _objectCache.Add(initialObjectCachePair.Key, initialObjectCachePair.Value);
                }
            }
        }

        /// <summary>
        /// Reads the staleness spans and the local-machine caching switch from configuration
        /// through ServerObjectCacheSettings.Default.
        /// </summary>
        internal ServerObjectCache(string server, IRemoteOperations remoteOperations,
            Func<string, int, string, ICheckerCallbacks, IRemoteOperations, SafeCheckContext> contextFactoryFunc,
             IEnumerable<KeyValuePair<string, CacheEntry>> initialObjectCache,
            bool matchLegacyValidationBehavior)
            : this(server, remoteOperations, contextFactoryFunc, initialObjectCache,
            ServerObjectCacheSettings.Default(matchLegacyValidationBehavior))
        {
        }

        /// <summary>
        /// Starts with an empty cache and non-legacy validation.
        /// </summary>
        internal ServerObjectCache(string server, IRemoteOperations remoteOperations,
            Func<string, int, string, ICheckerCallbacks, IRemoteOperations, SafeCheckContext> contextFactoryFunc)
            : this(server, remoteOperations, contextFactoryFunc, null, false)
        {
        }

        /// <summary>
        /// Uses NewDefaultSafeCheckContext as the factory and non-legacy validation.
        /// </summary>
        internal ServerObjectCache(string server, IRemoteOperations remoteOperations,
            IEnumerable<KeyValuePair<string, CacheEntry>> initialObjectCache)
            : this(server, remoteOperations, NewDefaultSafeCheckContext, initialObjectCache,
            ServerObjectCacheSettings.Default(false))
        {
        }

        internal ServerObjectCache(string server, IRemoteOperations remoteOperations,
            bool matchLegacyValidationBehavior)
            : this(server, remoteOperations, NewDefaultSafeCheckContext, null, matchLegacyValidationBehavior)
        {
        }

        /// <summary>
        /// Empty cache, default factory and non-legacy validation.
        /// </summary>
        internal ServerObjectCache(string server, IRemoteOperations remoteOperations)
            : this(server, remoteOperations, false)
        {
        }

        // method signature matching the contextFactoryFunc
        private static SafeCheckContext NewDefaultSafeCheckContext(string server, int port, string serviceName,
            ICheckerCallbacks checkerCallbacks, IRemoteOperations remoteOperations)
        {
            // Builds a SafeCheckContext directly; this is the factory used when none is supplied.
            return new SafeCheckContext(server, port, serviceName, checkerCallbacks, remoteOperations);
        }

        #endregion

        #region Internal properties

        internal bool HasOwner
        {
            get
            {
                lock (_ownedLock)
                {
                    return _owned;
                }
            }
        }

        /// <summary>
        /// Read without a lock; DateTime.MinValue when no server-wide failure is recorded.
        /// </summary>
        internal DateTime ServerWideLastFailedTimestamp => _serverWideLastFailureTime;

        internal int CachedObjectCount
        {
            get
            {
                lock (_objectCacheLock)
                {
                    return _objectCache.Count;
                }
            }
        }

        #endregion

        /// <summary>
        /// Creates a context for one port with no service name, passing this cache as its callbacks
        /// so the context's outcome feeds back into ownership, failures and cached objects.
        /// </summary>
        internal SafeCheckContext BeginSafeCheck(int port)
        {
            return _contextFactoryFunc(this._server, port, null, this, _remoteOperations);
        }

        internal SafeCheckContext BeginSafeCheck(int port, string serviceName)
        {
            return _contextFactoryFunc(this._server, port, serviceName, this, _remoteOperations);
        }

        /// <summary>
        /// Throws when a caller supplies a different IRemoteOperations instance than the one this
        /// cache was built with. The test is by reference, so even an equal object fails.
        /// </summary>
        internal void AssertRemoteOperationIsSameAsExisting(IRemoteOperations remoteOperations)
        {
            if (!ReferenceEquals(remoteOperations, _remoteOperations))
            {
                throw new InvalidOperationException("Attempted to use a non default remote operations " +
                    "object when the ServerChecker is cached");
            }
        }

        /// <summary>
        /// Evicts every entry whose LastAccess is earlier than timestamp and returns how many were
        /// removed. It first resets _okayToTryAndTakeOwnership so TryTakeOwnership refuses new
        /// owners, then waits without a timeout for any current owner to release. Removal runs
        /// under the cache lock, and the finally block sets the event again even if removal throws.
        /// Example: with timestamp ten minutes ago, an entry last touched fifteen minutes ago is
        /// removed and one touched five minutes ago stays. Keys are gathered first because removing
        /// from a Dictionary while enumerating it throws.
        /// </summary>
        internal int RemoveCachedDataLastUsedEarlierThan(DateTime timestamp)
        {
            // We lock exclusive ownership first, to avoid grabbing a lock from a thread that would grab ownership after our
            // lock release but before we finish removing resources
            _okayToTryAndTakeOwnership.Reset();

            try
            {
                // Although unlikely, this is to make sure that there is no current owner and that we get the lock
                _ownershipReleased.WaitOne(); // Always indefinitely
                lock (_objectCacheLock)
                {
                    var urlsPastLastAccess = new List<string>();

                    foreach (var urlCacheEntryPair in _objectCache)
                    {
                        if (urlCacheEntryPair.Value.LastAccess < timestamp)
                        {
                            urlsPastLastAccess.Add(urlCacheEntryPair.Key);
                        }
                    }

                    foreach (string url in urlsPastLastAccess)
                    {
                        _objectCache.Remove(url);
                    }

                    return urlsPastLastAccess.Count;
                }
            }
            finally
            {
                _okayToTryAndTakeOwnership.Set();
            }
        }

        /// <summary>
        /// Monitor locks are reentrant, so ObjectCachedOrUpdatedByLastOwner can call this while
        /// already holding _objectCacheLock.
        /// </summary>
        internal bool IsObjectCached(string url)
        {
            lock (_objectCacheLock)
            {
                return _objectCache.ContainsKey(url);
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue for a port with no recorded failure or whose flag was cleared.
        /// </summary>
        internal DateTime GetLastFailureTimeForPort(int port)
        {
            lock (_portSpecificFailureTimesLock)
            {
                if (_portSpecificLastFailureTimes.TryGetValue(port, out DateTime timestamp))
                {
                    return timestamp;
                }
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue when the URL is not cached; GetLastValidated below behaves the
        /// same way.
        /// </summary>
        internal DateTime GetLastAccess(string url)
        {
            lock (_objectCacheLock)
            {
                if (_objectCache.TryGetValue(url, out CacheEntry entry))
                {
                    return entry.LastAccess;
                }
                return DateTime.MinValue;
            }
        }

        internal DateTime GetLastValidated(string url)
        {
            lock (_objectCacheLock)
            {
                if (_objectCache.TryGetValue(url, out CacheEntry entry))
                {
                    return entry.LastValidated;
                }
                return DateTime.MinValue;
            }
        }

        #region IDisposable implementation

        /// <summary>
        /// Throws while an owner exists; otherwise closes both events. Any later wait on them
        /// throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                if (HasOwner)
                {
                    throw new InvalidOperationException("Should not dispose of this object while it is owned");
                }
                _ownershipReleased.Close();
                _okayToTryAndTakeOwnership.Close();
                _disposed = true;
            }
        }

        #endregion

        #region ICheckerCallbacks implementation

        /// <summary>
        /// With caching enabled, it keeps asking the remote operations until the answer is reported
        /// as conclusive, then returns the stored value. With caching disabled, it asks on every
        /// read.
        /// </summary>
        bool ICheckerCallbacks.IsLocalMachine
        {
            get
            {
                if (_settings.EnableIsLocalMachineFlagCaching)
                {
                    if (!_conclusiveIsLocalMachineResultCached)
                    {
                        _cachedIsLocalMachineValue = _remoteOperations.IsLocalMachine(_server,
                            out _conclusiveIsLocalMachineResultCached);
                    }
                    return _cachedIsLocalMachineValue;
                }
                else
                {
                    return _remoteOperations.IsLocalMachine(_server);
                }
            }
        }

        /// <summary>
        /// Checks the server-wide failure first, then the port's own. With a FailureStaleTimeSpan
        /// of 30 seconds, a failure 10 seconds ago skips the attempt and one 40 seconds ago does
        /// not.
        /// </summary>
        bool ICheckerCallbacks.ShouldSkipAttemptOnPort(int port)
        {
            if (RecentlyFailed(_serverWideLastFailureTime))
            {
                return true; // No need to check port-specific
            }
            else if (RecentlyFailedPort(port))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Never blocks. WaitOne(0) fails at once while an eviction pass holds the event reset, and
        /// the _owned check under _ownedLock lets only one caller succeed.
        /// </summary>
        bool ICheckerCallbacks.TryTakeOwnership()
        {
            if (!_okayToTryAndTakeOwnership.WaitOne(0))
            {
                return false;
            }

            bool ownershipTaken;

            lock (_ownedLock)
            {
                if (_owned)
                {
                    ownershipTaken = false;
                }
                else
                {
                    _owned = ownershipTaken = true;
                    // Cleared so that only the new owner's additions decide what waiters see as
                    // Successful.
                    _urlsCachedDuringCurrentOwnership.Clear();
                    _ownershipReleased.Reset();
                }
            }

            return ownershipTaken;
        }

        /// <summary>
        /// Waits without a time limit; -1 is the infinite timeout of WaitHandle.WaitOne.
        /// </summary>
        OwnershipReleasedCode ICheckerCallbacks.WaitForOwnershipRelease(string url)
        {
            return DoWaitForOwnershipRelease(url, -1);
        }

        OwnershipReleasedCode ICheckerCallbacks.WaitForOwnershipRelease(string url, int millisecondsTimeout)
        {
            return DoWaitForOwnershipRelease(url, millisecondsTimeout);
        }

        /// <summary>
        /// Throws if nothing is owned. Because the event is a ManualResetEvent, setting it wakes
        /// all waiters at once.
        /// </summary>
        void ICheckerCallbacks.ReleaseOwnership()
        {
            lock (_ownedLock)
            {
                if (!_owned)
                {
                    throw new InvalidOperationException("Release ownership called when no owner.  " +
                        "Something must be out of sync");
                }
                _ownershipReleased.Set();
                _owned = false;
            }
        }

        /// <summary>
        /// Returns the cached object for the URL if present. When updateLastAccess is true it calls
        /// UpdateAccess on the entry; eviction compares against LastAccess.
        /// </summary>
        bool ICheckerCallbacks.TryCheckCache(string url, bool updateLastAccess, out object cachedObject)
        {
            lock (_objectCacheLock)
            {
                if (_objectCache.TryGetValue(url, out CacheEntry entry))
                {
                    if (updateLastAccess)
                    {
                        entry.UpdateAccess();
                    }
                    cachedObject = entry.RemoteObject;
                    return true;
                }
            }

            cachedObject = null;
            return false;
        }

        /// <summary>
        /// Exceptions from remote validation or from the cast propagate to the caller.
        /// </summary>
        TObject ICheckerCallbacks.ValidateObject<TObject, TValidation>(string url, object remoteObject,
            TimeSpan validationTimeout, out DateTime validatedTimestamp)
        {
            return DoValidateObject<TObject, TValidation>(url, remoteObject, validationTimeout, out validatedTimestamp);
        }

        /// <summary>
        /// Same as ValidateObject, but any exception becomes false with a default object and
        /// DateTime.MinValue.
        /// </summary>
        bool ICheckerCallbacks.TryValidateObject<TObject, TValidation>(string url, object remoteObject,
            TimeSpan validationTimeout, out TObject validatedObject, out DateTime validatedTimestamp)
        {
            try
            {
                validatedObject = DoValidateObject<TObject, TValidation>(url, remoteObject, validationTimeout,
                    out validatedTimestamp);
                return true;
            }
            catch
            {
                validatedObject = default(TObject);
                validatedTimestamp = DateTime.MinValue;
                return false;
            }
        }

        /// <summary>
        /// Drops the URL's entry only when updateCache is true; no failure time is recorded.
        /// </summary>
        void ICheckerCallbacks.AttemptFailed(string url, bool updateCache)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException(nameof(url));
            }

            HandleFailure(url, updateCache);
        }

        /// <summary>
        /// Marks the whole server as failed now and empties the cache, so no cached object
        /// survives.
        /// </summary>
        void ICheckerCallbacks.AttemptFailedMachineWide()
        {
            _serverWideLastFailureTime = DateTime.Now;

            ClearAllCachedObjects();
        }

        /// <summary>
        /// Records the port failure and drops only the entries cached for that port.
        /// </summary>
        void ICheckerCallbacks.AttemptFailedOnPort(int port)
        {
            lock (_portSpecificFailureTimesLock)
            {
                _portSpecificLastFailureTimes[port] = DateTime.Now;
            }

            ClearCachedObjectsOnPort(port);
        }

        void ICheckerCallbacks.ClearMachineWideFailureFlag()
        {
            ClearServerWideFailure();
        }

        void ICheckerCallbacks.ClearPortFailureFlag(int port)
        {
            lock (_portSpecificFailureTimesLock)
            {
                _portSpecificLastFailureTimes.Remove(port);
            }
        }

        /// <summary>
        /// A null remoteObject is handled like AttemptFailed. Otherwise the server-wide failure
        /// mark is cleared (port marks stay), and when updateCache is true the object is stored
        /// through UpdateCache with the validation outcome.
        /// </summary>
        void ICheckerCallbacks.FinalizeAttempt(string url, int port, object remoteObject,
            bool validationPerformed, DateTime validationTimestamp, bool updateCache)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException(nameof(url));
            }

            if (remoteObject == null)
            {
                HandleFailure(url, updateCache);
                return;
            }

            ClearServerWideFailure();
            if (updateCache)
            {
                UpdateCache(url, port, remoteObject, validationPerformed, validationTimestamp);
            }
        }

        #endregion

        #region Implementation details

        /// <summary>
        /// Returns the object cast to TObject, with a timestamp that tells UpdateCache what
        /// happened: DateTime.Now after a real validation, DateTime.MaxValue when the cached entry
        /// was still fresh and validation was skipped, and DateTime.MinValue for a null object. The
        /// stored LastValidated is updated here only for a URL that is already cached; for a new
        /// URL the timestamp is only returned.
        /// </summary>
        private TObject DoValidateObject<TObject, TValidation>(string url, object remoteObject, TimeSpan validationTimeout,
            out DateTime validatedTimestamp)
        {
            if (remoteObject != null)
            {
                bool urlInCache;
                if (IsValidationNeededForUrl(url, out urlInCache))
                {
                    _remoteOperations.ValidateRemoteObject<TValidation>(remoteObject, validationTimeout);
                    validatedTimestamp = DateTime.Now;
                    if (urlInCache)
                    {
                        UpdateLastValidatedTimestampForUrl(url, validatedTimestamp);
                    }
                }
                else
                {
                    validatedTimestamp = DateTime.MaxValue;
                }

                return (TObject)remoteObject;
            }
            else
            {
                validatedTimestamp = DateTime.MinValue;
                return default(TObject);
            }
        }

        /// <summary>
        /// Validation is needed for an uncached URL, always in legacy mode, and otherwise once the
        /// time since LastValidated reaches ValidateStaleTimeSpan. With 60 seconds, an entry
        /// validated 20 seconds ago is trusted and one validated 90 seconds ago is checked again.
        /// </summary>
        private bool IsValidationNeededForUrl(string url, out bool urlInCache)
        {
            lock (_objectCacheLock)
            {
                if (!_objectCache.TryGetValue(url, out CacheEntry entry))
                {
                    urlInCache = false;
                    return true;
                }
                urlInCache = true;

                if (_settings.MatchLegacyValidationBehavior)
                {
                    return true;
                }

                var timeSinceLastValidation = DateTime.Now - entry.LastValidated;
                return timeSinceLastValidation >= _settings.ValidateStaleTimeSpan;
            }
        }

        /// <summary>
        /// Uses the indexer, so the URL must still be cached when this runs.
        /// </summary>
        private void UpdateLastValidatedTimestampForUrl(string url, DateTime validatedTimestamp)
        {
            lock (_objectCacheLock)
            {
                _objectCache[url].UpdateValidation(validatedTimestamp);
            }
        }

        /// <summary>
        /// A DateTime.MinValue timestamp gives a huge span, so a cleared failure never counts as
        /// recent.
        /// </summary>
        private bool RecentlyFailed(DateTime timestamp)
        {
            var timeSinceLastFailure = DateTime.Now - timestamp;
            return timeSinceLastFailure < _settings.FailureStaleTimeSpan;
        }

        private bool RecentlyFailedPort(int port)
        {
            lock (_portSpecificFailureTimesLock)
            {
                if (_portSpecificLastFailureTimes.TryGetValue(port, out DateTime lastFailure))
                {
                    return RecentlyFailed(lastFailure);
                }
                return false;
            }
        }

        private void ClearAllCachedObjects()
        {
            lock (_objectCacheLock)
            {
                _objectCache.Clear();
            }
        }

        /// <summary>
        /// Collects matching keys before removing any, for the same enumeration reason as the
        /// eviction pass.
        /// </summary>
        private void ClearCachedObjectsOnPort(int port)
        {
            lock (_objectCacheLock)
            {
                var urlsToRemove = new List<string>();
                foreach (KeyValuePair<string, CacheEntry> urlCachePair in _objectCache)
                {
                    if (urlCachePair.Value.Port == port)
                    {
                        urlsToRemove.Add(urlCachePair.Key);
                    }
                }

                foreach (string url in urlsToRemove)
                {
                    _objectCache.Remove(url);
                }
            }
        }

        private void ClearServerWideFailure()
        {
            _serverWideLastFailureTime = DateTime.MinValue;
        }

        private void HandleFailure(string url, bool updateCache)
        {
            if (updateCache)
            {
                lock (_objectCacheLock)
                {
                    _objectCache.Remove(url);
                }
            }
        }

        /// <summary>
        /// Records the URL for waiters, then chooses the LastValidated to store. When no validation
        /// ran, it keeps the existing value, or DateTime.MinValue for a new entry. When the
        /// timestamp is DateTime.MaxValue, it keeps the existing value. Otherwise it uses the given
        /// timestamp. A new entry is added with its port and LastAccess set to now; an existing
        /// entry is updated in place.
        /// </summary>
        private void UpdateCache(string url, int port, object remoteObject, bool validationPerformed,
            DateTime validationTimestamp)
        {
            lock (_objectCacheLock)
            {
                _urlsCachedDuringCurrentOwnership.Add(url);

                DateTime validTimestamp = validationTimestamp;
                bool urlInCache = _objectCache.TryGetValue(url, out CacheEntry entry);
                if (!validationPerformed)
                {
                    // A new entry stored with DateTime.MinValue is treated as stale by
                    // IsValidationNeededForUrl, so its next check validates.
                    validTimestamp = urlInCache? entry.LastValidated : DateTime.MinValue;
                }
                else if (validationTimestamp == DateTime.MaxValue) // Staleness checking allowed
                {
                    // The MaxValue marker only arises for a URL that was cached when validation
                    // was skipped, so a missing entry means it was removed in between.
                    if (!urlInCache)
                    {
                        throw new InvalidOperationException("Expected the object to be in the cache, but it was not." +
                            "  Another thread that was not the owner must have removed it");
                    }
                    validTimestamp = entry.LastValidated;
                }

                if (urlInCache)
                {
                    _objectCache[url].Update(remoteObject, validTimestamp);
                }
                else
                {
                    _objectCache.Add(url, new CacheEntry(remoteObject, port, DateTime.Now, validTimestamp));
                }
            }
        }

        /// <summary>
        /// True only when the last owner stored this URL and it is still cached. Takes _ownedLock
        /// before _objectCacheLock; no method here nests them in the other order.
        /// </summary>
        private bool ObjectCachedOrUpdatedByLastOwner(string url)
        {
            lock (_ownedLock)
            {
                lock (_objectCacheLock)
                {
                    return _urlsCachedDuringCurrentOwnership.Contains(url) && IsObjectCached(url);
                }
            }
        }

        /// <summary>
        /// If ownership is released within the timeout, returns Unreachable when any server-wide
        /// failure is recorded. Otherwise it waits for any eviction pass to finish, then returns
        /// Successful if the last owner cached the URL and None if not. Returns Timeout if no
        /// release came in time.
        /// </summary>
        private OwnershipReleasedCode DoWaitForOwnershipRelease(string url, int millisecondsTimeout)
        {
            if (_ownershipReleased.WaitOne(millisecondsTimeout))
            {
                if (_serverWideLastFailureTime > DateTime.MinValue)
                {
                    return OwnershipReleasedCode.Unreachable;
                }

                // Not a failure, but we still need to wait for the owner to release taking of ownership to safely interact with cache
                _okayToTryAndTakeOwnership.WaitOne();

                if (ObjectCachedOrUpdatedByLastOwner(url))
                {
                    return OwnershipReleasedCode.Successful;
                }

                return OwnershipReleasedCode.None;
            }

            return OwnershipReleasedCode.Timeout;
        }

        #endregion

    }

    /// <summary>
    /// Immutable settings for one cache: how long a failure blocks attempts, how long a validation
    /// stays fresh, whether the local-machine answer is cached, and whether legacy mode validates
    /// on every use.
    /// </summary>
    internal struct ServerObjectCacheSettings
    {
        internal readonly TimeSpan FailureStaleTimeSpan;

        internal readonly TimeSpan ValidateStaleTimeSpan;

        internal readonly bool EnableIsLocalMachineFlagCaching;

        internal readonly bool MatchLegacyValidationBehavior;

        internal ServerObjectCacheSettings(TimeSpan failureStaleTimeSpan, TimeSpan validateStaleTimeSpan,
            bool enableIsLocalMachineFlagCaching, bool matchLegacyValidationBehavior)
        {
            FailureStaleTimeSpan = failureStaleTimeSpan;
            ValidateStaleTimeSpan = validateStaleTimeSpan;
            EnableIsLocalMachineFlagCaching = enableIsLocalMachineFlagCaching;
            MatchLegacyValidationBehavior = matchLegacyValidationBehavior;
        }

        /// <summary>
        /// Reads the two spans in seconds, plus the caching switch, from the global app settings; a
        /// value of 30 gives a 30-second span.
        /// </summary>
        internal static ServerObjectCacheSettings Default(bool matchLegacyValidationBehavior)
        {
            var failureStaleTimeSpan = TimeSpan.FromSeconds(
                ApplicationConfiguration.AppSettingsConfiguration.GlobalSettings.Get<double>(
                "RemotingOptimizer.FailureStaleTimeSpanInSeconds"));

            var validateStaleTimeSpan = TimeSpan.FromSeconds(
                ApplicationConfiguration.AppSettingsConfiguration.GlobalSettings.Get<double>(
                "RemotingOptimizer.ValidateStaleTimeSpanInSeconds"));

            bool enableIsLocalMachineFlagCaching = ApplicationConfiguration.AppSettingsConfiguration.GlobalSettings.Get<bool>(
                "RemotingOptimizer.EnableIsLocalMachineFlagCaching");

            return new ServerObjectCacheSettings(failureStaleTimeSpan, validateStaleTimeSpan,
                enableIsLocalMachineFlagCaching, matchLegacyValidationBehavior);
        }
    }
}
