/*
 * Represents one log entry: its text, a timestamp stored as raw UTC ticks, flag-style Type and
 * Source values and a numeric Id. The public constructors funnel into the protected tick-based
 * one. Variants without a time use DateTime.UtcNow, and those without a source or id use
 * LogMessageSource.None and 0. SaveToXml writes the fields as child elements named TIMESTAMP,
 * TEXT, TYPE, SOURCE and ID, and LoadFromXml reads the same names back. An entry can therefore be
 * restored under whatever parent element the caller wrote.
 */
using System;
using System.Diagnostics;
using System.Xml;
using System.Runtime.Serialization;

namespace Melmedex.Rsm.Utilities.Logging
{
    [DebuggerDisplay("Log Message: {Message}")]
    [Serializable()]
    public class LogMessage : ILogMessage
    {
        protected LogMessage(long timeInTicks, string msg)
        {
            Timestamp = timeInTicks;
            Message = msg;
        }

        /// <summary>
        /// Uses time.Ticks as given without converting its Kind, so a local DateTime would be
        /// stored as if it were UTC, and JobReport treats these ticks as UTC.
        /// </summary>
        protected LogMessage(DateTime time, string msg)
            : this(time.Ticks, msg)
        {
        }

        /// <summary>
        /// Type, Source and Id are set only here; the protected constructors leave them at their
        /// defaults.
        /// </summary>
        public LogMessage(LogMessageType type, LogMessageSource source, int id, long timeInTicks, string msg)
            : this(timeInTicks, msg)
        {
            Type = type;
            Source = source;
            Id = id;
        }

        public LogMessage(LogMessageType type, LogMessageSource source, int id, DateTime time, string msg)
            : this(type, source, id, time.Ticks, msg)
        {
        }

        /// <summary>
        /// Leaves every field at its default (Timestamp 0, Message null) so LoadFromXml can fill
        /// the instance afterwards.
        /// </summary>
        public LogMessage()
        {
        }

        /// <summary>
        /// Initializes a message of log type normal that is generated locally
        /// </summary>
        /// <param name="msg">Contents of the message</param>
        public LogMessage(string msg)
            : this(LogMessageType.Normal, LogMessageSource.None, 0, msg)
        {
        }

        /// <summary>
        /// Initializes a message that is generated locally
        /// </summary>
        /// <param name="type">Log type of the message</param>
        /// <param name="msg">Text of the message</param>
        public LogMessage(LogMessageType type, string msg)
            : this(type, LogMessageSource.None, 0, msg)
        {
        }

        /// <summary>
        /// Initializes log message
        /// </summary>
        /// <param name="type">Log type of the message</param>
        /// <param name="source">Source of the log message</param>
        /// <param name="id">ID of the log message</param>
        /// <param name="msg">Text of the message</param>
        public LogMessage(LogMessageType type, LogMessageSource source, int id, string msg)
            : this(type, source, id, DateTime.UtcNow, msg)
        {
        }

        /// <summary>
        /// Initializes log message with ID 0
        /// </summary>
        public LogMessage(LogMessageType type, LogMessageSource source, string msg)
            : this(type, source, 0, msg)
        {
        }

        /// <summary>
        /// The time argument is in Utc
        /// </summary>
        public long Timestamp { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// JobReport tests Type and Source as bit flags, so one message can carry several values.
        /// </summary>
        public LogMessageType Type { get; set; }
        public LogMessageSource Source { get; set; }
        public int Id { get; set; }

        #region Serialization Members

        /// <summary>
        /// Each of the five elements must be present or a SerializationException is thrown, but
        /// unreadable contents are tolerated. Fields are assigned as they are read, so a throw on a
        /// later element leaves earlier fields already changed.
        /// </summary>
        public void LoadFromXml(XmlNode parent)
        {
            XmlNode timestamp = parent.SelectSingleNode("TIMESTAMP");
            if (timestamp == null)
            {
                throw new SerializationException("LogMessage failed to serialize from XML");
            }

            long time;
            // Accepts either the tick count written by SaveToXml or a date string. A date string
            // is parsed with the current culture and its ticks are taken as they are; anything
            // else gives 0.
            if (!long.TryParse(timestamp.InnerText, out time))
            {
                DateTime dt;
                if (DateTime.TryParse(timestamp.InnerText, out dt))
                {
                    time = dt.Ticks;
                }
                else
                {
                    time = 0;
                }
            }

            Timestamp = time;

            XmlNode type = parent.SelectSingleNode("TYPE");
            if (type == null)
            {
                throw new SerializationException("LogMessage failed to serialize from XML");
            }

            int intValue;
            // If the text is not an integer, Type keeps its previous value, and the same applies
            // to Source and Id below. Integers that match no enum name are still cast and kept.
            if (int.TryParse(type.InnerText, out intValue))
            {
                Type = (LogMessageType)intValue;
            }

            XmlNode source = parent.SelectSingleNode("SOURCE");
            if (source == null)
            {
                throw new SerializationException("LogMessage failed to serialize from XML");
            }

            if (int.TryParse(source.InnerText, out intValue))
            {
                Source = (LogMessageSource)intValue;
            }

            XmlNode id = parent.SelectSingleNode("ID");
            if (id == null)
            {
                throw new SerializationException("LogMessage failed to serialize from XML");
            }

            if (int.TryParse(id.InnerText, out intValue))
            {
                Id = intValue;
            }

            XmlNode msg = parent.SelectSingleNode("TEXT");
            if (msg == null)
            {
                throw new SerializationException("LogMessage failed to serialize from XML");
            }

            // InnerText is taken without trimming, so whitespace around the text in the element
            // survives.
            Message = msg.InnerText;
        }

        /// <summary>
        /// Writes only child elements at the writer's current position; the caller opens and closes
        /// the enclosing element. LoadFromXml looks each element up by name, so this order does not
        /// matter to it.
        /// </summary>
        public void SaveToXml(XmlTextWriter writer)
        {
            // Written as raw ticks, which LoadFromXml reads back through long.TryParse.
            writer.WriteElementString("TIMESTAMP", Timestamp.ToString());
            writer.WriteElementString("TEXT", Message);
            // Enums are stored as their integer values, matching the int parsing in LoadFromXml.
            writer.WriteElementString("TYPE", ((int)Type).ToString());
            writer.WriteElementString("SOURCE", ((int)Source).ToString());
            writer.WriteElementString("ID", Id.ToString());
        }

        #endregion
    }
}
