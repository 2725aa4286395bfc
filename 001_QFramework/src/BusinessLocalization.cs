/*
 * Validates a server localization manifest and its downloaded language packs, keeps one text table
 * per locale, and resolves text ids with placeholder substitution and fallback.
 * LocalizationManifest.Parse checks the envelope, field types, unique locales, https URLs and
 * checksums before returning. ValidatePack checks pack bytes against the manifest entry's SHA-256,
 * locale and version and rejects markup. BusinessLocalization.Resolve tries the requested locale,
 * then DefaultLocale, then the caller's fallback, and flags recovery once the requested locale has
 * failed. BusinessTextBindings keeps many TMP_Text targets bound to ids or compose delegates and
 * reapplies all of them on a language change.
 */
using Newtonsoft.Json.Linq;
using QFramework;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;

public sealed class LocalizationManifest
{
    public int schemaVersion;
    public string releaseId;
    public string defaultLocale;
    public Dictionary<string, string> localeAliases;
    public List<LocalizationPackInfo> languagePacks;

    /// <summary>
    /// Trims the input, then returns the pack's own spelling for a case-insensitive locale match,
    /// else the value of a case-insensitive alias key, else null. Example: with a pack "en", input
    /// " EN " returns "en". Both lists must be non-null, which Parse ensures.
    /// </summary>
    public string Canonical(string value)
    {
        value = value?.Trim();
        LocalizationPackInfo exact = languagePacks.Find(p =>
            string.Equals(p.locale, value, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
            return exact.locale;
        foreach (var pair in localeAliases)
        {
            if (string.Equals(pair.Key, value, StringComparison.OrdinalIgnoreCase))
                return pair.Value;
        }
        return null;
    }

    public static LocalizationManifest Parse(string json)
    {
        JObject root = BusinessLocalization.ParseObject(json);
        // The envelope must carry code 200 and an object under data, or parsing stops here.
        if ((int?)root["code"] != 200 || !(root["data"] is JObject data))
            throw new FormatException("Invalid manifest envelope.");
        if (data["schemaVersion"] == null || data["schemaVersion"].Type != JTokenType.Integer ||
            (int)data["schemaVersion"] != 1)
            throw new FormatException("Unsupported localization schema.");
        if (data["releaseId"] == null || data["releaseId"].Type != JTokenType.String ||
            data["defaultLocale"] == null || data["defaultLocale"].Type != JTokenType.String ||
            !(data["localeAliases"] is JObject aliasRoot) ||
            !(data["languagePacks"] is JArray packRoot))
            throw new FormatException("Invalid manifest field types.");
        foreach (var pair in aliasRoot.Properties())
        {
            if (pair.Value.Type != JTokenType.String)
                throw new FormatException("Invalid alias type.");
        }
        // Raw token types are checked before ToObject so that a number or object in a string field
        // fails here and is never converted to a string.
        foreach (JToken item in packRoot)
        {
            foreach (string field in new[] { "locale", "version", "url", "sha256" })
            {
                if (item is not JObject pack || pack[field]?.Type != JTokenType.String)
                    throw new FormatException("Invalid pack field type.");
            }
        }
        LocalizationManifest manifest = data.ToObject<LocalizationManifest>();
        if (string.IsNullOrWhiteSpace(manifest.releaseId) || manifest.languagePacks == null ||
            manifest.languagePacks.Count == 0 || manifest.localeAliases == null)
            throw new FormatException("Incomplete manifest.");
        // Case-insensitive, so "en" and "EN" in one manifest count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (LocalizationPackInfo pack in manifest.languagePacks)
        {
            // The checksum must be exactly 64 lowercase hex characters because ValidatePack
            // compares it ordinally with a lowercase digest; uppercase hex is rejected here.
            if (pack == null || !Regex.IsMatch(pack.locale ?? "", "^[A-Za-z][A-Za-z0-9-]*$") ||
                !seen.Add(pack.locale) || string.IsNullOrWhiteSpace(pack.version) ||
                !Uri.TryCreate(pack.url, UriKind.Absolute, out Uri url) || url.Scheme != Uri.UriSchemeHttps ||
                !Regex.IsMatch(pack.sha256 ?? "", "^[0-9a-f]{64}$"))
                throw new FormatException("Invalid pack entry.");
        }
        // Unlike Canonical, this match is case-sensitive, so the default locale must be spelled
        // exactly as a pack's locale.
        if (!Array.Exists(manifest.languagePacks.ToArray(), p => p.locale == manifest.defaultLocale))
            throw new FormatException("Missing default pack.");
        foreach (var alias in manifest.localeAliases)
        {
            // Each alias must point at an existing pack by exact spelling, so Canonical never
            // returns a locale without a pack.
            if (string.IsNullOrWhiteSpace(alias.Key) || !Array.Exists(manifest.languagePacks.ToArray(), p => p.locale == alias.Value))
                throw new FormatException("Invalid locale alias.");
        }
        return manifest;
    }
}

public sealed class LocalizationPackInfo
{
    public string locale, version, url, sha256;
}

public sealed class BusinessLocalization
{
    /// <summary>
    /// Keyed by locale with the default ordinal, case-sensitive comparer, so callers should pass
    /// canonical locale names.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> packs = new();
    public string DefaultLocale = "zh-CN";

    public void Clear() { packs.Clear(); }

    /// <summary>
    /// Duplicate property names raise an error instead of letting the last value win.
    /// </summary>
    public static JObject ParseObject(string text)
    {
        return JObject.Parse(text, new JsonLoadSettings
        {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
        });
    }

    /// <summary>
    /// The hash is taken over the raw bytes before decoding, formatted as lowercase hex without
    /// dashes to match the manifest format. The strict UTF-8 decoder throws on invalid byte
    /// sequences instead of replacing them.
    /// </summary>
    public static Dictionary<string, string> ValidatePack(byte[] bytes, LocalizationPackInfo info)
    {
        using (SHA256 hash = SHA256.Create())
        {
            string actual = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            if (!string.Equals(actual, info.sha256, StringComparison.Ordinal))
                throw new FormatException("Language pack checksum mismatch.");
        }
        JObject root = ParseObject(new UTF8Encoding(false, true).GetString(bytes));
        if (root["locale"] == null || root["locale"].Type != JTokenType.String || (string)root["locale"] != info.locale ||
            root["version"] == null || root["version"].Type != JTokenType.String || (string)root["version"] != info.version ||
            !(root["texts"] is JObject texts))
            throw new FormatException("Language pack metadata mismatch.");
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in texts.Properties())
        {
            // Every value must be a string with no tag-like run: "<b>" or "</i>" is rejected,
            // while "a < b" passes because no letter follows the bracket directly.
            if (item.Value.Type != JTokenType.String || Regex.IsMatch((string)item.Value, "</?[A-Za-z][^>]*>"))
                throw new FormatException("Language pack requires plain strings.");
            result.Add(item.Name, (string)item.Value);
        }
        return result;
    }

    /// <summary>
    /// Stores the given dictionary itself, while Install stores a copy.
    /// </summary>
    internal void InstallPrepared(string locale, Dictionary<string, string> texts)
    {
        packs[locale] = texts;
    }

    public void Install(string locale, Dictionary<string, string> texts)
    {
        packs[locale] = new Dictionary<string, string>(texts);
    }

    /// <summary>
    /// A blank id returns the fallback without recovery. A hit in the requested locale is not
    /// flagged. A hit in DefaultLocale, or no hit at all, is flagged for recovery and tagged with
    /// DefaultLocale, and a null fallback becomes "—". The second lookup is skipped when the
    /// requested locale already is the default.
    /// </summary>
    public LocalizationTextResult Resolve(string locale, string id, string fallback, JObject parameters = null)
    {
        if (string.IsNullOrWhiteSpace(id))
            return new LocalizationTextResult(fallback, locale, false);
        if (TryResolve(locale, id, parameters, out string value))
            return new LocalizationTextResult(value, locale, false);
        if (DefaultLocale != locale && TryResolve(DefaultLocale, id, parameters, out value))
            return new LocalizationTextResult(value, DefaultLocale, true);
        return new LocalizationTextResult(fallback ?? "—", DefaultLocale, true);
    }

    /// <summary>
    /// No parameters are passed, so any template holding a placeholder fails and the fallback is
    /// returned; an empty translation also yields the fallback.
    /// </summary>
    public string ResolveCurrentLocale(string locale, string id, string fallback)
    {
        if (string.IsNullOrWhiteSpace(id) || !TryResolve(locale, id, null, out string value) || string.IsNullOrEmpty(value))
            return fallback;
        return value;
    }

    /// <summary>
    /// Any failure returns false, so the caller moves to the next fallback rather than showing a
    /// partly filled template.
    /// </summary>
    private bool TryResolve(string locale, string id, JObject parameters, out string value)
    {
        value = null;
        if (!packs.TryGetValue(locale, out Dictionary<string, string> store) || !store.TryGetValue(id, out string template))
            return false;
        if (template.IndexOf('{') < 0 && template.IndexOf('}') < 0)
        {
            // A plain template succeeds only with no parameters, since unused parameters are not
            // allowed.
            if (parameters != null && parameters.Count != 0)
                return false;
            value = template;
            return true;
        }
        var used = new HashSet<string>();
        var sb = new StringBuilder();
        for (int i = 0; i < template.Length; i++)
        {
            char c = template[i];
            if (c == '{' || c == '}')
            {
                // "{{" and "}}" emit one literal brace; a lone "}" fails the template.
                if (i + 1 < template.Length && template[i + 1] == c)
                {
                    sb.Append(c);
                    i++;
                    continue;
                }
                if (c == '}')
                    return false;
                int end = template.IndexOf('}', i + 1);
                if (end < 0)
                    return false;
                string name = template.Substring(i + 1, end - i - 1);
                // Placeholder names must be identifiers present in parameters, so "{ name}" or
                // "{1}" fails.
                if (!Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9_]*$") || parameters == null || !parameters.TryGetValue(name, out JToken token))
                    return false;
                used.Add(name);
                if (token.Type == JTokenType.String)
                    sb.Append((string)token);
                else if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
                {
                    // Non-finite numbers are rejected, and finite ones are formatted with the pack
                    // locale's culture; a locale name the runtime does not know fails through
                    // CultureNotFoundException.
                    double number = (double)token;
                    if (double.IsInfinity(number) || double.IsNaN(number))
                        return false;
                    try { sb.Append(((IFormattable)((JValue)token).Value).ToString(null, CultureInfo.GetCultureInfo(locale))); }
                    catch (CultureNotFoundException) { return false; }
                }
                else if (token is JObject reference && reference["textId"]?.Type == JTokenType.String &&
                         !string.IsNullOrWhiteSpace((string)reference["textId"]) && reference["fallback"]?.Type == JTokenType.String &&
                         store.TryGetValue((string)reference["textId"], out string fixedValue))
                    sb.Append(fixedValue);
                else
                    return false;
                i = end;
            }
            else
                sb.Append(c);
        }
        // Every parameter must be used at least once. Example: "Hi {n}, {n}" with {n:"A"} gives
        // "Hi A, A" (one used, one given), but adding an unused parameter m makes 2 given against
        // 1 used and fails.
        if ((parameters?.Count ?? 0) != used.Count)
            return false;
        value = sb.ToString();
        return true;
    }
}

/// <summary>
/// Locale records which table supplied Text, which can differ from the requested one; NeedsRecovery
/// marks text that came from the default locale or a fallback.
/// </summary>
public readonly struct LocalizationTextResult
{
    public readonly string Text;
    public readonly string Locale;
    public readonly bool NeedsRecovery;
    public LocalizationTextResult(string text, string locale, bool needsRecovery)
    {
        Text = text;
        Locale = locale;
        NeedsRecovery = needsRecovery;
    }
}

/// <summary>
/// registration being non-null means the bindings are enabled, and only then are missing texts
/// reported. composedLocale collects the locale a computed entry's text actually came from.
/// </summary>
public sealed class BusinessTextBindings
{
    private readonly Dictionary<TMP_Text, Entry> entries = new();
    private readonly LocalizationRecoveryScope scope = new();
    private IUnRegister registration;
    private string composedLocale;

