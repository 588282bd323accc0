/*
 * Holds a job's runtime settings (staging directories, directory sharing, file transfer option and
 * target machine, local scratch use, owner and client directory UNC paths) and converts them to
 * and from a RuntimeInformation XML element. A new instance starts with the current identity as
 * owner, no file transfer and an empty UNC list. FromTopLevelXmlNode fills an instance from that
 * element and ToXmlWriter writes one. Elements are looked up by name, so the order ToXmlWriter
 * writes them in does not matter for reading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.ManagementUtilities.Jobs
{
    /// <summary>
    /// Contains information regards to the runtime state of the job
    /// </summary>
    [Serializable]
    internal class JobRuntimeInformation : AbstractXmlSerializer
    {
        internal const string TopLevelTag = "RuntimeInformation";
        private readonly List<string> _clientDirectoryUncs;

        public JobRuntimeInformation()
        {
            Owner = IdentityHelper.CurrentIdentity;
            _clientDirectoryUncs = new List<string>();
            FileTransferOption = FileTransferOption.None;
        }

        public FileTransferOption FileTransferOption { get; set; }

        public string StagingDirectory { get; set; }

        public string AlternateStagingDirectory { get; set; }

        /// <summary>
        /// Appends to any paths already held, including ones loaded from XML; nothing is cleared
        /// first.
        /// </summary>
        internal void SetClientDirectoryUncs(IEnumerable<string> uncs)
        {
            _clientDirectoryUncs.AddRange(uncs);
        }

        internal ReadOnlyCollection<string> ClientDirectoryUncs
        {
            get { return _clientDirectoryUncs.AsReadOnly(); }
        }

        public bool DirectorySharing { get; set; }
        public bool IsUsingLocalScratch { get; set; }
        public string Owner { get; set; }
        public string FileTransferDestinationMachine { get; set; }

        protected override string TopLevelXmlTag
        {
            get
            {
                return TopLevelTag;
            }
        }

        public override void FromTopLevelXmlNode(XmlNode xmlNode)
        {
            if (xmlNode.Name != TopLevelTag) throw new XmlException(Message.Format("Invalid top level tag.  Expected {0}", TopLevelTag));

            // stagingDirectory
            var node = xmlNode.SelectSingleNode("stagingDirectory");
            // stagingDirectory, alternateStagingDirectory and directorySharing are required, and a
            // missing one throws XmlException, while the remaining elements fall back to defaults.
            if (node == null) throw new XmlException(Message.Format("{0} tag not found", "stagingDirectory"));
            StagingDirectory = node.InnerText;

            // alternateStagingDirectory
            node = xmlNode.SelectSingleNode("alternateStagingDirectory");
            if (node == null) throw new XmlException(Message.Format("{0} tag not found", "alternateStagingDirectory"));
            AlternateStagingDirectory = node.InnerText;

            // directorySharing
            node = xmlNode.SelectSingleNode("directorySharing");
            if (node == null) throw new XmlException(Message.Format("{0} tag not found", "directorySharing"));
            // bool.Parse accepts only True or False, in any letter case, and throws
            // FormatException on anything else, including an empty element.
            DirectorySharing = bool.Parse(node.InnerText);

            // owner
            node = xmlNode.SelectSingleNode("owner");
            if (node != null)
            {
                // If owner is absent, the constructor's current identity stays. ToXmlWriter writes
                // a null Owner as an empty element, so a null owner is read back as an empty
                // string, not as the current identity.
                Owner = node.InnerText;
            }

            node = xmlNode.SelectSingleNode("fileTransferDestinationMachine");
            if (node != null)
            {
                FileTransferDestinationMachine = node.InnerText;
            }

            // fileTransferOption
            node = xmlNode.SelectSingleNode("fileTransferOption");
            if (node != null)
            {
                // Enum.Parse here is case-sensitive and throws ArgumentException for a name that
                // is not a FileTransferOption member; a missing element leaves None.
                FileTransferOption = (FileTransferOption)Enum.Parse(typeof(FileTransferOption), node.InnerText);
            }

            node = xmlNode.SelectSingleNode("usingLocalScratch");
            IsUsingLocalScratch = (node != null) && bool.Parse(node.InnerText);

            // ClientDirectoryUncs
            var uncs = xmlNode.SelectNodes("clientDirectoryUnc");
            if (uncs != null)
            {
                foreach (XmlNode unc in uncs)
                {
                    // Empty entries are skipped, and the rest are added after any UNCs already in
                    // the list.
                    if (!string.IsNullOrEmpty(unc.InnerText))
                    {
                        _clientDirectoryUncs.Add(unc.InnerText);
                    }
                }
            }
        }

        public override void ToXmlWriter(XmlTextWriter xml)
        {
            xml.WriteStartElement(TopLevelTag);
            // FromTopLevelXmlNode does not read this version attribute.
            xml.WriteAttributeString("version", "1");
            xml.WriteElementString("alternateStagingDirectory", AlternateStagingDirectory);
            xml.WriteElementString("stagingDirectory", StagingDirectory);
            xml.WriteElementString("directorySharing", DirectorySharing.ToString());
            xml.WriteElementString("owner", Owner);
            xml.WriteElementString("fileTransferDestinationMachine", FileTransferDestinationMachine);
            xml.WriteElementString("fileTransferOption", FileTransferOption.ToString());
            xml.WriteElementString("directorySharing", DirectorySharing.ToString());
            xml.WriteElementString("usingLocalScratch", IsUsingLocalScratch.ToString());

            // Client Directory UNCs
            foreach (var unc in _clientDirectoryUncs)
            {
                xml.WriteElementString("clientDirectoryUnc", unc);
            }

            xml.WriteEndElement();
        }
    }
}
