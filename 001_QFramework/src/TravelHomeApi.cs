/*
 * Fetches the travel home data with an authenticated GET and deserializes it into
 * ApiResponse<TravelHomeResponseData>. It runs TravelPageDtoNormalizer over the Data part and
 * passes the result to onSuccess. Unlike the detail and radio clients, it has no travel-not-active
 * branch, so every transport failure goes to onError.
 */
using System; using Newtonsoft.Json; using Newtonsoft.Json.Linq; using UnityEngine; 
/// <summary>
/// 旅行首页接口客户端。
/// </summary>
public sealed class TravelHomeApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

        public TravelHomeApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void GetHome(AIRuntimeDriver runner, Action<ApiResponse<TravelHomeResponseData>> onSuccess, Action<string> onError)
    {
        // The null-conditional turns a missing config into a null path. SendGet reports that with
        // the given message before it ever reads mConfig.
        SendGet(runner, mConfig?.TravelHomeApiPath, "Travel home API path is not configured.", onSuccess, onError);
    }

    private void SendGet(
        AIRuntimeDriver runner,
        string path,
        string missingPathError,
        Action<ApiResponse<TravelHomeResponseData>> onSuccess,
        Action<string> onError)
    {
        // Empty and whitespace-only paths are rejected in the same way as null.
        if (string.IsNullOrWhiteSpace(path))
        {
            onError?.Invoke(missingPathError);
            return;
        }

        var channelRequest = new ChannelRequest
        {
            Path = path,
            Method = AIHttpMethod.Get,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        };

        mChannel.Send(
            runner,
            channelRequest,
            response =>
            {
                // Exceptions thrown by onSuccess are caught here too and reported as a
                // deserialization failure.
                try
                {
                    var payload = JsonConvert.DeserializeObject<ApiResponse<TravelHomeResponseData>>(response.Text);
                    TravelPageDtoNormalizer.Normalize(payload?.Data);
                    onSuccess?.Invoke(payload);
                }
                catch (Exception ex)
                {
                    onError?.Invoke("Failed to deserialize travel home response: " + ex.Message);
                }
            },
            errorResponse => onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse)));
    }
}
