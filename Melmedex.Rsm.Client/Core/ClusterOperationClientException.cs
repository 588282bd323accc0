/*
 * Exception for failed cluster operations that can also carry a read-only snapshot of error log
 * messages. It supports binary serialization: GetObjectData stores the log list under a fixed key,
 * and the protected constructor reads it back under that same key.
 */
namespace Melmedex.Rsm.Client.Core
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Runtime.Serialization;

  using Melmedex.Rsm.Utilities.Logging;

  /// <summary>
  /// Exception type representing a cluster operation failure
  /// </summary>
  [Serializable]
  public class ClusterOperationClientException : Exception
  {
    public ClusterOperationClientException()
    {
    }

    public ClusterOperationClientException(string message)
      : base(message)
    {
    }

    public ClusterOperationClientException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    /// <summary>
    /// ToList copies the messages, so later changes to the caller's sequence do not show in the
    /// exception. A null logMessages makes ToList throw ArgumentNullException.
    /// </summary>
    public ClusterOperationClientException(
      string message, IEnumerable<ILogMessage> logMessages, Exception innerException)
      : base(message, innerException)
    {
      this.ErrorLogMessages = logMessages.ToList().AsReadOnly();
    }

    /// <summary>
    /// The key and type here must match those written in GetObjectData, or deserialization fails.
    /// </summary>
    protected ClusterOperationClientException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
      this.ErrorLogMessages = (ReadOnlyCollection<ILogMessage>)info.GetValue(
        "ErrorLogMessages", typeof(ReadOnlyCollection<ILogMessage>));
    }

    /// <summary>
    /// Stays null when the exception is built with any constructor that takes no log messages.
    /// </summary>
    public ReadOnlyCollection<ILogMessage> ErrorLogMessages { get; private set; }

    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      if (info == null)
      {
        throw new ArgumentNullException("info");
      }

      // The extra field is stored before the base data is added; its key is shared with the
      // deserialization constructor.
      info.AddValue("ErrorLogMessages", this.ErrorLogMessages, typeof(ReadOnlyCollection<ILogMessage>));

      base.GetObjectData(info, context);
    }
  }
}
