/*
 * Writes an object to an XmlTextWriter, optionally with diskless data, and reads it back from an
 * XmlNode.
 */
using System.Xml;

namespace Melmedex.Rsm.Utilities.Communication
{
    public interface IXmlConvertible<out T>
    {
        void WriteToXml(XmlTextWriter writer);
        void WriteToXml(XmlTextWriter writer, bool writeDisklessData);
        T ReadFromXml(XmlNode node);
    }
}
