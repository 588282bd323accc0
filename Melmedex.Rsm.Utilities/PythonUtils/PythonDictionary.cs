/*
 * Represents a string-to-string dictionary as one item element whose value children each carry a
 * key attribute. It can be built empty, copied from another dictionary, or parsed from
 * Python-style text by PythonSyntaxHelper, and PythonContainer drives its XML reading and writing.
 */
using System.Collections.Generic;
using System.Xml;

namespace Melmedex.Rsm.Utilities.PythonUtils
{
    public class PythonDictionary : AbstractPythonItem
    {
        private const string KeyAttributeName = "key";

        public PythonDictionary()
        {
            Dictionary = new Dictionary<string, string>();
        }

        public PythonDictionary(IDictionary<string, string> dictionary)
        {
            // Copies the entries, so later changes to the source dictionary do not reach this
            // item.
            Dictionary = new Dictionary<string, string>(dictionary);
        }

        public PythonDictionary(string dictionaryString)
        {
            Dictionary = new Dictionary<string, string>(PythonSyntaxHelper.ConvertStringToDictionary(dictionaryString));
        }

        public override string TypeAttributeValue()
        {
            return "dictionary";
        }

        public Dictionary<string, string> Dictionary { get; private set; }

        public override void FromTopLevelXmlNode(XmlNode xmlNode)
        {
            if (xmlNode.Name != TopLevelXmlTag)
            {
                throw new XmlException(Locale.Message.Format("Invalid top level tag.  Expected {0}", TopLevelXmlTag));
            }

            // Only the value of the single attribute is checked, not its name.
            if (xmlNode.Attributes == null || xmlNode.Attributes.Count != 1 ||
                xmlNode.Attributes[0].InnerText != TypeAttributeValue())
                throw new XmlException(Locale.Message.Format("Invalid top level attribute. Expected {0}={1}",
                    TypeAttributeName, TypeAttributeValue()));

            // Reading replaces any existing contents rather than merging into them.
            Dictionary = new Dictionary<string, string>();
            var childNodes = xmlNode.SelectNodes(ValueElementName);

            if (childNodes != null)
                foreach (XmlNode child in childNodes)
                {
                    // Each value element needs exactly one attribute, fetched by the name key; a
                    // repeated key makes Dictionary.Add throw.
                    if (child.Attributes == null || child.Attributes.Count != 1)
                    {
                        throw new System.FormatException("Dictionary Type expects Attribute key to be defined");
                    }

                    Dictionary.Add(child.Attributes[KeyAttributeName].InnerText, child.InnerText);
                }
        }

        public override void ToXmlWriter(XmlTextWriter xml)
        {
            xml.WriteStartElement(TopLevelXmlTag);
            xml.WriteAttributeString(TypeAttributeName, TypeAttributeValue());
            // Entries are written in the dictionary's enumeration order, one value element per
            // key.
            foreach (var pair in Dictionary)
            {
                xml.WriteStartElement(ValueElementName);
                xml.WriteAttributeString(KeyAttributeName, pair.Key);
                xml.WriteString(pair.Value);
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
        }
    }
}
