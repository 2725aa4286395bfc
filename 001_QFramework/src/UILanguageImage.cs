using System;
using QFramework;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Replaces a UI Image according to the current language. Leave a target sprite empty to
/// keep the Image's authored sprite for that language.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Image))]
public sealed class UILanguageImage : MonoBehaviour
{
    [Serializable]
    private sealed class LanguageSprite
    {
        public LanguageType Language = LanguageType.English;
        public Sprite Sprite;
    }

    [SerializeField]
    [Tooltip("未配置目标语言时使用；留空则使用 Image 原本的图片。")]
    private Sprite defaultSprite;

    [SerializeField]
    private LanguageSprite[] languageSprites = Array.Empty<LanguageSprite>();

    private Image target;
    private Sprite authoredSprite;
    private IUnRegister subscription;

    private void Awake()
    {
        Initialize();
    }

    private void OnEnable()
    {
        if (!Application.isPlaying) return;
        subscription = GameApp.Interface.RegisterEvent<LanguageDisplayChangedEvent>(OnLanguageChanged);
        Refresh();
    }

    private void OnDisable()
    {
        subscription?.UnRegister();
        subscription = null;
    }

    private void OnLanguageChanged(LanguageDisplayChangedEvent _)
    {
        Refresh();
    }

    /// <summary>
    /// Follows the saved language. RefreshImage can be given any language to preview it.
    /// </summary>
    private void Refresh()
    {
        RefreshImage(GameApp.Interface.GetModel<SettingModel>().CurrentLanguage.Value);
    }

    /// <summary>
    /// Applies the matching sprite for an explicitly supplied display language.
    /// This lets an in-progress language picker preview unsaved images.
    /// </summary>
    public void RefreshImage(LanguageType language)
    {
        Initialize();
        // Order of use: a sprite listed for the language, then defaultSprite, then the sprite the
        // Image had when first initialized.
        Sprite resolved = defaultSprite != null ? defaultSprite : authoredSprite;
        foreach (LanguageSprite item in languageSprites)
        {
            if (item == null || item.Language != language || item.Sprite == null) continue;
            resolved = item.Sprite;
            break;
        }
        if (target.sprite != resolved) target.sprite = resolved;
    }

    /// <summary>
    /// Called lazily so RefreshImage works even before Awake has run. The authored sprite is
    /// captured only once, before any replacement.
    /// </summary>
    private void Initialize()
    {
        if (target != null) return;
        target = GetComponent<Image>();
        authoredSprite = target.sprite;
    }
}
