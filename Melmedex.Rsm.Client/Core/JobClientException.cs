/*
 * Serializable base exception for job-related client failures, with the standard constructor set
 * including the serialization constructor.
 */
namespace Melmedex.Rsm.Client.Core
{
  using System;
  using System.Runtime.Serialization;

  /// <summary>
  /// Exception type representing a job-related failure
  /// </summary>
  [Serializable]
  public class JobClientException : Exception
  {
    public JobClientException()
    {
    }

    public JobClientException(string message)
      : base(message)
    {
    }

    public JobClientException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    /// <summary>
    /// Needed so a serialized instance can be rebuilt; it adds no fields of its own.
    /// </summary>
    protected JobClientException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
  }
}
