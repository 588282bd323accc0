using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Xml;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Arc.Core.Data
{
    /// <summary>QueueEntry class represents a queue of processes that rises and falls according to a 
    /// time schedule while preserving the order of the processes within itself. Multiple QueueEntries
    /// on the network can cooperate to implement a single logical queue with preservation of process 
    /// order and balanced distribution of process processing. This class is instantiated from Melmedex config files</summary>
    public class QueueEntry : AbstractPacketDataHandler<QueueEntry>,IQueueEntry
    {

        private QueueStatus _status;

        /// <summary>a very basic constructor used internally by static constructor. Basically this creates
        /// a default instance that doesn't ever open</summary>
        public QueueEntry()
        {
            // Disabled is sticky in Status, so a queue built this way never opens.
            Status=QueueStatus.Disabled;
            Priority=0;
            StartTime=DateTime.MinValue.TimeOfDay;
            StopTime=DateTime.MaxValue.TimeOfDay;
            AllowedMaxNumberOfJobs=-1;//default - no maximum
            // An empty machine list admits no machine, unlike the user list, which defaults to
            // "all".
            AllowedMachineList=new List<String>().AsReadOnly(); //NOT normal behaviour
            AllowedUserList = (new List<String> { "all" }.AsReadOnly()); //By default only "all" are admitted.
        }

        
        /// <summary>Convenience constructor. It creates queue 'ready to be opened'. This method is
        /// called by static queue constructor</summary>
        /// <param name="priority"></param>
        /// <param name="startTime"></param>
        /// <param name="stopTime"></param>
        /// <param name="enabled"></param>
        /// <param name="maxAllowedJobs"></param>
        /// <param name="allowedMachines"></param>
        /// <param name="allowedUsers"></param>
        public QueueEntry(Int32 priority, TimeSpan startTime, TimeSpan stopTime , Boolean enabled, Int32 maxAllowedJobs, IEnumerable<String> allowedMachines, IEnumerable<String> allowedUsers):this()
        {
            // Enabled queues start as Closed; Status then works out Active from the time window on
            // each read. A disabled queue stays Disabled.
            if (enabled==true)
                Status = QueueStatus.Closed; //Not open
            // Times are times of day: 00:00:00 up to but not including 24:00:00, so 23:59:59
            // passes and 24:00 throws.
            if (startTime < new TimeSpan(0, 0, 0) || (startTime >= new TimeSpan(24, 00, 00)))
            {
                const String message = "Expected startTime within 0-24 hours."; //$NON-NLS-1$
                throw new InvalidDataException(SystemMessage.Format(message));
            }
            if (stopTime < new TimeSpan(0, 0, 0) || (stopTime >= new TimeSpan(24, 00, 00)))
            {
                const String message = "Expected stopTime within 0-24 hours."; //$NON-NLS-1$
                throw new InvalidDataException(SystemMessage.Format(message));
            }
            // and store the information
            Priority=priority;
            StartTime=startTime;
            StopTime=stopTime;
            AllowedMaxNumberOfJobs = maxAllowedJobs;
            // The inputs are copied into read-only lists, so later changes by the caller do not
            // affect the queue; null inputs throw here.
            AllowedMachineList = allowedMachines.ToList().AsReadOnly();
            AllowedUserList = allowedUsers.ToList().AsReadOnly();
        }

        /// <summary>The current mode of this queue</summary>
        public QueueStatus Status
        {
            get
            {
                // if cached status is disabled, then it is disabled
                if (_status == QueueStatus.Disabled)
                    return QueueStatus.Disabled;

                // Local time of day; the window is worked out again on every read, so Status
                // changes with no call that sets it.
                var now = DateTime.Now.TimeOfDay;

                // if time span startTime < stopTime and  now is between startTime  and stopTime then active, else closed
                if ((StartTime < StopTime) && (now>StartTime)&&(now<StopTime))
                    return QueueStatus.Active;

                // For example, start 22:00 and stop 06:00 is active at 23:00 or 02:00. Equal start
                // and stop is never active, and both bounds are exclusive.
                if ((StartTime>StopTime)&&(now>StartTime||now<StopTime)) //interval wraps around midnight
                    return QueueStatus.Active;

                return QueueStatus.Closed;
            }
            private set
            {
                // Only the Disabled/not-Disabled distinction of the stored value matters to the
                // getter; Active or Closed read back are recomputed.
                _status = value;
            }
        }

        /// <summary>The controller for this priority determines which process is run next</summary>
        public Int32 Priority { get; private set; }

        /// <summary>Time of day that the queue should begin running</summary>
        public TimeSpan StartTime { get; private set; }

        /// <summary>Time of day that the queue should switch to closed mode</summary>
        public TimeSpan StopTime { get; private set; }

        /// <summary>The machines that this queue will accept processes to run on</summary>
        public ReadOnlyCollection<String> AllowedMachineList { get; set; }

        /// <summary>The users that this queue will accept processes based on who they are running
        /// as.</summary>
        public ReadOnlyCollection<String> AllowedUserList { get; set; }

        /// <summary>The maximum number of processes from this queue that can be running simultaneously
        /// on this node. In service mode, this should never be used (because the node owners will
        /// let their machines be busy (if the system is damn so great))</summary>
        public Int32 AllowedMaxNumberOfJobs { get; set; }
        #region Packet Data Handler implementation

        /// <summary>Serialize this instance of QueueEntry to XML. Pass the result to ReadFromXml method to recreate an instance of this class</summary>
        /// <param name="writeDisklessData">whether or not to write diskless data</param>
        public override void WriteToXml(XmlTextWriter writer, Boolean writeDisklessData)
        {
            // Writes the computed status, so a queue sent as Active is stored as Active on the
            // reader, and the reader's getter still recomputes it.
            writer.WriteElementString( "status", this.Status.ToString());
            writer.WriteElementString("priority",this.Priority.ToString( System.Globalization.CultureInfo.InvariantCulture));
            // The "c" format is the invariant constant form, for example "22:00:00", which
            // TimeSpan.Parse with invariant culture reads back.
            writer.WriteElementString("startTime",this.StartTime.ToString( "c",System.Globalization.CultureInfo.InvariantCulture)); 
            writer.WriteElementString("stopTime",this.StopTime.ToString("c",System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("maxJobs", this.AllowedMaxNumberOfJobs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteStartElement("allowedMachines");
            new ConvertibleList(this.AllowedMachineList).WriteToXml(writer, writeDisklessData);
            writer.WriteEndElement();
            writer.WriteStartElement("allowedUsers");
            new ConvertibleList(this.AllowedUserList).WriteToXml(writer, writeDisklessData);
            writer.WriteEndElement();
            
        }

        /// <summary>Create and initialize an instance of this class from an XML element created using the method above</summary>
        /// <param name="node">the XML element</param>
        public override QueueEntry ReadFromXml(XmlNode node)
        {
            XmlNode m = node.SelectSingleNode( "status");
            Status = (QueueStatus)Enum.Parse( typeof( QueueStatus), m.InnerText, true);
            m = node.SelectSingleNode( "priority");
            Priority = Int32.Parse( m.InnerText);
            m = node.SelectSingleNode( "startTime");
            StartTime = TimeSpan.Parse(m.InnerText,System.Globalization.CultureInfo.InvariantCulture);
            m = node.SelectSingleNode( "stopTime");
            StopTime = TimeSpan.Parse(m.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            m = node.SelectSingleNode("maxJobs");
            // maxJobs and allowedUsers may be absent in older packets; absent maxJobs means -1, no
            // maximum, and absent users keeps the current list.
            if (m == null)
                AllowedMaxNumberOfJobs = -1;//default - no maximum
            else
                AllowedMaxNumberOfJobs = Int32.Parse(m.InnerText);
            m = node.SelectSingleNode("allowedMachines");
            // allowedMachines is required; a missing node fails inside ReadFromXml.
            AllowedMachineList = new ConvertibleList().ReadFromXml(m).ListData.ToList().AsReadOnly();
            m = node.SelectSingleNode("allowedUsers");
            if (m!= null)
            {
                AllowedUserList = new ConvertibleList().ReadFromXml(m).ListData.ToList().AsReadOnly();
            }

            return this;
        }

        /// <summary>
        /// The terminator for instances of this class (optional data at the end of a serialized instance of this class)
        /// </summary>
        public override Byte[] PacketDataFinisher
        {
            get
            {
                // End marker for a serialised QueueEntry in the byte stream.
                return System.Text.Encoding.UTF8.GetBytes("<<EndOfQueueEntryData>>");
            }
        }
        #endregion

    }
}
