using System;

namespace Melmedex.Rsm.Client.Core.Events
{
    /// <summary>
    /// This class represents the event data when the job input files are uploaded from the client.
    /// </summary>
    public class JobFilesUploadCompleteEventArgs : EventArgs
    {
    }
}
