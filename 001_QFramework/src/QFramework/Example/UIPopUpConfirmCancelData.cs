using System;
using UnityEngine;

namespace QFramework.Example
{
    /// <summary>
    /// 确认取消框的可选管理型锚点参数。
    /// </summary>
    public class UIPopUpConfirmCancelData : UIPanelData
    {
        // 默认 `Message` 。
        public string Message;

        // 默认 `SubMessage` 。
        public string SubMessage;

        // 默认 `ConfirmText` 。
        public string ConfirmText;

        // 默认 `CancelText` 。
        public string CancelText;

        // 默认 `OnConfirm` 。
        public Action OnConfirm;

        // 默认 `OnCancel` 。
        public Action OnCancel;

        // 默认 `KeepOpenOnConfirm` 。
        public bool KeepOpenOnConfirm;

        // 默认 `KeepOpenOnCancel` 。
        public bool KeepOpenOnCancel;
        /// <summary>消息框被拥有者关闭时触发；与确认、取消互斥。</summary>
        public Action OnDismissed;

        /// <summary>可选宿主面板；宿主关闭或失效时消息框稳定关闭。</summary>
        public UIPanel OwnerPanel;

        /// <summary>可选宿主区域；不指定时退回使用宿主面板本身。</summary>
        public RectTransform FollowFrame;
        /// <summary>
        /// 构造 `UIPopUpConfirmCancelData` 。
        /// </summary>
        public UIPopUpConfirmCancelData(string message = "", Action onConfirm = null, Action onCancel = null, string subMessage = "", string confirmText = "", string cancelText = "")  // 声明方法 `UIPopUpConfirmCancelData` 。
        {
            // Null strings become empty so the view can test with IsNullOrEmpty and fall back to
            // localized defaults.
            Message = message ?? string.Empty;  // 赋值 `Message` 。
            SubMessage = subMessage ?? string.Empty;  // 赋值 `SubMessage` 。
            ConfirmText = confirmText ?? string.Empty;  // 赋值 `ConfirmText` 。
            CancelText = cancelText ?? string.Empty;  // 赋值 `CancelText` 。
            OnConfirm = onConfirm;  // 赋值 `OnConfirm` 。
            OnCancel = onCancel;  // 赋值 `OnCancel` 。
        }
    }
}
