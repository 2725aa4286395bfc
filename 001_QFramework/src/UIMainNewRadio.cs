/*
 * Holds the data and diagnostics used around radio playback. `ExclusiveStation` and
 * `ExclusiveStationProgram` model a station status JSON response. `RadioPlaybackTrace` writes
 * structured JSON log lines tagged with a session id. `RadioDiagnosticChannel` wraps another
 * `IRequestChannel` to cap timeouts, log every response and drop callbacks once the request is no
 * longer current. A root trace owns a session id and stopwatch; `Scope` derives children that
 * share both, so every elapsed time is measured from session start. `RadioPlaybackState` is a
 * serializable snapshot of what is playing.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QFramework;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public sealed class ExclusiveStation
{
    /// <summary>
    /// `Required.Always` makes Json.NET throw during deserialization when `station_name`, `status`,
    /// `stream_available` or `now` is missing or null.
    /// </summary>
    [JsonProperty("station_name", Required = Required.Always)]
    public string StationName;
    [JsonProperty("status", Required = Required.Always)]
    public string Status;
    [JsonProperty("stream_available", Required = Required.Always)]
    public bool StreamAvailable;
    [JsonProperty("timezone")] public string Timezone;
    [JsonProperty("now", Required = Required.Always)]
    public DateTimeOffset Now;
    [JsonProperty("reason")] public string Reason;
    /// <summary>
    /// Nullable, so an absent count stays distinct from zero listeners.
    /// </summary>
    [JsonProperty("listener_count")] public int? ListenerCount;
    [JsonProperty("current_program")] public ExclusiveStationProgram CurrentProgram;

    /// <summary>
    /// Both conditions must hold, and "playing" is matched by exact, case-sensitive equality.
    /// </summary>
    public bool CanListen => Status == "playing" && StreamAvailable;

    /// <summary>
    /// True within 60 seconds either side of the server time: with `Now` at 12:00:00, 12:00:59 is
    /// current and 12:01:01 is not.
    /// </summary>
    public bool IsCurrentAt(DateTimeOffset time) =>
        Math.Abs((time - Now).TotalSeconds) <= 60;

    public static ExclusiveStation Parse(string json, string contentType)
    {
        // Substring match, ignoring case, so "application/json; charset=utf-8" passes; a null
        // header throws before any parsing.
        if (contentType == null || contentType.IndexOf("application/json",
                StringComparison.OrdinalIgnoreCase) < 0)
            throw new FormatException("状态接口未返回 JSON。");

        // A literal "null" body deserializes to null and hits this throw; malformed JSON or
        // missing required fields throw from Json.NET instead.
        return JsonConvert.DeserializeObject<ExclusiveStation>(json)
            ?? throw new FormatException("状态接口返回空数据。");
    }
}

[Serializable]
public sealed class ExclusiveStationProgram
{
    [JsonProperty("id")] public string Id;
    [JsonProperty("title")] public string Title;
    [JsonProperty("asset_type")] public string AssetType;
    [JsonProperty("program_kind")] public string ProgramKind;
    [JsonProperty("starts_at")] public DateTimeOffset? StartsAt;
    [JsonProperty("ends_at")] public DateTimeOffset? EndsAt;
    [JsonProperty("status")] public string Status;
}

public sealed class RadioPlaybackTrace
{
    public readonly string SessionId;
    /// <summary>
    /// Shared by reference with scoped children, so their `elapsedMs` continues the session clock.
    /// </summary>
    private readonly Stopwatch mClock;
    public int Attempt;
    public string Country = "unavailable:not_in_response";
    public string Tier = "selection";
    public string ItemId = string.Empty;
    public string Source = string.Empty;

    public RadioPlaybackTrace()
    {
        SessionId = Guid.NewGuid().ToString("N");
        mClock = Stopwatch.StartNew();
    }

    /// <summary>
    /// Copies only the session, clock and country; `Attempt`, `Tier`, `ItemId` and `Source` are
    /// left for `Scope`'s initializer to set.
    /// </summary>
    private RadioPlaybackTrace(RadioPlaybackTrace parent)
    {
        SessionId = parent.SessionId;
        mClock = parent.mClock;
        Country = parent.Country;
    }

    /// <summary>
    /// `Country` is copied at creation, so later changes on the parent do not reach existing
    /// scopes.
    /// </summary>
    public RadioPlaybackTrace Scope(
        int attempt, string tier, string itemId, string source) =>
        new RadioPlaybackTrace(this)
        {
            Attempt = attempt,
            Tier = tier,
            ItemId = itemId,
            Source = source
        };

    public void Write(string name, object detail = null)
    {
        var payload = JsonConvert.SerializeObject(new
        {
            wallTime = DateTime.UtcNow.ToString("O"),
            session = SessionId,
            elapsedMs = mClock.ElapsedMilliseconds,
            attempt = Attempt,
            country = FormatText(Country),
            tier = Tier,
            itemId = FormatText(ItemId),
            source = Source,
            stationId = Tier == "stations" || Tier == "fallbackStations"
                ? FormatText(ItemId)
                : null,
            resourceListId = Tier.StartsWith(
                "fallbackResourceIds", StringComparison.Ordinal)
                ? FormatText(ItemId)
                : null,
            @event = name,
            detail
        });
        UnityEngine.Debug.Log($"[RadioTrace] {payload}");
    }

    /// <summary>
    /// Both null and empty map to the literal "unavailable".
    /// </summary>
    public static string FormatSource(string value)
    {
        return string.IsNullOrEmpty(value) ? "unavailable" : value;
    }

    public static string FormatText(string value)
    {
        return value ?? string.Empty;
    }
}

public sealed class RadioDiagnosticChannel : IRequestChannel
{
    private readonly IRequestChannel mInner;
    private readonly RadioPlaybackTrace mTrace;
    private readonly Func<bool> mIsCurrent;

    public RadioDiagnosticChannel(
        IRequestChannel inner, RadioPlaybackTrace trace, Func<bool> isCurrent
    )
    {
        mInner = inner;
        // Fixed to attempt 0 and tier "api", so `api_response` lines never carry a `stationId` or
        // `resourceListId`.
        mTrace = trace.Scope(0, "api", string.Empty, "backend");
        mIsCurrent = isCurrent;
    }

    public void Send(
        AIRuntimeDriver runner,
        ChannelRequest request,
        Action<ChannelResponse> onSuccess,
        Action<ChannelResponse> onError
    )
    {
        // Overwrites any cancellation predicate already on the request with the currency check.
        request.IsCancelled = () => !mIsCurrent();
        // Caps the timeout without raising it: 30 becomes 10, and 5 stays 5.
        request.TimeoutSeconds = Math.Min(
            request.TimeoutSeconds,
            10f
        );
        // A per-request stopwatch, separate from the session clock, used for `requestMs`.
        var clock = Stopwatch.StartNew();
        mInner.Send(
            runner,
            request,
            response => Write(response, onSuccess),
            response => Write(response, onError)
        );

        // Logs every response, including stale ones, before deciding whether to forward it.
        void Write(ChannelResponse response, Action<ChannelResponse> callback)
        {
            mTrace.Write("api_response", new
            {
                requestMs = clock.ElapsedMilliseconds,
                status = response?.StatusCode,
                businessCode = response?.BusinessCode,
                current = mIsCurrent(),
                error = RadioPlaybackTrace.FormatText(response?.Error)
            });
            // When the request is no longer current, neither `onSuccess` nor `onError` runs, so
            // the caller gets no callback at all.
            if (mIsCurrent())
            {
                callback?.Invoke(response);
            }
        }
    }
}

[Serializable]
public sealed class RadioPlaybackState
{
    public RadioSourceType SourceType;
    public RadioPlaybackStatus Status;
    public bool IsPlaying => Status == RadioPlaybackStatus.Playing;
    public bool IsPaused => Status == RadioPlaybackStatus.Paused;
    public string RadioId = string.Empty;
    public string RadioName = string.Empty;
    public string ItemId = string.Empty;
    public string ItemName = string.Empty;
    /// <summary>
    /// -1 means no item is selected.
    /// </summary>
    public int CurrentIndex = -1;
    public int ItemCount;
    public string ErrorMessage = string.Empty;
}
