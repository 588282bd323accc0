using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.StorageManagement
{
    /// <summary>
    /// result object handles storing of job identifying
    /// data, as well as monitoring processing, access to
    /// results or error messages and the IsFinished property
    /// which tells callers that the job is no longer being
    /// processed.
    /// </summary>
    public interface ICreationResult : IOperationResult
    {
        /// <summary>
        /// String version of the Storage id that is returned from file
        /// management after successfully creating a valid storage area for
        /// holding job related files.
        /// 
        /// In some cases, this is address:port:token from the RemoteFileServer,
        /// but for POST it is usually queue:version:machine/directory (persisted via ResOps.Id.ToString).
        /// 
        /// The <see cref="Melmedex.Rsm.ManagementUtilities.Id"/> has the ability to create an <see cref="Melmedex.Rsm.ManagementUtilities.Id"/> from either
        /// a string to persist, or from the individual constitutent parts.
        /// 
        /// <seealso cref="Melmedex.Rsm.ManagementUtilities.Id"/>
        /// </summary>
        string StorageId { get; }
    }
}
