using System;
using System.Xml;

using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// A search pattern that is stored as XML and read back through FromTopLevelXmlNode; the
    /// element names written here must match the names read there.
    /// </summary>
    [Serializable]
    public class FileSearchDefinition : AbstractXmlSerializer
    {
        internal const string TopLevelTag = "SearchDefinition";

        // for serialization
        internal FileSearchDefinition() { }

        /// <summary>Instantiates a FileSearchDefinition object. </summary>
        /// <param name="searchPattern">A string that specifies the search pattern to and may include "..\" (for example "..\abc\*.cs").<br/>
        /// The search pattern may not contain double dots "\..\". One dot is OK ("\.\").</param>
        /// <param name="direction">A FileTransferDirection enumeration value that specifies whether the files should be sent to or retrieved from the remote machine.</param>
        /// <param name="tag">A string that specifies the tag is used to indicate a "pool" of search definitions that will be used by the <c>CollectFiles</c> method; Use "normal" if there is no need to specify a tag</param>
        public FileSearchDefinition(string searchPattern, FileTransferDirection direction, string tag)
        {
            // A null or empty tag becomes "normal", so a definition built with this constructor
            // always carries a pool name.
            Tag = string.IsNullOrEmpty(tag) ? "normal" : tag;
			SearchPattern = searchPattern;
            Direction = direction;
        }

        public string Tag { get; set; }

        public string SearchPattern { get; set; }

        public FileTransferDirection Direction { get; set; }

        protected override string TopLevelXmlTag
        {
            get { return TopLevelTag; }
        }

        public override void FromTopLevelXmlNode(XmlNode xmlNode)
        {
            if (xmlNode.Name != TopLevelTag)
            {
                throw new XmlException(Message.Format("Invalid top level tag.  Expected {0}", TopLevelTag));
            }

            // An older "fileName" element is accepted when "searchPattern" is missing, but only
            // "searchPattern" is ever written back.
            var child = xmlNode.SelectSingleNode("searchPattern");
			if (child == null)
            {
                child = xmlNode.SelectSingleNode("fileName");
                if (child == null)
                {
					throw new XmlException(Message.Format("searchPattern tag not found"));
                }
            }
            SearchPattern = child.InnerText;
            
			child = xmlNode.SelectSingleNode("tag");
			if (child == null)
            {
				throw new XmlException(Message.Format("tag tag not found"));
            }
			Tag = child.InnerText;

			child = xmlNode.SelectSingleNode("direction");
            if (child == null)
            {
                throw new XmlException(Message.Format("direction tag not found"));
            }
            // Enum.Parse is case-sensitive and throws on any text that is not a member name, so
            // the value has to match what ToString wrote.
            Direction = (FileTransferDirection)Enum.Parse(typeof(FileTransferDirection), child.InnerText);
        }

        public override void ToXmlWriter(XmlTextWriter xml)
        {
            xml.WriteStartElement(TopLevelTag);
            // The reader never checks this version attribute.
            xml.WriteAttributeString("version", "1");
            xml.WriteElementString("searchPattern", SearchPattern);
			xml.WriteElementString("tag", Tag);
            xml.WriteElementString("direction", this.Direction.ToString());
            xml.WriteEndElement();
        }
    }
}
