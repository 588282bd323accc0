namespace Melmedex.Rsm.UI.Common
{
    /// <summary>
    /// Format for the log report
    /// </summary>
    public enum ReportFormat
    {
        /// <summary>
        /// Output formats available for the saved log report.
        /// </summary>
        Html,
        Text
    }
}
