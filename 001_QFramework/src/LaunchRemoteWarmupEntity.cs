/*
 * Json.NET shapes for the warmup manifest: the response envelope, a payload whose images and
 * audios are dictionaries of resource lists keyed by string, and the per-resource records.
 * LaunchRemoteWarmupData and its group types carry no JSON names. They hold ready RemoteImageAsset
 * and RemoteAudioAsset arrays, each group with a key and a name.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[Serializable]
public class LaunchRemoteWarmupResponse
{
    [JsonProperty("code")]
    public int Code;

    /// <summary>
    /// The string defaults mean a missing field reads as empty rather than null.
    /// </summary>
    [JsonProperty("message")]
    public string Message = string.Empty;

    [JsonProperty("data")]
    public LaunchRemoteWarmupManifestPayload Data;
}

[Serializable]
public class LaunchRemoteWarmupManifestPayload
{
    [JsonProperty("generatedAtUtc")]
    public string GeneratedAtUtc = string.Empty;

    /// <summary>
    /// Starts empty, so a payload without images leaves an empty dictionary; an explicit JSON null
    /// replaces it with null.
    /// </summary>
    [JsonProperty("images")]
    public Dictionary<string, List<LaunchRemoteWarmupImageResourceDto>> Images
        = new Dictionary<string, List<LaunchRemoteWarmupImageResourceDto>>();

    [JsonProperty("audios")]
    public Dictionary<string, List<LaunchRemoteWarmupAudioResourceDto>> Audios
        = new Dictionary<string, List<LaunchRemoteWarmupAudioResourceDto>>();
}

[Serializable]
public class LaunchRemoteWarmupData
{
    public string GeneratedAtUtc;
    public LaunchRemoteWarmupAssetGroup[] AssetGroups;
    public LaunchRemoteWarmupAudioGroup[] AudioGroups;
}

[Serializable]
public class LaunchRemoteWarmupAssetGroup
{
    public string GroupKey;
    public string GroupName;
    public RemoteImageAsset[] Assets;
}

[Serializable]
public class LaunchRemoteWarmupImageResourceDto
{
    [JsonProperty("version")]
    public int Version;

    /// <summary>
    /// Together with Variant and Version, this field comes straight from the manifest entry; an
    /// entry that lacks it reads as empty.
    /// </summary>
    [JsonProperty("assetId")]
    public string AssetId = string.Empty;

    [JsonProperty("variant")]
    public string Variant = string.Empty;

    [JsonProperty("url")]
    public string Url = string.Empty;
}

[Serializable]
public class LaunchRemoteWarmupAudioGroup
{
    public string GroupKey;
    public string GroupName;
    public RemoteAudioAsset[] Assets;
}

[Serializable]
public class LaunchRemoteWarmupAudioResourceDto
{
    [JsonProperty("version")]
    public int Version;

    /// <summary>
    /// A long, so sizes beyond the int range still deserialize.
    /// </summary>
    [JsonProperty("sizeBytes")]
    public long SizeBytes;

    [JsonProperty("durationMs")]
    public int DurationMs;

    [JsonProperty("resourceId")]
    public string ResourceId = string.Empty;

    [JsonProperty("url")]
    public string Url = string.Empty;

    [JsonProperty("mimeType")]
    public string MimeType = string.Empty;

    [JsonProperty("fileExt")]
    public string FileExt = string.Empty;

    [JsonProperty("checksum")]
    public string Checksum = string.Empty;
}
