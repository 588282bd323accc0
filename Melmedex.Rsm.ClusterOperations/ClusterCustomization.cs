/*
 * Builds extra environment variables for a cluster job from an optional XML customization file.
 * The constructor records the local host name and the job's cluster type, keyword, queue and job
 * type. Load finds the file and tries each cluster element with DoesNodeMatch, which tests up to
 * five attribute filters through DoesFilterMatch; it returns the env entries of the first match. A
 * missing file or no match yields an empty dictionary, while errors during parsing are logged and
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.ClusterOperations
{
    public class ClusterCustomization
    {
        private readonly IClusterOperationsLogger _logger;
        private readonly ClusterType _clusterType;
        /// <summary>
        /// Name of the host running this code, read once in the constructor and compared with a
        /// cluster element's machine attribute.
        /// </summary>
        private readonly string _clusterHeadNodeServerName;
        private readonly string _queue;
        private readonly string _clusterTypeKeyword;

        private readonly string _jobType;

        //We assume that the user can supply an xml file in the same directory as their job
        private readonly string _workingDirectory;

        public ClusterCustomization(IClusterOperationsLogger logger, ClusterType clusterType, string workingDirectory,
            string keyword, string queue, string jobType)
        {
            _logger = logger;
            _clusterHeadNodeServerName = Dns.GetHostName();
            _clusterType = clusterType;
            _workingDirectory = workingDirectory;
            _clusterTypeKeyword = keyword;
            _queue = queue;
            _jobType = jobType;
        }

        public Dictionary<string, string> Load()
        {
            Dictionary<string, string> clusterCustomizationEnvironment = new Dictionary<string, string>();
            // The fixed file name is looked up through PathHelper, with the job's working
            // directory and the RSM XML directory as candidate locations.
            string fileName = PathHelper.GetFullPathForFile("ClusterJobCustomization.xml",
                new List<string>{_workingDirectory, ApplicationConfiguration.RsmXmlDirectoryPath});
            // A missing file is not an error: it is logged at debug level and the caller gets an
            // empty dictionary.
            if (!File.Exists(fileName))
            {                
                _logger.AddMessage(LogMessageType.Debug, LogMessageSource.Unknown, 30000, SystemMessage.Format("{0} file not found", fileName));
                return clusterCustomizationEnvironment;
            }

            //from here on we're trying to parse the file, if there is an error we write to the log file
            _logger.AddMessage(LogMessageType.Debug, LogMessageSource.Unknown, 30000,
                SystemMessage.Format("Loading Cluster Customization file {0}.", fileName));
            try
            {
                var document = new XmlDocument();
                // Without a resolver the document does not fetch external resources, such as DTDs
                // or entities, that the file refers to.
                document.XmlResolver = null;
                document.Load(fileName);
                var root = document.DocumentElement;
                // Only cluster elements directly under the root element are considered.
                var clusters = root.SelectNodes("cluster");
                if (clusters == null)
                {
                    return clusterCustomizationEnvironment;
                }

                // Elements are tried in document order and the first match wins, so a general
                // entry placed before a specific one hides it.
                foreach (XmlNode cluster in clusters)
                {
                    if (DoesNodeMatch(cluster))
                    {
                        _logger.AddMessage(LogMessageType.Debug, LogMessageSource.Unknown, 30000,
                            "Found Cluster Customization. Setting these variables:");
                        var envTags = cluster.SelectNodes("env");
                        foreach (XmlNode envTag in envTags)
                        {
                            if (envTag.Attributes["name"] == null)
                            {
                                _logger.AddMessage(LogMessageType.Debug, LogMessageSource.Unknown, 30000,
                                    "name attribute missing for env tag");
                                continue;
                            }

                            string envVariableName = envTag.Attributes["name"].InnerText;
                            string envVariableValue = envTag.InnerText;
                            // Dictionary.Add throws on a repeated name, so two non-empty env
                            // elements with the same name in one cluster end the load through the
                            // catch below.
                            if (!string.IsNullOrEmpty(envVariableName) && !string.IsNullOrEmpty(envVariableValue))
                            {
                                //only add env tags that aren't empty
                                clusterCustomizationEnvironment.Add(envVariableName, envVariableValue);
                                _logger.AddMessage(LogMessageType.Debug, LogMessageSource.Unknown, 30000,
                                    SystemMessage.Format("       {0}={1}", envVariableName, envVariableValue));
                            }
                        }

                        // Returning here stops the scan, so later matching cluster elements are
                        // never read.
                        return clusterCustomizationEnvironment;
                    }
                }

                // Reached when the file has cluster elements but none of them matches; the method
                // then returns the empty dictionary.
                _logger.AddMessage(LogMessageType.Debug, LogMessageSource.Unknown, 30000,
                    SystemMessage.Format("No customization found for cluster machineName {0}, type {1}",
                        _clusterHeadNodeServerName, _clusterTypeKeyword));
            }
            catch (Exception ex)
            {
                // The exception message, and at debug level the stack trace, are logged before the
                // exception is rethrown, so the caller still sees the failure.
                _logger.AddMessage(LogMessageType.Error, LogMessageSource.Unknown, 30000,
                    SystemMessage.Format("Failed to parse clusterCustomization file {0}", ex.Message));
                _logger.AddMessage(LogMessageType.Debug, LogMessageSource.Unknown, 30000,
                    ex.StackTrace);
                throw;
            }

            return clusterCustomizationEnvironment;
        }

        /// <summary>
        /// Treats the machine, queue, type, keyword and jobType attributes as filters on the host
        /// name, queue, cluster type name, keyword and job type. An absent or empty attribute
        /// restricts nothing, so a cluster element with none of them matches every job. The first
        /// failing filter returns false, but "Matched" lines already logged for earlier filters
        /// stay in the log.
        /// </summary>
        private bool DoesNodeMatch(XmlNode node)
        {
            string machine = node.Attributes["machine"] != null ? node.Attributes["machine"].InnerText : null;
            string queue = node.Attributes["queue"] != null ? node.Attributes["queue"].InnerText : null;
            string type = node.Attributes["type"] != null ? node.Attributes["type"].InnerText : null;
            string keyword = node.Attributes["keyword"] != null ? node.Attributes["keyword"].InnerText : null;
            string jobType = node.Attributes["jobType"] != null ? node.Attributes["jobType"].InnerText : null;

            if (!string.IsNullOrEmpty(machine))
            {
                if (DoesFilterMatch(machine, _clusterHeadNodeServerName))
                {
                    _logger.AddMessage(LogMessageType.Debug, LogMessageSource.Unknown, 30000,
                        SystemMessage.Format("Matched machine {0}", _clusterHeadNodeServerName));
                }
                else
                {
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(queue))
            {
                if (DoesFilterMatch(queue, _queue))
                {
                    _logger.AddMessage(LogMessageType.Debug, LogMessageSource.Unknown, 30000,
                        SystemMessage.Format("Matched queue {0}", _queue));
                }
                else
                {
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(type))
            {
                if (DoesFilterMatch(type, _clusterType.ToString()))
                {
                    _logger.AddMessage(LogMessageType.Debug, LogMessageSource.Unknown, 30000,
                        SystemMessage.Format("Matched cluster type {0}", _clusterType.ToString()));
                }
                else
                {
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(keyword))
            {
                if (DoesFilterMatch(keyword, _clusterTypeKeyword))
                {
                    _logger.AddMessage(LogMessageType.Debug, LogMessageSource.Unknown, 30000,
                        SystemMessage.Format("Matched keyword {0}", _clusterTypeKeyword));
                }
                else
                {
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(jobType))
            {
                if (DoesFilterMatch(jobType, _jobType))
                {
                    _logger.AddMessage(LogMessageType.Debug, LogMessageSource.Unknown, 30000,
                        SystemMessage.Format("Matched job type {0}", _jobType));
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when any '|'-separated alternative in filter, once trimmed, equals current ignoring
        /// case. For example, " PBS | lsf " against "LSF" gives the parts " PBS " and " lsf ", and
        /// the trimmed "lsf" matches. Empty parts, as in "a||b", are dropped; current is not
        /// trimmed, and a null current matches nothing.
        /// </summary>
        private static bool DoesFilterMatch(string filter, string current)
        {
            foreach (var part in filter.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Trim().Equals(current, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
