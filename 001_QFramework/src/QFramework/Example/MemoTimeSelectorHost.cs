using UnityEngine;

namespace QFramework.Example
{
    /// <summary>
    /// Instantiates (once) the shared MemoTimeSelector popup into the given parent.
    /// When the parent already holds a selector, that one is reused instead of
    /// instantiating. The returned instance is hidden.
    /// </summary>
    public static class MemoTimeSelectorHost
    {
        private const string PrefabAssetPath = "Assets/Art/CommonPrefab/SubViews/MemoTimeSelector.prefab";
        private const string BundleName = "memotimeselector_prefab";
        private const string AssetName = "MemoTimeSelector";
        private static GameObject sPrefab;
        private static ResLoader sResLoader;

        public static MemoTimeSelector Ensure(Transform owner)
        {
            if (owner == null)
            {
                return null;
            }
            var existing = owner.GetComponentInChildren<MemoTimeSelector>(true);
            if (existing != null)
            {
                existing.Hide();
                return existing;
            }
            var prefab = ResolvePrefab();
            if (prefab == null)
            {
                Debug.LogWarning("[MemoTimeSelectorHost] MemoTimeSelector prefab missing.");
                return null;
            }
            var go = Object.Instantiate(prefab, owner, false);
            go.name = AssetName;
            go.transform.SetAsLastSibling(); // draws over sibling rows
            var selector = go.GetComponent<MemoTimeSelector>();
            if (selector == null)
            {
                selector = go.GetComponentInChildren<MemoTimeSelector>(true);
            }
            selector?.Hide();
            return selector;
        }

        private static GameObject ResolvePrefab()
        {
            if (sPrefab != null)
            {
                return sPrefab;
            }
#if UNITY_EDITOR
            sPrefab = UnityEditor.AssetDatabase.LoadAssetAtPath<GameObject>(PrefabAssetPath);
#endif
            if (sPrefab == null)
            {
                if (sResLoader == null)
                {
                    sResLoader = ResLoader.Allocate();
                }
                sPrefab = sResLoader.LoadSync<GameObject>(BundleName, AssetName);
            }
            return sPrefab;
        }
    }
}
