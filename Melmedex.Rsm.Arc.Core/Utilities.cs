using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Melmedex.Rsm.Arc.Core.Commands;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Databases;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.ProcessUtils;
using ExceptionExtension = Melmedex.Rsm.Utilities.ExceptionExtension;
using ProcessHelper = Melmedex.Rsm.Utilities.ProcessHelper;

namespace Melmedex.Rsm.Arc.Core
{
    /// <summary>
    /// Shared helpers for the Arc console tools and services. The static state here, the DNS cache,
    /// is kept for the life of the process.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Called with the bytes received so far, to decide whether a whole message has arrived and
        /// what to return for it.
        /// </summary>
        public delegate T IsMessageFinished<out T>(List<byte> inputData);

        #region Constants

        /// <summary>
        /// Winsock error code for a refused connection. The failure handlers use it to tell
        /// "service not reachable" apart from other socket errors.
        /// </summary>
        private const int WSAECONNREFUSED = 10061;

        public static readonly string CacheCredentialsName = "arccredentials";

        #region Arc Queue

        /// <summary>
        /// Column widths for the queue table, one for each header below. Both arrays must keep the
        /// same length and order.
        /// </summary>
        public static readonly int[] QueueFieldWidths = new int[]
        {20, 12, 10, 12, 12, 8, 26, 20};
        public static readonly string[] QueueFieldHeaders = new string[]
        {
            "Name", "Status", "Priority", "Start Time", "End Time", "Max Jobs", "Allowed Machines", "Allowed Users"
        };

        #endregion

        #region Arc Slave

        /// <summary>
        /// Column widths for the node table, matched by index to SlaveFieldHeaders.
        /// </summary>
        public static readonly int[] SlaveFieldWidths = new int[]
        {24, 24, 12, 12, 12, 12};
        public static readonly string[] SlaveFieldHeaders = new string[]
        {
            "Exec Node Name", "Associated Master", "Port", "Max Cores", "Max Memory", "Max Disk"
        };

        /// <summary>
        /// The top header row sits over the bottom one. The 60-wide first cell spans the name,
        /// master and Active columns (24 + 24 + 10 plus separators), and each 13-wide cell spans
        /// one Avail/Max pair (6 + 6 + 1).
        /// </summary>
        public static readonly int[] AdvancedSlaveFieldWidthsTop = new int[]
        { 60, 13, 13, 13 };
        public static readonly int[] AdvancedSlaveFieldWidthsBottom = new int[]
        { 24, 24, 10, 6, 6, 6, 6, 6, 6 };
        public static readonly string[] AdvancedSlaveFieldHeadersTop = new string[]
        {"", "Cores", "Memory", "DiskSpace"};
        public static readonly string[] AdvancedSlaveFieldHeadersBottom = new string[]
        {"Exec Node Name", "Associated Master", "Active", "Avail", "Max", "Avail", "Max", "Avail", "Max"};
        /// <summary>
        /// The same columns as the two-row layout, with the Cores, Memory and Disk group names
        /// folded into single headers.
        /// </summary>
        public static readonly string[] AdvancedSlaveFieldHeaders = new string[]
        {
            "Exec Node Name", "Associated Master", "Active", "Avail Cores", "Max Cores", "Avail Memory", "Max Memory",
            "Avail Disk", "Max Disk"
        };

        public static readonly int[] SlaveShortFieldWidths = new int[]
        {24, 12};
        public static readonly string[] SlaveShortFieldHeaders = new string[]
        {
            "Exec Node Name", "Max Cores"
        };

        #endregion

        public const int QueueFieldSeperationDistance = 1;
        public const int SlaveFieldSeperationDistance = 1;
        public const int AdvancedSlaveFieldSeperationDistance = 1;
        public const int SlaveShortFieldSeperationDistance = 1;

        #endregion

        #region Arc Queue Utility Methods

