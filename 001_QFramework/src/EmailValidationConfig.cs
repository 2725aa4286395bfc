/*
 * Holds switches and domain lists for email syntax checks, plus sample addresses that should and
 * should not pass. It can be saved as an asset through the create menu, and the name and path
 * constants describe where it is expected. LoadDefault lazily builds one hidden in-memory instance
 * with the field defaults and caches it in a static field, so repeated calls share it.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Configuration profile for email syntax validation.
/// </summary>
[CreateAssetMenu(fileName = "EmailValidationConfig", menuName = "ObviTro/Account/Email Validation Config")]
public class EmailValidationConfig : ScriptableObject
{
    public const string ResourceName = "EmailValidationConfig";
    public const string ResourcePath = "Config/EmailValidationConfig";

    private static EmailValidationConfig sRuntimeDefault;

    /// <summary>
    /// Returns a transient default instance.
    /// </summary>
    public static EmailValidationConfig LoadDefault()
    {
        // Unity's null check also treats a destroyed object as null, so a destroyed cache is
        // rebuilt here.
        if (sRuntimeDefault == null)
        {
            sRuntimeDefault = CreateInstance(typeof(EmailValidationConfig)) as EmailValidationConfig;
            if (sRuntimeDefault != null)
            {
                // HideAndDontSave keeps the instance out of the hierarchy, keeps it from being
                // saved, and keeps it from being unloaded.
                sRuntimeDefault.hideFlags = HideFlags.HideAndDontSave;
            }
        }

        return sRuntimeDefault;
    }

    public bool EnableDomainAllowList = false;

    public bool AllowDotInLocalPart = true;

    public bool AllowUnderscoreInLocalPart = true;

    public bool AllowHyphenInLocalPart = true;

    public bool AllowPlusTag = true;

    public bool AllowSubDomain = true;

    public bool AllowPunycodeDomain = true;

    /// <summary>
    /// Default entries for newly created assets and for the runtime default. An asset can override
    /// them.
    /// </summary>
    public List<string> SupportedDomains = new List<string>
    {
        "qq.com",
        "foxmail.com",
        "163.com",
        "126.com",
        "yeah.net",
        "gmail.com",
        "outlook.com",
        "hotmail.com",
        "live.com",
        "msn.com",
        "icloud.com",
        "yahoo.com",
        "sina.com",
        "sohu.com",
    };

    public List<string> BlockedDomains = new List<string>();

    public List<string> ValidEmailSamples = new List<string>
    {
        "test@qq.com",
        "user.name@gmail.com",
        "user-name@outlook.com",
        "user_name@163.com",
        "user+tag@sub.company.co.jp",
        "account@xn--fiqs8s.com",
    };

    /// <summary>
    /// Each sample breaks a different rule, such as a space, a missing dot in the domain, edge or
    /// doubled dots, edge hyphens, or a bracketed address.
    /// </summary>
    public List<string> InvalidEmailSamples = new List<string>
    {
        "user example@qq.com",
        "user@example",
        ".user@example.com",
        "user.@example.com",
        "user..name@example.com",
        "user@-example.com",
        "user@example-.com",
        "user@[192.168.1.1]",
    };
}
