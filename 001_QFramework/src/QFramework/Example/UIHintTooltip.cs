/*
 * Wraps a TooltipView in a UI panel. Initialization activates the view's object but leaves the
 * view hidden, and hiding or closing the panel cancels the view.
 */
using UnityEngine;
using TDPet.Client;

namespace QFramework.Example
{
    public class UIHintTooltipData : UIPanelData
    {
    }

    public class UIHintTooltip : UIPanel, IBackdropCaptureExcluded
    {
        public const string Name = "UIHintTooltip";

        [SerializeField] public TooltipView View;

        private UIHintTooltipData mPrivateData;

        protected override void OnInit(IUIData uiData = null)
        {
            // Missing or foreign data is replaced with an empty instance, and the setter writes it
            // to both the base mUIData field and the local field.
            mData = uiData as UIHintTooltipData ?? new UIHintTooltipData();
            View.gameObject.SetActive(true);
            View.Hide();
        }

        protected override void OnHide()
            => View.Cancel();

        protected override void OnClose()
            => View.Cancel();

        protected override void ClearUIComponents()
        {
            View = null;
            mData = null;
        }

        public UIHintTooltipData Data => mData;

        private UIHintTooltipData mData
        {
            // Never returns null, so a read after ClearUIComponents creates a fresh empty
            // instance.
            get => mPrivateData ??= new UIHintTooltipData();
            set
            {
                mUIData = value;
                mPrivateData = value;
            }
        }
    }
}
