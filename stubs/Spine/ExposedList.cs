// Stand-in for spine-csharp's ExposedList<T>: a list whose backing array and count are open fields.
using System;

namespace Spine
{
    public class ExposedList<T>
    {
        public T[] Items = Array.Empty<T>();
        public int Count;

        internal void Add(T item)
        {
            if (Count == Items.Length) Array.Resize(ref Items, Math.Max(4, Items.Length * 2));
            Items[Count++] = item;
        }
    }
}
