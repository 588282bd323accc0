using System.Collections;
using System.Collections.Generic;

namespace Melmedex.Rsm.Utilities.Logging
{
    /// <summary>
    /// Defines a synchronized collection object that is used to store log messages.
    /// </summary>
    public class MessageCollection : SynchronizedCollection<ILogMessage>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MessageCollection"/> class that is empty.
        /// </summary>
        public MessageCollection() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageCollection"/> class as a wrapper for the specified list.
        /// </summary>
        /// <param name="list">The list that is wrapped by the new collection.</param>
        public MessageCollection(IList<ILogMessage> list)
            : base(list) { }

        /// <summary>
        /// Takes the collection lock so the copied range is consistent with concurrent writers;
        /// throws if index and count fall outside the list.
        /// </summary>
        public List<ILogMessage> GetRange(int index, int count)
        {
            lock (SyncRoot)
            {
                return ItemsList.GetRange(index, count);
            }
        }
    }
}
