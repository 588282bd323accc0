using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Cryptography;
using System.Threading;
using Melmedex.Rsm.JobManagement.Core;
using Melmedex.Rsm.Utilities.Remoting;
using Melmedex.Rsm.StorageManagement;
using Melmedex.Rsm.UPUtilities;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.UPHost
{
    internal class Program
    {
        private static int port = 0;
        private static string _primaryAccount;

        static MemoryMappedFile _portFile = null;
        static string _portFileName = null;

        static int _xmlRpcApiPort = 0; // optional

        static MemoryMappedFile _alternatePortFile = null;
        static string _alternatePortFileName = null;

        private static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += ExceptionHandling.UnhandledExceptionHandler;

            var errors = false;

            try
            {
                ProcessArgs(args);
            }
            catch (Exception ex)
            {
                PrintException("Exception processing command line arguments", ex);
                errors = true;
            }

            if (errors)
            {
                PrintUsage();
                return;
            }

            StartServiceLog(_primaryAccount);

            var timeout = TimeSpan.FromMinutes(ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.Get<double>("IdleTimeoutMinutes"));
            ProcessActivityTracker.IdleTimeout = timeout;
            LogService.Log(LogLevel.Info, "Proxy Idle Timeout: {0}", timeout.ToString("g", CultureInfo.CurrentCulture));

            try
            {
                port = ConfigureRemotingTcp(port);
                LogService.Log(LogLevel.Info, "     Port: {0}", port);
            }
            catch (Exception ex)
            {
                PrintException("UserProxy remoting configuration failed: ", ex);
                return;
            }

            try
            {
                LogService.Log(LogLevel.Info, "     Port: {0}", port);

                // make the connection string to this UserProxy (contains "USER=user1")
                _portFileName = UserProxyHelper.MakePortFileName(_primaryAccount, IdentityHelper.CurrentIdentity);
                _portFile = MemoryMappedFileWrapper.CreatePortAndPidFile(_portFileName, port);
                if (_portFile == null)
                {
                    throw new NullReferenceException("MemoryMappedFile not created.");
                }

                LogService.Log(LogLevel.Info, "Created MemoryMappedFile named {0}", _portFileName);

                /*
                 * If process received Elevated permissions 
                 * Create another memeory mapped file that contains current user id.
                 */

                /*
                 * This mainly happens when HPC jobs are being submitted 
                 * So it is required to have user identity and permission in memory mapped file
                 * Without it proxy fails to start
                 */

                if (IdentityHelper.CurrentIdentity != IdentityHelper.AlternateCurrentIdentity)
                {
                    // make the connection string to this UserProxy (contains "USER=user1")
                    _alternatePortFileName = UserProxyHelper.MakePortFileName(_primaryAccount, IdentityHelper.AlternateCurrentIdentity);
                    _alternatePortFile = MemoryMappedFileWrapper.CreatePortAndPidFile(_alternatePortFileName, port);
                    if (_alternatePortFile == null)
                    {
                        throw new NullReferenceException("Alternate MemoryMappedFile not created.");
                    }

                    LogService.Log(LogLevel.Info, "Created Alternate MemoryMappedFile named {0}", _alternatePortFileName);
                }

            }
            catch (Exception ex)
            {
                PrintException("UserProxy MemoryMappedFile creation failed: ", ex);
                return;
            }

            // get the proxy and controller services from the remoting channel
            bool failed = false;
            HostController hostController = null;
            UserProxy proxy = null;
            try
            {
                var address = string.Format("tcp://localhost:{0}/UserProxy", port);

                proxy = Activator.GetObject(typeof(UserProxy), address) as UserProxy;
                if (proxy == null)
                {
                    LogService.Log(LogLevel.Error, "UserProxy object creation failed");
                    failed = true;
                }
                else
                {
                    // just touch the object proxy to ensure object is registered
                    var processId = proxy.ProcessId;
                }

                address = string.Format("tcp://localhost:{0}/HostController", port);

                hostController = Activator.GetObject(typeof(HostController), address) as HostController;

                if (hostController == null)
                {
                    LogService.Log(LogLevel.Error, "HostController object creation failed");
                    failed = true;
                }
                else
                {
                    hostController.Port = port;
                }
            }
            catch (Exception ex)
            {
                PrintException("Exception starting UserProxy", ex);
                failed = true;
            }

            // begin listening for service requests
            // If there was an error above, skip this call to Run.
            try
            {
                if (!failed)
                {
                    hostController.StartXmlRpcListener(_xmlRpcApiPort);
                    hostController.Run();
                    // Run disconnects the remoted singleton, and Mono does not make a new one for the next
                    // call as .NET does; the listener is a static of HostController, so a local instance stops it.
                    new HostController().StopXmlRpcListener();
                }
            }
            finally
            {
                // delete the MemoryMappedFile when done listening (service has been stopped)
                MemoryMappedFileWrapper.Delete(_portFileName, _portFile);
                if (_alternatePortFile != null)
                {
                    MemoryMappedFileWrapper.Delete(_alternatePortFileName, _alternatePortFile);
                }
            }

            LogService.Log(LogLevel.Info, "Good Bye");
        }

        private static void StartServiceLog(string primaryAccount)
        {
            // get the current process ID
            var pid = ProcessHelper.GetCurrentProcessID();

            var userName = IdentityHelper.FileNameValidForm(IdentityHelper.CurrentIdentity);

            var userPart = (userName == primaryAccount) ? string.Format("rsm_{0}_", userName) : string.Format("rsm_{0}_{1}_", userName, _primaryAccount);
            var pidPart = "_" + pid;

            // start logging
            if (!ServiceLogHelper.StartServiceLog("UserProxy", userPart, pidPart))
            {
                ServiceLogHelper.RedirectLoggingToConsole();
            }
            if (ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.TryGet("LogDebugMessages", true))
            {
                LogService.LogLevel = LogLevel.Debug;
            }
            LogService.Log(LogLevel.Info, "UserProxy started as {0} on {1}", userName, Dns.GetHostName());
            if (PlatformHelper.IsOnMono)
            {
                LogService.Log(LogLevel.Debug, "Running on Mono");
            }
            LogService.Log(LogLevel.Info, "UserProxy started");
            LogService.Log(LogLevel.Info, "     Version {0} [{1}]",
                      ApplicationConfiguration.VersionInfo.Version.ToString(),
                      BuildDate.ToString("f")); // long date and short time
            LogService.Log(LogLevel.Info, "     User: {0}", userName);
            LogService.Log(LogLevel.Info, "     PID: {0}", pid);
        }


        private static int ConfigureRemotingTcp(int port)
        {
            // if a port range is defined then we need to check the following:
            //     1) overridden the port argument with an available port in the defined range
            //     2) use a named mutex to prevent other processes from using the same port
            string portRange = ApplicationConfiguration.AppSettingsConfiguration.UserProxySettings.Get<string>("PortRange");
            var parsedPortRange = NetworkHelper.ParsePortRange(portRange);
            if (parsedPortRange[0] == 0)
            {
                // use default port number
                return ConfigureRemotingTCPChannel(port);
            }

            // user has defined a port range
            LogService.Log(LogLevel.Info, "Port range defined: {0}-{1}", parsedPortRange[0], parsedPortRange[1]);
            if (port != 0)
            {
                LogService.Log(LogLevel.Info, "Ignoring -port {0} argument", port);
            }

            bool newMutex;
            var portMutex = MutexFactory.CreateMutex(true, "UserProxyPortSelection", out newMutex);
            try
            {
                if (!newMutex)
                {
                    // if did not create the mutex then wait for creator to release it
                    portMutex.WaitOne();
                }

                // search for a port that is currently not used
                var availablePort = NetworkHelper.FindAvailablePort(parsedPortRange[0], parsedPortRange[1]);

                // configure remoting while holding mutex in order to prevent a race condition on the same port
                // NOTE: This is critical for remoting as it verifies that no other processes are listening on a port before starting up
                port = ConfigureRemotingTCPChannel(availablePort);
            }
            finally
            {
                portMutex.ReleaseMutex();
                portMutex.Dispose();
            }

            return port;
        }

        private static int ConfigureRemotingTCPChannel(int port)
        {
            int currentPortNumber = RemotingUtilities.ConfigureRemotingTcp(port, "UPHost");
            // If hpc scheduler is either ibm or lsf than this needs user privileges as they perform operations as job user
            // So it creates instance of this process under user credentials.
            // There is a possibility that filesystem process is being performed under the user account that belongs to a different user group and user
            // As a result of that remotting is unable to create instance and throws serialization /marshaling error
            // This is why showing the error details to the client is important because often customers ask this question.

            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                // Enable the RSM Client to display server error details.
                RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
            }

            RemotingUtilities.RegisterSingletonServiceObject<HostController>("HostController");
            RemotingUtilities.RegisterSingletonServiceObject<UserProxy>("UserProxy");

            // register services that are not exposed by the UserProxy that have fixed object names
            RemotingUtilities.RegisterActivatedServiceObject<JobSubmitter>("JobManagementService");
            RemotingUtilities.RegisterActivatedServiceObject<JobStatusGetter>("JobManagementService");
            RemotingUtilities.RegisterActivatedServiceObject<JobInquirer>("JobManagementService");
            RemotingUtilities.RegisterActivatedServiceObject<JobStopper>("JobManagementService");
            RemotingUtilities.RegisterActivatedServiceObject<JobFinalizer>("JobManagementService");
            RemotingUtilities.RegisterActivatedServiceObject<JobReleaser>("JobManagementService");
            RemotingUtilities.RegisterActivatedServiceObject<ClusterOperationRunner>("JobManagementService");
            RemotingUtilities.RegisterActivatedServiceObject<TransferServer2>("JobManagementService");
            RemotingUtilities.RegisterActivatedServiceObject<ProxyVerifier>("JobManagementService");

            return currentPortNumber;
        }

        private static DateTime BuildDate
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                var file = new FileInfo(assembly.Location);
                return file.LastWriteTime;
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("\nUsage: MisaLix.UPHost.exe [-port port] [-primary account] [-xmlrpc port]");
            Console.WriteLine("   Where:");
            Console.WriteLine("      -port port: Remoting port, ignored when UserProxy/PortRange is set.");
            Console.WriteLine("      -primary account: Primary account, default the current user.");
            Console.WriteLine("      -xmlrpc port: Also serve the XML-RPC API on this port.");
        }

        private static void PrintException(string message, Exception ex)
        {
            LogService.Log(LogLevel.Error, message);
            LogService.Log(LogLevel.Error, ex.Message);
        }

        private static void ProcessArgs(string[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("-port"))
                {
                    int.TryParse(args[++i], out port);
                    continue;
                }
                if (args[i].Equals("-primary"))
                {
                    _primaryAccount = args[++i];
                }

                if (args[i].Equals("-xmlrpc"))
                {
                    // optional
                    int.TryParse(args[++i], out _xmlRpcApiPort);
                }
            }
            if (string.IsNullOrEmpty(_primaryAccount))
            {
                _primaryAccount = IdentityHelper.FileNameValidForm(IdentityHelper.CurrentIdentity);
            }
        }
    }
}
