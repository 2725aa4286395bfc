// Stand-in for QFramework's AudioKit (PlaySound, Settings.IsSoundOn, AudioPlayer). Each player plays
// its clip on an AudioSource of the kit's "AudioManager" GameObject (the engine stand-in moves the
// source on in real time; nothing is heard). A player that does not loop finishes when its source
// stops at the clip's end: the finish callback runs and the player is recycled. Stop recycles
// without the callback. With sound off a player does not start. Clips by name come through ResKit.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QFramework
{
    public class AudioKitSettings
    {
        public BindableProperty<bool> IsSoundOn { get; } = new BindableProperty<bool>(true);
    }

    public static class AudioKit
    {
        public enum PlaySoundModes
        {
            EveryOne,
        }

        public static AudioKitSettings Settings { get; } = new AudioKitSettings();

        public static AudioPlayer PlaySound(string soundName, bool loop = false, Action<AudioPlayer> callBack = null,
            float volume = 1f, float pitch = 1f, PlaySoundModes? playSoundMode = null)
        {
            var loader = ResLoader.Allocate();
            var clip = string.IsNullOrEmpty(soundName) ? null : loader.LoadSync<AudioClip>(soundName);
            var player = new AudioPlayer(loader);
            player.Start(clip, loop, callBack, volume, pitch);
            return player;
        }

        public static AudioPlayer PlaySound(AudioClip clip, bool loop = false, Action<AudioPlayer> callBack = null,
            float volume = 1f, float pitch = 1f, PlaySoundModes? playSoundMode = null)
        {
            var player = new AudioPlayer(null);
            player.Start(clip, loop, callBack, volume, pitch);
            return player;
        }
    }

    public class AudioPlayer
    {
        static readonly List<AudioPlayer> sPlaying = new List<AudioPlayer>();
        static GameObject sManager;
        static bool sTicking;

        ResLoader mLoader;
        AudioSource mSource;
        Action<AudioPlayer> mOnFinish;
        bool mPaused;
        int mPausedAt;

        internal AudioPlayer(ResLoader loader) { mLoader = loader; }

        public bool IsRecycled { get; private set; }

        public AudioPlayer VolumeScale(float volumeScale)
        {
            if (mSource != null) mSource.volume = volumeScale;
            return this;
        }

        public void Pause()
        {
            if (IsRecycled || mPaused || mSource == null) return;
            mPaused = true;
            mPausedAt = mSource.timeSamples;
            mSource.Stop();
        }

        public void Resume()
        {
            if (IsRecycled || !mPaused || mSource == null) return;
            mPaused = false;
            mSource.Play();
            mSource.timeSamples = mPausedAt;
        }

        // Ends playback without the finish callback, as AudioKit's Stop does.
        public void Stop()
        {
            if (IsRecycled) return;
            IsRecycled = true;
            mOnFinish = null;
            sPlaying.Remove(this);
            if (mSource != null)
            {
                mSource.Stop();
                UnityEngine.Object.Destroy(mSource);
            }
            mSource = null;
            mLoader?.Recycle2Cache();
            mLoader = null;
        }

        internal void Start(AudioClip clip, bool loop, Action<AudioPlayer> onFinish, float volume, float pitch)
        {
            if (clip == null)
            {
                Stop();
                return;
            }
            if (!AudioKit.Settings.IsSoundOn.Value) return;
            if (sManager == null)
            {
                sManager = new GameObject("AudioManager");
                UnityEngine.Object.DontDestroyOnLoad(sManager);
            }
            mOnFinish = onFinish;
            mSource = sManager.AddComponent<AudioSource>();
            mSource.playOnAwake = false;
            mSource.clip = clip;
            mSource.loop = loop;
            mSource.volume = volume;
            mSource.pitch = pitch;
            mSource.Play();
            sPlaying.Add(this);
            if (sTicking) return;
            sTicking = true;
            EngineLoop.LateTick += Tick;
        }

        static void Tick()
        {
            foreach (var player in sPlaying.ToArray())
            {
                if (player.IsRecycled || player.mPaused) continue;
                if (player.mSource != null && player.mSource.isPlaying) continue;
                var onFinish = player.mOnFinish;
                player.mOnFinish = null;
                try { onFinish?.Invoke(player); }
                catch (Exception e) { Debug.LogException(e); }
                player.Stop();
            }
        }
    }
}
