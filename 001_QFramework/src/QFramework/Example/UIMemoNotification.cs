/*
 * Shows a memo reminder callout that follows the pet on screen. On each reminder event it skips
 * memos the memo system marks as deleted, then reconciles the notification's memo with the local
 * store: it creates the memo when missing, updates it when the incoming version is newer, and
 * otherwise adopts the local copy. It then skips finished memos, fills in the content and time,
 * brings the callout to the front, rebuilds layout and places it beside the pet. While the callout
 * is visible, Update repositions it every frame, and a memo-list change hides it once its memo is
 * gone or finished. The Check button hides it and opens the memo by id.
 */
using Miss;
using System;
using UnityEngine;
using UnityEngine.UI;
using QFramework;

namespace QFramework.Example
{
    /// <summary>
    /// Shows a memo reminder callout near the pet.
    /// </summary>
    public sealed class UIMemoNotification : ViewController, IController
    {
        public const string Name = "UIMemoNotification";
        public const string VisualRootName = "ImgMemoNotificationBg";

        /// <summary>
        /// Claimed by the first instance to run Awake, or found lazily by Default, including
        /// inactive objects. OnDestroy clears it only on the instance it points to.
        /// </summary>
        private static UIMemoNotification mDefault;
        [SerializeField] private TMPro.TMP_Text mTmpContext;
        [SerializeField] private TMPro.TMP_Text mTmpTime;
        [SerializeField] private Button mBtnClose;
        [SerializeField] private Button mBtnCheck;
        [SerializeField] private RectTransform mVisualRoot;
        [SerializeField] private Vector2 mScreenOffset = new Vector2(24f, 72f);
        [SerializeField] private float mScreenPadding = 8f;
        /// <summary>
        /// A corner buffer kept for TryGetScreenBounds, so clamping does not create a new array on
        /// each call here.
        /// </summary>
        private readonly Vector3[] mWorldCorners = new Vector3[4];
        private PetAssetModel mPetAssetModel;
        private MemoReminderNotificationData mCurrentNotification;
        private IUnRegister mReminderNotificationUnregister;
        private IUnRegister mMemoListChangedUnregister;
        /// <summary>
        /// Enables the per-frame repositioning in Update and lets the memo-list handler ignore
        /// events while the callout is hidden.
        /// </summary>
        private bool mVisible;

        public static UIMemoNotification Default
        {
            get
            {
                if (mDefault == null)
                {
                    mDefault = FindObjectOfType<UIMemoNotification>(true);
                }

                return mDefault;
            }
        }

        public IArchitecture GetArchitecture()
        {
            return GameApp.Interface;
        }

        private void Awake()
        {
            // Event registration happens here and is only undone in OnDestroy. The callout
            // therefore keeps receiving reminder events while its visual root is hidden.
            EnsureReadyForNotification();
            HideNotification();
        }

        private void OnDestroy()
        {
            UnbindEvents();
            UnregisterEvents();
            if (mDefault == this)
            {
                mDefault = null;
            }
        }

        private void Update()
        {
            if (mVisible)
            {
                ApplyPositionNearPet();
            }
        }

        /// <summary>
        /// Order matters here. Text and time are set and meshes rebuilt before placement, because
        /// clamping reads the callout's screen bounds, and those depend on its laid-out size.
        /// </summary>
        public void ShowNotification(MemoReminderNotificationData notification)
        {
            mCurrentNotification = notification;
            // Rechecks the visual root and looks up a missing time text before either is used
            // below.
            ValidateSerializedReferences();
            if (mTmpContext != null)
            {
                mTmpContext.text = ResolveContent(notification);
            }
            ApplyReminderTime(notification);
            SetVisible(true);
            BringToFront();
            RebuildLayout();
            ApplyPositionNearPet();
            UIAudioService.Play(UIAudioEvent.MemoReminder);
        }

        public void HideNotification()
        {
            mCurrentNotification = null;
            SetVisible(false);
        }

        private void EnsureReadyForNotification()
        {
            // Takes the static slot only when it is empty or already this instance; a second
            // instance leaves the existing Default in place.
            if (mDefault == null || mDefault == this)
            {
                mDefault = this;
            }

            mPetAssetModel = GameApp.Interface.GetModel<PetAssetModel>();
            ValidateSerializedReferences();
            BindEvents();
            RegisterEvents();
        }

        private void OnMemoReminderNotificationReceived(MemoReminderNotificationReceivedEvent e)
        {
            var memoSystem = GameApp.Interface.GetSystem<MemoSystem>();
            // The deleted check runs before reconciliation, so a deleted memo is not stored again
            // through UpsertRemoteMemo.
            if (memoSystem.IsDeletedMemo(ResolveMemoId(e.Notification)))
            {
                return;
            }

            EnsureReminderMemoAvailable(e.Notification);
            // Checked after reconciliation, so the finished flag comes from whichever copy
            // EnsureReminderMemoAvailable adopted.
            if (e.Notification?.MemoData?.IsFinished == true)
            {
                return;
            }

            ShowNotification(e.Notification);
        }

