/*
 * Runs a delegate with a time limit. The four-argument function overload starts it on a
 * thread-pool thread through delegate BeginInvoke and waits up to the timeout. It then returns the
 * result, rethrows the delegate's exception with its original stack, or aborts the pool thread and
 * throws TimeoutException. Every other overload funnels into that one, filling unused trailing
 * arguments with a null string, and the Action overloads pass through a wrapper that returns 0.
 * Delegate BeginInvoke and Thread.Abort work only on .NET Framework.
 */
#region Using Directives

using System;
using System.Runtime.ExceptionServices;
using System.Threading;

#endregion

namespace Melmedex.Rsm.Utilities
{
    public static class AsyncFunc
    {
        public static TResult Invoke<TResult>(Func<TResult> func, TimeSpan timeout)
        {
            // The wrapper ignores its string parameter, so the null passed for it is never read;
            // each overload adds one such slot until the four-argument form is reached.
            return Invoke((Func<string, TResult>)(a1 => func()), null, timeout);
        }

        public static TResult Invoke<T1, TResult>(Func<T1, TResult> func, T1 arg1, TimeSpan timeout)
        {
            return Invoke((Func<T1, string, TResult>)((a1, a2) => func(a1)), arg1, null, timeout);
        }

        public static TResult Invoke<T1, T2, TResult>(Func<T1, T2, TResult> func, T1 arg1, T2 arg2, TimeSpan timeout)
        {
            return Invoke((Func<T1, T2, string, TResult>)((a1, a2, a3) => func(a1, a2)), arg1, arg2, null, timeout);
        }

        public static TResult Invoke<T1, T2, T3, TResult>(Func<T1, T2, T3, TResult> func, T1 arg1, T2 arg2, T3 arg3, TimeSpan timeout)
        {
            return Invoke((Func<T1, T2, T3, string, TResult>)((a1, a2, a3, a4) => func(a1, a2, a3)), arg1, arg2, arg3, null, timeout);
        }

        public static TResult Invoke<T1, T2, T3, T4, TResult>(Func<T1, T2, T3, T4, TResult> func, T1 arg1, T2 arg2, T3 arg3, T4 arg4, TimeSpan timeout)
        {
            #region Sanity checks

            // TimeSpan.Zero and Timeout.InfiniteTimeSpan, which is -1 ms, both fail this check, so
            // no call through here can wait without limit.
            if (timeout.TotalMilliseconds <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(timeout));
            }
            #endregion

            Thread bgThread = null;
            // 0 while the call runs, 1 once it has returned, 2 once the caller has claimed the
            // abort; whichever side moves it away from 0 first decides the outcome.
            int state = 0;
            // The worker sets this event only after storing its thread in bgThread, so waiting on
            // it guarantees bgThread is set before the abort; after a timeout the caller blocks
            // until the delegate has at least started.
            using (ManualResetEvent bgThreadInitEvent = new ManualResetEvent(false))
            {
                Func<T1, T2, T3, T4, TResult> function = (a1, a2, a3, a4) =>
                {
                    bgThread = Thread.CurrentThread;
                    bgThreadInitEvent.Set();
                    TResult result = default(TResult);
                    ExceptionDispatchInfo error = null;
                    try
                    {
                        result = func(a1, a2, a3, a4);
                    }
                    catch (Exception ex)
                    {
                        // Capturing keeps the original stack trace; the rethrow below then
                        // surfaces on the calling thread through EndInvoke.
                        error = ExceptionDispatchInfo.Capture(ex);
                    }
                    // Once the caller has claimed the abort, this pool thread must not go back to
                    // the pool before the abort lands. The wait is outside any catch or finally,
                    // where the abort would be held back.
                    if (Interlocked.CompareExchange(ref state, 1, 0) == 2)
                    {
                        Thread.Sleep(Timeout.Infinite);
                    }
                    error?.Throw();
                    return result;
                };
                AsyncCallback callback = asyncResult => { };
                IAsyncResult invokeResult = function.BeginInvoke(arg1, arg2, arg3, arg4, callback, null);
                if (!invokeResult.AsyncWaitHandle.WaitOne(timeout))
                {
                    bgThreadInitEvent.WaitOne();
                    // A call that returned just after the timeout keeps its result.
                    if (Interlocked.CompareExchange(ref state, 2, 0) == 0)
                    {
                        // The abort lands while func is still running or while the worker sleeps
                        // in the wait above, and EndInvoke is never called on this path.
                        bgThread.Abort();
                        throw new TimeoutException(Locale.Message.Format("Function failed to complete with the given timeout!"));
                    }
                }
                // Reached when the call finished in time, or finished after the timeout but before
                // the abort was claimed; EndInvoke returns the result or rethrows the captured
                // exception.
                return function.EndInvoke(invokeResult);
            }
        }

        public static void Invoke(Action action, TimeSpan timeout)
        {
            // With one explicit type argument this resolves to the single-argument Action
            // overload, passing null as its unused string.
            Invoke<string>(a => action(), null, timeout);
        }

        public static void Invoke<T1>(Action<T1> action, T1 arg1, TimeSpan timeout)
        {
            Invoke<T1, string>((a1, a2) => action(a1), arg1, null, timeout);
        }

        public static void Invoke<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2, TimeSpan timeout)
        {
            Invoke<T1, T2, string>((a1, a2, a3) => action(a1, a2), arg1, arg2, null, timeout);
        }

        public static void Invoke<T1, T2, T3>(Action<T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3, TimeSpan timeout)
        {
            Invoke<T1, T2, T3, string>((a1, a2, a3, a4) => action(a1, a2, a3), arg1, arg2, arg3, null, timeout);
        }

        public static void Invoke<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 arg1, T2 arg2, T3 arg3, T4 arg4, TimeSpan timeout)
        {
            // Returning 0 lets actions reuse the function path; the caller discards the 0.
            Func<T1, T2, T3, T4, int> function = (a1, a2, a3, a4) =>
            {
                action(a1, a2, a3, a4);
                return 0;
            };
            Invoke(function, arg1, arg2, arg3, arg4, timeout);
        }
    }
}
