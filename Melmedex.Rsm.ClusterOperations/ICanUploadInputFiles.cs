/*
 * Capability to upload named input files for a job handle; UsesTransfer reports whether transfer
 * is used.
 */
using System.Collections.Generic;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.ClusterOperations
{
    public interface ICanUploadInputFiles
    {
        bool UsesTransfer();
        void UploadInputFiles(IJobHandle handle, IEnumerable<string> fileNames);
    } // ICanUploadInputFiles
} // Melmedex.Rsm.ClusterOperations
