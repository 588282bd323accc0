/*
 * Serializable bag of job details that JobReport writes into the header of both its HTML and text
 * reports.
 */
using System;

namespace Melmedex.Rsm.Utilities.Logging
{
    [Serializable]
    public class JobReportData
    {
        public string JobName { get; set; }
        public string QueueName { get; set; }
        public string ServerName { get; set; }
        public string OwnerIdentity { get; set; }
        public string Priority { get; set; }
        public string Status { get; set; }
        public DateTime Submitted { get; set; }
    }
}
