using System;
using System.Collections;
using System.IO;
using QFramework;
using UnityEngine;

/// <summary>
/// The legacy chat voice: the TTS audio of text-chat replies, played on the shared
/// AIRuntimeDriver.VoiceAudioSource at the pet voice volume, and the pet's speaking presentation.
/// One reply is voiced at a time; a new one replaces the old. While it is heard
/// AIContextModel.IsPetSpeaking is set.
/// </summary>
public class AIVoiceSystem : AbstractSystem
{
    private SettingModel mSettingModel;
    private AIContextModel mContext;

    private readonly StreamingPcmPlayer mStream = new StreamingPcmPlayer();
    /// <summary>
    /// Every byte of the reply, for the whole-clip and tail-repair paths.
    /// </summary>
    private readonly MemoryStream mArchive = new MemoryStream();
    private string mRequestId = string.Empty;
    private bool mStreamActive;
    private bool mStreamEnded;
    private int mSampleRate;
    private int mChannels;
    private AudioClip mFullClip;
    private double mDrainedAt = -1;
    private int mPlaybackVersion;

    protected override void OnInit()
    {
        mSettingModel = this.GetModel<SettingModel>();
        mContext = this.GetModel<AIContextModel>();
        mSettingModel.PetVoiceVolume.Register(OnPetVoiceVolumeChanged);
        AIRuntimeDriver.CreateIfNeeded();
    }

    protected override void OnDeinit()
    {
        mSettingModel.PetVoiceVolume.UnRegister(OnPetVoiceVolumeChanged);
        StopChatVoice();
    }

    /// <summary>
    /// Stops the chat voice and anything else playing on the shared voice source.
    /// </summary>
    public void ForceStopAllVoiceOutput()
    {
        StopChatVoice();
        var source = GetVoiceSource();
        if (source != null && source.isPlaying)
        {
            source.Stop();
        }
    }

    public void BeginPetSpeakingPresentation()
    {
        this.GetSystem<PetAnimationSystem>()?.TryPlaySpeaking();
    }

    /// <summary>
    /// Puts the pet back from its speaking clip to its state clip.
    /// </summary>
    public void EndPetSpeakingPresentation()
    {
        var animation = this.GetSystem<PetAnimationSystem>();
        if (animation == null)
        {
            return;
        }

        if (this.GetSystem<PetPresentationSystem>().IsActive)
        {
            animation.Refresh();
            return;
        }

        var key = this.GetModel<PetRuntimeModel>().CurrentAnimationLogicKey;
        if (key == nameof(PetAnimationSlot.Speaking)
            || key == nameof(PetAnimationSlot.EdgeLeftSpeaking)
            || key == nameof(PetAnimationSlot.EdgeRightSpeaking))
        {
            animation.ResetContextAndRefresh();
        }
    }

    /// <summary>
    /// Starts the voice of one reply (PCM16). Nothing is played while voice output is off or the
    /// legacy voice is handed to a realtime call.
    /// </summary>
    public void BeginChatVoice(string requestId, int sampleRate, int channels)
    {
        StopChatVoice();
        if (!mSettingModel.EnableVoiceOutput.Value || LegacyVoiceHandoff.Blocked)
        {
            return;
        }

        var source = GetVoiceSource();
        if (source == null)
        {
            return;
        }

        mRequestId = requestId ?? string.Empty;
        mSampleRate = sampleRate > 0 ? sampleRate : 16000;
        mChannels = channels > 0 ? channels : 1;
        AudioSettings.GetDSPBufferSize(out var bufferLength, out var bufferCount);
        mStream.BeginStream(mRequestId, mSampleRate, mChannels,
            VoicePcmPlayback.PrebufferSamples(mSampleRate, mChannels, bufferLength, bufferCount));
        mStreamActive = true;
        mStreamEnded = false;
        mDrainedAt = -1;
        source.volume = Mathf.Clamp01(mSettingModel.PetVoiceVolume.Value);
        var version = ++mPlaybackVersion;
        AIRuntimeDriver.Instance.Run(CoPlay(version));
    }

    /// <summary>
    /// Audio of a reply that is not the one being voiced is dropped.
    /// </summary>
    public void AppendChatVoice(string requestId, byte[] pcm)
    {
        if (!mStreamActive || mStreamEnded || pcm == null || pcm.Length == 0 || requestId != mRequestId)
        {
            return;
        }

        mStream.AppendPcm16(pcm);
        mArchive.Write(pcm, 0, pcm.Length);
    }

