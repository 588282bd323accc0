/*
 * Turns exceptions into failed WebResult values for the XML-RPC layer, logging each one first at
 * Error level with an [XMLRPC] prefix.
 */
using System;
using Melmedex.Rsm.Web.Data.Results;
using Melmedex.Rsm.Web.Data.Results.Generic;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Web.XmlRpc
{
    internal class XmlRpcUtilities
    {
        internal static WebResult<T> CreateExceptionWebResult<T>(Exception ex)
        {
            LogException(ex.Message, Diagnostics.FullExceptionTrace(ex));
            return WebResult.CreateException<T>(ex);
        }

        internal static WebResult CreateExceptionWebResult(Exception ex)
        {
            LogException(ex.Message, Diagnostics.FullExceptionTrace(ex));
            return WebResult.CreateException(ex);
        }

        internal static void LogException(string message, string stackTrace)
        {
            LogService.Log(LogLevel.Error, "[XMLRPC] " + message);

            // The stack trace goes out as a separate entry, and only when it is non-empty.
            if (!string.IsNullOrEmpty(stackTrace))
                LogService.Log(LogLevel.Error, stackTrace);
        }
    }
}
