// Stand-in for the game's collections (Mafi.Collections, Mafi.Collections.ImmutableCollections), for running the mod here.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mafi.Collections
{
    public class Dict<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}

namespace Mafi.Collections.ImmutableCollections
{
    public readonly struct ImmutableArray<T> : IEnumerable<T>
    {
        private readonly T[] m_items;

        internal ImmutableArray(T[] items) { m_items = items; }

        public static ImmutableArray<T> Empty => new ImmutableArray<T>(Array.Empty<T>());
        private T[] Items => m_items ?? Array.Empty<T>();
        public int Length => Items.Length;
        public T this[int index] => Items[index];

        public ImmutableArray<T> Add(T item) => AddRange(new[] { item });

        public ImmutableArray<T> AddRange(T[] items)
        {
            var result = new T[Length + items.Length];
            Items.CopyTo(result, 0);
            items.CopyTo(result, Length);
            return new ImmutableArray<T>(result);
        }

        public Enumerator GetEnumerator() => new Enumerator(Items);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public struct Enumerator
        {
            private readonly T[] m_items;
            private int m_index;

            internal Enumerator(T[] items) { m_items = items; m_index = -1; }

            public T Current => m_items[m_index];
            public bool MoveNext() => ++m_index < m_items.Length;
        }
    }

    public static class ImmutableArray
    {
        public static ImmutableArray<T> Create<T>(params T[] items) => new ImmutableArray<T>((T[])items.Clone());

        public static ImmutableArray<T> ToImmutableArray<T>(this IEnumerable<T> items) => new ImmutableArray<T>(new List<T>(items).ToArray());
    }
}
