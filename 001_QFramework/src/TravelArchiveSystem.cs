/*
 * Starts travel archive and travel tips requests for callers: loading either list for an optional
 * month, country and city, and pinning a spot or a city. Results come back only through the
 * success and error callbacks. Each public method builds a fresh API client from the Http settings
 * of AIBackendConfigModel and a new localized backend channel, then passes
 * AIRuntimeDriver.Instance into the request. OnInit does nothing, so no client or state is kept
 * between calls.
 */
using System;
using QFramework;

public sealed class TravelArchiveSystem : AbstractSystem
{
    protected override void OnInit()
    {
    }

    public void LoadArchive(
        int? month,
        string countryId,
        string cityId,
        Action<TravelArchiveDto> onSuccess,
        Action<string> onError)
    {
        var api = CreateApi(onError);
        // When CreateApi has already reported a missing configuration through onError, it returns
        // null. The null-conditional call then sends nothing, so onSuccess is never invoked for
        // that call.
        api?.GetArchive(AIRuntimeDriver.Instance, month, countryId, cityId, onSuccess, onError);
    }

    public void SetPinned(
        string spotId,
        bool isPinned,
        Action<TravelArchivePinDto> onSuccess,
        Action<string> onError)
    {
        var api = CreateApi(onError);
        api?.SetPinned(AIRuntimeDriver.Instance, spotId, isPinned, onSuccess, onError);
    }

    public void LoadTips(
        int? month,
        string countryId,
        string cityId,
        Action<TravelTipsDto> onSuccess,
        Action<string> onError)
    {
        var api = CreateTipsApi(onError);
        api?.GetTips(AIRuntimeDriver.Instance, month, countryId, cityId, onSuccess, onError);
    }

    public void SetCityPinned(
        string cityId,
        bool isPinned,
        Action<TravelTipsPinDto> onSuccess,
        Action<string> onError)
    {
        var api = CreateTipsApi(onError);
        api?.SetPinned(AIRuntimeDriver.Instance, cityId, isPinned, onSuccess, onError);
    }

    private TravelTipsApi CreateTipsApi(Action<string> onError)
    {
        var config = this.GetModel<AIBackendConfigModel>();
        if (config?.Http == null)
        {
            onError?.Invoke("Travel tips HTTP configuration is not initialized.");
            return null;
        }

        // This runs before the client is returned, so the calling method reads
        // AIRuntimeDriver.Instance only after CreateIfNeeded has run.
        AIRuntimeDriver.CreateIfNeeded();
        return new TravelTipsApi(
            AIChannelFactory.CreateLocalizedBackendHttpChannel(),
            config.Http);
    }

    private TravelArchiveApi CreateApi(Action<string> onError)
    {
        var config = this.GetModel<AIBackendConfigModel>();
        if (config?.Http == null)
        {
            onError?.Invoke("Travel archive HTTP configuration is not initialized.");
            return null;
        }

        AIRuntimeDriver.CreateIfNeeded();
        return new TravelArchiveApi(
            AIChannelFactory.CreateLocalizedBackendHttpChannel(),
            config.Http);
    }
}
