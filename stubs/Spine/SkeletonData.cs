// Stand-in for spine-csharp's setup data (SkeletonData, Animation, Skin, Attachment, SlotData) and its
// JSON reader: bones, slots, skins with their attachment names and animation names with durations
// are read; timelines are not (nothing is posed or drawn here).
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Spine
{
    public class SkeletonData
    {
        internal readonly List<(string Name, int ParentIndex)> Bones = new List<(string, int)>();
        internal readonly List<SlotData> Slots = new List<SlotData>();
        internal readonly List<Skin> Skins = new List<Skin>();
        internal readonly List<Animation> Animations = new List<Animation>();

        public Skin DefaultSkin { get; internal set; }

        public Animation FindAnimation(string animationName)
        {
            if (animationName == null) throw new ArgumentNullException(nameof(animationName));
            foreach (var animation in Animations)
                if (animation.Name == animationName) return animation;
            return null;
        }

        internal int FindSlotIndex(string slotName) => Slots.FindIndex(s => s.Name == slotName);
    }

    public class Animation
    {
        public string Name { get; }
        public float Duration { get; set; }

        internal Animation(string name, float duration)
        {
            Name = name;
            Duration = duration;
        }
    }

    public class SlotData
    {
        public int Index { get; }
        internal readonly string Name;
        internal readonly int BoneIndex;
        internal readonly string AttachmentName;

        internal SlotData(int index, string name, int boneIndex, string attachmentName)
        {
            Index = index;
            Name = name;
            BoneIndex = boneIndex;
            AttachmentName = attachmentName;
        }
    }

    public class Attachment
    {
        public string Name { get; }

        internal Attachment(string name) { Name = name; }
    }

    public class Skin
    {
        public struct SkinEntry
        {
            public int SlotIndex { get; }
            public string Name { get; }
            public Attachment Attachment { get; }

            internal SkinEntry(int slotIndex, string name, Attachment attachment)
            {
                SlotIndex = slotIndex;
                Name = name;
                Attachment = attachment;
            }
        }

        readonly List<SkinEntry> mEntries = new List<SkinEntry>();
        internal readonly string Name;

        internal Skin(string name) { Name = name; }

        // Adds the skin's entries of the slot to the list.
        public void GetAttachments(int slotIndex, List<SkinEntry> attachments)
        {
            foreach (var entry in mEntries)
                if (entry.SlotIndex == slotIndex) attachments.Add(entry);
        }

        /// <summary>
        /// Internal here; public on spine-csharp's Skin.
        /// </summary>
        internal void SetAttachment(int slotIndex, string name, Attachment attachment)
        {
            mEntries.RemoveAll(e => e.SlotIndex == slotIndex && e.Name == name);
            mEntries.Add(new SkinEntry(slotIndex, name, attachment));
        }

        internal Attachment GetAttachment(int slotIndex, string name)
        {
            foreach (var entry in mEntries)
                if (entry.SlotIndex == slotIndex && entry.Name == name) return entry.Attachment;
            return null;
        }
    }

    internal static class SkeletonJsonReader
    {
        public static SkeletonData Read(string json)
        {
            var root = JObject.Parse(json);
            var data = new SkeletonData();
            var boneNames = new List<string>();
            if (root["bones"] is JArray bones)
            {
                foreach (var bone in bones)
                {
                    var parent = (string)bone["parent"];
                    boneNames.Add((string)bone["name"]);
                    // An unknown parent name gives -1, and so a root bone, here; spine-csharp's
                    // reader throws instead.
                    data.Bones.Add(((string)bone["name"], parent == null ? -1 : boneNames.IndexOf(parent)));
                }
            }
            if (root["slots"] is JArray slots)
            {
                foreach (var slot in slots)
                {
                    int boneIndex = boneNames.IndexOf((string)slot["bone"]);
                    if (boneIndex < 0) throw new FormatException("Slot bone not found: " + (string)slot["bone"]);
                    data.Slots.Add(new SlotData(data.Slots.Count, (string)slot["name"], boneIndex, (string)slot["attachment"]));
                }
            }
            // Spine 4 writes skins as an array, Spine 3 as an object keyed by skin name.
            if (root["skins"] is JArray skinArray)
                foreach (var skin in skinArray) ReadSkin(data, (string)skin["name"], skin["attachments"] as JObject);
            else if (root["skins"] is JObject skinMap)
                foreach (var skin in skinMap.Properties()) ReadSkin(data, skin.Name, skin.Value as JObject);
            if (root["animations"] is JObject animations)
                foreach (var animation in animations.Properties())
                    data.Animations.Add(new Animation(animation.Name, MaxTime(animation.Value)));
            return data;
        }

        static void ReadSkin(SkeletonData data, string name, JObject attachments)
        {
            var skin = new Skin(name);
            if (attachments != null)
            {
                foreach (var slot in attachments.Properties())
                {
                    int slotIndex = data.FindSlotIndex(slot.Name);
                    if (slotIndex < 0 || !(slot.Value is JObject entries)) continue;
                    foreach (var entry in entries.Properties())
                        skin.SetAttachment(slotIndex, entry.Name, new Attachment((string)entry.Value["name"] ?? entry.Name));
                }
            }
            data.Skins.Add(skin);
            if (name == "default") data.DefaultSkin = skin;
        }

        // An animation lasts until its last key: the largest "time" anywhere in its timelines.
        static float MaxTime(JToken token)
        {
            float max = 0f;
            if (token is JObject obj)
            {
                foreach (var property in obj.Properties())
                {
                    if (property.Name == "time" && (property.Value.Type == JTokenType.Float || property.Value.Type == JTokenType.Integer))
                        max = Math.Max(max, (float)property.Value);
                    else
                        max = Math.Max(max, MaxTime(property.Value));
                }
            }
            else if (token is JArray array)
            {
                foreach (var item in array) max = Math.Max(max, MaxTime(item));
            }
            return max;
        }
    }
}
