namespace Melmedex.Rsm.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Schema;

    using Melmedex.Rsm.Utilities.Locale;

    /// <summary>
    /// Generic functions that can be used in Job Configuration files
    /// </summary>
    public static class JobConfigurationUtilities
    {
        /// <summary>
        /// The name of the main Job Configuration file that is used on the service side
        /// </summary>
        public const string ConfigurationFileName = "jobConfiguration.xml";

        /// <summary>
        /// The name of the element at the root of a Job Configuration file
        /// </summary>
        private const string JobConfigRootElement = "jobConfig";

        private const string KeywordElement = "keyword";
        private const string IncludeElement = "include";
        private const string NameAttribute = "name";
        private const string VersionAttribute = "version";

        /// <summary>
        /// Retreives a Stream to the specified Job Configuration file.
        /// Assumes the file is located in the default Rsm Files folder.
        /// </summary>
        /// <param name="fileName">The name of the requested Job Configuration file</param>
        /// <returns>A Stream to the file, it must be closed by the caller</returns>
        public static Stream GetFileStream(string fileName)
        {
            return GetFileStream(fileName, new List<string> { ApplicationConfiguration.RsmXmlDirectoryPath });
        }

        /// <summary>
        /// Retreives a Stream to the specified Job Configuration file
        /// </summary>
        /// <param name="fileName">The name of the requested Job Configuration file</param>
        /// <param name="searchDirectories">The folders to look in for the file</param>
        /// <returns>A Stream to the file, it must be closed by the caller</returns>
        public static Stream GetFileStream(string fileName, List<string> searchDirectories)
        {
            string filePath = PathHelper.GetFullPathForFile(fileName, searchDirectories);
            // The whole file is read into memory so the returned stream does not hold the file
            // open; the caller still owns and closes it.
            return new MemoryStream(File.ReadAllBytes(filePath));
        }

        /// <summary>
        /// Creates a Stream to a new Xml constructed from a list of Xml files
        /// </summary>
        /// <param name="workingDirectory">: The working directory of the service making the request</param>
        /// <param name="includeFiles">The list of Xml files to include in generated Xml.</param>
        /// <param name="combineFirstLevelElements">If true, the child nodes of the RootElement may not unique but their children must be unique. If False, RootElement are always unique</param>
        /// <param name="removeDuplicates">True if duplicated RootElement or first level child node must be removed. If False, duplicated elements are added as child nodes of the first unique RootElement</param>
        /// <returns>A Stream to the new Xml document. It must be closed by the caller</returns>
        public static Stream CreateStreamOfCombinedXmlFiles(
            string workingDirectory,
            IList<string> includeFiles,
            bool combineFirstLevelElements,
            bool removeDuplicates)
        {
            // An empty list is rejected because the first file supplies the root element; a null
            // list throws from Any().
            if (!includeFiles.Any())
            {
                throw new InvalidOperationException(Message.Format("includeFiles List can not be empty"));
            }

            // In memory Stream to create new document
            MemoryStream outputStream = new MemoryStream();

            XDocument inputDocument;
            XName rootElementName = null;
            XElement rootElement = null;
            string sourceFileVersion = null;

            XElementComparer comparer = new XElementComparer();

            // Create locations to search for files using the working directory, then the RSM Xml folder
            List<string> searchLocations;
            if (!string.IsNullOrEmpty(workingDirectory))
            {
                // The working directory is searched before the RSM Xml folder, so a local copy of
                // a file takes precedence.
                searchLocations = new List<string> { workingDirectory, ApplicationConfiguration.RsmXmlDirectoryPath };
            }
            else
            {
                searchLocations = new List<string> { ApplicationConfiguration.RsmXmlDirectoryPath };
            }

            foreach (string file in includeFiles)
            {
                using (Stream sourceStream = GetFileStream(file, searchLocations))
                {
                    inputDocument = XDocument.Load(sourceStream);

                    //
                    // Process the first file.
                    // This provides the Xml Root element where other things will be added.
                    // This also contains the first level children that will append other result.
                    //
                    if (file == includeFiles.First())
                    {
                        rootElementName = inputDocument.Root.Name;
                        rootElement = inputDocument.Root;
                        foreach (XAttribute attribute in inputDocument.Root.Attributes())
                        {
                            // Only a non-empty version attribute on the first file's root is
                            // required; later files must carry the same value or loading fails.
                            if (attribute.Name == VersionAttribute && !string.IsNullOrEmpty(attribute.Value))
                            {
                                sourceFileVersion = attribute.Value;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // When a version is required, a later file whose root lacks the version
                        // attribute throws a NullReferenceException here rather than the format
                        // exception.
                        if (!string.IsNullOrEmpty(sourceFileVersion) && inputDocument.Root.Attribute(VersionAttribute).Value != sourceFileVersion)
                        {
                            throw new InvalidXmlFileFormatException(
                                Message.Format(
                                    "{0}: {1} version '{2}' was found but version '{3}' is required.",
                                    inputDocument.Root.Name,
                                    file,
                                    inputDocument.Root.Attribute(VersionAttribute).Value,
                                    sourceFileVersion));
                        }

                        // Extract the document root element
                        // Find the expected root element
                        XElement newRootDescendant = inputDocument.Descendants(rootElementName).FirstOrDefault();
                        if (newRootDescendant == null)
                        {
                            throw new InvalidXmlFileFormatException(
                                Message.Format(
                                    "{0}: Expected element '{1}' was not found in '{2}'",
                                    file,
                                    rootElementName.ToString(),
                                    "Document Root"));
                        }

                        // Loop through to all children of the RootElement node
                        foreach (XElement childElement in newRootDescendant.Elements())
                        {
                            var matchingRoot = rootElement.Element(childElement.Name);
                            if (matchingRoot != null)
                            {
                                if (combineFirstLevelElements)
                                {
                                    IEnumerable<XElement> itemsToAdd;

                                    //Remove the identical children under the RootElement node.
                                    if (removeDuplicates)
                                    {
                                        // Duplicates are judged by element name and text value
                                        // through XElementComparer, so attributes are ignored.
                                        IEnumerable<XElement> duplicatedItems = childElement.Elements().Intersect(matchingRoot.Elements(), comparer);
                                        itemsToAdd = childElement.Elements().Except(duplicatedItems);
                                    }
                                    else
                                    {
                                        itemsToAdd = childElement.Elements();
                                    }

                                    // append all the setting to
                                    matchingRoot.Add(itemsToAdd);

                                }
                                else
                                {
                                    // With combining off, a child whose name already exists is
                                    // appended as another sibling when removeDuplicates is false
                                    // and dropped when it is true.
                                    if (!removeDuplicates)
                                    {
                                        rootElement.Add(childElement);
                                    }
                                }
                            }
                            else
                            {
                                // if the rootElement node does not exist under the RootElement node, append it
                                rootElement.Add(childElement);
                            }
                        }
                    }
                }
            } // foreach

            // Write the xml into the stream
            inputDocument = new XDocument();
            // Only the merged root is written, so the first file's declaration and content outside
            // the root are not copied.
            inputDocument.Add(rootElement);
            inputDocument.Save(outputStream);
            // Rewound so the caller can read from the start.
            outputStream.Seek(0, SeekOrigin.Begin);
            return outputStream;
        }

        /// <summary>
        /// Reads the specified Job Configuration file for all of the files that need to be
        /// included in the specified keyword
        /// </summary>
        /// <param name="jobConfigFile">The stream returned by GetFileStream of the main job configuration file</param>
        /// <param name="keyword">The keyword element to look for</param>
        /// <param name="subElement">The subelement to use for file names</param>
        /// <param name="isRequired">The file element is required and file list must be returned</param>
        /// <returns>
        /// The list of 'include' names from the Job Configuration file
        /// </returns>
        public static ReadOnlyCollection<string> FindAndReadIncludesFilesFromJobConfig(Stream jobConfigFile, string keyword, string subElement, bool isRequired)
        {
            if (jobConfigFile == null)
            {
                throw new ArgumentNullException("jobConfigFile");
            }
            if (string.IsNullOrWhiteSpace(keyword))
            {
                throw new ArgumentNullException(KeywordElement);
            }
            if (string.IsNullOrWhiteSpace(subElement))
            {
                throw new ArgumentNullException("subElement");
            }

            // Rewound so a stream already read by GetFileStream's caller is parsed from the start.
            jobConfigFile.Seek(0, SeekOrigin.Begin);

            using (XmlReader reader = XmlReader.Create(jobConfigFile, GetXmlReaderSettings()))
            {
                // Read the start of the document and jobConfig element
                reader.Read();
                reader.Read();

                // Find the appropriate keyword element for our command
                ReadUntilSubElement(reader, XmlNodeType.Element, KeywordElement, keyword, JobConfigRootElement, true);

                // Find the expected file element
                ReadUntilSubElement(reader, XmlNodeType.Element, subElement, null, KeywordElement, isRequired);

                // If file is not rquiured and it is missing, just return an empty list.
                if (!isRequired && reader.NodeType == XmlNodeType.EndElement)
                {
                    return new List<string>().AsReadOnly();
                }

                string attributeValue = reader.GetAttribute(NameAttribute);
                if (string.IsNullOrEmpty(attributeValue))
                {
                    throw new InvalidJobConfigurationFileException(
                        Message.Format(
                            "{0}: Expected element '{1}' with attribute '{2}' was not found in '{3}'",
                            null,
                            subElement,
                            NameAttribute,
                            keyword));
                }

                List<string> result = new List<string>();

                //Add the keyword Default Item
                result.Add(attributeValue);

                // Find any include elements in the command's keyword block and read their name attributes
                while (true)
                {
                    // Include elements are read only while they follow the sub-element directly;
                    // the first node with another name ends the list.
                    reader.Read();
                    if (reader.Name != IncludeElement)
                    {
                        break;
                    }

                    string includeValue = reader.GetAttribute(NameAttribute);
                    if (!string.IsNullOrWhiteSpace(includeValue))
                    {
                        // Duplicates are dropped with case-sensitive matching, keeping first-seen
                        // order.
                        if (!result.Contains(includeValue))
                        {
                            result.Add(includeValue);
                        }
                    }
                }

                return result.AsReadOnly();
            }
        }

        /// <summary>
        /// Creates an XmlReaderSettings with no whitespace and comments
        /// </summary>
        private static XmlReaderSettings GetXmlReaderSettings()
        {
            return new XmlReaderSettings()
            {
                IgnoreComments = true,
                IgnoreWhitespace = true,
                IgnoreProcessingInstructions = true,
            };
        }

        /// <summary>
        /// Advances an XmlReader until a particular kind of XmlNode is found
        /// </summary>
        /// <param name="reader">The reader to advance</param>
        /// <param name="nodeType">The type of xml node to look for</param>
        /// <param name="elementName">The name of the xml node to look for</param>
        /// <param name="elementNameAttribute">The name of the attribute the node must have.  If null, the attribute value is ignored</param>
        /// <param name="stopElement">If the RSM reader encounters a close tag of this type, stop reading</param>
        /// <param name="throwOnNotFound">If true and RSM reader reaches the stopElement tag without finding the target node, an exception is thrown</param>
        private static void ReadUntilSubElement(XmlReader reader, XmlNodeType nodeType, string elementName, string elementNameAttribute, string stopElement, bool throwOnNotFound)
        {
            while (true)
            {
                // Reaching end of file always throws, even when throwOnNotFound is false.
                if (reader.EOF)
                {
                    throw new InvalidJobConfigurationFileException(
                        Message.Format("{0}: Expected element '{1}' was not found in '{2}'", elementName, elementNameAttribute, "Entire File"));
                }

                if (reader.NodeType == nodeType && reader.Name == elementName)
                {
                    // When an attribute value is given, an element with the right name but a
                    // different name attribute is skipped and the search goes on.
                    if (!string.IsNullOrEmpty(elementNameAttribute))
                    {
                        if (reader.GetAttribute(NameAttribute) == elementNameAttribute)
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }

                // The stop check runs after the match check and before advancing; when not found
                // and not required, the reader stays on the stop end tag.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == stopElement)
                {
                    if (throwOnNotFound)
                    {
                        throw new InvalidJobConfigurationFileException(
                            Message.Format(
                                "{0}: Expected element '{1}' was not found in '{2}'",
                                elementName,
                                elementNameAttribute,
                                stopElement));
                    }

                    break;
                }

                reader.Read();
            }
        }
    }
}
