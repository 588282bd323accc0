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

        Debug =     32768,
        DevDebug = 983040,

        All_DevDebug = All | DevDebug,

        All = 0xFFFF
    }
}
