using System;
using System.Globalization;
using System.Xml;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.ManagementUtilities
{
    /// <summary>
    /// Unique identifier of a job.
    /// </summary>
    [Serializable]
    public class Id : AbstractXmlSerializer, IEquatable<Id>
    {
        #region Fields

        internal static string TopLevelTag = "JobId";

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        private Id()
        {
        }
        /// <summary>
        /// Creating a new ID with a specified internal ID.
        /// </summary>
        /// <param name="id"></param>
        internal Id(string id)
        {
            InternalId = id;
            Timestamp = DateTime.UtcNow;
        }
        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="otherId"></param>
        internal Id(Id otherId)
        {
            InternalId = otherId.InternalId;
            RealId = otherId.RealId;
            Timestamp = otherId.Timestamp;
        }

        #endregion

        #region Properties
        /// <summary>
        /// Gets the internal identifier, that can be used to make sure that the
        /// ID is unique. If expired history/jobs are cleaned up, the identifiers
        /// in the sandboxes still have to be unique, since they may live longer
        /// than the history/job.
        /// </summary>
        internal string InternalId { get; private set; }

        /// <summary>
        /// Gets or sets the native identifier.
        /// </summary>
        /// <value>The native identifier.</value>
        public string RealId { get; internal set; }

        /// <summary>
        /// Gets or sets the time when the job was submitted.
        /// </summary>
        /// <value>The time when the job was submitted.</value>
        public DateTime Timestamp { get; internal set; }

        /// <summary>
        /// Local times between the system where RSM job was submitted and the system where job is being monitored/managed can be different.
        /// Therefore we need to refer to the foreign system. Anyway, local times have no place in the context of the job ID,
        /// because it is used to compare different jobs.
        /// </summary>
        public DateTime LocalTimestamp
        {
            get
            {
                return Timestamp.ToLocalTime();
            }
        }

        /// <summary>
        /// Indicates whether the job ID is fully defined. If not, the native ID must first be determined,
        /// e.g. by contacting the job manager.
        /// </summary>
        /// <value><c>true</c> if fully defined; otherwise, <c>false</c>.</value>
        internal bool FullyDefined { get; set; }

        /// <summary>
        /// Gets a XML string that can be used to persist and restore the instance.
        /// </summary>
        /// <value>The persisted ID.</value>
        public string PersistableId
        {
            // The persisted form is this XML with the line breaks removed, giving a single-line
            // string. CreateFromPersistedId parses it back.
            get { return ToString().Replace(Environment.NewLine, ""); }
        }
        #endregion

        #region IEquatable methods

        /// <summary>
        /// Orders by InternalId alone, while Equals also compares Timestamp, so two Ids can compare
        /// as zero yet be unequal. Anything other than an Id makes the cast throw.
        /// </summary>
        public int CompareTo(Object other)
        {
            Id otherId = (Id)other;
            return String.Compare(InternalId, otherId.InternalId, StringComparison.Ordinal);
        }
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((Id)obj);
        }

        /// <summary>
        /// Timestamps are compared as invariant strings, which drop fractions of a second. Two Ids
        /// made in the same second with the same InternalId count as equal, which matches what
        /// survives the round trip through XML.
        /// </summary>
        public bool Equals(Id other)
        {
            // unique identifier is not enough, as it might stay the same when history was cleaned up
            // so we have to compare with submit time as well
            return InternalId == other.InternalId &&
                Timestamp.ToString(CultureInfo.InvariantCulture) == other.Timestamp.ToString(CultureInfo.InvariantCulture);
        }

        public override int GetHashCode()
        {
            int result = String.IsNullOrEmpty(InternalId) ? 0 : InternalId.GetHashCode();
            // Hashes the same second-resolution timestamp string that Equals compares, so equal
            // Ids hash alike.
            return result ^ Timestamp.ToString(CultureInfo.InvariantCulture).GetHashCode();
        }
        #endregion
        #region Public methods

        /// <summary>
        /// Converts the XML string back into a valid Id instance.
        /// </summary>
        /// <param name="persistedId">The persisted ID.</param>
        /// <returns></returns>
        public static Id CreateFromPersistedId(string persistedId)
        {
            var id = new Id();
            id.FromPersistedId(persistedId);
            return id;
        }

        /// <summary>
        /// Converts the XML file back into a valid Id instance.
        /// </summary>
        /// <param name="file">XML file</param>
        /// <returns></returns>
        public static Id CreateFromFile(string file)
        {
            var id = new Id();
            id.FromXmlFile(file);
            return id;
        }

        /// <summary>
        /// Creates the new job id.
        /// </summary>
        /// <returns></returns>
        internal static Id CreateNewJobId()
        {
            return CreateNewJobId(null);
        }

        public static String ToShortFormat(Id id)
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}_{1}", 
                id.InternalId,
                id.Timestamp.ToString("yyyy-MM-dd-HH-mm-ss", DateTimeFormatInfo.InvariantInfo));
        }

        /// <summary>
        /// Creates the new job id based on an old id.
        /// </summary>
        /// <param name="jobIdToCopy">The job id to copy.</param>
        /// <returns></returns>
        internal static Id CreateNewJobId(Id jobIdToCopy)
        {
            // A copy keeps both the InternalId and the submit time of the source; a fresh Id gets
            // a new GUID and the current UTC time.
            string intId = jobIdToCopy != null ? jobIdToCopy.InternalId : Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture);
            var jobId = new Id(intId);

            if (jobIdToCopy != null)
            {
                jobId.Timestamp = jobIdToCopy.Timestamp;
            }
            return jobId;
        }

        internal void FromPersistedId(string persistedId)
        {
            if (string.IsNullOrEmpty(persistedId))
                throw new ArgumentNullException("persistedId");
            base.FromXmlString(persistedId);
        }

        protected override string TopLevelXmlTag { get { return TopLevelTag; } }

        public override void FromTopLevelXmlNode(XmlNode xmlNode)
        {
            if (xmlNode.Name != TopLevelTag)
            {
                throw new XmlException(Message.Format("Invalid top level tag.  Expected {0}",
                    TopLevelTag));
            }

            XmlNode node = xmlNode.SelectSingleNode("nativeId");
            if (node == null)
            {
                throw new XmlException(Message.Format("nativeId tag not found"));
            }
            RealId = node.InnerText;

            node = xmlNode.SelectSingleNode("id");
            // When there is no id element, the native id stands in as the internal id.
            InternalId = node == null ? RealId : node.InnerText;

            node = xmlNode.SelectSingleNode("fullyDefined");
            // When there is no fullyDefined element, the Id counts as fully defined.
            FullyDefined = node == null || Boolean.Parse(node.InnerText);

            node = xmlNode.SelectSingleNode("timestamp");
            if (node == null)
            {
                // The submitTime element name is accepted when timestamp is missing.
                node = xmlNode.SelectSingleNode("submitTime");
            }
            if (node == null)
            {
                throw new XmlException(Message.Format("timestamp tag not found"));
            }
            DateTime parsedTimestamp;
            // The format has a 12-hour clock and no fractions, for example "Monday, March 04, 2024
            // 01:05:09 PM". It must match the one used in ToXmlWriter or saved Ids will not parse
            // back.
            if (!DateTime.TryParseExact(node.InnerText,
                "dddd, MMMM dd, yyyy hh:mm:ss tt",
                new CultureInfo("en-US", true),
                DateTimeStyles.None,
                out parsedTimestamp))
            {
                throw new XmlException(Message.Format("timestamp could not be parsed"));
            }
            // The parsed value is tagged as UTC without any conversion, because ToXmlWriter writes
            // the UTC timestamp as it is.
            Timestamp = new DateTime(parsedTimestamp.Ticks, DateTimeKind.Utc);
        }

        public override void ToXmlWriter(XmlTextWriter xml)
        {
            xml.WriteStartElement(TopLevelTag);
            xml.WriteElementString("id", InternalId);
            xml.WriteElementString("nativeId", RealId);
            xml.WriteElementString("timestamp", Timestamp.ToString("dddd, MMMM dd, yyyy hh:mm:ss tt", new CultureInfo("en-US", true)));
            xml.WriteElementString("fullyDefined", FullyDefined.ToString());
            xml.WriteEndElement();
        }
        #endregion
    }
}
