/*
 * Output format of a job report: plain text or HTML.
 */
namespace Melmedex.Rsm.Utilities.Logging
{
    public enum JobReportType
    {
        Text,
        Html,
    }
}
