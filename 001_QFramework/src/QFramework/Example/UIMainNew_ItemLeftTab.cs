/*
 * A tab button in a left-hand column that opens one main-UI panel. Initialize stores the panel
 * type and click callback, binds the title text, builds the bilingual title/subtitle layout once,
 * loads the icon sprite and wires the button, so a click reports the stored panel type back to the
 * owner. OnEnable and OnDisable toggle the text bindings and a language-change subscription that
 * re-applies the layout. OnBeforeDestroy removes the button listener and returns the icon loader
 * to its cache.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace QFramework.Example
{
    using QFramework;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;
    using System;
    
	// Generate Id:5ab1e00e-a96f-4c08-b0aa-a679c616e5ab
	public class UIMainNew_ItemLeftTab : UIElement
	{
        /// <summary>
        /// Created in Initialize only when both labels exist; until then RefreshBilingualLayout
        /// returns without touching the labels.
        /// </summary>
        private BilingualLabelLayout mBilingualLayout;
        /// <summary>
        /// The title's vertical alignment from before the layout was built, restored for every
        /// language except English.
        /// </summary>
        private VerticalAlignmentOptions mAuthoredTitleAlignment;
        private IUnRegister mLanguageSubscription;

        [SerializeField]
        private ObviTroInteractionMotion mInteractionMotion;
        private readonly BusinessTextBindings mTexts = new();
        
		[SerializeField] private GameObject mRedDot;
		[SerializeField] public Image ImgSelect;
		[SerializeField] public Image ImgTabIcon;
		[SerializeField] public TextMeshProUGUI TmpTabName;
		[SerializeField] public TextMeshProUGUI TmpSmallName;
		[SerializeField] public Button BtnTab;

        void OnEnable()
        {
            mTexts.Enable();
            // Kept so OnDisable can unregister it; the immediate refresh applies any language
            // change made while the tab was disabled.
            mLanguageSubscription = GameApp.Interface.RegisterEvent<LanguageDisplayChangedEvent>(_ => RefreshBilingualLayout());
            RefreshBilingualLayout();
        }

        void OnDisable()
        {
            mTexts.Disable();
            mLanguageSubscription?.UnRegister();
            mLanguageSubscription = null;
        }

        private void RefreshBilingualLayout()
        {
            if (mBilingualLayout == null)
            {
                return;
            }

            var languageType = GameApp.Interface.GetModel<SettingModel>().CurrentLanguage.Value;
            mBilingualLayout.Apply(languageType);
            // English pins the title to the bottom; any other language gets back the alignment
            // captured in Initialize.
            TmpTabName.verticalAlignment = languageType == LanguageType.English
                ? VerticalAlignmentOptions.Bottom
                : mAuthoredTitleAlignment;
        }
        
        public UIMainNewPanelType PanelType => mPanelType;

        private ResLoader mIconResLoader;
        private Action<UIMainNewPanelType> mClickCallback;
        private UIMainNewPanelType mPanelType;

        private void Awake()
        {
            mInteractionMotion.ResetState(false);
        }

        /// <summary>
        /// 使用已完成校验的页签内容初始化。
        /// </summary>
        public void Initialize(UIMainNewTabData data, Action<UIMainNewPanelType> clickCallback)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            mPanelType = data.PanelType;
            mClickCallback = clickCallback;

            if (TmpTabName != null)
            {
                // The lambda captures data, so the binding reads data.DisplayName whenever it
                // evaluates.
                mTexts.BindComputed(TmpTabName, _ => data.DisplayName, false);
            }

            if (TmpSmallName != null)
            {
                TmpSmallName.text = data.SmallName;
                TmpSmallName.characterSpacing = 0f;
                TmpSmallName.enableWordWrapping = false;

                // The null check keeps the first layout and the first captured alignment on
                // re-initialization; capturing again could store the Bottom value already set for
                // English.
                if (TmpTabName != null && mBilingualLayout == null)
                {
                    mAuthoredTitleAlignment = TmpTabName.verticalAlignment;
                    mBilingualLayout = new BilingualLabelLayout(
                        TmpTabName,
                        TmpSmallName,
                        fitTitleWidth: true,
                        widthOwner: BtnTab != null ? BtnTab.transform as RectTransform : null);
                }

                RefreshBilingualLayout();
            }

            ApplyIcon(data);

            if (BtnTab != null)
            {
                // Removing before adding leaves exactly one listener however many times Initialize
                // runs.
                BtnTab.onClick.RemoveListener(OnTabButtonClicked);
                BtnTab.onClick.AddListener(OnTabButtonClicked);
            }

            mInteractionMotion.ResetState(false);
        }
        
        public void SetSelected(bool selected)
        {
            mInteractionMotion.SetSelected(selected, false);
        }

        public void SetRedDot(bool active)
        {
            mRedDot.SetActive(active);
        }

        /// <summary>
        /// 在框架回收前移除按钮监听，避免重复初始化时叠加监听。
        /// </summary>
        protected override void OnBeforeDestroy()
        {
            if (BtnTab != null)
            {
                BtnTab.onClick.RemoveListener(OnTabButtonClicked);
            }

            mClickCallback = null;
            ReleaseIconLoader();
        }

        private void OnTabButtonClicked()
        {
            mClickCallback?.Invoke(mPanelType);
        }

        /// <summary>
        /// 切换图标前先回收旧的 Loader，重复初始化不会叠加持有。
        /// </summary>
        private void ApplyIcon(UIMainNewTabData data)
        {
            // Runs before the early returns, so a tab that loses its icon or image also gives up
            // its old loader, and at most one loader is held.
            ReleaseIconLoader();

            if (ImgTabIcon == null)
            {
                return;
            }

            ImgTabIcon.gameObject.SetActive(data.HasIconAsset);
            if (!data.HasIconAsset)
            {
                return;
            }

            mIconResLoader = ResLoader.Allocate();
            // A blank or whitespace bundle name loads by asset name alone; otherwise bundle and
            // asset name are both passed.
            var iconSprite = string.IsNullOrWhiteSpace(data.IconBundleName)
                ? mIconResLoader.LoadSync<Sprite>(data.IconAssetName)
                : mIconResLoader.LoadSync<Sprite>(data.IconBundleName, data.IconAssetName);

            if (iconSprite != null)
            {
                ImgTabIcon.sprite = iconSprite;
                // Only the Games tab keeps the sprite's aspect ratio.
                ImgTabIcon.preserveAspect = data.PanelType == UIMainNewPanelType.Games;
                return;
            }

            // A failed load hides the image, while the allocated loader stays held until the next
            // ApplyIcon or OnBeforeDestroy.
            ImgTabIcon.gameObject.SetActive(false);
            Debug.LogWarning($"[UIMainNew] 页签 {data.PanelType} 的图标加载失败：" +
                             $"bundle={data.IconBundleName}, asset={data.IconAssetName}", this);
        }

        private void ReleaseIconLoader()
        {
            mIconResLoader?.Recycle2Cache();
            mIconResLoader = null;
        }

        /// <summary>
        /// Drops the references to the serialized widgets, after which the null-guarded steps in
        /// Initialize and OnBeforeDestroy are skipped.
        /// </summary>
        public void Clear()
        {
            ImgSelect = null;
			ImgTabIcon = null;
			TmpTabName = null;
			TmpSmallName = null;
			BtnTab = null;
		}

		/// <summary>
		/// A fixed name that matches the class name.
		/// </summary>
		public override string ComponentName
		{
			get { return "UIMainNew_ItemLeftTab";}
		}
	}
}
