namespace Melmedex.Rsm.Client.Unmanaged
{
    /// <summary>
    /// Events the unmanaged client raises to its (native) caller.
    /// </summary>
    public interface IUnmanagedClientEventCallbacks
    {
        void FileUploadComplete();
        void JobCompleted(string jobId, string status);
        void DownloadComplete(string jobId);
        void Progress(string jobId, string status);
    }
}
