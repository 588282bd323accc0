namespace Melmedex.Rsm.Client.Native
{
  using Melmedex.Rsm.Client.Native.Utilities;

  using System;

  /// <summary>
  /// Helper class to create services required by native submit.
  /// </summary>
  internal class JobManagementObjectFactory
  {
    private readonly NativeSubmitClientCreator _submitCreator;

    private readonly NativeRuntimeClientCreator _runtimeCreator;

    private readonly NativeFinalizeClientCreator _finalizeCreator;

    private readonly StorageManagementClientCreator _storageClientCreator;

    /// <summary>
    /// Initializes a new instance of the <see cref="JobManagementObjectFactory"/> class.
    /// </summary>
    /// <param name="submitCreator">Submit client creator used to create IJobSubmitClient instances.</param>
    /// <param name="runtimeCreator">Runtime client creator used to create IJobRuntimeClient instances.</param>
    /// <param name="finalizeCreator">Finalize client creator used to create IJobFinalizeClient instances.</param>
    /// <param name="storageClientCreator">Storage client creator used to create IStorageManagementClient instances.</param>
    internal JobManagementObjectFactory(NativeSubmitClientCreator submitCreator, NativeRuntimeClientCreator runtimeCreator, NativeFinalizeClientCreator finalizeCreator, StorageManagementClientCreator storageClientCreator)
    {
      // All four creators are checked up front, so the properties below never return null.
      if (submitCreator == null)
      {
        throw new ArgumentNullException("submitCreator");
      }

      if (runtimeCreator == null)
      {
        throw new ArgumentNullException("runtimeCreator");
      }

      if (finalizeCreator == null)
      {
        throw new ArgumentNullException("finalizeCreator");
      }

      if (storageClientCreator == null)
      {
        throw new ArgumentNullException("storageClientCreator");
      }

      _submitCreator = submitCreator;
      _runtimeCreator = runtimeCreator;
      _finalizeCreator = finalizeCreator;
      _storageClientCreator = storageClientCreator;
    }

    internal StorageManagementClientCreator StorageManagementCreator
    {
      get
      {
        return _storageClientCreator;
      }
    }

    internal NativeSubmitClientCreator SubmitCreator
    {
      get
      {
        return _submitCreator;
      }
    }

    internal NativeRuntimeClientCreator RuntimeCreator
    {
      get
      {
        return _runtimeCreator;
      }
    }

    internal NativeFinalizeClientCreator FinalizeCreator
    {
      get
      {
        return _finalizeCreator;
      }
    }

    /// <summary>
    /// Creates a JobManagementObjectFactory instance with default behaviors specified.
    /// </summary>
    /// <returns>Default native factory.</returns>
    internal static JobManagementObjectFactory CreateDefault()
    {
      // The defaults are lambdas, so each client is created lazily whenever a creator is invoked,
      // never here.
      return new JobManagementObjectFactory(
        () => new JobManagement.Client.JobSubmitClient(),
        () => new JobManagement.Client.JobRuntimeClient(),
        () => new JobManagement.Client.JobFinalizeClient(),
        () => new StorageManagement.StorageManagementClient());
    }
  }
}
