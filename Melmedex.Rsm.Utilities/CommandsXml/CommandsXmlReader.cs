/*
 * Loads an XML commands file into a GenericCommands group of GenericCommand entries for one
 * resolved platform. LoadCommandsFile checks that the file exists and ends in ".xml".
 * LoadCommandsXml then reads the root "version" attribute and sends the file either to the legacy
 * per-command reader (LoadCommandsXml1) or to the root-level reader (LoadCommandsXml2). In the
 * second format the environment is read first, because argument conditions consult it, and every
 * app, arg and env entry is filtered by CheckKeywordPlatformXml against the caller's keyword and
 * the platform from GetFinalPlatform. After loading, GenericCommands.ExpandAndNormalize can
 * rewrite each command's application and arguments in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities.CommandsXml
{
    public static class CommandsXmlReader
    {
        /// <summary>
        /// Fallback values for tags that are present but do not parse; the version-2 reader also
        /// starts from them.
        /// </summary>
        private const bool ExclusiveModeDefault = false;
        private const bool WindowsLocalScratchDefault = true;
        private const bool DistributedDefault = true;
        private const long MemoryDefault = 0;

        /// <summary>
        /// Tag names shared by both readers: version 1 reads them inside each command, while
        /// version 2 reads them from the root and rejects cores and nativeSettings inside a
        /// command.
        /// </summary>
        private const string ExclusiveNodeRequestTag = "nodeExclusive";
        private const string MemoryPerCoreRequestTag = "memoryPerCore";
        private const string DistributedRequestTag = "distributed";
        private const string TotalCoreRequestTag = "cores";
        private const string NativeSettingsTag = "nativeSettings";
        private const string WindowsLocalScratchTag = "localScratchWindowsEnabled";

        /// <summary>
        /// The keyword is used only by the version-2 path. Any extension other than exactly ".xml",
        /// such as ".XML" or ".txt", ends in InvalidOperationException.
        /// </summary>
        public static GenericCommands LoadCommandsFile(string commandFile, string keyword, CommandPlatform remotePlatform)
        {

            if (!File.Exists(commandFile))
                throw new FileNotFoundException(commandFile);

            // Path.GetExtension includes the dot, and the comparison is ordinal and
            // case-sensitive.
            if (Path.GetExtension(commandFile) == ".xml")
            {
                return LoadCommandsXml(commandFile, keyword, remotePlatform);
            }

            throw new InvalidOperationException(Message.Format("Unknown commands file extension"));
        }

        /// <summary>
        /// Retrieve the final platform to use - either the requested one if specified, or the current OS if the request is generic.
        /// </summary>
        public static CommandPlatform GetFinalPlatform(CommandPlatform remotePlatform)
        {
            // Generic is resolved from the current process, not the remote machine. IntPtr.Size
            // gives the process bitness, so a 32-bit process on 64-bit Windows still throws. Any
            // value other than Generic is returned unchanged and is not checked.
            if (remotePlatform == CommandPlatform.Generic)
            {
                // Every PlatformID other than Unix takes the Windows branch.
                if (Environment.OSVersion.Platform != PlatformID.Unix)
                {
                    if (IntPtr.Size == 4) // 32 bits
                    {
                        throw new PlatformNotSupportedException(Message.Format("32 Bit Windows is Not Supported"));
                    }
                    if (IntPtr.Size == 8) //64 bits
                    {
                        return CommandPlatform.Win64;
                    }
                }
                else
                {
                    if (IntPtr.Size == 4) //unlikely
                    {
                        throw new PlatformNotSupportedException(Message.Format("32 Bit Linux is Not Supported"));
                    }
                    if (IntPtr.Size == 8)
                    {
                        return CommandPlatform.Linux_x86_64;
                    }
                }
                // Reached only when IntPtr.Size is neither 4 nor 8.
                throw new InvalidOperationException(Message.Format("Platform could not be determined"));
            }
            return remotePlatform;

        }

        /// <summary>
        /// Loads the environment variables defined in the command file. This does not keep architect or keywords in mind. 
        /// </summary>
        public static IDictionary<string, string> LoadEnvironmentVariablesAgnostic(string commandFile)
        {
            // Reads only root-level environment/env entries, without keyword or platform
            // filtering. An entry that has a keyword or platform attribute, even an empty one,
            // throws NotSupportedException instead of being skipped. Duplicate names keep the last
            // value: PATH="a" followed by PATH="b" gives PATH=b. There is no existence check here,
            // so a missing file fails inside XmlDocument.Load.
            var doc = new XmlDocument();
            doc.Load(commandFile);

            var root = doc.DocumentElement;
            IDictionary<string, string> env = new Dictionary<string, string>();

            var environmentVars = root.SelectNodes("environment/env");
            if (environmentVars == null)
            {
                return env;
            }
            foreach (XmlNode node in environmentVars)
            {
                // The assertions run before the name check, so even an unnamed entry with a
                // keyword attribute throws.
                AssertKeywordsNotUsed(node);
                AssertPlatformNotUsed(node);
                if (node.Attributes == null || node.Attributes["name"] == null ||
                    String.IsNullOrEmpty(node.Attributes["name"].InnerText))
                    continue;
                var variableName = node.Attributes["name"].InnerText;
                if (env.ContainsKey(variableName))
                {
                    env[variableName] = node.InnerText;
                }
                else
                {
                    env.Add(variableName, node.InnerText);
                }
            }
            return env;
        }

        private static GenericCommands LoadCommandsXml(string commandFile, string keyword, CommandPlatform remotePlatform)
        {

            // The version test is an exact string match: a missing attribute or "1" selects the
            // legacy reader, while "2", "1.0" or " 1" select the version-2 reader.
            var doc = new XmlDocument();
            doc.Load(commandFile);

            var root = doc.DocumentElement;
            var versionAttribute = root.Attributes["version"];
            return versionAttribute == null || versionAttribute.InnerText.Equals("1")
                ? LoadCommandsXml1(remotePlatform, root)
                : LoadCommandsXml2(keyword, remotePlatform, root);
        }

        /// <summary>
        /// Each command element yields one GenericCommand, and the group settings are merged across
        /// commands. Cores and memory take the maximum, exclusivity latches on once true,
        /// nativeSettings keeps the last value, and environments merge with later commands
        /// overwriting earlier keys. The group name and live log are never read from the file.
        /// Distributed and AllowLocalScratchOnWindows are not set, so they stay false.
        /// </summary>
        private static GenericCommands LoadCommandsXml1(CommandPlatform remotePlatform, XmlElement root)
        {
            var commandNodes = root.SelectNodes("command");
            var groupName = "unnamed Command";

            string nativeSettings = null;
            IDictionary<string, string> groupEnv = new Dictionary<string, string>();
            var groupCores = 0;
            var groupMemory = 0L;
            var groupNodeExclusive = false;
            string liveLogFilename = null;
            var finalPlatform = GetFinalPlatform(remotePlatform);

            var commands = new List<GenericCommand>();

            foreach (XmlNode node in commandNodes)
            {
                string redirectFile = null;

                var name = "unnamed command";
                var waitForExit = true;

                var appendRedirectFile = false;

                var nameAttribute = node.Attributes["name"];
                if (nameAttribute != null)
                    name = nameAttribute.InnerText;

                var redirectNode = node.SelectSingleNode("redirect");
                if (redirectNode != null)
                {
                    redirectFile = redirectNode.InnerText;
                    if (redirectNode.Attributes["append"] != null && !Boolean.TryParse(redirectNode.Attributes["append"].InnerText, out appendRedirectFile))
                        appendRedirectFile = false;
                }

                // The command starts with an empty application and arguments; ReadCommandXml1
                // fills them from the neutral or OS-specific element.
                var command = new GenericCommand(name, "", "", redirectFile, appendRedirectFile, waitForExit, finalPlatform);

                var settings = node.SelectSingleNode(NativeSettingsTag);
                if (settings != null)
                {
                    nativeSettings = settings.InnerText;
                }

                // A neutral element takes precedence over OS-specific ones. Without it, "unix" is
                // used when the Linux flag is set and "windows" otherwise. The error message names
                // Windows even when the missing element is unix.
                XmlNode sharedRuntime = node.SelectSingleNode("neutral");
                if (sharedRuntime != null)
                {
                    foreach (var setting in ReadCommandXml1(command, sharedRuntime))
                        groupEnv[setting.Key] = setting.Value;
                }
                else
                {
                    var os = "windows";
                    if ((finalPlatform & CommandPlatform.Linux_x86_64) != 0)
                        os = "unix";
                    var resolvedRuntime = node.SelectSingleNode(os);
                    if (resolvedRuntime == null)
                        throw new InvalidOperationException(Message.Format("No command found for Windows"));

                    // The indexer lets later commands override earlier keys. ReadCommandXml1
                    // itself uses Add, so a duplicate name within one element throws
                    // ArgumentException.
                    foreach (var entry in ReadCommandXml1(command, resolvedRuntime))
                        groupEnv[entry.Key] = entry.Value;
                }

                commands.Add(command);

                // Cores take the maximum over all commands: commands with 2, 8 and no cores tag
                // give 8. Unparsable, zero and negative values leave the current maximum
                // unchanged.
                var cores = node.SelectSingleNode(TotalCoreRequestTag);
                if (cores != null)
                {
                    var total = 0;
                    if (Int32.TryParse(cores.InnerText, out total))
                    {
                        if (groupCores < total)
                            groupCores = total;
                    }
                }

                // This ensures a group with at least one command but no cores tag requests 1 core.
                // With no command elements the loop never runs, so cores stays 0.
                if (groupCores == 0)
                    groupCores = 1;

                // Memory per core also takes the maximum over commands and defaults to 0.
                var memory = node.SelectSingleNode(MemoryPerCoreRequestTag);
                if (memory != null)
                {
                    long perCore;
                    if (Int64.TryParse(memory.InnerText, out perCore))
                    {
                        if (groupMemory < perCore)
                            groupMemory = perCore;
                    }
                }

                // Once a command sets exclusivity to true, later tags are skipped. A true followed
                // by a false stays true.
                var exclusive = node.SelectSingleNode(ExclusiveNodeRequestTag);
                if (exclusive != null && !groupNodeExclusive)
                {
                    if (!Boolean.TryParse(exclusive.InnerText, out groupNodeExclusive))
                        groupNodeExclusive = ExclusiveModeDefault;
                }
            }

            return new GenericCommands()
                                            {
                                                Name = groupName,
                                                Cores = groupCores,
                                                Memory = groupMemory,
                                                Environment = groupEnv,
                                                NodeExclusive = groupNodeExclusive,
                                                NativeSettings = nativeSettings,
                                                LiveLogFileName = liveLogFilename,
                                                Platform = finalPlatform,
                                                Commands = commands.AsReadOnly(),
                                            };
        }

        /// <summary>
        /// All group settings come from children of the root. The environment is read before the
        /// commands, because CreateCommandsFromXml uses it to evaluate argument conditions.
        /// </summary>
        private static GenericCommands LoadCommandsXml2(string keyword, CommandPlatform remotePlatform, XmlElement root)
        {
            var groupName = "unnamed command";
            var groupCores = 1; // The default number of cores to be requested per command (if applicable)
            var groupMemory = 0L; // The default memory to be requested per command (if applicable)
            var groupNodeExclusive = ExclusiveModeDefault;
            var distributed = DistributedDefault;
            bool allowLocalScratchOnWindows = WindowsLocalScratchDefault;
            string nativeSettings = null;
            string liveLogFilename = null;
            var finalPlatform = GetFinalPlatform(remotePlatform);

            var env = ReadEnvironmentXml(root, keyword, finalPlatform);
            var commands = CreateCommandsFromXml(root, keyword, finalPlatform, env);

            var nameAttribute = root.Attributes["name"];
            if (nameAttribute != null)
                groupName = nameAttribute.InnerText;

            var child = root.SelectSingleNode(TotalCoreRequestTag);
            // TryParse writes 0 on failure, so the reset is needed. The explicit "0" also becomes
            // 1, but a negative value passes through unchanged.
            if (child != null && !Int32.TryParse(child.InnerText, out groupCores))
                groupCores = 1;
            if (groupCores == 0)
            {
                groupCores = 1;
            }

            child = root.SelectSingleNode(MemoryPerCoreRequestTag);
            // A failed Int64 parse also writes 0 through the out parameter; restoring
            // MemoryDefault makes the fallback explicit.
            if (child != null && !Int64.TryParse(child.InnerText, out groupMemory))
                groupMemory = MemoryDefault;

            child = root.SelectSingleNode(ExclusiveNodeRequestTag);
            if (child != null && !Boolean.TryParse(child.InnerText, out groupNodeExclusive))
                groupNodeExclusive = ExclusiveModeDefault;

            child = root.SelectSingleNode(DistributedRequestTag);
            if (child != null && !Boolean.TryParse(child.InnerText, out distributed))
                distributed = DistributedDefault;

            child = root.SelectSingleNode(WindowsLocalScratchTag);
            if (child != null && !Boolean.TryParse(child.InnerText, out allowLocalScratchOnWindows))
                allowLocalScratchOnWindows = WindowsLocalScratchDefault;

            child = root.SelectSingleNode(NativeSettingsTag);
            if (child != null)
                nativeSettings = child.InnerText;

            // Only the version-2 format supplies a live log file name.
            child = root.SelectSingleNode("liveLog");
            if (child != null)
                liveLogFilename = child.InnerText;

            return new GenericCommands()
                                            {
                                                Name = groupName,
                                                Cores = groupCores,
                                                Memory = groupMemory,
                                                Distributed = distributed,
                                                Environment = env,
                                                NodeExclusive = groupNodeExclusive,
                                                AllowLocalScratchOnWindows = allowLocalScratchOnWindows,
                                                NativeSettings = nativeSettings,
                                                LiveLogFileName = liveLogFilename,
                                                Platform = finalPlatform,
                                                Commands = commands

                                            };
        }

        /// <summary>
        /// Builds one GenericCommand per command element that resolves to a non-empty application.
        /// A command whose app entries are all filtered out by keyword or platform is silently
        /// dropped, so the result can be empty. Cores, nativeSettings and a matching environment
        /// inside a command are rejected with InvalidCommandsFormatException.
        /// </summary>
        private static ReadOnlyCollection<GenericCommand> CreateCommandsFromXml(XmlNode root, string keyword, CommandPlatform finalPlatform, IDictionary<string, string> environment)
        {
            var commandNodes = root.SelectNodes("command");
            if (commandNodes == null)
            {
                throw new InvalidCommandsFormatException(Message.Format("No <command> defined"));
            }
            var commands = new List<GenericCommand>();

            foreach (XmlNode node in commandNodes)
            {
                var cmdName = "Uninitialized Name";
                var waitForExit = true;
                string cmdRedirectFile = null;
                var appendRedirectFile = false;

                // Arguments can come back null when no arg matches; the Arguments getter then
                // reports a single space.
                var application = ReadApplicatonXml(node, keyword, finalPlatform);
                var arguments = ReadArgumentsXml(node, keyword, finalPlatform, environment);
                if (node.Attributes != null && node.Attributes["name"] != null)
                {
                    cmdName = node.Attributes["name"].InnerText;
                }
                var child = node.SelectSingleNode(TotalCoreRequestTag);
                if (child != null)
                {
                    throw new InvalidCommandsFormatException(Message.Format("<cores> tag should be outside <command>"));
                }

                child = node.SelectSingleNode("waitForExit");
                // TryParse leaves false on failure, so unparsable text is reset to the default of
                // true.
                if (child != null && !Boolean.TryParse(child.InnerText, out waitForExit))
                    waitForExit = true;

                child = node.SelectSingleNode("redirect");
                if (child != null)
                {
                    cmdRedirectFile = child.InnerText;
                    if (child.Attributes != null && child.Attributes["append"] != null && !Boolean.TryParse(child.Attributes["append"].InnerText, out appendRedirectFile))
                        appendRedirectFile = false;
                }

                child = node.SelectSingleNode(NativeSettingsTag);
                if (child != null)
                {
                    throw new InvalidCommandsFormatException(Message.Format("<nativeSettings> tag should be outside <command>"));
                }

                // The environment is filtered before the count check, so an environment under a
                // command is rejected only if at least one of its entries matches the current
                // keyword and platform.
                var commandEnv = ReadEnvironmentXml(node, keyword, finalPlatform);
                if (commandEnv.Count > 0)
                {
                    throw new InvalidCommandsFormatException(Message.Format("<environment> should not be at the <command> level"));
                }

                var command = new GenericCommand(cmdName, application, arguments, cmdRedirectFile, appendRedirectFile, waitForExit, finalPlatform);
                // An empty application means no app entry matched, so the command is dropped.
                if (!String.IsNullOrEmpty(command.Application))
                {
                    commands.Add(command);
                }
            }
            return commands.AsReadOnly();
        }

        /// <summary>
        /// Joins the arguments that pass their filters with single spaces, or returns null if none
        /// pass. Args "-a", one filtered out, then "-b" give "-a -b". Text inside one arg is not
        /// quoted, so an arg containing spaces later splits into several tokens.
        /// </summary>
        private static string ReadArgumentsXml(XmlNode cmdNode, string keyword, CommandPlatform finalPlatform, IDictionary<string, string> environment)
        {
            string arguments = null;
            var argumentNodes = cmdNode.SelectNodes("arguments/arg");
            foreach (XmlNode node in argumentNodes)
            {
                var arg = ReadArgumentXml(node, keyword, finalPlatform, environment);
                if (String.IsNullOrEmpty(arg))
                    continue;
                arguments += arg + " ";
            }
            if (!String.IsNullOrEmpty(arguments))
            {
                arguments = arguments.Trim();
            }
            return arguments;
        }

        private static string ReadArgumentXml(XmlNode node, string keyword, CommandPlatform finalPlatform, IDictionary<string, string> environment)
        {
            // Without a value child, the arg's whole inner text is used and env conditions are not
            // checked. With a value child, every env child is a condition, and all of them must
            // hold.
            if (!CheckKeywordPlatformXml(node, keyword, finalPlatform))
                return null;

            var value = node.SelectSingleNode("value");
            if (value == null)
                return node.InnerText;

            var matches = node.SelectNodes("env");

            foreach (XmlNode match in matches)
            {
                if (match.Attributes["name"] == null)
                    continue;

                // The process environment wins. The file's environment is used only when the
                // process value is null or empty.
                var resolvedValue = Environment.GetEnvironmentVariable(match.Attributes["name"].InnerText);

                if (String.IsNullOrEmpty(resolvedValue))
                {
                    environment.TryGetValue(match.Attributes["name"].InnerText, out resolvedValue);
                }

                // Comparisons ignore case. If MODE=FAST is in the process and the condition text
                // is "fast", the condition holds. If MODE is unset in both places, the whole arg
                // is dropped. ANY_VALUE accepts any non-empty value.
                if (!String.IsNullOrEmpty(resolvedValue) && match.InnerText.Equals("ANY_VALUE", StringComparison.OrdinalIgnoreCase))
                    continue; // Specified, but any

                if (String.IsNullOrEmpty(resolvedValue) || !resolvedValue.Equals(match.InnerText, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }

            return value.InnerText;
        }

        /// <summary>
        /// The last matching app entry wins, not the first. An empty string means nothing matched.
        /// </summary>
        private static string ReadApplicatonXml(XmlNode cmdNode, string keyword, CommandPlatform finalPlatform)
        {
            var application = "";
            var appNodes = cmdNode.SelectNodes("application/app");
            if (appNodes == null)
                return application;

            foreach (XmlNode node in appNodes)
            {
                if (CheckKeywordPlatformXml(node, keyword, finalPlatform))
                {
                    application = node.InnerText;
                }
            }
            return application;
        }

        /// <summary>
        /// Same merge as LoadEnvironmentVariablesAgnostic, but entries that fail the
        /// keyword/platform filter or lack a name are skipped rather than throwing. The last
        /// duplicate wins.
        /// </summary>
        private static IDictionary<string, string> ReadEnvironmentXml(XmlNode cmdNode, string keyword, CommandPlatform finalPlatform)
        {
            IDictionary<string, string> commandEnv = new Dictionary<string, string>();

            var environmentVars = cmdNode.SelectNodes("environment/env");
            if (environmentVars == null)
            {
                return commandEnv;
            }
            foreach (XmlNode node in environmentVars)
            {
                if (!CheckKeywordPlatformXml(node, keyword, finalPlatform) || node.Attributes == null || node.Attributes["name"] == null || String.IsNullOrEmpty(node.Attributes["name"].InnerText))
                    continue;
                var variableName = node.Attributes["name"].InnerText;
                if (commandEnv.ContainsKey(variableName))
                {
                    commandEnv[variableName] = node.InnerText;
                }
                else
                {
                    commandEnv.Add(variableName, node.InnerText);
                }
            }
            return commandEnv;

        }

        /// <summary>
        /// Keyword rules: an empty caller keyword rejects any non-empty keyword attribute. A given
        /// keyword rejects an explicitly empty attribute, and with a non-empty attribute it must
        /// equal one of the '|'-separated tokens, ignoring case. A missing attribute accepts any
        /// keyword. The platform is then checked separately.
        /// </summary>
        private static bool CheckKeywordPlatformXml(XmlNode node, string keyword, CommandPlatform finalPlatform)
        {
            string keywordAttribute = null;
            if (node.Attributes != null && node.Attributes["keyword"] != null)
                keywordAttribute = node.Attributes["keyword"].InnerText;

            if (String.IsNullOrEmpty(keyword) && !String.IsNullOrEmpty(keywordAttribute))
                return false;

            if (!string.IsNullOrEmpty(keyword) && keywordAttribute != null && keywordAttribute.Length == 0)
                return false;
            if (!String.IsNullOrEmpty(keywordAttribute))
            {
                var keywords = keywordAttribute.Split('|');
                bool keywordFound = false;
                foreach (var kw in keywords)
                {
                    if (!String.IsNullOrEmpty(kw) && kw.Equals(keyword, StringComparison.OrdinalIgnoreCase))
                    {
                        keywordFound = true;
                    }
                }

                if (!keywordFound)
                    return false;
            }

            // An empty or missing platform attribute matches every platform. Otherwise at least
            // one '|'-separated token must match the final platform's flags.
            string platformAttribute = null;
            if (node.Attributes != null && node.Attributes["platform"] != null)
                platformAttribute = node.Attributes["platform"].InnerText;

            if (String.IsNullOrEmpty(platformAttribute))
                return true;

            var platforms = platformAttribute.Split('|');
            foreach (var platform in platforms)
            {

                if (String.IsNullOrEmpty(platform))
                    continue;
                // A token matches Linux when it contains "LIN" in any case and "64", and Windows
                // when it contains "WIN" and "64". So "win64|Linux-x64" matches both platforms,
                // and "win32" matches neither.
                if ((finalPlatform & CommandPlatform.Linux_x86_64) != 0 && platform.ToUpperInvariant().Contains("LIN") && platform.Contains("64"))
                {
                    return true;
                }
                if ((finalPlatform & CommandPlatform.Win64) != 0 && platform.ToUpperInvariant().Contains("WIN") && platform.Contains("64"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Used only by the agnostic loader. The attribute being present is enough to throw,
        /// whatever its value.
        /// </summary>
        private static void AssertKeywordsNotUsed(XmlNode node)
        {
            if (node.Attributes != null && node.Attributes["keyword"] != null)
            {
                throw new NotSupportedException(SystemMessage.Format("Keyword flags are not longer supported on element : {0}", node.Name));
            }
        }

        private static void AssertPlatformNotUsed(XmlNode node)
        {
            if (node.Attributes != null && node.Attributes["platform"] != null)
            {
                throw new NotSupportedException(SystemMessage.Format("Platform flags are not longer supported on element : {0}", node.Name));
            }
        }

        /// <summary>
        /// Fills the legacy command's application and arguments and returns that element's env
        /// entries. Because the Arguments getter reports " " for an empty value, two arg children
        /// "a" and "b" build " a b ", with leading and trailing spaces that
        /// NormalizeCommandArguments later trims. Env entries without a name are skipped.
        /// </summary>
        private static IDictionary<string, string> ReadCommandXml1(GenericCommand command, XmlNode xmlNode)
        {
            IDictionary<string, string> env = new Dictionary<string, string>();
            var app = xmlNode.SelectSingleNode("app");
            if (app != null)
            {
                command.Application = app.InnerText;
            }
            var args = xmlNode.SelectSingleNode("args");
            if (args != null)
            {
                var argsSource = args.SelectNodes("arg");
                if (argsSource != null)
                {
                    // An args element with no arg children uses its whole text as the argument
                    // string.
                    if (argsSource.Count == 0)
                        command.Arguments = args.InnerText;

                    // we support collecting the args from sub nodes
                    foreach (XmlNode subnode in argsSource)
                    {
                        command.Arguments += subnode.InnerText + " ";
                    }
                }
            }
            var envtVars = xmlNode.SelectNodes("env");
            foreach (XmlNode subnode in envtVars)
            {
                if (subnode.Attributes["name"] != null)
                    env.Add(subnode.Attributes["name"].InnerText, subnode.InnerText);
            }

            return env;
        }
    }

    /// <summary>
    /// Application and Arguments stay writable so the loaders and ExpandAndNormalize can rewrite
    /// them; the other values are fixed at construction.
    /// </summary>
    public class GenericCommand
    {
        private string _args;

        public GenericCommand(string name, string application, string arguments, string redirectFile, bool appendRedirectFile, bool waitForExit, CommandPlatform platform)
        {
            Name = name;
            Application = application;
            Arguments = arguments;
            RedirectFile = redirectFile;
            AppendRedirectFile = appendRedirectFile;
            WaitForExit = waitForExit;
            Platform = platform;
        }

        public string Name { get; private set; }
        public CommandPlatform Platform { get; private set; }

        public string RedirectFile { get; private set; }
        public bool AppendRedirectFile { get; private set; }
        public bool WaitForExit { get; private set; }
        public string Application { get; set; }
        public string Arguments
        {
            // Callers never see null: null or empty reads back as a single space, so assigning ""
            // and then reading gives " ".
            get { return String.IsNullOrEmpty(_args) ? " " : _args; }
            set { _args = value; }
        }

    }

    /// <summary>
    /// Result of loading a commands file; the internal setters confine filling it to this assembly.
    /// The constructor sets a default name and an empty environment, and leaves Commands null until
    /// a loader assigns it.
    /// </summary>
    public class GenericCommands
    {
        public string LiveLogFileName { get; internal set; }
        public string Name { get; internal set; }
        public int Cores { get; internal set; }
        public long Memory { get; internal set; }
        public bool NodeExclusive { get; internal set; }
        public bool Distributed { get; internal set; }
        public bool AllowLocalScratchOnWindows { get; internal set; }
        public ReadOnlyCollection<GenericCommand> Commands { get; internal set; }
        public CommandPlatform Platform { get; internal set; }
        public IDictionary<string, string> Environment { get; internal set; }
        public string NativeSettings { get; set; }

        public GenericCommands() : base()
        {
            LiveLogFileName = null;
            Name = "unnamed command";
            Cores = 0;
            NodeExclusive = false;

            Environment = new Dictionary<string, string>();
        }

        /// <summary>
        /// The name match ignores case. The first of any duplicate names is returned, or null if
        /// none match; version-2 commands without a name all share "Uninitialized Name".
        /// </summary>
        public GenericCommand GetCommandByName(string name)
        {
            return Commands.FirstOrDefault(command => command.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Mutates the GenericCommand objects already in the group, so every holder of the group
        /// sees the expanded values.
        /// </summary>
        public static void ExpandAndNormalize(GenericCommands commandGroup)
        {
            foreach (var command in commandGroup.Commands)
            {
                command.Application = PathHelper.ExpandEnvironmentVariables(command.Application, true);
                command.Arguments = NormalizeCommandArguments(command.Arguments);
            }
        }

        /// <summary>
        /// Splits on spaces, drops empty tokens, expands and trims each token separately, and
        /// rejoins with single spaces. " a  b " becomes "a b". A quoted argument containing spaces
        /// is split and rejoined the same way.
        /// </summary>
        private static string NormalizeCommandArguments(string commandArgs)
        {
            if (commandArgs == null)
                return commandArgs;

            string normalized = "";
            foreach (string arg in commandArgs.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string argExpanded = PathHelper.ExpandEnvironmentVariables(arg, true);
                if (argExpanded != null)
                    argExpanded = argExpanded.Trim();
                if (!String.IsNullOrEmpty(argExpanded))
                {
                    normalized += argExpanded;
                    normalized += " ";
                }
            }
            return normalized.Trim();
        }
    }

    /// <summary>
    /// Thrown when a version-2 file puts a group-level tag inside a command; it provides the
    /// standard exception constructors, including the serialization one.
    /// </summary>
    [Serializable]
    public class InvalidCommandsFormatException : Exception
    {
        public InvalidCommandsFormatException() { }
        public InvalidCommandsFormatException(string message) : base(message) { }
        public InvalidCommandsFormatException(string message, Exception innerException) : base(message, innerException) { }
        protected InvalidCommandsFormatException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
