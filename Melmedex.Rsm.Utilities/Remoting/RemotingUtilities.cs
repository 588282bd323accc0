using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.AccessControl;
using System.Threading;
using Melmedex.Rsm.GeneralUtilities;
using MisaLix.ExternalLibraryWrapper;
using Melmedex.Utilities;

namespace Melmedex.Rsm.Utilities.Remoting
{
    public static class RemotingUtilities
    {
        #region Fields and defaults
        private static readonly int _connectionRetries;
        private static readonly int _pingServerTimeout;
        private static readonly int _pingServerMaxRetries;
        private static readonly bool _useLegacyGetRemoteObject;
        private static readonly bool _useLegacyActivateRemoteObject;
        private static readonly Dictionary<string, object> _remoteObjectsCache = new Dictionary<string, object>();
        private static readonly object _cachelock = new object();
        private static int _dynamicPort = 49512;

        private static int _remotingCallCount;

        private const bool DefaultGetRemoteScriptHostForcedValue = false;
        private const bool DefaultGetRemoteJobDispatcherForcedValue = false;
        #endregion Fields and defaults

        #region static constructor

        static RemotingUtilities()
        {
            _connectionRetries = ApplicationConfiguration.AppSettingsConfiguration.GlobalSettings.TryGet("RemotingConnectionRetries", 2);
            _pingServerTimeout = ApplicationConfiguration.AppSettingsConfiguration.GlobalSettings.Get<int>("PingServerTimeout");
            _pingServerMaxRetries = ApplicationConfiguration.AppSettingsConfiguration.GlobalSettings.Get<int>("PingServerMaxRetries");
            _useLegacyGetRemoteObject = ApplicationConfiguration.AppSettingsConfiguration.GlobalSettings.Get<bool>("UseLegacyGetRemoteObject");
            _useLegacyActivateRemoteObject = ApplicationConfiguration.AppSettingsConfiguration.GlobalSettings.Get<bool>("UseLegacyActivateRemoteObject");
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Registers the <paramref name="objectName"/> to a singleton service <typeparamref name="T"/> on the remote object host.
        /// </summary>
        /// <typeparam name="T">Type of the object to register</typeparam>
        /// <param name="objectName">Name to register the object under</param>
        public static void RegisterSingletonServiceObject<T>(string objectName)
        {
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(T), objectName, WellKnownObjectMode.Singleton);
        }

        /// <summary>
        /// Registers a Type for activation as a service on a server.
        /// </summary>
        /// <typeparam name="T">The Type to activate</typeparam>
        /// <param name="appName">The name of the application under which it will be registered.</param>
        public static void RegisterActivatedServiceObject<T>(string appName)
        {
            if (string.IsNullOrEmpty(RemotingConfiguration.ApplicationName))
            {
                RemotingConfiguration.ApplicationName = appName;
            }
            else if (RemotingConfiguration.ApplicationName != appName)
            {
                throw new InvalidOperationException("Only one ApplicationName per server is allowed.");
            }

            RemotingConfiguration.RegisterActivatedServiceType(typeof(T));
        }

        /// <summary>
        /// Configures the remoting tcp channel on the given port.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="channelName">Name to assign to channel</param>
        /// <returns></returns>
        public static int ConfigureRemotingTcp(int port, string channelName)
        {
            bool isSecure = ApplicationConfiguration.AppSettingsConfiguration.GlobalSettings.TryGet("RemotingSecureAttribute", false);

            if (PlatformHelper.IsOnMono)
            {
                isSecure = false;
            }

            var channelSinkProperties = new Hashtable
            {
                { "port", port},
                { "secure", isSecure},
                { "name", channelName },
            };

            string machineName;
            if (ApplicationConfiguration.AppSettingsConfiguration.GlobalSettings.TryGet("RemotingMachineNameAttribute", out machineName) &&
                !string.IsNullOrEmpty(machineName))
            {
                channelSinkProperties.Add("machineName", machineName);
            }

            var formatter = new BinaryServerFormatterSinkProvider();
            formatter.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;
            var tcpChannel = new TcpChannel(channelSinkProperties, null, formatter);
            ChannelServices.RegisterChannel(tcpChannel, isSecure);
            var csd = tcpChannel.ChannelData as ChannelDataStore;
            var uri = new Uri(csd.ChannelUris[0]);
            return uri.Port;
        }


