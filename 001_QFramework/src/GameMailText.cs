/*
 * Resolves mail UI text from the language system, where every key gets the "mail." prefix, and
 * formats it with the current culture. Set pushes the looked-up text into a TMP label through
 * LocalizedTextView, and Frozen applies text that is already final. The other helpers format
 * timestamps, test expiry and map server error codes to localized messages.
 */
using System;
using System.Globalization;
using TMPro;

public static class GameMailText
{
    public static string Local(string key, params object[] values)
    {
        var language = QFramework.Architecture<GameApp>.Interface.GetSystem<LanguageSystem>();
        var result = language.GetLocalResult("mail." + key);
        var text = result.Text ?? string.Empty;
        // With no arguments the raw text is returned, so literal braces in an unformatted entry
        // never reach string.Format.
        return values.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, values);
    }

    public static void Set(TMP_Text target, string key, params object[] values)
    {
        var language = QFramework.Architecture<GameApp>.Interface.GetSystem<LanguageSystem>();
        var result = language.GetLocalResult("mail." + key);
        var text = values.Length == 0 ? result.Text : string.Format(CultureInfo.CurrentCulture, result.Text ?? string.Empty, values);
        var view = new LocalizedTextView(target.gameObject);
        view.Apply(new LocalizationTextResult(
            text, result.Locale, false), true, view.AuthoredWeight);
    }

    public static void Frozen(TMP_Text target, string text, string locale)
    {
        var view = new LocalizedTextView(target.gameObject);
        view.Apply(new LocalizationTextResult(
            text ?? string.Empty, locale ?? "zh-CN", false), true, view.AuthoredWeight);
    }

    public static string Date(string value)
    {
        // Shown in a fixed UTC+8 offset whatever the device time zone, so an instant late in the
        // UTC day can show the following day; unparsable input gives an empty string.
        return DateTimeOffset.TryParse(value, out var parsed)
            ? parsed.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy.MM.dd")
            : string.Empty;
    }

    public static bool Expired(GameMailEntry mail, DateTimeOffset now)
    {
        // An unparsable or null expiresAt counts as not expired, and an expiry exactly equal to
        // now counts as expired.
        return DateTimeOffset.TryParse(mail.expiresAt, out var expires) && expires <= now;
    }

    public static string Error(string code)
    {
        // Unknown or null codes fall through to the generic network error message.
        return code switch
        {
            "MAIL_EXPIRED" => Local("expired"),
            "MAIL_NOT_FOUND" => Local("notFound"),
            "MAIL_ASSET_LIMIT" => Local("assetLimit"),
            "MAIL_REWARD_UNAVAILABLE" => Local("unavailable"),
            "MAIL_UNCLAIMED_ATTACHMENTS" => Local("unclaimedError"),
            "MAIL_NOT_READ" => Local("unreadError"),
            "MAIL_NO_ATTACHMENTS" => Local("noAttachments"),
            "RECOVERY_STORAGE_ERROR" => Local("storageError"),
            "IDEMPOTENCY_CONFLICT" => Local("conflict"),
            "MAIL_READ_FAILED" => Local("readFailed"),
            _ => Local("networkError")
        };
    }
}
