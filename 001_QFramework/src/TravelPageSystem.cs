/*
 * Loads the travel home page, the current travel detail and the current country radio, passing
 * travel state to TravelPetLocationSystem and radio settings to RadioPlaybackSystem. Detail and
 * radio requests share one request counter: each request takes the next number, and only a reply
 * newer than the last applied one reconfigures the radio, so a slow older reply cannot overwrite a
 * newer one. A reply is also dropped when the radio's country context version has changed since
 * the request was sent, or when the caller's isCurrent check returns false. The travel-not-active
 * callback clears the radio session, marks the pet as at home, reports an error and reloads the
 * home data.
 */
using System;
using QFramework;

/// <summary>
/// TravelPage专用业务系统
/// </summary>
public class TravelPageSystem : AbstractSystem
{
    /// <summary>
    /// Increases once per detail or radio request; mAppliedRadioRequestVersion holds the number of
    /// the newest request whose radio was applied, and mAppliedRadio holds that radio data.
    /// </summary>
    private int mRadioRequestVersion;
    private int mAppliedRadioRequestVersion;
    private CountryRadioDto mAppliedRadio;

    protected override void OnInit()
    {
        // Makes sure AIRuntimeDriver.Instance exists before any request below passes it to an API.
        AIRuntimeDriver.CreateIfNeeded();
    }

    public void LoadHome(Action<TravelHomeResponseData> onSuccess, Action<string> onError)
    {
        var config = this.GetModel<AIBackendConfigModel>();
        var api = new TravelHomeApi(AIChannelFactory.CreateLocalizedBackendHttpChannel(), config.Http);

        api.GetHome(AIRuntimeDriver.Instance,
            response => HandleResponse(response, "Travel home", data =>
            {
                var travelCard = data.TravelCard;
                // The boolean IsTraveling flag wins; the Status string is read only when the flag
                // is null, and any status other than the three listed leaves the travel state
                // unchanged.
                if (travelCard?.IsTraveling != null)
                {
                    this.GetSystem<TravelPetLocationSystem>().UpdateTravelState(travelCard.IsTraveling.Value, "GET /game/travel/home", notifyLocationChanged: true);
                }
                else if (travelCard != null)
                {
                    var status = travelCard.Status;
                    if (status == "traveling" || status == "home" || status == "settlementPending")
                    {
                        // Only "traveling" counts as travelling; "home" and "settlementPending"
                        // both mark the pet as not travelling.
                        this.GetSystem<TravelPetLocationSystem>().UpdateTravelState(status == "traveling", $"GET /game/travel/home | status={status}", notifyLocationChanged: true);
                    }
                }

                onSuccess?.Invoke(data);
            }, onError),
            error => HandleTransportError("Travel home", error, onError));
    }

    public void LoadCurrentDetail(Action<TravelDetailResponseData> onSuccess, Action<string> onError, Func<bool> isCurrent = null)
    {
        var radio = this.GetSystem<RadioPlaybackSystem>();
        // Context and request number are captured before sending, so each callback can later tell
        // whether the country changed or a newer request was issued.
        var context = radio.CountryContextVersion;
        var request = ++mRadioRequestVersion;
        var config = this.GetModel<AIBackendConfigModel>();
        var trace = radio.GetCountryTrace();
        // The diagnostic channel is handed the same staleness check that the callbacks use.
        var api = new TravelDetailApi(new RadioDiagnosticChannel(
            AIChannelFactory.CreateLocalizedBackendHttpChannel(), trace,
            () => context == radio.CountryContextVersion && (isCurrent == null || isCurrent())), config.Http);
        api.GetCurrentDetail(AIRuntimeDriver.Instance,
            response =>
            {
                if (context != radio.CountryContextVersion || (isCurrent != null && !isCurrent()))
                {
                    return;
                }
                HandleResponse(response, "Travel detail", data =>
                {
                    // For example, if requests 5 and 6 are in flight and 6 is applied first, reply
                    // 5 fails this test and leaves the radio as 6 set it, though its own data
                    // still goes to onSuccess.
                    if (request > mAppliedRadioRequestVersion)
                    {
                        mAppliedRadioRequestVersion = request;
                        mAppliedRadio = data.CountryRadio;
                        radio.SetDiagnosticCountry(data.CountryId, data.CountryName);
                        radio.ConfigureCountryRadio(data.CountryRadio);
                    }
                    onSuccess?.Invoke(data);
                }, onError);
            },
            error =>
            {
                if (context == radio.CountryContextVersion && (isCurrent == null || isCurrent()))
                {
                    HandleTransportError("Travel detail", error, onError);
                }
            },
            () =>
            {
                // Travel-not-active is acted on only when this request is not older than the last
                // applied one, so a late old reply cannot end a session that a newer reply
                // confirmed.
                if (context == radio.CountryContextVersion && (isCurrent == null || isCurrent()) && request >= mAppliedRadioRequestVersion)
                {
                    HandleTravelNotActive(onError);
                }
            });
    }

