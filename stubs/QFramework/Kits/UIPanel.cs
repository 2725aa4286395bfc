// Stand-in for QFramework UIKit's panel types (IUIData, UIPanelData, IPanel, UIPanel, UIElement):
// the lifecycle UIKit drives (Init -> OnInit, Open -> OnOpen, Show -> OnShow, Hide -> OnHide,
// Close -> OnClose, OnDestroy -> OnBeforeDestroy -> ClearUIComponents). No prefab: a panel is
// its component on an empty GameObject.
using System;
using UnityEngine;

namespace QFramework
{
    public interface IUIData
    {
    }

    public class UIPanelData : IUIData
    {
    }

    public interface IPanel
    {
    }

    public abstract class UIPanel : MonoBehaviour, IPanel
    {
        protected IUIData mUIData;
        Action mOnClosed;

        internal void Init(IUIData uiData = null)
        {
            mUIData = uiData;
            OnInit(uiData);
        }

        protected virtual void OnInit(IUIData uiData = null)
        {
        }

        internal void Open(IUIData uiData) => OnOpen(uiData);

        protected virtual void OnOpen(IUIData uiData = null)
        {
        }

        public void Show()
        {
            gameObject.SetActive(true);
            OnShow();
        }

        protected virtual void OnShow()
        {
        }

        public void Hide()
        {
            OnHide();
            gameObject.SetActive(false);
        }

        protected virtual void OnHide()
        {
        }

        protected virtual void OnClose()
        {
        }

        // Sets the listener run once when the panel is closed (before it is hidden).
        public void OnClosed(Action onPanelClosed) => mOnClosed = onPanelClosed;

        internal Action TakeClosedListeners()
        {
            var listeners = mOnClosed;
            mOnClosed = null;
            return listeners;
        }

        // Called by UIKit.ClosePanel: OnClose runs after the panel is hidden; the GameObject is destroyed after it.
        internal void RunClose() => OnClose();

        public void CloseSelf() => UIKit.ClosePanel(this);

        protected virtual void ClearUIComponents()
        {
        }

        protected virtual void OnBeforeDestroy() => ClearUIComponents();

        private void OnDestroy()
        {
            UIKit.Forget(this);
            OnBeforeDestroy();
        }
    }

    public abstract class UIElement : MonoBehaviour
    {
        public virtual string ComponentName => GetType().Name;

        protected virtual void OnBeforeDestroy()
        {
        }

        private void OnDestroy() => OnBeforeDestroy();
    }
}
