/*
 * Shows short toast messages as a stack of at most three rows on a canvas sorted at short.MaxValue
 * that takes no input. Open trims the message and opens the panel on the PopUI level, and each
 * open presents one more row. Rows come from a fixed pool built in OnInit from the Item template
 * and its clones; a new message takes a free row or, when three are shown, recycles the oldest and
 * shifts the rest up. Each row reports when it finishes hiding, and the panel hides itself when
 * none remain. While rows are active, LateUpdate keeps the item root following a target frame and
 * closes the panel if that frame is no longer valid.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
	public class UITipsBayWindowData : UIPanelData
	{
		public string Message;
		public float HoldDurationSeconds;
		public RectTransform TargetFrame;

		public UITipsBayWindowData(
			string message = "",
			float holdDurationSeconds = 2f,
			RectTransform targetFrame = null)
		{
			// A null message becomes empty and a negative hold time is clamped to zero.
			Message = message ?? string.Empty;
			HoldDurationSeconds = Mathf.Max(0f, holdDurationSeconds);
			TargetFrame = targetFrame;
		}
	}

	public class UITipsBayWindow : UIPanel, IBackdropCaptureExcluded
	{
		private const string BundleName = "uitipsbaywindow_prefab";
		private const int MaxVisibleItemCount = 3;
		private const float FirstItemPositionY = -41f;
		private const float ItemSpacing = 69f;
		private const float ItemHoldDuration = 2f;
		private const float ItemHideDuration = 0.5f;
		private const float ItemMoveDuration = 0.2f;
		/// <summary>
		/// short.MaxValue is the top of Canvas.sortingOrder's range.
		/// </summary>
		private const int OverlaySortingOrder = short.MaxValue;
		public const string Name = "UITipsBayWindow";

		/// <summary>
		/// Holds the template plus its clones; mActiveItems is the on-screen subset in slot order,
		/// oldest first.
		/// </summary>
		private readonly List<UITipsBayWindow_Item> mItemPool = new List<UITipsBayWindow_Item>(MaxVisibleItemCount);
		private readonly List<UITipsBayWindow_Item> mActiveItems = new List<UITipsBayWindow_Item>(MaxVisibleItemCount);

		[SerializeField] public Image TransPos;
		[SerializeField] public UITipsBayWindow_Item Item;

		private RectTransform mItemRoot;
		private UITipsBayWindowData mPrivateData = null;
		/// <summary>
		/// 申请时自动构建的空框架，严禁修改！！！
		/// </summary>
		public UITipsBayWindowData Data => mData;
		private UIPopupFrameFollow mFrameFollow;
		private Canvas mOverlayCanvas;
		private CanvasGroup mCanvasGroup;

		public static UITipsBayWindow Open(
			string message,
			float holdDurationSeconds = ItemHoldDuration,
			RectTransform targetFrame = null)
		{
			// A blank message opens nothing and returns the current panel, which may be null.
			if (string.IsNullOrWhiteSpace(message))
			{
				return UIKit.GetPanel<UITipsBayWindow>();
			}

			return UIKit.OpenPanel<UITipsBayWindow>(
				UILevel.PopUI,
				new UITipsBayWindowData(message.Trim(), holdDurationSeconds, targetFrame),
				BundleName,
				Name);
		}

		/// <summary>
		/// 重写该方法时请『务必』保留 base.xxxx()，除非你十分清楚你将要进行什么操作。
		/// </summary>
		/// <param name="uiData"></param>
		/// <summary>
		/// 请不要在构造函数和 OnScreenResolution、OnInit 内写逻辑，OnOpen 进行数据初始化
		/// 此方法会设置一些系统功能，重写后 必须保留 base.OnInit(uiData);
		/// </summary>
		/// <param name="uiData"></param>
		protected override void OnInit(IUIData uiData = null)
		{
			mData = uiData as UITipsBayWindowData ?? new UITipsBayWindowData();
			mItemRoot = TransPos != null ? TransPos.rectTransform : null;
			mFrameFollow = new UIPopupFrameFollow(mItemRoot);
			if (mItemRoot != null)
			{
				mItemRoot.anchorMin = new Vector2(0.5f, 0.5f);
				mItemRoot.anchorMax = new Vector2(0.5f, 0.5f);
				mItemRoot.pivot = new Vector2(0.5f, 0.5f);
			}
			ConfigureOverlay();
			InitializeItemPool();
		}

		/// <summary>
		/// 请不要在构造函数和 OnInit、OnScreenResolution 内写逻辑，OnOpen 进行数据初始化
		/// </summary>
		/// <param name="uiData"></param>
		protected override void OnOpen(IUIData uiData = null)
		{
			UITipsBayWindowData data = uiData as UITipsBayWindowData ?? new UITipsBayWindowData();
			if (data.TargetFrame == null)
			{
				// A missing target frame is replaced by the captured notification frame before
				// comparing.
				data.TargetFrame = UIPopupFrameFollow.CaptureNotificationFrame();
			}
			// Rows are cleared only when the target frame changes; otherwise the new message
			// stacks below those already shown.
			bool targetChanged = mData.TargetFrame != data.TargetFrame;
			mData = data;
			mFrameFollow.Bind(null, mData.TargetFrame);
			if (targetChanged)
			{
				ResetAllItems();
			}
			BringToFront();
			SyncToTargetFrame();
			Present(mData.Message);
		}

		protected override void OnShow()
		{
			BringToFront();
			SyncToTargetFrame();
		}

		private void LateUpdate()
		{
			if (mActiveItems.Count > 0)
			{
				SyncToTargetFrame();
			}
		}

		protected override void OnHide()
		{
			ResetAllItems();
		}

		protected override void OnClose()
		{
			ResetAllItems();
			mItemPool.Clear();
			mItemRoot = null;
			mFrameFollow = null;
			mOverlayCanvas = null;
			mCanvasGroup = null;
		}

		private void Present(string message)
		{
			if (string.IsNullOrWhiteSpace(message) || mItemRoot == null || Item == null)
			{
				return;
			}

			UITipsBayWindow_Item presentedItem;
			// When full, the oldest row in slot 0 is hidden at once, the others slide up one slot,
			// and that row is reused for the new message in the last slot.
			if (mActiveItems.Count >= MaxVisibleItemCount)
			{
				presentedItem = mActiveItems[0];
				mActiveItems.RemoveAt(0);
				presentedItem.HideImmediately();
				MoveActiveItemsToCurrentSlots();
			}
			else
			{
				presentedItem = GetAvailableItem();
			}

			if (presentedItem == null)
			{
				return;
			}

			// The slot equals the count before adding. Example: with two active rows the slot is
			// 2, so y = -41 - 69 * 2 = -179.
			int targetSlot = mActiveItems.Count;
			presentedItem.Present(
				message.Trim(),
				GetSlotPosition(targetSlot),
				mData.HoldDurationSeconds,
				ItemHideDuration,
				OnItemHidden);
			mActiveItems.Add(presentedItem);
			UIAudioService.Play(UIAudioEvent.Toast);
		}

		private void InitializeItemPool()
		{
			mItemPool.Clear();
			mActiveItems.Clear();

			if (Item == null || mItemRoot == null)
			{
				Debug.LogWarning("[UITipsBayWindow] Item template or TransPos is missing.", this);
				return;
			}

			// The template itself is pooled as the first row; clones are parented to the item root
			// with worldPositionStays false.
			Item.Initialize();
			mItemPool.Add(Item);
			for (int index = 1; index < MaxVisibleItemCount; index++)
			{
				UITipsBayWindow_Item clone = Instantiate(Item, mItemRoot, false);
				clone.name = $"Item_{index + 1}";
				clone.Initialize();
				mItemPool.Add(clone);
			}

			for (int index = 0; index < mItemPool.Count; index++)
			{
				mItemPool[index].gameObject.SetActive(false);
			}
		}

		private UITipsBayWindow_Item GetAvailableItem()
		{
			for (int index = 0; index < mItemPool.Count; index++)
			{
				UITipsBayWindow_Item candidate = mItemPool[index];
				if (candidate == null || mActiveItems.Contains(candidate))
				{
					continue;
				}

				return candidate;
			}

			return null;
		}

		private void OnItemHidden(UITipsBayWindow_Item item)
		{
			// Rows not in the active list are ignored.
			if (item == null || !mActiveItems.Remove(item))
			{
				return;
			}

			if (mActiveItems.Count == 0)
			{
				Hide();
				return;
			}

			MoveActiveItemsToCurrentSlots();
		}

		private void MoveActiveItemsToCurrentSlots()
		{
			for (int index = 0; index < mActiveItems.Count; index++)
			{
				mActiveItems[index]?.MoveTo(GetSlotPosition(index), ItemMoveDuration);
			}
		}

		private Vector2 GetSlotPosition(int slotIndex)
		{
			// Rows share the template's x; only y changes per slot.
			float x = Item != null ? ((RectTransform)Item.transform).anchoredPosition.x : 0f;
			return new Vector2(x, FirstItemPositionY - ItemSpacing * slotIndex);
		}

		private void ResetAllItems()
		{
			for (int index = 0; index < mItemPool.Count; index++)
			{
				mItemPool[index]?.HideImmediately();
			}

			mActiveItems.Clear();
		}

		private void SyncToTargetFrame()
		{
			// A target frame that is no longer valid closes the panel instead of syncing.
			if (!mFrameFollow.IsValid)
			{
				CloseSelf();
				return;
			}
			mFrameFollow.Sync();
		}

		private void ConfigureOverlay()
		{
			mOverlayCanvas = GetComponent<Canvas>();
			if (mOverlayCanvas == null)
			{
				mOverlayCanvas = gameObject.AddComponent<Canvas>();
			}
			mOverlayCanvas.overrideSorting = true;
			mOverlayCanvas.sortingOrder = OverlaySortingOrder;

			mCanvasGroup = GetComponent<CanvasGroup>();
			if (mCanvasGroup == null)
			{
				mCanvasGroup = gameObject.AddComponent<CanvasGroup>();
			}
			// Toasts never take clicks or focus, so they do not block the UI beneath.
			mCanvasGroup.interactable = false;
			mCanvasGroup.blocksRaycasts = false;
		}

		private void BringToFront()
		{
			// Moves last among its siblings and restores the overlay sorting on each open and
			// show.
			transform.SetAsLastSibling();
			if (mOverlayCanvas != null)
			{
				mOverlayCanvas.overrideSorting = true;
				mOverlayCanvas.sortingOrder = OverlaySortingOrder;
			}
		}

		protected override void ClearUIComponents()
		{
			TransPos = null;
			Item = null;
			mData = null;
		}
		
		private UITipsBayWindowData mData
		{
			get
			{
				return mPrivateData ?? (mPrivateData = new UITipsBayWindowData());
			}
			set
			{
				mUIData = value;
				mPrivateData = value;
			}
		}
	}
}
