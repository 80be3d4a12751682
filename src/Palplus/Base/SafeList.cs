using System;
using System.Collections;
using System.Collections.Generic;

namespace Telbezo.Palplus.Base
{
    /// <summary>
    /// A thread-safe list. Every member locks the list itself, so callers can lock on it to make
    /// several calls atomic. Enumeration runs over a snapshot.
    /// </summary>
    public class SafeList<T> : IList<T>
    {
        private readonly List<T> items = new List<T>();

        /// <summary>Number of items.</summary>
        public int Count
        {
            get
            {
                lock (this)
                {
                    return this.items.Count;
                }
            }
        }

        /// <summary>False.</summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>The item at the index.</summary>
        public T this[int index]
        {
            get
            {
                lock (this)
                {
                    return this.items[index];
                }
            }

            set
            {
                lock (this)
                {
                    this.items[index] = value;
                }
            }
        }

        /// <summary>Adds an item at the end.</summary>
        public void Add(T item)
        {
            lock (this)
            {
                this.items.Add(item);
            }
        }

        /// <summary>Adds the items at the end.</summary>
        public void AddRange(IEnumerable<T> collection)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }

            lock (this)
            {
                this.items.AddRange(collection);
            }
        }

        /// <summary>Removes all items.</summary>
        public void Clear()
        {
            lock (this)
            {
                this.items.Clear();
            }
        }

        /// <summary>True when the list holds the item.</summary>
        public bool Contains(T item)
        {
            lock (this)
            {
                return this.items.Contains(item);
            }
        }

        /// <summary>Copies the items into the array.</summary>
        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (this)
            {
                this.items.CopyTo(array, arrayIndex);
            }
        }

        /// <summary>Index of the item, or -1.</summary>
        public int IndexOf(T item)
        {
            lock (this)
            {
                return this.items.IndexOf(item);
            }
        }

        /// <summary>Inserts the item at the index.</summary>
        public void Insert(int index, T item)
        {
            lock (this)
            {
                this.items.Insert(index, item);
            }
        }

        /// <summary>Removes the item; true when it was in the list.</summary>
        public bool Remove(T item)
        {
            lock (this)
            {
                return this.items.Remove(item);
            }
        }

        /// <summary>Removes the item at the index.</summary>
        public void RemoveAt(int index)
        {
            lock (this)
            {
                this.items.RemoveAt(index);
            }
        }

        /// <summary>Enumerates a snapshot of the items.</summary>
        public IEnumerator<T> GetEnumerator()
        {
            List<T> snapshot;
            lock (this)
            {
                snapshot = new List<T>(this.items);
            }

            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
