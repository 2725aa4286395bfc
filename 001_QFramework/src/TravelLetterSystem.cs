/****************************************************************************
 * Script intent:
 *   Client-side travel letter state. It loads text-only letter summaries and
 *   details for the active Home-root UI without depending on one concrete view class.
 ****************************************************************************/
using System;
using System.Collections.Generic;
using QFramework;

/// <summary>
/// Travel letter system. It keeps letter loading and read-state events out of
/// the visual view.
/// </summary>
public sealed class TravelLetterSystem : AbstractSystem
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
    /// Loads the travel letter list and returns lightweight summaries.
    /// </summary>
    public void LoadList(Action<IReadOnlyList<TravelLetterSummaryDto>> onSuccess, Action<string> onError)
    {
        // A new API object is built per call. A missing backend config reports the error
        // synchronously.
        TravelLetterApi api = CreateApi();
        if (api == null)
        {
            onError?.Invoke("Travel letter system is not initialized.");
            return;
        }

        // Letters is passed to onSuccess without a null check.
        api.GetList(
            AIRuntimeDriver.Instance,
            response => HandleResponse(response, "Travel letter list", data =>
            {
                onSuccess?.Invoke(data.Letters);
            }, onError),
            error => HandleTransportError("Travel letter list", error, onError));
    }

    /// <summary>
    /// Loads one travel letter detail and marks it as read on the server.
    /// </summary>
    public void LoadDetail(string letterId, Action<TravelLetterDetailResponseData> onSuccess, Action<string> onError)
    {
        // Unlike the footprint region id, the letter id is trimmed, so " L1 " is requested and
        // compared as "L1".
        string requestedLetterId = letterId?.Trim();
        if (string.IsNullOrEmpty(requestedLetterId))
        {
            onError?.Invoke("Travel letter id is empty.");
            return;
        }

        // A missing model or missing Http config makes CreateApi return null and is reported as
        // not initialized.
        TravelLetterApi api = CreateApi();
        if (api == null)
        {
            onError?.Invoke("Travel letter system is not initialized.");
            return;
        }

        api.GetDetail(
            AIRuntimeDriver.Instance,
            requestedLetterId,
            response => HandleResponse(response, "Travel letter detail", data =>
            {
                // HandleResponse has already ensured data is non-null; this step validates the
                // nested letter and raises the read-state event.
                HandleDetailLoaded(requestedLetterId, data, onSuccess, onError);
            }, onError),
            error => HandleTransportError("Travel letter detail", error, onError));
    }

    private TravelLetterApi CreateApi()
    {
        AIBackendConfigModel backendConfig = this.GetModel<AIBackendConfigModel>();
        if (backendConfig?.Http == null)
        {
            return null;
        }

        return new TravelLetterApi(AIChannelFactory.CreateLocalizedBackendHttpChannel(), backendConfig.Http);
    }

    private void HandleDetailLoaded(
        string requestedLetterId,
        TravelLetterDetailResponseData data,
        Action<TravelLetterDetailResponseData> onSuccess,
        Action<string> onError)
    {
        // data may still hold a null Letter; a blank LetterId counts as empty too.
        TravelLetterDetailDto detail = data?.Letter;
        if (detail == null || string.IsNullOrWhiteSpace(detail.LetterId))
        {
            onError?.Invoke("Travel letter detail response is empty.");
            return;
        }

        // The ordinal, case-sensitive comparison against the trimmed id rejects a reply for a
        // different letter, and no read-state event is raised for it.
        if (!string.Equals(requestedLetterId, detail.LetterId, StringComparison.Ordinal))
        {
            onError?.Invoke("Travel letter detail response does not match the requested letter.");
            return;
        }

        // Raised before onSuccess, so read-state listeners update before the caller sees the
        // detail. ReadChanged comes from the response, not from a local comparison.
        this.SendEvent(new TravelLetterReadStateChangedEvent
        {
            LetterId = detail.LetterId,
            IsRead = detail.IsRead,
            ReadChanged = data.ReadChanged
        });

        onSuccess?.Invoke(data);
    }

    private static void HandleResponse<T>(
        ApiResponse<T> response,
        string apiName,
        Action<T> onSuccess,
        Action<string> onError) where T : class
    {
        // Success is judged by response.IsSuccess, not by an explicit code check as in the
        // footprint system.
        if (response == null || !response.IsSuccess)
        {
            string message = response != null && !string.IsNullOrWhiteSpace(response.Message)
                ? response.Message
                : apiName + " API returned a failure response.";
            onError?.Invoke(message);
            return;
        }

        // A successful response with null Data is still reported as an error.
        if (response.Data == null)
        {
            onError?.Invoke(apiName + " response data is empty.");
            return;
        }

        onSuccess?.Invoke(response.Data);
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
