using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Security.Permissions;
using System.Text;
using System.Collections;
using System.Threading;
using System.Runtime.InteropServices;
using Melmedex.Rsm.GeneralUtilities;

namespace Melmedex.Rsm.Utilities.ProcessUtils;

/// <summary>
///     The interface code to make stdout and stderr outputs from spawned processes available
///     asynchronously to the RSM API. This code is designed to account
///     for some of the terminal-esque features of stdout expected by Windows NT.
/// </summary>
internal class AsyncPipeReader : IDisposable
{
    /// <summary>
    /// Requested byte sizes below MinBufferSize are raised to 128.
    /// </summary>
    internal const int DefaultBufferSize = 1024;
    private const int MinBufferSize = 128;

    private int charBufferSize;
    private char[] charBuffer;
    private Encoding encoding;
    private bool bLastCarriageReturn;

    private bool cancelOperation;
    private Queue stdoutQueue;
    private Queue stderrQueue;
    private StringBuilder sb;
    private StreamWriter stdin;
    private SafeFileHandle stdout;
    private SafeFileHandle stderr;
    private UserCallBack userCallBack;
    private Thread readingThread;
    private AutoResetEvent doneReadingEvent;
    private AutoResetEvent inputSubmittedEvent;

    internal AsyncPipeReader(StreamWriter stdin, SafeFileHandle stdout, SafeFileHandle stderr, UserCallBack callback,
            Encoding encoding) :
        this(stdin, stdout, stderr, callback, encoding, DefaultBufferSize)
    {
    }

    internal AsyncPipeReader(StreamWriter stdin, SafeFileHandle stdout, SafeFileHandle stderr, UserCallBack callback,
            Encoding encoding, int bufferSize)
    {
        Init(stdin, stdout, stderr, callback, encoding, bufferSize);
        // Create the async event signals.
        doneReadingEvent = new AutoResetEvent(false);
        inputSubmittedEvent = new AutoResetEvent(false);
        stdoutQueue = new Queue();
        stderrQueue = new Queue();
    }

    private void Init(StreamWriter stdin, SafeFileHandle stdout, SafeFileHandle stderr, UserCallBack callback,
        Encoding encoding, int bufferSize)
    {
        this.stdin = stdin;
        this.stdout = stdout;
        this.stderr = stderr;
        this.encoding = encoding;

        userCallBack = callback;

        if (bufferSize < MinBufferSize)
            bufferSize = MinBufferSize;

        // Allocate the buffers.
        charBufferSize = encoding.GetMaxCharCount(bufferSize);
        charBuffer = new char[charBufferSize];

        cancelOperation = false;
        sb = null;
        bLastCarriageReturn = false;
    }

    #region Dispose Tasks

    void IDisposable.Dispose()
    {
        Dispose(true);
    }

    internal void CancelOperation()
    {
        cancelOperation = true;
    }

    public virtual void Close()
    {
        Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
        cancelOperation = true;
    }

    #endregion

    /// <summary>
    /// Blocks until the reading thread has finished one read pass after this input. It must only be
    /// called after BeginAsyncReading, otherwise the wait never returns. The 500 ms sleep gives the
    /// process time to respond first.
    /// </summary>
    public void WriteLine(string line)
    {
        stdin.WriteLine(line);

        // NOT A GOOD WORKAROUND since we don't have any knowledge on
        // how fast our commands will execute... Anyway setting this
        // on current processes for a farm to 5 seconds to stress test.
        // I am concerned by the time we will run many 12 jobs through this
        // RSM SDK we should run into a situation where a command will still
        // be running after 3 seconds... and by some by chance be passed
        // in as the password when attempting to cache it with HPC. The
        // upshot is that the password will turn into junk, unusable to
        // HPC.
        Thread.Sleep(500);

        doneReadingEvent.Reset();
        inputSubmittedEvent.Set();

        // doneReadingEvent will block and return when readOutput has completed
        // we will not reinvoke the method until the caller has responded with
        // the input
        doneReadingEvent.WaitOne();
    }

    /// <summary>
    /// Unlike WriteLine, this does not wait for a read pass. Flush pushes the data into the pipe at
    /// once.
    /// </summary>
    public void Write(char[] data)
    {
        stdin.Write(data);
        stdin.Flush();
        inputSubmittedEvent.Set();
    }

    /// <summary>
    /// Wakes on submitted input or every 5 seconds. doneReadingEvent is set only after an input
    /// wake, so each WriteLine waits for its own pass. Cancellation is checked once per loop, so
    /// stopping can take up to 5 seconds.
    /// </summary>
    private void ReadingThreadMethod()
    {
        while (true)
        {
            if (cancelOperation)
                return;

            var inputHit = inputSubmittedEvent.WaitOne(5000, false);
            ReadOutput();
            if (inputHit)
                doneReadingEvent.Set();
        }
    }

