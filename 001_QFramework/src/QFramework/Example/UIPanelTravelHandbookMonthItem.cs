/*
 * One entry of the month picker. Bind fills in the two-digit number (3 becomes "03"), acronym,
 * description, connector lines and selection, and stores a callback that a click invokes with this
 * month.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace QFramework.Example
{
	/// <summary>月份选择中的单个月份条目。</summary>
	public sealed class UIPanelTravelHandbookMonthItem : MonoBehaviour
	{
		[SerializeField] private TMP_Text mNumber;
		[SerializeField] private TMP_Text mAcronym;
		[SerializeField] private TMP_Text mDescription;
		[SerializeField] private GameObject mSelection;
		[SerializeField] private GameObject mFlower;
		[SerializeField] private GameObject mDot;
		[SerializeField] private GameObject mLineBefore;
		[SerializeField] private GameObject mLineAfter;
		[SerializeField] private Button mButton;
		[SerializeField] private ObviTroInteractionMotion mInteractionMotion;
		private int mMonth;
		private Action<int> mSelected;

		private void Awake() => mButton.onClick.AddListener(OnClicked);
		private void OnDestroy()
		{
			mButton.onClick.RemoveListener(OnClicked);
			// Dropping the callback releases whatever the owner passed in.
			mSelected = null;
		}
		private void OnClicked() => mSelected?.Invoke(mMonth);

		public void Bind(int month, string acronym, string description, bool selected, Action<int> clicked)
		{
			// Resets the interaction motion so a reused item does not keep a pressed or hovered
			// look.
			mInteractionMotion.ResetState(false);
			mMonth = month; mSelected = clicked;
			mNumber.text = month.ToString("00"); mAcronym.text = acronym; mDescription.text = description;
			// January hides the line before it and December the line after it, so the timeline
			// stops at both ends.
			mLineBefore.SetActive(month > 1); mLineAfter.SetActive(month < 12);
			SetSelected(selected);
		}
		public void SetSelected(bool selected)
		{
			mSelection.SetActive(selected); mFlower.SetActive(selected); mDot.SetActive(!selected);
		}
		public void SetDescription(string description) => mDescription.text = description;
	}
}
