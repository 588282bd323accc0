/*
 * Flag values naming where a log message came from. Each source has its own bit, so sources can be
 * combined with bitwise OR.
 */
using System;

namespace Melmedex.Rsm.Utilities.Logging
{
    [Flags]
    public enum LogMessageSource
    {
        None =                  0,
        Manager =               1,
        ScriptEngine =          2,
        Job =                   4,
        Command =               8,
        SSH =                  16,
        OperatingSystem =      32,
        Cluster =              64,
        Client =              128,
        UserProxy =           256,
        ClusterOperations =   512,
        RsmFramework =       1024,
        User =               2048,
        Portal =             4096,

        // Other names of the sources above.
        ClusterOperation = ClusterOperations,
        RSM = RsmFramework,
        System = OperatingSystem,

        /// <summary>
        /// All and Unknown are both 65535, which sets every source bit, so a test such as (source
        /// &amp; Job) != 0 also holds for Unknown.
        /// </summary>
        All =               65535,
        Unknown =           65535
    }
}
