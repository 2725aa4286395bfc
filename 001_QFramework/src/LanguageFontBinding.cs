/*
 * Keeps a TMP_Text's font in step with the active language and with the text it currently shows.
 * Language events, the pet-language setting, TMP text-change events, dirty-vertex callbacks and
 * LateUpdate all lead into Refresh. Refresh either keeps the held lease when
 * LanguageFontSystem.CanReuse accepts it, or starts ApplyAsync and stores its task in pending.
 * ApplyAsync hides the text, awaits a FontLease, swaps font and material, and then disposes the
 * previous lease. The request counter makes results from superseded or disabled runs get
 * discarded. Outside play mode, Refresh calls the synchronous Apply instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QFramework;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(TMP_Text))]
public sealed class LanguageFontBinding : MonoBehaviour
{
    /// <summary>
    /// Bindings join this set in OnEnable and leave it in OnDisable, and WaitForVisibleAsync scans
    /// it to wait for every enabled text.
    /// </summary>
    static readonly HashSet<LanguageFontBinding> Visible = new HashSet<LanguageFontBinding>();

    /// <summary>
    /// Named shader overrides that ApplyAsync writes onto a per-binding material clone; names the
    /// font's shader lacks are skipped.
    /// </summary>
    [Serializable]
    public struct FontStyleFloat { public string Name; public float Value; }
    [Serializable]
    public struct FontStyleColor { public string Name; public Color Value; }
    [SerializeField] LanguageFontWeight fontWeight = LanguageFontWeight.Normal;
    [SerializeField] TMP_FontAsset chineseFont;
    [SerializeField] Material chineseMaterial;
    /// <summary>
    /// Chat selects the pet-language setting in Refresh, and the usage is also passed to Acquire
    /// and CanReuse.
    /// </summary>
    [SerializeField] FontUsage usage;
    /// <summary>
    /// Font restored onto the text in OnDisable; when it is null, OnDisable leaves the font and
    /// submeshes as they are.
    /// </summary>
    [SerializeField] TMP_FontAsset placeholder;
    [SerializeField] List<FontStyleFloat> styleFloats = new List<FontStyleFloat>();
    [SerializeField] List<FontStyleColor> styleColors = new List<FontStyleColor>();
    [SerializeField] string[] styleKeywords = Array.Empty<string>();
    public LanguageFontWeight Weight => fontWeight;
    public event Action FontReady;
    /// <summary>
    /// Clone owned by this binding; ReleaseMaterial destroys it when the font changes or the
    /// component is disabled or destroyed.
    /// </summary>
    Material localizedMaterial;
    TMP_Text target;
    /// <summary>
    /// Set through ApplyContentLocale; when non-empty it overrides the settings-based language in
    /// Refresh.
    /// </summary>
    string contentLocale;
    IUnRegister subscription, chatSubscription;
    FontLease lease;
    /// <summary>
    /// Version counter: each ApplyAsync takes ++request, and OnDisable and OnDestroy bump it, so an
    /// awaited lease whose version no longer matches is disposed instead of applied.
    /// </summary>
    int request;
    /// <summary>
    /// True while ApplyAsync writes font and material, so the text-change callbacks this triggers
    /// do not re-enter Refresh.
    /// </summary>
    bool applying;
    /// <summary>
    /// Text and language of the last attempted apply; Refresh returns early while both still match.
    /// </summary>
    string lastText;
    LanguageType? lastLanguage;
    /// <summary>
    /// Canvas alpha captured in OnEnable and set again after each font swap and in OnDisable.
    /// </summary>
    float visibleAlpha = 1f;
    /// <summary>
    /// suspendingText is true while the text is disabled during loading; restoreTextEnabled holds
    /// the enabled state to put back.
    /// </summary>
    bool restoreTextEnabled, suspendingText, ready;
    string lastError;
    /// <summary>
    /// Task of the latest ApplyAsync, awaited by WaitUntilReadyAsync and WaitForVisibleAsync.
    /// </summary>
    Task pending = Task.CompletedTask;
    /// <summary>
    /// Comparing against lastText makes any edit to the text report not ready until Refresh has
    /// handled it.
    /// </summary>
    public bool IsReady => ready && target != null && target.text == lastText;

    [ContextMenu("从当前中文字体同步档位与材质")]
    void Reset()
    {
        // Edit-mode only: copies the text's current font and material and derives the weight from
        // the font's style name.
        if (Application.isPlaying)
            return;
        var source = GetComponent<TMP_Text>();
        chineseFont = source.font;
        chineseMaterial = source.fontSharedMaterial;
        fontWeight = LanguageFontConfig.GetWeight(chineseFont);
    }
    void OnEnable()
    {
        if (!Application.isPlaying)
            return;
        subscription = GameApp.Interface.RegisterEvent<LanguageDisplayChangedEvent>(OnLanguageChanged);
        chatSubscription = GameApp.Interface.GetModel<SettingModel>().PetLanguage.Register(_ => Refresh());
        TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);
        if (target == null)
            target = GetComponent<TMP_Text>();
        Visible.Add(this);
        target.RegisterDirtyVerticesCallback(OnTextDirty);
        visibleAlpha = target.canvasRenderer.GetAlpha();
        Refresh();
    }
    void OnDisable()
    {
        Visible.Remove(this);
        if (target != null)
            target.UnregisterDirtyVerticesCallback(OnTextDirty);
        ready = false;
        subscription?.UnRegister();
        subscription = null;
        chatSubscription?.UnRegister();
        chatSubscription = null;
        TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);
        // Invalidates any ApplyAsync still awaiting, so its lease is disposed on return; clearing
        // lastLanguage forces a full apply on the next enable.
        request++;
        lastLanguage = null;
        // Swapping in the placeholder takes the leased font off the text and its owning input
        // field before the lease is disposed below.
        if (target != null && placeholder != null)
        {
            target.font = placeholder;
            target.fontSharedMaterial = placeholder.material;
            var owner = target.GetComponentInParent<TMP_InputField>(true);
            if (owner != null && owner.textComponent == target)
                owner.fontAsset = placeholder;
            target.canvasRenderer.SetAlpha(visibleAlpha);
            // With a null lease, every direct child submesh that has a font asset is cleared.
            DropUnusedSubMeshes(null);
            RestoreTextRendering();
        }
        ReleaseMaterial();
        lease?.Dispose();
        lease = null;
    }
    void OnTextChanged(UnityEngine.Object changed)
    {
        if (!applying && changed == (UnityEngine.Object)target && target.text != lastText)
            Refresh();
    }
    void OnTextDirty()
    {
        if (!applying && isActiveAndEnabled && target.text != lastText)
            Refresh();
    }
    void OnLanguageChanged(LanguageDisplayChangedEvent change)
    {
        // After a failure, forgetting the language stops Refresh's early return from skipping a
        // retry with the same language and text.
        if (lastError != null)
            lastLanguage = null;
        Refresh();
        // Adds this binding's readiness wait to the event's preparation list when the event
        // carries one.
        change.Preparation?.Add(WaitUntilReadyAsync);
    }

    async Task WaitUntilReadyAsync()
    {
        if (this == null || !isActiveAndEnabled)
            return;
        Task observed;
        // Loops because Refresh can start a new ApplyAsync while the previous one is awaited; it
        // stops once pending is still the task just awaited.
        do
        {
            Refresh();
            observed = pending;
            await observed;
        } while (this != null && isActiveAndEnabled && observed != pending);
        if (this != null && isActiveAndEnabled && !IsReady)
            throw new InvalidOperationException(lastError ?? LanKit.GetLan("locale.fontPending", "文字仍在准备字体。"));
    }
    void LateUpdate()
    {
        // Polling for text changes in case the event and dirty-vertex callbacks did not report
        // them.
        if (Application.isPlaying && !applying && target != null && target.text != lastText)
            Refresh();
    }
    public static bool EnsureReady(TMP_Text text)
    {
        // Texts without a binding, and any text in edit mode, count as ready.
        if (text == null || !text.TryGetComponent(out LanguageFontBinding binding))
            return true;
        if (!Application.isPlaying)
            return true;
        binding.Refresh();
        return binding.IsReady;
    }
    public static async Task WaitForVisibleAsync(int timeoutMilliseconds = 20000)
    {
        // One shared deadline for all passes, not a fresh timeout per pass.
        var timeout = Task.Delay(timeoutMilliseconds);
        int stable = 0;
        // Requires two passes in a row where every visible binding is ready, because forcing
        // canvas updates can change text and start new applies; any failing pass resets the count
        // to zero.
        while (stable < 2)
        {
            var bindings = Visible.Where(x => x != null && x.isActiveAndEnabled).ToArray();
            foreach (var binding in bindings) binding.Refresh();
            var all = Task.WhenAll(bindings.Select(x => x.pending));
            // On timeout the exception is thrown, but the applies already started are not
            // cancelled.
            if (await Task.WhenAny(all, timeout) == timeout)
                throw new TimeoutException(LanKit.GetLan("locale.fontTimeoutRetry", "界面字体准备超时，请重试。"));
            await all;
            var failed = bindings.FirstOrDefault(x => x != null && x.isActiveAndEnabled && x.lastError != null);
            if (failed != null) throw new InvalidOperationException(LanKit.GetLan("locale.fontFailedPrefix", "界面字体准备失败：") + failed.lastError);
            Canvas.ForceUpdateCanvases();
            stable = Visible.All(x => x == null || !x.isActiveAndEnabled || x.IsReady) ? stable + 1 : 0;
            await Task.Yield();
            if (timeout.IsCompleted) throw new TimeoutException(LanKit.GetLan("locale.fontTimeoutRetry", "界面字体准备超时，请重试。"));
        }
    }
    void Refresh()
    {
        // Precedence: contentLocale first, then PetLanguage for Chat usage, otherwise
        // CurrentLanguage.
        var language = string.IsNullOrEmpty(contentLocale)
            ? usage == FontUsage.Chat
                ? GameApp.Interface.GetModel<SettingModel>().PetLanguage.Value
                : GameApp.Interface.GetModel<SettingModel>().CurrentLanguage.Value
            : LanguageCodeMapper.FromContentLocale(contentLocale);
        if (Application.isPlaying)
        {
            if (lastLanguage == language && target != null && lastText == target.text)
                return;
            // Reuse path: when CanReuse accepts the held lease for this language, usage, weight
            // and text, only the bookkeeping is updated and FontReady fires without acquiring
            // again.
            if (ready && !suspendingText && target != null && GameApp.Interface.GetSystem<LanguageFontSystem>().CanReuse(lease, language, usage, fontWeight, target.text))
            {
                lastLanguage = language;
                lastText = target.text;
                lastError = null;
                FontReady?.Invoke();
                return;
            }
            pending = ApplyAsync(language);
        }
        else Apply(language, GameApp.Interface.GetSystem<LanguageFontSystem>());
    }
    async Task ApplyAsync(LanguageType language)
    {
        if (!isActiveAndEnabled)
            return;
        if (target == null)
            target = GetComponent<TMP_Text>();
        // Repeats Refresh's early-return check for the case where target was still null when
        // Refresh ran.
        if (lastLanguage == language && lastText == target.text)
            return;
        lastLanguage = language;
        lastText = target.text;
        lastError = null;
        ready = false;
        int version = ++request;
        // The text is hidden only once across overlapping applies, so restoreTextEnabled keeps the
        // original state and not the already-disabled one.
        if (!suspendingText)
        {
            restoreTextEnabled = target.enabled;
            suspendingText = true;
            target.enabled = false;
        }
        FontLease next = null;
        try
        {
            // Owner string is usage plus instance id, for example "Chat:12345".
            next = await GameApp.Interface.GetSystem<LanguageFontSystem>().Acquire(language, usage, fontWeight, lastText, $"{usage}:{GetInstanceID()}");
            // If the binding was destroyed, disabled or superseded during the await, the new lease
            // is released unused.
            if (this == null || !isActiveAndEnabled || version != request)
            {
                next.Dispose();
                return;
            }
            applying = true;
            // The old lease is disposed only after the new font and material are in place.
            var previous = lease;
            try
            {
                var font = next.Primary;
                bool fontChanged = target.font != font;
                target.font = font;
                var owner = target.GetComponentInParent<TMP_InputField>();
                if (owner != null && owner.textComponent == target)
                    owner.fontAsset = font;
                // A new font invalidates the style clone, because the clone was built from the old
                // font's material.
                if (fontChanged)
                    ReleaseMaterial();
                // A clone is made only when overrides exist; otherwise the font's own material is
                // shared.
                if (localizedMaterial == null && (styleFloats.Count > 0 || styleColors.Count > 0))
                {
                    localizedMaterial = new Material(font.material) { hideFlags = HideFlags.HideAndDontSave };
                    localizedMaterial.shaderKeywords = styleKeywords;
                    foreach (var value in styleFloats)
                    {
                        if (localizedMaterial.HasProperty(value.Name))
                            localizedMaterial.SetFloat(value.Name, value.Value);
                    }
                    foreach (var value in styleColors)
                    {
                        if (localizedMaterial.HasProperty(value.Name))
                            localizedMaterial.SetColor(value.Name, value.Value);
                    }
                }
                target.fontSharedMaterial = localizedMaterial != null ? localizedMaterial : font.material;
                // Ownership moves to the field; clearing next keeps the outer finally from
                // disposing it.
                lease = next;
                next = null;
                target.canvasRenderer.SetAlpha(visibleAlpha);
                RestoreTextRendering();
                target.SetAllDirty();
                if (target.enabled) target.ForceMeshUpdate();
                // Clears child submeshes whose font asset is not part of the new lease.
                DropUnusedSubMeshes(lease);
                ready = true;
                previous?.Dispose();
            }
            finally { applying = false; }
            FontReady?.Invoke();
        }
        catch (Exception exception)
        {
            // Failures of superseded requests are ignored; the newer request reports its own
            // outcome.
            if (this == null || version != request)
                return;
            lastError = exception.Message;
            // With an earlier lease still installed, the text is shown again in its old font;
            // without one it stays disabled.
            if (lease != null)
                RestoreTextRendering();
            Debug.LogError($"[FontResources] Binding failed {name}: {exception.Message}", this);
        }
        finally { next?.Dispose(); }
    }
    void RestoreTextRendering()
    {
        if (!suspendingText || target == null)
            return;
        suspendingText = false;
        target.enabled = restoreTextEnabled;
    }
    void DropUnusedSubMeshes(FontLease current)
    {
        foreach (var subMesh in target.GetComponentsInChildren<TMP_SubMeshUI>(true))
        {
            // Only direct children that have a font asset are touched; deeper descendants are
            // skipped.
            if (subMesh.transform.parent != target.transform || subMesh.fontAsset == null)
                continue;
            if (current != null && current.System.Contains(current, subMesh.fontAsset))
                continue;
            subMesh.fallbackMaterial = null;
            subMesh.fallbackSourceMaterial = null;
            subMesh.fontAsset = null;
            subMesh.sharedMaterial = placeholder != null ? placeholder.material : null;
            subMesh.canvasRenderer.Clear();
        }
    }
    void ReleaseMaterial()
    {
        if (localizedMaterial == null)
            return;
        // Destroy is not allowed in edit mode, so DestroyImmediate is used there.
        if (Application.isPlaying)
            Destroy(localizedMaterial);
        else
            DestroyImmediate(localizedMaterial);
        localizedMaterial = null;
    }
    /// <summary>
    /// Edit-mode path: GetFont picks the font synchronously from the current font and chineseFont,
    /// and a null result leaves the text unchanged.
    /// </summary>
    internal void Apply(LanguageType language, LanguageFontSystem fonts)
    {
        if (target == null)
            target = GetComponent<TMP_Text>();
        var font = fonts.GetFont(language, fontWeight, target.font, chineseFont);
        if (font == null)
            return;
        if (target.font != font)
            target.font = font;
        // Chinese uses the authored material as is.
        if (language == LanguageType.Chinese && chineseMaterial != null)
        {
            if (target.fontSharedMaterial != chineseMaterial)
                target.fontSharedMaterial = chineseMaterial;
        }
        else if (chineseMaterial != null && chineseFont != null && chineseMaterial != chineseFont.material)
        {
            // For other languages, if the authored Chinese material differs from its font's
            // default, its preset properties are copied onto a clone of the new font's material;
            // the clone is reused and refreshed on later calls.
            if (localizedMaterial == null)
                localizedMaterial = new Material(font.material) { hideFlags = HideFlags.HideAndDontSave };
            else
                localizedMaterial.CopyPropertiesFromMaterial(font.material);
            TMP_MaterialManager.CopyMaterialPresetProperties(chineseMaterial, localizedMaterial);
            target.fontSharedMaterial = localizedMaterial;
        }
    }
    void OnDestroy()
    {
        // Invalidates any pending apply so it disposes its lease instead of installing it on a
        // destroyed object.
        request++;
        ReleaseMaterial();
        lease?.Dispose();
        lease = null;
    }
    public static bool ApplyContentLocale(TMP_Text text, string locale)
    {
        // Returns false without a binding or when it is disabled; the locale persists until the
        // next call, and null or empty falls back to the settings.
        if (text == null || !text.TryGetComponent(out LanguageFontBinding binding) || !binding.enabled)
            return false;
        binding.contentLocale = locale;
        binding.Refresh();
        return true;
    }
}
