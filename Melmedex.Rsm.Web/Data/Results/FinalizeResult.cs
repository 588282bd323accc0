/*
 * Has the same file-transfer shape as FileTransferResult and also implements IFinalizeResult; the
 * data lives in public sequences that JSON carries.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Melmedex.Rsm.Web.Data.Results
{
    public class FinalizeResult : AbstractSerializableData, IFinalizeResult, IFileTransferResult
    {
		/// <summary>
		/// Stores the three sequences as given; nothing is copied.
		/// </summary>
		public FinalizeResult(IEnumerable<string> filesTransferred,
			IEnumerable<string> downloadableFiles,
			IEnumerable<string> tagsOrNames)
		{
			FilesTransferred = filesTransferred;
			DownloadableFiles = downloadableFiles;
			TagsOrNames = tagsOrNames;
		}

        public FinalizeResult()
        {
        }

		public IEnumerable<string> FilesTransferred { get; set; }

		public IEnumerable<string> DownloadableFiles { get; set; }

		public IEnumerable<string> TagsOrNames { get; set; }

		#region IFileTransferResult

		/// <summary>
		/// Copies into a fresh read-only list on each read, so callers get a snapshot. A null
		/// sequence throws ArgumentNullException, and the other two accessors behave the same way.
		/// </summary>
		ReadOnlyCollection<string> IFileTransferResult.FilesTransferred
		{
			get { return FilesTransferred.ToList().AsReadOnly();}
		}

		ReadOnlyCollection<string> IFileTransferResult.DownloadableFiles
		{
			get { return DownloadableFiles.ToList().AsReadOnly();}
		}

		ReadOnlyCollection<string> IFileTransferResult.TagsOrNames
		{
			get { return TagsOrNames.ToList().AsReadOnly();}
		}

		#endregion
	}
}
