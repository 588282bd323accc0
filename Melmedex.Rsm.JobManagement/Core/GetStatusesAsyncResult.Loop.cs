using System;
using System.Collections.Generic;
using System.Threading;
using Melmedex.Rsm.ManagementUtilities;

namespace Melmedex.Rsm.JobManagement.Core
{
    internal partial class GetStatusesAsyncResult
    {
        /// <summary>
        /// Waits for each started operation in turn and adds its result under its id. An operation that
        /// fails adds the exception handler's result instead, unless rethrowExceptions is set. A cancel of
        /// this batch cancels the operation being waited on.
        /// </summary>
        private static void LoopOverResultsAndAddThemToList<TAsyncResult, TResult>(
            IEnumerable<Tuple<Id, TAsyncResult>> operations,
            List<Tuple<Id, TResult>> results,
            CancellationTokenSource cancellationTokenSource,
            bool rethrowExceptions,
            OnAggregateException<TResult> exceptionHandler)
            where TAsyncResult : IOperationAsyncResult<TResult>
        {
            foreach (var operation in operations)
            {
                TResult result;
                try
                {
                    operation.Item2.WaitUntilDone(cancellationTokenSource.Token.WaitHandle, out result);
                }
                catch (AggregateException ex)
                {
                    if (rethrowExceptions)
                    {
                        throw;
                    }
                    result = exceptionHandler(ex);
                }
                results.Add(new Tuple<Id, TResult>(operation.Item1, result));
            }
        }
    }
}
