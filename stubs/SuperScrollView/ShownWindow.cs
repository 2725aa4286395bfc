// Stand-in helper for SuperScrollView's list and grid views: the shown window of items and the
// per-prefab pool. Items are asked for from the first shown index on until the viewport height is
// filled, or all of them when the viewport (or the items) have no size, as there is no layout here.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SuperScrollView
{
    internal interface IShownItem
    {
        string ItemPrefabName { get; set; }
        int ItemIndex { get; set; }
        float ShownSize { get; }
    }

    internal sealed class ShownWindow<T> where T : Component, IShownItem
    {
        readonly Dictionary<string, List<T>> mFree = new Dictionary<string, List<T>>();
        bool mUpdating;

        public readonly List<T> Items = new List<T>();
        public int TotalCount;
        public int FirstIndex;

        // A pooled item made from that prefab, else a clone of the prefab, else a bare object.
        public T Take(string prefabName, GameObject prefab, Transform parent)
        {
            prefabName ??= string.Empty;
            if (mFree.TryGetValue(prefabName, out var free))
            {
                while (free.Count > 0)
                {
                    var pooled = free[free.Count - 1];
                    free.RemoveAt(free.Count - 1);
                    if (pooled == null) continue;
                    pooled.gameObject.SetActive(true);
                    return pooled;
                }
            }

            GameObject go;
            if (prefab != null)
            {
                go = UnityEngine.Object.Instantiate(prefab, parent);
            }
            else
            {
                go = new GameObject(prefabName);
                go.transform.SetParent(parent, false);
            }
            go.SetActive(true);
            var item = go.GetComponent<T>();
            if (item == null) item = go.AddComponent<T>();
            item.ItemPrefabName = prefabName;
            return item;
        }

        public T Find(int itemIndex)
        {
            foreach (var item in Items)
                if (item != null && item.ItemIndex == itemIndex) return item;
            return null;
        }

        // Rebuilds the shown window; without refreshAll the items already shown for the same
        // indexes are kept and only the missing ones are asked for. columns > 1 fills whole rows.
        public void Update(Func<int, T> create, float viewport, int columns, bool refreshAll)
        {
            if (create == null || mUpdating) return;
            mUpdating = true;
            try
            {
                columns = Math.Max(1, columns);
                TotalCount = Math.Max(0, TotalCount);
                FirstIndex = viewport > 0 && TotalCount > 0 ? Mathf.Clamp(FirstIndex, 0, TotalCount - 1) : 0;
                FirstIndex -= FirstIndex % columns;

                var old = new List<T>(Items);
                Items.Clear();
                var recycled = new List<T>();
                int next = FirstIndex;
                float filled = 0;
                foreach (var item in old)
                {
                    if (!refreshAll && item != null && item.ItemIndex == next && next < TotalCount && !IsFull(next, columns, viewport, filled))
                    {
                        Items.Add(item);
                        if (next % columns == 0) filled += item.ShownSize;
                        next++;
                    }
                    else recycled.Add(item);
                }
                // Recycled in reverse so the same objects come back for the same indexes.
                for (int i = recycled.Count - 1; i >= 0; i--) Recycle(recycled[i]);

                for (; next < TotalCount && !IsFull(next, columns, viewport, filled); next++)
                {
                    var item = Create(create, next);
                    if (item == null) break;
                    Items.Add(item);
                    if (next % columns == 0) filled += item.ShownSize;
                }

                // Near the end the window grows backwards so the viewport stays filled.
                while (viewport > 0 && filled < viewport && FirstIndex > 0)
                {
                    int rowStart = FirstIndex - columns;
                    var row = new List<T>();
                    for (int i = rowStart; i < FirstIndex; i++)
                    {
                        var item = Create(create, i);
                        if (item == null) break;
                        row.Add(item);
                    }
                    if (row.Count < columns)
                    {
                        for (int i = row.Count - 1; i >= 0; i--) Recycle(row[i]);
                        break;
                    }
                    Items.InsertRange(0, row);
                    filled += row[0].ShownSize;
                    FirstIndex = rowStart;
                }
                DeactivateFree();
            }
            finally
            {
                mUpdating = false;
            }
        }

        // Asks again for one shown item; a null answer refreshes the whole window.
        public void RefreshOne(Func<int, T> create, int itemIndex, float viewport, int columns)
        {
            if (create == null || mUpdating) return;
            int at = Items.FindIndex(it => it != null && it.ItemIndex == itemIndex);
            if (at < 0) return;
            T fresh;
            mUpdating = true;
            try { fresh = Create(create, itemIndex); }
            finally { mUpdating = false; }
            if (fresh == null)
            {
                Update(create, viewport, columns, true);
                return;
            }
            var old = Items[at];
            Items[at] = fresh;
            if (old != fresh) Recycle(old);
            DeactivateFree();
        }

        T Create(Func<int, T> create, int index)
        {
            if (index < 0 || index >= TotalCount) return null;
            var item = create(index);
            if (item == null) return null;
            item.ItemIndex = index;
            return item;
        }

        static bool IsFull(int index, int columns, float viewport, float filled) =>
            viewport > 0 && index % columns == 0 && filled >= viewport;

        void Recycle(T item)
        {
            if (item == null) return;
            var key = item.ItemPrefabName ?? string.Empty;
            if (!mFree.TryGetValue(key, out var free)) mFree[key] = free = new List<T>();
            if (!free.Contains(item)) free.Add(item);
        }

        // Pooled items stay active while a rebuild may take them again, then are hidden.
        void DeactivateFree()
        {
            foreach (var free in mFree.Values)
                foreach (var item in free)
                    if (item != null && item.gameObject.activeSelf) item.gameObject.SetActive(false);
        }
    }
}