    private sealed class Entry
    {
        public TMP_Text Target;
        public LocalizedTextView View;
        public string Id, Original, Prefix, Suffix, EmptyTextId;
        public bool Missing, HideWhenEmpty;
        public JObject Parameters;
        public Func<BusinessTextBindings, string> Compose;
    }

    /// <summary>
    /// A second call while enabled does nothing; otherwise it resets the recovery scope,
    /// subscribes, and reapplies every entry.
    /// </summary>
    public void Enable()
    {
        if (registration != null)
            return;
        scope.Reset();
        registration = GameApp.Interface.RegisterEvent<LanguageDisplayChangedEvent>(_ => Refresh());
        Refresh();
    }
    public void Disable() { registration?.UnRegister(); registration = null; }

    public void Bind(TMP_Text target, string id, string original,
        string prefix = null, string suffix = null, bool missing = false, string emptyTextId = null,
        JObject parameters = null)
    {
        if (target == null)
            return;
        // A target keeps one Entry, so binding it again overwrites the previous binding, whether
        // id-based or computed.
        if (!entries.TryGetValue(target, out Entry entry))
        {
            entry = new Entry { Target = target, View = new LocalizedTextView(target.gameObject) };
            entries.Add(target, entry);
        }
        entry.Compose = null;
        // A computed binding may have hidden the object; id bindings never hide, so the object is
        // shown again.
        if (entry.HideWhenEmpty)
            entry.Target.gameObject.SetActive(true);
        entry.HideWhenEmpty = false;
        entry.Missing = missing;
        entry.EmptyTextId = emptyTextId;
        entry.Parameters = parameters == null ? null : (JObject)parameters.DeepClone();
        entry.Id = id;
        entry.Original = original ?? string.Empty;
        entry.Prefix = prefix;
        entry.Suffix = suffix;
        Apply(entry);
    }

