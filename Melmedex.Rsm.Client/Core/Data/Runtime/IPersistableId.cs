using System;

namespace Melmedex.Rsm.Client.Core.Data.Runtime
{
    /// <summary>
    /// An id of a job that can be written out (ToPersistableFormat) and parsed back by a factory.
    /// </summary>
    public interface IPersistableId : IEquatable<IPersistableId>
    {
        string ToPersistableFormat();
    }
}
