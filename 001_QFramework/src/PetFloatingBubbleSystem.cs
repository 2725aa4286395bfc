using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using QFramework;
using UnityEngine;

/// <summary>
/// 固定对话泡泡播放系统。
///
/// 职责边界：
/// - `AII-6.4` LLM 聊天气泡已独立链路。
/// - 本系句子对话固定语音气泡（工作/会议/巡检/应答）。
/// - 不承担 AI 文本流式输出、TTS 语音播报以及 LLM 聊天气泡逻辑。
///
/// 与语音对话/聊天泡泡的并行策略：
/// - 语音对话与 LLM 聊天气泡之间先保持 `AII-6.3` 的“文本与音频并行”策略。
/// - 固定对话泡泡语音能力独立运行，展示文本仍保持并行显示。
/// </summary>
public class PetFloatingBubbleSystem : AbstractSystem
{
    private const float MinimumDisplayDurationSeconds = 3f;
    private const float PerCharacterDurationSeconds = 0.12f;
    private const string BubbleVoiceAudioSourceName = "PetBubbleVoiceAudioSource";
    private const string FixedBubbleVoiceWavRelativeDir = "Res/Audio/audio_test";

    private PetFloatingBubbleModel mModel;
    private readonly Queue<BubblePlaybackTask> mPendingQueue = new Queue<BubblePlaybackTask>();
    private BubblePlaybackTask mCurrentTask;
    private AIContextModel mAiContextModel;
    private AIVoiceSystem mAiVoiceSystem;
    private PetBubbleLineCfgSystem mLineCfgSystem;
    private SettingModel mSettingModel;
    private IUnRegister mPlayRequestUnregister;
    private IUnRegister mFixedLineReceivedUnregister;
    private IUnRegister mDynamicReadyUnregister;
    private ResLoader mResLoader;
    private AudioSource mBubbleVoiceAudioSource;
    private int mBubbleVoicePlayToken;
    private int mBubbleAudioLoadToken;
    private bool mPreparingReply;
    private float mPrepareDeadline;
    private const float AudioPrepareTimeoutSeconds = 15f;

    // 主线程后台解码的接力槽：IEnumerator 的迭代器类是编译器生成的 sealed class，
    // 无法写构造函数静态化，因此用字段承接解码结果，后台线程只返回 PCM，不碰 Unity 对象。
    private DecodedPcm mDecodedPcmScratch;

    protected override void OnInit()
    {
        mModel = this.GetModel<PetFloatingBubbleModel>();
        mLineCfgSystem = this.GetSystem<PetBubbleLineCfgSystem>();
        mAiContextModel = this.GetModel<AIContextModel>();
        mAiVoiceSystem = this.GetSystem<AIVoiceSystem>();
        mSettingModel = this.GetModel<SettingModel>();
        mResLoader = ResLoader.Allocate();
        EnsureBubbleVoiceAudioSource();
        mSettingModel.EnableVoiceOutput.Register(OnVoiceOutputChanged);
        mSettingModel.PetVoiceVolume.Register(OnVoiceVolumeChanged);
        mSettingModel.EnableInteractionSound.Register(OnInteractionSoundChanged);

        var architecture = ((IBelongToArchitecture)this).GetArchitecture();
        mPlayRequestUnregister = architecture.RegisterEvent<PetFloatingBubblePlayRequestEvent>(OnPlayRequest);
        mFixedLineReceivedUnregister = architecture.RegisterEvent<PetBubbleFixedLineReceivedEvent>(OnFixedLineReceived);
        mDynamicReadyUnregister = architecture.RegisterEvent<PetBubbleDynamicReadyEvent>(OnDynamicReady);
    }

    protected override void OnDeinit()
    {
        mSettingModel.EnableVoiceOutput.UnRegister(OnVoiceOutputChanged);
        mSettingModel.PetVoiceVolume.UnRegister(OnVoiceVolumeChanged);
        mSettingModel.EnableInteractionSound.UnRegister(OnInteractionSoundChanged);
        mPlayRequestUnregister?.UnRegister();
        mFixedLineReceivedUnregister?.UnRegister();
        mDynamicReadyUnregister?.UnRegister();
        mPlayRequestUnregister = null;
        mFixedLineReceivedUnregister = null;
        mDynamicReadyUnregister = null;
        ClearPlaybackState(notifyStateChange: false);
        mResLoader?.Recycle2Cache();
        mResLoader = null;
    }

