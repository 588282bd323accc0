using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

namespace Melmedex.Rsm.ClusterIntegration.ProcessSupport
{
  /// <summary>
  /// Captures a process's redirected output line by line, taking variable definition lines from
  /// stdout into OutputVariables as they arrive.
  /// </summary>
  internal class ProcessMonitor
  {
    public ProcessMonitor(Process process, IProcessCallbacks callbacks, Boolean filterOutputVariableDefinitions)
    {
      _processCallbacks = callbacks;
      _filterOutputVariableDefinitions = filterOutputVariableDefinitions;
      _process = process;
      // Both streams are forced to redirect here, so the RedirectStandard checks below are always
      // true for this instance.
      _process.EnableRaisingEvents = true;
      _process.StartInfo.RedirectStandardOutput = true;
      _process.StartInfo.RedirectStandardError = true;

      if (_process.StartInfo.RedirectStandardOutput)
      {
        _processOutputRecievedHandler = ProcessOutputRecieved;
        _process.OutputDataReceived += _processOutputRecievedHandler;
      }

      if (_process.StartInfo.RedirectStandardError)
      {
        _processErrorRecievedHandler = ProcessErrorRecieved;
        _process.ErrorDataReceived += _processErrorRecievedHandler;
      }
    }

    /// <summary>
    /// Defaults to filtering definition lines out of captured stdout.
    /// </summary>
    public ProcessMonitor(Process process, IProcessCallbacks callbacks)
      : this(process, callbacks, true)
    {
    }

    /// <summary>
    /// Returns the live dictionary that the output handler keeps adding to, without a lock, so it
    /// is only stable after capture has ended.
    /// </summary>
    public IDictionary<String, String> OutputVariables
    {
      get
      {
        return _outputVariables;
      }
    }

    public ReadOnlyCollection<String> CapturedStdout
    {
      get
      {
        lock (_stdoutLock)
        {
          return _capturedStdout.ToList().AsReadOnly();
        }
      }
    }

    public ReadOnlyCollection<String> CapturedStderr
    {
      get
      {
        lock (_stderrLock)
        {
          return _capturedStderr.ToList().AsReadOnly();
        }
      }
    }
    /// <summary>
    /// The process must already be started before the asynchronous reads can begin.
    /// </summary>
    public void BeginCapture()
    {
      if (_process.StartInfo.RedirectStandardOutput)
      {
        _process.BeginOutputReadLine();
      }

      if (_process.StartInfo.RedirectStandardError)
      {
        _process.BeginErrorReadLine();
      }
    }

    public void EndCapture(Boolean forceCancel)
    {
      // A null handler means capture already ended, which makes a second call do nothing.
      if (_process.StartInfo.RedirectStandardOutput && _processOutputRecievedHandler != null)
      {
        if (forceCancel)
        {
          try
          {
            // Cancelling throws InvalidOperationException when no asynchronous read is running, so
            // that case is ignored.
            _process.CancelOutputRead();
          }
          catch (InvalidOperationException)
          {
          }
        }

        _process.OutputDataReceived -= _processOutputRecievedHandler;
        _processOutputRecievedHandler = null;
      }

      if (_process.StartInfo.RedirectStandardError && _processErrorRecievedHandler != null)
      {
        if (forceCancel)
        {
          try
          {
            _process.CancelErrorRead();
          }
          catch (InvalidOperationException)
          {
          }
        }

        _process.ErrorDataReceived -= _processErrorRecievedHandler;
        _processErrorRecievedHandler = null;
      }
    }

    private void ProcessOutputRecieved(Object sender, DataReceivedEventArgs e)
    {
      // Null data marks the end of the stream.
      if (e.Data == null)
      {
        return;
      }

      if (ProcessOutputUtilities.IsLineVariableDefintion(e.Data))
      {
        Tuple<String, String> variableMap = ProcessOutputUtilities.ParseVariableDefinitionLine(e.Data);

        // A key defined twice keeps its latest value.
        _outputVariables[variableMap.Item1] = variableMap.Item2;

        if (_filterOutputVariableDefinitions)
        {
          return;
        }
      }

      lock (_stdoutLock)
      {
        _capturedStdout.Add(e.Data);
      }

      _processCallbacks.StdoutReceived(e.Data);
    }

    private void ProcessErrorRecieved(Object sender, DataReceivedEventArgs e)
    {
      if (e.Data == null)
      {
        return;
      }

      lock (_stderrLock)
      {
        _capturedStderr.Add(e.Data);
      }

      _processCallbacks.StderrReceived(e.Data);
    }

    private readonly IProcessCallbacks _processCallbacks;
    private readonly Process _process;
    private readonly Boolean _filterOutputVariableDefinitions;

    private readonly Dictionary<String, String> _outputVariables = new Dictionary<String, String>();
    private readonly Object _stdoutLock = new Object();
    private readonly Object _stderrLock = new Object();
    private readonly List<String> _capturedStdout = new List<String>();
    private readonly List<String> _capturedStderr = new List<String>();

    private DataReceivedEventHandler _processOutputRecievedHandler;
    private DataReceivedEventHandler _processErrorRecievedHandler;
  }
}
