// Stand-in for spine-csharp's Skeleton, Bone and Slot: the bone tree, slots and their current
// attachments built from SkeletonData in the setup pose; no transforms are computed.
using System.Collections.Generic;

namespace Spine
{
    public class Skeleton
    {
        readonly List<Bone> mBones = new List<Bone>();

        public SkeletonData Data { get; }
        public ExposedList<Slot> Slots { get; } = new ExposedList<Slot>();
        /// <summary>
        /// Never set in this stub, so attachments come only from the default skin; spine-csharp
        /// changes it through SetSkin.
        /// </summary>
        public Skin Skin { get; private set; }

        public Skeleton(SkeletonData data)
        {
            Data = data;
            foreach (var (name, parentIndex) in data.Bones)
                mBones.Add(new Bone(name, parentIndex >= 0 ? mBones[parentIndex] : null));
            foreach (var slotData in data.Slots)
                Slots.Add(new Slot(slotData, mBones[slotData.BoneIndex]));
            for (int i = 0; i < Slots.Count; i++)
            {
                var slot = Slots.Items[i];
                slot.Attachment = slot.Data.AttachmentName == null ? null : GetAttachment(i, slot.Data.AttachmentName);
            }
        }

        public Bone FindBone(string boneName)
        {
            foreach (var bone in mBones)
                if (bone.Name == boneName) return bone;
            return null;
        }

        // The current skin first, then the default skin.
        Attachment GetAttachment(int slotIndex, string attachmentName)
        {
            return Skin?.GetAttachment(slotIndex, attachmentName) ?? Data.DefaultSkin?.GetAttachment(slotIndex, attachmentName);
        }
    }

    public class Bone
    {
        internal readonly string Name;

        public Bone Parent { get; }

        internal Bone(string name, Bone parent)
        {
            Name = name;
            Parent = parent;
        }

        public override string ToString() => Name;
    }

    public class Slot
    {
        public SlotData Data { get; }
        public Bone Bone { get; }
        public Attachment Attachment { get; set; }

        internal Slot(SlotData data, Bone bone)
        {
            Data = data;
            Bone = bone;
        }
    }
}
