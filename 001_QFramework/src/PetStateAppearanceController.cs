/*
 * Shows or hides status-tag attachments on Spine slots under a root bone according to the
 * companion mode. `TryResolveSlots` collects every slot below that bone that has an attachment
 * starting with either prefix, checking the current skin first and then the default skin. The
 * result is cached in `mSlots` until a skeleton rebuild or `OnDisable` clears it. `Refresh` stores
 * the normalized mode and, once slots are resolved, applies it. `Refresh` is triggered on enable,
 * on start, on mode events and on rebuild, and `LateUpdate` retries every frame while resolution
 * keeps failing.
 */
using System;
using System.Collections.Generic;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// 根据当前显示模式切换状态吊牌。
/// </summary>
[DisallowMultipleComponent]
public class PetStateAppearanceController : MonoBehaviour
{
    [SerializeField]
    private SkeletonAnimation skeletonAnimation;

    /// <summary>
    /// 吊牌定位骨骼，不需要在宠物上挂 bone follower。
    /// </summary>
    [SpineBone(dataField: "skeletonAnimation"), SerializeField]
    private string statusRootBoneName = "HairClipPoint";

    /// <summary>
    /// 旧场景仍有 playWithAttachmentPrefix，迁移时保留该序列化名。
    /// </summary>
    [FormerlySerializedAs("playWithAttachmentPrefix")]
    [SerializeField]
    private string companionAttachmentPrefix = "peiban";

    [SerializeField]
    private string doNotDisturbAttachmentPrefix = "wurao";

    /// <summary>
    /// Reused buffer for skin lookups, cleared before each `GetAttachments` call to avoid
    /// allocating per slot.
    /// </summary>
    private readonly List<Skin.SkinEntry> mSkinEntries = new List<Skin.SkinEntry>();
    private StatusSlot[] mSlots = Array.Empty<StatusSlot>();
    /// <summary>
    /// Remembers the last requested mode, so the `LateUpdate` retry applies it once the skeleton
    /// becomes valid.
    /// </summary>
    private string mCurrentMode = "daily";
    private bool mResolved;
    private QFramework.IUnRegister mModeUnregister;

    private struct StatusSlot
    {
        public Slot Slot;
        public Attachment Companion;
        public Attachment DoNotDisturb;
    }

