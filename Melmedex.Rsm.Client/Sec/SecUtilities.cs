using System;
using System.IO;
using Melmedex.Rsm.Client.CommandsXml;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.CommandsXml;
using FileStream = System.IO.FileStream;

namespace Melmedex.Rsm.Client.Sec
{
    /// <summary>
    /// Contains constants and methods for interacting with SEC
    /// </summary>
    public static class SecUtilities
    {
        internal const string SecFileName = @"runsec.py";
        internal const string SecInputWriterFileName = @"secInputWriter.py";

        internal const string SecInterruptFileName = @"sec.interrupt";

        private const string RunShellScriptNameWindows = @"runsec.bat";
        private const string RunShellScriptNameLinux = @"runsec.sh";
        private const string SecLocationUnderAwpRoot = @"SEC/SolverExecutionController";

        internal const string CustomSecLocationEnvironmentVariable = @"SEC_CUSTOM_LOCATION";
        internal const string OperationModeEnvironmentVariable = @"SEC_OP_MODE";
        internal const string DisableAaSEnvironmentVariable = @"SEC_DISABLE_AAS";

        internal const string ExpertPropertiesEnvironmentVariable = @"SEC_EXPERT_PROPERTIES";

        /// <summary>
        /// An empty value counts as not defined, the same as an unset one.
        /// </summary>
        internal static bool IsCustomLocationDefined
        {
            get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(CustomSecLocationEnvironmentVariable)); }
        }

        internal static bool AreExpertPropertiesDefined
        {
            get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(ExpertPropertiesEnvironmentVariable)); }
        }

        /// <summary>
        /// Invoke a SEC interrupt
        /// </summary>
        public static void InvokeInterrupt(string executingSecWorkingDirectory)
        {
            // Creating, or truncating, an empty file is the whole signal; the running controller
            // watches for this file name in its working directory.
            using (FileStream fileStream = new FileStream(Path.Combine(executingSecWorkingDirectory, SecUtilities.@SecInterruptFileName), FileMode.Create))
            {

            }
        }

        /// <summary>Returns the RSM Path of the runsec.py</summary>
        public static string SecPath(bool linuxFormat)
        {
            return GetLocationOfRootSecScriptOutsideOfWorkingDirectory(linuxFormat, SecFileName);
        }

        /// <summary>Returns the RSM path of the secInputWriter.py</summary>
        public static string SecInputWriterPath(bool linuxFormat)
        {
            return GetLocationOfRootSecScriptOutsideOfWorkingDirectory(linuxFormat, SecInputWriterFileName);
        }

        /// <summary>
        /// Generates the SEC <c>commands.xml</c>
        /// </summary>
        /// <param name="clientDirectory">The directory to write the generated <c>commands.xml</c> to</param>
        /// <param name="rsmCommandName">Name of the <c>command</c> in the <c>commands.xml</c></param>
        /// <param name="numberOfProcesses">The number of processes requests. The number of <c>core</c>s in the <c>commands.xml</c>.</param>
        public static void GenerateSecCommandsXmlFile(string clientDirectory, string rsmCommandName, int numberOfProcesses)
        {
            var commandsXmlFile = new CommandsXmlFile(rsmCommandName, numberOfProcesses);
            var secCommandsXmlFile = new SecCommandsXmlFile(commandsXmlFile, true, true);
            
            secCommandsXmlFile.SaveToDirectory(clientDirectory);
        }

        /// <summary>Returns the python flags to use with SEC</summary>
        public static string GetPythonFlags()
        {
            // The trailing space lets callers append the script path directly.
            return "-E -B ";
        }

        /// <summary>
        /// Returns the path to the python executable with any environment variable fully expanded.
        /// </summary>
        public static string GetExpandedPythonExecutablePath()
        {
            return Environment.ExpandEnvironmentVariables(GetPythonExecutablePath());
        }

        /// <summary>Returns the Windows Path of the Python executable to use with SEC</summary>
        public static string GetWindowsPythonExecutablePath()
        {
            return GetPythonExecutablePath(false);
        }

        /// <summary>Returns the Linux Path of the Python executable to use with SEC</summary>
        public static string GetLinuxPythonExecutablePath()
        {
            return GetPythonExecutablePath(true);
        }

        /// <summary>Returns the Path of the Python executable to use with SEC for the current Platform</summary>
        public static string GetPythonExecutablePath()
        {
            return GetPythonExecutablePath(!PlatformHelper.IsOnWindows);
        }

        /// <summary>Returns the Path of the requested Python executable to use with SEC</summary>
        public static string GetPythonExecutablePath(bool linuxFormat)
        {
            var pythonPath = PathHelper.GetCPythonPathUnderAwpRoot(linuxFormat ? CommandPlatform.Linux : CommandPlatform.Windows);
            // The result contains an unexpanded %VAR% token; GetExpandedPythonExecutablePath
            // expands it for the current process.
            return "%" + ApplicationConfiguration.AwpRootEnvironmentVariableName + "%/" + pythonPath;
        }

        /// <summary>Returns the RSM Path to the shell script to use with SEC for windows</summary>
        public static string GetWindowsShellScriptPath()
        {
            return "%" + ApplicationConfiguration.AwpRootEnvironmentVariableName + @"%\SEC\SolverExecutionController\runsec.bat";
        }

        /// <summary>Returns the RSM Path to the shell script to use with SEC for linux</summary>
        public static string GetLinuxShellScriptPath()
        {
            return "%" + ApplicationConfiguration.AwpRootEnvironmentVariableName + @"%/SEC/SolverExecutionController/runsec.sh";
        }

        /// <summary> This class currently makes the windows commands.xml file before it makes the conversion, 
        /// and <c>awp_root###</c> and <c>%awp_root###%\</c> will be replaced by its actual content in the SEC file.<br/>
        /// So here we need to fix the path names to use <c>$AWP_ROOT###</c> or <c>%AWP_ROOT###%</c>.<br/>
        /// Model from rsmcluster.exe</summary>
        internal static string FixPathForRsm(string pathString)
        {
            // Replaces each raw root folder, only when it appears as a whole segment between
            // slashes, with its %KEY% token, so the path resolves on the machine that runs the
            // job. Only forward-slash paths are matched.
            var awpRootPaths = PlatformHelper.GetRsmPlatforms(CommandPlatform.Linux);
            foreach (var awpRootPath in awpRootPaths)
            {
                var rawRootPath = @"/" + awpRootPath.Value + @"/";

                var expandedPath = @"/%" + awpRootPath.Key + @"%/";
                pathString = pathString.Replace(rawRootPath, expandedPath);
            }

            return pathString;
        }

        /// <summary>
        /// Does nothing when the expert-properties variable is unset or empty; otherwise its inputs
        /// and modifiers are added to the input file.
        /// </summary>
        internal static void WriteExpertPropertiesFromEnvironment(this ISecInputWriter inputWriter)
        {
            if(!AreExpertPropertiesDefined)
                return;

            var expertProperties = Environment.GetEnvironmentVariable(ExpertPropertiesEnvironmentVariable);
            var inputs = ExpertPropertiesParser.ExtractInputs(expertProperties);
            var modifiers = ExpertPropertiesParser.ExtractModifiers(expertProperties);

            SecInputWriter.AddToSecInputFile(inputWriter, inputs, modifiers);
        }

        private static string GetLocationOfRootSecScriptOutsideOfWorkingDirectory(bool linuxFormat, string scriptFileName)
        {
            return SecLocationOutsideOfWorkingDirectory(linuxFormat) + @"/" + scriptFileName;
        }

        /// <summary>
        /// A non-empty custom location wins and is used exactly as given, with no platform
        /// formatting. Otherwise Linux uses $VAR/ and Windows uses %VAR%/, both with forward
        /// slashes.
        /// </summary>
        private static string SecLocationOutsideOfWorkingDirectory(bool linuxFormat)
        {
            var customLocation = Environment.GetEnvironmentVariable(CustomSecLocationEnvironmentVariable);

            if (!string.IsNullOrEmpty(customLocation))
                return customLocation;

            if (linuxFormat)
                return "$" + ApplicationConfiguration.AwpRootEnvironmentVariableName + @"/" + SecLocationUnderAwpRoot;

            return "%" + ApplicationConfiguration.AwpRootEnvironmentVariableName + @"%/" + SecLocationUnderAwpRoot;
        }
    }
}
