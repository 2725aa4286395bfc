/*
 * Stores the companion mode last confirmed by the server together with the message ids that
 * carried it. It also defines the three accepted mode strings, with normalization, validation and
 * display labels.
 */
using QFramework;

public class CompanionModeModel : AbstractModel
{
    public string CurrentMode { get; private set; }
    public string LastMessageId { get; private set; }
    public string LastRequestMessageId { get; private set; }

    protected override void OnInit()
    {
        // Daily is the starting mode before any server state arrives.
        CurrentMode = CompanionModeValues.Daily;
        LastMessageId = string.Empty;
        LastRequestMessageId = string.Empty;
    }

    /// <summary>
    /// Does not validate, so callers check IsValid first. Reports whether the normalized mode
    /// differs from the stored one, and stores null ids as empty strings.
    /// </summary>
    public bool ApplyMode(string mode, string messageId, string requestMessageId)
    {
        string normalizedMode = CompanionModeValues.Normalize(mode);
        bool changed = CurrentMode != normalizedMode;
        CurrentMode = normalizedMode;
        LastMessageId = messageId ?? string.Empty;
        LastRequestMessageId = requestMessageId ?? string.Empty;
        return changed;
    }
}

public static class CompanionModeValues
{
    public const string Daily = "daily";
    public const string Play = "play";
    public const string DoNotDisturb = "dnd";

    public static string Normalize(string mode)
    {
        // Blank input becomes empty, otherwise trimmed lowercase, so " Play " becomes "play".
        return string.IsNullOrWhiteSpace(mode)
            ? string.Empty
            : mode.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Only "daily", "play" and "dnd" pass after normalization; an empty string fails.
    /// </summary>
    public static bool IsValid(string mode)
    {
        string normalizedMode = Normalize(mode);
        return normalizedMode == Daily
               || normalizedMode == Play
               || normalizedMode == DoNotDisturb;
    }

    public static string GetDisplayName(string mode)
    {
        // Play is labelled through the companion mode key, and an unknown or blank mode falls
        // through to the daily label. Each lookup passes a key and a default text.
        switch (Normalize(mode))
        {
            case Play:
                return LanKit.GetLan("settings.companionMode", "陪伴模式");
            case DoNotDisturb:
                return LanKit.GetLan("settings.dndMode", "勿扰模式");
            case Daily:
            default:
                return LanKit.GetLan("settings.dailyMode", "日常模式");
        }
    }
}
