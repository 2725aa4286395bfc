// Stand-in for spine-csharp's AnimationState and TrackEntry: tracks and their entries are kept and
// advanced by Update; Complete fires when an entry's animation time passes its end (every cycle when
// looping), Interrupt and End fire when an entry is replaced. Animations the data does not know play
// with a default duration of 1 s. Nothing is posed or mixed.
using System.Collections.Generic;

namespace Spine
{
    public class AnimationState
    {
        public delegate void TrackEntryDelegate(TrackEntry trackEntry);

        const float UnknownAnimationDuration = 1f;

        readonly SkeletonData mData;
        readonly List<TrackEntry> mTracks = new List<TrackEntry>();

        /// <summary>
        /// Takes SkeletonData here, while spine-csharp's public constructor takes an
        /// AnimationStateData.
        /// </summary>
        internal AnimationState(SkeletonData data) { mData = data; }

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        {
            // spine-csharp throws ArgumentException for a name the data lacks; this stub plays it
            // for UnknownAnimationDuration instead.
            var animation = mData?.FindAnimation(animationName) ?? new Animation(animationName, UnknownAnimationDuration);
            while (mTracks.Count <= trackIndex) mTracks.Add(null);
            var current = mTracks[trackIndex];
            var entry = new TrackEntry(trackIndex, animation, loop);
            mTracks[trackIndex] = entry;
            if (current != null)
            {
                current.RaiseInterrupt();
                current.RaiseEnd();
            }
            return entry;
        }

        public TrackEntry GetCurrent(int trackIndex) =>
            trackIndex >= 0 && trackIndex < mTracks.Count ? mTracks[trackIndex] : null;

        public void Update(float delta)
        {
            for (int i = 0; i < mTracks.Count; i++)
            {
                var entry = mTracks[i];
                entry?.Advance(delta);
            }
        }
    }

    public class TrackEntry
    {
        bool mCompleted;
        float mMixDuration, mDelay;

        public int TrackIndex { get; }
        public Animation Animation { get; }
        public bool Loop { get; set; }
        public float TimeScale { get; set; } = 1f;
        public float TrackTime { get; set; }
        public float AnimationStart { get; set; }
        public float AnimationEnd { get; set; }

        public event AnimationState.TrackEntryDelegate Interrupt, End, Complete;

        internal TrackEntry(int trackIndex, Animation animation, bool loop)
        {
            TrackIndex = trackIndex;
            Animation = animation;
            Loop = loop;
            AnimationEnd = animation.Duration;
        }

        public void SetMixDuration(float mixDuration, float delay)
        {
            mMixDuration = mixDuration;
            mDelay = delay;
        }

        internal void Advance(float delta)
        {
            float previous = TrackTime;
            TrackTime += delta * TimeScale;
            float duration = AnimationEnd - AnimationStart;
            bool complete;
            if (Loop)
                complete = duration <= 0f || (int)(TrackTime / duration) > (int)(previous / duration);
            else
                complete = !mCompleted && TrackTime >= duration;
            if (!complete) return;
            mCompleted = true;
            Complete?.Invoke(this);
        }

        internal void RaiseInterrupt() => Interrupt?.Invoke(this);

        internal void RaiseEnd() => End?.Invoke(this);

        public override string ToString() => Animation?.Name ?? "<none>";
    }
}
