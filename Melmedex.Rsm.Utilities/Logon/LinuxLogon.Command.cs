using System;
using System.Collections.Generic;

namespace Melmedex.Rsm.Utilities.Logon
{
    public partial class LinuxLogon
    {
        /// <summary>
        /// Builds the shell command line run as the other user: the profiles are sourced, the
        /// environment is set, the working directory is entered, and the application runs with its
        /// output and error sent to the given files.
        /// </summary>
        private static string GetCommandWithRedirectionAndEnvironment(string application, ConvertibleList arguments, string workingDirectory,
            IDictionary<string, string> environment, Tuple<string, string> stdOutAndErrPaths, string shell, string[] profilesToSource)
        {
            var command = RunEnvProfile(profilesToSource);

            if (environment != null)
            {
                command += GenerateEnvironmentString(environment, shell);
            }

            if (!string.IsNullOrWhiteSpace(workingDirectory))
            {
                command += "cd " + QuoteForShell(workingDirectory) + "; ";
            }

            var applicationCommand = CompactToLinuxCommandWithShellIfNecessary(application, arguments ?? new ConvertibleList());

            var stdOutPath = stdOutAndErrPaths?.Item1;
            var stdErrPath = stdOutAndErrPaths?.Item2;
            if (!string.IsNullOrWhiteSpace(stdOutPath))
            {
                applicationCommand += " > " + QuoteForShell(stdOutPath);
            }
            if (!string.IsNullOrWhiteSpace(stdErrPath))
            {
                // csh can only send standard error together with the output still going to the terminal.
                applicationCommand = shell != null && shell.Contains("csh")
                    ? "( " + applicationCommand + " ) >& " + QuoteForShell(stdErrPath)
                    : applicationCommand + " 2> " + QuoteForShell(stdErrPath);
            }

            return command + applicationCommand;
        }

        /// <summary>
        /// Quotes one path the way the arguments are quoted.
        /// </summary>
        private static string QuoteForShell(string value)
        {
            return new ConvertibleList { value }.GetQuotedStringForArgumentsWithSpecialCharacters(SupportedSpecialCharactersThatRequireQuoting,
                EscapeCharacters(7) + "\"", EscapeDollarAndSingleQuoteAndSemiColon);
        }
    }
}
