using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// 壁纸总览接口封装层。
///
/// <para><b>通信</b>：仅负责将请求路由到壁纸总览接口，不直接操作本地缓存或业务模型。</para>
///
/// <para><b>鉴权</b>：请求需要鉴权。</para>
///
/// <para><b>响应 JSON 结构</b>（data 下）：
/// <code>
/// {
///   "currentWallpaperId": "wp_xxx",
///   "definitions": [
///     {
///       "wallpaperId": "wp_xxx",
///       "displayName": "默认壁纸",
///       "description": "系统默认壁纸",
///       "displayDescription": "预览画面将在此展示",
///       "nameId": "wallpaper_named_wp_xxx",
///       "descriptionId": "wallpaper_desc_wp_xxx",
///       "sourceType": "default",
///       "rarity": "common",
///       "mediaType": "image",
///       "obtainedLocation": "",
///       "obtainedLocationId": "default_wallpaper_available",
///       "isUnlocked": true,
///       "favorite": false
///     }
///   ]
/// }
/// </code>
/// </para>
///
/// <para><b>definition 字段说明</b>：
/// displayName / description 为默认文案 fallback；
/// nameId / descriptionId / obtainedLocationId 指向配置表 key；
/// media / thumbnail / preview 为服务器资源结构；
/// HasObtainedInfo 在写入 obtainedAt 或 obtainedLocation 后为 true；
/// isUnlocked / favorite 为当前用户在该壁纸上的状态。</para>
///
/// <para><c>data</c> 可能为 null，调用方须做空检查。</para>
///
/// <para><b>配置方式</b>：接口路径取自 <see cref="AIBackendHttpConfig"/>。</para>
/// </summary>
public class WallpaperOverviewApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public WallpaperOverviewApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    /// <summary>
    /// 获取当前账号可见的壁纸总览（GET，需鉴权）。
    /// </summary>
    public void GetOverview(
        AIRuntimeDriver runner,
        Action<ApiResponse<WallpaperOverviewResponseData>> onSuccess,
        Action<string> onError)
    {
        // Fails synchronously, before any request is sent, when the path is not configured.
        if (string.IsNullOrWhiteSpace(mConfig.WallpaperOverviewApiPath))
        {
            onError?.Invoke("壁纸总览接口路径未配置");
            return;
        }

        var request = new ChannelRequest
        {
            Path = mConfig.WallpaperOverviewApiPath,
            Method = AIHttpMethod.Get,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        };

        mChannel.Send(runner, request, response =>
        {
            try
            {
                // Deserialization errors are sent to onError. A non-success Code still goes to
                // onSuccess, so callers must check IsSuccess and whether Data is null.
                var data = JsonConvert.DeserializeObject<ApiResponse<WallpaperOverviewResponseData>>(response.Text);
                onSuccess?.Invoke(data);
            }
            catch (Exception ex)
            {
                onError?.Invoke("壁纸总览响应反序列化失败: " + ex.Message);
            }
        }, errorResponse => { onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse)); });
    }
}

// ─── 数据结构 ───────────────────────────────────────────────────

/// <summary>
/// 与服务端响应对应，用于 Newtonsoft.Json 反序列化。
/// </summary>
[Serializable]
public class ApiResponse<T>
{
    [JsonProperty("code")]
    public int Code;

    /// <summary>服务端返回的提示信息。</summary>
    [JsonProperty("message")]
    public string Message = string.Empty;

    /// <summary>
    /// 业务数据，可能为 null。
    /// </summary>
    [JsonProperty("data")]
    public T Data;

    /// <summary>
    /// Business success is decided by Code, not by the HTTP status.
    /// </summary>
    public bool IsSuccess => ChannelResponse.IsSuccessfulBusinessCode(Code);
}

/// <summary>
/// 壁纸总览接口在 data 字段下返回的结构。
/// </summary>
[Serializable]
public class WallpaperOverviewResponseData
{
    [JsonProperty("currentWallpaperId")]
    public string CurrentWallpaperId = string.Empty;

    [JsonProperty("definitions")]
    public List<WallpaperDefinitionDto> Definitions = new List<WallpaperDefinitionDto>();
}

/// <summary>
/// 服务端壁纸定义 DTO。
/// <para>
/// 枚举类字段（来源类型 / 稀有度 / 媒体类型）以字符串形式保存，由客户端另行解析。
/// </para>
/// </summary>
[Serializable]
public class WallpaperDefinitionDto
{
    /// <summary>
    /// 壁纸唯一标识。
    /// </summary>
    [JsonProperty("wallpaperId")]
    public string WallpaperId = string.Empty;

    /// <summary>
    /// 展示名称的配置表 key。
    /// </summary>
    [JsonProperty("nameId")]
    public string NameId;

