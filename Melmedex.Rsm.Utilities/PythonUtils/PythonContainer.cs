/*
 * Holds an ordered set of list and dictionary items and moves them to and from an XML element
 * named outputs. Writing emits that element with a version attribute and lets each item write its
 * own child element. Reading picks each child by its type attribute and hands it to a fresh
 * PythonList or PythonDictionary to parse. Those two item classes also supply the tag and type
 * strings the reader matches against.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Melmedex.Rsm.Utilities.PythonUtils
{
    public class PythonContainer : AbstractXmlSerializer
    {
        private readonly List<AbstractPythonItem> _list;

        public PythonContainer()
        {
            _list = new List<AbstractPythonItem>();
        }

        public void Add(AbstractPythonItem itemToAdd)
        {
            _list.Add(itemToAdd);
        }

        public void Clear()
        {
            _list.Clear();
        }

        public void RemoveAt(int i)
        {
            _list.RemoveAt(i);
        }

        public int Count()
        {
            return _list.Count();
        }

        public AbstractPythonItem this[int i]
        {
            get { return _list[i]; }
        }

        protected override string TopLevelXmlTag
        {
            get { return "outputs"; }
        }

        public override void FromTopLevelXmlNode(XmlNode xmlNode)
        {
            // Throwaway instances supply the type values and item tag, so the strings matched here
            // stay the ones the item classes write.
            var pythonListType = new PythonList().TypeAttributeValue();
            var pythonDictionaryType = new PythonDictionary().TypeAttributeValue();
            var pythonItemTag = new PythonList().PythonItemXmlTag;

            if (xmlNode.Name != TopLevelXmlTag)
            {
                throw new XmlException(Locale.Message.Format("Invalid top level tag.  Expected {0}", TopLevelXmlTag));
            }

            var chlidren = xmlNode.SelectNodes(pythonItemTag);

            if (chlidren != null)
                foreach (XmlNode child in chlidren)
                {
                    // Each item element must carry exactly one attribute; the type lookup below
                    // reads it by name.
                    if (child.Attributes == null || child.Attributes.Count != 1)
                    {
                        throw new XmlException(Locale.Message.Format("Expected attributes on node {0}", child.Name));
                    }

                    // Children whose type is neither list nor dictionary are skipped without
                    // error. Parsed items are appended after any already held; nothing is cleared
                    // first.
                    if (child.Attributes["type"].InnerText == pythonListType)
                    {
                        var toAdd = new PythonList();
                        toAdd.FromTopLevelXmlNode(child);
                        _list.Add(toAdd);
                    }
                    else if (child.Attributes["type"].InnerText == pythonDictionaryType)
                    {
                        var toAdd = new PythonDictionary();
                        toAdd.FromTopLevelXmlNode(child);
                        _list.Add(toAdd);
                    }
                }
        }

        public override void ToXmlWriter(XmlTextWriter xml)
        {
            xml.WriteStartElement(TopLevelXmlTag);
            xml.WriteAttributeString("version", "1");
            foreach (var item in _list)
            {
                item.ToXmlWriter(xml);
            }

            xml.WriteEndElement();
        }
    }
}
