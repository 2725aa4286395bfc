/*
 * Renders an animated orb on a RawImage by cloning a template material and writing motion state
 * into it each frame. It falls back to a baked texture with the default UI material when the
 * shader is unsuitable, when reduced effects are requested, or when an update throws. Voice level
 * comes from an optional AudioSource's output or from SetVoiceLevel, and VoiceCloudOrbMotion turns
 * it into speaking state, energy and clocks. Clicks inside the drawn circle set an impulse, and
 * the raycast filter limits hits to that circle. If even the fallback fails, rendering stops and
 * the image is hidden.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Drives the voice cloud orb material on a RawImage, with a baked texture fallback.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(RawImage))]
public sealed class VoiceCloudOrb : MonoBehaviour, IPointerClickHandler, ICanvasRaycastFilter
{
    /// <summary>
    /// The IDs are hashed once, so the per-frame property writes avoid string lookups.
    /// </summary>
    private static readonly int EnergyId = Shader.PropertyToID("_Energy");
    private static readonly int TimeId = Shader.PropertyToID("_OrbTime");
    private static readonly int FlowTimeId = Shader.PropertyToID("_FlowTime");
    private static readonly int ExternalTimeId = Shader.PropertyToID("_UseExternalTime");
    private static readonly int AspectId = Shader.PropertyToID("_Aspect");
    private static readonly int ImpulseId = Shader.PropertyToID("_Impulse");
    private static readonly int FlowSpeedId = Shader.PropertyToID("_FlowSpeed");
    private static readonly int RadiusId = Shader.PropertyToID("_Radius");
    private static readonly int SizeId = Shader.PropertyToID("_Size");
    private static readonly int ActivityId = Shader.PropertyToID("_Activity");

    [SerializeField, Tooltip("Material using ObviTro/UI/VoiceCloudOrb. Retain an asset reference for builds.")]
    private Material mMaterialTemplate;
    [SerializeField, Tooltip("Baked pink orb shown with Unity's default UI material if the effect is unavailable.")]
    private Texture2D mFallbackTexture;
    [SerializeField] private bool mReducedEffects;
    [SerializeField, Tooltip("Optional playback source. Leave empty when feeding SetVoiceLevel from a voice service.")]
    private AudioSource mAudioSource;
    [SerializeField, Range(1f, 30f)] private float mAudioGain = 8f;
    [SerializeField, Range(.1f, 2f)] private float mClickStrength = .8f;
    [SerializeField, Range(0f, .15f)] private float mSpeechStartPulse = .1f;

    private RawImage mImage;
    private Material mMaterial;
    /// <summary>
    /// Original image state is captured in OnEnable and restored in OnDisable, so the component
    /// hands the RawImage back as it found it.
    /// </summary>
    private Material mOriginalMaterial;
    private Texture mOriginalTexture;
    private Rect mOriginalUvRect;
    private bool mOriginalEnabled;
    private bool mUsingFallback;
    /// <summary>
    /// Set when even the fallback cannot display. Update then does nothing and the raycast filter
    /// rejects all hits until InitializeVisual or OnDisable clears the flag.
    /// </summary>
    private bool mRenderingStopped;
    /// <summary>
    /// Allows one failure warning per component; OnDisable does not reset it.
    /// </summary>
    private bool mReportedFailure;
    private bool mAudioSamplingFailed;
    /// <summary>
    /// Overwritten from the template's radius on a successful init. The fallback and the hit test
    /// still read it, and UpdateFallbackSize divides by .43, so at this radius and scale 1 the
    /// baked texture is drawn unscaled.
    /// </summary>
    private float mBaseRadius = .43f;
    private float mFlowSpeed = .24f;
    /// <summary>
    /// Holds one read of channel 0's output; its length sets the RMS window.
    /// </summary>
    private readonly float[] mSamples = new float[256];
    private VoiceCloudOrbMotion mMotion = new VoiceCloudOrbMotion();
    /// <summary>
    /// xy is the impulse UV, z is the Clock time it was triggered and w is its strength. The
    /// default has zero strength and a start far before Clock, which begins at 0.
    /// </summary>
    private Vector4 mImpulse = new Vector4(.5f, .5f, -100f, 0f);
    public bool IsUsingFallback => mUsingFallback;
    public string FallbackReason { get; private set; }

    private void OnEnable()
    {
        mImage = GetComponent<RawImage>();
        mOriginalMaterial = mImage.material;
        mOriginalTexture = mImage.texture;
        mOriginalUvRect = mImage.uvRect;
        mOriginalEnabled = mImage.enabled;
        InitializeVisual();
    }

    private void InitializeVisual()
    {
        // Resets state so that a call from SetReducedEffects rebuilds from the original image
        // instead of stacking on an earlier fallback.
        mRenderingStopped = false;
        mUsingFallback = false;
        mImage.enabled = mOriginalEnabled;
        mImage.uvRect = mOriginalUvRect;
        mImage.texture = mOriginalTexture;
        ReleaseMaterial();
        var template = mMaterialTemplate != null ? mMaterialTemplate : mOriginalMaterial;
        try
        {
            if (mReducedEffects) { UseFallback("Reduced effects requested", false); return; }
            // The shader must match the expected name, be supported, and expose the size and
            // activity properties that ApplyProperties writes; anything else goes to the fallback
            // with a warning.
            if (template == null || template.shader == null || template.shader.name != "ObviTro/UI/VoiceCloudOrb" ||
                !template.shader.isSupported || !template.HasProperty(SizeId) || !template.HasProperty(ActivityId))
            {
                UseFallback("Orb material is missing, incompatible or unsupported", true); return;
            }
            // Capped below .5 so the circle stays inside the rect's half-extent.
            mBaseRadius = Mathf.Clamp(template.GetFloat(RadiusId), .01f, .49f);
            mFlowSpeed = template.GetFloat(FlowSpeedId);
            // Cloned so per-instance writes never change the shared asset. HideAndDontSave keeps
            // the clone out of the hierarchy and scene saves, and ReleaseMaterial destroys it.
            mMaterial = new Material(template) { hideFlags = HideFlags.HideAndDontSave };
            mImage.material = mMaterial; FallbackReason = null; ApplyProperties(mMaterial);
        }
        catch (Exception exception)
        {
            UseFallback("Visual initialization failed: " + exception.Message, true);
        }
    }

    private void Update()
    {
        if (mRenderingStopped || mImage == null) return;
        if (mAudioSource != null && !mAudioSamplingFailed)
        {
            try
            {
                var level = 0f;
                if (mAudioSource.isPlaying)
                {
                    mAudioSource.GetOutputData(mSamples, 0);
                    var power = 0f;
                    for (var i = 0; i < mSamples.Length; i++) power += mSamples[i] * mSamples[i];
                    // RMS of the samples times the gain. For example, an RMS of .05 with gain 8
                    // gives a level of .4, and an RMS of .125 or more at that gain saturates to 1.
                    level = Mathf.Clamp01(Mathf.Sqrt(power / mSamples.Length) * mAudioGain);
                }
                mMotion.SetVoiceLevel(level);
            }
            catch (Exception exception)
            {
                // After one failure, sampling stays off until OnDisable resets the flag, and the
                // level is zeroed so the orb settles.
                mAudioSamplingFailed = true; mMotion.SetVoiceLevel(0f);
                Debug.LogWarning("VoiceCloudOrb audio sampling stopped; playback is unchanged. " + exception.Message, this);
            }
        }
        mMotion.StartPulseAmount = mSpeechStartPulse;
        // Unscaled time keeps the orb animating while the game is paused or slowed.
        mMotion.Tick(Time.unscaledDeltaTime, mFlowSpeed);
        try
        {
            if (mUsingFallback) { UpdateFallbackSize(); return; }
            if (mMaterial == null || mMaterial.shader == null || !mMaterial.shader.isSupported)
            {
                UseFallback("Orb shader became unavailable", true); return;
            }
            ApplyProperties(mMaterial);
            var rendering = mImage.materialForRendering;
            // materialForRendering can be a different instance when a mask or other material
            // modifier is active, so the same values are written there too.
            if (rendering != mMaterial) ApplyProperties(rendering);
        }
        catch (Exception exception)
        {
            // A failure while already on the fallback stops rendering entirely instead of
            // retrying.
            if (mUsingFallback) StopVisual("Fallback update failed: " + exception.Message);
            else UseFallback("Visual update failed: " + exception.Message, true);
        }
    }

    /// <summary>Applies project reduced-effect quality state without changing the broader UI.</summary>
    public void SetReducedEffects(bool reduced)
    {
        if (mReducedEffects == reduced) return;
        mReducedEffects = reduced;
        // Rebuilt at once only while active; otherwise the next OnEnable applies the new setting.
        if (isActiveAndEnabled && mImage != null) InitializeVisual();
    }

    private void UseFallback(string reason, bool warn)
    {
        mUsingFallback = true; FallbackReason = reason;
        if (warn) WarnOnce(reason);
        try
        {
            // The image material is cleared before the clone is destroyed, so the RawImage draws
            // with its default UI material.
            mImage.material = null; ReleaseMaterial();
            if (mFallbackTexture == null || mImage.defaultMaterial == null || mImage.defaultMaterial.shader == null ||
                !mImage.defaultMaterial.shader.isSupported)
            {
                StopVisual("Fallback image or standard UI shader unavailable"); return;
            }
            mImage.texture = mFallbackTexture; UpdateFallbackSize();
        }
        catch (Exception exception) { StopVisual("Fallback initialization failed: " + exception.Message); }
    }

    private void UpdateFallbackSize()
    {
        var rect = mImage.rectTransform.rect;
        var aspect = Mathf.Max(.001f, rect.width / Mathf.Max(rect.height, .001f));
        var scale = Mathf.Clamp(mBaseRadius * mMotion.DisplayScale, .001f, .49f) / .43f;
        // For a 200x100 rect the aspect is 2, so at scale 1 uvSize is (2,1) and the rect starts at
        // (-.5,0). The square texture then covers the middle half of the width and stays round,
        // and halving the radius doubles uvSize, which halves the drawn orb.
        var uvSize = new Vector2(Mathf.Max(aspect, 1f), Mathf.Max(1f / aspect, 1f)) / scale;
        mImage.uvRect = new Rect((Vector2.one - uvSize) * .5f, uvSize);
    }

    private void StopVisual(string reason)
    {
        mRenderingStopped = true; FallbackReason = reason;
        if (mImage != null) mImage.enabled = false;
        WarnOnce(reason);
    }

    private void WarnOnce(string reason)
    {
        if (mReportedFailure) return;
        mReportedFailure = true;
        Debug.LogWarning("VoiceCloudOrb switched to a safe visual fallback: " + reason, this);
    }

    public void SetVoiceLevel(float level) => mMotion.SetVoiceLevel(level);
    public void SetScale(float scale) => mMotion.SetScale(scale);
    public void SetSpeaking(bool speaking) => mMotion.SetSpeaking(speaking);
    public void UseAutomaticSpeechDetection() => mMotion.UseAutomaticSpeechDetection();

    public void TriggerImpulse(Vector2 uv, float strength = .8f)
    {
        if (!isActiveAndEnabled || !IsFinite(uv.x) || !IsFinite(uv.y) || !IsFinite(strength)) return;
        mImpulse = new Vector4(Mathf.Clamp01(uv.x), Mathf.Clamp01(uv.y), mMotion.Clock, Mathf.Clamp(strength, 0f, 2f));
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;
        if (TryGetUv(eventData.position, eventData.pressEventCamera, out var uv)) TriggerImpulse(uv, mClickStrength);
    }

    public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
    {
        // An inactive component does not restrict raycasts.
        if (!isActiveAndEnabled) return true;
        if (mRenderingStopped || mImage == null) return false;
        if (!TryGetUv(screenPoint, eventCamera, out var uv)) return false;
        var rect = mImage.rectTransform.rect;
        var aspect = Mathf.Max(.001f, rect.width / Mathf.Max(rect.height, .001f));
        var offset = uv - Vector2.one * .5f;
        // Uses the same aspect correction as the fallback UVs, so the hit area is the circle
        // actually drawn. On a 200x100 rect, a click at uv (.8,.5) scales to offset (.6,0), which
        // lies outside a .43 radius.
        offset = Vector2.Scale(offset, new Vector2(Mathf.Max(aspect, 1f), Mathf.Max(1f / aspect, 1f)));
        var radius = Mathf.Min(.49f, mBaseRadius * mMotion.DisplayScale);
        return offset.sqrMagnitude <= radius * radius;
    }

    private bool TryGetUv(Vector2 point, Camera camera, out Vector2 uv)
    {
        uv = Vector2.zero;
        var rect = mImage.rectTransform.rect;
        // A zero-size rect, or a point that misses the rect's plane, gives no UV; the click and
        // raycast paths treat that as a miss.
        if (rect.width <= 0f || rect.height <= 0f || !RectTransformUtility.ScreenPointToLocalPointInRectangle(mImage.rectTransform, point, camera, out var local)) return false;
        uv = new Vector2((local.x - rect.xMin) / rect.width, (local.y - rect.yMin) / rect.height);
        return true;
    }

    private void ApplyProperties(Material material)
    {
        if (material == null) return;
        var rect = mImage.rectTransform.rect;
        material.SetFloat(ExternalTimeId, 1f);
        material.SetFloat(TimeId, mMotion.Clock);
        material.SetFloat(FlowTimeId, mMotion.FlowClock);
        material.SetFloat(EnergyId, mMotion.Energy);
        material.SetFloat(ActivityId, mMotion.Activity);
        material.SetFloat(SizeId, mMotion.DisplayScale);
        material.SetFloat(AspectId, Mathf.Max(.001f, rect.width / Mathf.Max(rect.height, .001f)));
        material.SetVector(ImpulseId, mImpulse);
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private void OnDisable()
    {
        if (mImage != null)
        {
            // Restores the original material only where this component replaced it, leaving a
            // material assigned elsewhere in place.
            if (mUsingFallback || mImage.material == mMaterial) mImage.material = mOriginalMaterial;
            if (mUsingFallback) { mImage.texture = mOriginalTexture; mImage.uvRect = mOriginalUvRect; }
            if (mRenderingStopped) mImage.enabled = mOriginalEnabled;
        }
        ReleaseMaterial();
        mUsingFallback = mRenderingStopped = mAudioSamplingFailed = false;
        // Fresh motion state, so re-enabling starts from silence with no pending pulse or impulse.
        mMotion = new VoiceCloudOrbMotion(); mImpulse = new Vector4(.5f, .5f, -100f, 0f);
    }

    private void ReleaseMaterial()
    {
        if (mMaterial != null)
        {
            // Destroy is deferred and is only used in play mode; edit-mode teardown needs
            // DestroyImmediate.
            if (Application.isPlaying) Destroy(mMaterial);
            else DestroyImmediate(mMaterial);
        }
        mMaterial = null;
    }
}

/// <summary>
/// Frame-stepped state machine advanced by Tick. It decides whether speech is active, eases energy
/// and activity toward their targets, and accumulates the clocks that VoiceCloudOrb writes to the
/// shader.
/// </summary>
public sealed class VoiceCloudOrbMotion
{
    private float mTargetLevel;
    private float mSilenceTime;
    /// <summary>
    /// Starts at the cap, so no start pulse plays until speech begins.
    /// </summary>
    private float mPulseAge = 100f;
    /// <summary>
    /// Null means speech is detected from the level; a value fixes IsSpeaking until
    /// UseAutomaticSpeechDetection is called.
    /// </summary>
    private bool? mSpeakingOverride;

    public float Clock { get; private set; }
    public float FlowClock { get; private set; }
    public float Energy { get; private set; }
    public float Activity { get; private set; }
    public bool IsSpeaking { get; private set; }
    public float BaseScale { get; private set; } = 1f;
    public float StartPulseAmount { get; set; } = .1f;
    /// <summary>
    /// A damped sine on top of BaseScale. At pulse age 0 it equals BaseScale; near .07 s, with an
    /// amount of .1, it peaks at about 1.066 times; by .5 s the exponential term is about .05, so
    /// the pulse has nearly died out.
    /// </summary>
    public float DisplayScale => BaseScale * (1f + StartPulseAmount * Mathf.Sin(mPulseAge * 22f) * Mathf.Exp(-mPulseAge * 6f));

    /// <summary>
    /// Non-finite input counts as silence.
    /// </summary>
    public void SetVoiceLevel(float level) => mTargetLevel = IsFinite(level) ? Mathf.Clamp01(level) : 0f;
    /// <summary>
    /// A non-finite scale is ignored and the previous value is kept.
    /// </summary>
    public void SetScale(float scale) { if (IsFinite(scale)) BaseScale = Mathf.Clamp(scale, .1f, 1.1f); }
    public void SetSpeaking(bool speaking) { mSpeakingOverride = speaking; ChangeSpeaking(speaking); }
    public void UseAutomaticSpeechDetection() { mSpeakingOverride = null; mSilenceTime = 0f; }

    public void Tick(float deltaTime, float flowSpeed)
    {
        // Non-positive or non-finite steps are skipped, so a zero delta freezes all motion.
        if (!IsFinite(deltaTime) || deltaTime <= 0f) return;
        // Capped at .1 s so a long frame hitch cannot make the easing or the clocks jump.
        var dt = Mathf.Min(deltaTime, .1f); Clock += dt;
        mPulseAge = Mathf.Min(mPulseAge + dt, 100f);
        if (!mSpeakingOverride.HasValue)
        {
            // Hysteresis: a level of .035 or more starts speech at once, while .015 or less must
            // last .3 s to end it. Levels in between reset the silence timer, so speech continues.
            if (mTargetLevel >= .035f) { mSilenceTime = 0f; ChangeSpeaking(true); }
            else if (mTargetLevel <= .015f)
            {
                mSilenceTime += dt; if (mSilenceTime >= .3f) ChangeSpeaking(false);
            }
            else mSilenceTime = 0f;
        }
        var target = IsSpeaking ? mTargetLevel : 0f;
        // The rate is 14 when rising and 5 when falling, so energy rises fast and decays slowly;
        // at dt .016 a rise closes about 20% of the gap per frame.
        Energy = Mathf.Lerp(Energy, target, 1f - Mathf.Exp(-dt * (target > Energy ? 14f : 5f)));
        Activity = Mathf.Lerp(Activity, IsSpeaking ? 1f : 0f, 1f - Mathf.Exp(-dt * 6f));
        var safeFlowSpeed = IsFinite(flowSpeed) ? Mathf.Max(0f, flowSpeed) : 0f;
        // Flow advances at .12 times flowSpeed when idle and at up to .9 plus 2.3 times Energy
        // when speaking, so loud speech speeds up the flow.
        FlowClock += dt * safeFlowSpeed * (.12f + Activity * .78f + Energy * 2.3f);
    }

    private void ChangeSpeaking(bool speaking)
    {
        // The pulse restarts only on a change from silent to speaking.
        if (speaking && !IsSpeaking) mPulseAge = 0f;
        IsSpeaking = speaking;
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
