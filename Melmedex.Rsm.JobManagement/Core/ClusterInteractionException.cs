/*
 * An exception that carries a list of log messages along with the usual message and inner
 * exception, and keeps that list through serialization. GetObjectData writes the list as one XML
 * string under the key "messages": a MESSAGES root with one MESSAGE element per entry, each filled
 * by the entry's SaveToXml. The serialization constructor reads that string back, parses it and
 * rebuilds each entry with LoadFromXml. Both sides must agree on the key and element names,
 * because a missing or empty value or a missing root makes deserialization throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml;

using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.JobManagement.Core
{
    /// <remarks>
    /// Exception thrown if an error occurs while interacting with cluster
    /// </remarks>
    [Serializable]
    public class ClusterInteractionException : Exception
	{
        /// <summary>
        /// Get the list of log messages
        /// </summary>
        public IEnumerable<ILogMessage> LogMessages
        {
            // Hands out the private list itself rather than a copy, typed only as a sequence.
            get { return _messages; }
        }

        /// <summary>
        /// Holds concrete LogMessage objects so GetObjectData can call SaveToXml on each one; only
        /// the constructors fill it.
        /// </summary>
        private readonly List<LogMessage> _messages = new List<LogMessage>();

        #region Constructors and serialization functions

        /// <summary>
        /// Constructor
        /// </summary>
        public ClusterInteractionException()
        {
        }

        /// <summary>
        /// Constructor with message
        /// </summary>
        /// <param name="message"></param> 
		public ClusterInteractionException(string message) : base(message)
		{
		}

        /// <summary>
        /// Constructor with message and inner exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ex"></param>
		public ClusterInteractionException(string message, Exception ex) : base(message, ex)
		{
		}

        /// <summary>
        /// Constructor with message, inner exception and list of log messages
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ex"></param>
        /// <param name="logMessages"></param>
        public ClusterInteractionException(string message, Exception ex, IEnumerable<ILogMessage> logMessages)
            : base(message, ex)
        {
            // A null sequence leaves the list empty instead of failing.
            if (logMessages != null)
            {
                foreach (ILogMessage logMessage in logMessages)
                {
                    // Each incoming message is rebuilt field by field, so the list holds
                    // LogMessage instances whatever ILogMessage implementation the caller passed.
                    _messages.Add(new LogMessage(logMessage.Type, logMessage.Source, logMessage.Id, logMessage.Timestamp, logMessage.Message));
                }
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected ClusterInteractionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            if (info != null)
            {
                // GetObjectData always writes at least an empty MESSAGES element, so an empty
                // value here means the data was not produced by this class.
                string message = info.GetValue("messages", typeof(string)) as string;
                if (String.IsNullOrEmpty(message))
                {
                    throw new SerializationException("ClusterInteractionException failed to deserialize log messages");
                }

                var document = new XmlDocument();
                // With no resolver, loading the XML does not fetch external DTDs or entities.
                document.XmlResolver = null;
                document.LoadXml(message);
                // The root name must match the element written in GetObjectData.
                XmlNode rootNode = document.SelectSingleNode("MESSAGES");
                if (rootNode == null)
                {
                    throw new SerializationException("ClusterInteractionException failed to deserialize log messages");
                }
                XmlNodeList nodeList = rootNode.SelectNodes("MESSAGE");
                if (nodeList == null)
                {
                    throw new SerializationException("ClusterInteractionException failed to deserialize log messages");
                }
                // Each MESSAGE element becomes one entry, in document order; no elements gives an
                // empty list.
                foreach (XmlNode node in nodeList)
                {
                    var logMessage = new LogMessage();
                    logMessage.LoadFromXml(node);
                    _messages.Add(logMessage);
                }
            }

        }

        /// <summary>
        /// Serialize the exception including its log messages
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base call runs first so the standard exception fields are stored beside the
            // messages.
            base.GetObjectData(info, context);

            var builder = new System.Text.StringBuilder();
            using (var sw = new StringWriter(builder, CultureInfo.InvariantCulture))
            {
                // Leaving these using blocks flushes the writer into the StringBuilder, so the XML
                // is complete before ToString is called below.
                using (var writer = new XmlTextWriter(sw))
                {
                    // With no messages this still emits a MESSAGES root, which the deserializer
                    // requires.
                    writer.WriteStartElement("MESSAGES");
                    foreach (LogMessage message in _messages)
                    {
                        writer.WriteStartElement("MESSAGE");
                        // LoadFromXml in the serialization constructor reads back what is written
                        // inside this element.
                        message.SaveToXml(writer);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }
            info.AddValue("messages", builder.ToString());
        }
        #endregion

    }
}
