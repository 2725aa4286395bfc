/*
 * Fetches the current travel radio from a fixed, authenticated path and returns
 * ApiResponse<CountryRadioDto>. HandleInactive is also used by TravelDetailApi. It checks a
 * response body for the TRAVEL_NOT_ACTIVE error code and sends that case to a separate callback.
 */
using System; using Newtonsoft.Json; using Newtonsoft.Json.Linq; 
/// <summary>
/// 久违共振电台接口客户端。
/// </summary>
public sealed class TravelRadioApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

        public TravelRadioApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void GetCurrent(AIRuntimeDriver runner, Action<ApiResponse<CountryRadioDto>> onSuccess, Action<string> onError, Action onTravelNotActive = null)
    {
        // The path is fixed in code, unlike in the other travel clients, so there is no
        // missing-path check. mConfig must still be non-null for the timeout read.
        var channelRequest = new ChannelRequest
        {
            Path = "/game/travel/radio/current?surface=detail",
            Method = AIHttpMethod.Get,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        };
        mChannel.Send(runner, channelRequest,
            response =>
            {
                if (HandleInactive(response, onTravelNotActive))
                {
                    return;
                }

                try
                {
                    var payload = JsonConvert.DeserializeObject<ApiResponse<CountryRadioDto>>(response.Text);
                    TravelPageDtoNormalizer.Normalize(payload?.Data);
                    onSuccess?.Invoke(payload);
                }
                catch (Exception ex)
                {
                    onError?.Invoke("Failed to deserialize travel radio: " + ex.Message);
                }
            },
            response =>
            {
                if (!HandleInactive(response, onTravelNotActive))
                {
                    onError?.Invoke(ChannelResponse.GetErrorMessage(response));
                }
            });
    }

    /// <summary>
    /// Returns true only when a callback was given and the body parses as a JSON object whose
    /// data.errorCode is exactly TRAVEL_NOT_ACTIVE. In that case it invokes the callback once
    /// before returning.
    /// </summary>
    internal static bool HandleInactive(ChannelResponse response, Action onTravelNotActive)
    {
        // With no callback the body is not parsed at all, and callers fall through to their usual
        // handling.
        if (onTravelNotActive == null || string.IsNullOrEmpty(response?.Text))
        {
            return false;
        }

        // Text that is not a JSON object makes JObject.Parse throw a JsonReaderException, which is
        // a JsonException, so such text counts as not inactive.
        try
        {
            var root = JObject.Parse(response.Text);
            // If data is missing or is not an object, errorCode is null and the comparison fails.
            var errorCode = (string)(root["data"] as JObject)?["errorCode"];
            if (errorCode != "TRAVEL_NOT_ACTIVE")
            {
                return false;
            }

            onTravelNotActive();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
