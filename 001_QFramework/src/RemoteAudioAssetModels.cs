/*
 * Define the remote audio descriptor read from JSON and the records the disk cache persists.
 * RemoteAudioCacheEntry repeats the asset fields and adds the local file path and the UTC ticks of
 * the last commit. RemoteAudioDiskCache stores the checksum normalized and the size as measured on
 * disk, and it serializes a RemoteAudioCacheIndex of all entries as its index file.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[Serializable]
public class RemoteAudioAsset
{
    [JsonProperty("resourceId")]
    public string ResourceId = string.Empty;
    /// <summary>
    /// Version and Checksum together decide whether a cached copy still matches. A change in either
    /// makes TryGetFile with an asset miss.
    /// </summary>
    [JsonProperty("version")]
    public int Version;
    [JsonProperty("url")]
    public string Url = string.Empty;
    [JsonProperty("mimeType")]
    public string MimeType = string.Empty;
    [JsonProperty("fileExt")]
    public string FileExt = string.Empty;
    /// <summary>
    /// A value of zero or less means the size is unknown, and the size check in TryGetFile is
    /// skipped.
    /// </summary>
    [JsonProperty("sizeBytes")]
    public long SizeBytes;
    [JsonProperty("durationMs")]
    public int DurationMs;
    [JsonProperty("checksum")]
    public string Checksum = string.Empty;
}

[Serializable]
public class RemoteAudioCacheEntry
{
    public string ResourceId = string.Empty;
    public int Version;
    public string Url = string.Empty;
    public string MimeType = string.Empty;
    public string FileExt = string.Empty;
    public long SizeBytes;
    public int DurationMs;
    public string Checksum = string.Empty;
    public string FilePath = string.Empty;
    public long UpdatedAtUtcTicks;
}

[Serializable]
public class RemoteAudioCacheIndex
{
    public List<RemoteAudioCacheEntry> Entries = new List<RemoteAudioCacheEntry>();
}
