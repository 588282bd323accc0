using System;
using System.Threading.Tasks;

namespace Melmedex.Rsm.Utilities
{
    public static class AggregateExceptionExtension
    {
        /// <summary>
        /// Check whether an AggregateException contains another Exception type.
        /// </summary>
        public static bool Contains<T>(this AggregateException aggregate) where T : class
        {
            T inner;
            return aggregate.Contains<T>(out inner);
        }

        /// <summary>
        /// Check whether an AggregateException contains another Exception type, and also retrieves it.
        /// </summary>
        public static bool Contains<T>(this AggregateException aggregate, out T ex) where T : class
        {
            // The search is delegated to Diagnostics.FindException, so how deeply nested inner
            // exceptions are searched depends on that method.
            return Diagnostics.FindException<T>(aggregate, out ex);
        }

        /// <summary>
        /// A specific Exception type containment check: Exception explicitly thrown by CancellationToken. 
        /// </summary>
        public static bool ContainsTaskCancellation(this AggregateException aggregate)
        {
            // TaskCanceledException derives from OperationCanceledException, so the second check
            // also catches cancellations of that subtype.
            return aggregate.Contains<TaskCanceledException>() 
                || aggregate.Contains<OperationCanceledException>();
        }
    }
}
