/*
 * Converts string lists, exception reports, configured queues, full job definitions and unmanaged
 * job IDs to and from indented XML strings. Every writer goes through CreateXmlWriter, which has
 * already opened the root element, so each serializer must close that root itself before reading
 * the StringWriter. Readers load the text into an XmlDocument with no resolver and pull named
 * children by path, throwing FormatException when a required one is absent; string lists are read
 * instead with a forward-only XmlReader. The job ID writers share DoSerialize and the readers
 * share DeserializeUnmanagedJobId(XmlNode), and a failed-submission record written here is
 * rejected by both job ID readers.
 */
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Melmedex.Rsm.Client.Unmanaged
{
    internal static class Serializer
    {
        /// <summary>
        /// Writes each string as an Item element under a Collection root, in enumeration order. A
        /// null item becomes an empty Item, so ["a", null] reads back through
        /// DeserializeStringCollection as ["a", ""].
        /// </summary>
        internal static string Serialize(IEnumerable<string> collection)
        {
            string serializedResult;

            using (StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (XmlWriter xmlWriter = CreateXmlWriter(stringWriter, "Collection"))
                {
                    foreach (string item in collection)
                    {
                        xmlWriter.WriteElementString("Item", item);
                    }

                    // Closes the Collection root that CreateXmlWriter opened; the string is read
                    // only after the writer is disposed, so all buffered output has reached the
                    // StringWriter by then.
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();
                }

                serializedResult = stringWriter.ToString();
            }

            return serializedResult;
        }

        /// <summary>
        /// ReadSequenceOfCommonElements builds a complete List before returning, so disposing the
        /// reader and the StringReader on return does not affect the result.
        /// </summary>
        internal static IEnumerable<string> DeserializeStringCollection(string unmanagedFormat)
        {
            using (StringReader stringReader = new StringReader(unmanagedFormat))
            {
                using (XmlReader xmlReader = XmlReader.Create(stringReader))
                {
                    return ReadSequenceOfCommonElements(xmlReader, "Item");
                }
            }
        }

        /// <summary>
        /// Produces an Exception root holding the message, the full type name and the trace text
        /// built by Diagnostics.FullExceptionTrace, which is the layout
        /// DeserializeExceptionMessages expects.
        /// </summary>
        internal static string SerializeExceptionMessages(Exception ex)
        {
            using (StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (XmlWriter xmlWriter = CreateXmlWriter(stringWriter, "Exception"))
                {
                    xmlWriter.WriteElementString("Message", ex.Message);
                    xmlWriter.WriteElementString("Type", ex.GetType().ToString());
                    xmlWriter.WriteElementString("Details", Diagnostics.FullExceptionTrace(ex));
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();
                }

                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Rebuilds only the message of a report written by SerializeExceptionMessages. Type and
        /// Details must be present or a FormatException is thrown, but their text is not used, and
        /// the result is always an InvalidOperationException.
        /// </summary>
        internal static Exception DeserializeExceptionMessages(string exceptionMessages)
        {
            XmlDocument serializedExceptionDoc = new XmlDocument();
            // With no resolver, the document does not fetch any external DTD or entity named in
            // the input text.
            serializedExceptionDoc.XmlResolver = null;
            serializedExceptionDoc.LoadXml(exceptionMessages);

            XmlNode messageNode = serializedExceptionDoc.SelectSingleNode("Exception/Message");
            if (messageNode == null)
            {
                throw new FormatException(String.Format(CultureInfo.InvariantCulture, "Invalid format, Message element is missing"));
            }

            string messageString = messageNode.InnerText;

            XmlNode typeNode = serializedExceptionDoc.SelectSingleNode("Exception/Type");
            if (typeNode == null)
            {
                throw new FormatException(String.Format(CultureInfo.InvariantCulture, "Invalid format, Type element is missing"));
            }
            
            XmlNode detailsNode = serializedExceptionDoc.SelectSingleNode("Exception/Details");
            if (detailsNode == null)
            {
                throw new FormatException(String.Format(CultureInfo.InvariantCulture, "Invalid format, Details element is missing"));
            }

            return new InvalidOperationException(messageString);
        }

        /// <summary>
        /// Writes each queue twice: as an Item holding just its name, and as a Queue element
        /// holding its fields. Because of that, the same string can be read as a plain name list by
        /// DeserializeStringCollection or as full queues by DeserializeConfiguredQueueCollection.
        /// </summary>
        internal static string Serialize(IEnumerable<IConfiguredQueue> configuredQueues)
        {
            string serializedResult;

            using (StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (XmlWriter xmlWriter = CreateXmlWriter(stringWriter, "Collection"))
                {
                    foreach (IConfiguredQueue configuredQueue in configuredQueues)
                    {
                        xmlWriter.WriteElementString("Item", configuredQueue.Name);

                        xmlWriter.WriteStartElement("Queue");
                        xmlWriter.WriteElementString("Name", configuredQueue.Name);
                        xmlWriter.WriteElementString("ClusterConfigurationName", configuredQueue.ClusterConfigurationName);
                        xmlWriter.WriteElementString("ClusterQueueName", configuredQueue.QueueName);
                        // Boolean ToString writes True or False, which Boolean.Parse in
                        // ReadConfiguredQueue accepts.
                        xmlWriter.WriteElementString("Enabled", configuredQueue.Enabled.ToString());
                        
                        // The type string is parsed into ClusterType before it is written, so a
                        // value that names no ClusterType member makes Enum.Parse throw and stops
                        // the whole serialization.
                        ClusterType clusterType = (ClusterType)Enum.Parse(typeof(ClusterType), configuredQueue.Type);
                        xmlWriter.WriteElementString("ClusterType", clusterType.ToString());
                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();
                }

                serializedResult = stringWriter.ToString();
            }

            return serializedResult;
        }

        /// <summary>
        /// Reads only the Queue elements under the Collection root and ignores the sibling Item
        /// name entries. A collection with no Queue children yields an empty list.
        /// </summary>
        internal static IEnumerable<IConfiguredQueue> DeserializeConfiguredQueueCollection(string unmanagedFormat)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(unmanagedFormat);

            XmlNodeList configQueueNodes = xmlDoc.SelectNodes("Collection/Queue");
            if (configQueueNodes == null)
            {
                throw new FormatException(String.Format(CultureInfo.InvariantCulture, "Invalid format, Queue element is missing"));
            }

            // ToList runs ReadConfiguredQueue on every node at once, so a malformed queue throws
            // here and not later while the caller enumerates.
            return configQueueNodes.Cast<XmlNode>().Select(
                (XmlNode configQueueNode) => ReadConfiguredQueue(configQueueNode)).ToList();
        }


        /// <summary>
        /// Every field element is required and raises FormatException when missing, checked in a
        /// fixed order: Name, ClusterConfigurationName, ClusterQueueName, ClusterType, Enabled.
        /// </summary>
        private static IConfiguredQueue ReadConfiguredQueue(XmlNode configQueueNode)
        {
            XmlNode nameNode = configQueueNode.SelectSingleNode("Name");
            if (nameNode == null)
            {
                throw new FormatException("Invalid format, Name element is missing");
            }
            string name = nameNode.InnerText;

            XmlNode clusterConfigNode = configQueueNode.SelectSingleNode("ClusterConfigurationName");
            if (clusterConfigNode == null)
            {
                throw new FormatException("Invalid format, ClusterConfigurationName element is missing");
            }
            string clusterConfigName = clusterConfigNode.InnerText;

            XmlNode clusterQueueNode = configQueueNode.SelectSingleNode("ClusterQueueName");
            if (clusterQueueNode == null)
            {
                throw new FormatException("Invalid format, ClusterQueueName element is missing");
            }
            string clusterQueueName = clusterQueueNode.InnerText;

            XmlNode clusterTypeNode = configQueueNode.SelectSingleNode("ClusterType");
            if (clusterTypeNode == null)
            {
                throw new FormatException("Invalid format, ClusterType element is missing");
            }
            ClusterType clusterType;
            // An unrecognized cluster type does not fail the read: for example ClusterType text
            // Foo gives ClusterType.None, and the queue is built with the string None.
            if (!Enum.TryParse<ClusterType>(clusterTypeNode.InnerText, out clusterType))
            {
                clusterType = ClusterType.None;
            }

            XmlNode enabledNode = configQueueNode.SelectSingleNode("Enabled");
            if (enabledNode == null)
            {
                throw new FormatException("Invalid format, Enabled element is missing");
            }
            // Boolean.Parse throws FormatException for any text other than true or false in any
            // letter case, so an empty Enabled element fails the read.
            bool enabled = Boolean.Parse(enabledNode.InnerText);

            return new ConfiguredQueue(name, enabled, clusterConfigName, clusterQueueName, clusterType.ToString());
        }

        /// <summary>
        /// Writes the destination queue, the job data fields, the two automatic file flags, the
        /// input and output file lists and the commands file name under a JobDefinition root. These
        /// are the element names that DeserializeFullJobDefinition and its helpers read back.
        /// </summary>
        internal static string Serialize(FullJobDefinition fullJobDefinition)
        {
            string serializedResult;

            using (StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (XmlWriter xmlWriter = CreateXmlWriter(stringWriter, "JobDefinition"))
                {
                    xmlWriter.WriteElementString("ConfiguredQueue", fullJobDefinition.Destination.ConfiguredQueue);

                    xmlWriter.WriteElementString("DisplayName", fullJobDefinition.Data.DisplayName);
                    xmlWriter.WriteElementString("JobType", fullJobDefinition.Data.JobType);
                    // A null job name still produces an empty JobName element, which ReadData
                    // turns back into the constructor overload without a job name.
                    xmlWriter.WriteElementString("JobName", fullJobDefinition.Data.JobName);
                    xmlWriter.WriteElementString("TemplateFileName", fullJobDefinition.Data.TemplateFileName);
                    xmlWriter.WriteElementString("ClientDirectory", fullJobDefinition.Data.ClientDirectory);

                    xmlWriter.WriteElementString("AutomaticInputs", fullJobDefinition.FileHandling.AutomaticInputs.ToString());
                    xmlWriter.WriteElementString("AutomaticOutputs", fullJobDefinition.FileHandling.AutomaticOutputs.ToString());

                    // An empty file list writes no InputFiles or OutputFiles element at all;
                    // ReadFileDefinitionCollection then finds no File nodes and returns an empty
                    // list.
                    WriteFileDefinitionCollection(xmlWriter, fullJobDefinition.FileHandling.InputFiles, "InputFiles");
                    WriteFileDefinitionCollection(xmlWriter, fullJobDefinition.FileHandling.OutputFiles, "OutputFiles");

                    xmlWriter.WriteElementString("CommandsXmlFileName", fullJobDefinition.CommandsXmlFileName);

                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();
                }

                serializedResult = stringWriter.ToString();
            }

            return serializedResult;
        }

        /// <summary>
        /// ReadData runs first, so a document missing several parts reports a missing data element
        /// with FormatException before a missing ConfiguredQueue raises
        /// XmlSchemaValidationException in ReadDestination.
        /// </summary>
        internal static FullJobDefinition DeserializeFullJobDefinition(string unmanagedFormat)
        {
            XmlDocument fullJobDefinitionXmlDoc = new XmlDocument();
            fullJobDefinitionXmlDoc.XmlResolver = null;
            fullJobDefinitionXmlDoc.LoadXml(unmanagedFormat);

            JobDataDefinition data = ReadData(fullJobDefinitionXmlDoc);
            JobDestinationDefinition destination = ReadDestination(fullJobDefinitionXmlDoc);
            JobFileHandlingDefinition fileHandling = ReadFileHandling(fullJobDefinitionXmlDoc);

            // CommandsXmlFileName is optional: without it the three-argument constructor is used,
            // and with it, even when empty, its text is passed on.
            XmlNode commandsXmlFileNameNode = fullJobDefinitionXmlDoc.SelectSingleNode("JobDefinition/CommandsXmlFileName");
            if (commandsXmlFileNameNode == null)
            {
                return new FullJobDefinition(destination, data, fileHandling);
            }

            return new FullJobDefinition(destination, data, fileHandling, commandsXmlFileNameNode.InnerText);
        }

        /// <summary>
        /// Parses the whole string but returns only the DataStore child of the JobDefinition root,
        /// or null when there is none.
        /// </summary>
        internal static XmlNode ParseUnmanagedDataStoreFromSerializedFullJobDefinition(string serializedFullJobDefinition)
        {
            XmlDocument xmlDocToPartiallyParse = new XmlDocument();
            xmlDocToPartiallyParse.XmlResolver = null;

            xmlDocToPartiallyParse.LoadXml(serializedFullJobDefinition);
            return xmlDocToPartiallyParse.SelectSingleNode("JobDefinition/DataStore");
        }

        /// <summary>
        /// Writes a single job ID without a PrettyJobSubmissionSummary element.
        /// </summary>
        internal static string SerializeWithoutSummary(UnmanagedJobId unmanagedJobId)
        {
            return Serialize(unmanagedJobId, null);
        }

        internal static string SerializeWithSummary(UnmanagedJobId unmanagedJobId, ClientArchitecture architecture)
        {
            // The lambda ignores its id argument and uses the captured job ID and the architecture
            // given by the caller; DoSerialize passes in this same job ID.
            Action<XmlWriter, UnmanagedJobId> writeSummary = (w, id) => w.WriteElementString("PrettyJobSubmissionSummary", UnmanagedCompatibilityUtilities.GeneratePrettyJobDetails(unmanagedJobId, architecture));
            return Serialize(unmanagedJobId, writeSummary);
        }

        /// <summary>
        /// Writes a job ID record marked with FailedSubmission True and without any StandardJobId
        /// element, so both DeserializeUnmanagedJobId(string) and
        /// DeserializeUnmanagedJobIdCollection reject it through AssertNoFailedToSubmitFlag.
        /// </summary>
        internal static string CreateSerializedResultForFailedSubmission(Exception ex, string destinationArgument1, string destinationArgument2, string clientDirectory)
        {
            string serializedResult;

            using (StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture))
            {
                // Fragment conformance makes CreateXmlWriter skip the XML declaration, matching
                // the layout written by the other job ID serializers.
                using (XmlWriter xmlWriter = CreateXmlWriter(stringWriter, "UnmanagedJobIdCollection", ConformanceLevel.Fragment))
                {
                    // Start writing the job ID.
                    xmlWriter.WriteStartElement("UnmanagedJobId");

                    xmlWriter.WriteElementString("FailedSubmission", true.ToString());
                    xmlWriter.WriteElementString("DestinationArgument1", destinationArgument1);
                    xmlWriter.WriteElementString("DestinationArgument2", destinationArgument2);
                    xmlWriter.WriteElementString("ClientDirectory", clientDirectory);
                    xmlWriter.WriteElementString("PrettyJobSubmissionSummary", UnmanagedCompatibilityUtilities.GeneratePrettyJobDetailsForException(ex));

                    // End this job ID.
                    xmlWriter.WriteEndElement();
                    // This second end element closes the UnmanagedJobIdCollection root opened by
                    // CreateXmlWriter.
                    xmlWriter.WriteEndElement();
                }

                serializedResult = stringWriter.ToString();
            }

            return serializedResult;
        }

        internal static string SerializeWithoutSummary(IEnumerable<UnmanagedJobId> unmanagedJobIdCollection)
        {
            return Serialize(unmanagedJobIdCollection, null);
        }

        /// <summary>
        /// Unlike the single-ID overload, the architecture for each summary is read separately from
        /// that job ID's PersistableId through JobIdUtilities.PeekArchitecture.
        /// </summary>
        internal static string SerializeWithSummary(IEnumerable<UnmanagedJobId> unmanagedJobIdCollection)
        {
            Action<XmlWriter, UnmanagedJobId> writeSummary = (w, id) =>
            {
                var architecture = JobIdUtilities.PeekArchitecture(id.PersistableId);
                w.WriteElementString("PrettyJobSubmissionSummary", UnmanagedCompatibilityUtilities.GeneratePrettyJobDetails(id, architecture));
            };
            return Serialize(unmanagedJobIdCollection, writeSummary);
        }

        /// <summary>
        /// Only the first UnmanagedJobId under the root is read; any others in the string are
        /// ignored.
        /// </summary>
        internal static UnmanagedJobId DeserializeUnmanagedJobId(string unmanagedFormat)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(unmanagedFormat);

            // The check runs before any field is read, so a failed-submission record throws
            // InvalidOperationException even though it has no StandardJobId element.
            AssertNoFailedToSubmitFlag(xmlDoc);

            XmlNode unmanagedJobIdNode = xmlDoc.SelectSingleNode("UnmanagedJobIdCollection/UnmanagedJobId");
            return DeserializeUnmanagedJobId(unmanagedJobIdNode);
        }

        /// <summary>
        /// Throws an exception if the specified XML contains the FailedSubmission flag
        /// </summary>
        private static void AssertNoFailedToSubmitFlag(XmlDocument xmlDoc)
        {
            // This path matches a FailedSubmission child of any UnmanagedJobId in the collection,
            // so one failed entry makes the whole collection unreadable. Only the element's
            // presence counts, not its text.
            XmlNode failedSubmissionNode = xmlDoc.SelectSingleNode("UnmanagedJobIdCollection/UnmanagedJobId/FailedSubmission");
            if (failedSubmissionNode != null)
            {
                throw new InvalidOperationException("Submission of the job failed.  The UnamangedJobId cannot be used");
            }
        }

        /// <summary>
        /// Returns the job IDs in document order; an empty UnmanagedJobIdCollection root gives an
        /// empty list.
        /// </summary>
        internal static IEnumerable<UnmanagedJobId> DeserializeUnmanagedJobIdCollection(string serializedCollectionOfUnmanagedJobIds)
        {
            List<UnmanagedJobId> unmanagedJobIdList = new List<UnmanagedJobId>();

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(serializedCollectionOfUnmanagedJobIds);

            AssertNoFailedToSubmitFlag(xmlDoc);

            XmlNodeList unmanagedJobIdNodeList = xmlDoc.SelectNodes("UnmanagedJobIdCollection/UnmanagedJobId");
            if (unmanagedJobIdNodeList == null)
            {
                return unmanagedJobIdList;
            }

            foreach (XmlNode unmanagedJobIdNode in unmanagedJobIdNodeList)
            {
                unmanagedJobIdList.Add(DeserializeUnmanagedJobId(unmanagedJobIdNode));
            }

            return unmanagedJobIdList;
        }

        /// <summary>
        /// Shared by both single-ID public serializers; writeSummary is null when no summary
        /// element is wanted.
        /// </summary>
        private static string Serialize(UnmanagedJobId unmanagedJobId, Action<XmlWriter, UnmanagedJobId> writeSummary)
        {
            using (StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (XmlWriter xmlWriter = CreateXmlWriter(stringWriter, "UnmanagedJobIdCollection", ConformanceLevel.Fragment))
                {
                    DoSerialize(xmlWriter, unmanagedJobId, writeSummary);
                    // Closes the UnmanagedJobIdCollection root; no WriteEndDocument is needed
                    // because fragment mode wrote no document start.
                    xmlWriter.WriteEndElement();
                }
                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Writes every job ID under one UnmanagedJobIdCollection root, in enumeration order,
        /// applying the same summary writer to each.
        /// </summary>
        private static string Serialize(
            IEnumerable<UnmanagedJobId> unmanagedJobIdCollection,
            Action<XmlWriter, UnmanagedJobId> writeSummary)
        {
            string serializedResult;

            using (StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (
                    XmlWriter xmlWriter = CreateXmlWriter(
                        stringWriter,
                        "UnmanagedJobIdCollection",
                        ConformanceLevel.Fragment))
                {
                    foreach (UnmanagedJobId unmanagedJobId in unmanagedJobIdCollection)
                    {
                        DoSerialize(xmlWriter, unmanagedJobId, writeSummary);
                    }

                    xmlWriter.WriteEndElement();
                }

                serializedResult = stringWriter.ToString();
            }

            return serializedResult;
        }

        /// <summary>
        /// Writes one UnmanagedJobId element with its fields in this order: StandardJobId,
        /// DestinationArgument1, DestinationArgument2, ClientDirectory, then the optional summary
        /// and the optional data store node.
        /// </summary>
        private static void DoSerialize(XmlWriter xmlWriter, UnmanagedJobId unmanagedJobId, Action<XmlWriter, UnmanagedJobId> writeSummary)
        {
            // Start writing the job ID.
            xmlWriter.WriteStartElement("UnmanagedJobId");

            xmlWriter.WriteElementString("StandardJobId", unmanagedJobId.PersistableId);
            xmlWriter.WriteElementString("DestinationArgument1", unmanagedJobId.DestinationArgument1);
            xmlWriter.WriteElementString("DestinationArgument2", unmanagedJobId.DestinationArgument2);
            xmlWriter.WriteElementString("ClientDirectory", unmanagedJobId.ClientDirectory);
            if (writeSummary != null)
            {
                writeSummary(xmlWriter, unmanagedJobId);
            }

            if (unmanagedJobId.DataStoreNode != null)
            {
                // Copies the stored node into the output as it is. DeserializeUnmanagedJobId looks
                // for a child named DataStore, so that node is only picked up again on reading if
                // that is its name.
                unmanagedJobId.DataStoreNode.WriteTo(xmlWriter);
            }

            // End this job ID.
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// The four text fields are required and throw FormatException when missing, while
        /// DataStore is optional and comes back as null. PrettyJobSubmissionSummary is never read
        /// back.
        /// </summary>
        internal static UnmanagedJobId DeserializeUnmanagedJobId(XmlNode unmanagedJobIdNode)
        {
            string persistableId = GetRequiredUnmanagedJobIdNode(unmanagedJobIdNode, "StandardJobId").InnerText;
            string destinationArgOne = GetRequiredUnmanagedJobIdNode(unmanagedJobIdNode, "DestinationArgument1").InnerText;
            string destinationArgTwo = GetRequiredUnmanagedJobIdNode(unmanagedJobIdNode, "DestinationArgument2").InnerText;
            string clientDirectory = GetRequiredUnmanagedJobIdNode(unmanagedJobIdNode, "ClientDirectory").InnerText;

            XmlNode dataStoreNode = unmanagedJobIdNode.SelectSingleNode("DataStore");
            
            return new UnmanagedJobId(persistableId, destinationArgOne, destinationArgTwo, clientDirectory, dataStoreNode);
        }

        /// <summary>
        /// Writes nothing for an empty collection. A file without a tag becomes a plain File
        /// element holding its search pattern; a tagged one also carries a tag attribute, for
        /// example a File element with tag in and text *.dat.
        /// </summary>
        private static void WriteFileDefinitionCollection(XmlWriter xmlWriter, ReadOnlyCollection<JobFileDefinition> collection, string collectionElementName)
        {
            if (collection.Count <= 0)
            {
                return;
            }

            xmlWriter.WriteStartElement(collectionElementName);

            foreach (JobFileDefinition fileDefinition in collection)
            {
                if (!fileDefinition.HasTag)
                {
                    xmlWriter.WriteElementString("File", fileDefinition.SearchPattern);
                }
                else
                {
                    xmlWriter.WriteStartElement("File");
                    xmlWriter.WriteAttributeString("tag", fileDefinition.Tag);
                    // WriteValue escapes the pattern as element text, the same way
                    // WriteElementString does for untagged files.
                    xmlWriter.WriteValue(fileDefinition.SearchPattern);
                    xmlWriter.WriteEndElement();
                }
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// A missing ConfiguredQueue raises XmlSchemaValidationException here, not the
        /// FormatException used by the other required elements.
        /// </summary>
        private static JobDestinationDefinition ReadDestination(XmlDocument fullJobDefinitionXmlDoc)
        {
            XmlNode configuredQueueNode = fullJobDefinitionXmlDoc.SelectSingleNode("JobDefinition/ConfiguredQueue");
            if (configuredQueueNode == null)
            {
                throw new System.Xml.Schema.XmlSchemaValidationException("ConfiguredQueue node not found");
            }

            return new JobDestinationDefinition(configuredQueueNode.InnerText);
        }

        /// <summary>
        /// Each automatic flag defaults to false when its element is absent, but an element that is
        /// present and holds text Boolean.Parse cannot read throws FormatException.
        /// </summary>
        private static JobFileHandlingDefinition ReadFileHandling(XmlDocument fullJobDefinitionXmlDoc)
        {
            bool usingAutomaticInputs = false;
            bool usingAutomaticOutputs = false;

            XmlNode automaticInputsNode = fullJobDefinitionXmlDoc.SelectSingleNode("JobDefinition/AutomaticInputs");
            if (automaticInputsNode != null)
            {
                usingAutomaticInputs = Boolean.Parse(automaticInputsNode.InnerText);
            }

            XmlNode automaticOutputsNode = fullJobDefinitionXmlDoc.SelectSingleNode("JobDefinition/AutomaticOutputs");
            if (automaticOutputsNode != null)
            {
                usingAutomaticOutputs = Boolean.Parse(automaticOutputsNode.InnerText);
            }

            IEnumerable<JobFileDefinition> inputFiles = ReadFileDefinitionCollection(fullJobDefinitionXmlDoc, "JobDefinition/InputFiles");
            IEnumerable<JobFileDefinition> outputFiles = ReadFileDefinitionCollection(fullJobDefinitionXmlDoc, "JobDefinition/OutputFiles");

            return new JobFileHandlingDefinition(usingAutomaticInputs, usingAutomaticOutputs, inputFiles, outputFiles);
        }

        /// <summary>
        /// DisplayName, JobType, TemplateFileName and ClientDirectory are required; JobName is
        /// optional and is read last.
        /// </summary>
        private static JobDataDefinition ReadData(XmlDocument fullJobDefinitionXmlDoc)
        {
            string displayName = GetRequiredJobDefinitionNode(fullJobDefinitionXmlDoc, "DisplayName").InnerText;
            string jobType = GetRequiredJobDefinitionNode(fullJobDefinitionXmlDoc, "JobType").InnerText;
            string templateFileName = GetRequiredJobDefinitionNode(fullJobDefinitionXmlDoc, "TemplateFileName").InnerText;
            string clientDirectory = GetRequiredJobDefinitionNode(fullJobDefinitionXmlDoc, "ClientDirectory").InnerText;

            string jobName = null;   
            try
            {
                // GetRequiredJobDefinitionNode reports a missing element with FormatException,
                // which is caught here so a missing JobName leaves jobName null.
                jobName = GetRequiredJobDefinitionNode(fullJobDefinitionXmlDoc, "JobName").InnerText;
            }
            catch (FormatException)
            {
                // Ignore if job name is missing
            }

            // A missing JobName and an empty one are treated alike: both pick the constructor
            // overload without a job name.
            if (!String.IsNullOrEmpty(jobName))
            {
                return new JobDataDefinition(displayName, jobType, jobName, templateFileName, clientDirectory);
            }
            else
            {
                return new JobDataDefinition(displayName, jobType, templateFileName, clientDirectory);
            }
        }

        /// <summary>
        /// Collects the File children under the given path in document order, using the tag
        /// attribute when present; a missing collection element gives an empty list.
        /// </summary>
        private static IEnumerable<JobFileDefinition> ReadFileDefinitionCollection(XmlDocument fullJobDefinitionXmlDoc, string collectionRootPath)
        {
            XmlNodeList fileDefinitionNodeList = fullJobDefinitionXmlDoc.SelectNodes(String.Format(CultureInfo.InvariantCulture, "{0}/File", collectionRootPath));
            List<JobFileDefinition> fileDefinitionList = new List<JobFileDefinition>();

            if (fileDefinitionNodeList == null)
            {
                return fileDefinitionList;
            }

            foreach (XmlNode fileDefinitionNode in fileDefinitionNodeList)
            {
                XmlAttribute attribute = fileDefinitionNode.Attributes != null ? fileDefinitionNode.Attributes["tag"] : null;
                string content = fileDefinitionNode.InnerText;

                if (attribute == null)
                {
                    fileDefinitionList.Add(new JobFileDefinition(content));
                }
                else
                {
                    fileDefinitionList.Add(new JobFileDefinition(content, attribute.Value));
                }
            }

            return fileDefinitionList;
        }

        /// <summary>
        /// Looks up a direct child of the JobDefinition root by name and turns its absence into a
        /// FormatException that names the element.
        /// </summary>
        private static XmlNode GetRequiredJobDefinitionNode(XmlDocument fullJobDefinitionXmlDoc, string elementName)
        {
            XmlNode node = fullJobDefinitionXmlDoc.SelectSingleNode(String.Format(CultureInfo.InvariantCulture, "JobDefinition/{0}", elementName));
            if (node == null)
            {
                throw new FormatException(String.Format(CultureInfo.InvariantCulture, "Invalid format, {0} element is missing", elementName));
            }

            return node;
        }

        /// <summary>
        /// The same check as GetRequiredJobDefinitionNode, but relative to one UnmanagedJobId
        /// element instead of the document root.
        /// </summary>
        private static XmlNode GetRequiredUnmanagedJobIdNode(XmlNode unmanagedJobIdNode, string elementName)
        {
            XmlNode node = unmanagedJobIdNode.SelectSingleNode(elementName);
            if (node == null)
            {
                throw new FormatException(String.Format(CultureInfo.InvariantCulture, "Invalid format, {0} element is missing", elementName));
            }

            return node;
        }

        /// <summary>
        /// Returns a writer on which the root element is already open, so every caller must write a
        /// matching end element. Document level also writes the XML declaration and needs
        /// WriteEndDocument; fragment level skips both, since XmlWriter does not allow
        /// WriteStartDocument in fragment mode.
        /// </summary>
        private static XmlWriter CreateXmlWriter(StringWriter stringWriter, string startElement, ConformanceLevel conformanceLevel = ConformanceLevel.Document)
        {
            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.Indent = true;
            xmlSettings.IndentChars = "    ";
            xmlSettings.ConformanceLevel = conformanceLevel;
            xmlSettings.NewLineChars = Environment.NewLine;


            XmlWriter xmlWriter = XmlWriter.Create(stringWriter, xmlSettings);

            if (conformanceLevel == ConformanceLevel.Document)
            {
                xmlWriter.WriteStartDocument();
            }
            xmlWriter.WriteStartElement(startElement);

            return xmlWriter;
        }

        private static IEnumerable<string> ReadSequenceOfCommonElements(XmlReader xmlReader, string elementName)
        {
            List<string> collection = new List<string>();

            // ReadToFollowing searches forward through the whole document, so Item elements at any
            // depth are collected, not only the direct children of the root.
            bool continueReading = xmlReader.ReadToFollowing(elementName);
            while (continueReading)
            {
                string stringItem = xmlReader.ReadElementContentAsString();
                collection.Add(stringItem);

                // After a call to ReadElementContentAsString the reader may already be ahead
                // of the element.
                continueReading = xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == elementName;

                // With indented input the reader stops on whitespace and has to search on. With
                // unindented input such as two Item elements holding a and b written back to back,
                // it already sits on the second Item, and a new ReadToFollowing would step past it
                // and lose b.
                if (!continueReading)
                {
                    continueReading = xmlReader.ReadToFollowing(elementName);
                }
            }

            return collection;
        }
    }
}
