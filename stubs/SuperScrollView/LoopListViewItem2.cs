// Stand-in for SuperScrollView's LoopListViewItem2: the state a list view keeps on each shown item.
using UnityEngine;

namespace SuperScrollView
{
    public class LoopListViewItem2 : MonoBehaviour, IShownItem
    {
        public int ItemIndex { get; set; } = -1;
        public bool IsInitHandlerCalled { get; set; }
        public LoopListView2 ParentListView { get; set; }
        public string ItemPrefabName { get; set; }
        public RectTransform CachedRectTransform => (RectTransform)transform;

        internal float Padding;

        float IShownItem.ShownSize => CachedRectTransform.rect.height + Padding;
    }
}