    public void LoadCurrentRadio(Action<CountryRadioDto> onSuccess, Action<string> onError, Func<bool> isCurrent)
    {
        var radio = this.GetSystem<RadioPlaybackSystem>();
        var context = radio.CountryContextVersion;
        var request = ++mRadioRequestVersion;
        var api = new TravelRadioApi(new RadioDiagnosticChannel(
            AIChannelFactory.CreateLocalizedBackendHttpChannel(), radio.GetCountryTrace(),
            () => context == radio.CountryContextVersion && (isCurrent == null || isCurrent())), this.GetModel<AIBackendConfigModel>().Http);
        api.GetCurrent(AIRuntimeDriver.Instance,
            response =>
            {
                if (context != radio.CountryContextVersion || (isCurrent != null && !isCurrent()))
                {
                    return;
                }
                // A reply older than the applied one reports the cached newer radio instead of its
                // own data.
                if (request < mAppliedRadioRequestVersion) { onSuccess?.Invoke(mAppliedRadio); return; }
                HandleResponse(response, "Travel radio", data =>
                {
                    if (request > mAppliedRadioRequestVersion)
                    {
                        mAppliedRadioRequestVersion = request;
                        mAppliedRadio = data;
                        radio.ConfigureCountryRadio(data);
                    }
                    // The radio reported is always the applied one, not necessarily this reply's
                    // data.
                    onSuccess?.Invoke(mAppliedRadio);
                }, onError);
            },
            error =>
            {
                if (context != radio.CountryContextVersion || (isCurrent != null && !isCurrent()))
                {
                    return;
                }
                // A transport error on an outdated request is hidden by reporting the cached radio
                // instead.
                if (request < mAppliedRadioRequestVersion) { onSuccess?.Invoke(mAppliedRadio); return; }
                HandleTransportError("Travel radio", error, onError);
            },
            () => { if (context == radio.CountryContextVersion && (isCurrent == null || isCurrent()) && request >= mAppliedRadioRequestVersion) HandleTravelNotActive(onError); });
    }

    private void HandleTravelNotActive(Action<string> onError)
    {
        this.GetSystem<RadioPlaybackSystem>().InvalidateCountrySession();
        this.GetSystem<TravelPetLocationSystem>().UpdateTravelState(false, "TRAVEL_NOT_ACTIVE", notifyLocationChanged: true);
        onError?.Invoke("当前没有进行中的旅行");
        // Home is reloaded with no-op callbacks only to refresh the server-side travel state,
        // which may update the pet location again.
        LoadHome(_ => { }, _ => { });
    }

    public bool TryGetExclusiveRadioLocalFile(string resourceId, out string localPath)
    {
        localPath = string.Empty;
        var remoteAudioSystem = this.GetSystem<RemoteAudioSystem>();
        // Returns false without a lookup when RemoteAudioSystem cannot be found.
        return remoteAudioSystem != null && remoteAudioSystem.TryGetCachedFile(resourceId, out localPath);
    }

    private static void HandleResponse<T>(ApiResponse<T> response, string apiName, Action<T> onSuccess, Action<string> onError) where T : class
    {
        if (response == null || !response.IsSuccess)
        {
            // The server's message is preferred; otherwise a generic failure text naming the API
            // is used.
            var errorMessage = response != null && !string.IsNullOrWhiteSpace(response.Message) ? response.Message : $"{apiName} API returned a failure response.";
            onError?.Invoke(errorMessage);
            return;
        }

        if (response.Data == null)
        {
            onError?.Invoke($"{apiName} response data is empty.");
            return;
        }

        onSuccess?.Invoke(response.Data);
    }

    private static void HandleTransportError(string apiName, string error, Action<string> onError)
    {
        var errorMessage = string.IsNullOrWhiteSpace(error) ? $"{apiName} request failed." : error;
        onError?.Invoke(errorMessage);
    }

}
