using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    public static class ProcessManager
    {
        /// <summary>
        /// Starts a process using the provided process information
        /// </summary>
        /// <param name="fileName">The file name of the process</param>
        /// <param name="arguments">The optional command-line arguments</param>
        /// <param name="workingDirectory">The optional working directory (defaults to the current directory if not specified)</param>
        /// <param name="redirect">Input/error/output perhaps, this is definitelly required when you use this function to call
        ///  solver</param>
        /// <param name="environment">Optional additional environment variables</param>
        /// <param name="overwriteEnvironment">Specifies whether any duplicate variables from the provided 
        /// environment should overwrite the default values</param>
        /// <param name="processToken">An optional Windows user token for the process</param>
        /// <returns>A reference to the newly created process</returns>
        public static IProcess Start(string fileName, string arguments, string workingDirectory, RedirectionMode redirect, 
            Dictionary<string, string> environment, bool overwriteEnvironment, System.IntPtr processToken)
        {
            // A non-zero token needs Win32 CreateProcess, because the Process class cannot start a
            // program under another user's token.
            if (processToken != IntPtr.Zero)
            {
                return StartWin32Process(fileName, arguments, workingDirectory, redirect, environment, overwriteEnvironment, processToken);
            }
            else
            {
                return StartProcess(fileName, arguments, workingDirectory, redirect, environment, overwriteEnvironment);
            }
        }

        /// <summary>
        /// Starts a process using the provided process information as a detached process,
        /// meaning the process won't be killed when the host process exits.
        /// </summary>
        /// <param name="fileName">The file name of the process</param>
        /// <param name="arguments">The optional command-line arguments</param>
        /// <param name="workingDirectory">The optional working directory (defaults to the current directory if not specified)</param>
        /// <param name="redirect">Input/error/output perhaps, this is definitelly required when you use this function to call
        ///  solver</param>
        /// <param name="environment">Optional additional environment variables</param>
        /// <param name="overwriteEnvironment">Specifies whether any duplicate variables from the provided 
        /// environment should overwrite the default values</param>
        /// <param name="detached">Detach process from the parent?</param>
        /// <returns>A reference to the newly created process</returns>
        public static IProcess Start(string fileName, string arguments, string workingDirectory, RedirectionMode redirect, 
            Dictionary<string, string> environment, bool overwriteEnvironment, bool detached)
        {
            if (detached)
            {
                // Detached starts also go through Win32Process, but with no token.
                return StartWin32Process(fileName, arguments, workingDirectory, redirect, environment, overwriteEnvironment, System.IntPtr.Zero);
            }
            else
            {
                return StartProcess(fileName, arguments, workingDirectory, redirect, environment, overwriteEnvironment);
            }
        }


        /// <summary>
        /// Starts a process using the provided process information using the Win32 CreateProcess API
        /// from the .Net interop layer.
        /// </summary>
        /// <param name="fileName">The file name of the process</param>
        /// <param name="arguments">The optional command-line arguments</param>
        /// <param name="workingDirectory">The optional working directory (defaults to the current directory if not specified)</param>
        /// <param name="redirect">Input/error/output perhaps, this is definitelly required when you use this function to call
        ///  solver</param>
        /// <param name="additionalEnvironment">Optional additional environment variables</param>
        /// <param name="overwriteEnvironment">Specifies whether any duplicate variables from the provided 
        /// environment should overwrite the default values</param>
        /// <returns>A reference to the newly created process</returns>
        private static IProcess StartWin32Process(string fileName, string arguments, string workingDirectory, RedirectionMode redirect,
          Dictionary<string, string> additionalEnvironment, bool overwriteEnvironment,
          System.IntPtr processToken)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new System.ArgumentException("fileName is not allowed to be null or empty");
            }
            // Unlike Process, an empty working directory is rejected rather than defaulting to the
            // current directory.
            if (string.IsNullOrWhiteSpace(workingDirectory))
            {
                throw new System.ArgumentException("working directory is not allowed to be null or empty");
            }

            if (additionalEnvironment == null)
            {
                additionalEnvironment = new Dictionary<string, string>();
            }

            if (!string.IsNullOrEmpty(arguments))
            {
                // Environment variables in the arguments and file name are expanded here, because
                // UseShellExecute is false and nothing else would expand them.
                arguments = PathHelper.ExpandEnvironmentVariables(arguments, true);
            }
            fileName = PathHelper.ExpandEnvironmentVariables(fileName, true);

            var startInfo = new ProcessStartInfo(fileName, arguments) { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = workingDirectory };


            RedirectStandardIO(startInfo, redirect);

            // The environment is not merged into startInfo here; Win32Process.Start receives it
            // separately together with the overwrite flag.
            var win32StartInfo = new Win32ProcessStartInfo(startInfo) { RedirectionMode = redirect, hToken = processToken };
            return Win32Process.Start(win32StartInfo, additionalEnvironment, overwriteEnvironment);
        }


        /// <summary>
        /// Starts a process using the provided process information using the the normal .Net Framework
        /// Process class.
        /// </summary>
        /// <param name="fileName">The file name of the process</param>
        /// <param name="arguments">The optional command-line arguments</param>
        /// <param name="workingDirectory">The optional working directory (defaults to the current directory if not specified)</param>
        /// <param name="redirect">Input/error/output perhaps, this is definitelly required when you use this function to call
        /// solver</param>
        /// <param name="additionalEnvironment">Optional additional environment variables</param>
        /// <param name="overwriteEnvironment">Specifies whether any duplicate variables from the provided 
        /// environment should overwrite the default values</param>
        /// <returns>A reference to the newly created process</returns>
        private static IProcess StartProcess(string fileName, string arguments, string workingDirectory, RedirectionMode redirect,
          Dictionary<string, string> additionalEnvironment, bool overwriteEnvironment)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new System.ArgumentException("fileName is not allowed to be null or empty");
            }
            if (string.IsNullOrWhiteSpace(workingDirectory))
            {
                throw new System.ArgumentException("working directory is not allowed to be null or empty");
            }

            if (additionalEnvironment == null)
            {
                additionalEnvironment = new Dictionary<string, string>();
            }

            if (!string.IsNullOrEmpty(arguments))
            {
                arguments = PathHelper.ExpandEnvironmentVariables(arguments, true);
            }
            fileName = PathHelper.ExpandEnvironmentVariables(fileName, true);

            var startInfo = new ProcessStartInfo(fileName, arguments) { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = workingDirectory };


            RedirectStandardIO(startInfo, redirect);
            
            // Merged into the inherited environment block; when overwriteEnvironment is false,
            // variables that already exist keep their values.
            EnvironmentVariableUtilities.AddDictionaryToDictionary(startInfo.EnvironmentVariables, additionalEnvironment, overwriteEnvironment);

            // LoadUserProfile only has an effect on Windows when a user name is set on the start
            // info.
            startInfo.LoadUserProfile = true;
            var process = new ManagedProcess();
            return process.Start(startInfo, redirect);

        }

        private static void RedirectStandardIO(ProcessStartInfo startInfo, RedirectionMode redirect)
        {
            // Every redirecting mode redirects all three streams with UTF-8 output, which matches
            // the UTF-8 decoding in ManagedProcess.
            if (redirect != RedirectionMode.NoRedirection)
            {
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardInput = true;
                startInfo.StandardOutputEncoding = Encoding.UTF8;
                startInfo.StandardErrorEncoding = Encoding.UTF8;
            }
        }
    }
}
