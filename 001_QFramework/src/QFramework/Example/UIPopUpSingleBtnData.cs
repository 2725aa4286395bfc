/*
 * Options for the single-button popup: the message, the button text, confirm and dismiss
 * callbacks, and the owner panel and frame it follows.
 */
using System;
using UnityEngine;

namespace QFramework.Example
{
	public class UIPopUpSingleBtnData : UIPanelData
	{
		public string Message;
		public string ConfirmText;
		public Action OnConfirm;
		/// <summary>
		/// When true, confirming runs OnConfirm without closing the popup.
		/// </summary>
		public bool KeepOpenOnConfirm;
		public Action OnDismissed;
		public UIPanel OwnerPanel;
		public RectTransform FollowFrame;

		public UIPopUpSingleBtnData(string message = "", Action onConfirm = null, string confirmText = "")
		{
			// Null arguments become empty strings, and an empty ConfirmText makes the popup show
			// the localized default label.
			Message = message ?? string.Empty;
			ConfirmText = confirmText ?? string.Empty;
			OnConfirm = onConfirm;
		}
	}
}
