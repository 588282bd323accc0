/*
 * Wraps a message from the logging utilities as an advanced log message; RealObject hands back the
 * wrapped instance as a plain object, which callers must cast.
 */
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.Client.Core.Data.Runtime.Advanced
{
    internal class LogMessage : ILogMessageAdvanced
    {
        private readonly ILogMessage _realLogMessage;

        internal LogMessage(ILogMessage realLogMessage)
        {
            _realLogMessage = realLogMessage;
        }

        public object RealObject { get { return _realLogMessage; } }
    }
}
