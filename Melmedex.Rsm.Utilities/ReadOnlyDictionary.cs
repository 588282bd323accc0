namespace Melmedex.Rsm.Utilities
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A read-only view of a dictionary; the wrapped dictionary is not copied.
    /// </summary>
    [Serializable]
    public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
    {
        public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
            : base(dictionary)
        {
        }
    }
}
