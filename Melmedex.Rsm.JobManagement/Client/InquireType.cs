/*
 * Selects whether inquiry strings are matched as tags or as names.
 */
namespace Melmedex.Rsm.JobManagement.Client
{
    public enum InquireType { ByTag, ByName }
}