    public void ResetSession()
    {
        ClearPlaybackState(notifyStateChange: true);
    }

    private void ClearPlaybackState(bool notifyStateChange)
    {
        mPreparingReply = false;
        StopBubbleVoice();
        mBubbleAudioLoadToken++;
        ReleaseCurrentTask();
        ClearPendingQueue();
        mModel.IsVisible = false;
        mModel.CurrentText = string.Empty;
        mModel.ExpireAtUnscaledTime = 0f;
        mModel.Version++;
        if (notifyStateChange)
        {
            this.SendEvent(new PetFloatingBubbleStateChangedEvent
            {
                IsVisible = false,
                Version = mModel.Version
            });
        }
    }

    /// <summary>
    /// 由 BootManager 驱动的推进入口，替代系统级协程/Update。
    /// </summary>
    public void Tick()
    {
        HandleChatVoicePriority();

        if (mPreparingReply)
        {
            if (Time.unscaledTime >= mPrepareDeadline)
            {
                // 超时后放弃当前语音加载，直接展示文本。
                mBubbleAudioLoadToken++;
                mCurrentTask.VoiceDiscarded = true;
                ShowPreparedReply(mCurrentTask);
            }
            return;
        }

        if (mModel.IsVisible)
        {
            if (Time.unscaledTime < mModel.ExpireAtUnscaledTime)
            {
                return;
            }

            HideCurrentBubble();
        }

        if (mPendingQueue.Count > 0)
        {
            PlayNextBubble();
        }
    }

    public void Show(string text, float durationSeconds = 0f)
    {
        EnqueueTask(new BubblePlaybackTask
        {
            Text = text,
            DurationSeconds = durationSeconds
        });
    }

    public void HideCurrentBubble()
    {
        if (!mModel.IsVisible)
        {
            return;
        }

        mModel.IsVisible = false;
        mModel.CurrentText = string.Empty;
        mModel.ExpireAtUnscaledTime = 0f;
        mModel.Version++;

        this.SendEvent(new PetFloatingBubbleStateChangedEvent
        {
            IsVisible = false,
            Version = mModel.Version
        });
    }

    private void OnVoiceOutputChanged(bool enabled)
    {
        if (enabled)
        {
            return;
        }

        mBubbleAudioLoadToken++;
        StopBubbleVoice();
        if (mCurrentTask != null)
        {
            mCurrentTask.VoiceDiscarded = true;
            DisposeTaskAudio(mCurrentTask);
            if (mPreparingReply)
            {
                ShowPreparedReply(mCurrentTask);
            }
        }

        foreach (var task in mPendingQueue)
        {
            task.VoiceDiscarded = true;
        }
    }

    private bool UsesLocalClickAudio(BubblePlaybackTask task)
    {
        return mSettingModel.EnableInteractionSound.Value
            && task != null
            && string.Equals(task.Source, "click_response", StringComparison.OrdinalIgnoreCase);
    }

    private void OnInteractionSoundChanged(bool enabled)
    {
        if (!enabled)
        {
            return;
        }

        foreach (var task in mPendingQueue)
        {
            if (UsesLocalClickAudio(task))
            {
                task.VoiceDiscarded = true;
            }
        }

        if (!UsesLocalClickAudio(mCurrentTask))
        {
            return;
        }

        mBubbleAudioLoadToken++;
        StopBubbleVoice();
        mCurrentTask.VoiceDiscarded = true;
        DisposeTaskAudio(mCurrentTask);
        if (mPreparingReply)
        {
            ShowPreparedReply(mCurrentTask);
        }
    }

    private void OnPlayRequest(PetFloatingBubblePlayRequestEvent e)
    {
        EnqueueTask(new BubblePlaybackTask
        {
            Text = e.Text,
            DurationSeconds = e.DurationSeconds
        });
    }

    private void OnFixedLineReceived(PetBubbleFixedLineReceivedEvent e)
    {
        if (TryCreateTaskFromFixedLine(e, out var task))
        {
            EnqueueTask(task);
        }
    }

