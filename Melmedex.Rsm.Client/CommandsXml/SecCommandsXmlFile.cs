/*
 * Builds the XML command list for an SEC job, either as one command that runs platform-specific
 * shell scripts or as a chain of Python commands. CreateCommandElements chooses between them
 * through CanShellScriptsBeUsed. On the Python path, the supplied applications and arguments are
 * first written through the SEC input writer, and SEC itself runs last under the job name and
 * redirect. A bootstrap flag combined with supplied values of the same kind raises
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Melmedex.Rsm.Client.Sec;

namespace Melmedex.Rsm.Client.CommandsXml
{
    public class SecCommandsXmlFile : CommandsXmlFile
    {
        /// <summary>
        /// When set, no application may be supplied; a supplied one makes the Python path throw,
        /// and an empty one lets shell scripts be used.
        /// </summary>
        private readonly bool _bootstrapApplication;
        /// <summary>
        /// Same rule as _bootstrapApplication, applied to the supplied arguments.
        /// </summary>
        private readonly bool _bootstrapArguments;

        /// <summary>
        /// The existing command file goes to the base constructor; the flags only decide whether
        /// supplied applications and arguments are written as input or must be absent.
        /// </summary>
        public SecCommandsXmlFile(CommandsXmlFile normalCommandsXmlFile, bool bootstrapApplication, bool bootstrapArguments) : base(normalCommandsXmlFile)
        {
            _bootstrapApplication = bootstrapApplication;
            _bootstrapArguments = bootstrapArguments;
        }

        protected override IEnumerable<XElement> CreateCommandElements()
        {
            if (CanShellScriptsBeUsed())
                return CreateElementsWhenUsingSecShellScripts();

            return CreateElementsWhenUsingPythonDirectly();
        }

        /// <summary>
        /// Starts with one writer call using -ia per platform family, then wraps each application
        /// value in single quotes inside double quotes, so C:\x.exe becomes "'C:\x.exe'". Each
        /// value keeps its platform filters, but keyword filters are not carried over.
        /// </summary>
        private static IEnumerable<Argument> GetApplicationInputWriteArguments(IEnumerable<Application> applications, string secInputWriterPathWindows, string secInputWriterPathLinux)
        {
            yield return new Argument(SecUtilities.GetPythonFlags() + secInputWriterPathWindows + " -ia ", Platforms.AllWindows);
            yield return new Argument(SecUtilities.GetPythonFlags() + secInputWriterPathLinux + " -ia ", Platforms.AllLinux);

            foreach (var application in applications)
            {
                yield return new Argument("\"'" + application.Value + "'\"", application.PlatformFilters);
            }
        }

        /// <summary>
        /// Uses one writer call with -ir for all platforms, then wraps each argument in double
        /// quotes and turns inner double quotes into single quotes so the wrapping stays balanced:
        /// -x "a b" becomes "-x 'a b'". Platform and keyword filters are kept.
        /// </summary>
        private static IEnumerable<Argument> GetArgumentsInputWriteArguments(IEnumerable<Argument> arguments, string secInputWriterPath)
        {
            yield return new Argument(SecUtilities.GetPythonFlags() + secInputWriterPath + " -ir ", Platforms.AllPlatforms);

            foreach (var argument in arguments)
            {
                yield return new Argument("\"" + argument.Value.Replace('"', '\'') + "\"", argument.PlatformFilters, argument.KeywordFilters);
            }
        }

        /// <summary>
        /// The SEC path is quoted per platform family; false is paired with Windows and true with
        /// Linux, the same pairing used for the input writer paths.
        /// </summary>
        private static IEnumerable<Argument> GetSecArguments()
        {
            yield return new Argument(SecUtilities.GetPythonFlags() + "\"" + SecUtilities.SecPath(false) + "\"", Platforms.AllWindows);
            yield return new Argument(SecUtilities.GetPythonFlags() + "\"" + SecUtilities.SecPath(true) + "\"", Platforms.AllLinux);
        }

        private static IEnumerable<Application> GetPythonApplications()
        {
            return GetPythonApplications(new List<string>());
        }

        private static IEnumerable<Application> GetPythonApplications(IEnumerable<string> keywords)
        {
            return GetPythonApplications(Platforms.AllPlatforms, keywords);
        }

        /// <summary>
        /// Yields an interpreter only for each family whose marker (winx64 or linx64) is in
        /// platforms. Duplicates collapse in the set, and an empty list yields nothing. Only the
        /// Linux path goes through FixPathForRsm.
        /// </summary>
        private static IEnumerable<Application> GetPythonApplications(IEnumerable<string> platforms, IEnumerable<string> keywords)
        {
            var hashset = new HashSet<string>(platforms);

            if (hashset.Contains("winx64"))
            {
                yield return new Application(SecUtilities.GetWindowsPythonExecutablePath(), Platforms.AllWindows, keywords);
            }

            if (hashset.Contains("linx64"))
            {
                yield return new Application(SecUtilities.FixPathForRsm(SecUtilities.GetLinuxPythonExecutablePath()), Platforms.AllLinux, keywords);
            }
        }

        private static IEnumerable<Application> GetSecShellScriptApplications()
        {
            yield return new Application(SecUtilities.GetWindowsShellScriptPath(), Platforms.AllWindows, new List<string>());
            yield return new Application(SecUtilities.FixPathForRsm(SecUtilities.GetLinuxShellScriptPath()), Platforms.AllLinux, new List<string>());
        }

        private IEnumerable<XElement> CreateElementsWhenUsingPythonDirectly()
        {
            var secInputWriterPathLinux = "\"" + SecUtilities.SecInputWriterPath(true) + "\"";
            var secInputWriterPathWindows = "\"" + SecUtilities.SecInputWriterPath(false) + "\"";

            // Built first but yielded last, so the SEC run comes after any input-writing commands.
            var secCommand = new XElement("command",
                                      new XAttribute("name", JobName),
                                      Redirect.ToXElement(),
                                      new XElement("application", GetPythonApplications().Select(application => application.ToXElement())),
                                      new XElement("arguments", GetSecArguments().Select(argument => argument.ToXElement()))
                                      );

            // The input writers use NoRedirect, so the job's redirect applies only to the SEC
            // command.
            if (!_bootstrapApplication)
            {
                if (Applications.Count > 0)
                {
                    yield return new XElement("command",
                                              new XAttribute("name", "WriteInput-Application"),
                                              Redirect.NoRedirect.ToXElement(),
                                              new XElement("application", GetPythonApplications().Select(application => application.ToXElement())),
                                              new XElement("arguments", GetApplicationInputWriteArguments(Applications, secInputWriterPathWindows, secInputWriterPathLinux).Select(argument => argument.ToXElement())));
                }
            }
            else
            {
                // Bootstrapping and a supplied application cannot both be used, so this fails
                // instead of silently ignoring one of them.
                if (Applications.Count > 0)
                    throw new InvalidOperationException("SEC Application bootstrapping is enabled, yet a solver path was supplied anyways.  Leave the taskStartInfo.FileName as null when using Application bootstrapping");
            }

            // The writer's Windows path is passed here for every platform, because
            // GetArgumentsInputWriteArguments takes a single path.
            if (!_bootstrapArguments)
            {
                if (Arguments.Count > 0)
                {
                    yield return new XElement("command",
                                              new XAttribute("name", "WriteInput-Arguments"),
                                              Redirect.NoRedirect.ToXElement(),
                                              new XElement("application", GetPythonApplications().Select(application => application.ToXElement())),
                                              new XElement("arguments", GetArgumentsInputWriteArguments(Arguments, secInputWriterPathWindows).Select(argument => argument.ToXElement())));
                }
            }
            else
            {
                if (Arguments.Count > 0)
                    throw new InvalidOperationException("SEC Argument bootstrapping is enabled, yet solver arugments were supplied anyways.  Leave the taskStartInfo.Arguments as null when using Argument bootstrapping");
            }

            yield return secCommand;
        }

        private IEnumerable<XElement> CreateElementsWhenUsingSecShellScripts()
        {
            // This command has no arguments element, only the per-platform scripts.
            yield return new XElement("command",
                                      new XAttribute("name", JobName),
                                      Redirect.ToXElement(),
                                      new XElement("application", GetSecShellScriptApplications().Select(application => application.ToXElement())));
        }

        /// <summary>
        /// A custom SEC location always forces the Python path. Otherwise shell scripts are allowed
        /// only when applications and arguments each need no writing, meaning each is either
        /// bootstrapped or empty. For example, no applications and bootstrapped arguments gives
        /// true, but one unbootstrapped argument gives false.
        /// </summary>
        private bool CanShellScriptsBeUsed()
        {
            if (SecUtilities.IsCustomLocationDefined)
                return false;

            if (_bootstrapApplication || Applications.Count == 0)
            {
                if (_bootstrapArguments || Arguments.Count == 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
