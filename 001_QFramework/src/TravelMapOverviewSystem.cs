/*
 * Fetches the travel map overview from the backend, checks its business result, and keeps the
 * chosen overview data and current attraction-group index in TravelMapOverviewModel. LoadOverview
 * only reports the response; nothing is stored until a caller passes the data to
 * ApplyOverviewData. The instance queries start from GetValidCurrentCity, which treats a current
 * city with no name, description, groups or logs as absent, and then use the model's group index
 * to pick a group or spot. The static helpers turn DTOs into images, display names, identity keys
 * and journal lines without touching the model.
 */
using System;
using System.Collections.Generic;
using QFramework;

/// <summary>
/// 旅行地图总览系统：暂存总览接口返回数据，管理当前城市与景点组状态。
/// </summary>
public class TravelMapOverviewSystem : AbstractSystem
{
    protected override void OnInit()
    {
    }

    /// <summary>
    /// 拉取旅行地图总览，仅通知成功或失败。
    /// </summary>
    public void LoadOverview(Action<TravelMapOverviewResponse> onSuccess, Action<string> onError)
    {
        var config = this.GetModel<AIBackendConfigModel>();
        _ = config.IsLoadFinish;

        var api = new TravelMapOverviewApi(
            AIChannelFactory.CreateBackendHttpChannel(), config.Http);

        // Success here does not store anything; the caller decides whether to call
        // ApplyOverviewData with response.data.
        api.GetOverview(
            AIRuntimeDriver.Instance,
            response =>
            {
                // A reply that arrives without a transport error can still carry a failing
                // business code or empty data, so both cases are turned into a single error string
                // for onError.
                if (!IsBusinessSuccess(response, out var businessError))
                {
                    onError?.Invoke(businessError);
                    return;
                }

                onSuccess?.Invoke(response);
            },
            error => onError?.Invoke(error));
    }

