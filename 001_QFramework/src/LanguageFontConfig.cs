/*
 * Asset that maps languages and weights to TMP font assets. ResolveFont picks the Chinese,
 * Japanese or Korean group and sends every other language to Latin. It leaves the choice of
 * weight, with a fallback, to LanguageFontGroup.Resolve. GetFallbackFonts gathers each group's
 * font for one weight, skipping the primary font and duplicates. Load fetches the asset
 * synchronously from its bundle.
 */
using System;
using System.Collections.Generic;
using QFramework;
using TMPro;
using UnityEngine;

[CreateAssetMenu(fileName = "LanguageFontConfig", menuName = "ObviTro/Language/Language Font Config")]
public class LanguageFontConfig : ScriptableObject
{
    /// <summary>
    /// Bundle and resource names used by Load.
    /// </summary>
    public const string ResourceName = "LanguageFontConfig";
    public const string BundleName = "languagefontconfig_asset";
    public const string AssetPath = "Assets/Res/Fonts/LanguageFontConfig.asset";

    [Serializable]
    public sealed class Mapping
    {
        public LanguageType Language;
        public FontUsage Usage;
        public LanguageFontGroup Fonts = new LanguageFontGroup();
    }
    [Header("显式 UI / 聊天映射；运行目录按实际资源去重")]
    public List<Mapping> Mappings = new List<Mapping>();
    [Header("中日韩字体")]
    public LanguageFontGroup Chinese = new LanguageFontGroup();
    public LanguageFontGroup Japanese = new LanguageFontGroup();
    public LanguageFontGroup Korean = new LanguageFontGroup();
    [Header("欧洲语系与俄语字体")]
    public LanguageFontGroup Latin = new LanguageFontGroup();

    public TMP_FontAsset ResolveFont(LanguageType language, LanguageFontWeight weight, TMP_FontAsset fallback)
    {
        var group = GetGroup(language);
        return group == null ? fallback : group.Resolve(weight, fallback);
    }
    /// <summary>
    /// Case-insensitive match on the face style name; a null font or any other name, such as
    /// "Regular" or "SemiBold", gives Normal.
    /// </summary>
    public static LanguageFontWeight GetWeight(TMP_FontAsset font)
    {
        var style = font != null ? font.faceInfo.styleName : null;
        if (string.Equals(style, "Light", StringComparison.OrdinalIgnoreCase)) return LanguageFontWeight.Light;
        if (string.Equals(style, "Bold", StringComparison.OrdinalIgnoreCase)) return LanguageFontWeight.Bold;
        if (string.Equals(style, "Medium", StringComparison.OrdinalIgnoreCase)) return LanguageFontWeight.Medium;
        return LanguageFontWeight.Normal;
    }
    /// <summary>
    /// Order is Chinese, Japanese, Korean, Latin; for example, with Chinese as the primary and
    /// Japanese and Korean resolving to the same font, the result holds that font once, then
    /// Latin's font.
    /// </summary>
    public List<TMP_FontAsset> GetFallbackFonts(LanguageFontWeight weight, TMP_FontAsset primary)
    {
        var result = new List<TMP_FontAsset>();
        foreach (var group in new[] { Chinese, Japanese, Korean, Latin })
        {
            var font = group.Resolve(weight, null);
            if (font != null && font != primary && !result.Contains(font)) result.Add(font);
        }
        return result;
    }
    /// <summary>
    /// Every language other than the three CJK ones maps to Latin.
    /// </summary>
    LanguageFontGroup GetGroup(LanguageType language)
    {
        switch (language)
        {
            case LanguageType.Chinese: return Chinese;
            case LanguageType.Japanese: return Japanese;
            case LanguageType.Korean: return Korean;
        }
        return Latin;
    }
    public static LanguageFontConfig Load(ResLoader loader)
    {
        return loader.LoadSync<LanguageFontConfig>(BundleName, ResourceName);
    }
}
