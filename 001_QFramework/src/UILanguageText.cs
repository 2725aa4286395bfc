/*
 * Keeps one TMP text localized. While playing and enabled, it listens for
 * LanguageDisplayChangedEvent and re-renders with the saved language from SettingModel.
 * RefreshText renders any supplied language, for previews. Each render first lays out the optional
 * English subtitle pair, then looks up languageId in LanguageSystem and hands the result to a
 * LocalizedTextView with the font settings.
 */
using QFramework;
using TMPro;
using UnityEngine;

/// <summary>
/// Automatically refreshes one UI text using the current language.
/// </summary>
public class UILanguageText : MonoBehaviour
{
    [Header("语言包")]
    [SerializeField]
    private string languageId;
    [SerializeField]
    [Tooltip("保留固定文本区域及其自动字号、换行设置，不随翻译扩宽。")]
    private bool preserveTextLayout;

    [Header("字体")]
    [SerializeField]
    private bool applyLanguageFont = true;
    [SerializeField]
    private LanguageFontWeight fontWeight = LanguageFontWeight.Medium;

    [Header("双语标题")]
    [SerializeField]
    private TMP_Text englishSubtitle;

    public string LanguageId
    {
        get => languageId;
        set
        {
            if (languageId == value) return;
            languageId = value;
            // A new id re-renders immediately only when playing and enabled; otherwise OnEnable
            // picks it up.
            if (Application.isPlaying && isActiveAndEnabled) Refresh();
        }
    }

    private LocalizedTextView view;
    private BilingualLabelLayout bilingualLayout;
    private IUnRegister subscription;

    private void Awake()
    {
        view = new LocalizedTextView(gameObject, true, preserveTextLayout);
    }

    private void OnEnable()
    {
        if (!Application.isPlaying) return;
        subscription = GameApp.Interface.RegisterEvent<LanguageDisplayChangedEvent>(OnLanguageChanged);
        Refresh();
    }

    private void OnDisable()
    {
        // Pairs each registration made in OnEnable with one removal, so disabled texts ignore
        // language changes.
        subscription?.UnRegister();
        subscription = null;
    }

    private void OnLanguageChanged(LanguageDisplayChangedEvent _)
    {
        Refresh();
    }

    /// <summary>
    /// Applies an explicitly supplied language to this text without mutating the saved
    /// value, so a staged language choice can be previewed.
    /// </summary>
    public void RefreshText(LanguageType language)
    {
        // The view is also created lazily, since RefreshText can run on an object whose Awake has
        // not run yet.
        if (view == null) view = new LocalizedTextView(gameObject, true, preserveTextLayout);
        if (englishSubtitle != null)
        {
            if (bilingualLayout == null)
            {
                // Built on first use, so it captures the title and subtitle layout as it is at
                // that moment.
                bilingualLayout = new BilingualLabelLayout(GetComponent<TMP_Text>(),
                    englishSubtitle);
            }
            bilingualLayout.Apply(language);
        }
        LocalizationTextResult value = GameApp.Interface.GetSystem<LanguageSystem>()
            .GetLocalResult(languageId, language);
        view.Apply(value, applyLanguageFont, fontWeight);
    }

    private void Refresh()
    {
        RefreshText(GameApp.Interface.GetModel<SettingModel>().CurrentLanguage.Value);
    }
}
