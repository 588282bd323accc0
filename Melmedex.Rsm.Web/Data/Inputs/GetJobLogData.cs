/*
 * A request carrying the same LastWriteTime, Size and Position values that GetJobLogResult returns
 * alongside its messages.
 */
using System;

namespace Melmedex.Rsm.Web.Data.Inputs
{
    public class GetJobLogData : AbstractSerializableData
    {
		public GetJobLogData()
		{
		}

		public GetJobLogData(DateTime lastWriteTime, long size, long position)
		{
			LastWriteTime = lastWriteTime;
			Size = size;
			Position = position;
		}
		public long Position { get; set; }

		public long Size { get; set; }

		public DateTime LastWriteTime { get; set; }
    }
}
