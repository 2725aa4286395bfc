/*
 * Shows one wallpaper entry and reports its stored index through a callback when it is clicked.
 * Init wires the click and sets the callback, and SetItemData then sets the name text, the
 * thumbnail, the badges and whether the entry can be clicked. Items are pooled, so both must be
 * called again each time an item is reused.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// 壁纸目录层级里的单项视图。
/// 负责展示缩略图与状态标记、接收点击、对外回传当前条目的壁纸索引。
/// </summary>
public class WallpaperListItem : MonoBehaviour
{
    public struct WallpaperListItemState
    {
        public bool IsUnlocked;
        public bool NeedDownload;
        public bool IsDownloading;
        public bool IsCurrentWallpaper;
        public bool IsSwitchLocked;
    }

    /* ==================== 组件引用 ==================== */

    [SerializeField] private TMP_Text textExtra;

    /// <summary>
    /// Clicks come from this guard's OnGuardedClick event, not from the plain Button onClick.
    /// </summary>
    [SerializeField] private ButtonClickGuard button;

    [SerializeField] private GameObject imgLocked;
    [SerializeField] private GameObject imgNeedDownload;
    [SerializeField] private GameObject ImgDownload;
    [SerializeField] private GameObject imgSelectedBg;
    [SerializeField] private GameObject imgConfirm;

    /// <summary>
    /// 列表项只保留通用 bind 路径。
    /// 不在这里拼目录、文件名或缓存 key。
    /// </summary>
    [SerializeField] private RemoteImageBinder remoteImageBinder;

    /// <summary>
    /// 点击条目后的回调。
    /// 一旦条目被外层池中复用，这个回调字段本身不会自动刷新，
    /// 所以上层需要重新调用 Init 覆盖回调。
    /// </summary>
    private System.Action<int> onClickItemCallBack;

    /* ==================== 运行时状态 ==================== */

    /// <summary>
    /// 当前条目在外层列表里的索引。
    /// </summary>
    private int itemDataIndex = -1;
    private Button mButton;
    private readonly BusinessTextBindings mBusinessTexts = new BusinessTextBindings();

    private void OnDisable()
    {
        mBusinessTexts.Disable();
    }

    private void OnEnable()
    {
        mBusinessTexts.Enable();
    }

    /* ==================== 对外属性 ==================== */

    public int ItemIndex
    {
        get => itemDataIndex;
        set => itemDataIndex = value;
    }

    /* ==================== 初始化 ==================== */

    /// <summary>
    /// 只绑定点击事件。
    /// 纹理不在这里预设，而是通过 SetItemData 注入。
    /// </summary>
    public void Init(System.Action<int> clickCallback = null)
    {
        onClickItemCallBack = clickCallback;
        EnsureClickGuard();
    }

    /// <summary>
    /// 把某个稳定身份的壁纸 Asset 绑定到当前条目。
    /// 这里的 itemIndex 只用于回调触发，不再代表图片必须从公开目录加载。
    /// </summary>
    public void SetItemData(string displayName, RemoteImageAsset thumbnailAsset, int itemIndex)
    {
        // The default state has every flag false, so this overload shows the lock badge, a blank
        // name and a clickable button.
        SetItemData(displayName, thumbnailAsset, itemIndex, default);
    }

    public void SetItemData(string displayName, RemoteImageAsset thumbnailAsset, int itemIndex, WallpaperListItemState state, string nameId = null)
    {
        itemDataIndex = itemIndex;

        // textExtra 当前被复用为壁纸名(nameId 切换文案)。
        if (textExtra != null)
        {
            // A locked entry gets no name id and an empty fallback, so its name stays hidden.
            mBusinessTexts.Bind(textExtra, state.IsUnlocked ? nameId : null, state.IsUnlocked ? displayName : string.Empty);
        }

        if (remoteImageBinder != null)
        {
            remoteImageBinder.SetImage(thumbnailAsset);
        }

        // mButton is resolved only inside Init, so SetItemData called before Init does not update
        // interactable.
        if (mButton != null)
        {
            mButton.interactable = !state.IsDownloading && !state.IsSwitchLocked;
        }

        SetStateObjectActive(imgLocked, !state.IsUnlocked);
        // Download badges need an unlocked entry that is not the current wallpaper; the
        // need-download badge also gives way while a download runs.
        SetStateObjectActive(imgNeedDownload, state.IsUnlocked && state.NeedDownload && !state.IsCurrentWallpaper && !state.IsDownloading);
        SetStateObjectActive(ImgDownload, state.IsUnlocked && state.IsDownloading && !state.IsCurrentWallpaper);
        SetStateObjectActive(imgSelectedBg, state.IsCurrentWallpaper);
        SetStateObjectActive(imgConfirm, state.IsCurrentWallpaper);
    }

    /* ==================== 私有方法 ==================== */

    private void OnButtonClicked()
    {
        onClickItemCallBack?.Invoke(itemDataIndex);
    }
    private void EnsureClickGuard()
    {
        if (button == null)
        {
            return;
        }

        if(mButton == null)
        {
            mButton = button.GetComponent<Button>();
        }

        // Removing the listener before adding it keeps repeated Init calls on a pooled item from
        // adding duplicate listeners.
        button.OnGuardedClick.RemoveListener(OnButtonClicked);
        button.OnGuardedClick.AddListener(OnButtonClicked);

        // Also detaches the handler from the plain onClick, so one click cannot invoke the
        // callback twice.
        mButton?.onClick.RemoveListener(OnButtonClicked);
    }

    private static void SetStateObjectActive(GameObject target, bool active)
    {
        if (target != null)
        {
            target.SetActive(active);
        }
    }
}
