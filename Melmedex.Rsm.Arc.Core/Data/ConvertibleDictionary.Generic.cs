namespace Melmedex.Rsm.Arc.Core.Data
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Xml;
    using Melmedex.Rsm.Utilities.Communication;

    /// <summary>
    /// A generic dictionary that implements IXmlConvertible interface.
    /// </summary>
    public class ConvertibleDictionary<T1, T2> : AbstractPacketDataHandler<ConvertibleDictionary<T1, T2>>
    where T1 : IXmlConvertible<T1>, ITransferrableData<T1>, new()
    where T2 : IXmlConvertible<T2>, ITransferrableData<T2>, new()
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ConvertibleDictionary()
        {
            this.DictionaryData = new Dictionary<T1, T2>();
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="baseDictionary">dictionary data</param>
        public ConvertibleDictionary(IDictionary<T1, T2> baseDictionary)
        {
            this.DictionaryData = new Dictionary<T1, T2>(baseDictionary);
        }

        /// <summary>
        /// accesor to the dictionary data
        /// </summary>
        public Dictionary<T1, T2> DictionaryData { get; private set; }

        /// <summary>
        /// Writes the state of this object instance to XML.
        /// </summary>
        /// <param name="writer">The stream to which the XML should be written.</param>
        /// <param name="writeDisklessData">can be false when XML will be persisted to file;
        /// can be true when communication via packet.</param>
        public override void WriteToXml(XmlTextWriter writer, bool writeDisklessData)
        {
            // Each pair is written as dictItem with one key and one value child, the layout
            // ReadFromXml expects; writeDisklessData does not change the output.
            foreach (KeyValuePair<T1, T2> kvp in this.DictionaryData)
            {
                writer.WriteStartElement("dictItem");
                writer.WriteStartElement("key");
                       kvp.Key.WriteToXml(writer);
                writer.WriteEndElement();
                writer.WriteStartElement("value");
                       kvp.Value.WriteToXml(writer);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes the state of this object instance to XML,
        /// with default diskless option = false, meaning the XML will be persisted to file.
        /// </summary>
        /// <param name="writer">The stream to which the XML should be written.</param>
        public override void WriteToXml(XmlTextWriter writer)
        {
            this.WriteToXml(writer, false);
        }

        /// <summary>
        /// Reads from the XML.
        /// </summary>
        /// <param name="node">A pointer to the XML to read.</param>
        /// <returns>The converted data</returns>
        public override ConvertibleDictionary<T1, T2> ReadFromXml(XmlNode node)
        {
            // Reading replaces existing contents instead of merging into them.
            this.DictionaryData.Clear();

            var dictItems = node.SelectNodes("dictItem");

            foreach (XmlNode dictItem in dictItems)
            {
                var keys = dictItem.SelectNodes("key");

                // An item without exactly one "key" child is retried in the older layout: key in
                // the single attribute, value as inner text. That layout is accepted only for
                // string-to-string dictionaries; anything else raises FormatException.
                if (keys.Count != 1)
                {
                    if (!TryToReadOldStringDictionary(dictItem, this.DictionaryData))
                    {
                        throw new FormatException("expected dictionary Item to contain only 1 key");
                    }
                }
                else
                {
                    var key = new T1().ReadFromXml(keys[0]);
                    var values = dictItem.SelectNodes("value");

                    if (values.Count != 1)
                    {
                        throw new FormatException("expected dictionary Item to contain only 1 value");
                    }

                    T2 value = new T2().ReadFromXml(values[0]);
                    // Add throws on a repeated key, so duplicate items in the XML fail the whole
                    // read.
                    this.DictionaryData.Add(key, value);
                }
            }

            return this;
        }

        private static bool TryToReadOldStringDictionary(XmlNode node, Dictionary<T1, T2> dictionary)
        {
            if (typeof(T1) == typeof(ConvertibleString) &&
                typeof(T2) == typeof(ConvertibleString))
            {
                // An old-layout item with no attributes or with more than one is rejected, even
                // when the types match.
                if (node.Attributes == null || node.Attributes.Count != 1)
                {
                    throw new FormatException("expected Convertible dictionary item to contain a single attribute");
                }

                // The double cast through object is needed because T1 and T2 are generic; the type
                // test above guarantees it succeeds.
                dictionary.Add((T1)(object)new ConvertibleString(node.Attributes[0].InnerText), (T2)(object)new ConvertibleString(node.InnerText));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only used for communication, sets the data finalizer bytes so it can be correctly parsed
        /// </summary>
        public override byte[] PacketDataFinisher
        {
            get
            {
                // This marker ends the dictionary data in a packet, so a key or value containing
                // this exact text could be misread as the end.
                return Encoding.UTF8.GetBytes("<<EndOfConvertibleDictionaryData>>");
            }
        }
    }
}
