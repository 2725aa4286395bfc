// Stand-in for SuperScrollView's LoopGridViewItem: the state a grid view keeps on each shown item.
using UnityEngine;

namespace SuperScrollView
{
    public class LoopGridViewItem : MonoBehaviour, IShownItem
    {
        public int ItemIndex { get; set; } = -1;
        public bool IsInitHandlerCalled { get; set; }
        public string ItemPrefabName { get; set; }

        float IShownItem.ShownSize => ((RectTransform)transform).rect.height;
    }
}
