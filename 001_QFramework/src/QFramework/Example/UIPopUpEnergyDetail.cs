/*
 * Shows an energy breakdown popup that follows the notification frame captured on open and
 * refreshes its labels on each EnergyChangedEvent. OnOpen binds the frame and registers for the
 * event. OnShow starts the blur backdrop and a coroutine that reveals the content once the
 * backdrop is ready, and OnHide and OnClose stop the backdrop. Close, Supply and Escape all go
 * through RequestClose, which plays the hide motion and closes when it ends; losing the frame
 * closes the popup at once.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public class UIPopUpEnergyDetailData : UIPanelData { }

    public class UIPopUpEnergyDetail : UIPanel, IController
    {
        [SerializeField]
        private UIBackdropBlurHost Backdrop;
        [SerializeField]
        private ObviTroVisibilityMotion mPresentation;

        private IUnRegister mEnergyChanged;
        private UIPopupFrameFollow mFrame;
        private Coroutine mShowPresentation;
        /// <summary>
        /// Set by RequestClose and reset in OnShow. It blocks repeated close requests and a late
        /// reveal.
        /// </summary>
        private bool mIsClosing;

        protected override void OnInit(IUIData uiData = null)
        {
            // Only the backdrop frame root is followed here; the other two arguments are null.
            mFrame = new UIPopupFrameFollow(BackdropFrameRoot, null, null);
            BtnClose.onClick.AddListener(RequestClose);
            BtnSupply.onClick.AddListener(RequestClose);
        }

        protected override void OnOpen(IUIData uiData = null)
        {
            mData = uiData as UIPopUpEnergyDetailData ?? new UIPopUpEnergyDetailData();
            mFrame.Bind(null, UIPopupFrameFollow.CaptureNotificationFrame());
            // Any registration from an earlier open is dropped first, so a reopen does not refresh
            // twice per event.
            mEnergyChanged?.UnRegister();
            mEnergyChanged = this.RegisterEvent<EnergyChangedEvent>(_ => RefreshEnergy());
            RefreshEnergy();
        }

        protected override void OnShow()
        {
            transform.SetAsLastSibling();
            StopPresentation();
            mIsClosing = false;
            BtnClose.interactable = BtnSupply.interactable = true;
            mPresentation.HideImmediate();
            Backdrop.BeginBackdrop();
            mShowPresentation = StartCoroutine(ShowPresentation());
        }

        protected override void OnHide()
        {
            StopPresentation();
            Backdrop.StopBackdrop();
        }

        protected override void OnClose()
        {
            mEnergyChanged?.UnRegister();
            mEnergyChanged = null;
            BtnClose.onClick.RemoveListener(RequestClose);
            BtnSupply.onClick.RemoveListener(RequestClose);
            Backdrop.StopBackdrop();
        }

        private void Update()
        {
            // Nothing runs until OnInit has created mFrame.
            if (mFrame == null)
            {
                return;
            }
            if (!mFrame.IsValid)
            {
                // A lost frame closes the popup at once, without the hide motion.
                CloseSelf();
                return;
            }
            mFrame.Sync();
            // Escape works only when this popup is its parent's last child. Unlike the confirm
            // popup, a later sibling blocks it even when inactive.
            if (NativeUIInput.For(this).GetKeyDown(KeyCode.Escape)
                && transform.GetSiblingIndex() == transform.parent.childCount - 1)
            {
                RequestClose();
            }
        }

        private IEnumerator ShowPresentation()
        {
            yield return null;
            while (Backdrop.IsPreparingBackdrop)
            {
                yield return null;
            }
            mShowPresentation = null;
            if (!mIsClosing && mFrame.IsValid)
            {
                mPresentation.ShowWhenReady();
            }
        }

        private void RequestClose()
        {
            if (mIsClosing)
            {
                return;
            }
            mIsClosing = true;
            BtnClose.interactable = BtnSupply.interactable = false;
            if (mShowPresentation != null)
            {
                StopCoroutine(mShowPresentation);
            }
            mShowPresentation = null;
            // CloseSelf runs as the hide callback, so the panel stays open until the motion ends.
            mPresentation.Hide(CloseSelf);
        }

        private void StopPresentation()
        {
            if (mShowPresentation != null)
            {
                StopCoroutine(mShowPresentation);
            }
            mShowPresentation = null;
            mPresentation.CancelAndRestore();
        }

        private void RefreshEnergy()
        {
            var energy = this.GetModel<EnergyModel>();
            TmpTotal.text = EnergyCurrencyDefine.FormatEnergyRaw(energy.EnergyRaw.Value);
            TmpNatural.text = EnergyCurrencyDefine.FormatEnergyRaw(energy.NaturalEnergyRaw.Value);
            TmpMonthly.text = EnergyCurrencyDefine.FormatEnergyRaw(energy.MonthlyEnergyRaw.Value);
            TmpPaid.text = EnergyCurrencyDefine.FormatEnergyRaw(energy.BatteryEnergyRaw.Value);
            // Natural energy is shown against a fixed cap of 600 raw units. For example, 300 raw
            // shows 300 / 600 and a fill of 0.5, and anything above 600 clamps the fill to 1.
            TmpProgress.text = TmpNatural.text + " / " + EnergyCurrencyDefine.FormatEnergyRaw(600L);
            ImgFill.fillAmount = Mathf.Clamp01(energy.NaturalEnergyRaw.Value / 600f);
        }

        /// <summary>
        /// Supplies the architecture that this.GetModel and this.RegisterEvent resolve against.
        /// </summary>
        public IArchitecture GetArchitecture() => GameApp.Interface;

        public UIPopUpEnergyDetailData Data => mData;

        protected override void ClearUIComponents()
        {
            BackdropFrameRoot = null;
            BtnClose = null;
            BtnSupply = null;
            ImgFill = null;
            TmpTotal = null;
            TmpNatural = null;
            TmpMonthly = null;
            TmpPaid = null;
            TmpProgress = null;
            mData = null;
        }

        [SerializeField] public RectTransform BackdropFrameRoot;
        [SerializeField] public Button BtnClose;
        [SerializeField] public Button BtnSupply;
        [SerializeField] public Image ImgFill;
        [SerializeField] public TextMeshProUGUI TmpTotal;
        [SerializeField] public TextMeshProUGUI TmpNatural;
        [SerializeField] public TextMeshProUGUI TmpMonthly;
        [SerializeField] public TextMeshProUGUI TmpPaid;
        [SerializeField] public TextMeshProUGUI TmpProgress;
        public const string Name = "UIPopUpEnergyDetail";
        UIPopUpEnergyDetailData mData;
    }
}
