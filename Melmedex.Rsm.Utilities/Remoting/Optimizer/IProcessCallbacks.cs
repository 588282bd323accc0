using System;

namespace Melmedex.Rsm.Utilities.Remoting.Optimizer
{
    #region ICheckerCallbacks

    /// <summary>
    /// Differing ownership release request responses
    /// </summary>
    enum OwnershipReleasedCode
    {
        /// <summary>
        /// No action taken, current process already had ownership
        /// </summary>
        None,
        /// <summary>
        /// Local machine is not reachable
        /// </summary>
        Unreachable,
        /// <summary>
        /// Lock ownership is Already Released
        /// </summary>
        Successful,
        /// <summary>
        /// Lock could not be successfully released. Owner did not respond within given time period
        /// </summary>
        Timeout
    }

    /// <summary>
    /// Outcome of trying to take ownership before retrieving a remote object.
    /// </summary>
    enum OwnershipObtainedCode
    {
        FullRetrieveNeed,

        FailFast,

        UseCacheAndSkipValidation,

        NotObtainedTimeout
    }

    /// <summary>
    /// Callbacks that guard, validate and cache a remote object lookup across a url and port.
    /// </summary>
    interface ICheckerCallbacks
    {
        /// <summary>
        /// Specifies if the machine this class run on is the same as where the host is running
        /// </summary>
        bool IsLocalMachine { get;  }

        /// <summary>
        /// True when earlier failures on this port mean it should not be tried again.
        /// </summary>
        bool ShouldSkipAttemptOnPort(int port);

        /// <summary>
        /// Returns false when another party already holds ownership.
        /// </summary>
        bool TryTakeOwnership();

        OwnershipReleasedCode WaitForOwnershipRelease(string url);

        OwnershipReleasedCode WaitForOwnershipRelease(string url, int millisecondsTimeout);
        
        /// <summary>
        /// Pairs with a successful TryTakeOwnership.
        /// </summary>
        void ReleaseOwnership();

        /// <summary>
        /// Returns false when no cached object exists for the url; the last access time is
        /// refreshed only when asked.
        /// </summary>
        bool TryCheckCache(string url, bool updateLastAccess, out object cachedObject);

        TObject ValidateObject<TObject, TValidation>(string url, object remoteObject, TimeSpan validationTimeout, out DateTime validatedTimestamp);

        /// <summary>
        /// Non-throwing form of ValidateObject; false means the object did not validate in time.
        /// </summary>
        bool TryValidateObject<TObject, TValidation>(string url, 
            object remoteObject, 
            TimeSpan validationTimeout, 
            out TObject validatedObject, 
            out DateTime validatedTimestamp);
        
        /// <summary>
        /// Records a failure for this url, touching the cache only when updateCache is true.
        /// </summary>
        void AttemptFailed(string url, bool updateCache);

        void AttemptFailedMachineWide();

        void AttemptFailedOnPort(int port);

        /// <summary>
        /// Undoes AttemptFailedMachineWide so the machine can be tried again.
        /// </summary>
        void ClearMachineWideFailureFlag();

        void ClearPortFailureFlag(int port);

        /// <summary>
        /// Completes an attempt; the validation timestamp is meaningful only when
        /// validationPerformed is true.
        /// </summary>
        void FinalizeAttempt(string url, int port, object remoteObject, bool validationPerformed, DateTime validationTimestamp, bool updateCache);
    }

    #endregion

    #region IOperations

    /// <summary>
    /// Values are bit flags, so callers may combine them, e.g. DontUseCachedValues |
    /// DontCacheResult = 3 bypasses the cache on both read and write.
    /// </summary>
    [Flags]
    enum GetRemoteObjectFlags
    {
        /// <summary>
        /// Zero means the cache is read and updated and no flag applies.
        /// </summary>
        None = 0,
        /// <summary>
        /// Specifies that remote object cache will be bypassed but result will be cached
        /// (read flag)
        /// </summary>
        DontUseCachedValues = 1,
        /// <summary>
        /// Specifies that remote object cache will not be updated
        /// (write flag)
        /// </summary>
        DontCacheResult = 2,
        /// <summary>
        /// if ignored , if we don't get a server , no exception will be thrown
        /// </summary>
        Forced = 4,
        /// <summary>
        /// if set errors will be logged
        /// </summary>
        LogErrors=8
    }

    /// <summary>
    /// Chooses whether a missing server is only reported or also started.
    /// </summary>
    enum RetrieveType
    {
        /// <summary>
        /// Tries to connect to a server, if no server is found, it returns null
        /// </summary>
        Get,

        /// <summary>
        /// Tries to connect to a server, if no server is found, it tries to launch it and then 
        /// retrieve the server
        /// </summary>
        Activate
    }

    /// <summary>
    /// Low level remoting operations used while locating remote objects.
    /// </summary>
    interface IRemoteOperations
    {
        void ValidateRemoteObject<T>(object remoteObject, TimeSpan timeout);

        T GetRemoteObject<T>(string url) where T : class;

        string ToTypeSpecificUrl<T>(string server, int port);

        string ToUrl(string server, int port, string serviceName);

        T ActiveRemoteObject<T>(string url, object[] args);

        bool IsLocalMachine(string server);

        /// <summary>
        /// The conclusive flag reports whether the result could be determined reliably.
        /// </summary>
        bool IsLocalMachine(string server, out bool conclusive);

        bool PingMachine(string hostNameOrAddress, int timeout, int maxRetries);

        bool IsPortInUse(string hostNameOrIpAddress, int port, TimeSpan timeout);
    }

    #endregion
}