    public void BindComputed(TMP_Text target, Func<BusinessTextBindings, string> compose, bool hideWhenEmpty = false)
    {
        if (target == null)
            return;
        if (!entries.TryGetValue(target, out Entry entry))
        {
            entry = new Entry { Target = target, View = new LocalizedTextView(target.gameObject) };
            entries.Add(target, entry);
        }
        entry.Compose = compose;
        // Clearing the id fields makes Apply take the compose path and never send missing-text
        // commands for this entry.
        entry.Id = entry.Original = entry.EmptyTextId = null;
        entry.Parameters = null;
        entry.Missing = false;
        entry.HideWhenEmpty = hideWhenEmpty;
        entry.Prefix = entry.Suffix = null;
        Apply(entry);
    }

    public string Text(string id, string original, JObject parameters = null)
    {
        LocalizationTextResult result = GameApp.Interface.GetSystem<LanguageSystem>()
            .GetBusinessText(id, original, parameters);
        if (result.NeedsRecovery && registration != null && !string.IsNullOrEmpty(id))
            GameApp.Interface.SendCommand(new LanguageMissingTextCommand { Key = id, Scope = scope });
        // If the piece did not come from the current content locale, composedLocale is switched to
        // where it came from, and Apply tags the composed text with it.
        if (result.Locale != LanguageCodeMapper.GetContentLocale(GameApp.Interface.GetModel<SettingModel>().CurrentLanguage.Value))
            composedLocale = result.Locale;
        return result.Text ?? string.Empty;
    }

