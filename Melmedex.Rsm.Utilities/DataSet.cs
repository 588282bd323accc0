/*
 * Mutable holders for two, three or four values of any types, each settable after construction.
 * They don't override Equals or GetHashCode, so instances holding the same items still compare by
 * reference. Binary serialization also needs every item type to be serializable.
 */
using System;

namespace Melmedex.Rsm.Utilities
{
    [Serializable]
    public class DataSet<T1, T2>
    {
        public DataSet(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }
        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }
    }

    [Serializable]
    public class DataSet<T1, T2, T3>
    {
        public DataSet(T1 item1, T2 item2, T3 item3)
        {
            Item1 = item1;
            Item2 = item2;
            Item3 = item3;
        }
        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }
        public T3 Item3 { get; set; }
    }

    [Serializable]
    public class DataSet<T1, T2, T3, T4>
    {
        public DataSet(T1 item1, T2 item2, T3 item3, T4 item4)
        {
            Item1 = item1;
            Item2 = item2;
            Item3 = item3;
            Item4 = item4;
        }
        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }
        public T3 Item3 { get; set; }
        public T4 Item4 { get; set; }
    }
}