        /// <summary>
        /// Stops the launcher.
        /// </summary>
        /// <param name="serverWithSpecifier">The server with specifier.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">serverWithSpecifier</exception>
        public static HostStopResult StopLauncher(string serverWithSpecifier)
        {
            if (string.IsNullOrEmpty(serverWithSpecifier))
            {
                throw new ArgumentNullException("serverWithSpecifier");
            }

            int port;
            string server;
            ParseServerWithPort(serverWithSpecifier, out server, out port);
            if (port == 0)
            {
                port = ApplicationConfiguration.AppSettingsConfiguration.LauncherServiceSettings.Get<int>("Port");
            }

            return StopHost(server, port);
        }

        private static void ThrowIfNotReached(object remoteObject, string serviceName, string machine, int port, Exception innerException, bool logErrors)
        {
            if (remoteObject == null)
            {
                if (logErrors && innerException != null)
                {
                    LogService.Log(LogLevel.ERROR,
                                   Locale.SystemMessage.Format("{0} while activating object on {1}:{2}",
                                                  innerException.GetType(), machine,
                                                  port));
                    LogService.Log(LogLevel.ERROR, Diagnostics.FullExceptionTrace(innerException));
                }

                throw new RemotingException(Locale.Message.Format("Remote service {0} at {1}:{2} not reached.", serviceName, machine, port), innerException);
            }
        }

        /// <summary>
        /// Stops the host.
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <param name="port">The port.</param>
        /// <returns></returns>
        public static HostStopResult StopHost(string machineName, int port)
        {
            try
            {
                LogService.Log(LogLevel.INFO, "StopHost, machineName={0}, port={1}", machineName, port);
                var hostController = GetRemoteObject<IHostController>(machineName, port, true);
                if (hostController == null)
                {
                    return HostStopResult.NotRunning;
                }
                else
                {
                    string thisIdentity = IdentityHelper.CurrentIdentity;
                    string owner = hostController.Owner;

                    // Check if current identity is the same as owner of controller to stop, or the system admin
                    if (!owner.Equals(thisIdentity) && !IdentityHelper.IsCallerSystemAdministrator())
                    {
                        LogService.Log(LogLevel.ERROR, "Not stopping host. User {0} is not owner and not system admins.", thisIdentity);
                        return HostStopResult.NotAllowed;
                    }

                    hostController.Stop();
                }
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.ERROR, "Exception stopping host: {0}", ex.Message);
                return HostStopResult.Exception;
            }

            return HostStopResult.Success;
        }

        /// <summary>
        /// Gets the remote host.
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <param name="port">The port.</param>
        /// <param name="logErrors">Whether to log errors</param>
        /// <returns></returns>
        public static IHostController GetRemoteHost(string machineName, int port, bool logErrors = true)
        {
            return TryGetRemoteObject<IHostController>(machineName, port, logErrors, 1);
        }

