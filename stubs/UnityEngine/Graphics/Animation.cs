// Plain stand-in for Unity's legacy Animation component; nothing animates here. Animation is a
// Behaviour holding its default clip, wrap mode and a playing flag; the indexer gives the state of
// the default clip by its name. AnimationClip is only a named object, AnimationState only its wrap mode.
namespace UnityEngine
{
    public class AnimationClip : Object
    {
    }

    public sealed class AnimationState
    {
        public WrapMode wrapMode { get; set; }
    }

    public sealed class Animation : Behaviour
    {
        AnimationState mClipState;

        public AnimationClip clip { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>The state of the default clip when the name is its name, else null.</summary>
        public AnimationState this[string name]
            => clip != null && clip.name == name ? mClipState ??= new AnimationState { wrapMode = wrapMode } : null;

        /// <summary>Plays the default clip; false without one.</summary>
        public bool Play() => isPlaying = clip != null;

        public void Stop() => isPlaying = false;
    }
}
