using System;

namespace Melmedex.Rsm.Web.Data
{
    /// <summary>
    /// Supports serializeable types it does not contain any static or instance methods
    /// and it does not require any static/instance properties.
    /// </summary>
    [Serializable]
    public class SerializableTuple<T1, T2> : AbstractSerializableData
    {
        /// <summary>
        /// Satisfies serialization.
        /// </summary>
#pragma warning disable 0628

        public SerializableTuple()
        {
        }

        public SerializableTuple(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1 { get; set; }

        public T2 Item2 { get; set; }
    }
}
