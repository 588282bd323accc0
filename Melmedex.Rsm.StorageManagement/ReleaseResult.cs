namespace Melmedex.Rsm.StorageManagement
{
    using System.Collections.Generic;

    using Melmedex.Rsm.Utilities;
    using Melmedex.Rsm.Utilities.Logging;

    /// <summary>
    /// Result type for storage release.
    /// <para>
    /// Contents: Nothing on top of the standard operation result.
    /// </para>
    /// </summary>
    internal class ReleaseResult : OperationResult, IReleaseResult
    {
        public ReleaseResult(
            bool success,
            IEnumerable<ILogMessage> logMessages)
            : base(success, logMessages)
        {
        }
    }
}
