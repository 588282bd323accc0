/*
 * Implements the console "config" command, which lists, deletes and creates cluster configurations
 * and the RSM queues that refer to them. ProcessOperationArgs reads only the operator in the
 * second argument and sets one of three flags. ExecuteOperation then dispatches on that flag and,
 * for create, on the third argument, to a helper that parses the remaining arguments itself.
 * Create and delete helpers work through ConfigurationManager or ConfigurationTools, then print
 * the result through the same listing helpers the list operator uses. Most bad arguments end in an
 * exception rather than a return code, while help requests print usage and return 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data;

namespace Melmedex.Rsm.RsmConsole
{
    /// <summary>
    /// Console operation behind the "config" keyword; Args[0] is the command word, Args[1] the
    /// operator and everything after it belongs to the chosen operator.
    /// </summary>
    internal class ConfigCommands : AbstractConsoleOperation
    {
        #region Private data

        /// <summary>
        /// Exactly one of these three flags is set by ProcessOperationArgs, and ExecuteOperation
        /// tests them in the order list, delete, create.
        /// </summary>
        private bool _isCreate;
        private bool _isDelete;
        private bool _isList;

        #endregion

        #region Public interface

        public ConfigCommands(String[] args)
            : base(args)
        {
        }

        #endregion

        #region Public interface via AbstractConsoleOperation

        /// <summary>
        /// Validates only the operator; the options that follow are parsed later by the helper that
        /// ExecuteOperation picks, so a bad option is reported only at execution time.
        /// </summary>
        protected override void ProcessOperationArgs()
        {
            // The operator is matched without regard to case, so "List" and "LIST" both select
            // listing.
            if (Args[1].ToLowerInvariant() == "create")
            {
                _isCreate = true;
            }
            else if (Args[1].ToLower() == "list")
            {
                _isList = true;
            }
            else if (Args[1].ToLower() == "delete")
            {
                _isDelete = true;
            }
            else
            {
                // Any other operator stops the command here, before ExecuteOperation runs.
                throw new ArgumentException(SystemMessage.Format("Unknown operation: {0}", Args[1]));
            }
        }

        protected override void PrintOperationUsage()
        {
            Console.WriteLine("    config {operator} [options] [arguments]");
            Console.WriteLine("      where operator:");

            Console.WriteLine("\n         list: For listing configuration");
            Console.WriteLine("             where arguments:");
            Console.WriteLine("                 -cc configuration_name: list options for single cluster configuration.");
            AddArchUsage();

            Console.WriteLine("\n         delete: For deleting configurations and queues");
            Console.WriteLine("             where arguments:");
            Console.WriteLine("                 -clusterconfig|-cc name: delete a cluster configuration.");
            Console.WriteLine("                 -rsmqueue|-rq name: delete an RSM queue.");

            Console.WriteLine("\n         create: For creating configurations");
            Console.WriteLine("             where option:");

            Console.WriteLine("\n                 default: Equivalent to 'config create ARC -name localhost -rq Local'.");
            Console.WriteLine("                 ARC|LSF|PBS|TORQUE|SGE|UGE|MSHPC|PORTAL: Creates a configuration for specified cluster type.");
            Console.WriteLine("                   where arguments:");
            Console.WriteLine("                      [-name|-n name]: Configuration name. Defaults to cluster type option.");
            Console.WriteLine("                      [-rsmQueue|-rq name]: RSM queue name. Defaults to same as cluster queue.");
            Console.WriteLine("                      [-clusterQueue|-cq name]: Cluster queue name. Required except ARC and MSHPC.");
            Console.WriteLine("                      [-submitHost|-sh machine]: Submit host or Portal URL (e.g. http://portal:8080). Defaults to localhost.  ");
            Console.WriteLine("                      [-sshAccount|-ssh account]: Account to use on remote SSH submit host. Password-less SSH required.");
            Console.WriteLine("                      -platform|-p win|lin: Submit host platform. Always required.");
            Console.WriteLine("                      [-transferType|-tt NO|RSM|OS|SCP]: NO-copy is default. RSM is internal socket-based transfer mechansism. ");
            Console.WriteLine("                            For OS copy (operating system), staging directory must be visible to client.  SCP copy only allowed with -sshAccount.");
            Console.WriteLine("                      [-stagingDir|-sd path]: Staging directory. This will be a UNC path on Windows clients. Empty for no-copy configuration.");
            Console.WriteLine("                      [-stagingMapDirs|-sdmap path;path;...]: Path used to convert client visible path to submit host path (e.g. convert UNC path to Linux path.");
            Console.WriteLine("                            Multiple paths only supported for no-copy configuration when converting Windows client UNC to Linux path.");
            Console.WriteLine("                      [-localScratch|-ls path]: Local scratch path. Leave empty to run job in staging directory.");
            Console.WriteLine("                      [-scratchUnc|-su path] (Windows only): UNC share path of -localScratch path not including '\\\\machine\\' portion.");
            Console.WriteLine("                      [-peSmp|-ps name] (UGE|SGE only): Default will be 'pe_smp' if not specified.");
            Console.WriteLine("                      [-peMpi|-pm name] (UGE|SGE only): Default will be 'pe_mpi' if not specified.");
            Console.WriteLine("                      [-noCleanup|-nc] (with -stagingDir): Skip cleanup of staging directory.");

            Console.WriteLine("\n                 queue: Create a configured queue.");
            Console.WriteLine("                     where arguments:");
            Console.WriteLine("                       -name|-n name: Configured queue name.");
            Console.WriteLine("                       -clusterConfig|-cc name: Cluster configuration name.");
            Console.WriteLine("                       -clusterQueue|-cq  name: Cluster queue name.");

            // Interactive creation and copying are advertised only when development functionality
            // is enabled, although ExecuteOperation dispatches to them either way.
            if (ApplicationConfiguration.EnableDevelopmentFunctionality)
            {
                Console.WriteLine("\n                 int[eractive]: Will be prompted for configuration options.");

                Console.WriteLine("\n                 copy: Copies configuration from source location to current location setting.");
                Console.WriteLine("                     where arguments:");
                Console.WriteLine("                       -source directoryPath: directory of configuration files to copy");
            }
        }

        protected override Int32 ExecuteOperation()
        {
            // List and delete need no further keyword, so they are handled before the create
            // branch inspects Args[2].
            if (_isList)
            {
                return ExecuteListConfiguration();
            }
            if (_isDelete)
            {
                return ExecuteDeleteConfiguration();
            }

            if (_isCreate)
            {
                // "config create" with nothing after it prints usage and returns 1 instead of
                // throwing.
                if (Args.Length <= 2)
                {
                    PrintOperationUsage();
                    return 1;
                }

                // The keyword is compared in lower case, but the original Args[2] text is kept and
                // passed on below so it can become the default configuration name.
                string keyword = Args[2].ToLowerInvariant();
                if (keyword == "-h" || keyword == "-?")
                {
                    PrintOperationUsage();
                    return 1;
                }

                if (keyword == "default") { return ExecuteCreateDefaultConfiguration(); }
                if (keyword == "queue") { return ExecuteCreateConfiguredQueue(); }
                // Any keyword that begins with "int" selects interactive creation, so both "int"
                // and "interactive" work.
                if (keyword.StartsWith("int")) { return ExecuteCreateInteractive(); }

                if (keyword == "copy")
                {
                    // Copy expects exactly "config create copy -source path", five arguments in
                    // all, with "-source" matched case-sensitively and the directory checked
                    // before anything is read.
                    if (Args.Length != 5)
                        throw new ArgumentException("Missing '-source path' arguments");
                    if (Args[3] != "-source")
                        throw new ArgumentException("Unknown argument " + Args[3]);
                    if (!Directory.Exists(Args[4]))
                        throw new ArgumentException("Source directory does not exist: " + Args[4]);

                    return ExecuteCopyConfiguration(Args[4]);
                }

                // Two keywords need explicit mapping because their names are not ClusterType
                // member names: "mshpc" becomes MSCC and "uge" is treated as SGE.
                ClusterType type;
                switch (keyword)
                {
                    case "mshpc": type = ClusterType.MSCC; break;
                    case "uge": type = ClusterType.SGE; break;
                    // Every other keyword is parsed case-insensitively as a ClusterType name;
                    // Enum.Parse throws ArgumentException for a name that is not a member.
                    default: type = (ClusterType)Enum.Parse(typeof(ClusterType), Args[2], true); break;
                }

                return ExecuteCreateFullConfiguration(Args[2], type);
            }
            else
            {
                throw new InvalidOperationException("Unknown operation.");
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Guards an option that takes a value: the value must exist at index i + 1 and must not
        /// start with "-". For example, with args "config create ARC -n", i is 3, Count is 4, so 4
        /// &lt;= 4 throws; "-n -p" also throws because "-p" looks like another option.
        /// </summary>
        private static void CheckArgs(IList<string> args, int i, string message)
        {
            if (args.Count <= (i + 1) || args[i + 1].StartsWith("-"))
                throw new ArgumentException(message);
        }

        /// <summary>
        /// Loads the configuration found in sourcePath and saves it to
        /// ConfigurationManager.StorageDirectory, the location currently configured for storage.
        /// </summary>
        private static Int32 ExecuteCopyConfiguration(string sourcePath)
        {
            Console.WriteLine(SystemMessage.Format("Copying configuration from {0}", sourcePath));
            ConfigurationManager cm = new ConfigurationManager(sourcePath);
            cm.Save();
            Console.WriteLine(SystemMessage.Format("Saved configuration to {0}", ConfigurationManager.StorageDirectory));
            return 1;
        }

        /// <summary>
        /// Get service interface
        /// </summary>
        private static IConfigurationServicesAdvanced GetConfigurationServicesBasedOnArch(TargetArchitecture arch)
        {
            // Each supported TargetArchitecture maps to one factory method; any other value,
            // Portal included, throws NotSupportedException.
            if (arch == TargetArchitecture.Native)
            {
                return ConfigurationServicesAdvanced.CreateNative() as IConfigurationServicesAdvanced;
            }

            if (arch == TargetArchitecture.XmlRpc)
            {
                return ConfigurationServicesAdvanced.CreateXmlRpcLocalhostDefault() as IConfigurationServicesAdvanced;
            }

            if (arch == TargetArchitecture.XmlRpcInProc)
            {
                return ConfigurationServicesAdvanced.CreateXmlRpcInProcess() as IConfigurationServicesAdvanced;
            }

            throw new NotSupportedException();
        }

        private Int32 ExecuteListConfiguration()
        {
            // A null result means "-h" was given, which prints usage and returns 1.
            Tuple<string, TargetArchitecture> processedArgs = ProcessListArguments(Args);
            if (processedArgs == null)
            {
                PrintOperationUsage();
                return 1;
            }

            // The raw setting is read only for display; an empty value is shown as "default" next
            // to the directory it actually resolves to.
            string cdirName = GlobalProperties.GetAppSetting<string>("ConfigurationDirectory");
            if (String.IsNullOrEmpty(cdirName))
            {
                cdirName = "default";
            }

            Console.WriteLine(SystemMessage.Format("ConfigurationDirectory setting \"{0}\" resolves to {1}", cdirName, ConfigurationManager.StorageDirectory));
            // With no -cc, all configurations are listed for the chosen architecture; with -cc,
            // ListOneConfiguration always reads through the Native architecture and any -arch
            // value is not used.
            if (string.IsNullOrEmpty(processedArgs.Item1))
            {
                return ListAllConfigurations(processedArgs.Item2);
            }
            return ListOneConfiguration(processedArgs.Item1);
        }

        /// <summary>
        /// Returns the optional -cc name and the architecture, defaulting to Native. Option names
        /// are matched case-sensitively here, unlike the create and delete helpers. For example,
        /// "config list -arch xmlrpc" yields (null, XmlRpc) because the architecture value itself
        /// is parsed ignoring case.
        /// </summary>
        private static Tuple<string, TargetArchitecture> ProcessListArguments(IList<string> args)
        {
            // Plain "config list" has no options, so all configurations are listed with the Native
            // architecture.
            if (args.Count == 2) { return new Tuple<string, TargetArchitecture>(null, TargetArchitecture.Native); }

            string ccName = null;
            TargetArchitecture arch = TargetArchitecture.Native;

            for (int i = 2; i < args.Count; ++i)
            {
                if (args[i].Equals("-cc"))
                {
                    // Checks that a value follows the option; unlike CheckArgs, a following token
                    // starting with "-" is accepted as the name.
                    if (i + 1 == args.Count) 
                    { 
                        throw new ArgumentException("Cluster configuration name not specified with -cc option"); 
                    }

                    ccName = args[++i];
                }

                else if (args[i].Equals("-arch"))
                {
                    if (i + 1 == args.Count) 
                    { 
                        throw new ArgumentException("Architecture not specified with -arch option"); 
                    }

                    arch = (TargetArchitecture)Enum.Parse(typeof(TargetArchitecture), args[++i], true);
                    // Portal parses as a valid architecture but is rejected here because listing
                    // it needs arguments this command does not take.
                    if (arch == TargetArchitecture.Portal)
                    {
                        throw new NotImplementedException("Portal not implemented.  Need more arguments.");
                    }
                }

                else if (args[i].Equals("-h")) 
                { 
                    // Help stops parsing at once, even when earlier options were valid.
                    return null; 
                }

                else 
                { 
                    throw new ArgumentException(SystemMessage.Format("Unknown option {0}", args[i])); 
                }
            }

            // Return the ccName if -cc was specified, and the architecture
            return new Tuple<string, TargetArchitecture>(ccName, arch);
        }

        /// <summary>
        /// Prints every configured queue, or with a non-null ccName only those whose cluster
        /// configuration name matches ignoring case. The return value is not used by any caller in
        /// this class.
        /// </summary>
        private static Int32 ListQueues(string ccName, TargetArchitecture arch)
        {
            Console.WriteLine();
            IConfigurationServices cs = GetConfigurationServicesBasedOnArch(arch);
            var queues = cs.GetConfiguredQueues(false);

            Console.WriteLine(SystemMessage.Format("Queues: "));
            foreach (var queue in queues)
            {
                if (String.IsNullOrEmpty(ccName) || ccName.Equals(queue.ClusterConfigurationName, StringComparison.OrdinalIgnoreCase))
                {
                    // Each line shows the RSM queue name, then its cluster configuration and
                    // cluster queue in brackets.
                    Console.WriteLine("    {0} [{1}, {2}]", queue.Name, queue.ClusterConfigurationName, queue.QueueName);
                }
            }
            return 1;
        }

        private static Int32 ListOneConfiguration(string ccName)
        {
            Console.WriteLine();
            Console.WriteLine(SystemMessage.Format("Showing single configuration {0}", ccName));

            // Queues are printed first, then the configuration details below them.
            ListQueues(ccName, TargetArchitecture.Native);

            ConfigurationManager cm = new ConfigurationManager();
            ClusterConfiguration cc;
            // A missing configuration is reported on the console but still returns 0.
            if (!cm.TryGetConfiguration(ccName, out cc))
            {
                Console.WriteLine(SystemMessage.Format("Cluster configuration not found"));
                return 0;
            }

            Console.WriteLine();
            Console.WriteLine(cc.ToString());
            return 0;
        }

        private static Int32 ListAllConfigurations(TargetArchitecture arch)
        {
            Console.WriteLine();
            // The architecture line is printed only in development mode.
            if (ApplicationConfiguration.EnableDevelopmentFunctionality)
            {
                Console.WriteLine(SystemMessage.Format("Architecture: {0}", arch.ToString()));
            }

            ListQueues(null, arch);

            // Configuration names come from the same architecture as the queue list printed just
            // above, so both halves describe one service.
            IConfigurationServices cs = GetConfigurationServicesBasedOnArch(arch);
            var ccNames = cs.GetAllClusterConfigurations(false);

            Console.WriteLine();
            Console.WriteLine(SystemMessage.Format("Configurations: "));
            foreach (string cc in ccNames)
            {
                Console.WriteLine("    {0}", cc);
            }

            return 0;
        }

        /// <summary>
        /// Creates the default local configuration, which the usage text describes as "config
        /// create ARC -name localhost -rq Local", and prints where it was written.
        /// </summary>
        private static Int32 ExecuteCreateDefaultConfiguration()
        {
            string path = ConfigurationTools.CreateDefaultLocalhostConfigurationInDefaultLocation(true);
            Console.WriteLine(SystemMessage.Format("Default Configuration created at : {0}", path));
            return 0;
        }

        /// <summary>
        /// Prompts for four values on the console and creates a localhost configuration from them.
        /// Console.ReadLine gives null at end of input, which the IsNullOrEmpty checks treat like
        /// an empty answer.
        /// </summary>
        private Int32 ExecuteCreateInteractive()
        {
            Console.WriteLine(SystemMessage.Format("Interactive Configuration Creation\n"));
            Console.Write(SystemMessage.Format("Cluster Configuration Name: "));
            string ccName = Console.ReadLine();
            if (String.IsNullOrEmpty(ccName)) { throw new ArgumentException("Name cannot be empty"); }

            Console.Write(SystemMessage.Format("Cluster Type ARC|LSF|PBS|TORQUE|SGE|MSHPC [default ARC]: "));
            string type = Console.ReadLine();
            // Only the exact text "MSHPC" maps to MSCC and an empty answer means ARC; any other
            // answer is parsed case-sensitively, so "LSF" works but "lsf" throws.
            var ct = (type == "MSHPC") ? ClusterType.MSCC :
                (String.IsNullOrEmpty(type)) ? ClusterType.ARC :
                    (ClusterType)Enum.Parse(typeof(ClusterType), type);

            Console.Write(SystemMessage.Format("Cluster Queue Name [default 'Default']: "));
            string cqName = Console.ReadLine();
            if (String.IsNullOrEmpty(cqName)) { cqName = "Default"; }

            Console.Write(SystemMessage.Format("Local Scratch Path [default no local scratch]: "));
            // An empty answer is passed through unchanged, meaning no local scratch.
            string localScratch = Console.ReadLine();

            string path = ConfigurationTools.CreateLocalhostConfigurationInDefaultLocation(ccName, ct, cqName, localScratch, true);
            Console.WriteLine(SystemMessage.Format("Configuration created at {0}", path));
            return ListOneConfiguration(ccName);
        }

        /// <summary>
        /// Removes a queue, a cluster configuration or both, then prints the remaining native
        /// configurations. Tokens other than the four recognised options are skipped without error.
        /// </summary>
        private Int32 ExecuteDeleteConfiguration()
        {
            string queueName = null;
            string ccName = null;

            for (int i = 2; i < Args.Length; ++i)
            {
                switch (Args[i].ToLowerInvariant())
                {
                    case "-clusterconfig":
                    case "-cc":
                        CheckArgs(Args, i, "Cluster Configuration not provided");
                        ccName = Args[++i];
                        break;

                    case "-rsmqueue":
                    case "-rq":
                        CheckArgs(Args, i, "Cluster Queue not provided");
                        queueName = Args[++i];
                        break;
                }
            }

            // At least one of -cc and -rq must name something to delete.
            if (String.IsNullOrEmpty(queueName) && String.IsNullOrEmpty(ccName))
            {
                throw new ArgumentException(SystemMessage.Format("One or more missing arguments."));
            }

            ConfigurationManager cm = new ConfigurationManager();

            if (!String.IsNullOrEmpty(queueName))
            {
                // The queue removal is written with SaveQueues before the configuration is
                // removed.
                cm.RemoveQueue(queueName);
                cm.SaveQueues();
            }

            if (!String.IsNullOrEmpty(ccName))
            {
                cm.RemoveConfiguration(ccName);
            }

            ListAllConfigurations(TargetArchitecture.Native);
            return 0;
        }

        /// <summary>
        /// Parses from index 3 because Args[2] is the "queue" keyword. All three of -name, -cc and
        /// -cq are required; tokens that are not recognised options are skipped.
        /// </summary>
        private Int32 ExecuteCreateConfiguredQueue()
        {
            string queueName = null;
            string clusterQueue = null;
            string ccName = null;

            for (int i = 3; i < Args.Length; ++i)
            {
                switch (Args[i].ToLowerInvariant())
                {
                    case "-n":
                    case "-name":
                        CheckArgs(Args, i, "Queue Name not provided");
                        queueName = Args[++i];
                        break;

                    case "-clusterconfig":
                    case "-cc":
                        CheckArgs(Args, i, "Cluster Configuration not provided");
                        ccName = Args[++i];
                        break;

                    case "-clusterqueue":
                    case "-cq":
                        CheckArgs(Args, i, "Cluster Queue not provided");
                        clusterQueue = Args[++i];
                        break;
                }
            }

            if (String.IsNullOrEmpty(queueName) || String.IsNullOrEmpty(ccName) || String.IsNullOrEmpty(clusterQueue))
            {
                throw new ArgumentException(SystemMessage.Format("One or more missing arguments."));
            }

            ConfigurationManager cm = new ConfigurationManager();

            cm.AddQueue(queueName, ccName, clusterQueue, true, true);
            cm.SaveQueues();

            Console.WriteLine(SystemMessage.Format("Queue created."));

            // After saving, only the queues of the named cluster configuration are printed.
            ListQueues(ccName, TargetArchitecture.Native);
            return 0;
        }

        /// <summary>
        /// Parses create options from index 3, applies defaults and cross-checks, then writes the
        /// configuration and its RSM queue. Unlike the queue and delete helpers, an unrecognised
        /// option throws. For example, "config create LSF -cq normal -p lin" gives name "LSF",
        /// cluster queue "normal", RSM queue "normal", transfer None and submit host "localhost".
        /// </summary>
        private Int32 ExecuteCreateFullConfiguration(string clusterTypeArg, ClusterType type)
        {
            FileTransferOption transferType = FileTransferOption.None;
            CommandPlatform platform = CommandPlatform.Unknown;

            string csName = null;
            string clusterQueue = null;
            string queueName = null;
            // The submit host defaults to localhost and can only become empty through an explicit
            // empty -sh value.
            string submitHost = "localhost";
            string stagingPath = null;
            List<string> stagingMappingPaths = new List<string>();
            string scratchPath = null;
            string scratchUnc = null;
            // Only SGE (also called UGE) gets default parallel environment names.
            string peSmp = (type == ClusterType.SGE) ? "pe_smp" : null;
            string peMpi = (type == ClusterType.SGE) ? "pe_mpi" : null;
            bool stagingDirCleanup = true;
            string sshAccount = null;

            // Options may repeat; a later value replaces an earlier one, except -sdmap, which
            // appends.
            for (int i = 3; i < Args.Length; ++i)
            {
                switch (Args[i].ToLowerInvariant())
                {
                    case "-n":
                    case "-name":
                        CheckArgs(Args, i, "Configuration Name not provided");
                        csName = Args[++i];
                        break;

                    case "-clusterqueue":
                    case "-cq":
                        CheckArgs(Args, i, "Cluster Queue not provided");
                        clusterQueue = Args[++i];
                        break;

                    case "-rsmqueue":
                    case "-rq":
                        CheckArgs(Args, i, "Queue Name not provided");
                        queueName = Args[++i];
                        break;

                    case "-submithost":
                    case "-sh":
                        CheckArgs(Args, i, "Submit host not provided");
                        submitHost = Args[++i];
                        break;

                    case "-transfertype":
                    case "-tt":
                        CheckArgs(Args, i, "Transfer type not provided");
                        string ttarg = Args[++i];
                        // Transfer type is matched ignoring case: NO, OS, RSM and SCP map to None,
                        // NativeOS, NativeRsm and External.
                        switch (ttarg.ToLowerInvariant())
                        {
                            case "no": transferType = FileTransferOption.None; break;
                            case "os": transferType = FileTransferOption.NativeOS; break;
                            case "rsm": transferType = FileTransferOption.NativeRsm; break;
                            case "scp": transferType = FileTransferOption.External; break;
                            default: throw new ArgumentException("Unknown transfer type.");
                        }
                        break;

                    case "-stagingdir":
                    case "-sd":
                        CheckArgs(Args, i, "Staging path not provided");
                        stagingPath = Args[++i];
                        break;

                    case "-stagingmapdirs":
                    case "-sdmap":
                        CheckArgs(Args, i, "Staging mappoing path(s) not provided");
                        string smarg = Args[++i];
                        // Mapping paths are split on ";" with empty entries dropped, so "a;;b;"
                        // gives two paths; a value made only of semicolons adds nothing.
                        string[] sms = smarg.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        if (sms.Length == 0) { continue; }
                        stagingMappingPaths.AddRange(sms);
                        break;

                    case "-localscratch":
                    case "-ls":
                        CheckArgs(Args, i, "Scratch path not provided");
                        scratchPath = Args[++i];
                        break;

                    case "-scratchunc":
                    case "-su":
                        // The cluster type is checked before the value, so a wrong type fails even
                        // when the value is missing.
                        if (type != ClusterType.MSCC && type != ClusterType.ARC)
                        {
                            throw new ArgumentException("-scratchUNC only used for ARC and MSHPC clusters.");
                        }
                        CheckArgs(Args, i, "Scratch UNC path not provided");
                        scratchUnc = Args[++i];
                        break;

                    case "-pesmp":
                    case "-ps":
                        if (type != ClusterType.SGE)
                        {
                            throw new ArgumentException("-peSmp only used for SGE/UGE clusters.");
                        }
                        CheckArgs(Args, i, "pe_smp name not provided");
                        peSmp = Args[++i];
                        break;

                    case "-pempi":
                    case "-pm":
                        if (type != ClusterType.SGE)
                        {
                            throw new ArgumentException("-peMpi only used for SGE/UGE clusters.");
                        }
                        CheckArgs(Args, i, "pe_mpi name not provided");
                        peMpi = Args[++i];
                        break;

                    case "-platform":
                    case "-p":
                        CheckArgs(Args, i, "platform specifier not provided");
                        string platformString = Args[++i];
                        // Unlike the other option values, the platform value is case-sensitive:
                        // only "win" and "lin" are accepted.
                        switch (platformString)
                        {
                            case "win": platform = CommandPlatform.Windows; break;
                            case "lin": platform = CommandPlatform.Linux; break;
                            default: throw new ArgumentException(SystemMessage.Format("Invalid platform specifier", platformString));
                        }
                        break;

                    // A flag with no value; it only turns off staging directory cleanup.
                    case "-nocleanup":
                    case "-nc":
                        stagingDirCleanup = false;
                        break;

                    case "-sshaccount":
                    case "-ssh":
                        CheckArgs(Args, i, "SSH account not provided");
                        sshAccount = Args[++i];
                        break;

                    default:
                        throw new ArgumentException(SystemMessage.Format("Unknown option {0}", Args[i]));
                }
            }

            if (String.IsNullOrEmpty(submitHost)) { throw new ArgumentException("Submit host not specified"); }

            if (String.IsNullOrEmpty(csName))
            {
                // With no -name, the configuration is named after the cluster type option, as typed.
                csName = clusterTypeArg;
            }

            // Cloud types (EKS and ABS) need only a name and a URL in -sh; they return here, so
            // the queue, platform and transfer checks below do not apply to them.
            if (IsCloudType(type))
            {
                if (!submitHost.StartsWith("http"))
                {
                    throw new ArgumentException("The cloud URL does not appear to be valid: " + submitHost);
                }

                ConfigurationTools.CreateCloudClusterConfiguration(csName, submitHost, type, true);
                return 0;
            }

            // ARC and MSHPC may omit the cluster queue and then get "local"; every other type must
            // supply one.
            if ((type != ClusterType.MSCC) && (type != ClusterType.ARC) && String.IsNullOrEmpty(clusterQueue))
            {
                throw new ArgumentException("Cluster Queue not provided");
            }

            // Every non-cloud type needs -p, which is checked only after the cluster queue rule.
            if (platform == CommandPlatform.Unknown)
            {
                throw new ArgumentException("Submit host platform required.");
            }

            // Reached with an empty queue only for ARC or MSHPC, which get the shared default
            // cluster queue name.
            if (String.IsNullOrEmpty(clusterQueue))
            {
                clusterQueue = ConfigurationTools.DefaultClusterQueueName;
            }

            // With no -rq, the RSM queue takes the cluster queue's name, e.g. "-cq normal" gives
            // RSM queue "normal".
            if (String.IsNullOrEmpty(queueName))
            {
                queueName = clusterQueue;
            }

            // Combined with the check below that forbids a staging path for no-copy, this allows
            // several mapping paths only when no staging directory is given.
            if (!String.IsNullOrEmpty(stagingPath) && (stagingMappingPaths.Count > 1))
            {
                throw new ArgumentException("Multiple mapping paths only allowed for no-copy configuration (i.e. client directory is usable as cluster staging directory).");
            }

            // SCP transfer needs an SSH account to copy with.
            if (String.IsNullOrEmpty(sshAccount) && (transferType == FileTransferOption.External))
            {
                throw new ArgumentException("Transfer type SCP but no SSH account provided.");
            }

            if ((transferType == FileTransferOption.None) && !String.IsNullOrEmpty(stagingPath))
            {
                throw new ArgumentException("Staging directory should not be defined for no-copy configuration.");
            }

            // No-copy over SSH needs exactly one mapping path, e.g. "-sdmap /mnt/share" passes
            // while "-sdmap a;b" or no -sdmap throws.
            if ((transferType == FileTransferOption.None) && !String.IsNullOrEmpty(sshAccount) && (stagingMappingPaths.Count != 1))
            {
                throw new ArgumentException("One and only one mapping directory required for SSH no-copy.");
            }

            string path = ConfigurationTools.CreateConfigurationAndQueue(csName, submitHost, platform, type, queueName, clusterQueue, sshAccount,
                transferType, stagingPath, stagingMappingPaths, scratchPath, scratchUnc, peSmp, peMpi, stagingDirCleanup, true);
            Console.WriteLine(SystemMessage.Format("Configuration created at {0}", path));
            // Prints the new configuration and its queues, and returns ListOneConfiguration's
            // result as the exit code.
            return ListOneConfiguration(csName);
        }

        /// <summary>
        /// EKS and ABS are the only types treated as cloud targets, which are configured by URL
        /// instead of a submit host and queue.
        /// </summary>
        private static bool IsCloudType(ClusterType type)
        {
            return (type == ClusterType.EKS) || (type == ClusterType.ABS);
        }

        #endregion
    }
}
