/*
 * Exposes cached log messages as a sequence that callers can enumerate.
 */
using System.Collections.Generic;

using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.UI.Common
{
    public interface IJobLogCache
    {
        IEnumerable<ILogMessage> LogMessages { get; }
    }
}
