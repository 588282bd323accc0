using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Client.Sec
{
    /// <summary>
    /// Builder helper to create a SEC Input file for the currently set SecInputType
    /// </summary>
    public class SecInputBuilder
    {
        private readonly Func<string, string, ISecInputWriter> _inputWriterFactory;
        private readonly JobResourceDefinition _resourceData;

        private readonly Dictionary<string, object> _inputDataDictionary = new Dictionary<string, object>();
        private readonly Dictionary<string, string> _modifierDictionary = new Dictionary<string,string>();

        /// <summary>
        /// The factory takes the directory and file name, which lets tests supply a writer that
        /// does not touch the disk.
        /// </summary>
        public SecInputBuilder(JobResourceDefinition resourceData, Func<string, string, ISecInputWriter> inputWriterFactory)
        {
            _inputWriterFactory = inputWriterFactory;
            _resourceData = resourceData;
        }

        public SecInputBuilder(JobResourceDefinition resourceData)
            : this(resourceData, (dir, name) => new SecInputWriter(dir, name))
        {
        }
       

        /// <summary>
        /// Gets the input data dictionary.
        /// </summary>
        public IDictionary<string, object> InputDataDictionary
        {
            get { return _inputDataDictionary;  }
        }

        /// <summary>
        /// Gets the modifier dictionary.
        /// </summary>
        public IDictionary<string, string> ModifierDictionary
        {
            get { return _modifierDictionary;  }
        }

        /// <summary>
        ///  Generates standard SecInput.txt.
        /// </summary>
        /// <param name="directory">The directory.</param>
        public string GenerateInputFile(string directory)
        {
            return GenerateInputFile(directory, SecInputWriter.StandardInputFileName);
        }

        /// <summary>
        /// Generates input file that SEC expects named by the user-specified name.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="inputFileName">Name of the input file.</param>
        public string GenerateInputFile(string directory, string inputFileName)
        {
            // The path is built here only for the return value; the writer builds its own path
            // from the same two parts.
            string retVal = Path.Combine(directory, inputFileName);

            var inputWriter = _inputWriterFactory(directory, inputFileName);
            // The order fixes entry order in the file: standard entries, then job core data, then
            // caller-added data, so later entries with the same name come after the defaults.
            WriteStandardInformation(inputWriter);
            WriteJobData(inputWriter);
            SecInputWriter.AddToSecInputFile(inputWriter, InputDataDictionary, ModifierDictionary);

            return retVal;
        }

        /// <summary>
        /// Writes any standard information to the output file, including modifiers and default
        /// input data.
        /// </summary>
        /// <param name="inputWriter">The input writer.</param>
        private static void WriteStandardInformation(ISecInputWriter inputWriter)
        {
            inputWriter.WriteModifier("CaptureSolverStdout", "False");
            inputWriter.WriteModifier("CaptureSolverStderr", "False");
            inputWriter.WriteModifier("EnableApplicationBootstrapping", "True");
            inputWriter.WriteInputData("ProductVersion", ApplicationConfiguration.VersionInfo.VersionString);

            // SEC_OP_MODE, when set and non-empty, replaces the default operation mode "Normal".
            var opMode = Environment.GetEnvironmentVariable("SEC_OP_MODE");
            if (!string.IsNullOrEmpty(opMode))
            {
                inputWriter.WriteModifier("OperationMode", opMode);
            }
            else
            {
                inputWriter.WriteModifier("OperationMode", "Normal");
            }

            // disable AAS – added for debugging.  Should not be used in production.
            // Usage - set an environment variable, SEC_DISABLE_AAS, to something other than 0 on your local machine.
            var aasEnvString = Environment.GetEnvironmentVariable("SEC_DISABLE_AAS");
            // Any non-empty value other than "0" turns AllowAaS off; an unset or empty variable,
            // or "0", leaves it unwritten.
            if (!string.IsNullOrEmpty(aasEnvString) && aasEnvString != "0")
            {
                inputWriter.WriteModifier("AllowAaS", "False");
            }

            SecUtilities.WriteExpertPropertiesFromEnvironment(inputWriter);
        }

        /// <summary>
        /// Writes the data that was added and are not generic to every job (i.e, RCMPATH).
        /// </summary>
        /// <param name="inputWriter">The input writer.</param>
        private void WriteJobData(ISecInputWriter inputWriter)
        {
            if (_resourceData != null)
            {
                // Cores are written culture-invariantly so the number has no locale digit
                // grouping; one core or fewer gives Serial, two or more Parallel.
                inputWriter.WriteInputData("NumberOfProcesses", _resourceData.Cores.ToString(CultureInfo.InvariantCulture));
                if (_resourceData.Cores > 1)
                {
                    inputWriter.WriteModifier("ExecutionMode", "Parallel");
                }
                else
                {
                    inputWriter.WriteModifier("ExecutionMode", "Serial");
                }
            }
        }
    }
}
