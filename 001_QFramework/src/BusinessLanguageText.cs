/*
 * Shows a bound text id on this GameObject's TMP text and resolves it again whenever the language
 * display changes. Bind stores the id, the fallback, a deep copy of the parameters and the
 * missing-data flag, and Refresh resolves them through BusinessTextBindings.Resolve into a
 * LocalizedTextView. The event subscription exists only between OnEnable and OnDisable, and only
 * in play mode. A result that needs recovery sends a LanguageMissingTextCommand carrying this
 * component's recovery scope, which is reset on enable, bind and clear.
 */
using Newtonsoft.Json.Linq;
using QFramework;
using TMPro;
using UnityEngine;

public sealed class BusinessLanguageText : MonoBehaviour
{
    [SerializeField] private string emptyTextId;
    [SerializeField] private bool applyLanguageFont = true;
    [SerializeField] private LanguageFontWeight fontWeight = LanguageFontWeight.Medium;
    private readonly LocalizationRecoveryScope recoveryScope = new();
    private bool missing;
    private string textId;
    private string original;
    private JObject parameters;
    private bool bound;
    private LocalizedTextView view;
    private IUnRegister subscription;

    private void Awake() { view = new LocalizedTextView(gameObject); }
    private void OnEnable()
    {
        if (!Application.isPlaying)
            return;
        recoveryScope.Reset();
        subscription = GameApp.Interface.RegisterEvent<LanguageDisplayChangedEvent>(OnLanguageChanged);
        Refresh();
    }
    private void OnDisable() { subscription?.UnRegister(); subscription = null; }
    public void Bind(string id, string fallback, JObject args = null, bool dataMissing = false)
    {
        missing = dataMissing;
        textId = id;
        original = fallback;
        // The deep copy means later edits to the caller's JObject cannot change what is shown on
        // the next language change.
        parameters = args == null ? null : (JObject)args.DeepClone();
        bound = true;
        recoveryScope.Reset();
        // While inactive, the text is resolved later by OnEnable.
        if (isActiveAndEnabled)
            Refresh();
    }
    public void Clear()
    {
        bound = false;
        textId = original = null;
        parameters = null;
        recoveryScope.Reset();
        (view ?? (view = new LocalizedTextView(gameObject)))
            .Apply(new LocalizationTextResult(string.Empty, null, false), false, fontWeight);
        // Clearing also resets the font's content locale, so leftover text from another language
        // keeps no foreign font.
        if (applyLanguageFont)
            LanguageFontBinding.ApplyContentLocale(GetComponent<TMP_Text>(), null);
    }
    private void OnLanguageChanged(LanguageDisplayChangedEvent _) { Refresh(); }
    private void Refresh()
    {
        if (!bound)
            return;
        // Bind can run before Awake on an object that has never been active, so the view is
        // created lazily here too.
        view ??= new LocalizedTextView(gameObject);
        LocalizationTextResult resolved = BusinessTextBindings.Resolve(
            GameApp.Interface.GetSystem<LanguageSystem>(), textId, original, missing, emptyTextId, parameters);
        view.Apply(resolved, applyLanguageFont, fontWeight);
        if (resolved.NeedsRecovery)
            GameApp.Interface.SendCommand(new LanguageMissingTextCommand { Key = textId, Scope = recoveryScope });
    }
}
