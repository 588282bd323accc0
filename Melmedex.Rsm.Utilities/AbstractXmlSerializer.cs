using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// All serialized data structures must derive from
    /// this class.
    /// </summary>
    [Serializable]
    public abstract class AbstractXmlSerializer
    {
        /// <summary>
        /// Create a representation of the object in an XmlTextWriter.
        /// This does not create an XML document, since a well-formed
        /// document can only have one root element.
        /// Rather, we expect an AbstractXmlSerializer-derived object to have a
        /// container which is the root of the document.  That container then will:
        /// 1.  Set Indentation and IndentChar
        /// 2.  Call WriteStartDocument
        /// 3.  Call WriteStartElement("root-element-name")
        /// 4.  For each member variable, call WriteStartElement
        ///     - If it has no attributes, this might look like
        ///       xml.WriteStartElement("member-name");
        ///     - If it has attributes, this might look like:
        ///       xml.WriteStartElement("member-name", [namespace]);
        ///       xml.WriteStartAttribute("member-type", [namespace]);
        ///       xml.WriteString("member-type")
        ///       xml.WriteEndAttribute();
        ///     - Write the value of the element using WriteString
        ///       or similar XmlTextWriter.
        ///     - Finish the element with WriteEndElement
        /// 5.  Finish the document with WriteEndElement (for the root) and
        ///     WriteEndDocument
        /// 6.  Close the XmlTextWriter.
        /// </summary>
        /// <param name="xml">Output XML sink</param>
        public abstract void ToXmlWriter(XmlTextWriter xml);

        /// <summary>
        /// Convenient abbreviation of overriding
        /// base ToString().
        /// </summary>
        /// <returns>XML text corresponding to this object</returns>
        public override string ToString()
        {
            // The StringBuilder is kept so its text can be read once the writer has been closed.
            var builder = new StringBuilder();
            // A fixed en-US culture is used so that formatted values do not depend on the
            // machine's regional settings.
            var stringWriter = new StringWriter(builder, new CultureInfo("en-US", true));
            var xmlWriter = new XmlTextWriter(stringWriter)
            {
                Formatting = Formatting.Indented,
                Indentation = 4,
                IndentChar = ' '
            };

            // Nothing here writes a start-document or root element, so ToXmlWriter must write its
            // own top-level element.
            ToXmlWriter(xmlWriter);
            // Closing the writer flushes any buffered output into the builder, so it must happen
            // before the text is read.
            xmlWriter.Close();
            return builder.ToString();
        }

        /// <summary>
        /// This is the top-level element required by our XML
        /// document format.
        /// An XML document has nested elements which have structure
        /// and content.  The XML format imposes no semantic
        /// meaning; that is defined by our file format, which
        /// has a root element to allow validity checking of a
        /// file load.
        /// Descendants of this class need to override this
        /// accessor getter, since it is used as the tag at the
        /// top level of the document.
        /// </summary>
        protected abstract string TopLevelXmlTag { get; }

        /// <summary>
        /// Initialize an instance of an object from the
        /// string representation of XML.
        /// </summary>
        /// <param name="xmlString">string data representing an XML document</param>
        public void FromXmlString(string xmlString)
        {
            // Setting XmlResolver to null stops the document from fetching external DTDs or
            // entities while it loads.
            var xmlDocument = new XmlDocument() { XmlResolver = null };
            xmlDocument.LoadXml(xmlString);
            FromXmlDocument(xmlDocument);
        }

        /// <summary>
        /// This method only gets invoked when nesting objects
        /// that have been written to xml, i.e. IInvocationJob
        /// property in InvocationInfo, which calls it from SetFromXml.
        /// Prevents having to dump to string and reload as XmlTextVReader.
        /// Can be made public when the need arises.
        /// </summary>
        /// <param name="xmlNode">xml node containing base64 of binary serialized object</param>
        internal void FromXmlNode(XmlNode xmlNode)
        {
            // The node is passed straight to the override with no check of the top-level tag, so
            // the caller must supply the correct element.
            FromTopLevelXmlNode(xmlNode);
        }

        /// <summary>
        /// Initialize an instance of an object from a file
        /// containing XML data.
        /// Normally, it's better to use a database rather
        /// than files, but in cases where a user needs to
        /// be able to see what's in a file, and also for
        /// certain simple types of persistence, this can
        /// be convenient.
        /// </summary>
        /// <param name="filepath">file path to write data</param>
        public void FromXmlFile(string filepath)
        {
            try
            {
                // FileShare.ReadWrite lets the file be read while another process has it open for
                // writing.
                using (FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    FromXmlStream(fs);
                }
            }
            catch (Exception ex)
            {
                // The error is logged with the concrete type name and then rethrown, so callers
                // still get the original exception.
                LogService.Log(LogLevel.ERROR, Melmedex.Rsm.Utilities.Locale.SystemMessage.Format("Exception loading object {0}: {1}", GetType().ToString(), ex.Message));
                LogService.Log(LogLevel.ERROR, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Initialize the object from an XmlDocument.
        /// Entire document is parsed to find the top-level tag.
        /// To optimize for speed, use the FromTopLevelXmlNode
        /// override when you can.
        /// </summary>
        /// <param name="xmlDoc">XmlDocument to be parsed</param>
        protected void FromXmlDocument(XmlDocument xmlDoc)
        {
            // The path is relative to the document node, so it matches only when the root element
            // has this tag. A document with a different root fails here.
            XmlNode node = xmlDoc.SelectSingleNode(TopLevelXmlTag);
            if (node == null)
            {
                // A missing root tag is reported as an XmlException, the same type as a parse
                // error.
                throw new XmlException(Melmedex.Rsm.Utilities.Locale.Message.Format("{0} tag not found", TopLevelXmlTag));
            }
            FromTopLevelXmlNode(node);
        }

        /// <summary>
        /// Initialize the object from an XmlNode.
        /// This function should strictly assume that the tag
        /// of the node is correct, it should not do any
        /// parsing or checking for the TopLevelXmlTag. Best
        /// not to reference the TopLevelXmlTag here, to eliminate
        /// extra calls and for faster performance.
        /// </summary>
        /// <param name="xmlNode">XmlNode to parse</param>
        public abstract void FromTopLevelXmlNode(XmlNode xmlNode);

        /// <summary>
        /// Write an object out to a file containing XML data.
        /// Normally, it's better to use a database rather
        /// than files, but in cases where a user needs to
        /// be able to see what's in a file, and also for
        /// certain simple types of persistence, this can
        /// be convenient.
        /// </summary>
        /// <param name="filepath">file path to write data</param>
        public void ToXmlFile(string filepath)
        {
            try
            {
                // FileMode.Create truncates an existing file, so a failed write can leave it
                // partly written or empty.
                using (FileStream fs = new FileStream(filepath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    ToXmlStream(fs);
                }
            }
            catch (Exception ex)
            {
                LogService.Log(LogLevel.ERROR, Melmedex.Rsm.Utilities.Locale.SystemMessage.Format("Exception saving object {0}: {1}", GetType().ToString(), ex.Message));
                LogService.Log(LogLevel.ERROR, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Enables instance to be written to a text file.
        /// </summary>
        /// <param name="fs">file or other IO stream</param>
        internal void ToXmlStream(Stream fs)
        {
            // The writer is made with UTF-8, so the output is encoded that way.
            XmlTextWriter xml = new XmlTextWriter(fs, Encoding.UTF8);
            xml.Formatting = Formatting.Indented;
            xml.Indentation = 4;
            xml.IndentChar = ' ';

            // Unlike ToString, this path writes the XML declaration, so files start with a
            // declaration and ToString output does not.
            xml.WriteStartDocument();
            ToXmlWriter(xml);
            xml.WriteEndDocument();
            // Closing the XmlTextWriter also closes the stream it wraps, so the caller's using
            // block then disposes an already-closed stream.
            xml.Close();
        }

        /// <summary>
        /// Enables instance to be loaded from a stream such as a text file.
        /// </summary>
        protected void FromXmlStream(Stream fs)
        {
            // Whitespace is kept on load so that text content read from files keeps its original
            // spacing.
            XmlDocument xmlDoc = new XmlDocument() { PreserveWhitespace = true, XmlResolver = null };
            xmlDoc.Load(fs);
            FromXmlDocument(xmlDoc);
        }

        /// <summary>
        /// Convenience method to determine the version of the object schema defined in a node.
        /// It assumes that the schema version is identified as an XML attribute.
        /// Returns 0 if the version attribute is missing or not a valid integer.
        /// </summary>
        /// <param name="xmlNode">xmlNode to look for schema version attribute</param>
        protected static int SchemaVersion(XmlNode xmlNode)
        {
            // Callers get 0 for a missing attribute, so 0 has to mean the oldest schema.
            if (xmlNode.Attributes == null || xmlNode.Attributes["version"] == null)
            {
                return 0;
            }
            int versionInt;
            // A value such as "v2" or "1.5" fails the parse and is also treated as version 0.
            if (!Int32.TryParse(xmlNode.Attributes["version"].InnerText, out versionInt))
            {
                return 0;
            }
            return versionInt;
        }
    }
}
