/*
 * Draws one wallpaper cell from a ViewState snapshot that the parent panel pushes, and reports
 * clicks back to the parent as the cell's index. Initialize registers the select and download
 * callbacks. Bind is then called on every redraw: it resets the motions and the click guard only
 * when the wallpaper id or index changes, then toggles the thumbnail, texts, select marker, lock
 * mask and the download/loading buttons. While the progress image is visible, Update polls the
 * stored download handle each frame. OnDisable resets the motions and forgets the wallpaper id, so
 * the next Bind always counts as a new wallpaper.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// 壁纸面板中的普通壁纸项。
    /// </summary>
    public class UIPanelWallpaper_ItemWallpaper : UIElement
    {
        /// <summary>
        /// Pointer-feedback motions for the card, the download button and the loading button. Bind
        /// resets them when the cell is rebound, and hands feedback from one button's motion to the
        /// other when the two buttons swap.
        /// </summary>
        [SerializeField] private ObviTroInteractionMotion mCardMotion;

        [SerializeField] private ObviTroInteractionMotion mDownloadMotion;

        [SerializeField] private ObviTroInteractionMotion mLoadingMotion;

        /// <summary>
        /// Its OnGuardedClick is wired to OnDownloadClicked in Initialize. It is released on
        /// disable and whenever Bind moves the cell to another wallpaper or index.
        /// </summary>
        [SerializeField] private ButtonClickGuard mDownloadGuard;

        /// <summary>
        /// Id of the wallpaper last drawn, compared in Bind to detect a new wallpaper. OnDisable
        /// sets it to null so the next Bind takes the reset path.
        /// </summary>
        private string mWallpaperId;

        /// <summary>
        /// Parent callbacks receive mItemIndex, not the wallpaper, so the parent resolves the index
        /// against its own list.
        /// </summary>
        private Action<int> mOnSelect;

        private Action<int> mOnDownload;

        /// <summary>
        /// Found or added in Awake and aimed at ImgPic. It loads the thumbnail while unlocked and
        /// is cleared when locked or destroyed.
        /// </summary>
        private RemoteImageBinder mThumbnailBinder;

        /// <summary>
        /// Shown only when the wallpaper is both unlocked and current.
        /// </summary>
        [SerializeField] private GameObject mImgLoadFinish;

        /// <summary>
        /// Progress source polled by Update. It holds the state's handle only while IsDownloading
        /// and is null otherwise, so the bar reads 0.
        /// </summary>
        private RemoteImageHandle mDownloadHandle;

        /// <summary>
        /// 已解锁壁纸缩略图。
        /// </summary>
        [SerializeField] public Image ImgPic;

        /// <summary>
        /// 壁纸显示名称。
        /// </summary>
        [SerializeField] public TextMeshProUGUI TmpName;

        /// <summary>
        /// 获得时间文本。
        /// </summary>
        [SerializeField] public TextMeshProUGUI TmpTime;

        /// <summary>
        /// 当前选中提示母图。
        /// </summary>
        [SerializeField] public Image ImgSelect;

        /// <summary>
        /// 下载按钮。
        /// </summary>
        [SerializeField] public Button BtnDownload;

        /// <summary>
        /// 下载进度显示按钮。
        /// </summary>
        [SerializeField] public Button BtnLoading;

        /// <summary>
        /// 下载进度图。
        /// </summary>
        [SerializeField] public Image ImgLoading;

        /// <summary>
        /// 未解锁显示母图。
        /// </summary>
        [SerializeField] public Image ImgNone;

        /// <summary>
        /// 选择壁纸按钮。
        /// </summary>
        [SerializeField] public Button BtnWallpaper;

        /// <summary>
        /// Stays -1 until the first Bind, so a click before then reports -1 to the parent.
        /// </summary>
        private int mItemIndex = -1;

        /// <summary>
        /// Enabled and disabled together with this component. Bind registers the name and time text
        /// producers on it.
        /// </summary>
        private readonly BusinessTextBindings mBusinessTexts = new BusinessTextBindings();

        /// <summary>
        /// 父面板传给 Item 的绘制快照，Item 不持有旧 Data 对象的生命周期。
        /// </summary>
        public struct ViewState
        {
            public bool IsUnlocked;
            public bool IsSelected;
            public bool IsCurrent;
            public bool IsDownloaded;
            public bool IsDownloading;
            public RemoteImageHandle DownloadHandle;
            /// <summary>
            /// When true, all three buttons become non-interactable.
            /// </summary>
            public bool IsBusy;
        }

        private void OnDisable()
        {
            mBusinessTexts.Disable();
            mCardMotion.ResetState();
            mDownloadMotion.ResetState();
            mLoadingMotion.ResetState();
            mDownloadGuard.Release();
            mWallpaperId = null;
        }

        private void OnEnable()
        {
            mBusinessTexts.Enable();
        }

        private void Awake()
        {
            // Reuses a binder already on the object and adds one otherwise, so after Awake
            // mThumbnailBinder is set.
            mThumbnailBinder = GetComponent<RemoteImageBinder>();
            if (mThumbnailBinder == null)
            {
                mThumbnailBinder = gameObject.AddComponent<RemoteImageBinder>();
            }
            mThumbnailBinder.SetTargetImage(ImgPic);

            // 未解锁遮罩不拦截点击。
            if (ImgNone != null)
            {
                ImgNone.raycastTarget = false;
            }
        }

        /// <summary>
        /// 注册选择与下载回调，并绑定按钮监听。
        /// </summary>
        public void Initialize(Action<int> onSelect, Action<int> onDownload)
        {
            mOnSelect = onSelect;
            mOnDownload = onDownload;

            // Each listener is removed before it is added, so calling Initialize again does not
            // stack duplicate handlers.
            BtnWallpaper?.onClick.RemoveListener(OnWallpaperClicked);
            BtnWallpaper?.onClick.AddListener(OnWallpaperClicked);
            mDownloadGuard.OnGuardedClick.RemoveListener(OnDownloadClicked);
            mDownloadGuard.OnGuardedClick.AddListener(OnDownloadClicked);
            // The loading button selects the wallpaper rather than starting another download.
            BtnLoading?.onClick.RemoveListener(OnWallpaperClicked);
            BtnLoading?.onClick.AddListener(OnWallpaperClicked);
        }

        /// <summary>
        /// 用父面板提供的一份稳定状态绘制当前壁纸格，不能直接读取 PanelData 持有的可变业务对象。
        /// </summary>
        public void Bind(int itemIndex, WallpaperLibraryItem wallpaper, RemoteImageAsset thumbnail, ViewState state)
        {
            // Reset happens only when the cell shows a different wallpaper or index. For example,
            // redrawing index 3 with the same id skips it and keeps any running pointer feedback.
            if (mWallpaperId != wallpaper?.WallpaperId || mItemIndex != itemIndex)
            {
                mCardMotion.ResetState(state.IsSelected);
                mDownloadMotion.ResetState();
                mLoadingMotion.ResetState();
                mDownloadGuard.Release();
            }
            mWallpaperId = wallpaper?.WallpaperId;
            mCardMotion.SetSelected(state.IsSelected);
            mItemIndex = itemIndex;

            // 句柄只在下载态绘制；失败/取消/释放后必须主动清空进度残影。
            mDownloadHandle = state.IsDownloading ? state.DownloadHandle : null;
            if (ImgLoading != null)
            {
                // A finished download shows a full bar whatever the handle says. Otherwise
                // progress is clamped to 0..1, and is 0 with no handle.
                ImgLoading.fillAmount = state.IsDownloaded
                    ? 1f
                    : Mathf.Clamp01(mDownloadHandle?.DownloadProgress ?? 0f);
            }

            // 未解锁状态不显示业务文字，并清空缩略图。
            if (!state.IsUnlocked)
            {
                mThumbnailBinder?.Clear();
                SetActive(ImgPic, false);
                mBusinessTexts.Bind(TmpName, null, null);
                ClearAndHideText(TmpName);
                mBusinessTexts.Bind(TmpTime, null, null);
                ClearAndHideText(TmpTime);
            }
            else
            {
                SetActive(ImgPic, true);
                if (TmpName != null)
                {
                    // The name comes from texts.Text with NameId and DisplayName and is then
                    // wrapped in 《》 by FormatWallpaperName.
                    mBusinessTexts.BindComputed(TmpName, texts => FormatWallpaperName(
                        texts.Text(wallpaper?.NameId, wallpaper?.DisplayName)), false);
                    TmpName.gameObject.SetActive(true);
                }

                if (TmpTime != null)
                {
                    mBusinessTexts.BindComputed(TmpTime, texts =>
                    {
                        if (wallpaper == null)
                        {
                            return string.Empty;
                        }
                        // 没有获得信息时展示描述；有信息时展示地点，
                        // 时间按 UTC+8 格式化，格式非法时只显示地点。
                        if (!wallpaper.HasObtainedInfo && wallpaper.ObtainedLocationId == null)
                        {
                            return wallpaper.Description ?? string.Empty;
                        }

                        var location = texts.Text(
                            wallpaper.ObtainedLocationId,
                            wallpaper.ObtainedLocation);
                        // A null or unparseable ObtainedAt gives an empty time. A parsed value is
                        // shifted to UTC+8 and formatted yyyy.MM.dd.
                        var time = DateTimeOffset.TryParse(
                            wallpaper.ObtainedAt, out var parsed)
                            ? parsed.ToOffset(TimeSpan.FromHours(8d))
                                .ToString("yyyy.MM.dd")
                            : string.Empty;
                        // Location "X" and time "T" give "X.T". Either one alone is returned as
                        // is, and both empty give an empty string.
                        if (!string.IsNullOrEmpty(location))
                        {
                            return string.IsNullOrEmpty(time)
                                ? location
                                : location + "." + time;
                        }
                        return time;
                    }, true);
                }

                mThumbnailBinder?.SetImage(thumbnail);
            }

            SetActive(ImgSelect, state.IsSelected);
            SetActive(ImgNone, !state.IsUnlocked);

            bool canDownload = state.IsUnlocked && !state.IsDownloaded && !state.IsDownloading;
            bool showLoading = state.IsUnlocked && state.IsDownloading;
            // A button about to appear while the other is still visible continues pointer feedback
            // from the outgoing button's motion before the final SetActive calls hide it.
            if (showLoading && !BtnLoading.gameObject.activeSelf)
            {
                SetActive(BtnLoading, true);
                if (BtnDownload.gameObject.activeSelf)
                {
                    mLoadingMotion.ContinuePointerFeedbackFrom(mDownloadMotion);
                }
            }
            if (canDownload && !BtnDownload.gameObject.activeSelf)
            {
                SetActive(BtnDownload, true);
                if (BtnLoading.gameObject.activeSelf)
                {
                    mDownloadMotion.ContinuePointerFeedbackFrom(mLoadingMotion);
                }
            }
            // Final visibility: the download button shows when it can download and the loading
            // button shows while downloading. Any button activated above but not wanted is turned
            // off again here.
            SetActive(BtnDownload, canDownload);
            SetActive(BtnLoading, showLoading);
            SetActive(mImgLoadFinish, state.IsUnlocked && state.IsCurrent);

            if (BtnWallpaper != null)
            {
                BtnWallpaper.interactable = !state.IsBusy;
            }
            if (BtnDownload != null)
            {
                // Download is also blocked while downloading, not only while busy.
                BtnDownload.interactable = !state.IsBusy && !state.IsDownloading;
            }
            if (BtnLoading != null)
            {
                BtnLoading.interactable = !state.IsBusy;
            }
        }

        private void Update()
        {
            // 只有可见的下载态才消费句柄进度。状态切换到别的壁纸后，
            // 上一个格子的句柄会被父面板释放，这里不能再碰它的属性。
            if (ImgLoading != null && ImgLoading.gameObject.activeInHierarchy)
            {
                // Runs every frame, not only on Bind, so the bar follows the handle between
                // redraws. A null handle shows 0.
                ImgLoading.fillAmount = Mathf.Clamp01(mDownloadHandle?.DownloadProgress ?? 0f);
            }
        }

        private void OnWallpaperClicked()
        {
            // Sends the index stored by the last Bind.
            mOnSelect?.Invoke(mItemIndex);
        }

        private void OnDownloadClicked()
        {
            mOnDownload?.Invoke(mItemIndex);
        }

        /// <summary>
        /// Skips null targets and calls SetActive only when the state actually changes.
        /// </summary>
        private static void SetActive(Component target, bool active)
        {
            if (target != null && target.gameObject.activeSelf != active)
            {
                target.gameObject.SetActive(active);
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }

        /// <summary>
        /// Empties the text before hiding it, so stale text never shows on the next activation.
        /// </summary>
        private static void ClearAndHideText(TMP_Text target)
        {
            if (target == null)
            {
                return;
            }
            target.text = string.Empty;
            target.gameObject.SetActive(false);
        }

        /// <summary>
        /// 壁纸名称按书名号展示。
        /// 已经自带《》的名称不重复包裹，只有 null 或空白字符串才保留为空显示。
        /// </summary>
        private static string FormatWallpaperName(string displayName)
        {
            // Null or "  " gives empty, " abc " becomes 《abc》, and "《abc》" is kept as is.
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return string.Empty;
            }

            var trimmed = displayName.Trim();
            return trimmed.StartsWith("《", StringComparison.Ordinal)
                && trimmed.EndsWith("》", StringComparison.Ordinal)
                    ? trimmed
                    : "《" + trimmed + "》";
        }

        /// <summary>
        /// Unhooks the listeners added in Initialize and drops the callbacks and the handle, so a
        /// destroyed cell cannot call back into the parent.
        /// </summary>
        protected override void OnBeforeDestroy()
        {
            BtnWallpaper?.onClick.RemoveListener(OnWallpaperClicked);
            mDownloadGuard.OnGuardedClick.RemoveListener(OnDownloadClicked);
            mThumbnailBinder?.Clear();
            BtnLoading?.onClick.RemoveListener(OnWallpaperClicked);
            mOnSelect = null;
            mOnDownload = null;
            mDownloadHandle = null;
        }

        /// <summary>
        /// Drops the item's references to its public view components.
        /// </summary>
        public void Clear()
        {
            ImgPic = null;
            TmpName = null;
            TmpTime = null;
            ImgSelect = null;
            BtnDownload = null;
            BtnLoading = null;
            ImgLoading = null;
            ImgNone = null;
            BtnWallpaper = null;
        }

        public override string ComponentName { get { return "UIPanelWallpaper_ItemWallpaper"; } }

    }
}
