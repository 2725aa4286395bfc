/*
 * Describes a hot update release as read from JSON with Newtonsoft, using the JsonProperty names.
 * It answers the questions the update flow asks about a release: which file records have a given
 * kind, whether the release targets the official channel, and whether the running client is too
 * old to take the patch. Fields keep their initializers when the JSON omits them, so an absent
 * channel reads as official and absent version thresholds switch the version checks off.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[Serializable]
public sealed class OfficialWebHotUpdateManifest
{
    public const string ChannelOfficial = "official";
    public const string KindHotUpdateDll = "hotUpdateDll";
    public const string KindAotMetadata = "aotMetadata";
    public const string KindAssetBundle = "assetBundle";
    public const string KindConfig = "config";

    [JsonProperty("channel")]
    public string Channel = OfficialWebHotUpdateManifest.ChannelOfficial;

    [JsonProperty("baseVersion")]
    public string BaseVersion = string.Empty;

    [JsonProperty("hotfixVersion")]
    public string HotfixVersion = string.Empty;

    [JsonProperty("minClientVersion")]
    public string MinClientVersion = string.Empty;

    [JsonProperty("forceFullInstallBelow")]
    public string ForceFullInstallBelow = string.Empty;

    [JsonProperty("entryType")]
    public string EntryType = "ObviTro.HotUpdate.HotUpdateEntry";

    [JsonProperty("entryMethod")]
    public string EntryMethod = "Start";

    [JsonProperty("files")]
    public OfficialWebHotUpdateFileRecord[] Files = Array.Empty<OfficialWebHotUpdateFileRecord>();

    /// <summary>
    /// Lazily yields the records whose Kind matches, ignoring case, and skips null entries. A null
    /// Files array yields nothing.
    /// </summary>
    public IEnumerable<OfficialWebHotUpdateFileRecord> GetFilesByKind(string kind)
    {
        if (Files == null)
        {
            yield break;
        }

        for (var i = 0; i < Files.Length; i++)
        {
            var record = Files[i];
            if (record != null && string.Equals(record.Kind, kind, StringComparison.OrdinalIgnoreCase))
            {
                yield return record;
            }
        }
    }

    /// <summary>
    /// A blank channel counts as official, as does "official" in any casing.
    /// </summary>
    public bool IsOfficialChannel()
    {
        return string.IsNullOrWhiteSpace(Channel) ||
               string.Equals(Channel, ChannelOfficial, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Either threshold alone can force a full install. An empty threshold never does, because
    /// IsVersionLowerThan returns false for a blank required version.
    /// </summary>
    public bool RequiresFullInstall(string clientVersion)
    {
        return IsVersionLowerThan(clientVersion, ForceFullInstallBelow) ||
               IsVersionLowerThan(clientVersion, MinClientVersion);
    }

    public static bool IsVersionLowerThan(string currentVersion, string requiredVersion)
    {
        if (string.IsNullOrWhiteSpace(requiredVersion))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(currentVersion))
        {
            return true;
        }

        if (Version.TryParse(NormalizeVersion(currentVersion), out var current) &&
            Version.TryParse(NormalizeVersion(requiredVersion), out var required))
        {
            return PadVersion(current) < PadVersion(required);
        }

        return string.CompareOrdinal(currentVersion.Trim(), requiredVersion.Trim()) < 0;
    }

    /// <summary>
    /// System.Version stores missing build and revision parts as -1, which makes 1.2 compare below
    /// 1.2.0. Clamping those parts to 0 makes the two equal.
    /// </summary>
    private static Version PadVersion(Version value)
    {
        return new Version(value.Major, value.Minor, Math.Max(value.Build, 0), Math.Max(value.Revision, 0));
    }

    private static string NormalizeVersion(string value)
    {
        var result = value.Trim();
        var suffixIndex = result.IndexOf('-');
        if (suffixIndex >= 0)
        {
            result = result.Substring(0, suffixIndex);
        }

        return result;
    }
}

[Serializable]
public sealed class OfficialWebHotUpdateFileRecord
{
    [JsonProperty("kind")]
    public string Kind = string.Empty;

    [JsonProperty("name")]
    public string Name = string.Empty;

    [JsonProperty("url")]
    public string Url = string.Empty;

    /// <summary>
    /// Expected length in bytes. The verifier checks it only when it is greater than zero.
    /// </summary>
    [JsonProperty("size")]
    public long Size;

    [JsonProperty("sha256")]
    public string Sha256 = string.Empty;

    /// <summary>
    /// Backslashes become slashes before the last path segment is taken, so only the last segment
    /// of a name like sub\dir\a.bytes, which is a.bytes, is used.
    /// </summary>
    public string SafeFileName
    {
        get
        {
            return System.IO.Path.GetFileName((Name ?? string.Empty).Replace('\\', '/'));
        }
    }
}
