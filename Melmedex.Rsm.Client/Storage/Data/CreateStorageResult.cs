/*
 * Reports a storage creation to the client. Success only means that a StorageId was supplied, and
 * the persistable id is read from that StorageId on each access.
 */
using Melmedex.Rsm.Client.Storage.Data;

namespace Melmedex.Rsm.Client.Storage.Data
{
    internal class CreateStorageResult : ICreateStorageResult
    {
        private StorageId _id;

        internal CreateStorageResult(StorageId id)
        {
            _id = id;
        }

        public string PersistableId { get { return _id.ToPersistableFormat(); } }

        public bool Successful { get { return (_id != null); } }
    }
}
