/*
 * Starts delegates on the default thread-pool scheduler through Task.Factory.StartNew, so an
 * ambient TaskScheduler.Current never decides where the work runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melmedex.Rsm.GeneralUtilities
{
    public static class TaskUtilities
    {
        public static Task StartTask(Action action)
        {
            return Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        }

        public static Task<T> StartTask<T>(Func<T> func)
        {
            // CancellationToken.None means this task cannot be cancelled before it starts running.
            return StartTask(func, CancellationToken.None);
        }

        public static Task<T> StartTask<T>(Func<T> func, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(func, cancellationToken, TaskCreationOptions.None, TaskScheduler.Default);
        }
    }
}
