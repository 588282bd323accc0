/*
 * A report request: a JobReportType stored as Format, plus three flags for timestamps, line
 * numbers and debug output.
 */
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.Web.Data.Inputs
{
    public class GetJobReportData : AbstractSerializableData
    {
		/// <summary>
		/// Leaves Format at its enum default and all flags false.
		/// </summary>
		public GetJobReportData()
		{ }

		public GetJobReportData(JobReportType type, bool timestamps, bool lineNumbers, bool debug)
		{
			Format = type;
			Timestamps = timestamps;
			LineNumbers = lineNumbers;
			Debug = debug;
		}

		public JobReportType Format { get; set; }

		public bool Timestamps { get; set; }

		public bool LineNumbers { get; set; }

		public bool Debug { get; set; }
    }
}
