using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.StorageManagement;

namespace Melmedex.Rsm.Client.Native.Utilities
{
    /// <summary>Creates the job management client used to submit native jobs.</summary>
    internal delegate IJobSubmitClient NativeSubmitClientCreator();

    /// <summary>Creates the job management client used to follow native jobs.</summary>
    internal delegate IJobRuntimeClient NativeRuntimeClientCreator();

    /// <summary>Creates the job management client used to finalize and release native jobs.</summary>
    internal delegate IJobFinalizeClient NativeFinalizeClientCreator();

    /// <summary>Creates the storage management client used by the storage client.</summary>
    internal delegate IStorageManagementClient StorageManagementClientCreator();
}
