/*
 * Status of an asynchronous process. The 0x10000000 bit is set in every finished state, so
 * FinishedSuccessfully (0x10000001) also carries the Running bit.
 */
using System;

namespace Melmedex.Rsm.Utilities.ProcessUtils
{
    [Flags]
    public enum AsyncStatusCode : uint
    {
        Unknown = 0xFFFFFFFF,
        NotRunning = 0x10000000,
        Running = 1,
        FinishedSuccessfully = NotRunning | Running,
        FailedMiserably = NotRunning | 2,
        CanceledByUser = NotRunning | 4,
        CancelStdOutMessage = CanceledByUser | 0x00000010,
        CancelStdErrMessage = CanceledByUser | 0x00000020,
    }
}
