/*
 * Visual-only option state: the highlight is on and the label takes the active color while the
 * option is selected, hovered or focused. Pointer and select events set the flags, and each change
 * calls Refresh.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace QFramework.Example
{
	/// <summary>
	/// 旅行手册的左侧选项只负责视觉反馈，不参与国家/月份的业务数据。
	/// 悬停、焦点和选中状态共用同一个高亮对象。
	/// </summary>
	public sealed class UIPanelTravelHandbookOptionVisual : MonoBehaviour,
		IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
	{
		[SerializeField] private GameObject mHighlight;
		[SerializeField] private TMPro.TMP_Text mLabel;
		[SerializeField] private Color mActiveColor = Color.white;
		[SerializeField] private Color mNormalColor;
		[SerializeField] private bool mSelected;
		private bool mHovered;
		private bool mFocused;

		public void SetSelected(bool selected)
		{
			mSelected = selected;
			Refresh();
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			mHovered = true; Refresh();
		}
		public void OnPointerExit(PointerEventData eventData)
		{
			mHovered = false; Refresh();
		}
		public void OnSelect(BaseEventData eventData)
		{
			mFocused = true; Refresh();
		}
		public void OnDeselect(BaseEventData eventData)
		{
			mFocused = false; Refresh();
		}

		private void OnEnable()
		{ mHovered = mFocused = false; Refresh(); }
		private void OnDisable()
		{ mHovered = mFocused = false; Refresh(); }

		private void Refresh()
		{
			bool active = mSelected || mHovered || mFocused;
			// Null checks let either the highlight or the label be left unassigned.
			if (mHighlight != null) mHighlight.SetActive(active);
			if (mLabel != null) mLabel.color = active ? mActiveColor : mNormalColor;
		}
	}
}
