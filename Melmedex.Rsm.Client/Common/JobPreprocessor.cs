/*
 * Prepares a job definition for submission by running it through the fixed chain of steps in
 * Process. Reserved characters in the job and display names are replaced, environment variables
 * with the user prefix are copied into the job, file definitions read from an XML job template are
 * merged with the configured input and output files, and SEC preprocessing runs last. Each step
 * receives the definition returned by the one before it, and some steps return a clone instead of
 * changing their input. The template path is found by searching three directories in turn, and the
 * static UserVariablePrefix is shared by every caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;

using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Sec;
using Melmedex.Rsm.Utilities;
using System.Xml;

namespace Melmedex.Rsm.Client.Common
{
    internal static class JobPreprocessor
    {
        /// <summary>
        /// Used whenever UserVariablePrefix is null or empty.
        /// </summary>
        private const string DefaultUserVariablePrefix = "RSM_CLIENT_";
        private const char JobNameReplacementCharacter = '-';
        /// <summary>
        /// Each of these characters is replaced by JobNameReplacementCharacter in both the job name
        /// and the display name, so the set's iteration order does not change the result.
        /// </summary>
        private static readonly HashSet<char> InvalidJobNameCharacters = new HashSet<char>(new[] {'/', ':', '[', ']', '*', '\\', '\'', '"', '|', '<', '>', '?'});

        /// <summary>
        /// Static and settable from anywhere in the assembly, so a change affects every later
        /// Process call in the process; null or empty falls back to DefaultUserVariablePrefix.
        /// </summary>
        internal static string UserVariablePrefix { get; set; }

        internal static FullJobDefinition Process(FullJobDefinition fullJobDefinition, ClientArchitecture architecture)
        {
            // Default options read the SEC conversion mode from the client settings and switch
            // template loading on.
            return Process(fullJobDefinition, architecture, new JobPreprocessorOptions());
        }

        internal static FullJobDefinition Process(FullJobDefinition fullJobDefinition, ClientArchitecture architecture, JobPreprocessorOptions options)
        {
            // AddUserVariables fills this collection, so a definition that already has entries,
            // for example one passed through Process a second time, is rejected instead of getting
            // variables added on top.
            if (fullJobDefinition.EnvironmentVariables.Count != 0)
            {
                throw new InvalidOperationException("The Environment Variables on the FullJobDefinition should be empty.  The property is being misused");
            }

            var updatedFullJobDefinition = fullJobDefinition;
            updatedFullJobDefinition = ValidateJobName(updatedFullJobDefinition);
            updatedFullJobDefinition = AddUserVariables(updatedFullJobDefinition);
            updatedFullJobDefinition = HandleTemplateFilePreprocessing(updatedFullJobDefinition, options);

            // The architecture and the conversion mode go to the SEC step, which runs last so it
            // sees the renamed, variable-enriched and template-merged definition.
            var secPreprocessorOptions = new SecPreprocessorOptions(architecture, options.SecConversionMode, true);
            bool secWasUsed;
            updatedFullJobDefinition = SecJobPreprocessor.PerformSecPreprocessing(updatedFullJobDefinition, secPreprocessorOptions, out secWasUsed);

            return updatedFullJobDefinition;
        }

        internal static FullJobDefinition AddUserVariables(FullJobDefinition fullJobDefinition)
        {
            // Example: with UserVariablePrefix unset, the prefix used is "RSM_CLIENT_".
            string prefix = string.IsNullOrEmpty(UserVariablePrefix) ? DefaultUserVariablePrefix : UserVariablePrefix;

            var environmentVariables = Environment.GetEnvironmentVariables();
            foreach (System.Collections.DictionaryEntry pair in environmentVariables)
            {
                string name = (string)pair.Key;
                // Matching ignores case, so with the default prefix a variable named
                // rsm_client_host is copied, with its full name including the prefix kept as the
                // key.
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Adds to the collection of the definition passed in and returns that same
                    // object, so the caller's definition is changed rather than copied.
                    fullJobDefinition.EnvironmentVariables.Add(name, (string) pair.Value);
                }
            }

            return fullJobDefinition;
        }

        internal static FullJobDefinition HandleTemplateFilePreprocessing(FullJobDefinition fullJobDefinition, JobPreprocessorOptions options)
        {
            // Each early return hands back the input unchanged: template loading is off, there is
            // no template name, or the resolved path does not exist.
            if (!options.LoadFileDefinitionsFromTemplateFile)
            {
                return fullJobDefinition;
            }

            if (string.IsNullOrEmpty(fullJobDefinition.Data.TemplateFileName))
            {
                return fullJobDefinition;
            }

            // The lookup falls back through the user, configuration and xml directories; an
            // exception from the last lookup is not caught here and ends preprocessing.
            string templateFilePath = DetermineTemplateFilePath(fullJobDefinition.Data.TemplateFileName,
                                                                fullJobDefinition.Data.JobType,
                                                                fullJobDefinition.Data.ClientDirectory);
            if (!File.Exists(templateFilePath))
            {
                // don't fail if the template file can't be found
                return fullJobDefinition;
            }

            var templateXmlDoc = LoadTemplateFile(templateFilePath);
            
            // merge template definitions with given config definitions
            var inputFiles = ReadInputFilesFromTemplateFile(templateXmlDoc);
            var outputFiles = ReadOutputFilesFromTemplateFile(templateXmlDoc);

            // Template entries are added to the configured ones, and the file handling and job
            // definitions are cloned with the merged lists rather than modified.
            var mergedInputFiles = MergeFileDefinitionCollections(fullJobDefinition.FileHandling.InputFiles, inputFiles);
            var mergedOutputFiles = MergeFileDefinitionCollections(fullJobDefinition.FileHandling.OutputFiles, outputFiles);
            var fileHandlingDefinition = fullJobDefinition.FileHandling.Clone(mergedInputFiles, mergedOutputFiles);
            return fullJobDefinition.Clone(fileHandlingDefinition);
        }

        internal static ReadOnlyCollection<JobFileDefinition> MergeFileDefinitionCollections(IEnumerable<JobFileDefinition> collection1, IEnumerable<JobFileDefinition> collection2)
        {
            // Duplicates are judged by JobFileDefinition's Equals and GetHashCode; when two are
            // equal the one from collection1 stays, because UnionWith never replaces an existing
            // element. HashSet does not promise that the returned list keeps the input order.
            var set = new HashSet<JobFileDefinition>();
            set.UnionWith(collection1);
            set.UnionWith(collection2);
            return set.ToList().AsReadOnly();
        }

        /// <summary>
        /// Get full path to template file.  This is a complicated process and requires looking in multiple locations
        /// for the template file.
        /// Throw FileNotFoundException if not found
        /// </summary>
        /// <param name="templateFileName">template file name, e.g. "rsm_solver.xml"</param>
        /// <param name="jobType">job type, e.g. "Fluent"</param>
        /// <param name="clientDirectory">client directory</param>
        internal static string DetermineTemplateFilePath(string templateFileName, string jobType, string clientDirectory)
        {
            // look for template file first in user's MELMEDEX roaming application data directory
            string userConfigurationDir = Path.Combine(ApplicationConfiguration.MelmedexApplicationDataDirectoryPath,
                                                       @"RSM",
                                                       @"Templates");

            // look next in the RSM configuration directory
            string rsmConfigurationDir = Path.Combine(Melmedex.Rsm.ManagementUtilities.GlobalProperties.ConfigurationDirectory, @"Templates");

            // finally look in the xml folder of the RSM config directory
            string pathConfigurationDir = Path.Combine(PathHelper.RSMConfigDirectory, @"xml");

            return DetermineTemplateFilePath(userConfigurationDir, rsmConfigurationDir, pathConfigurationDir, clientDirectory, templateFileName, jobType);
        }

        /// <summary>
        /// Get full path to template file
        /// Throw FileNotFoundException if not found
        /// </summary>
        /// <param name="appDataLocation">location of user's MELMEDEX roaming application data directory</param>
        /// <param name="configurationDirectoryLocation">absolute path for rsm configuration directory</param>
        /// <param name="alternateLocation">absolute path for pathConfigurationDirectory</param>
        /// <param name="clientDirectory">client directory</param>
        /// <param name="templateFileName">template file name, e.g. "rsm_solver.xml"</param>
        /// <param name="jobType">job type, e.g. "Fluent"</param>
        internal static string DetermineTemplateFilePath(string appDataLocation, string configurationDirectoryLocation, string alternateLocation, string clientDirectory, string templateFileName, string jobType)
        {
            // The first two locations are optional: a missing file or directory there is swallowed
            // and the search moves on.
            try
            {
                return PathHelper.DetermineFullTemplateFilePath(appDataLocation, templateFileName, jobType, clientDirectory, false);
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            
            try
            {
                return PathHelper.DetermineFullTemplateFilePath(configurationDirectoryLocation, templateFileName, jobType, clientDirectory, false);
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }

            // Only this last lookup passes true, and whatever it returns or throws reaches the
            // caller directly.
            return PathHelper.DetermineFullTemplateFilePath(alternateLocation, templateFileName, jobType, clientDirectory, true);
        }

        /// <summary>
        /// The path-taking overloads load and parse the file on every call; the XmlDocument
        /// overloads let one parsed document serve both inputs and outputs, as
        /// HandleTemplateFilePreprocessing does.
        /// </summary>
        internal static IEnumerable<JobFileDefinition> ReadInputFilesFromTemplateFile(string templateFilePath)
        {
            return ReadFilesFromTemplateFile(templateFilePath, "inputs");
        }

        internal static IEnumerable<JobFileDefinition> ReadInputFilesFromTemplateFile(XmlDocument templateFileXmlDoc)
        {
            return ReadFilesFromTemplateFile(templateFileXmlDoc, "inputs");
        }

        internal static IEnumerable<JobFileDefinition> ReadOutputFilesFromTemplateFile(string templateFilePath)
        {
            return ReadFilesFromTemplateFile(templateFilePath, "outputs");
        }

        internal static IEnumerable<JobFileDefinition> ReadOutputFilesFromTemplateFile(XmlDocument templateFileXmlDoc)
        {
            return ReadFilesFromTemplateFile(templateFileXmlDoc, "outputs");
        }

        private static XmlDocument LoadTemplateFile(string templateFilePath)
        {
            // An empty path is reported with ArgumentNullException, just as a null one is.
            if (string.IsNullOrEmpty(templateFilePath))
            {
                throw new ArgumentNullException("templateFilePath");
            }

            if (!File.Exists(templateFilePath))
            {
                throw new FileNotFoundException(templateFilePath);
            }

            var xmlDoc = new XmlDocument();
            // With no resolver, references in the document to external resources such as DTDs or
            // entities are not fetched while loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(templateFilePath);

            return xmlDoc;
        }

        private static IEnumerable<JobFileDefinition> ReadFilesFromTemplateFile(string templateFilePath, string fileXmlElementName)
        {
            var xmlDoc = LoadTemplateFile(templateFilePath);
            return ReadFilesFromTemplateFile(xmlDoc, fileXmlElementName);
        }

        private static IEnumerable<JobFileDefinition> ReadFilesFromTemplateFile(XmlDocument templateFileXmlDoc, string fileXmlElementName)
        {
            var jobFileDefinitions = new List<JobFileDefinition>();

            // get all nodes that are immediate children of the <inputs> or <outputs> elements
            XmlNodeList nodes = templateFileXmlDoc.SelectNodes(string.Format(CultureInfo.InvariantCulture, @"jobTemplate/{0}/file", fileXmlElementName));
            // The XPath is relative to the document node, so only file elements under a root
            // element named jobTemplate match, e.g. jobTemplate/inputs/file; a document with
            // another root yields an empty list.
            if (nodes == null)
            {
                return jobFileDefinitions;
            }

            foreach (XmlNode node in nodes)
            {
                // some files don't have any attributes
                if (node.Attributes == null)
                {
                    jobFileDefinitions.Add(new JobFileDefinition(node.InnerText));
                }
                else
                {
                    // create new JobFileDefinition based on the value of the 'special' attribute
                    var specialAttribute = node.Attributes.GetNamedItem("special");
                    var jobFileDefinition = specialAttribute == null
                                                ? new JobFileDefinition(node.InnerText)
                                                : new JobFileDefinition(node.InnerText, specialAttribute.InnerText);

                    // add to collection of job file definitions
                    jobFileDefinitions.Add(jobFileDefinition);
                }
            }

            return jobFileDefinitions;
        }

        private static FullJobDefinition ValidateJobName(FullJobDefinition fullJobDefinition)
        {
            string displayName = fullJobDefinition.Data.DisplayName;
            string jobName = fullJobDefinition.Data.JobName;

            // Example: job name "run:1/a" becomes "run-1-a"; a null display name or job name makes
            // Contains throw.
            foreach (char invalidJobNameCharacter in InvalidJobNameCharacters)
            {
                if (displayName.Contains(invalidJobNameCharacter))
                {
                    displayName = displayName.Replace(invalidJobNameCharacter, JobNameReplacementCharacter);
                }
                
                if (jobName.Contains(invalidJobNameCharacter))
                {
                    jobName = jobName.Replace(invalidJobNameCharacter, JobNameReplacementCharacter);
                } 
            }

            // Only the two names change; job type, template file name and client directory are
            // copied into the new data definition, and the job definition is cloned around it.
            var jobDataDefinition = new JobDataDefinition(displayName, fullJobDefinition.Data.JobType, jobName,
                                                          fullJobDefinition.Data.TemplateFileName, fullJobDefinition.Data.ClientDirectory);
            return fullJobDefinition.Clone(jobDataDefinition);
        }

    }
}
