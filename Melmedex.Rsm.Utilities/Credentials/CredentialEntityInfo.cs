/*
 * Wraps a value of type T together with a PasswordEntry so that both travel as one packet:
 * WriteToXml emits them as "credentials" and "object" child elements, ReadFromXml fills the
 * instances already held from the matching nodes, and PacketDataFinisher supplies the UTF-8 marker
 * that ends the packet on the wire.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Melmedex.Rsm.Utilities.Communication;

// @cond

namespace Melmedex.Rsm.Utilities.Credentials
{
    public class CredentialEntityInfo<T> : AbstractPacketDataHandler<CredentialEntityInfo<T>>, IContainCredentials where T : IXmlConvertible<T>, new()
    {
        /// <summary>
        /// Creates empty instances up front because ReadFromXml reads into these existing objects
        /// rather than replacing them.
        /// </summary>
        public CredentialEntityInfo()
        {
            Credentials = new PasswordEntry();
            InternalObject = new T();
        }

        public CredentialEntityInfo(PasswordEntry credentials, T internalObject)
        {
            Credentials = credentials;
            InternalObject = internalObject;
        }

        [XmlIgnore]
        public PasswordEntry Credentials { get; set; }

        [XmlIgnore]
        public T InternalObject { get; private set; }

        public override void WriteToXml(XmlTextWriter writer, bool writeDisklessData)
        {
            writer.WriteStartElement("credentials");
            Credentials.WriteToXml(writer, writeDisklessData);
            writer.WriteEndElement();

            writer.WriteStartElement("object");
            InternalObject.WriteToXml(writer, writeDisklessData);
            writer.WriteEndElement();
        }

        /// <summary>
        /// The order of the two child nodes does not matter here, since each one is found by its
        /// element name.
        /// </summary>
        public override CredentialEntityInfo<T> ReadFromXml(XmlNode node)
        {
            XmlNode credentialsNode = node.SelectSingleNode("credentials");

            Credentials.ReadFromXml(credentialsNode);

            var objectNode = node.SelectSingleNode("object");

            InternalObject.ReadFromXml(objectNode);

            return this;
        }

        public override byte[] PacketDataFinisher
        {
            get
            {
                return Encoding.UTF8.GetBytes("<<EndOfAuthenticatedObjectData>>");
            }
        }
    }
}

// @endcond
