using System.Runtime.CompilerServices;
using QFramework;
using QFramework.Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Design-authored typography tiers for the runtime UIKit. Tokens keep a small,
/// consistent set of visual ranks so every panel reads the same hierarchy.
///
/// Window controls live here too — page content never reimplements them.
/// </summary>
public static class UiDesignMetrics
{
    /// <summary>Window chrome sizes.</summary>
    public const float NavigationButton = 32f;
    public const float NavigationIcon = 14f;
    public const float WindowButton = 32f;
    public const float WindowIcon = 14f;
    public const float WindowGap = 4f;
    public const float WindowRightInset = 8f;
    public const float WindowTopInset = 4f;

    public const float Body = 16f;
    public const float Caption = 12f;
    /// <summary>Group title above a section's cards (e.g. 桌宠 / 快捷功能).</summary>
    public const float SectionTitle = 20f;
    /// <summary>Primary page title (功能菜单, 历史记录, 设置).</summary>
    public const float PageTitle = 28f;

    /// <summary>Settings page title: quieter than PageTitle, bigger than SectionTitle.</summary>
    public const float SettingsPageTitle = 24f;
    /// <summary>Settings TIER 1 group header (外观, 互动, 桌宠行为, 隐私, 通知, 数据, 关于).</summary>
    public const float SettingsSectionTitle = 18f;
    /// <summary>Settings row body text.</summary>
    public const float SettingsBody = 14f;
    /// <summary>Settings helper note under a card (desc / caption / version-style).</summary>
    public const float SettingsCaption = 11f;
    /// <summary>Settings group section-icon square edge (3-strip background medallion).</summary>
    public const float SettingsSectionIcon = 20f;
    /// <summary>Settings controls core height; asset art can add a small outer shadow.</summary>
    public const float SettingsRowHeight = 40f;
    public const float SettingsRowGap = 8f;

    // ---------- inheritance-time typography routing ----------

    /// <summary>
    /// Converts the text's scale relative to its panel into design DIPs, so each
    /// authored size can be mapped once into the matching UIKit tier.
    /// </summary>
    public const float DesignDipsPerUnit = 1f / 1.5f;

    /// <summary>
    /// The weak table marks texts already normalized without keeping destroyed components alive,
    /// which makes ApplyTypography run once per text.
    /// </summary>
    private static readonly ConditionalWeakTable<TMP_Text, object> Styled = new ConditionalWeakTable<TMP_Text, object>();

    /// <summary>True once typography has normalized this text.</summary>
    public static bool HasTypography(TMP_Text text) => Styled.TryGetValue(text, out _);

    /// <summary>
    /// Maps an authored DIP size to the UIKit tier that best describes its visual rank.
    /// Sizes above the highest tier pass through unchanged (oversized decorative text).
    /// </summary>
    public static float FontTier(float authoredDips)
    {
        // Tier bands: 13 or less gives 12, up to 24 gives 16, up to 30 gives 20, up to 40 gives
        // 28; larger sizes keep their value.
        if (authoredDips <= Caption + 1f) return Caption;       // <= 13 => 12
        if (authoredDips <= SettingsPageTitle) return Body;     // <= 24 => 16
        if (authoredDips <= 30f) return 20f;                    // <= 30 => 20
        if (authoredDips <= SettingsRowHeight) return PageTitle; // <= 40 => 28
        return authoredDips;                                     // > 40 keeps its own value
    }

    /// <summary>
    /// One-shot typography normalization: converts the inherited scale into the
    /// matching UIKit tier and locks autosize so no DIP value gets rescaled at runtime.
    /// </summary>
    public static void ApplyTypography(TMP_Text text)
    {
        if (text == null || Styled.TryGetValue(text, out _)) return;
        // These texts keep their authored size: "TmpNew" inside collection cards, the discount and
        // reward labels of recharge cards, and everything inside chat bubbles.
        if (text.name == "TmpNew" && text.GetComponentInParent<UICollectionCard>(true) != null) return;
        var rechargeCard = text.GetComponentInParent<UIRechargeCard>(true);
        if (rechargeCard != null && (rechargeCard.IsDiscountLabel(text) || rechargeCard.IsRewardsLabel(text))) return;

        var panel = text.GetComponentInParent<UIPanel>(true);
        if (panel == null || text.GetComponentInParent<ChatBubbleItem>(true) != null) return;
        var designRoot = panel.transform;
        var transPanel = panel.transform.Find("TransPanel");
        if (transPanel != null && text.transform.IsChildOf(transPanel))
        {
            // Texts under TransPanel measure their scale against that canvas.
            designRoot = transPanel;
        }

        // The text's scale relative to its design root, converted to DIPs. Example: text 1.5
        // against root 1.0 gives 1.0; the Max keeps a zero root scale from dividing by zero.
        float scale = Mathf.Abs(text.transform.lossyScale.y / Mathf.Max(0.001f, designRoot.lossyScale.y))
                      * DesignDipsPerUnit;
        // Zero-scale texts are skipped, otherwise the division below would blow up.
        if (scale <= 0.001f) return;

        bool subtitle = text.name.IndexOf("Subtitle", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || text.name.IndexOf("Version", System.StringComparison.OrdinalIgnoreCase) >= 0;
        float authored = text.fontSize * scale;
        // Texts inside Selectable controls only choose between Caption and Body, so controls never
        // get title sizes.
        bool isControl = text.GetComponentInParent<Selectable>(true) != null;
        float tier = subtitle ? Caption
                     : isControl ? (authored <= 13f ? Caption : Body)
                     : FontTier(authored);
        // Settings panels replace the tier with their own ladder whatever the general mapping
        // chose.
        if (panel is UIPanelSetting)
        {
            // Settings tier ladder:
            //   caption  11 -> subtitle / version texts
            //   title    24 -> page header (settings.title)
            //   section  18 -> group headers (TmpTitle)
            //   body     14 -> everything else
            string languageId = text.GetComponent<UILanguageText>()?.LanguageId;
            tier = subtitle ? SettingsCaption
                   : languageId == "settings.title" ? SettingsPageTitle
                   : text.name == "TmpTitle" ? SettingsSectionTitle
                   : SettingsBody;
        }
        // The tier is divided by the scale so the rendered size equals the tier. Example: tier 16
        // at scale 2 sets fontSize 8. Auto-sizing is switched off so it cannot change that size
        // again.
        text.fontSize = tier / scale;
        text.enableAutoSizing = false;
        Styled.Add(text, new object());
    }

    public static void ApplyTypography(UnityEngine.Transform root)
    {
        foreach (var text in root.GetComponentsInChildren<TMP_Text>(true))
        {
            ApplyTypography(text);
        }
    }
}
