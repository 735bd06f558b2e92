// Stand-in for Mirror's SyncList<T>, in-process (see NetworkServer.cs): a list whose every change raises Callback
// at once (Add/AddRange per item: OP_ADD; Insert; RemoveAt/Remove: OP_REMOVEAT with the old item; Clear: OP_CLEAR;
// indexer set: OP_SET when the value differs). An exception in a handler is logged, the change stays.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public class SyncList<T> : IList<T>, IReadOnlyList<T>
    {
        public enum Operation : byte { OP_ADD, OP_SET, OP_INSERT, OP_REMOVEAT, OP_CLEAR }

        public event Action<Operation, int, T, T> Callback;

        readonly List<T> objects = new List<T>();
        /// <summary>
        /// Always the default equality comparer here, for the indexer's no-change check and for
        /// IndexOf; Mirror's SyncList also takes a comparer in its constructor.
        /// </summary>
        readonly IEqualityComparer<T> comparer = EqualityComparer<T>.Default;

        public int Count => objects.Count;
        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => objects[index];
            set
            {
                var old = objects[index];
                if (comparer.Equals(old, value)) return;
                objects[index] = value;
                Raise(Operation.OP_SET, index, old, value);
            }
        }

        public void Add(T item)
        {
            objects.Add(item);
            Raise(Operation.OP_ADD, objects.Count - 1, default, item);
        }

        public void AddRange(IEnumerable<T> range)
        {
            foreach (var item in range) Add(item);
        }

        public void Insert(int index, T item)
        {
            objects.Insert(index, item);
            Raise(Operation.OP_INSERT, index, default, item);
        }

        public void RemoveAt(int index)
        {
            var old = objects[index];
            objects.RemoveAt(index);
            Raise(Operation.OP_REMOVEAT, index, old, default);
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        public void Clear()
        {
            objects.Clear();
            Raise(Operation.OP_CLEAR, 0, default, default);
        }

        public int IndexOf(T item) => objects.FindIndex(x => comparer.Equals(x, item));
        public bool Contains(T item) => IndexOf(item) >= 0;
        public void CopyTo(T[] array, int index) => objects.CopyTo(array, index);
        public IEnumerator<T> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        void Raise(Operation op, int index, T oldItem, T newItem)
        {
            try { Callback?.Invoke(op, index, oldItem, newItem); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
