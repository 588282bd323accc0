/*
 * Delegate that hands a batch of log messages to a receiver.
 */
using System.Collections.Generic;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.JobManagement.Core
{
    internal delegate void AddMessagesCallback(IEnumerable<ILogMessage> messages);
}