        /// <summary>
        /// Runs the RSM password app.
        /// </summary>
        /// <param name="dispatcher">The job dispatcher for which the password app should display.</param>
        /// <returns>The <see cref="Process"/>.</returns>
        public static Process RunPasswordApp(string dispatcher)
        {
            var info = new ProcessStartInfo();
            info.FileName = Path.Combine(PathHelper.RSMBinDirectory, "MisaLix.Password.exe");
            info.Arguments = string.Format("-m \"{0}\" -o \"{1}\"",
                                           (dispatcher ?? string.Empty).Replace("\"", string.Empty),
                                           (IdentityHelper.CurrentIdentity ?? string.Empty).Replace("\"", string.Empty));
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return ProcessHelper.StartUsingWorkbenchScript(info);
            }
            else
            {
                return ProcessHelper.Start(info);
            }
        }

        /// <summary>
        /// Registers a mutex for a given process to pass a state to other users in the same userScope.
        /// </summary>
        /// <param name="appName">Name of the application.</param>
        /// <returns></returns>
        public static Mutex RegisterProcess(string appName)
        {
            if (!PlatformHelper.IsOnMono || Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return null;
            }

            return new Mutex(true, appName);
        }

        /// <summary>
        /// Determines whether the process with name <paramref name="appName">is running</paramref> on the user scope.
        /// </summary>
        /// <param name="appName">Name of the application.</param>
        /// <param name="userScope">The user scope.</param>
        /// <returns></returns>
        public static bool IsProcessRunning(string appName, string userScope)
        {
            bool isRunning = false;
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                isRunning = ProcessHelper.IsMonoProcessRunning(appName, userScope);
            }
            else if (!PlatformHelper.IsOnMono)
            {
                try
                {
                    var processes = ProcessHelper.GetRsmProcessByName(appName);
                    if (processes != null && processes.Length > 0)
                    {
                        isRunning = true;
                    }
                }
                catch (Exception ex)
                {
                    LogService.Log(LogLevel.ERROR, "IsProcessRunning Exception: {0}", ex.Message);
                }
            }
            else
            {
                try
                {
                    Mutex mtx = Mutex.OpenExisting(appName, MutexRights.FullControl);
                    mtx.Close();
                    isRunning = true;
                }
                catch (Exception ex)
                {
                    LogService.Log(LogLevel.ERROR, "IsProcessRunning Exception: {0}", ex.Message);
                }
            }

            return isRunning;
        }

        /// <summary>
        /// Pings the remote host with a timeout. Does not pass if the remote host is not accessible
        /// </summary>
        /// <param name="hostNameOrIpAddress">Host name or IP address</param>
        /// <param name="port">Port</param>
        /// <param name="timeout">Timeout</param>
        /// <returns></returns>
        public static bool IsPortInUse_old(string hostNameOrIpAddress, int port, TimeSpan timeout)
        {
            bool isPortInUse = false;
            Socket socket = null;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                IAsyncResult connectionResult = socket.BeginConnect(hostNameOrIpAddress, port, null, null);
                if (connectionResult.AsyncWaitHandle.WaitOne(timeout))
                {
                    socket.EndConnect(connectionResult);
                    if (socket.Connected)
                    {
                        isPortInUse = true;
                    }
                }
                else
                {
                    //Timeout, either there is no server running on port, or the server is busy or something else.
                    //But you should be aware that attempting to reconnect over and over again might just flood the server
                    socket.Close();
                    socket = null;
                }
                connectionResult.AsyncWaitHandle.Close();
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode != SocketError.ConnectionRefused)
                {
                    LogService.Log(LogLevel.ERROR, "IsPortInUse SocketException for {0}:{1}: {2}", hostNameOrIpAddress, port, ex.Message);
                }
            }
            catch (ArgumentException ex)
            {
                LogService.Log(LogLevel.ERROR, "IsPortInUse ArgumentException for {0}:{1}: {2}", hostNameOrIpAddress, port, ex.Message);
            }
            finally
            {
                // need to disconnect before closing, mainly for mono. if not, OS doesn't release the socket, blocks the port for new connections later
                if (socket != null)
                {
                    if (socket.Connected)
                    {
                        socket.Disconnect(false);
                    }
                    socket.Close();
                }
            }

            return isPortInUse;
        }

        #endregion

        #region Private methods



        /// <summary>
        /// Try to get remote object up to connectionRetries times.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="machineName"></param>
        /// <param name="port"></param>
        /// <param name="showErrors"></param>
        /// <returns></returns>
        private static T TryGetRemoteObject<T>(string machineName, int port, bool showErrors) where T: class
        {
            return TryGetRemoteObject<T>(machineName, port, showErrors, _connectionRetries);
        }

        /// <summary>
        /// Try to get remote object up to specified number of times.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="machineName"></param>
        /// <param name="port"></param>
        /// <param name="showErrors"></param>
        /// <param name="numberOfRetries">Number of times to retry connection if not successful.</param>
        /// <returns></returns>
        private static T TryGetRemoteObject<T>(string machineName, int port, bool showErrors, int numberOfRetries) where T: class
        {
            return TryGetRemoteObject<T>(machineName, port, showErrors, numberOfRetries, false);
        }

        private static T TryGetRemoteObject<T>(string machineName, int port, bool showErrors, int numberOfRetries, bool forced) where T : class
        {
            if (_useLegacyGetRemoteObject)
            {
                return TryGetRemoteObjectLegacy<T>(machineName, port, showErrors, numberOfRetries);
            } 
            
            return Optimizer.RemotingOptimizer.GetRemoteObjectWithRetries<T>(machineName, port, numberOfRetries, showErrors, forced, true);
        }

        /// <summary>
        /// Try to get remote object up to specified number of times.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="machineName"></param>
        /// <param name="port"></param>
        /// <param name="showErrors"></param>
        /// <param name="numberOfRetries">Number of times to retry connection if not successful.</param>
        /// <returns></returns>
        private static T TryGetRemoteObjectLegacy<T>(string machineName, int port,  bool showErrors, int numberOfRetries) where T : class
        {
            int retries = 0;
            object remoteObject = null;
            bool showErrorsLastIteration = false;
            while (retries < numberOfRetries)
            {
                retries++;
                if (retries + 1 == numberOfRetries) // second last iteration : show connection status
                {
                    showErrorsLastIteration = showErrors;
                }

                remoteObject = GetRemoteObjectLegacy<T>(machineName, port, showErrorsLastIteration, true);
                if (remoteObject != null)
                {
                    break;
                }

                Thread.Sleep(1000);
            }

            return remoteObject as T;
        }

        /// <summary>
        /// Returns a remoting object with type <typeparamref name="T"/> running
        /// on the given machine and port.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="server"></param>
        /// <param name="port"></param>
        /// <param name="showErrors">Show errors if connecting fails.</param>
        /// <returns></returns>
        public static T GetRemoteObject<T>(string server, int port, bool showErrors)
            where T : class
        {
            return GetRemoteObject<T>(server, port, showErrors, true);
        }

        /// <summary>
        /// Returns a remoting object with type <typeparamref name="T"/> running
        /// on the given machine and port.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="server"></param>
        /// <param name="port"></param>
        /// <param name="showErrors">Show errors if connecting fails.</param>
        /// <param name="useCache"></param>
        /// <returns></returns>
        public static T GetRemoteObject<T>(string server, int port, bool showErrors, bool useCache) where T : class
        {
            return GetRemoteObject<T>(server, port, showErrors, useCache, false);
        }

        /// <summary>
        /// Returns a remoting object with type <typeparamref name="T"/> running
        /// on the given machine and port.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="server"></param>
        /// <param name="port"></param>
        /// <param name="showErrors">Show errors if connecting fails.</param>
        /// <param name="useCache"></param>
        /// <param name="forced">Whether to force getting remote object, and not use dontReconnect shortcut</param>
        /// <returns></returns>
        public static T GetRemoteObject<T>(string server, int port, bool showErrors, bool useCache, bool forced) where T : class
        {
            if (_useLegacyGetRemoteObject)
            {
                return GetRemoteObjectLegacy<T>(server, port, showErrors, useCache);
            }

            return Optimizer.RemotingOptimizer.GetRemoteObject<T>(server, port, showErrors, forced, useCache);
        }

        /// <summary>
        /// Returns a remoting object with type <typeparamref name="T"/> running
        /// on the given machine and port.
        /// </summary>
        /// <typeparam name="T">Type of object to retrieve</typeparam>
        /// <param name="server">Machine to get object from</param>
        /// <param name="port">Port to get object from</param>
        /// <param name="showErrors">Show dialog with errors to user if getting remote object fails.</param>
        /// <param name="useCache">Allow remote objects objects to be re-used when queried with the same argumnents</param>
        /// <returns>The object if successful, or null if unsuccessful</returns>
        public static T GetRemoteObjectLegacy<T>(string server, int port, bool showErrors, bool useCache) where T : class
        {
            string url = ToTypeUrl<T>(server, port);

            object remoteObject = null;
            if (useCache)
            {
                lock (_cachelock)
                {
                    if (_remoteObjectsCache.TryGetValue(url, out remoteObject))
                    {
                        if (remoteObject != null)
                        {
                            try
                            {
                                AsyncFunc.Invoke<object>(ValidateStandardRemoteObject<T>, remoteObject, TimeSpan.FromSeconds(10));
                                return remoteObject as T;
                            }
                            catch
                            {
                                // there is a problem with the cachedObject. we'll retry it.
                                _remoteObjectsCache.Remove(url);
                            }
                        }
                        else
                        {
                            _remoteObjectsCache.Remove(url);
                        }
                    }

                    if (!PreGetRemoteObjectCheckPassed(server, port))
                    {
                        return null;
                    }

                    remoteObject = GetRemoteObject<T>(url, showErrors);
                    if (remoteObject != null)
                    {
                        _remoteObjectsCache[url] = remoteObject;
                    }

                    return remoteObject as T;
                }
            }

            if (!PreGetRemoteObjectCheckPassed(server, port))
            {
                return null;
            }

            return GetRemoteObject<T>(url, showErrors);
        }

        internal static T GetRemoteObject<T>(string url, bool showErrors) where T : class
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            _remotingCallCount++;

            try
            {
                T remoteCall = Activator.GetObject(typeof(T), url) as T;
                if (remoteCall == null)
                {
                    throw new Exception(string.Format("Could not connect to url {0}", url));
                }

                // will throw if unsuccessfull
                AsyncFunc.Invoke<object>(ValidateStandardRemoteObject<T>, remoteCall, TimeSpan.FromSeconds(10));

                return remoteCall;
            }
            catch (TimeoutException)
            {
                LogService.Log(LogLevel.ERROR, "Timeout validating remoting interface at " + url);
                return null;
            }
            catch (SocketException ex)
            {
                if (showErrors)
                {
                    LogService.Log(LogLevel.ERROR, "Couldn't connect to remote object at " + url);
                    LogService.Log(LogLevel.ERROR, "SocketException:" + ex.Message);
                    LogService.Log(LogLevel.ERROR, ex.StackTrace);
                }
                return null;
            }
            catch (Exception ex)
            {
                if (showErrors)
                {
                    LogService.Log(LogLevel.ERROR, "Couldn't connect to remote object at " + url);
                    LogService.Log(LogLevel.ERROR, ex.GetType() + ":" + ex.Message);
                    LogService.Log(LogLevel.ERROR, ex.StackTrace);
                }
                return null;
            }
        }


        /// <summary>
        /// Validate that the remote object is working
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="remoteObject"></param>
        public static void ValidateStandardRemoteObject<T>(object remoteObject)
        {
            Type type = typeof(T);
            if (type == typeof(IHostController))
            {
                var host = remoteObject as IHostController;
                if (host == null)
                {
                    throw new NullReferenceException("Could not cast remote object to " + type);
                }

                var t = host.Type; // this will throw exception if the object is not connected
            }
            else if (type == typeof(IValidatableObject))
            {
                var validatableObject = remoteObject as IValidatableObject;
                if (validatableObject == null)
                {
                    throw new NullReferenceException("Could not cast remote object to " + type);
                }

                int response = validatableObject.ValidateByReturningNumber(1);
                if (response != 1)
                {
                    throw new ArgumentException("Could not validate remote object");
                }
            }
            else
            {
                throw new NotSupportedException("The given remote type is not supported!");
            }
        }

        /// <summary>
        /// Parses the server with port.
        /// </summary>
        /// <param name="serverWithSpecifier">The server with specifier.</param>
        /// <param name="server">The server.</param>
        /// <param name="port">The port.</param>
        public static void ParseServerWithPort(string serverWithSpecifier, out string server, out int port)
        {
            port = 0;
            server = serverWithSpecifier;

            if (string.IsNullOrEmpty(serverWithSpecifier))
            {
                return;
            }

            int indexOfPortDivider = serverWithSpecifier.LastIndexOf(':');
            if (indexOfPortDivider != -1)
            {
                int resultPort;
                if (int.TryParse(serverWithSpecifier.Substring(indexOfPortDivider + 1), out resultPort))
                {
                    port = resultPort;
                }

                server = serverWithSpecifier.Substring(0, indexOfPortDivider);
            }
        }

        /// <summary>
        /// Gets the available local port.
        /// </summary>
        /// <returns>available local port</returns>
        public static int GetAvailableLocalPort()
        {
            // start with a random port
            Random random = new Random();
            _dynamicPort = random.Next(49512, 65535);

            bool isAvailable;
            // loop to find available dynamic local port
            do
            {
                isAvailable = true;

                // Evaluate current system tcpip network connections
                IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                TcpConnectionInformation[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();

                foreach (int usedPort in tcpConnInfoArray.Select(c => c.LocalEndPoint.Port).Concat(ipGlobalProperties.GetActiveTcpListeners().Select(l => l.Port)))
                {
                    if (usedPort == _dynamicPort)
                    {
                        if (_dynamicPort >= 65535)
                        {
                            _dynamicPort = 49512;
                        }
                        else
                        {
                            ++_dynamicPort;
                        }

                        isAvailable = false;
                        break;
                    }
                }
            } while (!isAvailable);

            return _dynamicPort++;
        }

        private static T GetRemoteObjectFromAutoStartableProcess<T>(string machineName, int port, bool autoStart, bool showErrors, bool forced, string globalMutexLockName, Action startProcessFunction) where T : class
        {
            // local function to shorten code but reaching into enclosing scope is no performance issue
            T GetRemoteObjectLocal()
            {
                return GetRemoteObject<T>(machineName, port, showErrors, true, forced);
            }
            
            bool isLocal = NetworkUtilities.IsLocalMachine(machineName);
            if (autoStart && isLocal)
            {
                T remoteObject = GetRemoteObjectLocal();
                if (remoteObject != null)
                {
                    return remoteObject;
                }

                IMutex globalMutex = MutexFactory.CreateMutex(true, globalMutexLockName, out var newlyCreated);
                try
                {
                    if (!newlyCreated)
                    {
                        globalMutex.WaitOne();
                    }

                    try
                    {
                        var retryGet = GetRemoteObjectLocal();
                        if (retryGet != null)
                        {
                            return retryGet;
                        }

                        startProcessFunction();

                        return TryGetRemoteObject<T>(machineName, port, showErrors, 2, true);
                    }
                    finally
                    {
                        globalMutex.ReleaseMutex();
                    }
                }
                finally
                {
                    globalMutex?.Dispose();
                }
            }

            return TryGetRemoteObject<T>(machineName, port, showErrors, 2, forced);
        }

        /// <summary>
        /// Convert remoting interface to machine and port to a URL that can be used to 
        /// activate a remote object of this interface.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="server"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public static string ToTypeUrl<T>(string server, int port)
        {
            Type type = typeof(T);

            if (type == typeof(IHostController))
            {
                return string.Format("tcp://{0}:{1}/HostController", server, port);
            }
            else
            {
                throw new NotSupportedException("The given remote type is not supported!");
            }
        }



        private static bool PreGetRemoteObjectCheckPassed(string server, int port)
        {
            bool isLocalMachine = NetworkUtilities.IsLocalMachine(server);

            if (!isLocalMachine)
            {
                // ping the remote machine
                bool remoteMachineReached = PingHelper.PingMachine(server, _pingServerTimeout, _pingServerMaxRetries);

                if (!remoteMachineReached)
                {
                    // can't contact machine
                    return false;
                }
            }

            var portInUse = NetworkHelper.IsPortInUse(server, port);
            if (!portInUse)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Activate a remote object with calling the constructor of the object. Don't forget
        /// to register the object with this name on the remote process!. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serviceName"></param>
        /// <param name="args"></param>
        /// <param name="machine"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public static T ActivateRemoteObject<T>(string serviceName, object[] args, string machine, int port) where T: class, IOptimizedRemotingObject
        {
            return ActivateRemoteObject<T>(serviceName, args, machine, port, true);
        }

        /// <summary>
        /// Activate a remote object with calling the constructor of the object. Don't forget
        /// to register the object with this name on the remote process!. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serviceName"></param>
        /// <param name="args"></param>
        /// <param name="machine"></param>
        /// <param name="port"></param>
        /// <param name="logErrors"></param>
        /// <returns></returns>
        public static T ActivateRemoteObject<T>(string serviceName, object[] args, string machine, int port, bool logErrors) where T: class, IOptimizedRemotingObject
        {
            if (string.IsNullOrEmpty(machine))
            {
                throw new ArgumentNullException("machine");
            }
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new ArgumentNullException("serviceName");
            }
            if (port == 0)
            {
                throw new ArgumentException("port number cannot be zero");
            }

            T remoteObject = default(T);
            try
            {
                remoteObject = _useLegacyActivateRemoteObject?
                                    ActivateRemoteObjectLegacy<T>(serviceName, args, machine, port, logErrors)
                                    : Optimizer.RemotingOptimizer.ActivateRemoteObject<T>(machine, port, serviceName, args, logErrors);            
            }
            catch (Exception ex)
            {
                ThrowIfNotReached(remoteObject, serviceName, machine, port, ex, logErrors);
            }
            
            ThrowIfNotReached(remoteObject, serviceName, machine, port, null, logErrors);

            return remoteObject;
        }

        private static T ActivateRemoteObjectLegacy<T>(string serviceName, object[] args, string machine, int port) 
        {
            return ActivateRemoteObjectLegacy<T>(serviceName, args, machine, port, true);
        }

        private static T ActivateRemoteObjectLegacy<T>(string serviceName, object[] args, string machine, int port, bool logErrors) 
        {
            string uri = string.Format(CultureInfo.InvariantCulture, "tcp://{0}:{1}/{2}", machine, port, serviceName);
            try
            {
                return (T)Activator.CreateInstance(typeof(T), args, new object[] { new UrlAttribute(uri) });
            }
            catch (Exception ex)
            {
                if (logErrors)
                {
                    LogService.Log(LogLevel.ERROR, string.Format(CultureInfo.InvariantCulture, "Exception activating remote {0}.{1}: {2}", serviceName, typeof(T), ex.Message));
                    LogService.Log(LogLevel.ERROR, Diagnostics.FullExceptionTrace(ex));
                }

                throw;
            }
        }
        #endregion
    }
}
