/*****************************************************
Desc: This file contains all the non-generic versions of the boilerplates that
      RSM provides. 
 ******************************************************/
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using Melmedex.Rsm.Utilities;
#pragma warning disable 1591

namespace Melmedex.Rsm.ClusterOperations
{
    /// <summary> This class implements the interface IClusterJobCommandDefinition.  It generates the wrapper
    /// script for ClusterJobs.py and, when the uploader uses file transfer, uploads the given files, the
    /// wrapper script and (unless it is taken from the install) ClusterJobs.py to the cluster side.
    /// </summary>
    public class DefaultClusterJobCommandDefinition : Melmedex.Rsm.ClusterIntegration.Interfaces.IClusterJobCommandDefinition
    {
        /// <summary>
        /// Whether this uploader reports UsesTransfer decides if Evaluate uploads anything at all.
        /// </summary>
        private readonly ICanUploadInputFiles _inputFileUploader;
        /// <summary>
        /// Extra input files to upload; the four-argument constructor passes an empty list, so then
        /// only the wrapper script and possibly ClusterJobs.py are sent.
        /// </summary>
        private readonly ReadOnlyCollection<string> _filesToUpload;
        /// <summary>
        /// Cluster-side staging directory: joined with the control file name (and, when not using
        /// the install copy, with ClusterJobs.py) in the Python arguments, and written into the
        /// wrapper script as the shared directory checked on the execution host.
        /// </summary>
        private readonly string _clusterStagingPath;
        /// <summary>
        /// Local directory where the wrapper script file is written before any upload.
        /// </summary>
        private readonly string _localStagingPath;
        /// <summary>
        /// Joined to the cluster staging path and passed as the last argument to ClusterJobs.py.
        /// </summary>
        private readonly string _controlFileName;

        public DefaultClusterJobCommandDefinition(ICanUploadInputFiles inputFileUploader, ReadOnlyCollection<string> filesToUpload, string localStagingPath, string clusterStagingPath, string controlFileName)
        {
            // Only the uploader is validated, because Evaluate calls it on every run; the other
            // arguments are stored as given.
            if (inputFileUploader == null)
                throw new ArgumentNullException("inputFileUploader");

            _inputFileUploader = inputFileUploader;
            _filesToUpload = filesToUpload;
            _localStagingPath = localStagingPath;
            _clusterStagingPath = clusterStagingPath;
            _controlFileName = controlFileName;
        }

        public DefaultClusterJobCommandDefinition(ICanUploadInputFiles inputFileUploader, string localStagingPath, string clusterStagingPath, string controlFileName):
            this(inputFileUploader, new List<string>().AsReadOnly(), localStagingPath, clusterStagingPath, controlFileName)
        {
        }

        /// <summary>
        /// This will generate the wrapper script for the cluster job and upload the input files
        /// when file transfer is used. Returns the name of the wrapper script.
        /// </summary>
        public string Evaluate(IJobHandle jobHandle, Melmedex.Rsm.ClusterIntegration.Platform targetPlatform)
        {
            // Get escaped command first as it is needed for generating platform specific job script
            string hpcJobCommand = GetHpcJobCommand(targetPlatform, false);

            // The same flag drives both the argument string and the upload list, so the script
            // path passed to Python matches where ClusterJobs.py actually ends up.
            bool useClusterJobsFromInstall =
                ClusterIntegration.Variables.VariableUtilities.UseClusterJobsFromInstall();

            string args = GetHpcJobCommandArguments(targetPlatform, _clusterStagingPath, useClusterJobsFromInstall, _controlFileName);
            // Generate wrapper script file that will be used to wrap ClusterJobs.py and get
            // exit code from the execution host even if the job failed
            string wrapperScript = GenerateClusterJobWrapperScript(targetPlatform, _localStagingPath, _clusterStagingPath, hpcJobCommand, args);

            // Without transfer nothing is uploaded, but the wrapper script is still written to the
            // local staging path and its name returned.
            if (_inputFileUploader.UsesTransfer())
            {
                // Copies the read-only field into a new list so the added entries never change the
                // stored collection and repeated Evaluate calls don't accumulate them.
                var fileList = new List<string>(_filesToUpload);

                if (!useClusterJobsFromInstall)
                {
                    // ClusterJobs.py
                    fileList.Add("ClusterJobs.py");
                }

                // The wrapper script is added as its bare file name ("clusterjob.sh" or
                // "clusterjob.bat"), not the full local path.
                fileList.Add(wrapperScript);

                _inputFileUploader.UploadInputFiles(jobHandle, fileList);
            }

            // The caller gets only the script's file name; the file itself lives in the local
            // staging path.
            return wrapperScript;
        }