    private static bool IsBusinessSuccess(TravelMapOverviewResponse response, out string error)
    {
        // A null response is checked as code -1; the server's message is used when present,
        // otherwise the fixed fallback text.
        if (!ChannelResponse.IsSuccessfulBusinessCode(response?.code ?? -1))
        {
            error = response != null && !string.IsNullOrWhiteSpace(response.message)
                ? response.message
                : "旅行地图总览接口返回失败";
            return false;
        }

        if (response?.data == null)
        {
            error = "旅行地图总览响应数据为空";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// 存入服务端总览数据（Model 层纯数据），后续景点流程以此为基准。
    /// </summary>
    public void ApplyOverviewData(TravelMapOverviewData overviewData)
    {
        var model = this.GetModel<TravelMapOverviewModel>();
        model.OverviewData = overviewData;
        // The group index is reset because an index from the previous data may lie beyond the new
        // city's group count.
        model.CurrentGroupIndex = 0;
    }

    /// <summary>
    /// 清理当前会话中的旅行地图数据。
    /// </summary>
    public void ClearOverviewSession()
    {
        this.GetModel<TravelMapOverviewModel>().Clear();
    }

    /// <summary>
    /// 当前景点组索引。
    /// </summary>
    public int CurrentGroupIndex => this.GetModel<TravelMapOverviewModel>().CurrentGroupIndex;

    /// <summary>
    /// 由外部显式设置当前景点组索引。
    /// </summary>
    public void SetCurrentGroupIndex(int groupIndex)
    {
        this.GetModel<TravelMapOverviewModel>().CurrentGroupIndex = groupIndex;
    }

    /// <summary>
    /// 在 currentCity 的 attractionGroup 中按 attractionId 查找景点所属组索引。
    /// </summary>
    public bool TryFindSpotGroupIndexByAttractionId(string attractionId, out int groupIndex)
    {
        // groupIndex stays -1 whenever false is returned.
        groupIndex = -1;
        if (string.IsNullOrEmpty(attractionId)) return false;

        var city = GetValidCurrentCity();
        if (city?.attractionGroup == null) return false;

        // Groups and their spots are scanned in order and the first ordinal (case-sensitive) id
        // match wins; null groups, null spot lists and null spots are skipped.
        for (var i = 0; i < city.attractionGroup.Count; i++)
        {
            var group = city.attractionGroup[i];
            var spots = group?.attractions;
            if (spots == null) continue;

            for (var j = 0; j < spots.Count; j++)
            {
                var spot = spots[j];
                if (spot != null
                    && string.Equals(spot.attractionId, attractionId, StringComparison.Ordinal))
                {
                    groupIndex = i;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// 返回有效的当前城市数据；判断标准是 cityName / cityDescription / attractionGroup / travelLogs 至少一个非空。
    /// </summary>
    public TravelCurrentCityDto GetValidCurrentCity()
    {
        var data = this.GetModel<TravelMapOverviewModel>().OverviewData;
        var city = data?.currentCity;
        if (city == null) return null;

        // For example, a city whose only non-empty field is a travelLogs list with one entry is
        // valid, while one with empty strings and empty lists is returned as null.
        var valid = !string.IsNullOrEmpty(city.cityName)
            || !string.IsNullOrEmpty(city.cityDescription)
            || (city.attractionGroup != null && city.attractionGroup.Count > 0)
            || (city.travelLogs != null && city.travelLogs.Count > 0);

        return valid ? city : null;
    }

    /// <summary>
    /// 当前城市可用的景点组数量；没有景点组时按 1 组处理。
    /// </summary>
    public static int GetAvailableGroupCount(TravelCurrentCityDto currentCity)
    {
        // Never returns less than 1: a null city or an empty group list gives 1, three groups give
        // 3.
        return currentCity == null || currentCity.attractionGroup == null || currentCity.attractionGroup.Count <= 0
            ? 1
            : currentCity.attractionGroup.Count;
    }

    public int NormalizeCurrentGroupIndex(TravelCurrentCityDto currentCity)
    {
        var model = this.GetModel<TravelMapOverviewModel>();
        var availableGroupCount = GetAvailableGroupCount(currentCity);
        // For example, with 3 groups an index of 3 becomes 0; with zero or one group the index is
        // always forced to 0.
        if (availableGroupCount <= 1 || model.CurrentGroupIndex >= availableGroupCount)
        {
            model.CurrentGroupIndex = 0;
        }

        return model.CurrentGroupIndex;
    }

    /// <summary>
    /// Normalizes and writes back the model's group index as a side effect, and returns true for
    /// any valid city even when no group could be picked.
    /// </summary>
    public bool TryGetCurrentSpotGroup(
        out TravelCurrentCityDto currentCity,
        out TravelSpotGroupDto currentGroup,
        out List<TravelSpotDto> currentSpots,
        out int availableGroupCount)
    {
        currentCity = GetValidCurrentCity();
        availableGroupCount = GetAvailableGroupCount(currentCity);
        var normalizedGroupIndex = NormalizeCurrentGroupIndex(currentCity);
        // The bounds check is still needed because an empty group list counts as one group, so the
        // normalized index 0 has no group behind it.
        currentGroup = currentCity != null
            && currentCity.attractionGroup != null
            && normalizedGroupIndex >= 0
            && normalizedGroupIndex < currentCity.attractionGroup.Count
                ? currentCity.attractionGroup[normalizedGroupIndex]
                : null;
        currentSpots = currentGroup?.attractions;
        return currentCity != null;
    }

    /// <summary>
    /// Uses the model's index as stored, without normalizing it, so it matches
    /// TryGetCurrentSpotGroup only after that has run.
    /// </summary>
    public bool TryGetSpot(int spotIndex, out TravelSpotDto spot)
    {
        spot = null;

        var currentCity = GetValidCurrentCity();
        var model = this.GetModel<TravelMapOverviewModel>();
        if (currentCity?.attractionGroup == null
            || model.CurrentGroupIndex < 0
            || model.CurrentGroupIndex >= currentCity.attractionGroup.Count)
        {
            return false;
        }

        var currentGroup = currentCity.attractionGroup[model.CurrentGroupIndex];
        if (currentGroup == null)
        {
            return false;
        }

        var currentSpots = currentGroup.attractions;
        if (currentSpots == null || spotIndex < 0 || spotIndex >= currentSpots.Count)
        {
            return false;
        }

        spot = currentSpots[spotIndex];
        return spot != null;
    }

    public static RemoteImageAsset ResolveGroupMapImage(TravelCurrentCityDto currentCity, TravelSpotGroupDto currentGroup)
    {
        // A group without its own map image falls back to the first group's image, which may
        // itself be null.
        if (currentGroup?.groupMapImage != null)
        {
            return currentGroup.groupMapImage;
        }

        return currentCity?.attractionGroup != null
            && currentCity.attractionGroup.Count > 0
            && currentCity.attractionGroup[0] != null
                ? currentCity.attractionGroup[0].groupMapImage
                : null;
    }

    public static RemoteImageAsset ResolveAttractionDetailImage(TravelSpotDto spot)
    {
        var currentSpotImages = ResolveAttractionDetailImages(spot);
        return currentSpotImages != null && currentSpotImages.Count > 0
            ? currentSpotImages[0]
            : null;
    }

    public static IReadOnlyList<RemoteImageAsset> ResolveAttractionDetailImages(TravelSpotDto spot)
    {
        // The result always holds either 0 or 4 images, at most the first four non-null attraction
        // images.
        var images = new List<RemoteImageAsset>(4);
        if (spot == null)
        {
            return images;
        }

        if (spot.attractionImage != null)
        {
            for (var i = 0; i < spot.attractionImage.Count && images.Count < 4; i++)
            {
                if (spot.attractionImage[i] != null)
                {
                    images.Add(spot.attractionImage[i]);
                }
            }
        }

        // The thumbnail is used only when no non-null attraction image exists.
        if (images.Count == 0 && spot.attractionThumbnail != null)
        {
            images.Add(spot.attractionThumbnail);
        }

        // Pads by repeating the last image: [A, B] becomes [A, B, B, B], and a lone thumbnail T
        // becomes [T, T, T, T].
        while (images.Count > 0 && images.Count < 4)
        {
            images.Add(images[images.Count - 1]);
        }

        return images;
    }

    public static string GetSpotDisplayName(TravelSpotDto spot, int index)
    {
        // index is zero-based, so an unnamed spot at index 0 is shown as 景点1.
        return spot != null && !string.IsNullOrEmpty(spot.attractionName)
            ? spot.attractionName
            : $"景点{index + 1}";
    }

    public static string GetSpotIdentityKey(TravelSpotDto spot)
    {
        if (spot == null)
        {
            return string.Empty;
        }

        // Key priority is attractionId, then "name@x,y" when coordinates exist, then the name; a
        // spot with none of these gets an empty key, as a null spot does.
        if (!string.IsNullOrEmpty(spot.attractionId))
        {
            return spot.attractionId;
        }

        var coordinates = spot.spotCoordinates;
        return coordinates != null
            ? $"{spot.attractionName}@{coordinates.x},{coordinates.y}"
            : spot.attractionName ?? string.Empty;
    }

    /// <summary>
    /// Entries that format to an empty string are dropped, so the result can be shorter than the
    /// input and its positions need not match the log indices.
    /// </summary>
    public static List<string> BuildTravelJournalLines(IReadOnlyList<TravelMapTravelLogDto> travelLogs)
    {
        var lines = new List<string>();
        if (travelLogs == null || travelLogs.Count == 0)
        {
            return lines;
        }

        for (var i = 0; i < travelLogs.Count; i++)
        {
            var line = FormatTravelJournalLine(travelLogs[i]);
            if (!string.IsNullOrEmpty(line))
            {
                lines.Add(line);
            }
        }

        return lines;
    }

    public static string FormatTravelJournalLine(TravelMapTravelLogDto travelLog)
    {
        if (travelLog == null)
        {
            return string.Empty;
        }

        // For example, time " 09:00 " with text "Arrived" gives "09:00 Arrived"; a log with only a
        // time gives "09:00", and one with only text gives just the text.
        var time = string.IsNullOrWhiteSpace(travelLog.time) ? string.Empty : travelLog.time.Trim();
        var text = ResolveTravelJournalText(travelLog);
        if (string.IsNullOrEmpty(time))
        {
            return text;
        }

        return string.IsNullOrEmpty(text)
            ? time
            : $"{time} {text}";
    }

    private static string ResolveTravelJournalText(TravelMapTravelLogDto travelLog)
    {
        if (travelLog == null)
        {
            return string.Empty;
        }

        // text takes precedence over content; both are trimmed, and whitespace-only values count
        // as missing.
        if (!string.IsNullOrWhiteSpace(travelLog.text))
        {
            return travelLog.text.Trim();
        }

        return !string.IsNullOrWhiteSpace(travelLog.content)
            ? travelLog.content.Trim()
            : string.Empty;
    }

}
