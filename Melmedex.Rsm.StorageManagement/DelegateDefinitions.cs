using System.Collections.Generic;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// Callback delegate to return a single messages as it is created.
    /// </summary>
    /// <param name="message">Message to add.</param>
    public delegate void AddMessageCallback(ILogMessage message);

    /// <summary>
    /// Callback delegate to return a set of messages when an activity is complete.
    /// </summary>
    /// <param name="messages">Message queue to be processed.</param>
    public delegate void AddMessagesCallback(IEnumerable<ILogMessage> messages);
}