    /// <summary>
    /// 壁纸说明的配置表 key。
    /// </summary>
    [JsonProperty("descriptionId")]
    public string DescriptionId;

    /// <summary>
    /// 已解锁壁纸的获得位置配置表 key。
    /// </summary>
    [JsonProperty("obtainedLocationId")]
    public string ObtainedLocationId;

    /// <summary>
    /// 获得时间。
    /// </summary>
    private string mObtainedAt;

    /// <summary>
    /// 已解锁壁纸的获得位置。
    /// </summary>
    private string mObtainedLocation;

    /// <summary>
    /// This property has no comment, unlike its neighbours; it maps the "reddot" key in lowercase.
    /// </summary>
    [JsonProperty("reddot")]
    public ItemRedDotRef RedDot;

    /// <summary>
    /// 媒体资源。
    /// </summary>
    [JsonProperty("media")]
    public WallpaperResourceDto MediaAsset;

    /// <summary>
    /// 缩略图资源。
    /// </summary>
    [JsonProperty("thumbnail")]
    public WallpaperResourceDto ThumbnailAsset;

    /// <summary>
    /// 预览图资源。
    /// </summary>
    [JsonProperty("preview")]
    public WallpaperResourceDto PreviewAsset;

    /// <summary>
    /// 来源类型字符串，默认 "default"。
    /// </summary>
    [JsonProperty("sourceType")]
    public string SourceType = "default";

    /// <summary>
    /// 壁纸展示名称（fallback）。
    /// </summary>
    [JsonProperty("displayName")]
    public string DisplayName = string.Empty;

    /// <summary>
    /// 壁纸描述说明文本（fallback）。
    /// </summary>
    [JsonProperty("description")]
    public string Description = string.Empty;

    /// <summary>
    /// 描述展示文案。
    /// </summary>
    [JsonProperty("displayDescription")]
    public string DisplayDescription = string.Empty;

    /// <summary>
    /// 稀有度字符串，默认 "common"。
    /// </summary>
    [JsonProperty("rarity")]
    public string Rarity = "common";

    /// <summary>
    /// 媒体类型字符串，默认 "image"。
    /// </summary>
    [JsonProperty("mediaType")]
    public string MediaType = "image";

    /// <summary>
    /// Excluded from JSON and set by the obtainedAt and obtainedLocation setters. It is true
    /// whenever either key is present, even with a null or empty value, because Newtonsoft calls
    /// the setter.
    /// </summary>
    [JsonIgnore]
    public bool HasObtainedInfo { get; private set; }

    /// <summary>获得时间。写入后 <see cref="HasObtainedInfo"/> 置为 true。</summary>
    [JsonProperty("obtainedAt")]
    public string ObtainedAt
    {
        get => mObtainedAt;
        set
        {
            mObtainedAt = value;
            HasObtainedInfo = true;
        }
    }

    /// <summary>获得位置。写入后 <see cref="HasObtainedInfo"/> 置为 true。</summary>
    [JsonProperty("obtainedLocation")]
    public string ObtainedLocation
    {
        get => mObtainedLocation;
        set
        {
            mObtainedLocation = value;
            HasObtainedInfo = true;
        }
    }

    /// <summary>
    /// Missing collection keys leave these defaults as empty instances rather than null.
    /// </summary>
    [JsonProperty("tags")]
    public List<string> Tags = new List<string>();

    [JsonProperty("isUnlocked")]
    public bool IsUnlocked;

    [JsonProperty("favorite")]
    public bool Favorite;

    /// <summary>
    /// 业务扩展元数据（服务端 metadata 字段透传）。
    /// </summary>
    [JsonProperty("metadata")]
    public Dictionary<string, object> Metadata = new Dictionary<string, object>();
}

/// <summary>
/// 壁纸媒体资源描述。
/// </summary>
[Serializable]
public class WallpaperResourceDto
{
    [JsonProperty("assetId")]
    public string AssetId = string.Empty;

    [JsonProperty("variant")]
    public string Variant = string.Empty;

    /// <summary>
    /// A missing number becomes 0, so a zero size, dimension or duration can mean the server did
    /// not send it.
    /// </summary>
    [JsonProperty("version")]
    public int Version;

    [JsonProperty("url")]
    public string Url = string.Empty;

    [JsonProperty("mimeType")]
    public string MimeType = string.Empty;

    [JsonProperty("fileExt")]
    public string FileExt = string.Empty;

    [JsonProperty("sizeBytes")]
    public long SizeBytes;

    [JsonProperty("width")]
    public int Width;

    [JsonProperty("height")]
    public int Height;

    [JsonProperty("durationMs")]
    public int DurationMs;

    [JsonProperty("checksum")]
    public string Checksum = string.Empty;
}
