using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Melmedex.Rsm.ClusterIntegration.Variables;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.ClusterIntegration
{
    /// <summary>
    ///  Util class
    /// </summary>
    public static class HpcCommandsUtilities
    {
        #region Environment Variable Keys
        /// <summary>
        /// Number of cores
        /// </summary>
        public const string CoresVariableName = "RSM_HPC_CORES";

        /// <summary>
        /// Amount of memory (in MB)
        /// </summary>
        public const string MemoryVariableName = "RSM_HPC_MEMORY";

        /// <summary>
        /// True: job can run on multiple machines, False: job must run on one machine
        /// </summary>
        public const string DistributedVariableName = "RSM_HPC_DISTRIBUTED";

        /// <summary>
        /// True: job can not share machines with other jobs, False: job can run with other jobs on the same machine
        /// </summary>                
        public const string ExclusiveVariableName = "RSM_HPC_NODE_EXCLUSIVE";

        /// <summary>
        /// SGE Parallel Environment (List of environment variables to define on all execution hosts before operation is run
        /// </summary>                                
        public const string ParallelEnvironmentVariableName = "RSM_HPC_SGE_PE";

        /// <summary>
        /// Cluster Queue name
        /// </summary>        
        public const string ClusterQueueVariableName = "RSM_HPC_QUEUE";

        /// <summary>
        /// RSM Queue name
        /// </summary>                                
        public const string ConfiguredQueueVariableName = "RSM_HPC_RSMQUEUE";                                

        /// <summary>
        /// Enable the RSM server test mode to drive the server without submitting jobs to the cluster
        /// </summary>                                
        public const string EnableServerTestModeVariableName = "RSM_SERVER_TEST";
        
        /// <summary>
        /// Current user name
        /// </summary>
        public const string UserNameVariableName = "RSM_HPC_USER";        
        
        /// <summary>
        /// Location of the working directory on the file server. Not used on the cluster.
        /// </summary>        
        public const string WorkingDirectoryVariableName = "RSM_HPC_WORKDIR";        

        /// <summary>
        /// Job Type
        /// </summary>                                
        public const string JobTypeVariableName = "RSM_HPC_JOBTYPE";

        /// <summary>
        /// Native job submission options
        /// </summary>                                        
        public const string NativeOptionsVariableName = "RSM_HPC_NATIVEOPTIONS";

        /// <summary>
        /// Python home directory
        /// </summary>                                        
        public const string PythonHomeVariableName = "RSM_PYTHON_HOME";
        
        /// <summary>
        /// Location of the MELMEDEX installation directory on the file server. Not used on the cluster.
        /// </summary>
        public const string LocalInstallDirectoryVariableName =
            "RSM_HPC_MELMEDEX_LOCAL_INSTALL_DIRECTORY";

        /// <summary>
        ///  RSM version
        /// </summary>                        
        public const string VersionVariableName = "RSM_HPC_VERSION";
        
        /// <summary>
        ///  Operating system on file server
        /// </summary>                        
        public const string LocalPlatformVariableName = "RSM_HPC_LOCAL_PLATFORM";

        /// <summary>
        /// Standard Out File Name
        /// </summary>
        public const string StandardOutputFileVariableName = "RSM_HPC_STDOUTFILE";
        
        /// <summary>
        /// Standard Err File Name
        /// </summary>
        public const string StandardErrorFileVariableName = "RSM_HPC_STDERRFILE";

        /// <summary>
        /// Standard Out File Name while job progress (Live Logging)
        /// </summary>
        public const string StandardOutputLiveLogFileVariableName = "RSM_HPC_STDOUTLIVE";

        /// <summary>
        /// Standard Error File Name while job progess (Live Logging)
        /// </summary>
        public const string StandardErrorLiveLogFileVariableName = "RSM_HPC_STDERRLIVE";
        #endregion

        #region Client/Submission Machine Environment Variable Keys
        /// <summary>
        /// User name for protocol connections
        /// </summary>
        public const string ProtocolOption1UserNameVariableName = "RSM_HPC_PROTOCOL_OPTION1";

        /// <summary>
        /// Machine name for protcol connections
        /// </summary>
        public const string ProtocolOption2MachineNameVariableName = "RSM_HPC_PROTOCOL_OPTION2";

        /// <summary>
        /// File path on RSM client for keys for protocol connections
        /// </summary>
        public const string ProtocolOption3KeyPathVariableName = "RSM_HPC_PROTOCOL_OPTION3";
        #endregion 

        #region Xml Loading and Common Checks

        internal static void SkipFromStartOfFileToFirstValidElement(XmlReader newlyCreatedReader)
        {
            // Two reads step past the start of the document; this assumes the first useful node
            // comes within two reads.
            newlyCreatedReader.Read();
            newlyCreatedReader.Read();
        }

        internal static void AssertCompatibleVersion(XmlReader readerOnJobCommandsElement, string elementName, int minCompatableVersion)
        {
            // Recursion advances one node per call, so a long file before the element deepens the
            // stack by one frame per node.
            if (readerOnJobCommandsElement.Name != elementName && !readerOnJobCommandsElement.EOF)
            {
                // keep reading until we reach element <elementName>
                readerOnJobCommandsElement.Read();
                AssertCompatibleVersion(readerOnJobCommandsElement, elementName, minCompatableVersion);
            }
            else if (readerOnJobCommandsElement.EOF)
            {
                // if we reach the end of the file without seeing element <elementName> then need to throw
                throw new XmlVersionException(Message.Format(@"Missing '{0}' element", elementName));
            }

            // Reached after the recursive call returns, so the reader should sit on the wanted
            // element by now.
            var versionStr = readerOnJobCommandsElement.GetAttribute(@"version");

            if (versionStr == null)
            {
                throw new XmlVersionException(Message.Format(@"Missing version attribute on '{0}' element", elementName));
            }

            // Non-numeric or out-of-range versions make int.Parse throw FormatException or
            // OverflowException, not XmlVersionException.
            var version = int.Parse(versionStr, CultureInfo.InvariantCulture);

            // Newer versions are accepted; only versions below the minimum are refused, for
            // example version 1 with a minimum of 2.
            if (version < minCompatableVersion)
            {
                throw new XmlVersionException(Message.Format(@"Invalid hpc commands file format. Only versions {0} or higher are supported.  The file version found was: {1}", minCompatableVersion, version));
            }
        }
        #endregion

        #region Environment Variable Expansion

        /// <summary>
        /// Creates a string with expanded variables and environment variables.  
        /// Variables precede environment variables and values are expanded in the value's order,
        /// and the environment variables are expanded last and in order.
        /// </summary>
        /// <param name="values">String in which to expand variables and environment variable</param> 
        /// <param name="variables">Variables to expand in the order expansion needs to be done in</param>
        /// <returns>String with expanded variables and environment variables</returns>
        public static string ExpandVariablesAndEnvironmentVariables(string values, IDictionary<string, VariableValue> variables)
        {
            if (variables == null)
                throw new ArgumentNullException("variables");

            // Unwraps each VariableValue to its plain string before expansion.
            return ExpandVariablesAndEnvironmentVariables(values, variables.ToDictionary(pair => pair.Key, pair => pair.Value.Value));
        }

        /// <summary>
        /// Creates a string with expanded variables and environment variables.  
        /// Variables precede environment variables and values are expanded in the value's order,
        /// and the environment variables are expanded last and in order.
        /// </summary>
        /// <param name="values">String in which to expand variables and environment variable</param> 
        /// <param name="variables">Variables to expand in the order expansion needs to be done in</param>
        /// <returns>String with expanded variables and environment variables</returns>
        public static string ExpandVariablesAndEnvironmentVariables(string values, IDictionary<string, string> variables)
        {
            return EnvironmentVariableUtilities.ExpandVariablesAndEnvironmentVariables(values, variables);
        }

        /// <summary>
        /// Returns a dictionary of all RSM defined variables and their values
        /// </summary>
        /// <returns>A dictionary of all RSM defined variables and their values</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "Leave last")]
        public static IDictionary<string, VariableValue> GetRsmDefinedVariables(
            ResourceData resourceData, TaskData taskData, OtherData otherData)
        {            
            // All three groups are built before merging so the merge order below decides who wins
            // on duplicate names.
            var autoGeneratedResourceVariables = GetResourceRelatedEnvironmentVariables(resourceData);
            var autoGeneratedJobVariables = GetJobSpecificEnvironmentVariables(taskData);
            var autoGeneratedOtherEnvironmentVariables = GetOtherEnvironmentVariables(otherData);

            // NOTE: there is some order dependent stuff going on here.
            // Variables.Add has overwrite = false, and how these
            // are arranged really matters when it comes to overwriting.
            // BUT,  nativeSettingsVariable (which may be defined elsewhere)
            // is used to expand any other variable defined previously in
            // the dictionary so we need to add the other environment variables,
            // get the native settings, then add the native settings.
            var variables = new VariableDictionary(autoGeneratedResourceVariables);            
            VariableUtilities.AddDictionaryToDictionary(variables, autoGeneratedJobVariables);                        
            VariableUtilities.AddDictionaryToDictionary(variables, autoGeneratedOtherEnvironmentVariables);
            // Native settings are expanded against the variables gathered so far, so they can
            // refer to resource, job and other values but not to themselves.
            var nativeSettingsVariable = GetNativeSettingsEnvironmentVariable(resourceData.NativeSettings, variables);            
            VariableUtilities.AddDictionaryToDictionary(variables, nativeSettingsVariable);
            
            return variables;
        }

        /// <summary>
        /// Returns a dictionry of all RSM defined variables and their values include the protocols client environment variables
        /// </summary>
        /// <returns>A dictionary of all RSM defined variables and their values</returns>
        public static IDictionary<string, VariableValue> GetRsmDefinedVariablesWithSsh(
            ResourceData resourceData, TaskData taskData, OtherData otherData, SshProtocolData sshProtocolData)
        {            
            var variables = GetRsmDefinedVariables(resourceData, taskData, otherData);
            var sshAutoGeneratedVariables = GetSshProtocolEnviromentVariables(sshProtocolData, otherData.IsLocalPlatformWindows);
            // SSH variables go in last, after native settings, so without overwrite they cannot
            // replace an earlier name.
            VariableUtilities.AddDictionaryToDictionary(variables, sshAutoGeneratedVariables);
            return variables;
        }
        #endregion

        #region BaseDirectory/Install Directories

        #region Variable Gathering Methods
        internal static IDictionary<string, VariableValue> GetResourceRelatedEnvironmentVariables(
            ResourceData resourceData)
        {
            var variables = new VariableDictionary();

            // A core count of -1 means no resource data: no cores, memory, distribution, queue or
            // parallel environment variables are set.
            if (resourceData.Cores == -1)
            {
                return variables;                
            }

            variables.Add(CoresVariableName, resourceData.Cores.ToString(CultureInfo.InvariantCulture));

            // Memory of zero or less is left out instead of being written as a value.
            if (resourceData.Memory > 0)
            {
                variables.Add(MemoryVariableName, resourceData.Memory.ToString(CultureInfo.InvariantCulture));
            }
            variables.Add(DistributedVariableName, resourceData.IsDistributed ? "TRUE" : "FALSE");
            variables.Add(ExclusiveVariableName, resourceData.IsNodeExclusive ? "TRUE" : "FALSE");
            // The parallel environment is set only when it holds non-whitespace text.
            if (!string.IsNullOrWhiteSpace(resourceData.SgeParallelEnvironment))
                variables.Add(ParallelEnvironmentVariableName, resourceData.SgeParallelEnvironment);

            // Any native settings containing "-q" suppress the queue variable, so the queue given
            // there takes over; the match is a plain substring, so text such as "-quiet" matches
            // too.
            if (string.IsNullOrEmpty(resourceData.NativeSettings) || !resourceData.NativeSettings.Contains(@"-q"))
            {
                variables.Add(ClusterQueueVariableName, resourceData.ClusterQueue);
            }
            return variables;
        }

        internal static IDictionary<string, VariableValue> GetJobSpecificEnvironmentVariables(TaskData taskData)
        {
            return new VariableDictionary()
            {
                {UserNameVariableName, taskData.User},
                { WorkingDirectoryVariableName, taskData.WorkingDirectory },
                { JobTypeVariableName, taskData.JobType},                
            };
        }

        internal static IDictionary<string, VariableValue> GetNativeSettingsEnvironmentVariable(
            string nativeSettings, IDictionary<string, VariableValue> variablesDefinedSoFar)
        {
            // Expansion happens once here, so variables added later are not seen inside native
            // options.
            nativeSettings = ExpandVariablesAndEnvironmentVariables(nativeSettings, variablesDefinedSoFar);
            return new VariableDictionary()
            {
                {NativeOptionsVariableName, nativeSettings}
            };
        }

        internal static IDictionary<string, VariableValue> GetOtherEnvironmentVariables(OtherData otherData)
        {
            var variables = new VariableDictionary();            
            variables.Add(LocalInstallDirectoryVariableName, otherData.LocalInstallDirectory);
            variables.Add(VersionVariableName, ApplicationConfiguration.VersionInfo.VersionString);            
            variables.Add("RSM_HPC_STAGING", otherData.ClusterStagingDirectory);            
            variables.Add(LocalPlatformVariableName, (otherData.IsLocalPlatformWindows ? @"Windows" : @"Linux"));
            // Only the target platform is added as overwritable, so a later entry for this name
            // can replace it.
            variables.AddOverwritable("RSM_HPC_CLUSTER_TARGET_PLATFORM", otherData.IsTargetPlatformWindows ? @"Windows" : @"Linux");
            variables.Add(StandardOutputFileVariableName, otherData.StdoutFileName);
            variables.Add(StandardErrorFileVariableName, otherData.StderrFileName);
            variables.Add(StandardOutputLiveLogFileVariableName, otherData.StdoutLiveFileName);
            variables.Add(StandardErrorLiveLogFileVariableName, otherData.StderrLiveFileName);
            variables.Add("RSM_HPC_SCRIPTS_DIRECTORY_LOCAL", otherData.RsmScriptsDirectoryLocal);
            variables.Add("RSM_HPC_SCRIPTS_DIRECTORY", otherData.RsmScriptsDirectory);
            variables.Add("RSM_HPC_SUBMITHOST", otherData.SubmitHost);
            return variables;
        }

        internal static IDictionary<string, VariableValue> GetSshProtocolEnviromentVariables(SshProtocolData protocolData, 
            bool isLocalPlatformWindows)
        {
            var variables = new VariableDictionary();
            variables.Add(ProtocolOption1UserNameVariableName, protocolData.UserName);
            variables.Add(ProtocolOption2MachineNameVariableName, protocolData.MachineName);
            // The key path is passed on only when the local platform is Windows.
            if(isLocalPlatformWindows)
                variables.Add(ProtocolOption3KeyPathVariableName, protocolData.KeyPath);
            return variables;
        }
        #endregion

        #endregion
    }
}
