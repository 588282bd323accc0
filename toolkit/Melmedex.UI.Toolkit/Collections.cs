using System.Collections.Generic;

namespace Melmedex.Utilities.Collections
{
    /// <summary>A dictionary that keeps its entries in the order they were added; an int index gives the n-th value.</summary>
    public class OrderedDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _map = new Dictionary<TKey, TValue>();
        private readonly List<TKey> _order = new List<TKey>();
        public int Count { get { return _order.Count; } }
        public TValue this[int index] { get { return _map[_order[index]]; } }
        public bool ContainsKey(TKey key) { return _map.ContainsKey(key); }
        public void Add(TKey key, TValue value) { _map.Add(key, value); _order.Add(key); }
        public bool Remove(TKey key)
        {
            if (!_map.Remove(key)) return false;
            _order.Remove(key);
            return true;
        }
    }
}

namespace Melmedex.UI.Toolkit.JobView
{
    // The job view classes of the toolkit are not used by these parts; the namespace is imported.
    internal static class NamespaceMarker { }
}

namespace Melmedex.UI.Toolkit.Extensions.Icons
{
    // The icon extensions of the toolkit are not used by these parts; the namespace is imported.
    internal static class NamespaceMarker { }
}
