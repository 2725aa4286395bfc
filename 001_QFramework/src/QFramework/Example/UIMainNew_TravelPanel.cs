/*
 * Hosts the two travel pages inside the main panel and cross-fades between them. The first page
 * raises DetailRequested to move to the second page. The second page's back button, or the back
 * handling polled in Update, returns to the first page. SwitchPage builds one DOTween sequence on
 * unscaled time: it fades the visible page out, swaps the active objects and backgrounds at the
 * midpoint, then fades the other page in. mTargetSecond holds the page being aimed at, and
 * FinishTransitionImmediately snaps straight to it when the view is reset or the object is
 * disabled.
 */
using DG.Tweening;
using QFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public class UIMainNew_TravelPanel : UIElement, IController
    {
        [SerializeField] private RectTransform[] mSidebarMovingContent;
        [SerializeField] private RectTransform[] mSidebarStretchContent;
        /// <summary>
        /// Built lazily on the first ApplySidebarContentOffset call from the two serialized arrays.
        /// </summary>
        private MainPageSidebarLayout mSidebarLayout;
        [SerializeField] private CanvasGroup mFirstPageGroup;
        [SerializeField] private CanvasGroup mSecondPageGroup;
        [SerializeField] private GameObject mFirstBackground;
        [SerializeField] private GameObject mSecondBackground;
        private Sequence mPageTransition;
        /// <summary>
        /// Set as soon as a switch is requested, before its fade ends, so a repeated request for
        /// the same page is ignored and FinishTransitionImmediately knows where to land.
        /// </summary>
        private bool mTargetSecond;
        private UIMainNew mMainPanel;

        [SerializeField, Min(0f)] private float mPageFadeOutDuration = 0.12f;
        [SerializeField, Min(0f)] private float mPageFadeInDuration = 0.18f;
        private readonly UIBackNavigation mBackNavigation = new UIBackNavigation();// Escape 返回逻辑应用处理

        [SerializeField] public UIMainNew_TravelPanel_TravelFirstPanel TravelFirstPanel;

        [SerializeField] public UIMainNew_TravelPanel_TravelSecondPanel TravelSecondPanel;
        public void ApplySidebarContentOffset(float releasedWidth, float availableWidth)
        {
            if (mSidebarLayout == null)
            {
                mSidebarLayout = new MainPageSidebarLayout(mSidebarMovingContent, mSidebarStretchContent);
            }

            // The second argument is always zero here; the available width is passed only to the
            // second page's chat sidebar.
            mSidebarLayout.Apply(releasedWidth, 0f);
            TravelSecondPanel.ApplyChatSidebarOffset(releasedWidth, availableWidth);
        }

        private void Update()
        {
            // Back is offered only while the second page is the target, the parent main panel
            // exists, and its mode menu overlay is missing or not active in the hierarchy.
            bool back =
                mTargetSecond &&
                mMainPanel != null &&
                (mMainPanel.ModeMenuOverlay == null ||
                 !mMainPanel.ModeMenuOverlay.gameObject.activeInHierarchy);

            if (mBackNavigation.TryHandle(mMainPanel, back))
            {
                ReturnToFirstPanel();
            }
        }


        private void Awake()
        {
            mMainPanel = GetComponentInParent<UIMainNew>();
            // Always starts on the first page with its background, whatever the serialized active
            // states are.
            SetPanelActive(TravelFirstPanel, true);
            SetPanelActive(TravelSecondPanel, false);
            SetBackground(false);

            if (TravelFirstPanel != null)
            {
                TravelFirstPanel.DetailRequested += OpenSecondPanel;
            }

            if (TravelSecondPanel?.BtnBack != null)
            {
                TravelSecondPanel.BtnBack.onClick.AddListener(ReturnToFirstPanel);
            }
        }

        public void ResetView()
        {
            // Forces the first page without a fade, then reloads its content and replays its
            // entrance.
            mTargetSecond = false;
            FinishTransitionImmediately();
            TravelFirstPanel?.Open();
            TravelFirstPanel?.PlayEntrance();
        }

        protected override void OnBeforeDestroy()
        {
            mPageTransition?.Kill();
            if (TravelFirstPanel != null)
            {
                TravelFirstPanel.DetailRequested -= OpenSecondPanel;
            }

            if (TravelSecondPanel?.BtnBack != null)
            {
                TravelSecondPanel.BtnBack.onClick.RemoveListener(ReturnToFirstPanel);
            }
        }

        private void OpenSecondPanel()
        {
            SwitchPage(true);
        }

        private void ReturnToFirstPanel()
        {
            SwitchPage(false);
        }

        private void SwitchPage(bool second)
        {
            if (mTargetSecond == second) return;

            mTargetSecond = second;
            mPageTransition?.Kill();

            UIElement incoming = second ? TravelSecondPanel : TravelFirstPanel;
            UIElement outgoing = second ? TravelFirstPanel : TravelSecondPanel;
            CanvasGroup inGroup = second ? mSecondPageGroup : mFirstPageGroup;
            CanvasGroup outGroup = second ? mFirstPageGroup : mSecondPageGroup;

            // Both pages stay non-interactive during the fade; only the incoming one is re-enabled
            // in OnComplete, and a killed sequence is undone by FinishTransitionImmediately.
            mFirstPageGroup.interactable = false;
            mSecondPageGroup.interactable = false;
            // SetUpdate(true) runs the sequence on unscaled time, so it still plays when timeScale
            // is zero.
            mPageTransition = DOTween.Sequence().SetUpdate(true);

            if (outgoing.gameObject.activeSelf)
            {
                // The fade-out time scales with the current alpha, so an interrupted fade resumes
                // at the same speed: alpha 0.5 with 0.12 s gives 0.06 s.
                mPageTransition.Append(outGroup.DOFade(0f, mPageFadeOutDuration * outGroup.alpha).SetEase(Ease.InQuad));
                // Midpoint swap: once the old page is invisible it is deactivated, and the new
                // page is activated at alpha 0 before fading in.
                mPageTransition.AppendCallback(() =>
                {
                    SetPanelActive(outgoing, false);
                    SetBackground(second);
                    inGroup.alpha = 0f;
                    SetPanelActive(incoming, true);
                    if (second)
                    {
                        TravelSecondPanel.Open();
                        this.SendCommand(new TravelRadioCommand(TravelRadioAction.CountryAndPlay));
                    }
                    else
                    {
                        TravelFirstPanel.Open();
                    }
                });
                mPageTransition.Append(inGroup.DOFade(1f, mPageFadeInDuration).SetEase(Ease.OutCubic));
            }
            else
            {
                // The outgoing page is already inactive, for example after an interrupted switch
                // passed its midpoint, so only the remaining fade-in runs: alpha 0.4 with 0.18 s
                // gives 0.108 s.
                mPageTransition.Append(inGroup.DOFade(1f, mPageFadeInDuration * (1f - inGroup.alpha)).SetEase(Ease.OutCubic));
            }

            mPageTransition.OnComplete(() =>
            {
                mPageTransition = null;
                inGroup.interactable = true;
            });
        }

        private void OnDisable()
        {
            // The page that is actually active becomes the target, so a switch cut off before its
            // midpoint callback snaps back to the page still shown.
            mTargetSecond = TravelSecondPanel.gameObject.activeSelf;
            FinishTransitionImmediately();
        }

        private void FinishTransitionImmediately()
        {
            mPageTransition?.Kill();
            mPageTransition = null;
            SetBackground(mTargetSecond);
            SetPanelActive(TravelFirstPanel, !mTargetSecond);
            SetPanelActive(TravelSecondPanel, mTargetSecond);
            // Undoes any half-finished fade by restoring full alpha and interactivity on both
            // groups.
            mFirstPageGroup.alpha = mSecondPageGroup.alpha = 1f;
            mFirstPageGroup.interactable = mSecondPageGroup.interactable = true;
        }

        private void SetBackground(bool second)
        {
            mFirstBackground.SetActive(!second);
            mSecondBackground.SetActive(second);
        }

        public IArchitecture GetArchitecture()
        {
            return GameApp.Interface;
        }

        private static void SetPanelActive(UIElement panel, bool active)
        {
            // Toggles only on a real change, to avoid redundant OnEnable and OnDisable calls.
            if (panel != null && panel.gameObject.activeSelf != active)
            {
                panel.gameObject.SetActive(active);
            }
        }

        public void Clear()
        {
            TravelFirstPanel = null;
            TravelSecondPanel = null;
        }

        public override string ComponentName => "UIMainNew_TravelPanel";
    }
}
