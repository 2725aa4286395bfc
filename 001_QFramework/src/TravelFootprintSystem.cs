/****************************************************************************
 * Script intent:
 *   Client-side travel footprint state. It keeps formal province detail data
 *   for travel summaries and terminal detail lookup after triggered.
 ****************************************************************************/
using System;
using System.Collections.Generic;
using QFramework;

/// <summary>
/// Travel footprint system. It loads page summaries and keeps the requested
/// province detail as temporary terminal travel data.
/// </summary>
public sealed class TravelFootprintSystem : AbstractSystem
{
    /// <summary>
    /// Makes sure the runtime driver exists, because both loads pass AIRuntimeDriver.Instance to
    /// the API.
    /// </summary>
    protected override void OnInit()
    {
        AIRuntimeDriver.CreateIfNeeded();
    }

    /// <summary>
    /// Loads the travel footprint page summary and prepares the province entry list.
    /// </summary>
    public void LoadRegions(Action<IReadOnlyList<TravelFootprintRegionSummaryDto>> onSuccess, Action<string> onError)
    {
        // A new API object is built on every call. A missing backend config reports the error
        // synchronously, before any request.
        TravelFootprintApi api = CreateApi();
        if (api == null)
        {
            onError?.Invoke("Travel footprint system is not initialized.");
            return;
        }

        // Success and failure both arrive through callbacks. data.Regions is passed on unchecked
        // and may be null.
        api.GetRegions(
            AIRuntimeDriver.Instance,
            response => HandleResponse(response, "Travel footprint regions", data =>
            {
                onSuccess?.Invoke(data.Regions);
            }, onError),
            error => HandleTransportError("Travel footprint regions", error, onError));
    }

    /// <summary>
    /// Loads one province detail. This data can be shared by the active
    /// result-page card and the after-triggered travel page.
    /// </summary>
    public void LoadRegion(string regionId, Action<TravelFootprintRegionResponseData> onSuccess, Action<string> onError)
    {
        // The id is not trimmed: whitespace-only ids are rejected, but surrounding spaces are kept
        // and later compared exactly.
        string requestedRegionId = regionId;
        if (string.IsNullOrWhiteSpace(requestedRegionId))
        {
            onError?.Invoke("Travel footprint region id is empty.");
            return;
        }

        TravelFootprintApi api = CreateApi();
        if (api == null)
        {
            onError?.Invoke("Travel footprint system is not initialized.");
            return;
        }

        api.GetRegion(
            AIRuntimeDriver.Instance,
            requestedRegionId,
            response => HandleResponse(response, "Travel footprint region", data =>
            {
                // HandleResponse has already ensured data is non-null; this step checks that the
                // response belongs to the requested region.
                HandleRegionLoaded(requestedRegionId, data, onSuccess, onError);
            }, onError),
            error => HandleTransportError("Travel footprint region", error, onError));
    }

    private TravelFootprintApi CreateApi()
    {
        AIBackendConfigModel backendConfig = this.GetModel<AIBackendConfigModel>();
        // Either a missing model or a missing Http config makes CreateApi return null.
        if (backendConfig?.Http == null)
        {
            return null;
        }

        // Each API gets a fresh localized backend channel together with the shared Http config.
        return new TravelFootprintApi(AIChannelFactory.CreateLocalizedBackendHttpChannel(), backendConfig.Http);
    }

    private static void HandleResponse<T>(
        ApiResponse<T> response,
        string apiName,
        Action<T> onSuccess,
        Action<string> onError) where T : class
    {
        // Only Code exactly 200 counts as success. Any other code uses the server message or, if
        // that is blank, a fallback naming the API.
        if (response == null || response.Code != 200)
        {
            string message = response != null && !string.IsNullOrWhiteSpace(response.Message)
                ? response.Message
                : apiName + " API returned a failure response.";
            onError?.Invoke(message);
            return;
        }

        // A 200 response with null Data is still reported as an error.
        if (response.Data == null)
        {
            onError?.Invoke(apiName + " response data is empty.");
            return;
        }

        onSuccess?.Invoke(response.Data);
    }

    private static void HandleRegionLoaded(
        string requestedRegionId,
        TravelFootprintRegionResponseData data,
        Action<TravelFootprintRegionResponseData> onSuccess,
        Action<string> onError)
    {
        if (data == null || string.IsNullOrWhiteSpace(data.RegionId))
        {
            onError?.Invoke("Travel footprint region response is empty.");
            return;
        }

        // The ordinal, case-sensitive comparison rejects a response for any other region, such as
        // a stale reply.
        if (!string.Equals(requestedRegionId, data.RegionId, StringComparison.Ordinal))
        {
            onError?.Invoke("Travel footprint region response does not match the requested region.");
            return;
        }

        onSuccess?.Invoke(data);
    }

    /// <summary>
    /// A blank transport error is replaced with a generic message that names the API.
    /// </summary>
    private static void HandleTransportError(string apiName, string error, Action<string> onError)
    {
        string message = string.IsNullOrWhiteSpace(error)
            ? apiName + " request failed."
            : error;
        onError?.Invoke(message);
    }
}