    private void OnDynamicReady(PetBubbleDynamicReadyEvent e)
    {
        if (TryCreateTaskFromDynamicReady(e, out var task))
        {
            EnqueueTask(task);
        }
    }

    private bool TryCreateTaskFromFixedLine(PetBubbleFixedLineReceivedEvent e, out BubblePlaybackTask task)
    {
        task = null;
        if (mLineCfgSystem == null)
        {
            return false;
        }

        var line = mLineCfgSystem.GetLine(e.LineId);
        if (line == null || string.IsNullOrWhiteSpace(line.bubbleText))
        {
            return false;
        }

        task = new BubblePlaybackTask
        {
            TaskId = e.LineId ?? string.Empty,
            Source = string.IsNullOrWhiteSpace(e.Source) ? line.source ?? string.Empty : e.Source,
            Text = line.bubbleText,
            VoiceKey = line.voiceKey
        };
        return true;
    }

    private bool TryCreateTaskFromDynamicReady(PetBubbleDynamicReadyEvent e, out BubblePlaybackTask task)
    {
        task = null;
        if (string.IsNullOrWhiteSpace(e.Text))
        {
            return false;
        }

        task = new BubblePlaybackTask
        {
            TaskId = e.BubbleId ?? string.Empty,
            Source = e.Source ?? string.Empty,
            RequestId = e.RequestId ?? string.Empty,
            StreamId = e.StreamId ?? string.Empty,
            Text = e.Text,
            PcmBytes = e.PcmBytes,
            SampleRate = e.SampleRate,
            Channels = e.Channels
        };
        return true;
    }

    private void EnqueueTask(BubblePlaybackTask task)
    {
        if (LegacyVoiceHandoff.Blocked)
        {
            // 新系统已接管语音表现层，禁止旧气泡语音继续播放。
            return;
        }

        if (task == null || string.IsNullOrWhiteSpace(task.Text))
        {
            return;
        }

        if (task.DurationSeconds <= 0f)
        {
            task.DurationSeconds = ResolveDisplayDuration(task.Text);
        }

        if (!mSettingModel.EnableVoiceOutput.Value || UsesLocalClickAudio(task))
        {
            task.VoiceDiscarded = true;
        }

        mPendingQueue.Enqueue(task);
        if (!mModel.IsVisible && !mPreparingReply)
        {
            PlayNextBubble();
        }
    }

    private void PlayNextBubble()
    {
        if (mPreparingReply || mPendingQueue.Count <= 0)
        {
            return;
        }

        StopBubbleVoice();
        mBubbleAudioLoadToken++;
        ReleaseCurrentTask();
        var task = mPendingQueue.Dequeue();
        mCurrentTask = task;
        mPreparingReply = true;
        mPrepareDeadline = Time.unscaledTime + AudioPrepareTimeoutSeconds;
        var loadToken = mBubbleAudioLoadToken;
        AIRuntimeDriver.Instance.Run(PrepareAndPlayBubbleVoiceAsync(loadToken, task));
    }

    private void ShowPreparedReply(BubblePlaybackTask task)
    {
        if (task == null || task != mCurrentTask)
        {
            return;
        }

        mPreparingReply = false;
        ShowImmediately(task.Text, task.DurationSeconds);
        LogBubbleShow(task);
    }

    private void ShowImmediately(string text, float durationSeconds)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        mModel.CurrentText = text;
        mModel.IsVisible = true;
        mModel.ExpireAtUnscaledTime = Time.unscaledTime + Mathf.Max(MinimumDisplayDurationSeconds, durationSeconds);
        mModel.Version++;