        /// <summary>
        /// Generate command to call ClusterJobs.py correct on Windows or Linux of the cluster nodes.
        /// </summary>
        internal static string GetHpcJobCommand(Melmedex.Rsm.ClusterIntegration.Platform targetPlatform, bool needEscapedQuotes)
        {
            string clusterCommand;

            // Picks the CPython path relative to the root directory for the target platform, so
            // both branches below share one relative path.
            string cpythonRelPathUnderAwpRoot = PathHelper.GetCPythonPathUnderAwpRoot(targetPlatform == Melmedex.Rsm.ClusterIntegration.Platform.Linux ? CommandPlatform.Linux : CommandPlatform.Windows);

            // The root is referenced through its environment variable so it is expanded on the
            // execution host: with a variable named NAME and relative path R, Linux gives
            // "$NAME/R" and Windows "%NAME%/R".
            if (targetPlatform == Melmedex.Rsm.ClusterIntegration.Platform.Linux)
                clusterCommand = string.Format(CultureInfo.InvariantCulture, "${0}/{1}", ApplicationConfiguration.AwpRootEnvironmentVariableName, cpythonRelPathUnderAwpRoot);
            else
                clusterCommand = string.Format(CultureInfo.InvariantCulture, "%{0}%/{1}", ApplicationConfiguration.AwpRootEnvironmentVariableName, cpythonRelPathUnderAwpRoot);

            // For a command X the escaped form is \""X"\" ; Evaluate always asks for the unescaped
            // form.
            if (needEscapedQuotes)
                return string.Format(CultureInfo.InvariantCulture, @"\""""{0}""\""", clusterCommand);

            return clusterCommand;
        }

        internal static string GetHpcJobCommandArguments(Melmedex.Rsm.ClusterIntegration.Platform targetPlatform, string clusterStagingPath, bool useClusterJobsFromInstall, string controlFileName)
        {
            string args = null;

            if (useClusterJobsFromInstall)
            {
                // A RSM_HPC_CLUSTERSCRIPTS_LOCATION value on the submitting machine overrides the
                // scripts folder; when it is unset or empty the path falls back to
                // "$NAME/RSM/Config/scripts" on Linux or "%NAME%/RSM/Config/scripts" otherwise,
                // for a root variable named NAME.
                string inscriptsPath = Environment.GetEnvironmentVariable("RSM_HPC_CLUSTERSCRIPTS_LOCATION");
                if (string.IsNullOrEmpty(inscriptsPath))
                {
                    string env = string.Format(CultureInfo.InvariantCulture, targetPlatform == Melmedex.Rsm.ClusterIntegration.Platform.Linux ? "${0}" : "%{0}%", ApplicationConfiguration.AwpRootEnvironmentVariableName);
                    inscriptsPath = string.Format(CultureInfo.InvariantCulture, "{0}/RSM/Config/scripts", env);
                }

                // Example: scripts folder "/opt/s", staging "/stage", control "ctl.xml" gives -B
                // -E "/opt/s/ClusterJobs.py" "/stage/ctl.xml"; -B stops Python writing bytecode
                // files and -E makes it ignore PYTHON* environment variables.
                args = string.Format(CultureInfo.InvariantCulture, "-B -E \"{0}/{1}\" \"{2}\"", inscriptsPath, "ClusterJobs.py", Path.Combine(clusterStagingPath, controlFileName));
            }
            else
            {
                // Use file that has been transferred to cluster
                args = string.Format(CultureInfo.InvariantCulture, "-B -E \"{0}\" \"{1}\"", Path.Combine(clusterStagingPath, "ClusterJobs.py"), Path.Combine(clusterStagingPath, controlFileName));
            }

            // need use '/' on Linux otherwise python will treat this as a escape character
            if (targetPlatform == ClusterIntegration.Platform.Linux)
                args = args.Replace('\\', '/');

            // Only Linux arguments are rewritten; Windows arguments keep the separators produced
            // by Path.Combine on the submitting machine.
            return args;
        }

        /// <summary>
        /// Any platform other than Linux gets the batch script.
        /// </summary>
        internal static string GenerateClusterJobWrapperScript(Melmedex.Rsm.ClusterIntegration.Platform targetPlatform, string scriptDirectoryPath,
            string stagingDirectoryPath, string command, string commandArgs)
        {
            if (targetPlatform == Melmedex.Rsm.ClusterIntegration.Platform.Linux)
                return GenerateClusterJobWrapperScriptLinux(scriptDirectoryPath, stagingDirectoryPath, command, commandArgs);
            else
                return GenerateClusterJobWrapperScriptWindows(scriptDirectoryPath, stagingDirectoryPath, command, commandArgs);
        }

        /// <summary>
        /// Writes clusterjob.sh into the local script directory; on the host it checks, in order,
        /// the staging directory (1008), that the root variable is set (1000), that its directory
        /// exists (1009) and that the command file exists (1007), writing the failing code to
        /// exitcode.rsmout in the staging directory before exiting with it.
        /// </summary>
        internal static string GenerateClusterJobWrapperScriptLinux(string scriptDirectoryPath, string stagingPath, string command, string commandArgs)
        {
            string filename = Path.Combine(scriptDirectoryPath, "clusterjob.sh");
            // Quotes only the command, e.g. "$NAME/R" followed by the already quoted arguments.
            string cmd = string.Format(CultureInfo.InvariantCulture, @"""{0}"" {1}", command, commandArgs);
            string errorLogCmdPath = PathHelper.Combine(true, stagingPath, "exitcode.rsmout");

            using (var sw = new StreamWriter(filename))
            {
                // Forces LF line endings, since StreamWriter otherwise uses Environment.NewLine,
                // which is CRLF when the script is generated on Windows and would break /bin/sh
                // parsing.
                sw.NewLine = "\n";
                sw.WriteLine("#!/bin/sh");
                sw.WriteLine("echo job started on $(hostname)");
                sw.WriteLine("# check shared cluster directory");
                sw.WriteLine("ClusterSharedDirectory=\"{0}\"", stagingPath);
                // The doubled braces are format escapes that emit the literal braces of a shell
                // command group, so echo and exit run only when the test fails.
                sw.WriteLine("[ -d \"$ClusterSharedDirectory\" ] || {{ echo \"Shared cluster directory does not exist on execution host, make sure it is mounted, shared out and can be accessed from all nodes.\"; echo 1008 > \"{0}\"; exit 1008; }}", errorLogCmdPath);
                sw.WriteLine("# check AWP_ROOT");
                sw.WriteLine("echo {0}=${0}", ApplicationConfiguration.AwpRootEnvironmentVariableName);
                sw.WriteLine("[ -z \"${0}\" ] && echo \"{0} is not set on execution host\" && echo 1000 > \"{1}\" && exit 1000", ApplicationConfiguration.AwpRootEnvironmentVariableName, errorLogCmdPath);
                sw.WriteLine("[ -d \"${0}\" ] || {{ echo \"{0} directory does not exist on execution host\"; echo 1009 > \"{1}\"; exit 1009; }}", ApplicationConfiguration.AwpRootEnvironmentVariableName, errorLogCmdPath);
                sw.WriteLine("# check command can be found");
                sw.WriteLine("command=\"{0}\"", command);
                sw.WriteLine("[ -f \"$command\" ] || {{ echo \"$command not found\"; echo 1007 > \"{0}\"; exit 1007; }}", errorLogCmdPath);
                sw.WriteLine("# running the cluster commmand");
                sw.WriteLine("echo command: {0}", cmd);
                // The cluster command is the script's last line, so its exit status becomes the
                // script's exit status.
                sw.WriteLine(cmd);
                sw.Close();
            }

            // Returns the bare name while the file was written to the combined local path.
            return "clusterjob.sh";
        }

        internal static string GenerateClusterJobWrapperScriptWindows(string scriptDirectoryPath, string stagingPath, string command, string commandArgs)
        {
            string filename = Path.Combine(scriptDirectoryPath, "clusterjob.bat");
            string cmd = string.Format(CultureInfo.InvariantCulture, @"""{0}"" {1}", command, commandArgs);
            // Unlike the Linux script, this path is joined with Path.Combine, using the submitting
            // machine's separator.
            string errorLogCmdPath = Path.Combine(stagingPath, "exitcode.rsmout");
            
            using (StreamWriter sw = new StreamWriter(filename))
            {
                sw.WriteLine("@ECHO OFF");
                sw.WriteLine("SETLOCAL");
                sw.WriteLine("ECHO Job started on %COMPUTERNAME%");
                // errno holds the script's final exit code and stays 0 when every check and the
                // command succeed.
                sw.WriteLine("SET /A errno=0");
                sw.WriteLine("ECHO ClusterSharedDirectory={0}", stagingPath);
                // Testing "dir\." succeeds only when the path exists as a directory, not as a
                // plain file.
                sw.WriteLine(@"IF NOT EXIST ""{0}\."" goto NOSTAGINGDIR", stagingPath);
                sw.WriteLine("ECHO {0}=%{0}%", ApplicationConfiguration.AwpRootEnvironmentVariableName);
                sw.WriteLine(@"IF ""%{0}%"" == """" GOTO NOAWPROOTENV", ApplicationConfiguration.AwpRootEnvironmentVariableName);
                sw.WriteLine(@"IF NOT EXIST ""%{0}%\."" goto NOAWPROOTDIR", ApplicationConfiguration.AwpRootEnvironmentVariableName);
                sw.WriteLine("ECHO Command={0}", command);
                sw.WriteLine(@"IF NOT EXIST ""{0}"" goto NOCOMMAND", command);
                sw.WriteLine("ECHO running the commmand");
                sw.WriteLine("ECHO command: {0}", cmd);
                sw.WriteLine(cmd);
                // Copies a nonzero exit code from the command into errno, then the success path
                // jumps to END, skipping every error block below.
                sw.WriteLine("IF %ERRORLEVEL% NEQ 0 SET /A errno=%ERRORLEVEL%");
                sw.WriteLine("GOTO END");
                // Each error block writes its code to exitcode.rsmout, sets errno to the same code
                // and jumps to END; the checks above run in the same order as in the Linux script.
                sw.WriteLine(":NOAWPROOTENV");
                sw.WriteLine("ECHO The {0} environment variable was NOT detected.", ApplicationConfiguration.AwpRootEnvironmentVariableName);
                sw.WriteLine("ECHO 1000 > \"{0}\"", errorLogCmdPath);
                sw.WriteLine("SET /A errno=1000");
                sw.WriteLine("GOTO END");
                sw.WriteLine(":NOCOMMAND");
                sw.WriteLine("ECHO Command was NOT detected on execution host.");
                sw.WriteLine("ECHO 1007 > \"{0}\"", errorLogCmdPath);
                sw.WriteLine("SET /A errno=1007");
                sw.WriteLine("GOTO END");
                sw.WriteLine(":NOSTAGINGDIR");
                sw.WriteLine("ECHO Shared cluster directory does not exist on execution node, make sure it is shared and can be accessed from all nodes.");
                sw.WriteLine("ECHO 1008 > \"{0}\"", errorLogCmdPath);
                sw.WriteLine("SET /A errno=1008");
                sw.WriteLine("GOTO END");
                sw.WriteLine(":NOAWPROOTDIR");
                sw.WriteLine("ECHO {0} directory does not exist on execution host.", ApplicationConfiguration.AwpRootEnvironmentVariableName);
                sw.WriteLine("ECHO 1009 > \"{0}\"", errorLogCmdPath);
                sw.WriteLine("SET /A errno=1009");
                sw.WriteLine("GOTO END");
                sw.WriteLine(":END");
                // EXIT /B makes errno the batch file's exit code without closing the calling
                // shell.
                sw.WriteLine("EXIT /B %errno%");
                sw.Close();
            }

            return "clusterjob.bat";
        }
    }
}