    public string Local(string id)
    {
        LocalizationTextResult result = GameApp.Interface.GetSystem<LanguageSystem>().GetLocalResult(id);
        if (result.Locale != LanguageCodeMapper.GetContentLocale(GameApp.Interface.GetModel<SettingModel>().CurrentLanguage.Value))
            composedLocale = result.Locale;
        return result.Text ?? string.Empty;
    }

    /// <summary>
    /// With missing data, the emptyTextId's local text is shown; without one, the text is empty
    /// with a null locale and no recovery.
    /// </summary>
    public static LocalizationTextResult Resolve(LanguageSystem language, string id, string original,
        bool missing, string emptyTextId, JObject parameters = null)
    {
        if (!missing)
            return language.GetBusinessText(id, original, parameters);
        return string.IsNullOrEmpty(emptyTextId)
            ? new LocalizationTextResult(string.Empty, null, false)
            : language.GetLocalResult(emptyTextId);
    }

    public void Unbind(TMP_Text target)
    {
        // The font locale is reset only for a target that was actually bound.
        if (target != null && entries.Remove(target))
            LanguageFontBinding.ApplyContentLocale(target, null);
    }

    private void Refresh()
    {
        foreach (Entry entry in entries.Values)
            Apply(entry);
    }

    private void Apply(Entry entry)
    {
        if (entry.Target == null)
            return;
        LanguageSystem language = GameApp.Interface.GetSystem<LanguageSystem>();
        // Reset before composing so that Text and Local calls inside Compose can overwrite it.
        // Compose(this) is evaluated before composedLocale is read in the next expression, so the
        // overwrite is picked up.
        composedLocale = LanguageCodeMapper.GetContentLocale(GameApp.Interface.GetModel<SettingModel>().CurrentLanguage.Value);
        LocalizationTextResult value = entry.Compose == null
            ? Resolve(language, entry.Id, entry.Original, entry.Missing, entry.EmptyTextId, entry.Parameters)
            : new LocalizationTextResult(entry.Compose(this), composedLocale, false);
        LocalizationTextResult final = new LocalizationTextResult(
            (entry.Prefix ?? string.Empty) + value.Text + (entry.Suffix ?? string.Empty),
            value.Locale, value.NeedsRecovery);
        // Whitespace-only text, prefix and suffix included, hides the object.
        if (entry.HideWhenEmpty)
            entry.Target.gameObject.SetActive(!string.IsNullOrWhiteSpace(final.Text));
        entry.View.Apply(final, true, entry.View.AuthoredWeight);
        // Computed entries have a null Id, so only id bindings report missing text.
        if (registration != null && value.NeedsRecovery && !string.IsNullOrEmpty(entry.Id))
            GameApp.Interface.SendCommand(new LanguageMissingTextCommand { Key = entry.Id, Scope = scope });
    }
}
