/*
 * Names eight job operations, including file transfer beside the client operations.
 */
namespace Melmedex.Rsm.JobManagement.Core
{
    internal enum OperationType
    {
        Submit,
        Status,
        Abort,
        Interrupt,
        Inquire,
        Transfer,
        Finalize,
        Release
    }
}
