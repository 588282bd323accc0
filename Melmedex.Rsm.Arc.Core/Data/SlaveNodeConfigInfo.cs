/*
 * Holds the master node's host name, its communication port and the base resources of a slave
 * node, and converts them to and from XML for packet exchange. The default constructor fills these
 * from the local host name, the configured slave-to-master port and a physical core count.
 * WriteToXml puts the host name as an attribute of the current element, followed by a
 * baseResources child, and ReadFromXml reads both back. The packet ends with a fixed UTF-8 marker.
 */
using System.Security;
using System.Xml;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;

namespace Melmedex.Rsm.Arc.Core.Data
{
    public class SlaveNodeConfigInfo : AbstractPacketDataHandler<SlaveNodeConfigInfo>
    {

        public string MasterMachineName { get; private set; }
        public int MasterCommunicationPortNumber { get; private set; }
        public MachineResources BaseResources { get; private set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public SlaveNodeConfigInfo()
        {
            MasterMachineName = Utilities.GetHostName();
            MasterCommunicationPortNumber = ConfigurationSettings.SlaveToMasterPort;
            BaseResources = new MachineResources(ExecutionUnits.Cores, Utilities.TryGetPhysicalCoreCount(), DataUnits.Byte, -1, DataUnits.Byte, -1, false);
        }
        /// <summary>
        /// Constructor with parameters
        /// </summary>
        /// <param name="masterMachine">machi name of the master node</param>
        /// <param name="portNumber">port number</param>
        /// <param name="baseResources">initial resources of the machine</param>
        public SlaveNodeConfigInfo(string masterMachine, int portNumber, MachineResources baseResources)
        {
            MasterMachineName = masterMachine;
            MasterCommunicationPortNumber = portNumber;
            BaseResources = baseResources;
        }

        public override byte[] PacketDataFinisher
        {
            get
            {
                return System.Text.Encoding.UTF8.GetBytes("<<EndOfSlaveNodeData>>");
            }
        }

        public override void WriteToXml(XmlTextWriter writer, bool writeDisklessData)
        {
            // The attribute has to come before any child element, because an XmlWriter accepts
            // attributes only while the start tag is still open. The port number is not written.
            writer.WriteAttributeString("masterMachineName", MasterMachineName.ToString(System.Globalization.CultureInfo.InvariantCulture) );
            writer.WriteStartElement( "baseResources");
            BaseResources.WriteToXml( writer);
            writer.WriteEndElement();
        }

        public override SlaveNodeConfigInfo ReadFromXml(XmlNode node)
        {
            if (node.Attributes == null || node.Attributes.Count == 0)
            {
                throw new XmlSyntaxException("Xml Data from SlaveNodeConfig is incorrect: entry expected to" + 
                    " have a machineName attribute but does not");
            }
            // The attribute is taken by position, not by name, so any attribute written ahead of
            // the host name would be read in its place.
            MasterMachineName = node.Attributes[0].InnerText;
            XmlNode resNode = node.SelectSingleNode(@"baseResources");
            // If there is no baseResources child, BaseResources keeps whatever value the
            // constructor of this instance set.
            if (resNode!=null) BaseResources = new MachineResources().ReadFromXml(resNode);
            return this;
        }
    }
}
