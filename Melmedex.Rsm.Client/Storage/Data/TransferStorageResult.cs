/*
 * Reports an upload or a download, giving whether it succeeded and the names of the files it
 * moved.
 */
using Melmedex.Rsm.Client.Storage.Data;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.Client.Storage.Data
{
    internal class TransferStorageResult : ITransferStorageResult
    {
        private List<string> _files;

        internal TransferStorageResult(bool success, IEnumerable<string> filesTransferred)
        {
            Successful = success;
            // A failed transfer keeps no file list even when one is passed, so it always reports
            // no files. On success the names are copied, so later changes to the caller's sequence
            // do not show here.
            if (Successful && filesTransferred != null)
            {
                _files = new List<string>(filesTransferred);
            }
        }

        public bool Successful { get; private set; }

        public ReadOnlyCollection<string> FilesTransferred
        {
            get
            {
                if (_files == null)
                {
                    return new List<string>().AsReadOnly();
                }
                else
                {
                    return _files.AsReadOnly();
                }
            }
        }
    }
}