        /// <summary>
        /// Converts a colon-delimited list to a string list
        /// </summary>
        /// <param name="stringToConvert">The colon-delimited string to convert</param>
        /// <param name="valueIfEmpty">Empty list will be converted back to this value</param>
        /// <param name="forceLowerCase"></param>
        public static List<string> ColonDelimitedToList(string stringToConvert, string valueIfEmpty, bool forceLowerCase)
        {
            // The sentinel is checked before splitting, so a list holding only that literal word
            // always comes back empty. With forceLowerCase set, the match ignores case.
            if (stringToConvert.Trim().Equals(valueIfEmpty) ||
                (forceLowerCase && stringToConvert.Trim().ToLower().Equals(valueIfEmpty.ToLower())))
            {
                // Empty string list
                return new List<string>();
            }

            if (forceLowerCase)
            {
                // Lowercasing happens after the sentinel check, so the sentinel test itself still
                // sees the caller's casing first.
                stringToConvert = stringToConvert.ToLower();
            }

            // Empty pieces are dropped. For example, "A::B:" gives ["A", "B"], or ["a", "b"] when
            // forceLowerCase is set.
            return stringToConvert.Split(new[]
            {':'}, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Converts a string list to a colon-delimited string
        /// </summary>
        /// <param name="listToConvert">The list to convert to colon-delimited string</param>
        /// <param name="valueIfEmpty">Empty list will be converted to this value</param>
        public static string ListToColonDelimitedString(ReadOnlyCollection<string> listToConvert,
            string valueIfEmpty)
        {
            // This is the reverse of ColonDelimitedToList. An empty list turns into the sentinel,
            // not "".
            if (listToConvert.Count == 0)
            {
                return valueIfEmpty;
            }

            // For example, ["a", "b"] builds "a:b:" and the trailing colon is then trimmed to give
            // "a:b".
            var result = listToConvert.Aggregate(string.Empty, (current, entry) => current + entry + ":");
            return result.TrimEnd(':');
        }

        #endregion

        #region Arc Slave Utility Methods

        /// <summary>
        /// Check to see if a cached password exists
        /// </summary>
        /// <param name="pwDatabaseInteractor">The cache password database interactor</param>
        /// <param name="exitCode">The exitcode</param>
        /// <param name="printToConsoleOnError">Should it write to Console if error occurs?</param>
        /// <returns>true if password exists, otherwise false</returns>
        public static bool CheckForCachedPassword(IPasswordDatabaseInteractor pwDatabaseInteractor,
            out int exitCode, bool printToConsoleOnError)
        {
            // The exit code stays -1 when a password is found. It is set to 3 only when no entry
            // exists.
            exitCode = -1;
            if (pwDatabaseInteractor.GetPasswordEntry() == null)
            {
                if (printToConsoleOnError)
                {
                    Console.WriteLine("-----------------------");
                    Console.WriteLine(SystemMessage.Format(
                        "You must cache your password via {0} utility tool before submitting a job.", CacheCredentialsName));
                }
                exitCode = 3;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tries to Get password from the PasswordDatabase if it exists in the machine.
        /// </summary>
        /// <param name="pwDatabaseInteractor">gets passwordEntry from here</param>
        /// <param name="passwordEntry">holds the shared Arc Master password</param>
        /// <param name="exitcode">Exit code of parent method, to be passed into output parameter</param>
        /// <returns>whether the database interactor could retrieve the shared Arc Master password</returns>
        public static bool TryGetPasswordWhenNeeded(IPasswordDatabaseInteractor pwDatabaseInteractor,
            ref PasswordEntry passwordEntry, out int exitcode)
        {
            exitcode = 0;
            // The console message is suppressed here, because this method prints its own message
            // only when no fallback is found.
            if (!CheckForCachedPassword(pwDatabaseInteractor, out exitcode, false))
            {
                //  Determine if there is an Arc Master service that has already been configured for the current user
                if (ProcessHelper.ProcessesByNameAndUser("ArcMasterService.exe", null,
                    IdentityHelper.CurrentIdentity, false).Any())
                {
                    //  The Master is already running, so the passwrod isn't needed
                    passwordEntry = new PasswordEntry();
                    // A running master for this user means no real credentials are needed, so a
                    // placeholder entry stands in for the password.
                    passwordEntry.SetDummyEntry();
                }
    
                //  If this is still null, then the the user hasn't already been configured for
                //  the Master Service
                if (passwordEntry == null)
                {
                    // Reached only when nothing is cached, no master is running for the user, and
                    // the caller passed in no entry.
                    Console.WriteLine("-----------------------");
                    Console.WriteLine(SystemMessage.Format(
                        "You must cache your password via {0} utility tool before submitting a job.", CacheCredentialsName));

                    return false;
                }
            }
            else
            {
                //  A local password has been cached for the current user
                passwordEntry = pwDatabaseInteractor.GetPasswordEntry();
            }

            return true;
        }

        /// <summary>
        /// Writes a short info message explaining what a star in a Cores or Memory field means.
        /// </summary>
        public static void PrintNodeResourceStarInfo()
        {
            Console.WriteLine();
            Console.WriteLine(
                "    * Indicates that resources have not been set up.  Any resource request will be accepted.");
        }

        /// <summary>
        /// Expects name/value pairs split on ':' or ','. For example, "mem:4gb,disk:*" sets memory
        /// and disk. Only the first letter of a name counts, so "m..." means memory and "d..."
        /// means disk. Any other name makes the whole parse fail. A total left at -1 means no
        /// limit.
        /// </summary>
        public static bool TryParseResources(string arg, out DataUnits memoryUnit, out double totalMemory,
            out DataUnits diskUnit, out double totalDisk)
        {
            memoryUnit = DataUnits.MegaByte;
            totalMemory = -1;
            diskUnit = DataUnits.MegaByte;
            totalDisk = -1;

            var resources = arg.Split(new[] { ':', ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < resources.Length; i++)
            {
                if (i + 1 >= resources.Length)
                {
                    return false;
                }
                switch (resources[i].ToLower(CultureInfo.InvariantCulture).Trim().Substring(0, 1))
                {
                    case "m":
                        // The pre-increment takes the next token as the value, so the loop skips
                        // over it and the pair is consumed together.
                        if (!TryParseIndividualResource(resources[++i], memoryUnit, out memoryUnit, out totalMemory))
                        {
                            Console.WriteLine(SystemMessage.Format("Could not parse memory resource value: " + resources[i - 1] + " " + resources[i]));
                            return false;
                        }
                        break;
                    case "d":
                        if (!TryParseIndividualResource(resources[++i], diskUnit, out diskUnit, out totalDisk))
                        {
                            Console.WriteLine(SystemMessage.Format("Could not parse disk resource value: " + resources[i - 1] + " " + resources[i]));
                            return false;
                        }
                        break;
                    default:
                        return false;
                }
            }
            return true;
        }

        public static bool TryParseIndividualResource(string arg, DataUnits defaultUnit, out DataUnits unit,
            out double value)
        {
            // Unit indexes 5 down to 0 are tried, and the first abbreviation found in the text
            // wins. The text from its last occurrence onward is removed. For example, "512mb" with
            // MegaByte gives "512" and MegaByte, assuming MegaByte is among those indexes. With no
            // unit text, the caller's default unit is kept.
            var nextArg = arg.Trim().ToLowerInvariant();
            unit = defaultUnit;
            for (int u = 5; u >= 0; u--)
            {
                var enumUnit = (DataUnits)u;
                var abbreviatedUnit = GetAbbreviatedDataUnit(enumUnit).ToLowerInvariant();
                if (nextArg.LastIndexOf(abbreviatedUnit) != -1)
                {
                    nextArg = nextArg.Remove(nextArg.LastIndexOf(abbreviatedUnit));
                    unit = enumUnit;
                    break;
                }
            }
            if (!double.TryParse(nextArg, out value))
            {
                // "*" is the "not set up" marker and parses as -1, which matches the star shown by
                // PrintNodeResourceStarInfo.
                if (nextArg == "*")
                {
                    value = -1;
                    return true;
                }
                Console.WriteLine(
                    SystemMessage.Format("Parsing of the resource value or unit has failed: " + nextArg));
                return false;
            }
            return true;
        }

        /// <summary>
        /// A negative maximum means resources are not configured, so both cells show "*". The
        /// current value is rounded to two decimals, for example 3.14159 in GigaByte gives
        /// "3.14Gb". The maximum is printed unrounded in invariant culture.
        /// </summary>
        public static Tuple<string, string> GetPrettyResourceString(double currentValue, DataUnits currentUnit,
            double maxValue, DataUnits maxUnit)
        {
            if (maxValue < 0)
            {
                return new Tuple<string, string>("*", "*");
            }
            return new Tuple<string, string>(string.Format("{0:0.##}", currentValue) +
                                             GetAbbreviatedDataUnit(currentUnit),
                maxValue.ToString(CultureInfo.InvariantCulture) + GetAbbreviatedDataUnit(maxUnit));
        }

        // Bytes are abbreviated as "b", while all the other abbreviated units are "Xb".
        public static string GetAbbreviatedDataUnit(DataUnits unit)
        {
            // Takes the first letter of the enum name, for example MegaByte gives "Mb".
            var abbreviated = unit.ToString().First().ToString(CultureInfo.InvariantCulture);
            return abbreviated.Equals("b", StringComparison.InvariantCultureIgnoreCase)
                       ? "b"
                       : abbreviated + "b";
        }

        #endregion

        #region Arc Machine Equality Checking

        /// <summary>
        /// Keyed by lowercased host name. Each value holds aliases, addresses and the UTC time of
        /// the lookup.
        /// </summary>
        private static readonly Dictionary<string, Tuple<List<string>, List<IPAddress>, DateTime>> DnsCache =
            new Dictionary<string, Tuple<List<string>, List<IPAddress>, DateTime>>();

        public static string GetHostName()
        {
            // Lowercased so names compare in the same form as DnsCache keys.
            return Dns.GetHostName().ToLower();
        }

        public static bool SameAsThisMachine(string machineName)
        {
            return MachinesAreTheSame(GetHostName(), machineName);
        }

        /// <summary>
        /// Gets whether or not two machines are the same.
        /// </summary>
        /// <param name="machine1"></param>
        /// <param name="machine2"></param>
        /// <returns></returns>
        public static bool MachinesAreTheSame(string machine1, string machine2)
        {
            // Identical text, ignoring case, counts as the same machine without any DNS lookup.
            if (string.Equals(machine1, machine2, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            IPAddress ip1 = null, ip2 = null;
            try
            {
                // Two addresses are compared directly, with no DNS lookup.
                if (IPAddress.TryParse(machine1, out ip1) && IPAddress.TryParse(machine2, out ip2))
                {
                    return ip1.Equals(ip2);
                }
                if (!IPAddress.TryParse(machine1, out ip1) && IPAddress.TryParse(machine2, out ip2))
                {
                    //  m1 is a name, m2 is an IpAddress
                    return GetAllMachineListingsFromDnsCache(machine1).Item2.Contains(ip2);
                }
                // The name's addresses are checked for the address first; only then is the address
                // side looked up and its aliases compared with the name, ignoring case.
                if (IPAddress.TryParse(machine1, out ip1) && !IPAddress.TryParse(machine2, out ip2))
                {
                    //  m1 is an IpAddress, m2 is a name
                    return GetAllMachineListingsFromDnsCache(machine2).Item2.Contains(ip1) ||
                           GetAllMachineListingsFromDnsCache(machine1).Item1.Contains(machine2, StringComparer.InvariantCultureIgnoreCase);
                }
                // Two different names are never resolved, so they count as different even when
                // both point to the same host.
                return false;
            }
            catch (Exception ex)
            {
                // DNS lookup failures end up here and are treated as "not the same".
                LogService.Warn("Machine Equality Checking didn't succeed: {0}", ExceptionExtension.ToFullStackTrace(ex));
            }
            return false;
        }

        public static bool IsMachineInList(string machineName, IEnumerable<string> machineList)
        {
            //  Check to see if machine name is in this list
            return machineList.Any(listName => MachinesAreTheSame(machineName, listName));
        }

        #region DNS Caching

        /// <summary>
        /// Returns aliases and IP Addresses for a given machine.  Will do caching if the machine
        /// name has not been looked up in the last 10 minutes.
        /// </summary>
        /// <param name="machineName"></param>
        /// <returns>Item1 are aliases, Item2 are IP Addresses</returns>
        private static Tuple<List<string>, List<IPAddress>> GetAllMachineListingsFromDnsCache(string machineName)
        {
            // Entries older than 10 minutes are looked up again. Otherwise the cached lists are
            // returned without a DNS call. A failed lookup throws before the cache is written.
            var needsCacheRefresh = false;
            var machineNameLower = machineName.ToLower();
            if (DnsCache.ContainsKey(machineNameLower))
            {
                //  Check if the cached item is older than 10 minutes
                if (DnsCache[machineNameLower].Item3 < DateTime.UtcNow.AddMinutes(-10))
                {
                    needsCacheRefresh = true;
                }
            }
            else
            {
                needsCacheRefresh = true;
            }
            if (needsCacheRefresh)
            {
                //  Get the DNS info and refresh the cache
                var dnsResult = Dns.GetHostEntry(machineName);
                DnsCache[machineNameLower] = new Tuple<List<string>, List<IPAddress>, DateTime>(
                    dnsResult.Aliases.ToList(), dnsResult.AddressList.ToList(), DateTime.UtcNow);
            }
            return new Tuple<List<string>, List<IPAddress>>(DnsCache[machineNameLower].Item1,
                DnsCache[machineNameLower].Item2);
        }

        #endregion
        #endregion

        #region Arc Master Utility Method

        /// <summary>
        /// The list alternates host and core count. For example, "a:2:b:3" gives indexes 0 and 1 to
        /// a and indexes 2 to 4 to b, so hostIndex 3 returns "b". An index of 5 or more throws.
        /// </summary>
        public static string GetHostNameFromIndexAndList(string arcNodesList, int hostIndex)
        {
            if (hostIndex < 0)
            {
                throw new ArgumentOutOfRangeException("hostIndex", hostIndex, "Value must be positive");
            }
            var total = 0;
            var val = arcNodesList.Split(':');
            for (int i = 0; i < val.Length; i += 2)
            {
                total += Int32.Parse(val[i + 1]);
                if (total > hostIndex)
                {
                    return val[i];
                }
            }
            throw new ArgumentOutOfRangeException("hostIndex", hostIndex, "Value is larger than the number of hosts assigned for this job.");
        }

        #endregion

        #region Other Util Methods

        /// <summary>
        /// Returns the number of physical cores on the machine we're running on
        /// </summary>
        /// <returns>The number of physical cores in the machine</returns>
        public static int TryGetPhysicalCoreCount()
        {
            var numberOfCores = 0; // In case MSFT decides to rename NumberOfCores field, check MSDN
            // https://msdn.microsoft.com/en-us/library/windows/desktop/aa394373(v=vs.85).aspx

            if (PlatformHelper.IsOnWindows)
            {
                try
                {
                    // Sums NumberOfCores over every processor row, so multi-socket machines report
                    // all of their physical cores.
                    var wmiQ = "Select NumberOfCores from Win32_Processor";

                    using (var wmiSearcher = new ManagementObjectSearcher(wmiQ))
                    {
                        using (var wmiCol = wmiSearcher.Get())
                        {
                            foreach (var cpu in wmiCol)
                            {
                                try
                                {
                                    numberOfCores += int.Parse(cpu["NumberOfCores"].ToString());
                                }
                                finally
                                {
                                    // Each WMI object is disposed even if parsing its value
                                    // throws.
                                    cpu.Dispose();
                                }
                            }
                            return numberOfCores;
                        }
                    }
                }
                catch (Exception) // In case MSFT decides to rename NumberOfCores field, check MSDN
                {
                    LogService.Warn("");
                    // If the WMI query fails, this falls back to the logical processor count,
                    // which may be higher than the physical count.
                    return Environment.ProcessorCount;
                }
            }
            else
            {
                // Outside Windows only the logical processor count is available.
                return Environment.ProcessorCount;
            }
        }

        public static string GetArcRootDirectory()
        {
            // Order of precedence: ARC_ROOT, then <AWP root>/RSM/ARC, then the ARC folder beside
            // this assembly's folder (its bin is a link to that folder, which Mono resolves).
            var arcRootEnvPath = Environment.GetEnvironmentVariable("ARC_ROOT");
            if (!string.IsNullOrWhiteSpace(arcRootEnvPath))
            {
                return arcRootEnvPath;
            }

            var awpRootEnv = ApplicationConfiguration.AwpRootEnvironmentVariableValue;
            if (!string.IsNullOrWhiteSpace(awpRootEnv))
            {
                return Path.Combine(awpRootEnv, "RSM", "ARC");
            }

            return Path.GetFullPath(Path.Combine(PathHelper.ArcBinDirectory, ".."));
        }

        /// <summary>
        /// Checks whether all environment variables with their values contain characters that are not allowed for job submission
        /// </summary>
        /// <param name="variable">DictionaryEntry .NET object that holds a key-value pair of an environment variable </param>
        /// <param name="isOnMono">Whether or not we are running on Mono</param>
        /// <param name="printWarning">If true we print a message to the Console about the given variable</param>
        /// <returns>True if variable is empty or contains all valid characters</returns>
        public static bool CheckEnvironmentVariableContainsInvalidCharacters(DictionaryEntry variable,
            bool isOnMono, bool printWarning)
        {
            // A return of true means "invalid, skip this variable". On Mono the allowed set is
            // narrower, because parentheses, '*' and backslash are not accepted there.
            var r = new Regex(@"^[A-Za-z0-9$()*+,-./\\:;[\]_ ]*$");

            if (isOnMono)
            {
                r = new Regex(@"^[A-Za-z0-9$+,-./:;[\]_ ]*$");
            }

            //Check that there are no invalid characters and only append number, alphabets and some special characters
            if (!r.IsMatch((string)variable.Key) || !r.IsMatch((string)variable.Value))
            {
                if (printWarning)
                {
                    Console.WriteLine(SystemMessage.Format("Ignored variable with special characters {0}={1}", variable.Key, variable.Value));
                }

                // An invalid name or value is reported before the empty-value check, so only one
                // warning is printed for each variable.
                return true;
            }

            //Check if the value of the environment variable is empty or contains white spaces
            if (string.IsNullOrWhiteSpace((string)variable.Value))
            {
                if (printWarning)
                {
                    Console.WriteLine(SystemMessage.Format("Ignored empty variable {0}", variable.Key));
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the value of a particular environment variable and adds it to the provided dictionary if
        /// the environment variable exists
        ///
        /// We don't add variables that don't exist because subsequent code checks whether a variable
        /// exists in the dictionary and the value is not null..so if we add this empty value the code will think
        /// that it has been properly set when it has not.
        /// </summary>
        /// <param name="varName">The name of the environment variable to check</param>
        /// <param name="dictionary">The dictionary to add the value to</param>
        /// <returns>The value of the environment variable.  If the variable was not found in the environment,
        /// then it returns null.</returns>

        public static string GetVariableFromEnvironmentAndAddToDictionary(string varName,
            Dictionary<string, string> dictionary)
        {
            // Dictionary.Add throws if varName is already present, so each name may be added only
            // once for each dictionary.
            var value = Environment.GetEnvironmentVariable(varName);
            if (value != null)
            {
                dictionary.Add(varName, value);
            }
            return value;
        }

        /// <summary>
        /// Appends the given text onto file name before the extension.
        /// For example "foo.txt" and "_final" would become "foo_final.txt"
        /// Will still work if the file name has no extension
        /// </summary>
        /// <param name="fileName">The file name to append text to</param>
        /// <param name="textToAppend">The text to append to the file name</param>
        /// <returns>The updated file name</returns>
        public static string AppendTextToFileName(string fileName, string textToAppend)
        {
            var insertionPoint = -1;
            if (fileName.Contains("."))
            {
                // The last dot is used, so for example "a.b.txt" with "_x" gives "a.b_x.txt".
                insertionPoint = fileName.LastIndexOf('.');
            }

            if (insertionPoint != -1)
            {
                return fileName.Substring(0, insertionPoint) + textToAppend + fileName.Substring(insertionPoint);
            }
            return fileName + textToAppend;
        }

        #endregion

        #region Service Communication Utility Methods

        /// <summary>
        /// Occurs when a communication failure happened when executing a command from the console
        /// In this situation we dump the error and stacktrace to the console for the user and don't log it
        /// </summary>
        /// <typeparam name="T">The type being passed to the receive data method</typeparam>
        /// <param name="data">The data object being passed to the service</param>
        /// <param name="ex">The exception thrown</param>
        /// <param name="commandName">The name of the command executing</param>
        /// <param name="operationName">The name of the operation (sending or receiving)</param>
        /// <param name="machineName">The name of the machine being connected to</param>
        internal static void OnCommandCommunicationFailure<T>(T data, Exception ex, string commandName,
            string operationName, string machineName)
        {
            Console.WriteLine();
            // An empty commandName leaves no stray space, for example "The command failed to send
            // to ...".
            Console.WriteLine(SystemMessage.Format("The {0}command failed to {1} to {2}: {3}.",
            commandName == string.Empty ? string.Empty : commandName + " ", operationName,
                "the master service on", machineName));
            Console.WriteLine();
            var socketEx = ex as SocketException;
            // The message text is also checked, to catch a refused connection whose ErrorCode does
            // not equal 10061.
            if (socketEx != null && 
                (socketEx.ErrorCode == WSAECONNREFUSED || socketEx.Message.ToLower().Contains("actively refused")))
            {
                Console.WriteLine("Please check that the {0} service is started and that there is no firewall blocking access on ports {1}, {2}, or {3}",
                    "master", ConfigurationSettings.CommandPort, ConfigurationSettings.MasterToSlavePort, ConfigurationSettings.SlaveToMasterPort);
            }
            else
            {
                Console.WriteLine(SystemMessage.Format("Error Details:"));
                Console.WriteLine(Diagnostics.FullExceptionTrace(ex));
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Occurs when a communication failure happened when executing a command from
        /// a non-console method.  In this situation we log it and dump the error and stack trace
        /// to the log, but don't print anything to the console
        /// </summary>
        /// <typeparam name="T">The type being passed to the receive data method</typeparam>
        /// <param name="data">The data object being passed to the service</param>
        /// <param name="ex">The exception thrown</param>
        /// <param name="commandName">The name of the command executing</param>
        /// <param name="operationName">The name of the operation (sending or receiving)</param>
        /// <param name="machineName">The name of the machine being connected to</param>
        /// <param name="machineRole">Identifies whether the service was a master or node</param>
        public static void OnLoggedCommunicationFailure<T>(T data, Exception ex, string commandName,
            string operationName, string machineName, string machineRole)
        {
            // Works like the console version but writes only to the log, and names the role
            // (master or node) in the firewall hint.
            LogService.Warn(SystemMessage.Format("The {0}method failed to {1} to{2}: {3}.",
            commandName == string.Empty ? string.Empty : commandName + " ", operationName,
                machineRole == string.Empty ? string.Empty : " " + machineRole, machineName));

            var socketEx = ex as SocketException;
            if (socketEx != null &&
                (socketEx.ErrorCode == WSAECONNREFUSED || socketEx.Message.ToLower().Contains("actively refused")))
            {
                LogService.Warn("Please check that the {0} service is started and that there is no firewall blocking access on ports {1}, {2}, or {3}",
                    machineRole, ConfigurationSettings.CommandPort, ConfigurationSettings.MasterToSlavePort, ConfigurationSettings.SlaveToMasterPort);
            }
            else
            {
                LogService.Warn(SystemMessage.Format("Error Details:"));
                LogService.Warn(Diagnostics.FullExceptionTrace(ex));
            }
        }

        /// <summary>
        /// Occurs when a communication failure happened when executing a command from
        /// a non-console method.  In this situation we log it and dump the error and stack trace
        /// to the log, but don't print anything to the console
        /// </summary>
        /// <typeparam name="T">The type being passed to the receive data method</typeparam>
        /// <param name="data">The data object being passed to the service</param>
        /// <param name="ex">The exception thrown</param>
        /// <param name="commandName">The name of the command executing</param>
        /// <param name="operationName">The name of the operation (sending or receiving)</param>
        /// <param name="machineName">The name of the machine being connected to</param>
        /// <param name="machineRole">Identifies whether the service was a master or node</param>
        /// <param name="ex1">Ignore this paramater</param>
        public static void OnLoggedCommunicationFailure<T>(T data, Exception ex, string commandName,
            string operationName, string machineName, string machineRole, out Exception ex1)
        {
            // Passes the exception back through ex1 so a caller can log the failure and capture
            // the exception in one call.
            ex1 = ex;
            OnLoggedCommunicationFailure(data, ex, commandName, operationName, machineName, machineRole);
        }

        #endregion

        /// <summary>
        /// Starts the Arc Master and ArcNodeServices automatically if the appropriate setting has been set to true, Linux or Windows, and RSM is launched through another Melmedex product.
        /// </summary>
        /// <returns>True if something had to be automatically started or is already being started</returns>
        internal static bool TryAutoStartArcServices()
        {
            // Runs only when auto-start is enabled and RSM_HPC_VERSION is set. Returns true if
            // either service was launched here.
            var masterStarted = false;
            var nodeStarted = false;

            if (ConfigurationSettings.AutoStartServicesEnabled && Environment.GetEnvironmentVariable("RSM_HPC_VERSION") != null)
            {
                //if this is not set to RSM_HPC, RSM didn't launch, it's another product.
                var arcProductDir = PlatformHelper.IsOnMono
                    ? Path.Combine(GetArcRootDirectory(), "tools", "linx64")
                    : Path.Combine(GetArcRootDirectory(), "bin");
                var mutexOwned = false;
                // The named mutex serialises auto-start across concurrent submitting processes.
                // When another process holds it, this one waits up to 20 seconds. On timeout both
                // service checks are skipped.
                using (var autoStartMutex = MutexFactory.CreateMutex(true, "arcSubmitMutex", out mutexOwned))
                {
                    if (!mutexOwned)
                    {
                        if (autoStartMutex.WaitOne(20000))
                        {
                            mutexOwned = true;
                        }
                        else
                        {
                            Console.WriteLine(
                                "WARN: ArcSubmitMutex took too long to respond, so the job was submitted without the Autostart feature. \n Please check for hung processes.");
                        }
                    }

                    if (mutexOwned)
                    {
                        try
                        {
                        //check if master service is running
                        var masterProcess = ProcessHelper.GetProcessesByName("ArcMasterService");
                        // After the 2-second pause, the check is repeated so that a master just
                        // launched by another submitter is not started a second time.
                        if (!masterProcess.Any())
                        {
                            //if it isn't exists, wait 2 seconds since it could be being started by another process that also called RSM and then re-check for it's existance.
                            Thread.Sleep(2000);
                            if (!ProcessHelper.GetProcessesByName("ArcMasterService").Any())
                            {
                                var masterPath = Path.Combine(arcProductDir, PlatformHelper.IsOnMono ? "arcmaster" : "ArcMasterService.exe");
                                // On Windows "-clean" stops any leftover master or node processes
                                // before starting.
                                var masterArgs = PlatformHelper.IsOnMono ? "start" : "-noService -clean";
                                // if the node service is also going to be started, launch this process as clean,
                                // which kills any other Master or Node processes that may be running
                                // if this is not the case, it's safe to run clean always, since that will be the case, we just don't
                                // need to do it twice.


                                Console.WriteLine("Automatically Starting the ArcMasterService");
                                    try
                                    {
                                        StartServiceAndWait(masterPath, masterArgs,
                                            "The Arc Master Service failed to start automatically.  Please start it manually.");
                                        // wait 2 seconds for Master Service to stand up
                                        Thread.Sleep(2000);
                                    }
                                    catch (Exception e)
                                    {
                                        Console.WriteLine(
                                            SystemMessage.Format(
                                                "The Arc Master Service failed to start automatically.  Please start it manually. " +
                                                "\n {0}", Diagnostics.FullExceptionTrace(e)));
                                    }

                                // This is set even if starting threw, because the attempt was
                                // made.
                                masterStarted = true;
                            }
                        }

                        //check is node service is running
                        var nodeProcess = ProcessHelper.GetProcessesByName("ArcNodeService");
                        // The node check runs after the master block, so a "-clean" master start
                        // cannot kill a node started in this same call.
                        if (!nodeProcess.Any())
                        {
                            //if it isn't exists, wait 2 seconds since it could be being started by another process that also called RSM and then re-check for it's existance.
                            Thread.Sleep(2000);
                            if (!ProcessHelper.GetProcessesByName("ArcNodeService").Any())
                            {
                                var nodePath = Path.Combine(arcProductDir, PlatformHelper.IsOnMono ? "arcnode" : "ArcNodeService.exe");
                                var nodeArgs = PlatformHelper.IsOnMono ? "start" : "-noService -clean";
                                Console.WriteLine("Automatically Starting the ArcNodeService");

                                try
                                {
                                    StartServiceAndWait(nodePath, nodeArgs,
                                        "The Arc Node Service failed to start automatically.  Please start it manually.");
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine(
                                        SystemMessage.Format(
                                            "The Arc Node Service failed to start automatically.  Please start it manually.\n {0}",
                                            Diagnostics.FullExceptionTrace(e)));
                                }

                                // Set even if starting failed, matching the master case.
                                nodeStarted = true;
                            }
                        }
                        }
                        finally
                        {
                            autoStartMutex.ReleaseMutex();
                        }

                    }
                }
            }

            if (!masterStarted)
            {
                return nodeStarted;
            }
            return true;
        }


        /// <summary>
        /// Uses the same mutex and 20-second wait as auto-start, so the check does not overlap a
        /// start in progress.
        /// </summary>
        internal static bool CheckServiceIsRunningAsUser(string username)
        {

            var mutexOwned = false;
            using (var autoStartMutex = MutexFactory.CreateMutex(true, "arcSubmitMutex", out mutexOwned))
            {
                if (!mutexOwned)
                {
                    if (autoStartMutex.WaitOne(20000))
                    {
                        mutexOwned = true;
                    }
                    else
                    {
                        Console.WriteLine(
                            "WARN: ArcSubmitMutex took too long to respond, so the job was submitted without the Autostart feature. \n Please check for hung processes.");
                    }
                }

                if (mutexOwned)
                {
                    try
                    {
                    // check if master service is running with the correct user
                    Console.WriteLine("Checking if master service is running as {0}", username);
                    var processes = ProcessHelper.ProcessesByNameAndUser("ArcMasterService", null, username, false);

                    if (processes.Any())
                    {
                        return true;
                    }

                    // sometimes the master service is not running in debug mode because of rights issue so ignore in this case
                    // and allow debugging session with another user than the master service process

                    if (ProcessHelper.GetRsmProcessByName("ArcMasterService").Any())
                    {
                        return true;
                    }
                    }
                    finally
                    {
                        autoStartMutex.ReleaseMutex();
                    }
                }
                return false;
            }
        }

        internal static void StartServiceAndWait(string servicePath, string serviceArguments, string errorMessage)
        {
            if (PlatformHelper.IsOnWindows)
            {
                var serviceExitcode = ProcessUtilities.StartDetachedProcess(servicePath, serviceArguments, null, ApplicationConfiguration.WriteableDataDirectoryPath);
                // On Windows a returned value of zero or less counts as a failed start. Failure
                // only prints a message and never throws from here.
                if (serviceExitcode <= 0)
                {
                    Console.Error.WriteLine(errorMessage);
                }
            }
            else
            {
                if (!ProcessUtilities.StartDetachedProcessLinux(servicePath, serviceArguments, null, ApplicationConfiguration.WriteableDataDirectoryPath))
                {
                    Console.Error.WriteLine(errorMessage);
                }
            }
        }

        #region Exception Handling

        public static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var fatalMessage = SystemMessage.Format("An Unhandled Exception has occurred");
            LogService.Fatal(fatalMessage);

            var fullExceptionTrace = Diagnostics.FullExceptionTrace((Exception)e.ExceptionObject);
            // If logging is not running yet, the console is the only place the fatal error can be
            // seen.
            if (!LogService.Started)
            {
                Console.WriteLine(fatalMessage);
                Console.WriteLine(fullExceptionTrace);
            }
            LogService.Fatal(fullExceptionTrace);
        }

        #endregion
    }
}
