/*
 * Shows a spinner image that turns in discrete ticks while the panel is visible. A DOTween
 * sequence that loops forever appends one rotation callback and one interval per tick. Showing
 * starts it, hiding stops it, and opening and closing reset the rotation to identity.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;
using QRCoder;
using DG.Tweening;
using I2.Loc;
using UILocalization = global::I2.Loc.Localize;
using UnityEngine.Video;

namespace QFramework.Example
{
	public class UITipsAutoLoggingData : UIPanelData
	{
		public UITipsAutoLoggingData()
		{
		}
		
	}

	public class UITipsAutoLogging : UIPanel
	{
		/// <summary>
		/// Twelve steps of -30 degrees make one full turn, so each loop ends where it began; at
		/// 0.12 s per step a turn takes 1.44 s.
		/// </summary>
		private const int kTickCount = 12;
		private const float kStepAngle = -30f; // 12格顺时针
		private const float kStepInterval = 0.12f;

		private RectTransform mLoggingRect;
		private Sequence mLoggingSequence;

		public const string Name = "UITipsAutoLogging";

		[SerializeField] public Image ImgLogging;

		private UITipsAutoLoggingData mPrivateData = null;
		/// <summary>
		/// 申请时自动构建的空框架，严禁修改！！！
		/// </summary>
		public UITipsAutoLoggingData Data => mData;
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
			mData = uiData as UITipsAutoLoggingData ?? new UITipsAutoLoggingData();
			mLoggingRect = ImgLogging != null ? ImgLogging.rectTransform : null;
		}

		/// <summary>
		/// 请不要在构造函数和 OnInit、OnScreenResolution 内写逻辑，OnOpen 进行数据初始化
		/// </summary>
		/// <param name="uiData"></param>
		protected override void OnOpen(IUIData uiData = null)
		{
			ResetLoggingRotation();
		}

		protected override void OnShow()
		{
			PlayLoggingAnimation();
		}

		protected override void OnHide()
		{
			StopLoggingAnimation();
		}

		protected override void OnClose()
		{
			StopLoggingAnimation();
			ResetLoggingRotation();
		}

		private void PlayLoggingAnimation()
		{
			// The rect is fetched again here in case ImgLogging was not set during OnInit.
			if (mLoggingRect == null && ImgLogging != null)
			{
				mLoggingRect = ImgLogging.rectTransform;
			}

			if (mLoggingRect == null)
			{
				return;
			}

			// Prevents a second sequence from stacking when the panel is shown again while one is
			// still running.
			if (mLoggingSequence != null && mLoggingSequence.IsActive())
			{
				return;
			}

			ResetLoggingRotation();

			mLoggingSequence = DOTween.Sequence()
				.SetUpdate(true)
				.SetLink(gameObject)
				.SetLoops(-1, LoopType.Restart);

			for (int i = 0; i < kTickCount; i++)
			{
				// Rotation is applied by callbacks rather than a tween, so the image jumps between
				// positions instead of turning smoothly.
				mLoggingSequence.AppendCallback(() =>
				{
					mLoggingRect.localEulerAngles += new Vector3(0f, 0f, kStepAngle);
				});

				mLoggingSequence.AppendInterval(kStepInterval);
			}
		}

		private void StopLoggingAnimation()
		{
			if (mLoggingSequence == null)
			{
				return;
			}

			// Killing the sequence leaves the image at its current angle; OnClose resets it
			// afterwards.
			mLoggingSequence.Kill();
			mLoggingSequence = null;
		}

		private void ResetLoggingRotation()
		{
			if (mLoggingRect == null && ImgLogging != null)
			{
				mLoggingRect = ImgLogging.rectTransform;
			}

			if (mLoggingRect == null)
			{
				return;
			}

			mLoggingRect.localRotation = Quaternion.identity;
		}

		protected override void ClearUIComponents()
		{
			ImgLogging = null;
			mData = null;
		}
		
		private UITipsAutoLoggingData mData
		{
			get
			{
				return mPrivateData ?? (mPrivateData = new UITipsAutoLoggingData());
			}
			set
			{
				mUIData = value;
				mPrivateData = value;
			}
		}
	}
}
