/*
 * Carries one string payload as a packet. WriteToXml emits it as a single data element, and
 * ReadFromXml fills this instance back from that element and returns it. PacketDataFinisher
 * supplies the UTF-8 marker bytes that end its data.
 */
using System.Text;
using System.Xml;
using Melmedex.Rsm.Utilities.Communication;

namespace Melmedex.Rsm.Arc.Core.Data
{
    public class DataStore : AbstractPacketDataHandler<DataStore>
    {
        public DataStore()
        {
            
        }

        public DataStore(string data)
        {
            Data = data;
        }

        public string Data { get; private set; }

        public override byte[] PacketDataFinisher
        {
            get
            {
                return Encoding.UTF8.GetBytes("<<EndOfDataStoreData>>");
            }
        }


        public override void WriteToXml(XmlTextWriter writer, bool writeDisklessData)
        {
            writer.WriteElementString("data", Data);
        }


        public override DataStore ReadFromXml(XmlNode node)
        {
            // With no data child this is null, and the InnerText access below throws
            // NullReferenceException.
            XmlNode dataNode = node.SelectSingleNode("data");
            Data = dataNode.InnerText;
            return this;
        }
    }
}
