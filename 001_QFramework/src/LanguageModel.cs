using TMPro;
using UnityEngine;

// The copy in PetDisplayWindowController.cs is the one built; this one stays out.
#if DUPLICATE_COPY
/// <summary>产品支持的语言类型枚举。</summary>
public enum LanguageType
{
    Chinese,
    English,
    Japanese,
    Korean,
    German,
    French,
    Spanish,
    PortugueseBrazil,
    Russian
}

/// <summary>界面中可被多国语言替换文字的功能范围。</summary>
public enum FontUsage
{
    Interface,
    Gameplay
}

/// <summary>完整字重档位。</summary>
public enum LanguageFontWeight
{
    Light,
    Normal,
    Medium,
    Bold
}
#endif

/// <summary>同一语言、不同字重的字体资源。</summary>
[System.Serializable]
public class LanguageFontGroup
{
    public TMP_FontAsset Light;
    public TMP_FontAsset Normal;
    public TMP_FontAsset Medium;
    public TMP_FontAsset Bold;

    public TMP_FontAsset Resolve(LanguageFontWeight weight, TMP_FontAsset fallback)
    {
        // An out-of-range weight is treated as Medium.
        TMP_FontAsset asset = weight switch
        {
            LanguageFontWeight.Light => Light,
            LanguageFontWeight.Normal => Normal,
            LanguageFontWeight.Medium => Medium,
            LanguageFontWeight.Bold => Bold,
            _ => Medium
        };
        if (asset != null) return asset;
        // Falls back through the other weights of this language, Medium first, before using the
        // caller's fallback font.
        return Medium != null ? Medium : Normal != null ? Normal : Light != null ? Light : Bold != null ? Bold : fallback;
    }
}
