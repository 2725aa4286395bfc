// Stand-in for spine-unity's SkeletonRenderer, SkeletonAnimation, SkeletonDataAsset and the SpineBone
// inspector attribute: the skeleton and its animation state are built from the data asset's JSON and
// the state is advanced every frame on the engine loop (EngineLoop.LateTick); nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Spine.Unity
{
    public class SkeletonDataAsset : ScriptableObject
    {
        public TextAsset skeletonJSON;

        SkeletonData mSkeletonData;

        public SkeletonData GetSkeletonData(bool quiet)
        {
            if (mSkeletonData != null) return mSkeletonData;
            if (skeletonJSON == null)
            {
                if (!quiet) Debug.LogError("Skeleton JSON file not set for SkeletonData asset: " + name, this);
                return null;
            }
            try
            {
                mSkeletonData = SkeletonJsonReader.Read(skeletonJSON.text);
            }
            catch (Exception e)
            {
                if (!quiet) Debug.LogError("Error reading skeleton JSON file for SkeletonData asset: " + name + "\n" + e.Message, this);
            }
            return mSkeletonData;
        }
    }

    public class SkeletonRenderer : MonoBehaviour
    {
        public delegate void SkeletonRendererDelegate(SkeletonRenderer skeletonRenderer);

        public SkeletonDataAsset skeletonDataAsset;

        [NonSerialized] public bool valid;

        Skeleton mSkeleton;

        public event SkeletonRendererDelegate OnRebuild;

        public SkeletonDataAsset SkeletonDataAsset => skeletonDataAsset;

        public Skeleton Skeleton
        {
            get
            {
                Initialize(false);
                return mSkeleton;
            }
        }

        // Builds the skeleton from the data asset; without overwrite a valid skeleton is kept.
        public virtual void Initialize(bool overwrite, bool quiet = false)
        {
            if (valid && !overwrite) return;
            valid = false;
            mSkeleton = null;
            if (skeletonDataAsset == null) return;
            var data = skeletonDataAsset.GetSkeletonData(quiet);
            if (data == null) return;
            mSkeleton = new Skeleton(data);
            valid = true;
            OnRebuild?.Invoke(this);
        }
    }

    public class SkeletonAnimation : SkeletonRenderer
    {
        static readonly HashSet<SkeletonAnimation> sLive = new HashSet<SkeletonAnimation>(ReferenceEqualityComparer.Instance);

        Spine.AnimationState mState;

        public bool UnscaledTime { get; set; }

        public Spine.AnimationState AnimationState
        {
            get
            {
                Initialize(false);
                return mState;
            }
        }

        static SkeletonAnimation()
        {
            EngineLoop.LateTick += Tick;
        }

        public override void Initialize(bool overwrite, bool quiet = false)
        {
            if (valid && !overwrite) return;
            mState = null;
            base.Initialize(overwrite, quiet);
            if (!valid) return;
            mState = new Spine.AnimationState(skeletonDataAsset.GetSkeletonData(true));
            sLive.Add(this);
        }

        // Advances every enabled skeleton's state by the frame time; destroyed ones are dropped.
        static void Tick()
        {
            if (sLive.Count == 0) return;
            foreach (var animation in new List<SkeletonAnimation>(sLive))
            {
                if (animation == null)
                {
                    sLive.Remove(animation);
                    continue;
                }
                if (!animation.isActiveAndEnabled || animation.mState == null) continue;
                animation.mState.Update(animation.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
            }
        }
    }

    // Inspector picker for a bone name; no effect at runtime.
    [AttributeUsage(AttributeTargets.Field)]
    public class SpineBone : Attribute
    {
        public SpineBone(string startsWith = "", string dataField = "", bool includeNone = true, bool fallbackToTextField = false)
        {
        }
    }
}
