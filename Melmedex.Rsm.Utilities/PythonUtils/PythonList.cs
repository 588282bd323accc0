/*
 * Represents an ordered list of strings as one item element with a value child per entry, built
 * empty, copied from a collection, or parsed from Python list or tuple text.
 */
using System.Collections.Generic;
using System.Xml;

namespace Melmedex.Rsm.Utilities.PythonUtils
{
    public class PythonList : AbstractPythonItem
    {
        public PythonList()
        {
            List = new List<string>();
        }

        public PythonList(ICollection<string> collection)
        {
            List = new List<string>(collection);
        }

        public PythonList(string listString)
        {
            // Parses with string literal handling on, so quoted entries lose their quotes and a
            // bare None becomes null.
            List = new List<string>(PythonSyntaxHelper.ConvertStringToList(listString));
        }

        public override string TypeAttributeValue()
        {
            return "list";
        }

        public List<string> List { get; private set; }

        public override void FromTopLevelXmlNode(XmlNode xmlNode)
        {
            if (xmlNode.Name != TopLevelXmlTag)
            {
                throw new XmlException(Locale.Message.Format("Invalid top level tag.  Expected {0}", TopLevelXmlTag));
            }

            // The single attribute's value must equal list; its name is not checked.
            if (xmlNode.Attributes == null || xmlNode.Attributes.Count != 1 ||
                xmlNode.Attributes[0].InnerText != TypeAttributeValue())
                throw new XmlException(Locale.Message.Format("Invalid top level attribute. Expected {0}={1}",
                    TypeAttributeName, TypeAttributeValue()));

            // Reading replaces the current list; value children are read in document order and
            // only their text is kept, with no attribute checks.
            List = new List<string>();
            var childNodes = xmlNode.SelectNodes(ValueElementName);

            if (childNodes != null)
                foreach (XmlNode child in childNodes)
                {
                    List.Add(child.InnerText);
                }
        }

        public override void ToXmlWriter(XmlTextWriter xml)
        {
            xml.WriteStartElement(TopLevelXmlTag);
            xml.WriteAttributeString(TypeAttributeName, TypeAttributeValue());
            foreach (var item in List)
            {
                // Each entry becomes one value element, in list order.
                xml.WriteElementString(ValueElementName, item);
            }

            xml.WriteEndElement();
        }
    }
}
