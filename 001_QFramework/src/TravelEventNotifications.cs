/*
 * Holds the phase names and data shapes for travel event messages. It covers the run-phase
 * constants and checks, the body sent when choosing an event option, and the notifications that
 * the event realtime handler fills and sends in commands. Strings default to empty and arrays to
 * empty arrays, while image, result and event references default to null.
 */
using System;

public static class TravelPhaseValues
{
    public const string Departing = "departing";
    public const string AtSpot = "at_spot";
    public const string BetweenSpots = "between_spots";
    public const string Returning = "returning";

    /// <summary>
    /// Blank input gives empty; anything else is trimmed and lower-cased with the invariant
    /// culture, so " AT_SPOT " becomes at_spot.
    /// </summary>
    public static string Normalize(string phase)
    {
        return string.IsNullOrWhiteSpace(phase)
            ? string.Empty
            : phase.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// True only when the normalized text equals one of the four phase constants, so null and blank
    /// are invalid.
    /// </summary>
    public static bool IsValid(string phase)
    {
        var normalized = Normalize(phase);
        return normalized == Departing
            || normalized == AtSpot
            || normalized == BetweenSpots
            || normalized == Returning;
    }
}

[Serializable]
public class WSTravelEventChooseOptionData
{
    [Newtonsoft.Json.JsonProperty("event_id")]
    public string event_id;

    [Newtonsoft.Json.JsonProperty("option_id")]
    public string option_id;
}

[Serializable]
public class TravelPhaseNotification
{
    public string MessageId = string.Empty;
    public string RunId = string.Empty;
    public string Phase = string.Empty;
    public string PreviousSpotId = string.Empty;
    public string CurrentSpotId = string.Empty;
    public string NextSpotId = string.Empty;
    public string Timestamp = string.Empty;
    public string RawDataJson = string.Empty;
}

[Serializable]
public class TravelEventTriggeredNotification
{
    public string MessageId = string.Empty;
    public string RunId = string.Empty;
    public TravelEventSocketEventDto Event;
    public string RawDataJson = string.Empty;
}

[Serializable]
public class TravelEventSocketEventDto
{
    public string EventId = string.Empty;
    public string EventTitle = string.Empty;
    public string EventContent = string.Empty;
    public RemoteImageAsset EventImage;
    /// <summary>
    /// Zero when the source value is missing or is not integer text.
    /// </summary>
    public int DurationSeconds;
    public string TriggeredAt = string.Empty;
    public string ExpiresAt = string.Empty;
    public TravelEventSocketOptionDto[] Options = Array.Empty<TravelEventSocketOptionDto>();
    public string DefaultOptionId = string.Empty;
}

[Serializable]
public class TravelEventSocketOptionDto
{
    public string OptionId = string.Empty;
    public string OptionText = string.Empty;
    public TravelEventSocketResultDto Result;
}

[Serializable]
public class TravelEventSocketResultDto
{
    public string ResultText = string.Empty;
    public RemoteImageAsset ResultImage;
    public TravelEventSocketEffectDto[] Effects = Array.Empty<TravelEventSocketEffectDto>();
}

[Serializable]
public class TravelEventSocketEffectDto
{
    public string EffectType = string.Empty;
    public string EffectValue = string.Empty;
    public string Message = string.Empty;
}

[Serializable]
public class TravelNoticeNotification
{
    public string MessageId = string.Empty;
    public string NoticeType = string.Empty;
    public string RunId = string.Empty;
    public string Message = string.Empty;
    /// <summary>
    /// Defaults to an empty JSON object, the same value the handler stores when payload is missing
    /// or JSON null.
    /// </summary>
    public string PayloadJson = "{}";
    public string RawDataJson = string.Empty;
}