    public void EndChatVoice(string requestId)
    {
        if (!mStreamActive || mStreamEnded || requestId != mRequestId)
        {
            return;
        }

        mStreamEnded = true;
        mStream.MarkStreamEnded(VoicePcmPlayback.StopGraceSeconds);
    }

    /// <summary>
    /// Stops the chat voice at once; other sounds on the shared source are left alone.
    /// </summary>
    public void StopChatVoice()
    {
        if (!mStreamActive)
        {
            return;
        }

        FinishStream();
    }

    private IEnumerator CoPlay(int version)
    {
        while (version == mPlaybackVersion && !AIRuntimeDriver.IsShuttingDown)
        {
            if (!TickPlayback())
            {
                yield break;
            }

            yield return null;
        }
    }

    /// <summary>
    /// Same lifecycle as the realtime call player: a reply that ended before it started plays as
    /// one clip; a streamed reply is done once the stream is drained and stable for the tail
    /// padding, and any archived audio the reader never reached is replayed as a clip.
    /// </summary>
    private bool TickPlayback()
    {
        var source = GetVoiceSource();
        if (source == null)
        {
            FinishStream();
            return false;
        }

        if (mFullClip != null)
        {
            if (source.isPlaying && source.clip == mFullClip)
            {
                return true;
            }

            FinishStream();
            return false;
        }

        if (!mStream.PlaybackStarted)
        {
            if (mStreamEnded)
            {
                return PlayArchive(source, mArchive.ToArray());
            }

            if (mStream.TryStartPlayback(source))
            {
                OnPlaybackStarted();
            }

            return true;
        }

        if (!mStream.IsDrainStableComplete(VoicePcmPlayback.DrainStableSeconds))
        {
            mDrainedAt = -1;
            return true;
        }

        var now = AudioSettings.dspTime;
        if (mDrainedAt < 0)
        {
            mDrainedAt = now;
            return true;
        }

        if (now - mDrainedAt < VoicePcmPlayback.TailPaddingSeconds)
        {
            return true;
        }

        var pcm = mArchive.ToArray();
        byte[] tail;
        try
        {
            tail = VoicePcmPlayback.BuildTail(pcm, mStream.ConsumedSamples, mSampleRate, mChannels);
        }
        finally
        {
            Array.Clear(pcm, 0, pcm.Length);
        }

        if (tail != null)
        {
            return PlayArchive(source, tail);
        }

        FinishStream();
        return false;
    }

    private bool PlayArchive(AudioSource source, byte[] pcm)
    {
        try
        {
            mStream.Reset(source);
            mFullClip = VoicePcmPlayback.BuildClip(pcm, mSampleRate, mChannels);
        }
        finally
        {
            Array.Clear(pcm, 0, pcm.Length);
        }

        if (mFullClip == null)
        {
            FinishStream();
            return false;
        }

        source.loop = false;
        source.clip = mFullClip;
        source.Play();
        OnPlaybackStarted();
        return true;
    }

    private void OnPlaybackStarted()
    {
        if (mContext.IsPetSpeaking)
        {
            return;
        }

        mContext.IsPetSpeaking = true;
        BeginPetSpeakingPresentation();
    }

    private void FinishStream()
    {
        ++mPlaybackVersion;
        var source = GetVoiceSource();
        // A source that has been given another clip meanwhile is not stopped.
        mStream.Reset(mFullClip != null && source != null && source.clip != mFullClip ? null : source);
        if (mFullClip != null)
        {
            UnityEngine.Object.Destroy(mFullClip);
            mFullClip = null;
        }

        // The reply's audio is zeroed before the buffer is reused.
        Array.Clear(mArchive.GetBuffer(), 0, (int)mArchive.Length);
        mArchive.SetLength(0);
        mStreamActive = false;
        mStreamEnded = false;
        mDrainedAt = -1;
        mRequestId = string.Empty;

        if (!mContext.IsPetSpeaking)
        {
            return;
        }

        mContext.IsPetSpeaking = false;
        // Another voice still speaking keeps the presentation.
        if (!mContext.IsRealtimeSpeaking && !mContext.IsBubbleSpeaking)
        {
            EndPetSpeakingPresentation();
        }
    }

    private void OnPetVoiceVolumeChanged(float volume)
    {
        if (!mStreamActive)
        {
            return;
        }

        var source = GetVoiceSource();
        if (source != null)
        {
            source.volume = Mathf.Clamp01(volume);
        }
    }

    private static AudioSource GetVoiceSource()
    {
        return AIRuntimeDriver.TryGetInstance(out var driver) ? driver.VoiceAudioSource : null;
    }
}
