/*
 * Base contract that the submit, runtime and finalize clients all extend: it lists job Ids,
 * fetches a job's definition, a string identifier and a log, and appends string messages of one
 * type to a job's log.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.ManagementUtilities.Log;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.JobManagement.Client
{
    public interface IJobClient
    {
        ReadOnlyCollection<Id> GetAllJobs();

        JobDefinition GetJobDefinition(Id jobId);

        string GetRealId(Id jobId);

        JobLog GetJobLog(Id jobId, LogState logState);

        void AddLogMessages(Id jobId, LogMessageType msgType, IEnumerable<string> messages);
    }
}
