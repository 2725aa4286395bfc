/*
 * Uses a TMP_InputField to let the user select and copy a chat bubble's text. SetMessageText
 * enables the field only for selectable, non-empty messages, keeping the current selection where
 * it can; otherwise it disables the field and writes the text straight to the text component. The
 * layout properties return -1 so the field never sizes the bubble, and Rebuild withholds the text
 * viewport from the base rebuild, while its PostLayout step copies the visible text's
 * RectTransform onto the selection caret. While the field is selected, a preWillRenderCanvases
 * hook requests a rebuild whenever the caret's transform no longer matches. Right clicks open
 * ChatTextContextMenu, and mContextSelectionPending keeps the selection usable by that menu after
 * the right click has deselected the field.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QFramework.Example
{
    public sealed class ChatBubbleTextSelection : TMP_InputField
    {
        [SerializeField] private ChatTextContextMenu mContextMenu;

        /// <summary>
        /// Set by SelectEntireMessage and consumed in LateUpdate once the field reports focus, so
        /// select-all waits until activation has finished.
        /// </summary>
        private bool mSelectAllOnFocus;
        /// <summary>
        /// True when focus was lost to a right click on the text; it lets HasContextSelection stay
        /// true after deselection so the menu can still copy that range.
        /// </summary>
        private bool mContextSelectionPending;
        private ScrollRect mChatScrollRect;
        /// <summary>
        /// Selection caret's RectTransform, found lazily in SyncSelectionTransform.
        /// </summary>
        private RectTransform mSelectionRect;

        public bool HasContextSelection
        {
            get
            {
                // Requires focus or a pending context selection, plus a non-empty range; anchor
                // equal to focus means nothing is selected.
                return (isFocused || mContextSelectionPending) &&
                       selectionStringAnchorPosition != selectionStringFocusPosition;
            }
        }

        public ScrollRect ChatScrollRect => mChatScrollRect;

        // The input field never contributes to layout; the visible text owns
        // the bubble's size.
        public override float minWidth => -1f;
        public override float preferredWidth => -1f;
        public override float flexibleWidth => -1f;
        public override float minHeight => -1f;
        public override float preferredHeight => -1f;
        public override float flexibleHeight => -1f;
        public override int layoutPriority => -1;

        protected override void OnEnable()
        {
            base.OnEnable();
            // Nearest ScrollRect ancestor, used to stop list momentum on press and to receive
            // forwarded wheel scrolls.
            mChatScrollRect = GetComponentInParent<ScrollRect>();
            // An empty field is shown through ShowEmptyMessage, which also disables the editor.
            if (textComponent != null && string.IsNullOrEmpty(text))
                ShowEmptyMessage();
        }

        protected override void OnDisable()
        {
            // Closes the shared menu only when it is open for this field.
            if (mContextMenu != null) mContextMenu.CloseFor(this);
            mSelectAllOnFocus = false;
            // Removes the render hook so a disabled field gets no more layout callbacks.
            Canvas.preWillRenderCanvases -= QueueSelectionLayout;
            base.OnDisable();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            // Keep the selection geometry in step with the visible text for
            // as long as the field is selected.
            Canvas.preWillRenderCanvases -= QueueSelectionLayout;
            // Removed first, so repeated OnSelect calls still leave exactly one registration.
            Canvas.preWillRenderCanvases += QueueSelectionLayout;
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            var pointerEvent = eventData as PointerEventData;
            var raycastedTarget = pointerEvent?.pointerCurrentRaycast.gameObject;
            // Computed before base.OnDeselect, while isFocused still holds; it is true only for a
            // right-button pointer event whose raycast hit lies under the text component's parent.
            mContextSelectionPending = isFocused && pointerEvent != null &&
                pointerEvent.button == PointerEventData.InputButton.Right &&
                raycastedTarget != null &&
                raycastedTarget.transform.IsChildOf(textComponent.transform.parent);

            Canvas.preWillRenderCanvases -= QueueSelectionLayout;
            base.OnDeselect(eventData);
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            // A size change can leave the caret's transform out of step with the visible text.
            QueueSelectionLayout();
        }

        private void QueueSelectionLayout()
        {
            // Registers only in play mode, while active, focused and out of sync, so no rebuild is
            // requested once the caret matches.
            if (Application.isPlaying && this.IsActive() && isFocused &&
                !SelectionTransformMatches())
            {
                // The registration leads to Rebuild calls, including the PostLayout step that
                // copies the transform.
                CanvasUpdateRegistry.RegisterCanvasElementForLayoutRebuild(this);
            }
        }

        public void SetMessageText(string value, bool resetSelection,
            bool allowSelection)
        {
            // Clears on a rebind, or whenever selection is not allowed, so no old range survives.
            if (resetSelection || !allowSelection)
                ClearMessageSelection();

            (textComponent as MaskableGraphic).raycastTarget =
                allowSelection && !string.IsNullOrEmpty(value);
            if (!allowSelection)
            {
                // Selection is only offered for finished messages; otherwise
                // the editor is disabled and only the text is shown.
                enabled = false;
                SetTextWithoutNotify(value);
                // The editor is disabled here, so the text is written directly to the text
                // component to be shown.
                textComponent.text = value;
                return;
            }

            if (string.IsNullOrEmpty(value))
            {
                ShowEmptyMessage();
                return;
            }

            // Same text: the editor is re-enabled and the existing selection stays as it was.
            if (text == value)
            {
                enabled = true;
                return;
            }

            // Keeps the selection across a text update, clamped to the new length; anchor 3 and
            // focus 10 with a new text of length 6 become 3 and 6.
            int anchor = selectionStringAnchorPosition;
            int focus = selectionStringFocusPosition;
            SetTextWithoutNotify(value);
            enabled = true;
            selectionStringAnchorPosition = Mathf.Min(anchor, text.Length);
            selectionStringFocusPosition = Mathf.Min(focus, text.Length);
        }

        private void ShowEmptyMessage()
        {
            ClearMessageSelection();
            SetTextWithoutNotify(string.Empty);
            enabled = false;
            // Clears the selection, empties both the field and the text component, and disables
            // the editor.
            textComponent.text = string.Empty;
        }

        public void ClearMessageSelection()
        {
            if (mContextMenu != null)
                mContextMenu.CloseFor(this);
            mSelectAllOnFocus = false;
            mContextSelectionPending = false;
            // Drops the EventSystem selection only if it points at this field, leaving any other
            // selected object alone.
            if (EventSystem.current != null &&
                EventSystem.current.currentSelectedGameObject == gameObject)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }

            // Passes true to clear the selection on deactivation; the positions are then zeroed as
            // well.
            DeactivateInputField(true);
            ReleaseSelection();
            selectionStringAnchorPosition = 0;
            selectionStringFocusPosition = 0;
        }

        public void ShowContextMenu(PointerEventData eventData)
        {
            // Requires the right button, an enabled field and an assigned menu.
            if (eventData.button == PointerEventData.InputButton.Right &&
                isActiveAndEnabled &&
                mContextMenu != null)
                mContextMenu.Show(this, eventData.position, eventData.pressEventCamera);
        }

        public override void OnPointerClick(PointerEventData eventData)
        {
            // A right click opens the menu instead of the base click handling.
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                ShowContextMenu(eventData);
                return;
            }

            base.OnPointerClick(eventData);
        }

        public void SelectEntireMessage()
        {
            if (!isActiveAndEnabled)
                return;

            // Selects and activates the field; the whole-text selection is applied later in
            // LateUpdate.
            EventSystem.current.SetSelectedGameObject(gameObject);
            ActivateInputField();
            mSelectAllOnFocus = true;
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
            // Runs after base.LateUpdate so the select-all is applied once the field reports
            // focus, selecting 0 to text.Length a single time.
            if (!mSelectAllOnFocus || !isFocused)
                return;

            mSelectAllOnFocus = false;
            selectionStringAnchorPosition = 0;
            selectionStringFocusPosition = text.Length;
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            // Non-left presses are ignored completely, so a right press neither moves the caret
            // nor clears the selection that the menu will use.
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            mContextSelectionPending = false;
            // Freeze the list's own velocity while choosing the text
            // selection start; text selection, not momentum, owns the gesture.
            if (mChatScrollRect != null)
                mChatScrollRect.StopMovement();
            base.OnPointerDown(eventData);
        }

        public override void OnScroll(PointerEventData eventData)
        {
            // Wheel input goes to the chat list instead of the field, so scrolling over a bubble
            // scrolls the list.
            if (mChatScrollRect != null)
                mChatScrollRect.OnScroll(eventData);
        }

        /// <summary>
        /// True only when all seven transform properties of the caret equal those of the visible
        /// text; a caret not yet found always counts as out of sync.
        /// </summary>
        private bool SelectionTransformMatches()
        {
            if (mSelectionRect == null || textComponent == null)
                return false;

            var visible = textComponent.rectTransform;
            return mSelectionRect.anchorMin == visible.anchorMin &&
                mSelectionRect.anchorMax == visible.anchorMax &&
                mSelectionRect.pivot == visible.pivot &&
                mSelectionRect.sizeDelta == visible.sizeDelta &&
                mSelectionRect.anchoredPosition3D == visible.anchoredPosition3D &&
                mSelectionRect.localRotation == visible.localRotation &&
                mSelectionRect.localScale == visible.localScale;
        }

        private void SyncSelectionTransform()
        {
            // The first sibling of the text component that carries TMP_SelectionCaret is taken,
            // and only in play mode.
            if (mSelectionRect == null && Application.isPlaying)
            {
                // Resolve the selection caret lazily at the PostLayout point.
                foreach (Transform child in textComponent.transform.parent)
                {
                    if (child.TryGetComponent<TMP_SelectionCaret>(out var caret))
                    {
                        mSelectionRect = caret.rectTransform;
                        break;
                    }
                }
            }

            if (mSelectionRect == null)
                return;

            var sourceRect = textComponent.rectTransform;
            mSelectionRect.anchorMin = sourceRect.anchorMin;
            mSelectionRect.anchorMax = sourceRect.anchorMax;
            mSelectionRect.pivot = sourceRect.pivot;
            mSelectionRect.sizeDelta = sourceRect.sizeDelta;
            mSelectionRect.anchoredPosition3D = sourceRect.anchoredPosition3D;
            mSelectionRect.localRotation = sourceRect.localRotation;
            mSelectionRect.localScale = sourceRect.localScale;
        }

        public override void Rebuild(CanvasUpdate update)
        {
            // The PostLayout step only copies the transform and skips the base rebuild.
            if (update == CanvasUpdate.PostLayout)
            {
                SyncSelectionTransform();
                return;
            }

            var savedTextViewport = m_TextViewport;
            try
            {
                // Withhold the text viewport from the base rebuild so it
                // cannot change the bubble's authored size.
                m_TextViewport = null;
                base.Rebuild(update);
            }
            finally
            {
                // Restored in finally so the field keeps its viewport even if the base rebuild
                // throws.
                m_TextViewport = savedTextViewport;
            }
        }
    }
}