    /// <summary>
    /// The peek comes first so that ReadFile runs only when bytes are waiting and never blocks on
    /// an empty pipe. Returns null for an invalid handle, no data or a failed read. Reads at most
    /// nBytes and decodes them as ANSI.
    /// </summary>
    private string ReadStd(SafeFileHandle pipeHandle, int nBytes)
    {
        var read = false;
        int nAvail, nRemaining, nBytesRead;
        string str = null;

        if (pipeHandle.IsInvalid)
            return null;

        var hMem = Marshal.AllocHGlobal(nBytes);
        if (hMem == IntPtr.Zero)
            return null;

        read = NativeMethods.PeekNamedPipe(pipeHandle.DangerousGetHandle(), hMem, nBytes, out nAvail, out nRemaining,
            out nBytesRead);
        if (read && nAvail > 0)
        {
            read = NativeMethods.ReadFile(pipeHandle.DangerousGetHandle(), hMem, nBytes, ref nAvail, 0);
            if (read && nAvail > 0)
            {
                str = Marshal.PtrToStringAnsi(hMem, nAvail);
            }
        }

        Marshal.FreeHGlobal(hMem);
        return str;
    }

    /// <summary>
    /// Drains stdout, then stderr, until each peek finds nothing. Both streams share sb. Returns
    /// true if anything was read.
    /// </summary>
    private bool ReadOutput()
    {
        var read = false;
        var str = ReadStd(stdout, 4096);
        while (str != null)
        {
            read = true;
            sb.Append(str);
            GetLinesFromStringBuilder(stdoutQueue);
            str = ReadStd(stdout, 4096);
        }

        str = ReadStd(stderr, 4096);
        if (str != null && sb.Length > 0)
        {
            // Text still held from stdout is delivered as stdout before stderr data uses sb.
            lock (stdoutQueue)
                stdoutQueue.Enqueue(sb.ToString());
            sb.Length = 0;
            FlushMessageQueue(stdoutQueue);
        }
        while (str != null)
        {
            read = true;
            sb.Append(str);
            GetLinesFromStringBuilder(stderrQueue);
            str = ReadStd(stderr, 4096);
        }

        return read;
    }

    private void StartReadingThread()
    {
        readingThread = new Thread(ReadingThreadMethod);
        readingThread.Name = "AsyncStreamReader Reading Thread";
        readingThread.Priority = ThreadPriority.Normal;
        readingThread.Start();
    }

    /// <summary>
    /// Clears a previous cancel, creates sb only once, and does one synchronous read pass before
    /// the thread starts.
    /// </summary>
    internal void BeginAsyncReading()
    {
        if (cancelOperation == true)
            cancelOperation = false;

        if (sb == null)
            sb = new StringBuilder(DefaultBufferSize);

        ReadOutput();
        StartReadingThread();
    }

    /// <summary>
    /// The callback runs while the queue lock is held. After cancellation, queued lines are dropped
    /// without being delivered.
    /// </summary>
    private void FlushMessageQueue(Queue messageQueue)
    {
        if (messageQueue.Count == 0)
            return;

        var hasLock = false;
        try
        {
            Monitor.Enter(messageQueue, ref hasLock);
            if (!cancelOperation)
            {
                foreach (var item in messageQueue)
                {
                    userCallBack((string) item, messageQueue == stderrQueue ? OutputSource.StdErr : OutputSource.StdOut);
                }
            }

            messageQueue.Clear();
        }
        finally
        {
            if (hasLock)
            {
                Monitor.Exit(messageQueue);
            }
        }
    }

    /// <summary>
    /// Splits at \r or \n, treating \r\n as one break. For example, "ab\r\ncd" queues "ab" and
    /// keeps "cd". A chunk with no break at all, such as "cd", is queued whole. "ab\r" followed by
    /// "\ncd" gives "ab" and then "cd".
    /// </summary>
    private void GetLinesFromStringBuilder(Queue messageQueue)
    {
        int start = 0;
        int end = 0;
        int count = sb.Length;

        if (bLastCarriageReturn && count > 0 && sb[0] == '\n')
        {
            start = 1;
            end = 1;
            bLastCarriageReturn = false;
        }

        while (start < count)
        {
            char ch = sb[start];
            if (ch == '\r' || ch == '\n')
            {
                var s = sb.ToString(end, start - end);
                end = start + 1;
                // Skip the "\n" character following "\r" character.
                if (ch == '\r' && end < count && sb[end] == '\n')
                {
                    end++;
                    start++;
                }

                var hasLock = false;
                try
                {
                    Monitor.Enter(messageQueue, ref hasLock);
                    messageQueue.Enqueue(s);
                }
                finally
                {
                    if (hasLock)
                    {
                        Monitor.Exit(messageQueue);
                    }
                }
            }

            start++;
        }

        // start always equals count here. Trailing text is queued only when this pass found no
        // line break.
        if (start == count && messageQueue.Count == 0)
        {
            var s = sb.ToString(end, start - end);
            end = count;
            var hasLock = false;
            try
            {
                Monitor.Enter(messageQueue, ref hasLock);
                messageQueue.Enqueue(s);
            }
            finally
            {
                if (hasLock)
                {
                    Monitor.Exit(messageQueue);
                }
            }
        }

        // sb is never empty here because callers append a non-empty chunk first. A trailing \r is
        // remembered so that a \n arriving in the next chunk is skipped.
        if (sb[count - 1] == '\r')
            bLastCarriageReturn = true;

        if (end < count)
        {
            sb.Remove(0, end);
        }
        else
        {
            sb.Length = 0;
        }

        FlushMessageQueue(messageQueue); // We should flush here.
    }

    public virtual Encoding CurrentEncoding => encoding;
}
