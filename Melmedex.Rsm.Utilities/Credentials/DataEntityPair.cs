/*
 * Associates a string key with a value of type T, compares and hashes pairs by both, and
 * serializes the key as a "descriptor" attribute ahead of the value's own XML, ending packets with
 * its own UTF-8 marker.
 */
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml;
using Melmedex.Rsm.Utilities.Communication;

// @cond
namespace Melmedex.Rsm.Utilities.Credentials
{
    public class DataEntityPair<T> : AbstractPacketDataHandler<DataEntityPair<T>> where T : IXmlConvertible<T>, new()
    {
        public string Key { get; private set; }

        public T Data { get; set; }

        public DataEntityPair()
        {
            Key = string.Empty;
            Data = default(T);
        }

        public DataEntityPair(string descriptor, T data)
        {
            Key = descriptor;
            Data = data;
        }

        public override bool Equals(object obj)
        {
            var other = obj as DataEntityPair<T>;
            if (other == null)
            {
                return false;
            }

            return Equals(other);
        }

        /// <summary>
        /// Keys are compared ordinally and case-sensitively; only when they match is Data.Equals
        /// consulted, so pairs with differing keys are unequal without touching Data.
        /// </summary>
        protected bool Equals(DataEntityPair<T> other)
        {
            if (string.Equals(Key, other.Key))
            {
                return Data.Equals(other.Data);
            }

            return false;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null Key contributes 0, so a pair with a null key hashes to the data's hash
                // alone.
                return (Key != null ? Key.GetHashCode() : 0)
                       ^ EqualityComparer<T>.Default.GetHashCode(Data);
            }
        }

        public override void WriteToXml(XmlTextWriter writer, bool writeDisklessData)
        {
            writer.WriteAttributeString("descriptor", Key);
            Data.WriteToXml(writer);
        }

        public override DataEntityPair<T> ReadFromXml(XmlNode node)
        {
            if (node.Attributes == null)
            {
                throw new XmlSyntaxException("Xml Data from DataEntityPair is incorrect: expected to have descriptor attribute but has no attributes");
            }

            // Takes the first attribute whatever its name, which relies on WriteToXml emitting the
            // descriptor before anything the value writes.
            Key = node.Attributes[0].InnerText;
            var data = new T();

            Data = data.ReadFromXml(node);

            return this;
        }

        public override byte[] PacketDataFinisher
        {
            get
            {
                return Encoding.UTF8.GetBytes("<<EndOfDatabasePairData>>");
            }
        }
    }
}
// @endcond
