/*
 * Gathers the settings and string helpers the hot update flow relies on: where the manifest comes
 * from, which platform and release channel to ask for, and how relative URLs and paths are
 * resolved. A manifest source can be a direct command line argument, or a manifest packaged under
 * StreamingAssets/HotUpdate. It can also be an API URL given on the command line, which is
 * resolved against the backend base URL and tagged with platform, releaseChannel and appVersion
 * query parameters. File URLs listed in a manifest are resolved relative to the manifest's own
 * location, so a manifest and its files can be moved together. Every command line lookup goes
 * through ResolveCommandLineValue.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static class OfficialWebHotUpdateRuntime
{
    public const string GameHotUpdateAssemblyName = "ObviTro.Game.HotUpdate";
    public const string HotUpdateAssemblyName = "ObviTro.HotUpdate";
    public const string HotUpdateDllFileName = "ObviTro.HotUpdate.dll.bytes";
    public const string ManifestFileName = "hotupdate-manifest.json";
    public const string DefaultEntryType = "ObviTro.HotUpdate.HotUpdateEntry";
    public const string DefaultEntryMethod = "Start";
    private const string ManifestCommandLineKey = "-officialWebHotUpdateManifestUrl";
    private const string ManifestUrlApiCommandLineKey = "-officialWebHotUpdateManifestUrlApi";
    private const string PlatformCommandLineKey = "-officialWebHotUpdatePlatform";
    private const string ReleaseChannelCommandLineKey = "-officialWebHotUpdateReleaseChannel";
    private const string ReleaseChannelStable = "stable";
    private const string ReleaseChannelTest = "test";
    public static readonly string[] HotUpdateAssemblyNames = new[]
    {
        GameHotUpdateAssemblyName,
        HotUpdateAssemblyName,
    };

    /// <summary>
    /// The system's Run checks this first and reports success at once when it is false.
    /// </summary>
    public static bool IsEnabled => AppChannelRuntime.IsOfficialWeb;

    public static string ResolveManifestCommandLineSource()
    {
        return ResolveCommandLineValue(ManifestCommandLineKey).Trim();
    }

    /// <summary>
    /// Returns empty unless the API argument is present. A relative value is joined to the backend
    /// base URL before the query parameters are added.
    /// </summary>
    public static string ResolveManifestSourceApi(AIBackendHttpConfig config, AILaunchEnvironmentConfig launchEnvironment)
    {
        var value = ResolveCommandLineValue(ManifestUrlApiCommandLineKey);
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return AppendManifestApiQuery(ResolveBackendUrl(config, value), launchEnvironment);
    }

    /// <summary>
    /// Each parameter is added only when the URL does not already carry it, so a value written into
    /// the command line URL wins. For example, a source ending in ?platform=linux keeps linux and
    /// only gains releaseChannel and appVersion.
    /// </summary>
    public static string AppendManifestApiQuery(string source, AILaunchEnvironmentConfig launchEnvironment)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return string.Empty;
        }

        var result = source.Trim();
        result = AppendQueryParameterIfMissing(result, "platform", ResolvePlatform());
        result = AppendQueryParameterIfMissing(result, "releaseChannel", ResolveReleaseChannel(launchEnvironment));
        result = AppendQueryParameterIfMissing(result, "appVersion", Application.version);
        return result;
    }

    /// <summary>
    /// The command line override wins. Otherwise editor and player map to the same name, so editor
    /// runs request the same patch as the desktop player. Platforms not listed use the lowercased
    /// enum name, so Android becomes android.
    /// </summary>
    public static string ResolvePlatform()
    {
        var value = ResolveCommandLineValue(PlatformCommandLineKey);
        if (string.IsNullOrWhiteSpace(value) == false)
        {
            return value.Trim();
        }

        switch (Application.platform)
        {
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
                return "windows";
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.OSXEditor:
                return "macos";
            case RuntimePlatform.LinuxPlayer:
            case RuntimePlatform.LinuxEditor:
                return "linux";
            default:
                return Application.platform.ToString().ToLowerInvariant();
        }
    }

    /// <summary>
    /// Only the command line can select a channel; without it the result is stable.
    /// </summary>
    public static string ResolveReleaseChannel(AILaunchEnvironmentConfig launchEnvironment)
    {
        var value = ResolveCommandLineValue(ReleaseChannelCommandLineKey);

        if (string.IsNullOrWhiteSpace(value) == false)
        {
            return NormalizeReleaseChannel(value);
        }

        return ReleaseChannelStable;
    }

    /// <summary>
    /// Returns empty when no manifest was packaged, which lets the caller treat that case as having
    /// no source.
    /// </summary>
    public static string ResolvePackagedManifestSource()
    {
        var path = Path.Combine(Application.streamingAssetsPath, "HotUpdate", ManifestFileName);
        return File.Exists(path) ? path : string.Empty;
    }

    /// <summary>
    /// Absolute http(s) and file URIs pass through unchanged. Any other value is resolved against
    /// the backend base URL, with its leading slashes removed so that it extends the base path
    /// instead of replacing it. For example, a base ending in /v1, normalized to /v1/, plus
    /// /hotupdate/manifest gives .../v1/hotupdate/manifest. Without a usable base, the trimmed
    /// value is returned as is.
    /// </summary>
    public static string ResolveBackendUrl(AIBackendHttpConfig config, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        if (IsRemoteUri(trimmed) || IsFileUri(trimmed))
        {
            return trimmed;
        }

        if (config != null &&
            string.IsNullOrWhiteSpace(config.BackendBaseUrl) == false &&
            Uri.TryCreate(NormalizeBaseUrl(config.BackendBaseUrl), UriKind.Absolute, out var baseUri))
        {
            return new Uri(baseUri, trimmed.TrimStart('/')).ToString();
        }

        return Path.IsPathRooted(trimmed) ? trimmed : trimmed;
    }

    /// <summary>
    /// Only http and https count as remote, matched ignoring case. File URIs and plain paths are
    /// local.
    /// </summary>
    public static bool IsRemoteUri(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsFileUri(string value)
    {
        return string.IsNullOrWhiteSpace(value) == false &&
               value.StartsWith("file://", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Absolute http(s) and file URLs pass through unchanged. Relative ones resolve against an
    /// http, https or file manifest URI by standard URI rules: a manifest at
    /// .../patch/hotupdate-manifest.json with a url of dll/a.bytes gives .../patch/dll/a.bytes. For
    /// a manifest given as a plain path, the file path is combined with the manifest's directory
    /// and made absolute. Rooted paths, or an empty manifest source, return the value unchanged.
    /// </summary>
    public static string ResolveFileUrl(string manifestSource, string fileUrl)
    {
        if (string.IsNullOrWhiteSpace(fileUrl))
        {
            return string.Empty;
        }

        var trimmed = fileUrl.Trim();
        if (IsRemoteUri(trimmed) || IsFileUri(trimmed))
        {
            return trimmed;
        }

        if (Uri.TryCreate(manifestSource, UriKind.Absolute, out var manifestUri) &&
            (manifestUri.Scheme == Uri.UriSchemeHttp ||
             manifestUri.Scheme == Uri.UriSchemeHttps ||
             manifestUri.Scheme == Uri.UriSchemeFile))
        {
            return new Uri(manifestUri, trimmed).ToString();
        }

        if (Path.IsPathRooted(trimmed) || string.IsNullOrWhiteSpace(manifestSource))
        {
            return trimmed;
        }

        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(manifestSource) ?? string.Empty, trimmed));
    }

    /// <summary>
    /// Only a file URI that parses is converted. Every other value, including plain paths, comes
    /// back unchanged.
    /// </summary>
    public static string ToLocalPath(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return string.Empty;
        }

        if (IsFileUri(source) && Uri.TryCreate(source, UriKind.Absolute, out var fileUri))
        {
            return fileUri.LocalPath;
        }

        return source;
    }

    /// <summary>
    /// When the value parses as a URI with a query string, it keeps the scheme, host and path and
    /// replaces the query and any fragment with a fixed placeholder. Values without a query come
    /// back unchanged.
    /// </summary>
    public static string ToSafeLogSource(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return string.Empty;
        }

        if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && string.IsNullOrEmpty(uri.Query) == false)
        {
            return uri.GetLeftPart(UriPartial.Path) + "?<query-hidden>";
        }

        return source;
    }

    /// <summary>
    /// The trailing slash matters to Uri resolution: without it, the last segment of the base path
    /// would be replaced by the relative part.
    /// </summary>
    private static string NormalizeBaseUrl(string value)
    {
        var normalized = value.Trim().Replace("\\", "/");
        return normalized.EndsWith("/", StringComparison.Ordinal)
            ? normalized
            : normalized + "/";
    }

    /// <summary>
    /// Trims and lowercases the value. stable and test map to their constants, and any other value
    /// passes through lowercased, so " Beta " becomes beta.
    /// </summary>
    private static string NormalizeReleaseChannel(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized == ReleaseChannelTest)
        {
            return ReleaseChannelTest;
        }

        if (normalized == ReleaseChannelStable)
        {
            return ReleaseChannelStable;
        }

        return normalized;
    }

    /// <summary>
    /// Any fragment is split off and re-attached at the end, so the parameter lands in the query.
    /// For example, ...m?x=1#top with platform=windows gives ...m?x=1&amp;platform=windows#top. A
    /// source that already ends in ? or &amp; gets no extra separator. Key and value are
    /// percent-escaped.
    /// </summary>
    private static string AppendQueryParameterIfMissing(string source, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(source) ||
            string.IsNullOrWhiteSpace(key) ||
            string.IsNullOrWhiteSpace(value) ||
            HasQueryParameter(source, key))
        {
            return source;
        }

        var fragmentIndex = source.IndexOf('#');
        var fragment = string.Empty;
        var result = source;
        if (fragmentIndex >= 0)
        {
            fragment = source.Substring(fragmentIndex);
            result = source.Substring(0, fragmentIndex);
        }

        var separator = result.IndexOf('?') >= 0 ? BuildSeparator(result) : "?";
        return result + separator + Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value) + fragment;
    }

    /// <summary>
    /// Only the text between the first ? and the next # is scanned. Each &amp;-separated key is
    /// unescaped and compared ignoring case, so PLATFORM=x counts as platform.
    /// </summary>
    private static bool HasQueryParameter(string source, string key)
    {
        var queryIndex = source.IndexOf('?');
        if (queryIndex < 0)
        {
            return false;
        }

        var fragmentIndex = source.IndexOf('#', queryIndex + 1);
        var queryEnd = fragmentIndex >= 0 ? fragmentIndex : source.Length;
        var query = source.Substring(queryIndex + 1, queryEnd - queryIndex - 1);
        var parameters = query.Split('&');
        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            var separatorIndex = parameter.IndexOf('=');
            var rawKey = separatorIndex >= 0 ? parameter.Substring(0, separatorIndex) : parameter;
            if (string.Equals(Uri.UnescapeDataString(rawKey), key, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string BuildSeparator(string source)
    {
        return source.EndsWith("?", StringComparison.Ordinal) ||
               source.EndsWith("&", StringComparison.Ordinal)
            ? string.Empty
            : "&";
    }

    /// <summary>
    /// Returns the argument after the first matching key, compared ignoring case. The loop stops
    /// one short of the end, so a key given as the last argument has no value and yields empty.
    /// </summary>
    private static string ResolveCommandLineValue(string key)
    {
        var args = Environment.GetCommandLineArgs();
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], key, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return string.Empty;
    }
}
