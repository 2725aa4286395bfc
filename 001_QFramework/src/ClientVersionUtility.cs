/*
 * Converts between the display form "vX.Y.Z" and the bare player form "X.Y.Z". TryGetPlayerVersion
 * strictly parses the display form, while ToDisplayVersion accepts anything and adds a single
 * lowercase v prefix.
 */
using System;

public static class ClientVersionUtility
{
    public static bool TryGetPlayerVersion(string value, out string playerVersion)
    {
        playerVersion = string.Empty;
        if (!TryParse(value, out int major, out int minor, out int patch))
        {
            return false;
        }

        playerVersion = FormatPlayerVersion(major, minor, patch);
        return true;
    }

    public static string ToDisplayVersion(string playerVersion)
    {
        // Blank input becomes "v0.0.0". A leading v or V is replaced by lowercase v, so "V2.0.1"
        // and "2.0.1" both become "v2.0.1".
        string version = string.IsNullOrWhiteSpace(playerVersion) ? "0.0.0" : playerVersion.Trim();
        return version.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? "v" + version.Substring(1) : "v" + version;
    }

    private static bool TryParse(string value, out int major, out int minor, out int patch)
    {
        major = 0;
        minor = 0;
        patch = 0;

        string version = value?.Trim();
        // The v prefix is required: "1.2.3" fails and "v1.2.3" passes.
        if (string.IsNullOrEmpty(version) || !version.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string[] parts = version.Substring(1).Split('.');
        return parts.Length == 3
               && TryParseVersionPart(parts[0], out major)
               && TryParseVersionPart(parts[1], out minor)
               && TryParseVersionPart(parts[2], out patch);
    }

    private static bool TryParseVersionPart(string value, out int number)
    {
        // Negative parts such as "-1" are rejected even though int.TryParse accepts them.
        return int.TryParse(value, out number) && number >= 0;
    }

    private static string FormatPlayerVersion(int major, int minor, int patch)
    {
        return $"{major}.{minor}.{patch}";
    }
}
