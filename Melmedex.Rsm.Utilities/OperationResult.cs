using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.Utilities
{
    /// <inheritdoc />
    [Serializable]
    public class OperationResult : IOperationResult
    {
        private readonly List<ILogMessage> _messages;

        private bool _success;

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationResult"/> class.
        /// </summary>
        public OperationResult()
        {
            // The message list exists before the other constructors set Success or add messages.
            _messages = new List<ILogMessage>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationResult"/> class.
        /// </summary>
        /// <param name="success">A value indicating whether or not the operation execution was successful.</param>
        public OperationResult(bool success)
            : this()
        {
            Success = success;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationResult"/> class.
        /// </summary>
        /// <param name="success">A value indicating whether or not the operation execution was successful.</param>
        /// <param name="messages">The set of log messages that should be associated to the operation result.</param>
        public OperationResult(bool success, IEnumerable<ILogMessage> messages)
            : this()
        {
            Success = success;
            AddMessages(messages);
        }

        /// <inheritdoc />
        public bool Success
        {
            // A cancelled result never reports success, whatever was stored.
            get { return _success && !Cancelled; }
            set
            {
                // Once Cancelled is true, setting Success stores false; setting Cancelled later
                // still hides a stored true.
                _success = value && !Cancelled;
            }
        }

        /// <inheritdoc />
        public bool Failed
        {
            // Success and Failed can both be false, which happens when the result is cancelled.
            get { return !_success && !Cancelled; }
            set
            {
                Success = !value;
            }
        }

        /// <inheritdoc />
        public bool Cancelled { get; set; }

        public ReadOnlyCollection<ILogMessage> LogMessages
        {
            // Each read returns a snapshot copy, so messages added later do not appear in it.
            get { return _messages.ToList().AsReadOnly(); }
        }

        /// <summary>
        /// Indices outside the list are skipped, so an out-of-range start or count gives a shorter
        /// or empty result instead of an exception.
        /// </summary>
        public ReadOnlyCollection<ILogMessage> GetLogMessageRange(int start, int count)
        { 
            var range = new List<ILogMessage>();
            int counter = 0; 
            foreach (var message in _messages)
            { 
                if ((counter >= start) && (counter < (start + count)))
                { 
                    range.Add(message); 
                } 
                counter++; 
            }
            return range.AsReadOnly();
        }

        /// <inheritdoc />
        public void AddMessage(ILogMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            _messages.Add(message);
        }

        /// <inheritdoc />
        public void AddMessage(LogMessageType type, string message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            AddMessage(new LogMessage(type, LogMessageSource.None, 0, message));
        }

        /// <inheritdoc />
        public void AddMessages(IEnumerable<ILogMessage> messages)
        {
            // A null sequence adds nothing, while a null item inside it throws in AddMessage.
            if (messages == null)
            {
                return;
            }
            foreach (ILogMessage message in messages)
            {
                AddMessage(message);
            }
        }

        /// <inheritdoc />
        public void AddMessages(LogMessageType type, IEnumerable<string> messages)
        {
            if (messages == null)
            {
                return;
            }
            foreach (string message in messages)
            {
                AddMessage(type, message);
            }
        }
    }
}
