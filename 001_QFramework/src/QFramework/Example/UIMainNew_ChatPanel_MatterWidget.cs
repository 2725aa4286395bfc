/*
 * Shows the memos from a MemoSystem snapshot as a pool of reusable item views and displays a
 * finished-versus-shown count. Each item's finished state can be toggled and each item can be
 * deleted. Item views are cloned from a hidden template only when needed, reused by position on
 * later refreshes, and cleared and hidden when not needed. A toggle or delete click marks the memo
 * id as pending, which disables that item until the remote update or delete command calls back.
 * The list is then rebuilt, and any error is logged and shown as a toast. The list is also rebuilt
 * on each MemoListChangedEvent while enabled, and OnEnable both redraws from the local snapshot
 * and asks for a remote refresh.
 */
using System;
using System.Collections.Generic;
using QFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// Being a controller, this class resolves GetSystem, RegisterEvent and SendCommand against the
    /// architecture that GetArchitecture returns.
    /// </summary>
    public class UIMainNew_ChatPanel_MatterWidget : UIElement,IController
    {
        [SerializeField] private Button mBtnOpenMemo;
        [SerializeField] public TextMeshProUGUI tmp;
        [SerializeField] public TextMeshProUGUI TmpNum;
        [SerializeField] public RectTransform TransMatterContent;
        [SerializeField] public UIMainNew_ChatPanel_MatterWidget_ItemMatter ItemMatter;
        [SerializeField] public Button BtnAddWait;
        private MemoSystem mMemoSystem;
        private IUnRegister mMemoListChangedUnregister;
        /// <summary>
        /// Item views indexed by display position: on each refresh, slot i is rebound to the i-th
        /// memo that has an id.
        /// </summary>
        private readonly List<UIMainNew_ChatPanel_MatterWidget_ItemMatter> mItemViews = new List<UIMainNew_ChatPanel_MatterWidget_ItemMatter>();
        /// <summary>
        /// Ids with an update or delete in flight. They are checked before another operation starts
        /// on the same id, and reapplied on refresh so the pending look survives rebinding.
        /// </summary>
        private readonly HashSet<string> mPendingMemoIds = new HashSet<string>();

        private void Awake()
        {
            mMemoSystem = this.GetSystem<MemoSystem>();
            if (mBtnOpenMemo != null)
            {
                mBtnOpenMemo.onClick.AddListener(HandleOpenMemoClicked);
            }

            if (BtnAddWait != null)
            {
                BtnAddWait.onClick.AddListener(HandleAddMemoClicked);
            }

            if (ItemMatter != null)
            {
                // The template stays hidden; only its clones are shown.
                ItemMatter.gameObject.SetActive(false);
            }
        }

        private void OnEnable()
        {
            // Resolves the system if Awake left it null.
            if (mMemoSystem == null)
            {
                mMemoSystem = this.GetSystem<MemoSystem>();
            }

            // Registering before the redraws means list-change events raised from here on also
            // redraw the list.
            RegisterMemoEvents();
            RefreshMatterList();
            // No success callback is given; a failure is only logged as a warning.
            mMemoSystem?.RefreshRemoteList(
                null,
                error => Debug.LogWarning("[MatterWidget] 待办事项刷新失败：" + FormatError(error), this));
        }

        private void OnDisable()
        {
            UnregisterMemoEvents();
        }

        public void RefreshMatterList()
        {
            // A null system gives an empty array, so every pooled item is hidden and the count
            // reads "00/00".
            var memos = mMemoSystem?.GetSnapshot() ?? Array.Empty<MemoItemData>();
            var activeCount = 0;
            var finishedCount = 0;
            for (var i = 0; i < memos.Length; i++)
            {
                var memo = memos[i];
                // Memos without an id are skipped; they use no pool slot and are not counted.
                if (memo == null || string.IsNullOrWhiteSpace(memo.Id))
                {
                    continue;
                }

                var item = GetOrCreateItem(activeCount);
                if (item == null)
                {
                    // Null only when the template or content parent is unbound; the remaining
                    // memos are then not shown.
                    break;
                }

                item.Bind(memo);
                // Bind clears the item's pending flag, so it is restored here from the in-flight
                // set.
                item.SetPending(mPendingMemoIds.Contains(memo.Id));
                item.gameObject.SetActive(true);
                activeCount++;
                if (memo.IsFinished)
                {
                    finishedCount++;
                }
            }

            // Hides every slot past the last one used. For example, with 5 pooled views and 3
            // memos shown, indices 3 and 4 are cleared.
            for (var i = activeCount; i < mItemViews.Count; i++)
            {
                mItemViews[i].ClearBinding();
                mItemViews[i].gameObject.SetActive(false);
            }

            if (TmpNum != null)
            {
                // Zero-padded to two digits: 2 finished of 7 shown gives "02/07"; counts of 100 or
                // more print all their digits.
                TmpNum.text = $"{finishedCount:D2}/{activeCount:D2}";
            }
        }

        private UIMainNew_ChatPanel_MatterWidget_ItemMatter GetOrCreateItem(int index)
        {
            if (index < mItemViews.Count)
            {
                return mItemViews[index];
            }

            if (ItemMatter == null || TransMatterContent == null)
            {
                Debug.LogWarning("[MatterWidget] ItemMatter 或 TransMatterContent 未绑定。", this);
                return null;
            }

            // Passing false keeps the template's local layout values under the new parent.
            var item = Instantiate(ItemMatter, TransMatterContent, false);
            item.name = $"ItemMatter_{index}";
            // Callbacks are wired once at creation and kept when the view is reused for another
            // memo.
            item.Initialize(this.HandleFinishedClicked, this.HandleDeleteClicked);
            mItemViews.Add(item);
            return item;
        }

        private void HandleOpenMemoClicked()
        {
            UIMainNew.OpenMemo(null, false);
        }

        private void HandleAddMemoClicked()
        {
            UIMainNew.OpenMemo(null, true);
        }

        private void HandleFinishedClicked(string memoId)
        {
            if (string.IsNullOrWhiteSpace(memoId) || this.mPendingMemoIds.Contains(memoId))
            {
                return;
            }

            var memo = this.mMemoSystem?.GetMemoById(memoId);
            if (memo == null)
            {
                return;
            }

            // The flipped state goes out on a clone, so the cached memo stays unchanged here; the
            // version read now is passed with it.
            var updated = memo.Clone();
            updated.IsFinished = !memo.IsFinished;
            // Marking the id pending before the request makes repeat clicks on it return at the
            // guard above until CompleteFinishedUpdate runs.
            this.mPendingMemoIds.Add(memoId);
            this.SetItemPending(memoId, true);
            this.mMemoSystem.UpdateRemoteMemo(updated, memo.Version,
                _ => this.CompleteFinishedUpdate(memoId, null),
                error => this.CompleteFinishedUpdate(memoId, error));
        }

        private void HandleDeleteClicked(string memoId)
        {
            if (string.IsNullOrWhiteSpace(memoId) || this.mPendingMemoIds.Contains(memoId))
            {
                return;
            }

            if (this.mMemoSystem.GetMemoById(memoId) == null)
            {
                return;
            }

            // Deletion starts only from the confirm callback; the enclosing UIMainNew is passed as
            // the popup's last argument.
            UIPopUpConfirmCancel.Open(
                LanKit.GetLan("memo.deleteConfirm"),
                () => this.ConfirmDelete(memoId),
                null,
                "",
                LanKit.GetLan("common.delete"),
                LanKit.GetLan("common.cancel"),
                this.GetComponentInParent<UIMainNew>());
        }

        private void ConfirmDelete(string memoId)
        {
            // The confirm can arrive after the widget was destroyed or disabled, or after another
            // operation began on the id; each case abandons the delete. Unity's overloaded
            // equality makes `this == null` true for a destroyed component.
            if (this == null || !this.isActiveAndEnabled || this.mPendingMemoIds.Contains(memoId))
            {
                return;
            }

            // Re-reading the memo sends the version current at confirm time and skips the delete
            // if the memo has vanished meanwhile.
            var memo = this.mMemoSystem.GetMemoById(memoId);
            if (memo == null)
            {
                return;
            }

            this.mPendingMemoIds.Add(memoId);
            this.SetItemPending(memoId, true);
            this.SendCommand(new DeleteMemoCommand(
                memoId,
                memo.Version,
                () => this.CompleteDelete(memoId, null),
                error => this.CompleteDelete(memoId, error)));
        }

        private void CompleteDelete(string memoId, MemoApiError error)
        {
            if (this == null)
            {
                return;
            }

            // The id is released even while disabled, so it is not stuck pending; OnEnable redraws
            // on return.
            this.mPendingMemoIds.Remove(memoId);
            if (!this.isActiveAndEnabled)
            {
                return;
            }

            // Redraws on both success and failure so the item leaves its pending look.
            this.RefreshMatterList();
            if (error == null)
            {
                return;
            }

            var message = FormatError(error);
            Debug.LogWarning("[MatterWidget] 待办事项删除失败：" + message, this);
            this.GetSystem<HintTopToastSystem>()?.Show(message, 2f);
        }

        /// <summary>
        /// Same completion flow as CompleteDelete, for finished-state updates.
        /// </summary>
        private void CompleteFinishedUpdate(string memoId, MemoApiError error)
        {
            if (this == null)
            {
                return;
            }

            this.mPendingMemoIds.Remove(memoId);
            if (!this.isActiveAndEnabled)
            {
                return;
            }

            this.RefreshMatterList();
            if (error == null)
            {
                return;
            }

            var message = FormatError(error);
            Debug.LogWarning("[MatterWidget] 待办事项状态更新失败：" + message, this);
            this.GetSystem<HintTopToastSystem>()?.Show(message, 2f);
        }

        /// <summary>
        /// Changes only the first view bound to the id, without rebinding the whole list.
        /// </summary>
        private void SetItemPending(string memoId, bool pending)
        {
            for (var i = 0; i < mItemViews.Count; i++)
            {
                if (mItemViews[i].MemoId == memoId)
                {
                    mItemViews[i].SetPending(pending);
                    return;
                }
            }
        }

        private void RegisterMemoEvents()
        {
            // Dropping any earlier registration keeps repeated enables from adding a second
            // handler.
            UnregisterMemoEvents();
            mMemoListChangedUnregister = this.RegisterEvent<MemoListChangedEvent>(OnMemoListChanged);
        }

        private void UnregisterMemoEvents()
        {
            mMemoListChangedUnregister?.UnRegister();
            mMemoListChangedUnregister = null;
        }

        private void OnMemoListChanged(MemoListChangedEvent e)
        {
            if (isActiveAndEnabled)
            {
                RefreshMatterList();
            }
        }

        private static string FormatError(MemoApiError error)
        {
            // Falls back to localized generic text when the error or its message is missing.
            return error == null || string.IsNullOrWhiteSpace(error.Message)
                ? LanKit.GetLan("memo.operationFailed")
                : error.Message;
        }

        protected override void OnBeforeDestroy()
        {
            if (mBtnOpenMemo != null)
            {
                mBtnOpenMemo.onClick.RemoveListener(HandleOpenMemoClicked);
            }

            if (BtnAddWait != null)
            {
                BtnAddWait.onClick.RemoveListener(HandleAddMemoClicked);
            }

            UnregisterMemoEvents();
            for (var i = 0; i < mItemViews.Count; i++)
            {
                // Release detaches each item's button listeners and callbacks before the pool is
                // emptied.
                mItemViews[i]?.Release();
            }

            mItemViews.Clear();
            mPendingMemoIds.Clear();
        }

        public IArchitecture GetArchitecture()
        {
            return GameApp.Interface;
        }

        /// <summary>
        /// Nulls the public serialized references; mBtnOpenMemo, the system, the pool and the
        /// pending set are left as they are.
        /// </summary>
        public void Clear()
        {
            tmp = null;
            TmpNum = null;
            TransMatterContent = null;
            ItemMatter = null;
            BtnAddWait = null;
        }

        public override string ComponentName
        {
            get { return "UIMainNew_ChatPanel_MatterWidget"; }
        }
    }
}