        private void OnCloseClicked()
        {
            HideNotification();
        }

        private void OnCheckClicked()
        {
            // The id must be read first because HideNotification clears mCurrentNotification.
            string memoId = ResolveMemoId(mCurrentNotification);
            HideNotification();
            UIMainNew.OpenMemo(memoId);
        }

        private static void EnsureReminderMemoAvailable(MemoReminderNotificationData notification)
        {
            if (notification == null)
            {
                return;
            }

            // The already-mapped MemoData is preferred; otherwise the DTO is mapped. Without a
            // memo id there is nothing to reconcile.
            var memo = notification.MemoData ?? MemoDtoMapper.ToData(notification.Memo);
            if (memo == null || string.IsNullOrWhiteSpace(memo.Id))
            {
                return;
            }

            var memoSystem = GameApp.Interface.GetSystem<MemoSystem>();
            if (memoSystem == null)
            {
                return;
            }

            var localMemo = memoSystem.GetMemoById(memo.Id);
            if (localMemo == null)
            {
                var created = memoSystem.UpsertRemoteMemo(memo, "create");
                notification.MemoData = created;
                notification.Memo = MemoDtoMapper.ToDto(created);
                return;
            }

            // The incoming copy wins only when its version is strictly newer; equal versions keep
            // the local memo. In each of the three branches, MemoData and Memo are rewritten to
            // the same memo.
            if (memo.Version > localMemo.Version)
            {
                var updated = memoSystem.UpsertRemoteMemo(memo, "update");
                notification.MemoData = updated;
                notification.Memo = MemoDtoMapper.ToDto(updated);
                return;
            }

            notification.MemoData = localMemo;
            notification.Memo = MemoDtoMapper.ToDto(localMemo);
        }

        private void ValidateSerializedReferences()
        {
            // If the visual root were this transform, SetVisible(false) would deactivate this
            // object and stop Update. Nulling the root makes SetVisible and placement skip it
            // instead.
            if (mVisualRoot == transform)
            {
                LogUtilits.LogError($"[{nameof(UIMemoNotification)}] " +
                                    $"Visual root resolved to script root. Check prefab node name: {VisualRootName}");
                mVisualRoot = null;
            }

            if (mTmpTime == null && mVisualRoot != null)
            {
                // Falls back to a search for a node named exactly TmpTime anywhere under the
                // visual root, including the root itself.
                mTmpTime = FindChildComponentByName<TMPro.TMP_Text>(mVisualRoot, "TmpTime");
            }
        }

        private void BindEvents()
        {
            BindButton(mBtnClose, OnCloseClicked);
            BindButton(mBtnCheck, OnCheckClicked);
        }

        private void UnbindEvents()
        {
            UnbindButton(mBtnClose, OnCloseClicked);
            UnbindButton(mBtnCheck, OnCheckClicked);
        }

        private void RegisterEvents()
        {
            // Unregistering first means a repeated call still leaves a single handler for each
            // event.
            UnregisterEvents();
            mReminderNotificationUnregister = GameApp.Interface.RegisterEvent<MemoReminderNotificationReceivedEvent>(OnMemoReminderNotificationReceived);
            mMemoListChangedUnregister = GameApp.Interface.RegisterEvent<MemoListChangedEvent>(_ =>
            {
                if (!mVisible)
                {
                    return;
                }

                // Hides the callout when its memo can no longer be found or has been finished
                // since it was shown.
                var memo = GameApp.Interface.GetSystem<MemoSystem>()?.GetMemoById(ResolveMemoId(mCurrentNotification));
                if (memo == null || memo.IsFinished)
                {
                    HideNotification();
                }
            });
        }

        private void UnregisterEvents()
        {
            mReminderNotificationUnregister?.UnRegister();
            mReminderNotificationUnregister = null;
            mMemoListChangedUnregister?.UnRegister();
            mMemoListChangedUnregister = null;
        }

        private void SetVisible(bool visible)
        {
            mVisible = visible;
            if (mVisualRoot != null)
            {
                mVisualRoot.gameObject.SetActive(visible);
            }
        }

        private void BringToFront()
        {
            if (transform is RectTransform rectTransform)
            {
                // The last sibling is drawn on top of the other children of the same parent.
                rectTransform.SetAsLastSibling();
            }
        }

