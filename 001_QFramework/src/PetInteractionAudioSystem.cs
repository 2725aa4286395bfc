/*
 * Loads and plays short pet-interaction sound effects on a dual AudioSource layer that exists only
 * while the interaction-sound setting is on. Nothing loads until NotifyResourcesInitialized runs.
 * After that, each toggle of the setting starts ReconcileResourcesAsync, which loads the config
 * asset and every clip's audio data, or releases them all. IsReady opens playback only after both
 * sources exist. IsTransitioning keeps a second reconcile from starting while one is running.
 * PlayAnimation and BeginFall pass through Prepare, which stops earlier sounds and ties the new
 * ones to the view's Disabled event. Sounds are then scheduled on the DSP clock.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QFramework;
using UnityEngine;

/// <summary>宠物交互临时音效（唯一播放 API）。</summary>
public sealed class PetInteractionAudioSystem : AbstractSystem
{
    /// <summary>
    /// Used both as the resource path for the config load and as the name of the GameObject that
    /// holds the two sources.
    /// </summary>
    public const string ConfigResourcePath = "PetInteractionAudio";
    /// <summary>
    /// Multiplies the clamped voice volume. A setting of 0.8 gives 0.24, and anything at or above 1
    /// gives 0.3.
    /// </summary>
    private const float InteractionVolumeScale = 0.3f;
    private SettingModel settings;
    private PetInteractionAudioConfig config;
    private PetView owner;
    /// <summary>
    /// `first` carries single clips and the howl of touch2, and `second` carries the grunt, so the
    /// two touch2 clips can overlap or queue without cutting each other off.
    /// </summary>
    private GameObject sourceRoot; private AudioSource first, second;
    private ResLoader configLoader;
    /// <summary>
    /// Remembers the last index picked from each clip array, keyed by array reference, so that
    /// Choose can avoid playing the same clip twice in a row.
    /// </summary>
    private readonly Dictionary<AudioClip[], int> lastPicks = new Dictionary<AudioClip[], int>();
    /// <summary>
    /// Holds each distinct clip referenced by the config. Audio data is loaded and unloaded through
    /// this list.
    /// </summary>
    private readonly List<AudioClip> loadedClips = new List<AudioClip>();
    /// <summary>
    /// Stays false until NotifyResourcesInitialized runs. Until then, toggling the setting only
    /// stops playback and never starts loading.
    /// </summary>
    private bool resourcesInitialized;
    private bool disposed;

    /// <summary>只有音频资源已完整加载并创建播放器后才返回 true。</summary>
    public bool IsReady { get; private set; }

    /// <summary>
    /// True while ReconcileResourcesAsync is running. A toggle during that time starts no new run,
    /// because the running loop re-reads WantsAudio itself.
    /// </summary>
    public bool IsTransitioning { get; private set; }

    /// <summary>
    /// Both listeners stay registered until OnDeinit, so setting changes are tracked even before
    /// resources are initialized.
    /// </summary>
    protected override void OnInit()
    {
        settings = this.GetModel<SettingModel>();
        settings.EnableInteractionSound.Register(OnEnabledChanged);
        settings.PetVoiceVolume.Register(OnVolumeChanged);
    }

    /// <summary>
    /// Runs only once and not after deinit. It replays the current enabled value so that loading
    /// starts if sound is already on.
    /// </summary>
    public void NotifyResourcesInitialized()
    {
        if (disposed || resourcesInitialized) return;
        resourcesInitialized = true;
        OnEnabledChanged(settings.EnableInteractionSound.Value);
    }

    /// <summary>
    /// Marks the system as disposed before the final OnEnabledChanged, so WantsAudio is false and
    /// the reconcile only releases resources.
    /// </summary>
    protected override void OnDeinit()
    {
        settings.EnableInteractionSound.UnRegister(OnEnabledChanged);
        settings.PetVoiceVolume.UnRegister(OnVolumeChanged);
        disposed = true;
        OnEnabledChanged(false);
    }

    /// <summary>由 PetInteractionSystem 调用；音频系统不含业务判断。</summary>
    public void PlayAnimation(PetView view, string clip)
    {
        // Only these three animation names have sounds, and any other name is ignored before the
        // current playback is touched.
        if (clip != "touch1" && clip != "touch2" && clip != "dizzy") return;
        if (!Prepare(view)) return;
        // The 0.02 s lead gives the scheduled start a small margin ahead of the current DSP time.
        double start = AudioSettings.dspTime + 0.02;
        if (clip == "touch2")
        {
            // Both touch2 clips are picked before anything is scheduled. If either group yields
            // null, neither clip plays.
            var howl = Choose(config.Howl);
            var grunt = Choose(config.Grunt);
            if (howl == null || grunt == null) return;
            // The grunt starts at GruntStart or just after the howl ends, whichever comes later.
            // For example, HowlStart 0, a howl 1.2 s long, a gap of 0.1 and GruntStart 0.5 give
            // 1.3 s. The local named second shadows the field, so the grunt source is written as
            // this.second.
            float second = Mathf.Max(config.GruntStart, config.HowlStart + howl.length + config.MinimumGap);
            Schedule(first, howl, start + config.HowlStart);
            Schedule(this.second, grunt, start + second);
            return;
        }
        // touch1 plays a TouchDizzy clip delayed by TouchDizzyStart, and dizzy plays a
        // LandingDizzy clip right away.
        var clipSet = clip == "touch1" ? config.TouchDizzy : config.LandingDizzy;
        float delay = clip == "touch1" ? config.TouchDizzyStart : 0f;
        Schedule(first, Choose(clipSet), start + delay);
    }

    /// <summary>下降开始时播放短摔或长摔；长/短四舍五入。</summary>
    public void BeginFall(PetView view, float distance, float screenHeight)
    {
        // A zero or negative distance or screen height plays nothing and leaves current sounds
        // running, because Prepare is never reached.
        if (distance <= 0f || screenHeight <= 0f || !Prepare(view)) return;
        var clipSet = IsLongFall(distance, screenHeight) ? config.LongFall : config.ShortFall;
        Schedule(first, Choose(clipSet), AudioSettings.dspTime + 0.02);
    }

    public static bool IsLongFall(float distance, float screenHeight)
    {
        // The comparison is strictly greater than half the screen height. With a height of 1080, a
        // distance of 540 counts as short and 541 as long.
        return distance > screenHeight * 0.5f;
    }
    /// <summary>停止临时层，不影响角色层。</summary>
    public void Stop()
    {
        // Unsubscribing here keeps a view that was replaced by a newer owner from stopping the
        // newer sounds later.
        if (owner != null) owner.Disabled -= Stop;
        owner = null;
        if (first != null) { first.Stop(); first.clip = null; }
        if (second != null) { second.Stop(); second.clip = null; }
    }
    private void OnEnabledChanged(bool enabled)
    {
        // Every toggle stops current sounds, and turning the setting off also closes playback at
        // once, before any resources are released.
        Stop();
        if (!enabled)
        {
            IsReady = false;
        }
        // When a reconcile is already running, none is started here. The running loop notices the
        // new value through WantsAudio.
        if (resourcesInitialized && !IsTransitioning)
        {
            _ = ReconcileResourcesAsync();
        }
    }
    /// <summary>
    /// The sources are null before loading and after release. Volume changes made then are picked
    /// up when the sources are created, because the reconcile calls this with the current setting.
    /// </summary>
    private void OnVolumeChanged(float value) { float v = Mathf.Clamp01(value) * InteractionVolumeScale; if(first!=null)first.volume=v; if(second!=null)second.volume=v; }
    private bool Prepare(PetView view)
    {
        // Rejects playback when not ready, when sound is off, or when the view is missing or
        // inactive. The view's own sounds are left alone in that case.
        if (!IsReady || !settings.EnableInteractionSound.Value || view == null || !view.isActiveAndEnabled) return false;
        // Only one view owns the layer at a time. Its earlier sounds are stopped first, and
        // disabling the view later calls Stop through the Disabled event.
        Stop();
        owner = view; owner.Disabled += Stop; return true;
    }
    private bool WantsAudio => !disposed && settings.EnableInteractionSound.Value;

    /// <summary>
    /// Loops until the loaded state matches WantsAudio. A release is followed by loading again if
    /// sound was re-enabled meanwhile. A load that finishes after sound was turned off goes round
    /// again and releases. Any exception is logged and everything is released.
    /// </summary>
    private async Task ReconcileResourcesAsync()
    {
        IsTransitioning = true;
        try
        {
            while (true)
            {
                if (!WantsAudio)
                {
                    await ReleaseResourcesAsync();
                    // If sound was turned back on during the release, the loop falls through and
                    // loads again.
                    if (!WantsAudio) return;
                }

                // The config and clip list survive between iterations, so a later pass only
                // reloads audio data and does not load the asset again.
                if (config == null)
                {
                    configLoader = ResLoader.Allocate();
                    var key = ResSearchKeys.Allocate(ConfigResourcePath, "petinteractionaudio_asset", typeof(PetInteractionAudioConfig));
                    try
                    {
                        // The callback only sets config on success. A failed load leaves it null,
                        // which the check after loading turns into an exception.
                        configLoader.Add2Load(key, (success, resource) =>
                        {
                            if (success && resource != null) config = resource.Asset as PetInteractionAudioConfig;
                        }, true);
                    }
                    finally { key.Recycle2Cache(); }

                    bool completed = false;
                    // The completion flag is polled with Task.Yield so that the reconcile stays on
                    // its async path until the loader reports completion.
                    configLoader.LoadAsync(() => completed = true);
                    while (!completed) await Task.Yield();
                    if (config == null) throw new InvalidOperationException("无法加载 AssetBundle/PetInteractionAudio 配置。");
                    // Builds the clip list right after the config arrives. Empty groups or missing
                    // references throw here, which releases everything.
                    CollectClips();
                }

                // Stops early if sound is turned off. It yields after every fourth clip, so 10
                // clips yield after clips 4 and 8.
                for (int i = 0; i < loadedClips.Count && WantsAudio; i++)
                {
                    var clip = loadedClips[i];
                    // Clips must have loadInBackground enabled, and a clip that lacks it aborts
                    // the whole load.
                    if (!clip.loadInBackground)
                        throw new InvalidOperationException($"音频未启用后台加载：{clip.name}");
                    if (clip.loadState == AudioDataLoadState.Unloaded && !clip.LoadAudioData())
                        throw new InvalidOperationException($"音频数据加载失败：{clip.name}");
                    if ((i + 1) % 4 == 0) await Task.Yield();
                }

                while (WantsAudio && HasLoadingClips()) await Task.Yield();
                // Leaves the loop only while audio is still wanted. Otherwise the next pass
                // releases what was just loaded.
                if (WantsAudio) break;
            }

            // Any clip not fully Loaded at this point fails the load, even one that ended in a
            // failed state instead of Loading.
            foreach (var clip in loadedClips)
                if (clip.loadState != AudioDataLoadState.Loaded)
                    throw new InvalidOperationException($"音频数据未就绪：{clip.name}");

            sourceRoot = new GameObject(ConfigResourcePath);
            // In play mode the holder survives scene loads. Outside play mode it is hidden and not
            // saved.
            if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(sourceRoot);
            else sourceRoot.hideFlags = HideFlags.HideAndDontSave;
            // Both sources get the current volume before IsReady opens playback.
            first = CreateSource(); second = CreateSource(); OnVolumeChanged(settings.PetVoiceVolume.Value);
            IsReady = true;
        }
        catch (Exception exception)
        {
            Debug.LogError("[PetInteractionAudio] " + exception.Message);
            // Failure leaves IsReady false and clears config, so the next enable loads from
            // scratch.
            await ReleaseResourcesAsync();
        }
        finally
        {
            IsTransitioning = false;
        }
    }

    /// <summary>
    /// Checks every group before throwing, so all valid clips are still collected. When several
    /// problems occur, the message of the last one found is used. Clips shared between groups are
    /// added once.
    /// </summary>
    private void CollectClips()
    {
        string error = null;
        foreach (var group in new AudioClip[][]
        {
            config.Howl, config.Grunt, config.TouchDizzy,
            config.LandingDizzy, config.ShortFall, config.LongFall
        })
        {
            if (group == null || group.Length == 0) error = "音频分组为空。";
            else foreach (var clip in group)
                if (clip == null) error = "音频引用缺失。";
                else if (!loadedClips.Contains(clip)) loadedClips.Add(clip);
        }
        if (error != null) throw new InvalidOperationException(error);
    }

    /// <summary>
    /// Used to wait for background loads started by LoadAudioData to settle.
    /// </summary>
    private bool HasLoadingClips()
    {
        foreach (var clip in loadedClips)
            if (clip.loadState == AudioDataLoadState.Loading) return true;
        return false;
    }

    /// <summary>
    /// The order matters. IsReady is cleared and sounds stop first, so no call can schedule onto
    /// sources that are about to be destroyed.
    /// </summary>
    private async Task ReleaseResourcesAsync()
    {
        IsReady = false;
        Stop();
        // The keys are the config's arrays, which become stale once config is dropped.
        lastPicks.Clear();
        if (sourceRoot != null)
        {
            // Destroy is deferred and only valid in play mode, so edit mode uses DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(sourceRoot);
            else UnityEngine.Object.DestroyImmediate(sourceRoot);
        }
        sourceRoot = null; first = second = null;
        for (int i = 0; i < loadedClips.Count; i++)
        {
            // Waits for a clip that is still loading to finish before unloading it, then yields
            // after every fourth clip.
            var clip = loadedClips[i];
            if (clip == null) continue;
            while (clip.loadState == AudioDataLoadState.Loading) await Task.Yield();
            clip.UnloadAudioData();
            if ((i + 1) % 4 == 0) await Task.Yield();
        }
        loadedClips.Clear();
        config = null;
        configLoader?.Recycle2Cache();
        configLoader = null;
    }
    private AudioSource CreateSource()
    {
        var source = sourceRoot.AddComponent<AudioSource>();
        // The sources are 2D (spatialBlend 0), do not loop and do not play on creation, so they
        // only sound when Schedule calls them.
        source.playOnAwake=false; source.loop=false; source.pitch=1f; source.spatialBlend=0f; return source;
    }
    /// <summary>
    /// Picks a random clip from the group. An empty or null group logs an error and returns null,
    /// which Schedule then skips.
    /// </summary>
    private AudioClip Choose(AudioClip[] clips)
    {
        if(clips==null||clips.Length==0){Debug.LogError("[PetInteractionAudio] 音频分组为空。", config);return null;}
        int pick;
        // With a previous pick, it draws from one fewer index and shifts past the last one. For 3
        // clips and last = 1, the draw is 0 or 1, and 1 becomes 2, giving 0 or 2. A single-clip
        // group always returns index 0.
        if(clips.Length>1&&lastPicks.TryGetValue(clips,out int last)){pick=UnityEngine.Random.Range(0,clips.Length-1);if(pick>=last)pick++;}
        else pick=UnityEngine.Random.Range(0,clips.Length);
        // The pick is recorded even when the chosen entry is null.
        lastPicks[clips]=pick;
        if(clips[pick]==null)Debug.LogError("[PetInteractionAudio] 音频引用缺失。", config);
        return clips[pick];
    }
    private static void Schedule(AudioSource source, AudioClip clip, double when)
    {
        // A null clip leaves the source untouched. Otherwise the clip is replaced and started at
        // the given DSP time.
        if (clip == null) return; source.clip=clip; source.PlayScheduled(when);
    }
}
