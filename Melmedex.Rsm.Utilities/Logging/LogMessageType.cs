using System;

namespace Melmedex.Rsm.Utilities.Logging
{
    /// <summary>
    /// Information combines Normal and Important. DevDebug sets bits above 0xFFFF, so All does not
    /// include it.
    /// </summary>
    [Flags]
    public enum LogMessageType
    {
        None =          0,
        Normal =        1,
        Important =     2,
        Information =   Normal | Important,
        Warning =       4,
        Error =         8,
        Exception =    16,

        FileHandling = 32,

        Info =         64,
        Verbose =     128,
        StackTrace =  256,
        // Kept in the caller's message list only, never sent to the service log.
        Special =     512,
        OperationError = 1024 | Error,
        MajorInfo =  2048,
        // Kinds the job log view colours apart and shows only with its debug messages.
        ProcessingInformation = 4096,
        SolverMessage = 8192,

        Debug =     32768,
        DevDebug = 983040,

        // Names used by the cluster operations; RSM_HPC_* are the level prefixes of the cluster scripts' output.
        Default = Normal,
        SimpleMessage = Normal,
        Transcript = Normal,
        Caution = Warning,
        Diagnostic = Debug,
        Trace = Verbose,
        RSM_HPC_INFO = Info,
        RSM_HPC_DEBUG = Debug,
        RSM_HPC_FILE = FileHandling,
        RSM_HPC_FILEDEBUG = FileHandling | Debug,
        RSM_HPC_DEVDEBUG = DevDebug,
        RSM_HPC_FILEDEVDEBUG = FileHandling | DevDebug,
        RSM_HPC_WARN = Warning,
        RSM_HPC_ERROR = Error,
        RSM_HPC_OUTPUT = Normal,

        All_DevDebug = All | DevDebug,

        All = 0xFFFF
    }
}