        private void RebuildLayout()
        {
            if (mTmpContext != null)
            {
                mTmpContext.ForceMeshUpdate();
            }

            if (mTmpTime != null)
            {
                mTmpTime.ForceMeshUpdate();
            }

            if (mVisualRoot != null)
            {
                PetUiScreenUtility.RebuildLayoutImmediate(mVisualRoot, true);
            }
        }

        private void ApplyPositionNearPet()
        {
            if (mVisualRoot == null)
            {
                return;
            }

            if (!TryGetPetAnchorScreenPosition(out Vector2 screenPoint))
            {
                return;
            }

            // A pet at or left of the screen centre puts the callout to its right with a
            // bottom-left pivot; otherwise the x offset is negated and the pivot is bottom-right.
            // Example: on a 1920-wide screen with the pet at x 400 and the default offset, the
            // pivot goes to (424, pet y + 72).
            bool petOnLeft = screenPoint.x <= Screen.width * 0.5f;
            Vector2 offset = new Vector2(petOnLeft ? mScreenOffset.x : -mScreenOffset.x, mScreenOffset.y);
            mVisualRoot.pivot = petOnLeft ? new Vector2(0f, 0f) : new Vector2(1f, 0f);

            Vector2 targetScreenPoint = screenPoint + offset;
            var canvasCamera = PetUiScreenUtility.ResolveCanvasCameraForAnchoredPlacement(mVisualRoot);
            if (!PetUiScreenUtility.TrySetAnchoredPositionAtScreenPoint(
                    mVisualRoot,
                    targetScreenPoint,
                    canvasCamera))
            {
                // If the anchored position cannot be set, clamping is skipped because the bounds
                // would be stale.
                return;
            }

            ClampInsideScreen(canvasCamera);
        }

        private bool TryGetPetAnchorScreenPosition(out Vector2 screenPosition)
        {
            screenPosition = Vector2.zero;
            if (!TryGetPetAnchorWorldPosition(out Vector3 worldPosition))
            {
                return false;
            }

            var camera = Camera.main;
            if (camera == null)
            {
                return false;
            }

            Vector3 worldToScreen = camera.WorldToScreenPoint(worldPosition);
            // A z at or below zero means the point is behind the camera, so its x and y are not a
            // usable screen position.
            if (worldToScreen.z <= 0f)
            {
                return false;
            }

            screenPosition = new Vector2(worldToScreen.x, worldToScreen.y);
            return true;
        }

        private bool TryGetPetAnchorWorldPosition(out Vector3 worldPosition)
        {
            worldPosition = Vector3.zero;

            // The pet view's bubble anchor is preferred, then the scene's pet node. When neither
            // is available the callout keeps its last position.
            var petView = mPetAssetModel != null ? mPetAssetModel.CurrentPetView : null;
            if (petView != null && petView.TryGetFloatingBubbleAnchorWorldPosition(out worldPosition))
            {
                return true;
            }

            if (SceneController.Default != null && SceneController.Default.PetNode != null)
            {
                worldPosition = SceneController.Default.PetNode.position;
                return true;
            }

            return false;
        }

        private void ClampInsideScreen(Camera canvasCamera)
        {
            if (mVisualRoot == null ||
                !PetUiScreenUtility.TryGetScreenBounds(
                    mVisualRoot,
                    canvasCamera,
                    mWorldCorners,
                    out float minX,
                    out float maxX,
                    out float minY,
                    out float maxY))
            {
                return;
            }

            Vector2 correction = new Vector2(
                CalculateScreenReturnDelta(minX, maxX, Screen.width, mScreenPadding),
                CalculateScreenReturnDelta(minY, maxY, Screen.height, mScreenPadding));

            // A squared length under 0.01 means the correction is below 0.1 pixel, so the position
            // is left as is.
            if (correction.sqrMagnitude < 0.01f)
            {
                return;
            }

            // The correction is applied to the pivot's current screen point, which moves the whole
            // rect by that amount.
            Vector2 currentScreenPoint = RectTransformUtility.WorldToScreenPoint(
                canvasCamera,
                mVisualRoot.position);
            PetUiScreenUtility.TrySetAnchoredPositionAtScreenPoint(
                mVisualRoot,
                currentScreenPoint + correction,
                canvasCamera);
        }

