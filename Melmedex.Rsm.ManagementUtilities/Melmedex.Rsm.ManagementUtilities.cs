using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Security.Principal;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.ManagementUtilities {
    /// <summary>
    /// Long-running operations need to support the Asynchronous Programming Model (APM).
    /// In order to support the APM:
    /// - The operation will return an IAsyncOperationResult object which represents the operation in progress and its state.
    /// - The IAsyncOperationResult has a CompleteHandle that is used to determine when the operation is complete.
    /// - There are four options to wait for completion based on how much control the user has of an operation in progress:
    ///    -- WaitUntilDone() will block until operation completes or is canceled by an external thread via Cancel()
    ///    -- WaitUntilDone(WaitHandle cancelHandle, out TResult result) allows to block until the operation is complete or until the cancelHandle is triggered
    ///                                                                  It returns true if the operation is completed, false if operation is canceled
    ///    -- WaitUntilDone(int timeoutMilliseconds, out TResult result) returns true if the operation is completed within the timeoutMilliseconds, false if timeout
    ///    -- WaitUntilDone(TimeSpan timeout, out TResult result) returns true if the operation is completed within the specified TimeSpan, false if timeout
    /// - All of the above methods are potentially blocking. If no blocking is desired, the CompleteHandle can be registered to callback to a delegate that does the Result cleanup.
    /// </summary>

    internal abstract class AbstractAsyncResult<TResult> : IOperationAsyncResult<TResult> {

        #region Member Variables and Construction/Destruction
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly ManualResetEvent _completeEvent;
        private Task<TResult> _asyncTask;
        private bool _disposed;

        protected AbstractAsyncResult() {
            _cancellationTokenSource = new CancellationTokenSource();
            _completeEvent = new ManualResetEvent(false);
        }

        public WaitHandle CompleteHandle {
            get { return _completeEvent; }
        }

        /// <summary>
        /// Derived operations must call this when their work is done. The timed WaitUntilDone
        /// overloads watch only this event, never the task itself.
        /// </summary>
        protected void SetComplete() {
            _completeEvent.Set();
        }

        protected CancellationTokenSource CancellationTokenSource {
            get { return _cancellationTokenSource; }
        }

        internal void Start() {
            // The token is handed to StartNew, so a Cancel made before the task gets scheduled
            // stops it from running at all, and the task ends in the Canceled state.
            _asyncTask = Task.Factory.StartNew<TResult>(TaskOperation, _cancellationTokenSource.Token);
        }

        protected abstract TResult TaskOperation();
        #endregion

        #region Operation Control
        /// <summary>
        /// Indicate to underlying task that it needs to abort.
        /// </summary>
        public void Cancel() {
            if (_asyncTask == null) throw new InvalidOperationException("Task is not started");
            _cancellationTokenSource.Cancel();
        }
        /// <summary>
        /// Indicate to underlying task that it needs to abort and wait until it acknowledges it.
        /// This is so there is not an unhanded exception due to an operation that cancels
        /// in the middle of an exception. The alternative is to wait until the next Wait call
        /// to check for exceptions.
        /// </summary>
        public void CancelAndWait() {
            if (_asyncTask == null) throw new InvalidOperationException("Task is not started");
            _cancellationTokenSource.Cancel();
            WaitOnTaskAndLogExceptions();
        }
        /// <summary>
        /// Same as WaitUntilDone, would return 'true' if not for the cancel
        /// </summary>
        /// <param name="result"></param>
        /// <param name="timeoutMilliseconds"></param>
        public bool WaitUntilDone(int timeoutMilliseconds, out TResult result) {
            if (_asyncTask == null) throw new InvalidOperationException("Task is not started");
            // A complete event that never fires makes this return false with the default result,
            // even when the task has already faulted. That exception only surfaces on a later wait
            // that reaches WaitOnTaskAndLogExceptions. A timeout of -1 waits without limit.
            if(_completeEvent.WaitOne(timeoutMilliseconds))
            {
                result = WaitOnTaskAndLogExceptions();
                return true;
            }

            result = default(TResult);
            return false;
        }
        /// <summary>
        /// Same as WaitUntilDone, would return 'true' if not for the cancel
        /// </summary>
        /// <param name="result"></param>
        /// <param name="timeout"></param>
        public bool WaitUntilDone(TimeSpan timeout, out TResult result) {
            // The cast truncates fractions of a millisecond, so a TimeSpan of 1.9 ms waits 1 ms.
            // TimeSpan.FromMilliseconds(-1) passes -1, which means wait without limit.
            return WaitUntilDone((int)timeout.TotalMilliseconds, out result);
        }

        #endregion

        #region Operation Wait

        /// <summary>
        /// Wait for completion
        /// </summary>
        /// <returns>Result is the result from the completed operation task</returns>
        public TResult WaitUntilDone() {
            if (_asyncTask == null) throw new InvalidOperationException("Task is not started");
            return WaitOnTaskAndLogExceptions();
        }
        /// <summary>
        /// Wait for the cancelHandle to be triggered (which would indicate user wants to cancel)
        /// or for async operation to complete.
        ///
        /// While external, this code is also used internally to monitor when an internal thread aborts from
        /// an exception. In this situation cancelHandle==_cancellationTokenSource.Token.WaitHandle and
        /// the resulting return statement will return false. This is to indicate that a complete event
        /// was found which was the result of an internal error.
        ///
        /// Normally an exception from the task operation will be thrown and not be caught in this method.
        /// </summary>
        /// <param name="result">the result might indicate not an error, but a failure to do its job</param>
        /// <param name="cancelHandle">this is an external cancel handle</param>
        /// <returns></returns>
        public bool WaitUntilDone(WaitHandle cancelHandle, out TResult result) {
            if (_asyncTask == null) throw new InvalidOperationException("Task is not started");
            result = default(TResult);
            WaitHandle[] handles = {_completeEvent, cancelHandle, _cancellationTokenSource.Token.WaitHandle};
            // Index 0 is the complete event, 1 the caller's cancel handle and 2 this object's own
            // cancellation token. WaitAny returns the lowest signalled index, so completion wins
            // over a cancel that arrives at the same moment.
            int waitResult = WaitHandle.WaitAny(handles);
            const int COMPLETE_INDEX = 0;
            const int CANCEL_INDEX = 1;
            // no special handling is needed for the TASK_WAIT_HANDLE, since
            // the wait will return because of a WaitOnTaskAndLogExceptions

            if (waitResult == CANCEL_INDEX) {
                // Only the caller's handle is turned into a Cancel here. Index 2 means the token
                // was already cancelled, so there is nothing left to signal and the method simply
                // waits for the task below.
                Cancel();
            }

            // this line is required in all cases, since in the _completeEvent case it will be
            // immediately completed, and in the other cases we need our result and exceptions
            result = WaitOnTaskAndLogExceptions();
            //return complete event or externalCancelTaskEvent based on whether externalCancelTaskEvent was signaled
            return (waitResult == COMPLETE_INDEX);
        }

        /// <summary>
        /// A test hook. The marker file is deleted before the throw, so the failure fires only once
        /// per file it finds.
        /// </summary>
        protected static void CheckForThrowExceptionTest(string exceptionFile, string message) {
            if (File.Exists(exceptionFile)) {
                File.Delete(exceptionFile);
                throw new InvalidOperationException(message);
            }
        }

        private TResult WaitOnTaskAndLogExceptions()
        {

            try {
                // This line of code will throw for an execution exception,
                // an operation cancel, or a communication error
                _asyncTask.Wait();
            }
            catch (Exception ex) {
                // A task that ended by cancellation is neither logged nor rethrown, and the method
                // then goes on to read Result. On a canceled task that read throws as well, so
                // callers still see an exception, just an unlogged one.
                if (!_asyncTask.IsCanceled) {
                    bool log = true;
                    // Hide "job not found" exceptions for already deleted jobs from the log
                    AggregateException aggregateEx = ex as AggregateException;
                    JobNotFoundException jobNotFoundException;
                    // A job-not-found error wrapped in the AggregateException is logged once as a
                    // warning instead of an error. It is still rethrown below, so callers must
                    // handle it either way.
                    if (aggregateEx != null && aggregateEx.Contains(out jobNotFoundException)) {
                        LogService.Warn(SystemMessage.Format("Job Not Found. {0}",
                                                             Diagnostics.FullExceptionTrace(jobNotFoundException)));
                        log = false;
                    }
                    if (log) {
                        LogService.Log(LogLevel.Error, SystemMessage.Format("Exception: {0} : {1}",
                                                                            GetType().ToString(),
                                                                            Diagnostics.FullExceptionTrace(ex)));
                    }
                    // The bare throw keeps the original AggregateException and its stack, so
                    // callers receive exactly what Task.Wait raised, not a new exception.
                    throw;
                }
            }
            return _asyncTask.Result;
        }
        #endregion

        #region IDisposable Implementation
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing the task here assumes it has already finished, because Task.Dispose throws
        /// while the task is still running. The _disposed flag makes later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!_disposed) {
                // Dispose of the task, the task controls the result
                if (_asyncTask != null) _asyncTask.Dispose();
                _cancellationTokenSource.Dispose();
                _completeEvent.Close();
            }

            _disposed = true;
        }
        #endregion
    }

    #region AppSettingsConstants
    public static class AppSettingsConstants {
        internal const string DataDirectoryName = "RSM";

        internal const string ClusterConfigurationFileExtension = ".rsmcc";
        internal const string QueuesFileName = "queues.rsmq";
        internal const string GlobalSettingsFileName = "settings.rsm";

        internal const string JobsWatcherPeriodMs = "JobsWatcherPeriodMs";
        internal const string LogWatcherPeriodMs = "LogWatcherPeriodMs";
        internal const string AsyncResultPollingTimeoutMs = "AsyncResultPollingTimeoutMs";
        internal const string ForceRemoting = "ForceRemoting";
        internal const string CompressionThresholdMb = "CompressionThresholdMb";
        internal const string FinishedJobHistoryCleanupTimeSpan = "FinishedJobHistoryCleanupTimeSpan";
        internal const string FailedJobHistoryCleanupTimeSpan = "FailedJobHistoryCleanupTimeSpan";
        internal const string CancelJobHistoryCleanupTimeSpan = "CancelJobHistoryCleanupTimeSpan";
        internal const string GlobalPropertiesReloadDelay = "GlobalPropertiesReloadDelay";
        internal const string CatchAllStatusExceptions = "CatchAllStatusExceptions";
        internal const string DefaultPortalConfigurationNamePrefix = "DefaultPortalConfigurationNamePrefix";
        internal const string DefaultXmlRpcConfigurationNamePrefix = "DefaultXmlRpcConfigurationNamePrefix";
        internal const string DefaultA365ConfigurationNamePrefix = "DefaultA365ConfigurationNamePrefix";
        internal const string JobHistoryMemoryCaching = "EnableJobHistoryMemoryCache";
        internal const string JobHistoryProxyPortCaching = "EnableJobHistoryProxyPortCaching";

        public const string ConfigurationDirectorySetting = "ConfigurationDirectory";
        public const string ConfigurationDirectoryOverrideVariable = "MELMEDEX_RSM_CONFIGURATION_DIR";
        public const string JobHistoryDirectorySetting = "JobHistoryDirectory";
        public const string JobHistoryDirectoryOverrideVariable = "MELMEDEX_RSM_JOBHISTORY_DIR";

        private static string _configurationDirectory = null;

        public static string ConfigurationDirectory {
            get {
                lock (LockObject) {
                    if (string.IsNullOrEmpty(_configurationDirectory)) {
                        // The resolved path is cached even when it does not exist and cannot be
                        // created; such a path falls back to the default below on each read.
                        _configurationDirectory = GetConfigurationDirectoryByVersion(
                            GlobalProperties.GetAppSetting<string>(ConfigurationDirectorySetting),new VersionInfo().VersionString);
                        // Test whether this is a directory we can write to
                        if (Directory.Exists(_configurationDirectory) ||
                            FileUtilities.TryCreateDirectory(_configurationDirectory)) {
                            return _configurationDirectory;
                        }
                    }
                    // A cached directory that later goes missing, for example an offline share,
                    // falls back to the default on every read. The cache keeps the original path
                    // so it is used again once it reappears.
                    if (!Directory.Exists(_configurationDirectory)) {
                        var defaultConfigurationDirectory = DefaultConfigurationDirectory;
                        LogService.Log(LogLevel.Warn,
                            "Configuration Directory {0} was not found or offline.",
                            _configurationDirectory);
                        LogService.Log(LogLevel.Warn, "Using default location {0}",
                            defaultConfigurationDirectory);
                        return defaultConfigurationDirectory;
                    }
                }
                // This line is reached only when _configurationDirectory is non-empty and the
                // directory exists.
                return _configurationDirectory;
            }
        }

        public static string DefaultConfigurationDirectory {
            get { return DefaultStorageDirectory(new VersionInfo().VersionString); }
        }

        private static string _jobHistoryDirectory = null;
        public static string JobHistoryDirectory {
            get {
                lock (LockObject) {
                    if (string.IsNullOrEmpty(_jobHistoryDirectory)) {
                        // Unlike ConfigurationDirectory, this path is never checked for existence
                        // or write access, and it stays cached even if the directory disappears.
                        _jobHistoryDirectory = GetJobHistoryDirectoryByVersion(
                            GlobalProperties.GetAppSetting<string>(
                                JobHistoryDirectorySetting), new VersionInfo().VersionString);
                    }
                }
                return _jobHistoryDirectory;
            }
        }

        public static string DefaultJobHistoryDirectory {
            get { return DefaultStorageDirectory(new VersionInfo().VersionString); }
        }

        private static readonly object LockObject = new object();

        /// <summary>
        /// This is the assembly file's last write time on disk, so copying or touching the file
        /// changes the value.
        /// </summary>
        internal static DateTime BuildDate {
            get {
                Assembly assembly = Assembly.GetExecutingAssembly();
                return File.GetLastWriteTime(assembly.Location);
            }
        }

        internal static Version Version {
            get {
                return ApplicationConfiguration.VersionInfo.Version;
            }
        }
        
        public static string DefaultStorageDirectory(string version) {
            return Path.Combine(
                ApplicationConfiguration.WriteableDataDirectoryPathByVersion(version),
                DataDirectoryName); 
        }

        public static string GetConfigurationDirectoryByVersion(string appSettingValue, string version) {
            return GetVersionDependentDirectory(appSettingValue, ConfigurationDirectoryOverrideVariable, version);
        }
        
        public static string GetJobHistoryDirectoryByVersion(string appSettingValue, string version) {
            return GetVersionDependentDirectory(appSettingValue, JobHistoryDirectoryOverrideVariable, version);
        }

        private static string GetVersionDependentDirectory(string appSettingValue, string overrideVariableName, string versionString) {
            // Allow override via environment variable
            string envValue = Environment.GetEnvironmentVariable(overrideVariableName);
            // An environment variable that is set but empty does not override the app setting.
            // Both being empty selects the default location.
            var value = string.IsNullOrEmpty(envValue) ? appSettingValue : envValue;
            if (!string.IsNullOrEmpty(value)) {
                // The version-specific product subdirectory and the data directory name are
                // appended to both the override and the setting. A value of C:\X becomes
                // C:\X\<product path>\RSM, never just C:\X.
                string expanded = Path.Combine(value, ApplicationConfiguration.ProductSubdirectoriesByVersion(versionString),
                    DataDirectoryName);
                // Expansion runs after the Combine, so %VARS% inside the override or the setting
                // are resolved here.
                return PathHelper.ExpandEnvironmentVariables(expanded, true);
            }

            return DefaultStorageDirectory(versionString);
        }

    }

    #endregion



    /// <summary>
    /// This class represents a cluster configuration
    /// </summary>
    [Serializable]
    public class ClusterDefinition : AbstractXmlSerializer {
        #region Member Variables and Construction/Destruction
        private string _name;
        private string _submitHost;
        private ClusterType _clusterType;
        private string _customKeyword;
        private FileTransferOption _fileTransferOption;
        private string _remoteAccount;
        private bool _useExternalProtocol;
        private CommandPlatform _submitHostPlatform;
        private bool _readOnly;

        /// <summary>
        /// The Name setter checks ReadOnly, which is still false on a new object, so it cannot
        /// throw.
        /// </summary>
        public ClusterDefinition(string name) {
            // This shouldn't throw - this is a new object so readonly should be false
            ReadOnly = false;
            Name = name;
            _submitHostPlatform = CommandPlatform.Any;
        }

        public ClusterDefinition(string name, string submitHost, ClusterType type, string keyword,
            FileTransferOption fileTransferOption, bool useExternalProtocol,
            CommandPlatform submitHostPlatform) {
            Name = name;
            SubmitHost = submitHost;
            // In this constructor the platform is assigned after SubmitHost, so a local-machine
            // host still ends up with the current platform.
            ClusterType = type;
            CustomKeyword = keyword;
            FileTransferOption = fileTransferOption;
            UseExternalProtocol = useExternalProtocol;
            SubmitHostPlatform = submitHostPlatform;
        }

        /// <summary>
        /// The clone copies the read-only flag as well. A clone of a locked definition stays locked
        /// until MakeEditable is called.
        /// </summary>
        protected ClusterDefinition(ClusterDefinition clusterConfigurationToClone) {
            _name = clusterConfigurationToClone._name;
            _submitHost = clusterConfigurationToClone._submitHost;
            _clusterType = clusterConfigurationToClone._clusterType;
            _customKeyword = clusterConfigurationToClone._customKeyword;
            _fileTransferOption = clusterConfigurationToClone._fileTransferOption;
            _remoteAccount = clusterConfigurationToClone._remoteAccount;
            _useExternalProtocol = clusterConfigurationToClone._useExternalProtocol;
            _submitHostPlatform = clusterConfigurationToClone._submitHostPlatform;
            // This copies fields directly and skips the setters, so the localhost platform
            // adjustment does not run again on the clone.
            _readOnly = clusterConfigurationToClone._readOnly; 
         }

        public bool ReadOnly {
            get { return _readOnly; }
            set {
                // Already readonly. Can't permit set to false, because
                // set to true is allowed multiple times
                if (_readOnly && !value)
                    throw new ReadOnlyException(Message.Format("Configuration cannot be made editable."));
                _readOnly = value;
            }
        }

        /// <summary>
        /// Make the object editable. This method should only be called
        /// internally after a clone is created. 
        /// </summary>
        internal void MakeEditable() {
            // This bypasses the one-way rule enforced by the ReadOnly setter.
            _readOnly = false;
        }

        #endregion

        #region Property Accessors
        /// <summary>
        /// Gets or sets the name of the cluster
        /// </summary>
        public string Name {
            get { return _name; }
            set {
                if (ReadOnly) throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
                _name = value;
            }
        }

        /// <summary>
        /// Helper that returns true if the command is for a Linux platform. This
        /// is not the same as the remote platform - RemoteLinux is not Linux for this purpose
        /// </summary>
        public bool IsLinux {
            get {
                // The platform is Any after the single-argument constructor until SubmitHost or
                // SubmitHostPlatform fixes it, so reading IsLinux before then throws.
                if (SubmitHostPlatform == CommandPlatform.Any)
                    throw new InvalidOperationException("SubmitHostPlatform is unknown");
                return SubmitHostPlatform == CommandPlatform.PlatformLinux;
            }
            set {
                SubmitHostPlatform = value ? CommandPlatform.PlatformLinux : CommandPlatform.PlatformWindows;
            }
        }

        public CommandPlatform SubmitHostPlatform {
            get { return _submitHostPlatform; }
            set {
                if (ReadOnly) throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));

                // Because the submit host can be changed (explicitly or implicitly) determine the platform here.
                // This code is duplicated in the SubmitHost so we never end up with an illegal local platform
                if (!NetworkUtilities.IsLocalhost(_submitHost) && NetworkUtilities.IsLocalMachine(_submitHost)) {
                    // use the correct platform based on what it really is
                    _submitHostPlatform = PlatformHelper.CurrentCommandPlatform;
                    if (_submitHostPlatform != value) {
                        LogService.Log(LogLevel.Warn, Message.Format("Attempted to override local platform"));
                    }
                    return;
                }
                _submitHostPlatform = value;
            }
        }

        /// <summary>
        /// Helper that returns true if the command is for a Linux platform or Linux remote platform
        /// </summary>
        public bool IsMixedPlatform {
            get {
                // Any is neither Linux nor Windows, so an unset platform is never reported as
                // mixed.
                return ((_submitHostPlatform == CommandPlatform.PlatformLinux) && Environment.OSVersion.Platform != PlatformID.Unix) ||
                    ((_submitHostPlatform == CommandPlatform.PlatformWindows) && Environment.OSVersion.Platform == PlatformID.Unix);

            }
        }

        /// <summary>
        /// Gets or sets the submit host
        /// </summary>
        public string SubmitHost {
            get { return _submitHost; }
            set {
                if (ReadOnly) throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
                _submitHost = value;
                // Because the submit host can change, force the platform here
                if (!NetworkUtilities.IsLocalhost(_submitHost) && NetworkUtilities.IsLocalMachine(_submitHost)) {
                    _submitHostPlatform = PlatformHelper.CurrentCommandPlatform;
                }
            }
        }


        /// <summary>
        /// Gets or sets the cluster type, e.g. LSF, PBS or something else
        /// </summary>
        public ClusterType ClusterType {
            get { return _clusterType; }
            set {
                if (ReadOnly) throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
                _clusterType = value;
            }
        }

        /// <summary>
        /// Gets or sets the custom keyword
        /// </summary>
        public string CustomKeyword {
            get { return _customKeyword; }
            set {
                if (ReadOnly) throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
                _customKeyword = value;
            }
        }

        /// <summary>
        /// Gets or sets the file transfer option
        /// </summary>
        public FileTransferOption FileTransferOption {
            get { return _fileTransferOption; }
            set {
                if (ReadOnly) throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
                _fileTransferOption = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of an account used for single user cluster submission
        /// </summary>
        public string RemoteAccount {
            get { return _remoteAccount; }
            set {
                if (ReadOnly) throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
                _remoteAccount = value;
            }
        }

        /// <summary>
        /// Gets or sets whether to use an external protocol
        /// </summary>
        public bool UseExternalProtocol {
            get { return _useExternalProtocol; }
            set {
                if (ReadOnly) throw new ReadOnlyException(Message.Format("Configuration is ReadOnly"));
                _useExternalProtocol = value;
            }
        }
        #endregion

        #region Implementation of AbstractXmlSerializer
        protected override string TopLevelXmlTag {
            // This tag is never read, because both serialization overrides below throw.
            get { return "NotUsed"; }
        }

        public override void FromTopLevelXmlNode(XmlNode xmlNode) {
            throw new NotSupportedException("XML deserialization is not supported for cluster definitions.");
        }

        public override void ToXmlWriter(XmlTextWriter xml) {
            throw new NotSupportedException("XML serialization is not supported for cluster definitions.");
        }
        #endregion

    }
}
