namespace Melmedex.Rsm.Utilities
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Provides a thread safe implementation of <see cref="ICollection{T}"/>
    /// </summary>
    public class SynchronizedCollection<T> : IList<T>
    {
        /// <summary>
        /// Every access to _items goes through _syncroot; ItemsList is the one exception, so
        /// subclasses must take the lock themselves.
        /// </summary>
        readonly List<T> _items;
        readonly object _syncroot;

        /// <summary>
        /// Initializes a new instance of the <see cref="SynchronizedCollection&lt;T&gt;"/> class that is empty and has the default initial capacity.
        /// </summary>
        public SynchronizedCollection()
        {
            _items = new List<T>();
            _syncroot = new object();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SynchronizedCollection&lt;T&gt;"/> class that contains elements copied from the specified collection and has sufficient capacity to accommodate the number of elements copied.
        /// </summary>
        /// <param name="collection">The collection whose elements are copied to the new list.</param>
        public SynchronizedCollection(IEnumerable<T> collection)
        {
            // The source is copied, so later changes to it do not affect this collection.
            _items = new List<T>(collection);
            _syncroot = new object();
        }

        /// <summary>
        /// See <see cref="IList{T}"/>
        /// </summary>
        public void Insert(int index, T item)
        {
            lock (_syncroot)
            {
             _items.Insert(index, item);
            }
        }
        
        /// <summary>
        /// See <see cref="IList{T}"/>
        /// </summary>
        public void RemoveAt(int index)
        {
            lock (_syncroot)
            {
            _items.RemoveAt(index);
            }
        }

        /// <summary>
        /// See<see cref="IList{T}"/>
        /// </summary>
        public int IndexOf(T item)
        {
            lock (_syncroot)
            {
            return _items.IndexOf(item);
        }
        }

        /// <summary>
        /// See <see cref="ICollection{T}"/>
        /// </summary>
        public T this[int index]
        {
            get
            {
                lock (_syncroot)
                {
                return _items[index];
            }
        }

            set
            {
                lock (_syncroot)
                {
                    _items[index] = value;
                }
            }
        }

        /// <summary>
        /// See<see cref="ICollection{T}"/>
        /// </summary>
        public void Add(T item)
        {
            lock (_syncroot)
            { 
            _items.Add(item);
        }
        }

        /// <summary>
        /// See <see cref="ICollection{T}"/>
        /// </summary>
        public bool Remove(T item)
        {
            lock (_syncroot)
            {
            return _items.Remove(item);
        }
        }

        /// <summary>
        ///See <see cref="ICollection{T}"/> 
        /// </summary>
        public void Clear()
        {
            lock (_syncroot)
            {
            _items.Clear();
        }
        }

        /// <summary>
        /// See<see cref="ICollection{T}"/>
        /// </summary>
        public bool Contains(T item)
        {
            lock (_syncroot)
            {
            return _items.Contains(item);
        }
        }

        /// <summary>
        /// See<see cref="ICollection{T}"/>
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (_syncroot)
            {
            _items.CopyTo(array, arrayIndex);
        }
        }

        /// <summary>
        /// See<see cref="ICollection{T}"/>
        /// </summary>
        public int Count
        {
            get
            {
                lock (_syncroot)
                {
                return _items.Count;
            }
        }
        }

        /// <summary>
        ///See<see cref="ICollection{T}"/> 
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// See<see cref="IEnumerable{T}"/>
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            // The lock is held until the enumeration finishes or is disposed, so other threads
            // block while a caller is partway through a foreach. Modifying this collection inside
            // that loop on the same thread throws, because the lock is reentrant and List detects
            // the change.
            lock (_syncroot)
            {
            foreach (var item in _items)
            {
                yield return item;
            }
        }
        }

        /// <summary>
        /// See<see cref="IEnumerable"/>
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Provides comparison of two instances.
        /// </summary>
        /// <param name="obj">The compared instance.</param>
        /// <returns>True in case of equality.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var other = obj as SynchronizedCollection<T>;

            if (other == null)
                return false;

            return Equals(other);
        }

        /// <summary>
        /// Provides comparison of two instances.
        /// </summary>
        /// <param name="other">The compared instance.</param>
        /// <returns>True in case of equality.</returns>
        protected bool Equals(SynchronizedCollection<T> other)
        {
            // Compares elements in order, copying the other collection under its lock first.
            T[] otherItems;
            lock (other._syncroot)
            {
                otherItems = other._items.ToArray();
            }
            lock (_syncroot)
            {
                return _items.SequenceEqual(otherItems);
            }
        }

        /// <summary>
        /// Returns the hashcode for this instance.
        /// </summary>
        /// <returns>The hashcode. </returns>
        public override int GetHashCode()
        {
            // The hash comes from the elements in order, so two collections that are Equals
            // have the same hash code.
            lock (_syncroot)
            {
                unchecked
                {
                    int hash = 0;
                    foreach (var item in _items)
                    {
                        hash = hash * 397 ^ EqualityComparer<T>.Default.GetHashCode(item);
                    }
                    return hash;
                }
            }
        }

        /// <summary>
        /// Batch add several values to list. Thread safe.
        /// </summary>
        /// <param name="items">The items.</param>
        public void Add(T[] items)
        {
            // The whole batch is added under one lock, so other threads see either none of it or
            // all of it.
            lock (_syncroot)
            {
            foreach (var item in items)
            {
                _items.Add(item);
            }
        }
    }
        /// <summary>
        /// See <see cref="List{T}.FindIndex(Predicate{T})"/>.
        /// </summary>
        public int FindIndex(Predicate<T> predecate)
        {
            lock (_syncroot)
            {
            return _items.FindIndex(predecate);
        }
        }

        /// <summary>
        /// Gets the list of items contained within the collection.
        /// </summary>
        protected List<T> ItemsList
        {
            get { return _items; }
        }

        /// <summary>
        /// Gets an object that can be used to synchronize access to the collection.
        /// </summary>
        public object SyncRoot
        {
            // Callers can lock on this object to make several calls act as one step.
            get { return _syncroot; }
        }
    }
}
