using System;

public static class RemoteImageUrlUtility
{
    /// <summary>
    /// Only the scheme prefix is checked, in any case; the rest of the string is not parsed.
    /// </summary>
    public static bool IsValidHttpUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
               url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }
}
