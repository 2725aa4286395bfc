// Stand-in for QFramework's UIKit: opens panels from their placeholders. OpenPanel<T> instantiates
// the panel's placeholder file (a JSON ".prefab" named after the panel, see AssetFileReader) where
// the view ships one, else puts component T on a new GameObject with the blank widgets of
// BlankPrefab; named typeof(T).Name under the UIRoot layer of the level, then runs Init (first open only), Open and Show as UIKit does. An exception
// thrown by the panel's own lifecycle method is logged and the panel still counts as open.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QFramework
{
    public enum UILevel
    {
        Common = 0,
        PopUI = 2,
    }

    // The open (and hidden) panels, in opening order.
    public class UIPanelTable : IEnumerable<IPanel>
    {
        internal readonly List<UIPanel> mPanels = new List<UIPanel>();

        public IEnumerator<IPanel> GetEnumerator() => mPanels.Where(p => p != null).Cast<IPanel>().ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class UIKit
    {
        public static UIPanelTable Table { get; } = new UIPanelTable();

        public static T OpenPanel<T>(UILevel canvasLevel = UILevel.Common, IUIData uiData = null,
            string assetBundleName = null, string prefabName = null) where T : UIPanel
        {
            var panel = GetPanel<T>();
            if (panel == null)
            {
                var root = UIRoot.Instance;
                // The panel's placeholder file where the view ships one, else a blank prefab; built inactive, as an
                // instantiated prefab is complete before its Awake.
                var placeholder = AssetBundleSettings.AssetBundleConfigFile.Find(prefabName ?? typeof(T).Name, null, typeof(GameObject));
                var asset = placeholder == null ? null : (GameObject)AssetFileReader.Read(placeholder.FilePath, typeof(GameObject));
                if (asset != null) asset.mActiveSelf = false;
                var go = asset != null ? UnityEngine.Object.Instantiate(asset) : new GameObject();
                go.name = typeof(T).Name;
                go.layer = root.gameObject.layer;
                root.SetLevelOfPanel(canvasLevel, go.transform);
                go.SetActive(false);
                panel = go.GetComponent<T>();
                if (panel == null)
                {
                    panel = go.AddComponent<T>();
                    BlankPrefab.Fill(panel);
                }
                go.SetActive(true);
                Table.mPanels.Add(panel);
                Guard(panel, () => panel.Init(uiData));
            }

            Guard(panel, () => panel.Open(uiData));
            Guard(panel, panel.Show);
            return panel;
        }

        public static T OpenPanel<T>(IUIData uiData) where T : UIPanel => OpenPanel<T>(UILevel.Common, uiData);

        // Opens the panel when the enumerator is first advanced (in the coroutine that yields it).
        public static IEnumerator OpenPanelAsync<T>(IUIData uiData = null) where T : UIPanel
        {
            OpenPanel<T>(UILevel.Common, uiData);
            yield break;
        }

        public static T GetPanel<T>() where T : UIPanel
        {
            foreach (var panel in Table.mPanels)
                if (panel is T found && found != null) return found;
            return null;
        }

        public static void ShowPanel<T>() where T : UIPanel
        {
            var panel = GetPanel<T>();
            if (panel != null) Guard(panel, panel.Show);
        }

        public static void HidePanel<T>() where T : UIPanel
        {
            var panel = GetPanel<T>();
            if (panel != null) Guard(panel, panel.Hide);
        }

        public static void ClosePanel<T>() where T : UIPanel => ClosePanel(GetPanel<T>());

        public static void ClosePanel(IPanel panel)
        {
            var uiPanel = panel as UIPanel;
            if (uiPanel == null || !Table.mPanels.Remove(uiPanel)) return;
            var onClosed = uiPanel.TakeClosedListeners();
            if (onClosed != null) Guard(uiPanel, onClosed);
            Guard(uiPanel, uiPanel.Hide);
            Guard(uiPanel, uiPanel.RunClose);
            UnityEngine.Object.Destroy(uiPanel.gameObject);
        }

        internal static void Forget(UIPanel panel) => Table.mPanels.Remove(panel);

        static void Guard(UIPanel panel, Action lifecycleStep)
        {
            try { lifecycleStep(); }
            catch (Exception e) { Debug.LogException(e, panel); }
        }
    }
}
