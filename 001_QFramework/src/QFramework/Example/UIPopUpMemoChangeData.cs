/*
 * Carries one memo-change confirmation into the popup: the confirmation record, its id, a raw
 * payload, display texts, and callbacks for the confirm, cancel and error outcomes.
 */
using System;

namespace QFramework.Example
{
    public class UIPopUpMemoChangeData : UIPanelData
    {
        public MemoChangeConfirmationData Confirmation;
        public string ConfirmationId;
        public string PayloadJson;

        public string Title;
        public string Description;
        public string ConfirmText;
        public string CancelText;

        public Action<MemoConfirmationDecisionResponseData> OnConfirmed;
        public Action<MemoConfirmationDecisionResponseData> OnCancelled;
        public Action<MemoApiError> OnError;

        public UIPopUpMemoChangeData()
        {
        }

        /// <summary>
        /// Sets only the confirmation, its id and the callbacks; Title, the texts and PayloadJson
        /// stay unset.
        /// </summary>
        public UIPopUpMemoChangeData(
            MemoChangeConfirmationData confirmation,
            Action<MemoConfirmationDecisionResponseData> onConfirmed = null,
            Action<MemoConfirmationDecisionResponseData> onCancelled = null,
            Action<MemoApiError> onError = null)
        {
            Confirmation = confirmation;
            // A null confirmation gives an empty id rather than null.
            ConfirmationId = confirmation != null ? confirmation.confirmationId : string.Empty;
            OnConfirmed = onConfirmed;
            OnCancelled = onCancelled;
            OnError = onError;
        }
    }
}
