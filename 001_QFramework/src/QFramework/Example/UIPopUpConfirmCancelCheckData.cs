/*
 * Holds the texts, the initial checkbox state and the bool-taking confirm and cancel callbacks for
 * a confirm/cancel popup with a checkbox. It also carries an optional owner panel and frame to
 * follow.
 */
using System;
using UnityEngine;

namespace QFramework.Example
{
	/// <summary>
	/// 确认取消复选弹框的可选锚点参数。
	/// </summary>
	public class UIPopUpConfirmCancelCheckData : UIPanelData
	{
		public string Message;	// 默认
		public string ConfirmText;	// 默认
		public string CancelText;	// 默认
		public string CheckText;	// 默认
		public bool IsChecked;	// 默认
		public Action<bool> OnConfirm;	// 默认
		public Action<bool> OnCancel;	// 默认

		/// <summary>可选宿主面板；宿主关闭或失效时消息框稳定关闭。</summary>
		public UIPanel OwnerPanel;

		/// <summary>可选宿主区域；不指定时退回使用宿主面板本身。</summary>
		public RectTransform FollowFrame;
		/// <summary>
		/// Every parameter is optional and null strings become empty. OwnerPanel and FollowFrame
		/// are not set here and stay null unless assigned afterwards.
		/// </summary>
		public UIPopUpConfirmCancelCheckData(string message = "", Action<bool> onConfirm = null, Action<bool> onCancel = null,
			bool isChecked = false, string checkText = "", string confirmText = "", string cancelText = "")	// 声明方法
		{
			Message = message ?? string.Empty;	// 获取或设置属性值
			ConfirmText = confirmText ?? string.Empty;	// 获取或设置属性值
			CancelText = cancelText ?? string.Empty; // 获取或设置属性值
            CheckText = checkText ?? string.Empty;	// 获取或设置属性值
			IsChecked = isChecked;	// 获取或设置属性值
			OnConfirm = onConfirm;	// 赋值
			OnCancel = onCancel;	// 赋值
		}
	}
}
