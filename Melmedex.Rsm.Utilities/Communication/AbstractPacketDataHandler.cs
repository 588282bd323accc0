/*
 * Gives XML-convertible types a byte form. ToPacketData wraps the subclass's WriteToXml output in
 * a UTF-8 document with one singlePacketData root and can append the subclass's finisher bytes.
 * FromPacketData reverses this: it drops the finisher and hands the root element to ReadFromXml.
 * Subclasses supply the finisher and both XML methods, and the sender and receiver must pass the
 * same withFinisher value.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Melmedex.Rsm.Utilities.Communication
{
    public abstract class AbstractPacketDataHandler<T> : IXmlConvertible<T>, ITransferrableData<T>
    {
        #region protected interface

        public abstract byte[] PacketDataFinisher { get; }

        public abstract void WriteToXml(XmlTextWriter writer, bool writeDisklessData);
        public abstract T ReadFromXml(XmlNode node);

        #endregion

        #region public interface

        #region Construction and Destruction

        protected AbstractPacketDataHandler()
        {
        }

        #endregion

        #region Publically supported features

        public virtual List<byte> ToPacketData(bool withFinisher)
        {
            List<byte> result = new List<byte>();
            using (MemoryStream msXml = new MemoryStream())
            {
                using (XmlTextWriter xmlWriter = new XmlTextWriter(msXml, Encoding.UTF8))
                {
                    xmlWriter.WriteStartDocument();
                    xmlWriter.WriteStartElement("singlePacketData");
                    // This passes true, whereas the one-argument WriteToXml passes false, so
                    // packets include whatever the subclass writes only when writeDisklessData is
                    // set.
                    WriteToXml(xmlWriter, true);
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();
                    xmlWriter.Flush();
                    msXml.Flush();
                    result.AddRange(msXml.ToArray());
                }
            }
            if (withFinisher)
            {
                result.AddRange(this.PacketDataFinisher);
            }
            return result;
        }

        public virtual T FromPacketData(IList<byte> data, bool withFinisher)
        {
            // parse the XML
            if (withFinisher)
            {
                int extraSize = this.PacketDataFinisher.Length;
                // Only the finisher's length is used, and the trailing bytes are dropped without
                // being compared. With a 10-byte finisher and 110 bytes of data, the first 100
                // bytes are parsed.
                data = data.Take(data.Count - extraSize).ToList();
            }
            using (MemoryStream ms = new MemoryStream(data.ToArray()))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(ms);
                XmlNodeList xnl = doc.GetElementsByTagName("singlePacketData");
                // GetElementsByTagName searches all descendants, so a subclass that writes its own
                // singlePacketData element raises the count above one and fails here.
                if (xnl.Count != 1)
                {
                    throw new System.InvalidOperationException("Expected Single PacketData to be located in the Packet, but Found: " + xnl.Count);

                }
                return ReadFromXml(xnl[0]);
            }
        }
        #endregion

        #region public overridable functions
        public virtual void WriteToXml(XmlTextWriter writer)
        {
            WriteToXml(writer, false);
        }

        #endregion

        #endregion
    }
}
