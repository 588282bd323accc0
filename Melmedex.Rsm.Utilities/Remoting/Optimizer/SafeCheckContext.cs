namespace Melmedex.Rsm.Utilities.Remoting.Optimizer
{
    using System;
    using System.Threading;

    /// <summary>
    /// A class that contains a reference to an object cache along with any other supplementary information needed to perform a safe check against that cache
    /// </summary>
    internal sealed class SafeCheckContext : IDisposable
    {
        #region Fields

        /// <summary>
        /// The name of the remote server to check
        /// </summary>
        private readonly string _server;

        /// <summary>
        /// The port on the remote server to check
        /// </summary>
        private readonly int _port;

        /// <summary>
        /// If applicable, the name of the service to query on the remote server to check
        /// </summary>
        private readonly string _serviceName;

        /// <summary>
        /// An interface indicating how to access the callbacks to the IServerObjectCache
        /// Even though the interface method are currently explicit to ServerObjectCache, this allows the details of how
        /// </summary>
        private readonly ICheckerCallbacks _checkerCallbacks;

        /// <summary>
        /// An interface indicating how to perform basic checks against remote servers and port resources
        /// </summary>
        private readonly IRemoteOperations _remoteOperations;

        /// <summary>
        /// Whether the ownership object has been obtained and therefore the checker should move forwarded in the checking process (or give it up when disposing)
        /// </summary>
        private bool _owned;

        /// <summary>
        /// Whether the object has been disposed; this is a guard to prevent releasing ownership if it was never taken due to not being attempted or unsuccessful
        /// </summary>
        private bool _disposed;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Constructor for SafeCheckContext with explicit values provided to all arguments
        /// </summary>
        /// <param name="server">The name of the remote server to perform checks against</param>
        /// <param name="port">The port on the remote server to check for remoting</param>
        /// <param name="serviceName">For non-singleton remoting objects, the name of the service that should be requested from the remote server (can be null if there is no service name associated)</param>
        /// <param name="checkerCallbacks">An interface indicating how to access the callbacks to the IServerObjectCache</param>
        /// <param name="remoteOperations">An interface indicating how to perform basic checks against remote servers and port resources</param>
        internal SafeCheckContext(string server, int port, string serviceName, ICheckerCallbacks checkerCallbacks, IRemoteOperations remoteOperations)
        {
            // An empty server name is rejected as well as null, with ArgumentNullException in both
            // cases.
            if (string.IsNullOrEmpty(server))
            {
                throw new ArgumentNullException("server");
            }
            
            if (checkerCallbacks == null)
            {
                throw new ArgumentNullException("checkerCallbacks");
            }

            if (remoteOperations == null)
            {
                throw new ArgumentNullException("remoteOperations");
            }

            _server = server;
            _port = port;
            _serviceName = serviceName;
            _checkerCallbacks = checkerCallbacks;
            _remoteOperations = remoteOperations;
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Whether the context has obtained ownership of the safety check for this context (which requires disposal)
        /// </summary>
        internal bool HasOwnership
        {
            get
            {
                return _owned;
            }
        }

        #endregion Properties

        #region Override Methods

        /// <summary>
        /// Ensures the context object is not taking any unnecessary actions by ensuring that no ownership has been taken (which would prevent future safety checks from working)
        /// If the ownership is out of sync it is fixed up; thus this must be called within a using() clause or as a try/finally
        /// </summary>
        public void Dispose()
        {
            // Dispose may be called more than once; ownership is released only on the first call
            // and only if it was taken.
            if (!_disposed)
            {
                if (_owned)
                {
                    _checkerCallbacks.ReleaseOwnership();
                    _owned = false;
                }

                _disposed = true;
            }
        }

        #endregion Override Methods

        #region Stages

        /// <summary>
        /// Waits until all other callers of this safety check have finished so control can be gained; this may obtain ownership or may replace the attempt with a fail fast attempt if any checks have failed
        /// </summary>
        /// <typeparam name="T">The type of the remote object being checked, used to compute the check url</typeparam>
        /// <returns>The manner in which ownership was obtained is returned so the caller knows how to process future actions based upon the test results</returns>
        internal OwnershipObtainedCode WaitForOwnership<T>() where T : class
        {
            return WaitForOwnership<T>(false);
        }

        /// <summary>
        /// Waits until all other callers of this safety check have finished so control can be gained; this may obtain ownership or may replace the attempt with a fail fast attempt if any checks have failed
        /// </summary>
        /// <typeparam name="T">The type of the remote object being checked, used to compute the check url</typeparam>
        /// <param name="forced">If true then no fail fast conditions will be checked, but the type can still be used to figure the check url to cache the result that occurs during the safe part of the check</param>
        /// <returns>The manner in which ownership was obtained is returned so the caller knows how to process future actions based upon the test results</returns>
        internal OwnershipObtainedCode WaitForOwnership<T>(bool forced) where T : class
        {
            return WaitForOwnership<T>(forced, false, false);
        }

        /// <summary>
        /// Waits until all other callers of this safety check have finished so control can be gained; this may obtain ownership or may replace the attempt with a fail fast attempt if any checks have failed
        /// </summary>
        /// <typeparam name="T">The type of the remote object being checked, used to compute the check url</typeparam>
        /// <param name="forced">If true then no fail fast conditions will be checked, but the type can still be used to figure the check url to cache the result that occurs during the safe part of the check</param>
        /// <param name="dontUseCachedValues">If true, ownership obtained will be specifically not use the UseCacheAndSkipValidation code designed for allowing the caller to use a cached copy while avoiding validation (this is part of checking that validation is left enabled)</param>
        /// <param name="matchLegacyValidationBehavior">If true, ownership obtained will be specifically flagged so that the UseCacheAndSkipValidation code (designed for allowing the caller to use a cached copy while avoiding validation) returned will actually proceed on with checking and validating the remoted object even though the cached object validation was successful</param>
        /// <returns>The manner in which ownership was obtained is returned so the caller knows how to process future actions based upon the test results</returns>
        internal OwnershipObtainedCode WaitForOwnership<T>(bool forced, bool dontUseCachedValues, bool matchLegacyValidationBehavior) where T : class
        {
            // A timeout of -1 waits indefinitely, so the NotObtainedTimeout result cannot come
            // from this overload.
            return WaitForOwnership<T>(-1, forced, dontUseCachedValues, matchLegacyValidationBehavior);
        }

        /// <summary>
        /// Waits until all other callers of this safety check have finished so control can be gained (or until a timeout elapses); this may obtain ownership or may replace the attempt with a fail fast attempt if any checks have failed
        /// </summary>
        /// <typeparam name="T">The type of the remote object being checked, used to compute the check url</typeparam>
        /// <param name="millisecondTimeout">If zero, just attempts to obtain ownership and fails out if not successful, otherwise waits until the timeout to perform fail fast checking and to obtain ownership</param>
        /// <returns>The manner in which ownership was obtained is returned so the caller knows how to process future actions based upon the test results</returns>
        internal OwnershipObtainedCode WaitForOwnership<T>(int millisecondTimeout) where T : class
        {
            return WaitForOwnership<T>(millisecondTimeout, false);
        }

        /// <summary>
        /// Waits until all other callers of this safety check have finished so control can be gained (or until a timeout elapses); this may obtain ownership or may replace the attempt with a fail fast attempt if any checks have failed
        /// </summary>
        /// <typeparam name="T">The type of the remote object being checked, used to compute the check url</typeparam>
        /// <param name="millisecondTimeout">If zero, just attempts to obtain ownership and fails out if not successful, otherwise waits until the timeout to perform fail fast checking and to obtain ownership</param>
        /// <param name="forced">If true then no fail fast conditions will be checked, but the type can still be used to figure the check url to cache the result that occurs during the safe part of the check</param>
        /// <returns>The manner in which ownership was obtained is returned so the caller knows how to process future actions based upon the test results</returns>
        internal OwnershipObtainedCode WaitForOwnership<T>(int millisecondTimeout, bool forced) where T : class
        {
            return WaitForOwnership<T>(millisecondTimeout, forced, false, false);
        }

        /// <summary>
        /// Waits until all other callers of this safety check have finished so control can be gained (or until a timeout elapses); this may obtain ownership or may replace the attempt with a fail fast attempt if any checks have failed
        /// </summary>
        /// <typeparam name="T">The type of the remote object being checked, used to compute the check url</typeparam>
        /// <param name="millisecondTimeout">If zero, just attempts to obtain ownership and fails out if not successful, otherwise waits until the timeout to perform fail fast checking and to obtain ownership</param>
        /// <param name="forced">If true then no fail fast conditions will be checked, but the type can still be used to figure the check url to cache the result that occurs during the safe part of the check</param>
        /// <param name="dontUseCachedValues">If true, ownership obtained will be specifically not use the UseCacheAndSkipValidation code designed for allowing the caller to use a cached copy while avoiding validation (this is part of checking that validation is left enabled)</param>
        /// <param name="matchLegacyValidationBehavior">If true, ownership obtained will be specifically flagged so that the UseCacheAndSkipValidation code (designed for allowing the caller to use a cached copy while avoiding validation) returned will actually proceed on with checking and validating the remoted object even though the cached object validation was successful</param>
        /// <returns>The manner in which ownership was obtained is returned so the caller knows how to process future actions based upon the test results</returns>
        internal OwnershipObtainedCode WaitForOwnership<T>(int millisecondTimeout, bool forced, bool dontUseCachedValues, bool matchLegacyValidationBehavior) where T : class
        {
            // Forced skips the port failure check entirely; otherwise a port marked as failed
            // returns FailFast without waiting.
            if (forced || !_checkerCallbacks.ShouldSkipAttemptOnPort(_port))
            {
                // Everything is okay or forced, continue
                while (!_checkerCallbacks.TryTakeOwnership())
                {
                    // The URL is passed so the release result can describe this caller's object,
                    // such as whether it was found unreachable or cached.
                    OwnershipReleasedCode releaseKind = _checkerCallbacks.WaitForOwnershipRelease(CreateUrl<T>(), millisecondTimeout);
                    switch (releaseKind)
                    {
                        case OwnershipReleasedCode.Unreachable:
                            // The previous owner found the target unreachable, so this caller
                            // gives up without taking ownership.
                            return OwnershipObtainedCode.FailFast;
                        case OwnershipReleasedCode.Successful:
                            if (!dontUseCachedValues && !matchLegacyValidationBehavior)
                            {
                                // The previous owner cached a validated object, so the caller may
                                // reuse it without owning the check; ownership is not taken and
                                // nothing is released on dispose.
                                return OwnershipObtainedCode.UseCacheAndSkipValidation;
                            }
                            // Don't return as we still didn't take ownership yet; just try again
                            break;
                        case OwnershipReleasedCode.Timeout:
                            return OwnershipObtainedCode.NotObtainedTimeout;
                        case OwnershipReleasedCode.None:
                            // Don't return as we still didn't take ownership yet; just try again
                            break;
                        default:
                            throw new InvalidOperationException("Unhandled release code : " + releaseKind);
                    }
                }

                // Set only after TryTakeOwnership succeeded, so Dispose releases exactly what was
                // taken.
                _owned = true;

                return OwnershipObtainedCode.FullRetrieveNeed;
            }
            else
            {
                return OwnershipObtainedCode.FailFast;
            }
        }

        /// <summary>
        /// Attempts to check the existing cache for a previously cached object corresponding to the server and object type associated with this class
        /// </summary>
        /// <typeparam name="TObject">The type of object contained in the cache; also determines the URL used to check the cache</typeparam>
        /// <typeparam name="TValidation">The type by which to check the cached object if validation is enabled (if it is not then this can be anything because it won't be evaluated)</typeparam>
        /// <param name="validateObject">Whether to perform an object validation if the cached object exists (so this could return false even if an object exists in the cache if it fails the validation)</param>
        /// <param name="validationTimeout">If validation is enabled, the amount of time to wait for the validation to occur</param>
        /// <param name="updateLastAccess">Since this is used as a common method when values are being checked against external external sources we always want to indicate if the value is being actively accessed so we don't clean it up mistakenly</param>
        /// <param name="cachedObject">Out value containing the validated object, or default(TObject) if the check returned false</param>
        /// <returns>A boolean indicator with the result of the check</returns>
        internal bool TryCheckCache<TObject, TValidation>(bool validateObject, TimeSpan validationTimeout, bool updateLastAccess, out TObject cachedObject) where TObject : class
        {
            string url = CreateUrl<TObject>();

            object remoteObject;
            // Last access is refreshed only when asked, so a reuse that skips validation does not
            // extend an entry's life.
            bool isCachedValue = _checkerCallbacks.TryCheckCache(url, updateLastAccess, out remoteObject);
            if (isCachedValue)
            {
                return TryHandleObjectValidation<TObject, TValidation>(url, remoteObject, validateObject, validationTimeout, out cachedObject);
            }

            cachedObject = default(TObject);
            return false;
        }

        /// <summary>
        /// Performs and tests result of a machine-wide ping check against the remote server
        /// </summary>
        /// <param name="pingServerTimeout">The millisecond timeout to the machine to determine if our checks are failing because no ping was received or was too slow</param>
        /// <param name="pingServerMaxRetries">The ping was failed in a case where the ping server timeout was not triggered, then after ever server attempt to ping, the timeout is retried until some ping value can be retrieved up to the maximum retries</param>
        /// <returns>A boolean to indicate if the ping test was successful</returns>
        internal bool PerformMachineWidePreCheck(int pingServerTimeout, int pingServerMaxRetries)
        {
            // The local machine is never pinged and never marked failed machine wide.
            if (!_checkerCallbacks.IsLocalMachine)
            {
                if (!_remoteOperations.PingMachine(_server, pingServerTimeout, pingServerMaxRetries))
                {
                    // Fail fast machine wide attempt
                    _checkerCallbacks.AttemptFailedMachineWide();
                    return false;
                }

                // A successful ping clears an earlier machine-wide failure so later calls no
                // longer fail fast.
                _checkerCallbacks.ClearMachineWideFailureFlag();
            }

            return true;
        }

        /// <summary>
        /// Performs and tests result of a port-specific check against the remote server to determine if a connection can be established
        /// </summary>
        /// <param name="millisecondPortTimeout">The millisecond timeout to connect to the port; if no connection happens in this period then the validation fails</param>
        /// <returns>A boolean to indicate if the port connection test was successful</returns>
        internal bool PerformPortPreCheck(int millisecondPortTimeout)
        {
            return PerformPortPreCheck(TimeSpan.FromMilliseconds(millisecondPortTimeout));
        }

        /// <summary>
        /// Performs and tests result of a port-specific check against the remote server to determine if a connection can be established
        /// </summary>
        /// <param name="portTimeout">The timeout to connect to the port; if no connection happens in this period then the validation fails</param>
        /// <returns>A boolean to indicate if the port connection test was successful</returns>
        internal bool PerformPortPreCheck(TimeSpan portTimeout)
        {
            // Check if port in use
            if (!_remoteOperations.IsPortInUse(_server, _port, portTimeout))
            {
                // Failed the port pre-check
                _checkerCallbacks.AttemptFailedOnPort(_port);
                return false;
            }

            // Success clears the port failure mark so non forced calls on this port stop failing
            // fast.
            _checkerCallbacks.ClearPortFailureFlag(_port);
            return true;
        }

        /// <summary>
        /// Wrapper for attempting to retrieve a remote object (of the specified type, serviced by the specified name)
        /// If the retrieve fails and the logErrors option is specified, the error is logged
        /// </summary>
        /// <typeparam name="TObject">The type of object to retrieve from the remote server</typeparam>
        /// <typeparam name="TValidation">If validation is enabled, this also portrays the supported validation type that the TObject needs to be activatable to a current instance</typeparam>
        /// <param name="args">Any additional arguments needed to activate the object (can be null)</param>
        /// <param name="validateObject">Whether to perform an object validation if the a new retrieved instance exists</param>
        /// <param name="validationTimeout">If validation is enabled, the amount of time to wait for the validation to occur</param>
        /// <param name="logErrors">Whether to log any errors that occurred during retrieval or update of new values</param>
        /// <param name="updateCache">Whether to update the cached value if new values were retrieved; this could be false if the attempt is being used as a "forced" retry while still in fail-safe mode</param>
        /// <param name="retrieveType">Indicates the type of retrieval to use, such as Get or Activate (generally corresponds to the underlying remoting method, with modifications as necessary for this framework)</param>
        /// <returns>If successful, the retrieved object, otherwise null</returns>
        internal TObject TryRetrieveRemoteObject<TObject, TValidation>(object[] args, bool validateObject, TimeSpan validationTimeout, bool logErrors, bool updateCache, RetrieveType retrieveType) where TObject : class
        {
            try
            {
                return RetrieveRemoteObject<TObject, TValidation>(args, validateObject, validationTimeout, updateCache, retrieveType);
            }
            catch (Exception ex)
            {
                if (logErrors)
                {
                    LogService.Log(LogLevel.ERROR, "Failed to retrieve remote object {0} at {1}:{2}", typeof(TObject).ToString(), _server, _port);
                    LogService.Log(LogLevel.ERROR, ex.GetType().ToString() + ": " + ex.Message);
                    LogService.Log(LogLevel.ERROR, ex.StackTrace);
                }
                // Every exception becomes a null result, so callers cannot tell an unreachable
                // server from a failed validation.
                return default(TObject);
            }
        }

        /// <summary>
        /// Attempt to retrieve a remote object (of the specified type, serviced by the specified name)
        /// </summary>
        /// <typeparam name="TObject">The type of object to retrieve from the remote server</typeparam>
        /// <typeparam name="TValidation">If validation is enabled, this also portrays the supported validation type that the TObject needs to be activatable to a current instance</typeparam>
        /// <param name="args">Any additional arguments needed to activate the object (can be null)</param>
        /// <param name="validateObject">Whether to perform an object validation if the a new retrieved instance exists</param>
        /// <param name="validationTimeout">If validation is enabled, the amount of time to wait for the validation to occur</param>
        /// <param name="updateCache">Whether to update the cached value if new values were retrieved; this could be false if the attempt is being used as a "forced" retry while still in fail-safe mode</param>
        /// <param name="retrieveType">Indicates the type of retrieval to use, such as Get or Activate (generally corresponds to the underlying remoting method, with modifications as necessary for this framework)</param>
        /// <returns>If successful, the retrieved object, otherwise null</returns>
        internal TObject RetrieveRemoteObject<TObject, TValidation>(object[] args, bool validateObject, TimeSpan validationTimeout, bool updateCache, RetrieveType retrieveType) where TObject : class
        {
            // Declared outside the try so the catch knows whether a URL was built before recording
            // the failure.
            string url = null;
            try
            {
                url = CreateUrl<TObject>();

                TObject remoteObject = default(TObject);

                if (retrieveType == RetrieveType.Get)
                {
                    // Arguments are only supported for activation; a Get with arguments throws and
                    // is recorded as a failed attempt.
                    if (args != null && args.Length > 0)
                    {
                        throw new NotImplementedException("Support for passing arguments with GetRemoteObject has not been implemented");
                    }

                    remoteObject = _remoteOperations.GetRemoteObject<TObject>(url);
                }
                else if (retrieveType == RetrieveType.Activate)
                {
                    remoteObject = _remoteOperations.ActiveRemoteObject<TObject>(url, args);
                }
                else
                {
                    throw new InvalidOperationException("Unknown RetrieveType : " + retrieveType);
                }

                DateTime validatedTimestamp;
                // A failed validation yields null rather than throwing, and validatedTimestamp
                // stays at MinValue.
                remoteObject = HandleObjectValidation<TObject, TValidation>(url, remoteObject, validateObject, validationTimeout, out validatedTimestamp);

                // The result, possibly null after failed validation, is reported to the cache so
                // it can store or discard it according to updateCache.
                _checkerCallbacks.FinalizeAttempt(url, _port, remoteObject, validateObject, validatedTimestamp, updateCache);

                return remoteObject;
            }
            catch (Exception)
            {
                if (url != null)
                {
                    // If URL creation itself threw, no failure is recorded because there is no key
                    // to record it under.
                    _checkerCallbacks.AttemptFailed(url, updateCache);
                }
                throw;
            }
        }

        #endregion Stages

        #region Utility Methods

        /// <summary>
        /// Wrapper for validation of a remote object that does not need to track validated results
        /// Specifically whether the object needs to be validated, and if so, whether it supports the supplied validation type TValidation, and whether the validation succeeds in the prescribed timeout window
        /// </summary>
        /// <typeparam name="TObject">The type of the remote object being validated</typeparam>
        /// <typeparam name="TValidation">If validation is specified, indicates the required support interface to perform validation on the type, if validateObject is false this need not necessarily be required</typeparam>
        /// <param name="url">The url of the remote object used for caching information if validation is successful</param>
        /// <param name="remoteObject">The remote object accessible for validation</param>
        /// <param name="validateObject">Whether to perform an object validation if the a new retrieved instance exists</param>
        /// <param name="validationTimeout">If validation is enabled, the amount of time to wait for the validation to occur</param>
        /// <returns>If the object is successfully validated it is returned, else null</returns>
        private TObject HandleObjectValidation<TObject, TValidation>(string url, object remoteObject, bool validateObject, TimeSpan validationTimeout) where TObject : class
        {
            DateTime dummyValidatedTimestamp;
            return HandleObjectValidation<TObject, TValidation>(url, remoteObject, validateObject, validationTimeout, out dummyValidatedTimestamp);
        }

        /// <summary>
        /// Wrapper for validation of a remote object
        /// Specifically whether the object needs to be validated, and if so, whether it supports the supplied validation type TValidation, and whether the validation succeeds in the prescribed timeout window
        /// </summary>
        /// <typeparam name="TObject">The type of the remote object being validated</typeparam>
        /// <typeparam name="TValidation">If validation is specified, indicates the required support interface to perform validation on the type, if validateObject is false this need not necessarily be required</typeparam>
        /// <param name="url">The url of the remote object used for caching information if validation is successful</param>
        /// <param name="remoteObject">The remote object accessible for validation</param>
        /// <param name="validateObject">Whether to perform an object validation if the a new retrieved instance exists</param>
        /// <param name="validationTimeout">If validation is enabled, the amount of time to wait for the validation to occur</param>
        /// <param name="validatedTimestamp">If evaluation is successful (or evaluation is skipped due to the parameters), the DateTime at which the validation last successfully occurred; otherwise DateTime.MinValue</param>
        /// <returns>If the object is successfully validated it is returned, else null</returns>
        private TObject HandleObjectValidation<TObject, TValidation>(string url, object remoteObject, bool validateObject, TimeSpan validationTimeout, out DateTime validatedTimestamp) where TObject : class
        {
            validatedTimestamp = DateTime.MinValue;

            if (remoteObject == null)
            {
                return default(TObject);
            }

            if (validateObject)
            {
                return _checkerCallbacks.ValidateObject<TObject, TValidation>(url, remoteObject, validationTimeout, out validatedTimestamp);
            }
            else
            {
                return (TObject)remoteObject;
            }
        }

        /// <summary>
        /// Wrapper for validation of a remote object that does not need to track validated results
        /// Specifically whether the object needs to be validated, and if so, whether it supports the supplied validation type TValidation, and whether the validation succeeds in the prescribed timeout window
        /// </summary>
        /// <typeparam name="TObject">The type of the remote object being validated</typeparam>
        /// <typeparam name="TValidation">If validation is specified, indicates the required support interface to perform validation on the type, if validateObject is false this need not necessarily be required</typeparam>
        /// <param name="url">The url of the remote object used for caching information if validation is successful</param>
        /// <param name="remoteObject">The remote object accessible for validation</param>
        /// <param name="validateObject">Whether to perform an object validation if the a new retrieved instance exists</param>
        /// <param name="validationTimeout">If validation is enabled, the amount of time to wait for the validation to occur</param>
        /// <param name="validatedObject">Will contain the object if the object was successfully validated, or null otherwise</param>
        /// <returns>The success status of the validation, true if the object validation succeeded, false otherwise</returns>
        private bool TryHandleObjectValidation<TObject, TValidation>(string url, object remoteObject, bool validateObject, TimeSpan validationTimeout, out TObject validatedObject) where TObject : class
        {
            DateTime validateTime;
            return TryHandleObjectValidation<TObject, TValidation>(url, remoteObject, validateObject, validationTimeout, out validatedObject, out validateTime);
        }

        /// <summary>
        /// Wrapper for validation of a remote object
        /// Specifically whether the object needs to be validated, and if so, whether it supports the supplied validation type TValidation, and whether the validation succeeds in the prescribed timeout window
        /// </summary>
        /// <typeparam name="TObject">The type of the remote object being validated</typeparam>
        /// <typeparam name="TValidation">If validation is specified, indicates the required support interface to perform validation on the type, if validateObject is false this need not necessarily be required</typeparam>
        /// <param name="url">The url of the remote object used for caching information if validation is successful</param>
        /// <param name="remoteObject">The remote object accessible for validation</param>
        /// <param name="validateObject">Whether to perform an object validation if the a new retrieved instance exists</param>
        /// <param name="validationTimeout">If validation is enabled, the amount of time to wait for the validation to occur</param>
        /// <param name="validatedObject">Will contain the object if the object was successfully validated, or null otherwise</param>
        /// <param name="validatedTimestamp">If evaluation is successful (or evaluation is skipped due to the parameters), the DateTime at which the validation last successfully occurred; otherwise DateTime.MinValue</param>
        /// <returns>The success status of the validation, true if the object validation succeeded, false otherwise</returns>
        private bool TryHandleObjectValidation<TObject, TValidation>(string url, object remoteObject, bool validateObject, TimeSpan validationTimeout, out TObject validatedObject, out DateTime validatedTimestamp) where TObject : class
        {
            validatedTimestamp = DateTime.MinValue;

            if (remoteObject == null)
            {
                validatedObject = default(TObject);
                return false;
            }

            if (validateObject)
            {
                return _checkerCallbacks.TryValidateObject<TObject, TValidation>(url, remoteObject, validationTimeout, out validatedObject, out validatedTimestamp);
            }
            else
            {
                // With validation off, an object of another type becomes null through as, yet this
                // still returns true.
                validatedObject = remoteObject as TObject;
                return true;
            }
        }

        /// <summary>
        /// Creates the URL for checking purposes, based upon T, _server, and _port (if _serviceName is null or empty) or T, _server, _port and _serviceName as applicable
        /// </summary>
        /// <typeparam name="T">The type of object to create the URL for (must be an object type supported by the underlying remote operations implementation)</typeparam>
        /// <returns>The full URL based upon the preferred mapping from the check operation</returns>
        private string CreateUrl<T>() where T : class
        {
            // Null and empty service names both give the type-specific URL, so an empty string
            // never appears in a service URL.
            if (string.IsNullOrEmpty(_serviceName))
            {
                return _remoteOperations.ToTypeSpecificUrl<T>(_server, _port);
            }
            else
            {
                return _remoteOperations.ToUrl(_server, _port, _serviceName);
            }
        }

        #endregion Utility Methods
    }
}
