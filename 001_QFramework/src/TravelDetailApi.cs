/*
 * Requests the current travel detail with an authenticated GET and returns a parsed
 * ApiResponse<TravelDetailResponseData> or an error string. The success response and the error
 * response both go first to TravelRadioApi.HandleInactive. A TRAVEL_NOT_ACTIVE body therefore
 * reaches onTravelNotActive instead of either of the other callbacks.
 */
using System; using Newtonsoft.Json; 
/// <summary>
/// 旅行页接口客户端。
/// </summary>
public sealed class TravelDetailApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

        public TravelDetailApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void GetCurrentDetail(AIRuntimeDriver runner, Action<ApiResponse<TravelDetailResponseData>> onSuccess, Action<string> onError, Action onTravelNotActive = null)
    {
        // A null config also ends up here, which is why the later direct reads of mConfig need no
        // guard.
        if (string.IsNullOrWhiteSpace(mConfig?.TravelDetailApiPath))
        {
            onError?.Invoke("Travel detail API path is not configured.");
            return;
        }

        var channelRequest = new ChannelRequest
        {
            Path = mConfig.TravelDetailApiPath,
            Method = AIHttpMethod.Get,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        };

        mChannel.Send(runner, channelRequest,
            response =>
            {
                if (TravelRadioApi.HandleInactive(response, onTravelNotActive))
                {
                    return;
                }

                // onSuccess runs inside the try, so an exception it throws is also reported
                // through onError as a deserialization failure.
                try
                {
                    var payload = JsonConvert.DeserializeObject<ApiResponse<TravelDetailResponseData>>(response.Text);
                    TravelPageDtoNormalizer.Normalize(payload?.Data);
                    onSuccess?.Invoke(payload);
                }
                catch (Exception ex)
                {
                    onError?.Invoke("Failed to deserialize travel detail response: " + ex.Message);
                }
            },
            errorResponse =>
            {
                // When no onTravelNotActive is given, HandleInactive returns false and every
                // failure reaches onError.
                if (!TravelRadioApi.HandleInactive(errorResponse, onTravelNotActive))
                {
                    onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
                }
            });
    }
}
