/*
 * Adds blocking waits to the interaction client, plus release-and-wait and the job log members
 * inherited from ILogAccessClientAdvanced. Each wait comes in several overloads. They differ in
 * what ends the wait (a set of break handles, one handle, or a timeout), in whether the polling
 * interval is given as milliseconds or as a TimeSpan, and in whether the last status is returned.
 */
using System;
using System.Threading;
using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Core.Advanced
{
    /// <summary>
    /// An interaction client with waits on several handles, waits for running, and the job log.
    /// </summary>
    public interface IInteractionClientAdvanced : IInteractionClient, ILogAccessClientAdvanced
    {
        /// <summary>
        /// The bool result comes with the job's final status, and breakIndex tells the caller which
        /// of the break handles is involved.
        /// </summary>
        bool WaitForCompletion(WaitHandle[] breakHandles, out IJobStatus finalStatus, out int breakIndex);
        bool WaitForCompletion(int millisecondsPollFrequency, WaitHandle[] breakHandles, out IJobStatus finalStatus, out int breakIndex);
        bool WaitForCompletion(TimeSpan pollFrequency, WaitHandle[] breakHandles, out IJobStatus finalStatus, out int breakIndex);
        /// <summary>
        /// This overload and the next end on a timeout instead of a break handle; they differ only
        /// in taking int milliseconds or TimeSpan values.
        /// </summary>
        bool WaitForCompletion(int millisecondsPollFrequency, int millisecondsTimeout, out IJobStatus finalStatus);
        bool WaitForCompletion(TimeSpan pollFrequency, TimeSpan timeout, out IJobStatus finalStatus);
        /// <summary>
        /// The only wait that takes no arguments and returns the status itself rather than a bool.
        /// </summary>
        IJobStatus WaitForRunning();
        bool WaitForRunning(WaitHandle[] breakHandles, out int breakIndex);
        bool WaitForRunning(WaitHandle[] breakHandles, out IJobStatus lastStatus, out int breakIndex);
        bool WaitForRunning(int millisecondsPollFrequency, WaitHandle[] breakHandles, out int breakIndex);
        bool WaitForRunning(TimeSpan pollFrequency, WaitHandle[] breakHandles, out int breakIndex);
        bool WaitForRunning(WaitHandle breakHandle);
        bool WaitForRunning(WaitHandle breakHandle, out IJobStatus lastStatus);
        bool WaitForRunning(int millisecondTimeout, out IJobStatus lastStatus);
        bool WaitForRunning(TimeSpan timeout, out IJobStatus lastStatus);
        bool WaitForRunning(int millisecondsPollFrequency, int millisecondsTimeout, out IJobStatus lastStatus);
        bool WaitForRunning(TimeSpan pollFrequency, TimeSpan timeout, out IJobStatus lastStatus);
        /// <summary>
        /// The flag is passed on as the immediate-release choice, matching Release(bool
        /// immediately) on the finalization client.
        /// </summary>
        void ReleaseAndWait(bool immediateRelease);
    }
}