        this.SendEvent(new PetFloatingBubbleStateChangedEvent
        {
            IsVisible = true,
            Version = mModel.Version
        });
    }

    private float ResolveDisplayDuration(string text)
    {
        var characterCount = string.IsNullOrWhiteSpace(text)
            ? 0
            : text.Trim().Length;
        return Mathf.Max(MinimumDisplayDurationSeconds, characterCount * PerCharacterDurationSeconds);
    }

    private void HandleChatVoicePriority()
    {
        if (!IsChatVoicePlaying() || !IsBubbleVoicePlaying())
        {
            return;
        }

        StopBubbleVoice();
        if (mCurrentTask != null)
        {
            mCurrentTask.VoiceDiscarded = true;
        }
        DisposeTaskAudio(mCurrentTask);
    }

    private IEnumerator PrepareAndPlayBubbleVoiceAsync(int loadToken, BubblePlaybackTask task)
    {
        if (task == null
            || task.VoiceDiscarded
            || !mSettingModel.EnableVoiceOutput.Value
            || !task.HasPendingAudio()
            || IsChatVoicePlaying())
        {
            if (task != null && IsChatVoicePlaying())
            {
                task.VoiceDiscarded = true;
            }

            if (IsLoadStillValid(loadToken, task))
            {
                ShowPreparedReply(task);
            }
            yield break;
        }

        AudioClip clip = null;
        var destroyClip = false;
        yield return LoadAudioClipAsync(task, loadToken, (loadedClip, shouldDestroy) =>
        {
            clip = loadedClip;
            destroyClip = shouldDestroy;
        });

        if (!IsLoadStillValid(loadToken, task))
        {
            if (destroyClip && clip != null)
            {
                UnityEngine.Object.Destroy(clip);
            }
            yield break;
        }

        if (clip == null)
        {
            if (string.IsNullOrWhiteSpace(task.VoiceKey))
            {
                task.VoiceDiscarded = true;
            }
            ShowPreparedReply(task);
            yield break;
        }

        if (IsChatVoicePlaying())
        {
            task.VoiceDiscarded = true;
            if (destroyClip)
            {
                UnityEngine.Object.Destroy(clip);
            }
            ShowPreparedReply(task);
            yield break;
        }

        task.PreparedAudioClip = clip;
        task.DestroyPreparedAudioClipWhenDisposed = destroyClip;
        task.DurationSeconds = Mathf.Max(task.DurationSeconds, clip.length);
        StartPreparedBubbleVoice(task);
        ShowPreparedReply(task);
    }

    private IEnumerator LoadAudioClipAsync(BubblePlaybackTask task, int loadToken, Action<AudioClip, bool> onLoaded)
    {
        if (!string.IsNullOrWhiteSpace(task.VoiceKey))
        {
            AudioClip abClip = null;
            yield return TryLoadAbAudioClipAsync(task, loadToken, clip => abClip = clip);
            if (abClip != null)
            {
                onLoaded(abClip, false);
                yield break;
            }

            var wavPath = ResolveVoiceKeyWavPath(task.VoiceKey);
            if (!string.IsNullOrWhiteSpace(wavPath))
            {
                yield return DecodeOnBackground(() => DecodeWavFile(wavPath), loadToken);
                if (IsLoadStillValid(loadToken, task) && TryCreateClipFromScratch(task.VoiceKey, out var streamedClip))
                {
                    onLoaded(streamedClip, true);
                    yield break;
                }
            }

            var request = Resources.LoadAsync<AudioClip>(task.VoiceKey);
            yield return request;
            if (IsLoadStillValid(loadToken, task))
            {
                onLoaded(request.asset as AudioClip, false);
            }
            yield break;
        }

        if (task.PcmBytes == null || task.PcmBytes.Length == 0)
        {
            onLoaded(null, false);
            yield break;
        }

        var pcmBytes = task.PcmBytes;
        var sampleRate = task.SampleRate;
        var channels = task.Channels;
        yield return DecodeOnBackground(() => DecodePcm16(pcmBytes, sampleRate, channels), loadToken);
        if (IsLoadStillValid(loadToken, task) && TryCreateClipFromScratch("PetBubble_PCM", out var pcmClip))
        {
            onLoaded(pcmClip, true);
        }
    }

    /// <summary>
    /// 把纯 CPU 的字节解码放进后台线程，避免大段 TTS 音频卡住主线程动画。
    /// 后台任务只产出托管 PCM 数组；AudioClip 必须返回主线程创建。
    /// 任务已排队（Task.Run 在线程池同样会排队）时切章必须能真正取消，
    /// 因此令牌失效就放弃结果，而不是傻等解码跑完。
    /// </summary>
    private IEnumerator DecodeOnBackground(Func<DecodedPcm> decode, int loadToken)
    {
        mDecodedPcmScratch = default;
        var decoding = Task.Run(decode);
        while (!decoding.IsCompleted)
        {
            if (loadToken != mBubbleAudioLoadToken)
            {
                yield break;
            }

            yield return null;
        }

        if (decoding.IsFaulted)
        {
            yield break;
        }

        if (loadToken == mBubbleAudioLoadToken && !decoding.IsCanceled)
        {
            mDecodedPcmScratch = decoding.Result;
        }
    }

    private bool TryCreateClipFromScratch(string clipName, out AudioClip clip)
    {
        clip = null;
        var decoded = mDecodedPcmScratch;
        if (decoded.Samples == null || decoded.Frames <= 0)
        {
            return false;
        }

        clip = AudioClip.Create(clipName, decoded.Frames, decoded.Channels, decoded.SampleRate, false);
        clip.SetData(decoded.Samples, 0);
        return true;
    }

    private bool IsLoadStillValid(int loadToken, BubblePlaybackTask task)
    {
        return loadToken == mBubbleAudioLoadToken && (task == null || mCurrentTask == task);
    }

    private IEnumerator TryLoadAbAudioClipAsync(BubblePlaybackTask task, int loadToken, Action<AudioClip> onLoaded)
    {
        if (mResLoader == null)
        {
            yield break;
        }

        var searchKeys = ResSearchKeys.Allocate(task.VoiceKey, null, typeof(AudioClip));
        var exists = AssetBundleSettings.AssetBundleConfigFile.GetAssetData(searchKeys) != null;
        searchKeys.Recycle2Cache();
        if (!exists)
        {
            yield break;
        }

        AudioClip abClip = null;
        var loadCallbackDone = false;
        mResLoader.Add2Load<AudioClip>(task.VoiceKey, (success, res) =>
        {
            if (success)
            {
                if (res?.Asset is AudioClip clip)
                {
                    abClip = clip;
                }
            }

            loadCallbackDone = true;
        });

        var loadAsyncDone = false;
        mResLoader.LoadAsync(() => loadAsyncDone = true);
        while (!loadAsyncDone || !loadCallbackDone)
        {
            if (!IsLoadStillValid(loadToken, task))
            {
                yield break;
            }

            yield return null;
        }

        if (abClip != null)
        {
            onLoaded(abClip);
        }
    }

    private static void LogBubbleShow(BubblePlaybackTask task)
    {
#if UNITY_EDITOR
        Debug.Log($"[Bubble] 显示 taskId={task.TaskId}, source={task.Source}, text={task.Text}, sampleRate={task.SampleRate}, channels={task.Channels}");
#endif
    }

    private static void LogBubbleVoicePlay(BubblePlaybackTask task)
    {
#if UNITY_EDITOR
        if (task?.PreparedAudioClip != null)
        {
            Debug.Log($"[Bubble] 语音播放 taskId={task.TaskId}, voiceKey={task.VoiceKey}, sampleRate={task.SampleRate}, channels={task.Channels}");
        }
#endif
    }

    private void StartPreparedBubbleVoice(BubblePlaybackTask task)
    {
        if (task?.PreparedAudioClip == null || task.VoiceDiscarded || !mSettingModel.EnableVoiceOutput.Value)
        {
            return;
        }

        LogBubbleVoicePlay(task);
        EnsureBubbleVoiceAudioSource();
        if (mBubbleVoiceAudioSource == null)
        {
            DisposeTaskAudio(task);
            return;
        }

        ApplyBubbleVoiceVolume();
        StopBubbleVoice();
        mBubbleVoiceAudioSource.clip = task.PreparedAudioClip;
        mBubbleVoiceAudioSource.Play();
        BeginBubbleSpeakingPresentation();

        AIRuntimeDriver.Instance.Run(WaitForBubbleVoiceFinish(++mBubbleVoicePlayToken, task));
    }

    private IEnumerator WaitForBubbleVoiceFinish(int playToken, BubblePlaybackTask task)
    {
        while (mBubbleVoiceAudioSource != null && mBubbleVoiceAudioSource.isPlaying)
        {
            if (playToken != mBubbleVoicePlayToken)
            {
                yield break;
            }

            yield return null;
        }

        if (playToken != mBubbleVoicePlayToken)
        {
            yield break;
        }

        if (mBubbleVoiceAudioSource != null)
        {
            mBubbleVoiceAudioSource.clip = null;
        }

        DisposeTaskAudio(task);
        EndBubbleSpeakingPresentationIfNeeded();
    }

    private void StopBubbleVoice()
    {
        mBubbleVoicePlayToken++;
        EndBubbleSpeakingPresentationIfNeeded();
        if (mBubbleVoiceAudioSource == null)
        {
            return;
        }

        if (mBubbleVoiceAudioSource.isPlaying)
        {
            mBubbleVoiceAudioSource.Stop();
        }

        mBubbleVoiceAudioSource.loop = false;
        mBubbleVoiceAudioSource.clip = null;
    }

    private void BeginBubbleSpeakingPresentation()
    {
        if (mAiContextModel == null)
        {
            return;
        }

        mAiContextModel.IsBubbleSpeaking = true;
        mAiVoiceSystem?.BeginPetSpeakingPresentation();
    }

    private void EndBubbleSpeakingPresentationIfNeeded()
    {
        if (mAiContextModel == null || !mAiContextModel.IsBubbleSpeaking)
        {
            return;
        }

        mAiContextModel.IsBubbleSpeaking = false;
        if (!IsChatVoicePlaying())
        {
            mAiVoiceSystem?.EndPetSpeakingPresentation();
        }
    }

    private void ReleaseCurrentTask()
    {
        if (mCurrentTask == null)
        {
            return;
        }

        DisposeTaskAudio(mCurrentTask);
        mCurrentTask = null;
    }

    private void ClearPendingQueue()
    {
        while (mPendingQueue.Count > 0)
        {
            DisposeTaskAudio(mPendingQueue.Dequeue());
        }
    }

    private void DisposeTaskAudio(BubblePlaybackTask task)
    {
        if (task?.PreparedAudioClip == null)
        {
            return;
        }

        if (task.DestroyPreparedAudioClipWhenDisposed)
        {
            UnityEngine.Object.Destroy(task.PreparedAudioClip);
        }
        task.PreparedAudioClip = null;
        task.DestroyPreparedAudioClipWhenDisposed = false;
    }

    private bool IsChatVoicePlaying()
    {
        return mAiContextModel != null && mAiContextModel.IsSpeaking;
    }

    private bool IsBubbleVoicePlaying()
    {
        return mBubbleVoiceAudioSource != null && mBubbleVoiceAudioSource.isPlaying;
    }

    private void EnsureBubbleVoiceAudioSource()
    {
        if (mBubbleVoiceAudioSource != null)
        {
            return;
        }

        AIRuntimeDriver.CreateIfNeeded();
        var driverTransform = AIRuntimeDriver.Instance != null ? AIRuntimeDriver.Instance.transform : null;
        if (driverTransform == null)
        {
            return;
        }

        var audioSourceTransform = driverTransform.Find(BubbleVoiceAudioSourceName);
        if (audioSourceTransform == null)
        {
            var gameObject = new GameObject(BubbleVoiceAudioSourceName);
            gameObject.transform.SetParent(driverTransform, false);
            mBubbleVoiceAudioSource = gameObject.AddComponent<AudioSource>();
        }
        else
        {
            mBubbleVoiceAudioSource = audioSourceTransform.GetComponent<AudioSource>()
                                      ?? audioSourceTransform.gameObject.AddComponent<AudioSource>();
        }

        mBubbleVoiceAudioSource.playOnAwake = false;
        mBubbleVoiceAudioSource.loop = false;
        mBubbleVoiceAudioSource.pitch = 1f;
        ApplyBubbleVoiceVolume();
    }

    /// <summary>
    /// 响应设置面板中宠物语音音量拖拽，正在播放的气泡语音也立即生效。
    /// </summary>
    private void OnVoiceVolumeChanged(float volume)
    {
        if (mBubbleVoiceAudioSource != null)
        {
            mBubbleVoiceAudioSource.volume = Mathf.Clamp01(volume);
        }
    }

    private void ApplyBubbleVoiceVolume()
    {
        if (mBubbleVoiceAudioSource == null)
        {
            return;
        }

        // 直接使用宠物语音音量（0-1 归一化值），不叠加全局音量以避免播放时音量突变。
        var petVolume = mSettingModel != null ? mSettingModel.PetVoiceVolume.Value : 1f;
        mBubbleVoiceAudioSource.volume = Mathf.Clamp01(petVolume);
    }

    private static DecodedPcm DecodePcm16(byte[] pcmBytes, int sampleRate, int channels)
    {
        var decoded = new DecodedPcm();
        sampleRate = sampleRate > 0 ? sampleRate : 16000;
        channels = channels > 0 ? channels : 1;
        if (pcmBytes == null || pcmBytes.Length < 2)
        {
            return decoded;
        }

        var frameCount = pcmBytes.Length / 2 / channels;
        if (frameCount <= 0)
        {
            return decoded;
        }

        var samples = new float[frameCount * channels];
        var sampleIndex = 0;
        for (var i = 0; i + 1 < pcmBytes.Length && sampleIndex < samples.Length; i += 2)
        {
            var sample = (short)(pcmBytes[i] | (pcmBytes[i + 1] << 8));
            samples[sampleIndex++] = sample / 32768f;
        }

        return new DecodedPcm
        {
            Samples = samples,
            Frames = frameCount,
            Channels = channels,
            SampleRate = sampleRate
        };
    }

    private static string ResolveVoiceKeyWavPath(string voiceKey)
    {
        if (string.IsNullOrWhiteSpace(voiceKey))
        {
            return null;
        }

        var wavPath = Path.Combine(Application.dataPath, FixedBubbleVoiceWavRelativeDir, voiceKey) + ".wav";
        return File.Exists(wavPath) ? wavPath : null;
    }

    /// <summary>
    /// 解码 .wav 文件的 data chunk。
    /// 这里必须线性扫描 chunk：手动生成的固定/动态语音 wav 可能在 data 之前带
    /// "fact"/"LIST" 等可选 chunk，把 44 固定偏移当 data 起点会读出非 PCM 字节（噪声）。
    /// </summary>
    private static DecodedPcm DecodeWavFile(string path)
    {
        var decoded = new DecodedPcm();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return decoded;
        }

        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);

            // RIFF 头：riffId(4) + chunkSize(4) + WAVE(4)
            if (reader.ReadInt32() != 1179011410)
            {
                return decoded;
            }

            reader.ReadInt32();
            if (reader.ReadInt32() != 1163280727)
            {
                return decoded;
            }

            var channels = 1;
            var sampleRate = 16000;
            var bitsPerSample = 16;
            byte[] pcmBytes = null;

            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
            {
                var chunkId = new string(reader.ReadChars(4));
                var chunkSize = reader.ReadInt32();
                var chunkEnd = reader.BaseStream.Position + chunkSize;

                if (chunkId == "fmt ")
                {
                    reader.ReadInt16(); // formatTag
                    channels = reader.ReadInt16();
                    sampleRate = reader.ReadInt32();
                    reader.ReadInt32(); // byteRate
                    reader.ReadInt16(); // blockAlign
                    bitsPerSample = reader.ReadInt16();
                }
                else if (chunkId == "data")
                {
                    pcmBytes = reader.ReadBytes(chunkSize);
                }

                reader.BaseStream.Position = chunkEnd;
            }

            return bitsPerSample == 16 && pcmBytes != null
                ? DecodePcm16(pcmBytes, sampleRate, channels)
                : decoded;
        }
        catch (IOException)
        {
            return decoded;
        }
    }

    /// <summary>
    /// 播放任务。
    /// - 固定泡泡任务：VoiceKey 或 AI_2.V1 PCM chunk
    /// - 动态泡泡任务：AI_2.V1 AudioReady payload（过渡期可保留旧事件）
    /// </summary>
    private sealed class BubblePlaybackTask
    {
        public string TaskId;
        public string Source;
        public string RequestId;
        public string StreamId;
        public string Text;
        public float DurationSeconds;
        public string VoiceKey;
        public byte[] PcmBytes;
        public bool VoiceDiscarded;
        public int SampleRate;
        public int Channels;
        public AudioClip PreparedAudioClip;
        public bool DestroyPreparedAudioClipWhenDisposed;

        public bool HasPendingAudio()
        {
            return !VoiceDiscarded
                   && (!string.IsNullOrWhiteSpace(VoiceKey)
                       || (PcmBytes != null && PcmBytes.Length > 0)
                       || PreparedAudioClip != null);
        }
    }

    private struct DecodedPcm
    {
        public float[] Samples;
        public int Frames;
        public int Channels;
        public int SampleRate;
    }
}
