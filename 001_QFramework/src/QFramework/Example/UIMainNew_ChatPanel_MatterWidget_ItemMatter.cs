/*
 * Renders one memo row: its content text, a check mark cross-faded between two CanvasGroups, a
 * selection highlight, and a delete button that fades in on hover. Bind, ClearBinding and
 * SetPending update the row's state fields and then call RefreshVisual. RefreshVisual changes the
 * check mark only when the shown state differs, and animates only when the same memo is rebound
 * while active. While the row is pending or has no memo id, the option and delete buttons are
 * disabled and clicks forward nothing; otherwise clicks pass the memo id to the callbacks given in
 * Initialize. All tweens run on unscaled time and are killed before being replaced.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QFramework.Example
{
    public class UIMainNew_ChatPanel_MatterWidget_ItemMatter : UIElement, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private CanvasGroup mCheckedGroup;
        [SerializeField] private CanvasGroup mUncheckedGroup;
        [SerializeField] private RectTransform mHoverVisual;
        [SerializeField] private Button mBtnDelete;
        [SerializeField] private CanvasGroup mDeleteGroup;
        private Tween mHoverTween;
        private Tween mDeleteTween;
        private Action<string> mOnDeleteClicked;
        private Tween mSelectionTween;
        private Tween mCheckTween;
        private Tween mUncheckTween;
        /// <summary>
        /// mHasCheckVisual and mShownFinished record what the check mark currently displays. A
        /// false mHasCheckVisual forces the next RefreshVisual to set the alphas directly.
        /// </summary>
        private bool mHasCheckVisual;
        private bool mShownFinished;
        /// <summary>
        /// The same pair for the highlight, with mShownSelection as the last highlight state drawn.
        /// </summary>
        private bool mHasSelectionVisual;
        private bool mShownSelection;
        /// <summary>
        /// The authored highlight alpha, restored whenever the row is highlighted; 1 when there is
        /// no image.
        /// </summary>
        private float mSelectionAlpha;
        private Action<string> mOnFinishedClicked;
        private bool mIsFinished;
        private bool mIsPending;
        private bool mIsHovered;
        [SerializeField] public Image ImgSelect;
        [SerializeField] public Image ImgNoCheck;
        [SerializeField] public Image ImgCheck;
        [SerializeField] public TextMeshProUGUI TmpContent;
        [SerializeField] public Button BtnOption;
        private string mMemoId = string.Empty;
        public string MemoId => mMemoId;

        private void Awake()
        {
            // Read before RefreshVisual can set the alpha to 0, so the prefab's value is captured
            // first.
            mSelectionAlpha = ImgSelect != null ? ImgSelect.color.a : 1f;
            BindButton();
            RefreshVisual();
        }

        private void OnEnable()
        {
            BindButton();
            RefreshVisual();
        }

        public void Initialize(Action<string> onFinishedClicked, Action<string> onDeleteClicked)
        {
            mOnFinishedClicked = onFinishedClicked;
            mOnDeleteClicked = onDeleteClicked;
            BindButton();
        }

        public void Bind(MemoItemData memo)
        {
            // Animates only when the row is active and rebound to the same id, for example after a
            // finished toggle on the shown memo; a different memo or an inactive row snaps into
            // place.
            var wasActive = this.isActiveAndEnabled && mMemoId == memo?.Id;
            if (!wasActive)
            {
                // Clearing the flag makes RefreshVisual set the check alphas directly instead of
                // fading from the previous memo's state.
                mHasCheckVisual = false;
                mIsHovered = false;
                ResetHover();
            }

            mMemoId = memo?.Id ?? string.Empty;
            mIsFinished = memo != null && memo.IsFinished;
            // Pending is cleared on every bind; the owner reapplies it through SetPending.
            mIsPending = false;
            if (TmpContent != null)
            {
                // Content is kept on one line and truncated with an ellipsis.
                TmpContent.enableWordWrapping = false;
                TmpContent.overflowMode = TextOverflowModes.Ellipsis;
                TmpContent.text = memo?.Content ?? string.Empty;
            }

            RefreshVisual(wasActive);
        }

        public void ClearBinding()
        {
            mMemoId = string.Empty;
            mIsFinished = false;
            mIsPending = false;
            mIsHovered = false;
            ResetHover();
            if (TmpContent != null)
            {
                TmpContent.text = string.Empty;
            }

            RefreshVisual();
        }

        public void SetPending(bool pending)
        {
            mIsPending = pending;
            RefreshVisual();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            mIsHovered = true;
            RefreshSelection();
            RefreshHover();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            mIsHovered = false;
            RefreshSelection();
            RefreshHover();
        }

        private void HandleDeleteClicked()
        {
            if (mIsPending || string.IsNullOrWhiteSpace(mMemoId))
            {
                return;
            }

            mOnDeleteClicked?.Invoke(mMemoId);
        }

        private void RefreshHover()
        {
            // Hover effects appear only on a bound row.
            var visible = mIsHovered && !string.IsNullOrWhiteSpace(mMemoId);

            mHoverTween?.Kill();
            mDeleteTween?.Kill();

            // Entering scales the row 1.5% larger and fades the delete button in over 0.12 s;
            // leaving reverses both.
            mHoverTween = mHoverVisual
                .DOScale(visible ? 1.015f : 1f, 0.12f)
                .SetEase(Ease.OutQuad)
                .SetUpdate(true);
            mDeleteTween = mDeleteGroup
                .DOFade(visible ? 1f : 0f, 0.12f)
                .SetEase(Ease.OutQuad)
                .SetUpdate(true);
            // Raycasts follow visibility at once rather than the fade, so the button stops taking
            // clicks as soon as the pointer leaves.
            mDeleteGroup.blocksRaycasts = visible;
            mDeleteGroup.interactable = visible && !mIsPending;
        }

        private void ResetHover()
        {
            mHoverTween?.Kill();
            mDeleteTween?.Kill();
            // Snaps to the resting state without animation; used when the row is rebound to
            // another memo, cleared or disabled.
            mHoverVisual.localScale = Vector3.one;
            mDeleteGroup.alpha = 0f;
            mDeleteGroup.blocksRaycasts = false;
            mDeleteGroup.interactable = false;
        }

        private void HandleOptionClicked()
        {
            if (mIsPending || string.IsNullOrWhiteSpace(mMemoId))
            {
                return;
            }

            mOnFinishedClicked?.Invoke(mMemoId);
        }

        /// <summary>
        /// Removing before adding keeps a single listener per button however often this runs from
        /// Awake, OnEnable and Initialize.
        /// </summary>
        private void BindButton()
        {
            mBtnDelete.onClick.RemoveListener(HandleDeleteClicked);
            mBtnDelete.onClick.AddListener(HandleDeleteClicked);
            if (BtnOption == null)
            {
                return;
            }

            BtnOption.onClick.RemoveListener(HandleOptionClicked);
            BtnOption.onClick.AddListener(HandleOptionClicked);
        }

        private void RefreshVisual(bool animate = false)
        {
            // Touches the check mark only on the first draw after a reset or when the finished
            // state changed, so pending and hover updates leave running fades alone.
            if (!mHasCheckVisual || mShownFinished != mIsFinished)
            {
                mCheckTween?.Kill();
                mUncheckTween?.Kill();
                // Both images stay active and visibility comes from group alpha: a finished memo
                // gives checked 1 and unchecked 0.
                SetActive(ImgNoCheck, true);
                SetActive(ImgCheck, true);
                var checkedAlpha = mIsFinished ? 1f : 0f;
                // A fade needs a previously drawn state to start from.
                if (animate && mHasCheckVisual)
                {
                    mCheckTween = mCheckedGroup
                        .DOFade(checkedAlpha, 0.16f)
                        .SetEase(Ease.OutQuad)
                        .SetUpdate(true);
                    mUncheckTween = mUncheckedGroup
                        .DOFade(1f - checkedAlpha, 0.16f)
                        .SetEase(Ease.OutQuad)
                        .SetUpdate(true);
                }
                else
                {
                    mCheckedGroup.alpha = checkedAlpha;
                    mUncheckedGroup.alpha = 1f - checkedAlpha;
                }

                mShownFinished = mIsFinished;
                mHasCheckVisual = true;
            }

            if (BtnOption != null)
            {
                BtnOption.interactable = !mIsPending && !string.IsNullOrWhiteSpace(mMemoId);
            }

            RefreshSelection();
            mBtnDelete.interactable = !mIsPending && !string.IsNullOrWhiteSpace(mMemoId);
            // The delete group is interactable only while hovered and while the delete button
            // itself is enabled.
            mDeleteGroup.interactable = mIsHovered && mBtnDelete.interactable;
        }

        private void RefreshSelection()
        {
            // Pending rows stay highlighted even without hover, marking the operation in flight.
            var highlighted = mIsHovered || mIsPending;
            if (mHasSelectionVisual && highlighted == mShownSelection)
            {
                return;
            }

            mSelectionTween?.Kill();
            SetActive(ImgSelect, true);
            // The highlight image takes no raycasts, so it does not intercept pointer events meant
            // for the row.
            ImgSelect.raycastTarget = false;
            var alpha = highlighted ? mSelectionAlpha : 0f;
            // Fades only after a first draw and while active; otherwise the alpha is written
            // directly.
            if (mHasSelectionVisual && isActiveAndEnabled)
            {
                mSelectionTween = ImgSelect
                    .DOFade(alpha, 0.12f)
                    .SetEase(Ease.OutQuad)
                    .SetUpdate(true);
            }
            else
            {
                var color = ImgSelect.color;
                color.a = alpha;
                ImgSelect.color = color;
            }

            mHasSelectionVisual = true;
            mShownSelection = highlighted;
        }

        private static void SetActive(Component component, bool active)
        {
            // Skips SetActive when the object is already in the requested state.
            if (component != null && component.gameObject.activeSelf != active)
            {
                component.gameObject.SetActive(active);
            }
        }

        private void OnDisable()
        {
            ResetHover();
            mSelectionTween?.Kill();
            mCheckTween?.Kill();
            mUncheckTween?.Kill();
            // Resetting these flags makes the next enable redraw instantly instead of fading from
            // a stale state.
            mHasCheckVisual = false;
            mHasSelectionVisual = false;
            mIsHovered = false;
        }

        /// <summary>
        /// Detaches listeners and callbacks. It can run twice, from the owner's teardown and from
        /// OnBeforeDestroy; removing an absent listener has no effect.
        /// </summary>
        public void Release()
        {
            if (BtnOption != null)
            {
                BtnOption.onClick.RemoveListener(HandleOptionClicked);
            }

            mOnFinishedClicked = null;
            if (mBtnDelete != null)
            {
                mBtnDelete.onClick.RemoveListener(HandleDeleteClicked);
            }

            mOnDeleteClicked = null;
        }

        protected override void OnBeforeDestroy()
        {
            Release();
        }

        /// <summary>
        /// Nulls the public references only; private serialized fields and state are kept.
        /// </summary>
        public void Clear()
        {
            ImgSelect = null;
            ImgNoCheck = null;
            ImgCheck = null;
            TmpContent = null;
            BtnOption = null;
        }

        public override string ComponentName => "UIMainNew_ChatPanel_MatterWidget_ItemMatter";
    }
}
