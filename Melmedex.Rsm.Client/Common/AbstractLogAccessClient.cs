/*
 * Provides the base for log access. The Try save methods log and swallow exceptions from the
 * abstract save methods. GetLog passes a state to DoGetLog and packs the returned messages with
 * the new state through ToGetLogResult.
 */
using System;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
using Melmedex.Rsm.Client.Core.Utilities;
using Melmedex.Rsm.Utilities.Logging;

namespace Melmedex.Rsm.Client.Common
{
	public abstract class AbstractLogAccessClient : ILogAccessClientAdvanced
	{
		/// <summary>
		/// The internal constructor limits derivation to types with internal access to this
		/// assembly.
		/// </summary>
		internal AbstractLogAccessClient () {}

		public bool TrySaveHtmlLog (string outputFilePath, bool includeDebug, bool includeTimestamp, bool includeLineNumber)
		{
			try
			{
				SaveHtmlLog(outputFilePath, includeDebug, includeTimestamp, includeLineNumber);
				return true;
			}
			catch (Exception ex)
			{
				Logging.LogException(ex);
				return false;
			}
		}

		public abstract void SaveHtmlLog (string outputFilePath, bool includeDebug, bool includeTimestamp, bool includeLineNumber);

		public bool TrySaveTextLog (string outputFilePath, bool includeDebug, bool includeTimestamp, bool includeLineNumber)
		{
			try
			{
				SaveTextLog(outputFilePath, includeDebug, includeTimestamp, includeLineNumber);
				return true;
			}
			catch (Exception ex)
			{
				Logging.LogException(ex);
				return false;
			}
		}

		public abstract void SaveTextLog (string outputFilePath, bool includeDebug, bool includeTimestamp, bool includeLineNumber);

		public IGetLogResult GetLog()
		{
			// The parameterless form asks for the log from its start.
			return GetLog(GetLogResultState.FromBeginning());
		}

		public virtual IGetLogResult GetLog(GetLogResultState lastState)
		{
			try
			{
				GetLogResultState newState;
				// The implementation sets newState, which is returned to the caller inside the
				// result along with the messages.
				var logData = DoGetLog(lastState, out newState);
				return logData.ToGetLogResult(newState);
			}
			catch (Exception ex)
			{
				Logging.LogException(ex);
				// Unlike the Try methods, GetLog logs the failure and then rethrows it with its
				// original stack trace.
				throw;
			}
		}

		protected internal abstract System.Collections.Generic.IEnumerable<ILogMessage> DoGetLog (GetLogResultState lastState, out GetLogResultState newState);
	}
}
