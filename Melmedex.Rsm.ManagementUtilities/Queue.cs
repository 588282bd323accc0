using System;
using System.Data;
using System.Xml;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.ManagementUtilities
{
    /// <summary>
    /// A Queue determines which cluster and queue the job is submitted to.
    /// </summary>
    [Serializable]
    public class Queue : AbstractXmlSerializer, IEquatable<Queue>
    {
        #region Fields

        internal const string TopLevelTag = "Queue";

        private string _name;
        private bool _readOnly;
        private bool _enabled;
        private string _clusterQueueName;
        private string _clusterConfigurationName;
        private ClusterType _clusterType;

        #endregion

        #region Constructors

        /// <summary>
        /// The parameterless constructor allows creating an empty queue to fill from XML. The queue
        /// starts editable, with null names.
        /// </summary>
        public Queue()
        {
        }

        public Queue(string name, string clusterQueueName, string clusterConfigurationName, ClusterType type, bool enabled)
        {
            Name = name;
            ClusterConfigurationName = clusterConfigurationName;
            ClusterQueueName = clusterQueueName;
            ClusterType = type;
            Enabled = enabled;
        }


        /// <summary>
        /// This private copy keeps ReadOnly; Clone is the public route and clears it afterwards.
        /// </summary>
        private Queue(Queue queueToClone)
        {
            _name = queueToClone._name;
            _clusterConfigurationName = queueToClone._clusterConfigurationName;
            _clusterQueueName = queueToClone._clusterQueueName;
            _clusterType = queueToClone._clusterType;
            _enabled = queueToClone._enabled;
            _readOnly = queueToClone._readOnly;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets whether this queue can be edited. Once an instance of a queue
        /// becomes read only, it cannot later be made editable. This allows adding
        /// queues to the RSM when you are guaranteed that the queue won't change in the
        /// RSM for the rest of your session. This allows you to share a queue in a
        /// multi-threaded environment (like an ICF job) and guarantee its state remains
        /// consistent.
        /// To make an editable copy of a queue, use the Clone() method.
        /// </summary>
        /// <value><c>true</c> if this instance is read only; otherwise, <c>false</c>.</value>
        public bool ReadOnly
        {
            get { return _readOnly; }
            set
            {
                // The flag is one-way: false can become true, but never the reverse. Setting true
                // on an already read-only queue is allowed.
                if (_readOnly && !value)
                {
                    throw new ReadOnlyException(Message.Format("Queue cannot be made editable."));
                }
                _readOnly = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the queue.
        /// </summary>
        /// <value>The name of the queue.</value>
        public string Name
        {
            get { return _name; }
            set
            {
                if (ReadOnly)
                {
                    throw new ReadOnlyException(Message.Format("Queue is ReadOnly"));
                }
                _name = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the cluster configuration.
        /// </summary>
        /// <value>The name of the cluster configuration.</value>
        public string ClusterConfigurationName
        {
            get { return _clusterConfigurationName; }
            set
            {
                if (ReadOnly)
                {
                    throw new ReadOnlyException(Message.Format("Queue is ReadOnly"));
                }
                _clusterConfigurationName = value; 
            }
        }

        /// <summary>
        /// Gets or sets the name of the queue on the cluster.
        /// </summary>
        /// <value>The name of the queue.</value>
        public string ClusterQueueName
        {
            get { return _clusterQueueName; }
            set
            {
                if (ReadOnly)
                {
                    throw new ReadOnlyException(Message.Format("Queue is ReadOnly"));
                }
                _clusterQueueName = value;
            }
        }

        /// <summary>
        /// Gets or sets the type of the cluster.
        /// </summary>
        /// <value>The type of the cluster.</value>
        public ClusterType ClusterType
        {
            get { return _clusterType; }
            set
            {
                if (ReadOnly)
                {
                    throw new ReadOnlyException(Message.Format("Queue is ReadOnly"));
                }
                _clusterType = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Queue"/> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (ReadOnly)
                {
                    throw new ReadOnlyException(Message.Format("Queue is ReadOnly"));
                }
                _enabled = value;
            }
        }
        #endregion

#region Serialization Methods

        protected override string TopLevelXmlTag { get { return TopLevelTag; } }

        public override void FromTopLevelXmlNode(XmlNode xmlNode)
        {
            if (xmlNode.Name != TopLevelTag)
            {
                throw new XmlException(Message.Format("Invalid top level tag. Expected  {0}",
                    TopLevelTag));
            }

            // Only version 1 is accepted; ToXmlWriter writes that same version, so changing the
            // layout needs both sides updated.
            int schemaVersion = SchemaVersion(xmlNode);
            if (schemaVersion != 1)
            {
                throw new XmlException("Invalid schema version");
            }

            XmlNode node = xmlNode.SelectSingleNode("name");
            if (node == null)
            {
                throw new XmlException(Message.Format("name tag not found"));
            }
            // These assignments go through the guarded setters, so loading into a read-only queue
            // throws.
            Name = node.InnerText;

            node = xmlNode.SelectSingleNode("clusterConfigurationName");
            if (node == null)
            {
                throw new XmlException(Message.Format("clusterConfigurationName tag not found"));
            }
            ClusterConfigurationName = node.InnerText;

            node = xmlNode.SelectSingleNode("clusterQueueName");
            if (node == null)
            {
                throw new XmlException(Message.Format("clusterQueueName tag not found"));
            }
            ClusterQueueName = node.InnerText;

            node = xmlNode.SelectSingleNode("enabled");
            if (node == null)
            {
                throw new XmlException(Message.Format("enabled tag not found"));
            }
            Enabled = Boolean.Parse(node.InnerText);

            // Files written before the cluster type was stored have no clusterType tag; those
            // queues keep the default ClusterType.
            node = xmlNode.SelectSingleNode("clusterType");
            if (node != null)
            {
                ClusterType = (ClusterType)Enum.Parse(typeof(ClusterType), node.InnerText);
            }
        }

        public override void ToXmlWriter(XmlTextWriter xml)
        {
            // ReadOnly is not written, and FromTopLevelXmlNode does not read it. A queue read back
            // is editable.
            xml.WriteStartElement(TopLevelTag);
            xml.WriteAttributeString("version", "1");
            xml.WriteElementString("name", Name);
            xml.WriteElementString("clusterConfigurationName", ClusterConfigurationName);
            xml.WriteElementString("clusterQueueName", ClusterQueueName);
            xml.WriteElementString("enabled", Enabled.ToString());
            xml.WriteElementString("clusterType", ClusterType.ToString());
            xml.WriteEndElement();
        }
#endregion
#region Equatable and comparable

        /// <summary>
        /// Identity is the name alone, so queues that differ only in cluster settings are equal. A
        /// null other throws here.
        /// </summary>
        public bool Equals(Queue other)
        {
            return Name == other.Name;
        }
        public int CompareTo(Object other)
        {
            Queue otherQueue = (Queue)other;
            return String.Compare(Name, otherQueue.Name, StringComparison.Ordinal);
        }
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((Queue)obj);
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : Name.GetHashCode();
        }
        #endregion
#region "New" methods

        public Queue Clone()
        {
            var result = new Queue(this);
            // The copy is always editable, whatever the source was, and the source is left
            // unchanged.
            result._readOnly = false;
            return result;
        }

#endregion

    }
}
