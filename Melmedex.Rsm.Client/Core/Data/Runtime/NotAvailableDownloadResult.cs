/*
 * Download result for when no download is available: it reports not started and no real transfer,
 * and every other property throws NotSupportedException, so check StartedSuccessfully first.
 */
using Melmedex.Rsm.Client.Core.Data.Runtime.Advanced;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.Client.Core.Data.Runtime
{
    internal class NotAvailableDownloadResult : IDownloadResultAdvanced
    {
        public bool StartedSuccessfully
        {
            get { return false; }
        }

        public bool RealTransferOccurred
        {
            get { return false; }
        }

        /// <summary>
        /// Unlike DownloadResult, this gives no empty list; reading it throws.
        /// </summary>
        public ReadOnlyCollection<string> FilesTransferred
        {
            get { throw new System.NotSupportedException(); }
        }

        public bool Complete
        {
            get { throw new System.NotSupportedException(); }
        }

        public bool Successful
        {
            get { throw new System.NotSupportedException(); }
        }

        public bool Failed
        {
            get { throw new System.NotSupportedException(); }
        }
    }
}
