/*
 * Shows a travel loading or failure message with an optional retry button, and raises
 * RetryRequested when retry is clicked. Text shown through ShowLocal remembers its language id, so
 * a LanguageDisplayChangedEvent, subscribed only while enabled, re-reads that text in the new
 * language. Clear hides the whole object.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public sealed class UITravelLoadStatus : MonoBehaviour
    {
        [SerializeField] private TMP_Text mMessage;
        [SerializeField] private Button mRetry;
        public event Action RetryRequested;
        private string mLanguageId;
        private IUnRegister mLanguageRegistration;

        private void OnEnable()
        {
            mLanguageRegistration = Architecture<GameApp>.Interface
                .RegisterEvent<LanguageDisplayChangedEvent>(_ => RefreshLanguage());
            // The text is refreshed on enable as well, because the language may have changed while
            // the object was disabled and no event was received.
            RefreshLanguage();
        }
        private void OnDisable()
        {
            mLanguageRegistration?.UnRegister();
            mLanguageRegistration = null;
        }
        private void RefreshLanguage()
        {
            if (!string.IsNullOrEmpty(mLanguageId)) mMessage.text = LanKit.GetLan(mLanguageId);
        }
        private void Awake() => mRetry.onClick.AddListener(Retry);
        private void OnDestroy() => mRetry.onClick.RemoveListener(Retry);
        private void Retry() => RetryRequested?.Invoke();
        /// <summary>
        /// hasContent selects the refresh wording instead of the first-load wording. Only the
        /// failure case shows retry.
        /// </summary>
        public void Loading(bool hasContent) => ShowLocal(hasContent ? "travel.refreshing" : "travel.loading", false);
        public void Failed(bool hasContent) => ShowLocal(hasContent ? "travel.refreshFailed" : "travel.loadFailed", true);
        public void Clear() => gameObject.SetActive(false);
        public void Show(string message, bool retry)
        {
            // Clearing the id keeps raw messages from being overwritten when the language changes.
            mLanguageId = null;
            mMessage.text = message;
            mRetry.gameObject.SetActive(retry);
            gameObject.SetActive(true);
        }
        public void ShowLocal(string id, bool retry)
        {
            Show(LanKit.GetLan(id), retry);
            // The id is assigned after Show, because Show clears it.
            mLanguageId = id;
        }
    }
}
