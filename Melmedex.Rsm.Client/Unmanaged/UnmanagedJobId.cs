/*
 * Holds the parts of one unmanaged job ID: the persistable ID string, two destination arguments,
 * the client directory and an optional XML data-store node. Both constructors funnel into one that
 * checks the required parts and stores all five values in read-only fields, which the properties
 * expose unchanged.
 */
using System;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using System.Xml;

namespace Melmedex.Rsm.Client.Unmanaged
{
    /// <summary>
    /// The serialized job id format exchanged with an unmanaged RSM API client, kept
    /// for backwards compatibility.
    /// </summary>
    internal class UnmanagedJobId
    {
        private readonly String _persistableId;
        private readonly String _destinationArgument1;
        private readonly String _destinationArgument2;
        private readonly String _clientDirectory;
        private readonly XmlNode _dataStoreXmlNode;

        /// <summary>
        /// The persistable ID, destination argument 1 and client directory must be non-empty; an
        /// empty string also raises ArgumentNullException. Destination argument 2 and the XML node
        /// may be null.
        /// </summary>
        internal UnmanagedJobId(String persistableId, String destinationArgument1, String destinationArgument2, String clientDirectory, XmlNode dataStoreXmlNode)
        {
            if(String.IsNullOrEmpty(persistableId)) throw new ArgumentNullException("persistableId");
            if(String.IsNullOrEmpty(destinationArgument1)) throw new ArgumentNullException("destinationArgument1");
            if (String.IsNullOrEmpty(clientDirectory)) throw new ArgumentNullException("clientDirectory");
            _persistableId = persistableId;
            _destinationArgument1 = destinationArgument1;
            _destinationArgument2 = destinationArgument2;
            _clientDirectory = clientDirectory;
            _dataStoreXmlNode = dataStoreXmlNode;
        }

        /// <summary>
        /// The ID is converted with ToPersistableFormat before the shared validation runs.
        /// </summary>
        internal UnmanagedJobId(IPersistableId persistableId, String destinationArgument1, String destinationArgument2, String clientDirectory, XmlNode dataStoreXmlNode)
            : this(persistableId.ToPersistableFormat(), destinationArgument1, destinationArgument2, clientDirectory, dataStoreXmlNode)
        {
        }

        internal String PersistableId
        {
            get { return _persistableId; }
        }

        internal String DestinationArgument1
        {
            get { return _destinationArgument1; }
        }

        /// <summary>
        /// May be null or empty; GeneratePrettyJobDetails uses this to choose between the
        /// one-argument and two-argument Native layouts.
        /// </summary>
        internal String DestinationArgument2
        {
            get { return _destinationArgument2; }
        }

        internal String ClientDirectory
        {
            get { return _clientDirectory; }
        }

        /// <summary>
        /// May be null; CreateUnmanagedJobId's callers in the utilities pass null for it.
        /// </summary>
        internal XmlNode DataStoreNode
        {
            get { return _dataStoreXmlNode; }
        }
    }
}