        /// <summary>
        /// Returns the shift that brings [min, max] inside the padded screen range. Example: with
        /// screen 1920 and padding 8 the range is 8 to 1912, so a rect from 1800 to 1950 gets -38.
        /// A rect from 0 to 2000 is too wide and is centred instead, giving 960 - 1000 = -40.
        /// Padding wider than half the screen falls back to the full screen.
        /// </summary>
        private static float CalculateScreenReturnDelta(float min, float max, float screenSize, float padding)
        {
            if (screenSize <= 0f)
            {
                return 0f;
            }

            float safePadding = Mathf.Max(0f, padding);
            float contentMin = safePadding;
            float contentMax = screenSize - safePadding;
            if (contentMax < contentMin)
            {
                contentMin = 0f;
                contentMax = screenSize;
            }

            float size = max - min;
            float contentSize = contentMax - contentMin;
            if (size > contentSize)
            {
                return ((contentMin + contentMax) * 0.5f) - ((min + max) * 0.5f);
            }

            if (min < contentMin)
            {
                return contentMin - min;
            }

            if (max > contentMax)
            {
                return contentMax - max;
            }

            return 0f;
        }

        /// <summary>
        /// Fallback order: the notification's own Content, then the MemoData content, then the DTO
        /// content, each trimmed; otherwise the localized generic reminder text.
        /// </summary>
        private static string ResolveContent(MemoReminderNotificationData notification)
        {
            if (!string.IsNullOrWhiteSpace(notification?.Content))
            {
                return notification.Content.Trim();
            }

            if (!string.IsNullOrWhiteSpace(notification?.MemoData?.Content))
            {
                return notification.MemoData.Content.Trim();
            }

            if (!string.IsNullOrWhiteSpace(notification?.Memo?.content))
            {
                return notification.Memo.content.Trim();
            }

            return LanKit.GetLan("memo.youHaveReminder");
        }

        private void ApplyReminderTime(MemoReminderNotificationData notification)
        {
            if (mTmpTime == null)
            {
                return;
            }

            // A repeating memo shows its schedule description. Otherwise a dated memo shows its
            // formatted time, and an undated one clears and hides the time text.
            var memoData = notification?.MemoData ?? MemoDtoMapper.ToData(notification?.Memo);
            if (memoData?.IsRepeating == true)
            {
                mTmpTime.gameObject.SetActive(true);
                mTmpTime.text = MemoScheduleRules.Describe(memoData);
                return;
            }

            if (!TryResolveReminderTime(notification, out DateTime reminderTime))
            {
                mTmpTime.text = string.Empty;
                mTmpTime.gameObject.SetActive(false);
                return;
            }

            mTmpTime.gameObject.SetActive(true);
            mTmpTime.text = FormatReminderTime(reminderTime);
        }

        private static bool TryResolveReminderTime(MemoReminderNotificationData notification, out DateTime reminderTime)
        {
            reminderTime = default;
            if (notification?.MemoData?.Date.HasValue == true)
            {
                reminderTime = notification.MemoData.Date.Value;
                return true;
            }

            // Uses MemoData when present, otherwise the mapped DTO. A null mapping result yields
            // false.
            var memoData = notification?.MemoData ?? MemoDtoMapper.ToData(notification?.Memo);
            if (memoData?.Date.HasValue == true)
            {
                reminderTime = memoData.Date.Value;
                return true;
            }

            return false;
        }

        private static string FormatReminderTime(DateTime reminderTime)
        {
            // Today's date shows the localized "today" label; any other day shows MM-dd. The label
            // is followed by four spaces and HH：mm with a full-width colon.
            string dateText = reminderTime.Date == DateTime.Today
                ? LanKit.GetLan("memo.todayPlain")
                : reminderTime.ToString("MM-dd");
            return $"{dateText}    {reminderTime:HH}：{reminderTime:mm}";
        }

        private static string ResolveMemoId(MemoReminderNotificationData notification)
        {
            // A non-blank MemoData id is preferred, then the DTO's memoId, then an empty string.
            return !string.IsNullOrWhiteSpace(notification?.MemoData?.Id)
                ? notification.MemoData.Id
                : notification?.Memo?.memoId ?? string.Empty;
        }

        /// <summary>
        /// Depth-first search in child order with an ordinal name compare, starting at the root
        /// itself. The first node whose name matches returns whatever GetComponent gives, and its
        /// own children are not searched.
        /// </summary>
        private static T FindChildComponentByName<T>(Transform root, string childName) where T : Component
        {
            if (root == null)
            {
                return null;
            }

            if (string.Equals(root.name, childName, StringComparison.Ordinal))
            {
                return root.GetComponent<T>();
            }

            for (int i = 0; i < root.childCount; i++)
            {
                T result = FindChildComponentByName<T>(root.GetChild(i), childName);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        private static void BindButton(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button == null)
            {
                return;
            }

            // Removing the listener before adding it means repeated binding leaves one listener
            // per action.
            button.onClick.RemoveListener(action);
            button.onClick.AddListener(action);
        }

        private static void UnbindButton(Button button, UnityEngine.Events.UnityAction action)
        {
            if (button != null)
            {
                button.onClick.RemoveListener(action);
            }
        }

    }
}
