using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// 账号输入规则：邮箱、中国大陆手机号、密码与登录账号的校验、规范化和输入字符过滤。
/// Error texts are the ones the login and phone panels show, so each goes through LanKit with its
/// Chinese fallback.
/// </summary>
public static class AccountCredentialRules
{
    private const string OfficialChannel = "official";
    private const string MainlandPrefix = "+86";
    private const int MinPasswordLength = 6;
    private const int MaxPasswordLength = 32;
    private const int MaxEmailLength = 254;
    private const int MaxLocalPartLength = 64;
    private const int MaxDomainLabelLength = 63;

    private static EmailValidationConfig sEmailConfig;

    /// <summary>Shown when a channel other than official is given a phone number to sign in with.</summary>
    public static string LoginAccountSteamRuleMessage =>
        LanKit.GetLan("auth.steamEmailOnly", "当前渠道仅支持邮箱账号登录");

    public static string RegisterProtocolUncheckedMessage =>
        LanKit.GetLan("auth.protocolUnchecked", "请先阅读并同意用户协议和隐私政策");

    /// <summary>
    /// The address is checked as given (callers trim it); syntax follows EmailValidationConfig, then
    /// its block list and, when enabled, its allow list decide the domain.
    /// </summary>
    public static bool TryValidateEmail(string email, out string error)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            error = LanKit.GetLan("auth.enterEmail", "请输入邮箱");
            return false;
        }

        var config = EmailConfig;
        if (!IsEmailSyntaxValid(email, config, out var domain))
        {
            error = LanKit.GetLan("auth.invalidEmail", "请输入有效的邮箱地址");
            return false;
        }

        if (ContainsDomain(config.BlockedDomains, domain) ||
            config.EnableDomainAllowList && !ContainsDomain(config.SupportedDomains, domain))
        {
            error = LanKit.GetLan("auth.emailDomainUnsupported", "暂不支持该邮箱域名");
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// 6 to 32 characters, each a visible ASCII character (letters, digits, English symbols).
    /// </summary>
    public static bool TryValidatePassword(string password, out string error)
    {
        if (string.IsNullOrWhiteSpace(password))
        {
            error = LanKit.GetLan("auth.passwordPlaceholder", "请输入密码");
            return false;
        }

        var valid = password.Length >= MinPasswordLength && password.Length <= MaxPasswordLength;
        for (var i = 0; valid && i < password.Length; i++)
            valid = IsValidPasswordCharacter(password[i]);
        error = valid ? null : LanKit.GetLan("auth.passwordRule", "密码需为6-32位，仅可包含字母、数字和英文符号");
        return valid;
    }

    /// <summary>
    /// A mainland mobile number: 11 digits starting 13 to 19, optionally after +86, 0086 or 86, with
    /// spaces and hyphens ignored. A masked number ("138****5678") is not valid here.
    /// </summary>
    public static bool TryValidateMainlandChinaPhone(string phone, out string error)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            error = LanKit.GetLan("auth.enterPhone", "请输入手机号");
            return false;
        }

        if (!TryGetMainlandNumber(Compact(phone), out _))
        {
            error = LanKit.GetLan("auth.invalidPhone", "请输入有效的中国大陆手机号");
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// The official channel signs in with an email or a mainland phone number; every other channel
    /// with an email only.
    /// </summary>
    public static bool TryValidateLoginAccount(string account, string channel, out string error)
    {
        var official = IsOfficial(channel);
        if (string.IsNullOrWhiteSpace(account))
        {
            error = official
                ? LanKit.GetLan("auth.enterAccount", "请输入邮箱或手机号")
                : LanKit.GetLan("auth.enterEmail", "请输入邮箱");
            return false;
        }

        if (TryValidateEmail(account, out var emailError))
        {
            error = null;
            return true;
        }

        var phone = TryValidateMainlandChinaPhone(account, out _);
        if (official)
        {
            if (phone)
            {
                error = null;
                return true;
            }
            // An input with '@' was meant as an email, so its own email error is more useful.
            error = account.IndexOf('@') >= 0
                ? emailError
                : LanKit.GetLan("auth.invalidAccount", "请输入有效的邮箱或手机号");
            return false;
        }

        error = phone ? LoginAccountSteamRuleMessage : emailError;
        return false;
    }

    /// <summary>
    /// Removes spaces and hyphens; a valid mainland number becomes +86 followed by its 11 digits.
    /// Anything else (a masked or foreign number) comes back compacted but otherwise unchanged.
    /// </summary>
    public static string NormalizePhoneNumber(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return string.Empty;
        var compact = Compact(phone);
        return TryGetMainlandNumber(compact, out var local) ? MainlandPrefix + local : compact;
    }

    /// <summary>
    /// Emails are sent trimmed as typed; on the official channel a phone account is sent in its
    /// normalized form.
    /// </summary>
    public static string NormalizeLoginAccountForRequest(string account, string channel)
    {
        var trimmed = account?.Trim() ?? string.Empty;
        if (IsOfficial(channel) && !TryValidateEmail(trimmed, out _) &&
            TryValidateMainlandChinaPhone(trimmed, out _))
            return NormalizePhoneNumber(trimmed);
        return trimmed;
    }

    /// <summary>Visible ASCII only: no spaces, no full-width or other non-ASCII characters.</summary>
    public static bool IsValidPasswordCharacter(char character)
    {
        return character >= '!' && character <= '~';
    }

    public static bool IsValidPhoneInputCharacter(char character)
    {
        return IsAsciiDigit(character) || character == '+' || character == ' ' || character == '-';
    }

    public static bool IsValidEmailInputCharacter(char character)
    {
        if (IsAsciiLetterOrDigit(character) || character == '@' || character == '.' || character == '-')
            return true;
        var config = EmailConfig;
        return character == '_' && config.AllowUnderscoreInLocalPart ||
               character == '+' && config.AllowPlusTag;
    }

    /// <summary>
    /// The project asset at Resources/Config/EmailValidationConfig when there is one, otherwise the
    /// built-in defaults.
    /// </summary>
    private static EmailValidationConfig EmailConfig
    {
        get
        {
            if (sEmailConfig == null)
                sEmailConfig = Resources.Load<EmailValidationConfig>(EmailValidationConfig.ResourcePath);
            if (sEmailConfig == null)
                sEmailConfig = EmailValidationConfig.LoadDefault();
            return sEmailConfig;
        }
    }

    private static bool IsEmailSyntaxValid(string email, EmailValidationConfig config, out string domain)
    {
        domain = null;
        var at = email.IndexOf('@');
        if (email.Length > MaxEmailLength || at <= 0 || at != email.LastIndexOf('@') || at == email.Length - 1)
            return false;

        var local = email.Substring(0, at);
        if (local.Length > MaxLocalPartLength) return false;
        for (var i = 0; i < local.Length; i++)
        {
            var c = local[i];
            if (IsAsciiLetterOrDigit(c)) continue;
            if (c == '.')
            {
                // No leading, trailing or doubled dot.
                if (!config.AllowDotInLocalPart || i == 0 || i == local.Length - 1 || local[i - 1] == '.') return false;
                continue;
            }
            if (c == '_' && config.AllowUnderscoreInLocalPart) continue;
            if (c == '-' && config.AllowHyphenInLocalPart) continue;
            // A plus tag follows a name, so it cannot open the local part.
            if (c == '+' && config.AllowPlusTag && i > 0) continue;
            return false;
        }

        domain = email.Substring(at + 1);
        var labels = domain.Split('.');
        if (labels.Length < 2 || !config.AllowSubDomain && labels.Length > 2) return false;
        foreach (var label in labels)
        {
            if (label.Length == 0 || label.Length > MaxDomainLabelLength) return false;
            if (label[0] == '-' || label[label.Length - 1] == '-') return false;
            foreach (var c in label)
                if (!IsAsciiLetterOrDigit(c) && c != '-') return false;
            if (!config.AllowPunycodeDomain && label.StartsWith("xn--", StringComparison.OrdinalIgnoreCase)) return false;
        }

        // The top-level label is letters only (or an IDN label in punycode), so "user@example.123"
        // and IP-like domains are refused.
        var top = labels[labels.Length - 1];
        if (top.StartsWith("xn--", StringComparison.OrdinalIgnoreCase)) return true;
        if (top.Length < 2) return false;
        foreach (var c in top)
            if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z')) return false;
        return true;
    }

    private static bool ContainsDomain(List<string> domains, string domain)
    {
        if (domains == null) return false;
        foreach (var entry in domains)
            if (string.Equals(entry?.Trim(), domain, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static bool IsOfficial(string channel)
    {
        return string.Equals(channel, OfficialChannel, StringComparison.OrdinalIgnoreCase);
    }

    private static string Compact(string phone)
    {
        var builder = new StringBuilder(phone.Length);
        foreach (var c in phone)
            if (!char.IsWhiteSpace(c) && c != '-') builder.Append(c);
        return builder.ToString();
    }

    /// <summary>
    /// Strips a +86, 0086 or 86 country prefix and checks the 11-digit mobile number left.
    /// </summary>
    private static bool TryGetMainlandNumber(string compact, out string local)
    {
        local = compact;
        if (compact.StartsWith(MainlandPrefix, StringComparison.Ordinal)) local = compact.Substring(3);
        else if (compact.StartsWith("0086", StringComparison.Ordinal)) local = compact.Substring(4);
        else if (compact.Length == 13 && compact.StartsWith("86", StringComparison.Ordinal)) local = compact.Substring(2);

        if (local.Length != 11 || local[0] != '1' || local[1] < '3' || local[1] > '9') return false;
        foreach (var c in local)
            if (!IsAsciiDigit(c)) return false;
        return true;
    }

    private static bool IsAsciiDigit(char c) => c >= '0' && c <= '9';

    private static bool IsAsciiLetterOrDigit(char c) => IsAsciiDigit(c) || c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z';
}