    private void OnEnable()
    {
        if (skeletonAnimation == null) skeletonAnimation = GetComponent<SkeletonAnimation>();
        // A rebuild replaces the skeleton's slots, so the cached entries must be discarded and
        // resolved again.
        if (skeletonAnimation != null) skeletonAnimation.OnRebuild += OnSkeletonRebuild;
        // Without `GameApp.Interface`, no mode event is registered. `Start` and `LateUpdate` still
        // apply "daily".
        if (GameApp.Interface == null) return;
        mModeUnregister = GameApp.Interface.RegisterEvent<CompanionModeStateChangedEvent>(OnCompanionModeChanged);
        Refresh(GetCompanionMode());
    }
    private void OnDisable()
    {
        if (skeletonAnimation != null) skeletonAnimation.OnRebuild -= OnSkeletonRebuild;
        // Clearing the cache makes the next enable resolve slots again against the current
        // skeleton.
        mModeUnregister?.UnRegister(); mModeUnregister = null; mResolved = false; mSlots = Array.Empty<StatusSlot>();
    }
    private void OnSkeletonRebuild(SkeletonRenderer renderer)
    {
        mResolved = false;
        mSlots = Array.Empty<StatusSlot>();
        Refresh(GetCompanionMode());
    }
    private void Start() { Refresh(GetCompanionMode()); }
    private void LateUpdate()
    {
        if (!mResolved)
            Refresh(mCurrentMode);
    }
    private void OnCompanionModeChanged(CompanionModeStateChangedEvent e) { Refresh(e.CurrentMode); }
    private static string GetCompanionMode()
    {
        var system = GameApp.Interface?.GetSystem<CompanionModeSystem>();
        return system == null ? "daily" : system.CurrentMode;
    }
    private void Refresh(string mode)
    {
        mCurrentMode = CompanionModeValues.Normalize(mode);
        if (string.IsNullOrEmpty(mCurrentMode)) mCurrentMode = "daily";
        // If the skeleton is not ready yet, `mResolved` stays false, so `LateUpdate` keeps
        // retrying with `mCurrentMode`.
        if (!mResolved && !TryResolveSlots()) return; ApplySlots();
    }
    private bool TryResolveSlots()
    {
        if (skeletonAnimation == null || !skeletonAnimation.valid || skeletonAnimation.Skeleton == null) return false;
        var skeleton = skeletonAnimation.Skeleton;
        // A missing root bone counts as resolved with no slots, so the warning is logged once per
        // resolution instead of every frame.
        var root = skeleton.FindBone(statusRootBoneName); if (root == null) { Debug.LogWarning($"[PetStateAppearance] {name} 找不到状态牌根骨骼：{statusRootBoneName}", this); mSlots = Array.Empty<StatusSlot>(); mResolved=true; return true; }
        var temp = new List<StatusSlot>();
        var slots = skeleton.Slots.Items;
        // A slot is kept only when it has at least one attachment matching either prefix. Slots on
        // the root bone itself also qualify.
        for (int i = 0, n = skeleton.Slots.Count; i < n; i++)
        { var slot = slots[i]; if (!IsUnderBone(slot.Bone, root)) continue; var co = FindAttachment(skeleton,slot.Data.Index,companionAttachmentPrefix); var dn = FindAttachment(skeleton,slot.Data.Index,doNotDisturbAttachmentPrefix); if (co!=null || dn!=null) temp.Add(new StatusSlot{Slot=slot,Companion=co,DoNotDisturb=dn}); }
        mSlots = temp.ToArray();
        if (mSlots.Length == 0) Debug.LogWarning($"[PetStateAppearance] {name} 的 {statusRootBoneName} 下没有 {companionAttachmentPrefix}/{doNotDisturbAttachmentPrefix} 状态牌附件。", this);
        mResolved = true; return true;
    }
    private void ApplySlots()
    {
        bool visible = mCurrentMode == "play" || mCurrentMode == "dnd";
        // "play" shows the companion attachment. "dnd" shows the do-not-disturb attachment, or the
        // companion one when that is missing. Any other mode sets null, which hides the slot.
        for (int i=0;i<mSlots.Length;i++) { var e=mSlots[i]; if (e.Slot!=null) e.Slot.Attachment = visible ? (mCurrentMode=="play" ? e.Companion : e.DoNotDisturb ?? e.Companion) : null; }
    }
    private Attachment FindAttachment(Skeleton skeleton,int slotIndex,string prefix)
    {
        if (string.IsNullOrEmpty(prefix)) return null;
        var a = FindAttachmentInSkin(skeleton.Skin,slotIndex,prefix); if (a != null) return a;
        return FindAttachmentInSkin(skeleton.Data.DefaultSkin,slotIndex,prefix);
    }
    private Attachment FindAttachmentInSkin(Skin skin,int slotIndex,string prefix)
    {
        if (skin == null) return null;
        mSkinEntries.Clear(); skin.GetAttachments(slotIndex,mSkinEntries);
        // Returns the first entry, in `GetAttachments` order, whose name starts with the prefix.
        for (int i=0;i<mSkinEntries.Count;i++) { string n=mSkinEntries[i].Name; if (n!=null && n.StartsWith(prefix)) return mSkinEntries[i].Attachment; }
        return null;
    }
    /// <summary>
    /// Walks up the parent chain, so the root bone and all of its descendants match.
    /// </summary>
    private static bool IsUnderBone(Bone bone,Bone rootBone) { for(; bone!=null; bone=bone.Parent) if (bone==rootBone) return true; return false; }
}
