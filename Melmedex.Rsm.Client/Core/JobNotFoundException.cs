/*
 * Exception for a job that cannot be found. Because it derives from JobClientException, handlers
 * that catch JobClientException also catch it.
 */
namespace Melmedex.Rsm.Client.Core
{
  using System;
  using System.Runtime.Serialization;

  /// <summary>
  /// Exception type representing a job-not-found failure
  /// </summary>
  [Serializable]
  public class JobNotFoundException : JobClientException
  {
    public JobNotFoundException()
    {
    }

    public JobNotFoundException(string message)
      : base(message)
    {
    }

    public JobNotFoundException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    /// <summary>
    /// Forwards to the base serialization constructor, since this type adds no state of its own.
    /// </summary>
    protected JobNotFoundException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
  }
}
