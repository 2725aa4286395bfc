using SuperScrollView;
using UnityEngine;

namespace QFramework.Example
{
    internal static class InventoryPageUtility
    {
        /// <summary>
        /// Gets the name of the grid view's first item prefab, or an empty string if there is none.
        /// </summary>
        public static string GetGridItemPrefabName(LoopGridView gridView)
        {
            // A null view, a null list and an empty list all give the empty string rather than
            // throwing.
            if (gridView == null || gridView.ItemPrefabDataList == null || gridView.ItemPrefabDataList.Count == 0)
            {
                return string.Empty;
            }

            // Only the first prefab entry is read; any later entries are ignored.
            GridViewItemPrefabConfData prefabData = gridView.ItemPrefabDataList[0];
            if (prefabData == null || prefabData.mItemPrefab == null)
            {
                return string.Empty;
            }

            return prefabData.mItemPrefab.name;
        }
    }
}
