/*
 * A collection grid card for wallpapers and souvenirs. Bind fills localized texts, loads the
 * preview through a remote image binder made on first bind, sets selection and the red dot, and
 * computes the download button. LateUpdate shrinks texts to fit and sizes the type badge each
 * frame. Download-state, applied and current-wallpaper events registered in Awake re-run
 * RefreshDownload until OnBeforeDestroy unregisters them, and disabling clears the image, motions
 * and bound item.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

namespace QFramework.Example
{
    public class UICollectionCard : UIElement
    {
        private readonly BusinessTextBindings mBusinessTexts = new BusinessTextBindings();
        [SerializeField] float mTypeMaxWidth = 160;
        /// <summary>
        /// Each text's font size when first seen, used by FitCardText as a ceiling so a fitted size
        /// can shrink and grow back but never exceed it.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<TMP_Text, float> mCardTextSizes = new System.Collections.Generic.Dictionary<TMP_Text, float>();

        private CollectionPreviewItem mItem;
        private System.Action<CollectionPreviewItem> mOnClick;
        private RemoteImageBinder mImageBinder;
        [SerializeField] GameObject mRedDot;
        [SerializeField] RectTransform mTypeBackground;
        [SerializeField] Image mPreviewImage;
        [SerializeField] Image mDownloadIcon;
        [SerializeField] Sprite mDownloadSprite;
        [SerializeField] Sprite mDownloadingSprite;
        [SerializeField] Sprite mAppliedSprite;
        [SerializeField] GameObject mDownloadingGlyph;
        [SerializeField] ObviTroInteractionMotion mCardMotion;
        [SerializeField] ObviTroInteractionMotion mDownloadMotion;
        [SerializeField] ObviTroVisibilityMotion mSelectionMotion;
        [SerializeField] ButtonClickGuard mDownloadGuard;
        IUnRegister mDownloadRegistration;
        IUnRegister mAppliedRegistration;
        IUnRegister mCurrentRegistration;

        [SerializeField] public UnityEngine.UI.Button BtnCard;
        [SerializeField] public Image ImgSelected;
        [SerializeField] public TextMeshProUGUI TmpName;
        [SerializeField] public TextMeshProUGUI TmpDate;
        [SerializeField] public TextMeshProUGUI TmpLocation;
        [SerializeField] public TextMeshProUGUI TmpType;
        [SerializeField] public Button BtnDownload;

        void OnEnable()
        {
            mBusinessTexts.Enable();
        }

        /// <summary>
        /// Clearing mItem makes the next Bind treat any item as new and turns event-driven
        /// RefreshDownload calls into no-ops while disabled.
        /// </summary>
        void OnDisable()
        {
            mBusinessTexts.Disable();
            mImageBinder?.Clear();
            mCardMotion.ResetState();
            mDownloadMotion.ResetState();
            mSelectionMotion.CancelAndRestore();
            mItem = null;
            mOnClick = null;
        }

        void LateUpdate()
        {
            FitCardText(TmpName);
            FitCardText(TmpLocation);
            FitCardText(TmpDate);

            if (mTypeBackground == null || TmpType == null)
            {
                return;
            }

            // Badge width is the preferred text width plus 16 of padding, clamped between 62 (less
            // on a narrow card) and the smaller of mTypeMaxWidth and card width minus 8. Example:
            // on a 300-wide card, text 40 wide gives 56, raised to 62; text 200 wide gives 216,
            // capped to 160.
            var maxWidth = Mathf.Max(1f, Mathf.Min(mTypeMaxWidth, ((RectTransform)BtnCard.transform).rect.width - 8));
            var width = Mathf.Clamp(TmpType.GetPreferredValues(TmpType.text, Mathf.Infinity, Mathf.Infinity).x + 16, Mathf.Min(62, maxWidth), maxWidth);
            TmpType.enableAutoSizing = false;
            TmpType.enableWordWrapping = true;
            TmpType.overflowMode = TextOverflowModes.Overflow;
            // Height wraps the text within width minus the 16 padding, plus 4, and is at least 23.
            var height = Mathf.Max(23, TmpType.GetPreferredValues(TmpType.text, Mathf.Max(1, width - 16), Mathf.Infinity).y + 4);
            mTypeBackground.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            mTypeBackground.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            TmpType.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width - 16);
            TmpType.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        /// <summary>
        /// Picks the size whose line height fills the rect: size = available height × pointSize /
        /// face height, where face height is ascent minus descent times scale. Example: a 30-high
        /// rect with no margins gives 29 available; pointSize 90 and face height 120 give 21.75,
        /// then capped at the stored maximum. The text is then forced to one line with an ellipsis.
        /// </summary>
        void FitCardText(TMP_Text text)
        {
            if (text == null || text.font == null)
            {
                return;
            }
            // Typography is applied before the first size is recorded, so the stored maximum is
            // the size after it.
            UiDesignMetrics.ApplyTypography(text);
            if (!mCardTextSizes.TryGetValue(text, out var maximumSize))
            {
                maximumSize = text.fontSize;
                mCardTextSizes.Add(text, maximumSize);
            }
            var face = text.font.faceInfo;
            var faceHeight = (face.ascentLine - face.descentLine) * face.scale;
            if (faceHeight <= 0 || face.pointSize <= 0)
            {
                return;
            }
            var availableHeight = text.rectTransform.rect.height - text.margin.y - text.margin.w - 1;
            var fittedSize = availableHeight * face.pointSize / faceHeight;
            // A rect shorter than its margins gives a non-positive fit, and the current size is
            // kept.
            if (fittedSize > 0)
            {
                text.fontSize = Mathf.Min(maximumSize, fittedSize);
            }
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
        }

        void Awake()
        {
            BtnCard.onClick.AddListener(OnClick);
            mDownloadGuard.OnGuardedClick.AddListener(OnDownload);
            mDownloadRegistration = GameApp.Interface.RegisterEvent<WallpaperDownloadStateChangedEvent>(_ => RefreshDownload());
            mAppliedRegistration = GameApp.Interface.RegisterEvent<WallpaperAppliedEvent>(_ => RefreshDownload());
            mCurrentRegistration = GameApp.Interface.GetModel<WallpaperLibraryModel>().CurrentWallpaperId.Register(_ => RefreshDownload());
        }

        public void Bind(CollectionPreviewItem item, bool selected, Action<CollectionPreviewItem> onClick)
        {
            // A new Id or a switch between wallpaper and souvenir counts as a new resource: the
            // old image is cleared, motions and the download guard reset, and selection applied
            // without animation.
            var resourceChanged = mItem == null || mItem.Id != item.Id || mItem.IsWallpaper != item.IsWallpaper;
            if (resourceChanged)
            {
                mImageBinder?.Clear();
                mCardMotion.ResetState(selected);
                mDownloadMotion.ResetState();
                mDownloadGuard.Release();
            }
            mItem = item;
            mOnClick = onClick;
            // The quantity suffix shows only for souvenirs with more than one, e.g. " × 3".
            mBusinessTexts.Bind(TmpName, item.NameId, item.Name, null, item.IsWallpaper || item.Quantity <= 1 ? null : $" × {item.Quantity}");
            mBusinessTexts.Bind(TmpDate, null, item.ObtainedDate, null, null, item.ObtainedDate == null,
                "common.unknownDate");
            mBusinessTexts.Bind(TmpLocation, item.ObtainedLocationId, item.ObtainedLocation, null, null,
                string.IsNullOrEmpty(item.ObtainedLocationId) && string.IsNullOrWhiteSpace(item.ObtainedLocation),
                "common.unknownLocation");
            mBusinessTexts.BindComputed(TmpType, _ => item.IsWallpaper ? LanKit.GetLan("nav.wallpaper") : LanKit.GetLan("collection.souvenir"));
            // Starting visibility only; for wallpapers RefreshDownload at the end of Bind sets the
            // final button state.
            BtnDownload.gameObject.SetActive(item.IsWallpaper);
            BtnDownload.interactable = item.IsWallpaper && item.Wallpaper != null;
            // The binder is set up once per card: an existing RemoteImageBinder on the preview is
            // reused or one is added, and the sprite already on the image becomes its placeholder.
            if (mImageBinder == null && mPreviewImage != null)
            {
                var target = mPreviewImage;
                var designSprite = target.sprite;
                mImageBinder = target.GetComponent<RemoteImageBinder>()
                    ?? target.gameObject.AddComponent<RemoteImageBinder>();
                mImageBinder.SetPlaceholderSprites(designSprite);
                mImageBinder.SetTargetImage(target);
            }
            mImageBinder?.SetImage(item.Icon);
            mRedDot.SetActive(!string.IsNullOrEmpty(item.RedDotId));
            SetSelected(selected, resourceChanged);
            RefreshDownload();
        }

        /// <summary>
        /// Applied wins over downloading: an applied wallpaper shows the applied sprite, no
        /// downloading glyph and a non-interactive button. The button is hidden only when
        /// downloaded and not applied; queued or downloading shows the downloading sprite and
        /// disables the button until the download ends.
        /// </summary>
        void RefreshDownload()
        {
            if (mItem == null || !mItem.IsWallpaper || mDownloadIcon == null)
            {
                return;
            }
            var status = GameApp.Interface.GetSystem<WallpaperDownloadSystem>().GetDownloadStatus(mItem.Wallpaper);
            var active = status == WallpaperDownloadStatus.Queued || status == WallpaperDownloadStatus.Downloading;
            var isApplied = GameApp.Interface.GetModel<WallpaperLibraryModel>().CurrentWallpaperId.Value == mItem.Id;
            mDownloadingGlyph.SetActive(active && !isApplied);
            mDownloadIcon.sprite = isApplied ? mAppliedSprite : active ? mDownloadingSprite : mDownloadSprite;
            BtnDownload.gameObject.SetActive(isApplied || status != WallpaperDownloadStatus.Downloaded);
            BtnDownload.interactable = mItem.Wallpaper != null && !active && !isApplied;
        }

        /// <summary>
        /// Immediate selection snaps the highlight, which Bind uses for a new resource so a reused
        /// card doesn't animate from the previous item's state.
        /// </summary>
        public void SetSelected(bool selected, bool immediate = false)
        {
            mCardMotion.SetSelected(selected, immediate);
            if (immediate)
            {
                if (selected) mSelectionMotion.ShowImmediate(); else mSelectionMotion.HideImmediate();
            }
            else
            {
                if (selected) mSelectionMotion.Show(); else mSelectionMotion.Hide();
            }
        }

        public void SetRedDot(bool active)
        {
            if (mRedDot != null)
            {
                mRedDot.SetActive(active);
            }
        }

        void OnClick()
        {
            mOnClick?.Invoke(mItem);
        }

        /// <summary>
        /// Success and failure each show a toast, the failure one appending the error text to a
        /// localized prefix; the null-conditional skips the toast when no HintTopToastSystem is
        /// returned.
        /// </summary>
        void OnDownload()
        {
            if (mItem?.Wallpaper == null)
            {
                return;
            }
            GameApp.Interface.GetSystem<WallpaperDownloadSystem>().EnqueueDownload(mItem.Wallpaper, _ =>
            {
                    GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("wallpaper.downloaded"), 2);
            }, error =>
            {
                    GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("wallpaper.downloadFailedPrefix") + error, 2);
            });
        }

        /// <summary>
        /// Undoes everything Awake set up, so events and clicks no longer reach a destroyed card.
        /// </summary>
        protected override void OnBeforeDestroy()
        {
            BtnCard.onClick.RemoveListener(OnClick);
            mDownloadGuard.OnGuardedClick.RemoveListener(OnDownload);
            mDownloadRegistration?.UnRegister();
            mAppliedRegistration?.UnRegister();
            mCurrentRegistration?.UnRegister();
            mOnClick = null;
            mItem = null;
        }

        public override string ComponentName => "UICollectionCard";

        /// <summary>
        /// Only nulls the public serialized references; OnBeforeDestroy still reads BtnCard, so it
        /// has to run before Clear.
        /// </summary>
        public void Clear()
        {
            BtnCard = null;
            ImgSelected = null;
            TmpName = TmpDate = TmpLocation = TmpType = null;
            BtnDownload = null;
        }
    }
}
