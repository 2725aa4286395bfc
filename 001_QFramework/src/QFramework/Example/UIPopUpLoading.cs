/*
 * Shows a loading popup over other UI, either behind a blurred backdrop or behind a plain dim
 * mask, depending on the EnableBlur flag of its data. Init records the spinner rect's normal
 * scale, size and position once. Each open or show re-applies that layout, scaled and offset by
 * the shared window-frame model, so the spinner follows the main panel's frame. Init, open and
 * show each rebind the backdrop host, and hide or close stop the backdrop. Open and show move the
 * popup to the last sibling so it draws above the panels next to it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public class UIPopUpLoading : UIPanel, IController, global::IBackdropCaptureExcluded
    {
        [SerializeField] public RawImage ImgBlurBackdrop;
        [SerializeField] public Image ImgMask;
        [SerializeField] public RectTransform SpinePos;

        private global::UIBackdropBlurHost mBackdropHost;
        private readonly global::WindowFrameBackgroundState mBackgroundState = new global::WindowFrameBackgroundState();
        
        public const string Name = "UIPopUpLoading";

        /// <summary>
        /// Blur is on by default; passing false gives the dim-only mask when the panel is shown.
        /// </summary>
        public static UIPopUpLoading Open(bool enableBlur = true)
        {
            var panel = UIKit.OpenPanel<UIPopUpLoading>(new UIPopUpLoadingData(enableBlur));
            return panel;
        }

        public static void CloseLoading()
        {
            UIKit.ClosePanel<UIPopUpLoading>();
        }

        protected override void OnInit(IUIData uiData = null)
        {
            // Missing data, or data of another type, falls back to blur enabled, so later reads of
            // EnableBlur always have data.
            mData = uiData as UIPopUpLoadingData ?? new UIPopUpLoadingData(true);
            EnsureBackdropHost();
            // Only called from init, so the cached layout is the prefab's unscaled state; caching
            // again after scaling would add the frame offset twice.
            CacheContentNormalLayout();
        }

        protected override void OnOpen(IUIData uiData = null)
        {
            // With no new data passed, the data from init is kept.
            mData = uiData as UIPopUpLoadingData ?? mData ?? new UIPopUpLoadingData(true);
            // Rebinding here and in OnShow sets mBackdropHost before ApplyBackdrop dereferences
            // it.
            EnsureBackdropHost();
            ApplySharedWindowScale();
            transform.SetAsLastSibling();
        }

        protected override void OnShow()
        {
            ApplySharedWindowScale();
            transform.SetAsLastSibling();
            EnsureBackdropHost();
            ApplyBackdrop();
        }

        protected override void OnHide()
        {
            mBackdropHost?.StopBackdrop();
        }

        protected override void OnClose()
        {
            mBackdropHost?.StopBackdrop();
        }

        private void EnsureBackdropHost()
        {
            mBackdropHost = global::UIBackdropBlurHost.Bind(gameObject, ImgMask, ImgBlurBackdrop, GetLoadingGraphic());
        }

        private void CacheContentNormalLayout()
        {
            var contentRect = GetLoadingContentRect();
            if (contentRect == null)
            {
                return;
            }

            mBackgroundState.HasNormalLayout = true;
            mBackgroundState.NormalScale = contentRect.localScale;
            mBackgroundState.NormalSizeDelta = contentRect.sizeDelta;
            mBackgroundState.NormalAnchoredPos = contentRect.anchoredPosition;
        }

        private void ApplySharedWindowScale()
        {
            var contentRect = GetLoadingContentRect();
            // With no cached normal layout there is nothing to scale from, so the rect is left as
            // it is.
            if (contentRect == null || !mBackgroundState.HasNormalLayout)
            {
                return;
            }

            var frameModel = global::CanGetModelExtension.GetModel<global::MainPanelWindowFrameModel>(this);
            var currentScale = mBackgroundState.NormalScale;
            var currentAnchoredPos = mBackgroundState.NormalAnchoredPos;
            // Only x and y come from the frame model and z keeps the cached scale; the position is
            // the cached one plus the frame offset, e.g. normal (0, 50) with offset (10, -20)
            // gives (10, 30).
            if (frameModel != null && frameModel.HasState)
            {
                currentScale = new Vector3(frameModel.CurrentScale.x, frameModel.CurrentScale.y, mBackgroundState.NormalScale.z);
                currentAnchoredPos = mBackgroundState.NormalAnchoredPos + frameModel.CurrentAnchoredPos;
            }

            contentRect.localScale = currentScale;
            contentRect.anchoredPosition = currentAnchoredPos;
        }

        private RectTransform GetLoadingContentRect()
        {
            return SpinePos;
        }

        private Graphic GetLoadingGraphic()
        {
            if (SpinePos == null)
            {
                return null;
            }

            // Prefers a direct child named SpineLoading; otherwise takes the first Graphic on
            // SpinePos or its children, inactive ones included.
            var spineLoading = SpinePos.Find("SpineLoading");
            return spineLoading != null
                ? spineLoading.GetComponent<Graphic>()
                : SpinePos.GetComponentInChildren<Graphic>(true);
        }

        private void ApplyBackdrop()
        {
            // With blur on, the host drives the backdrop; otherwise any running blur is stopped
            // and only the mask is shown.
            if (mData.EnableBlur)
            {
                mBackdropHost.BeginBackdrop();
                return;
            }

            mBackdropHost.StopBackdrop();
            ShowDimOnly();
        }

        private void ShowDimOnly()
        {
            if (ImgBlurBackdrop != null)
            {
                // Clearing the texture and hiding the object leaves only the dim mask visible.
                ImgBlurBackdrop.texture = null;
                ImgBlurBackdrop.gameObject.SetActive(false);
            }

            if (ImgMask != null)
            {
                ImgMask.enabled = true;
                ImgMask.gameObject.SetActive(true);
            }
        }
        

        public IArchitecture GetArchitecture()
        {
            return global::GameApp.Interface;
        }
        
        protected override void ClearUIComponents()
        {
            // Drops the serialized references and the data; the next read of mData recreates
            // default data.
            ImgBlurBackdrop = null;
            ImgMask = null;
            SpinePos = null;
            
            mData = null;
        }
        
        public UIPopUpLoadingData Data
        {
            get => mData;
        }
        
        UIPopUpLoadingData mPrivateData = null;
        
        /// <summary>
        /// The getter creates blur-enabled data on demand so it is never null, even after
        /// ClearUIComponents; the setter also writes mUIData so the base panel holds the same data.
        /// </summary>
        UIPopUpLoadingData mData
        {
            get
            {
                mPrivateData ??= new UIPopUpLoadingData(true);
                return mPrivateData;
            }
            set
            {
                mUIData = value;
                mPrivateData = value;
            }
        }
    }
}
