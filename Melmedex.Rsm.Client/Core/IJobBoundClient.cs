using Melmedex.Rsm.Client.Core.Data.Runtime;

namespace Melmedex.Rsm.Client.Core
{
    /// <summary>
    /// A base interface which can supply a job persistable id
    /// </summary>
    public interface IJobBoundClient
    {
        /// <summary>
        /// Returns an id which can be used to reconstruct this client during
        /// a future instance of this call or application.  A serialized form
        /// of this object can be created with:
        /// <code>JobIdUtilities.ToPersistableFormat()</code> which is an extension
        /// method of the <see cref="IPersistableId"/> interface.
        /// </summary>
        IPersistableId PersistableId { get; }
    }
}
