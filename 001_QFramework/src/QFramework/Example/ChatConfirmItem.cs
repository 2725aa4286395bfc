/*
 * Shows a confirmation entry inside the chat stream: a title, a localized status and a view button
 * that opens the entry through ChatToolEntrySystem. Init has to run before clicks do anything,
 * because it adds the button handler; it removes the handler first, so calling it again is
 * harmless, and OnDestroy removes it. SetItemData stores the entry id that the click handler later
 * uses, sets the labels and enables the button only for actionable statuses.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// 聊天流里的确认条目。
    /// </summary>
    public sealed class ChatConfirmItem : MonoBehaviour
    {
        [SerializeField] private TMP_Text mTmpTitle;
        [SerializeField] private TMP_Text mTmpStatus;
        [SerializeField] private Button mBtnView;
        [SerializeField] private TMP_Text mTmpButton;

        private string mEntryId = string.Empty;

        public void Init()
        {
            BindEvents();
        }

        private void OnDestroy()
        {
            UnbindEvents();
        }

        public void SetItemData(ChatConfirmEntryData data, int index)
        {
            // Null data leaves an empty id, which turns clicks into no-ops.
            mEntryId = data?.EntryId ?? string.Empty;

            if (mTmpTitle != null)
                mTmpTitle.text = data?.Title ?? string.Empty;

            string statusText = BuildStatusText(data?.Status ?? string.Empty);
            if (mTmpStatus != null)
            {
                mTmpStatus.text = statusText;
                // A blank status, such as the one produced for "pending", hides the status label.
                mTmpStatus.gameObject.SetActive(!string.IsNullOrWhiteSpace(mTmpStatus.text));
            }

            if (mTmpButton != null)
            {
                // Button label: the status text when there is no status label and the status is
                // not blank, otherwise the data's ButtonText, otherwise the localized
                // "common.view".
                mTmpButton.text = mTmpStatus == null && !string.IsNullOrWhiteSpace(statusText)
                    ? statusText
                    : data != null && !string.IsNullOrWhiteSpace(data.ButtonText)
                        ? data.ButtonText
                        : LanKit.GetLan("common.view");
            }

            if (mBtnView != null)
                mBtnView.interactable = data != null && ChatToolEntryStatus.IsActionable(data.Status);

            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
        }

        private void HandleViewClicked()
        {
            if (string.IsNullOrWhiteSpace(mEntryId))
                return;

            var system = GameApp.Interface.GetSystem<ChatToolEntrySystem>();
            // The system lookup may return null, in which case the click does nothing.
            system?.OpenEntry(mEntryId);
        }

        private void BindEvents()
        {
            if (mBtnView == null)
                return;
            mBtnView.onClick.RemoveListener(HandleViewClicked);
            mBtnView.onClick.AddListener(HandleViewClicked);
        }

        private void UnbindEvents()
        {
            if (mBtnView != null)
                mBtnView.onClick.RemoveListener(HandleViewClicked);
        }

        private static string BuildStatusText(string status)
        {
            // Matching ignores case; blank and "pending" give an empty string, each known status
            // maps to its localized text, and any other value is returned unchanged, for example
            // "Failed" shows as "Failed".
            if (string.IsNullOrWhiteSpace(status) || string.Equals(status, "pending", System.StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            if (string.Equals(status, "confirmed", System.StringComparison.OrdinalIgnoreCase))
                return LanKit.GetLan("chat.confirmed");
            if (string.Equals(status, "cancelled", System.StringComparison.OrdinalIgnoreCase))
                return LanKit.GetLan("payment.cancelledShort");
            if (string.Equals(status, "expired", System.StringComparison.OrdinalIgnoreCase))
                return LanKit.GetLan("common.expired");
            if (string.Equals(status, "invalid", System.StringComparison.OrdinalIgnoreCase))
                return LanKit.GetLan("chat.invalid");
            return status;
        }
    }
}
