/*
 * Fetches the current weather with a GET to the configured path and unwraps the
 * success/message/data envelope. Only a reply with success true and non-null data reaches
 * onSuccess. Every other outcome is reduced to a single error string.
 */
using System;
using Newtonsoft.Json;

public class AIWeatherApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public AIWeatherApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void GetCurrentWeather(
        AIRuntimeDriver runner,
        Action<AIWeatherCurrentData> onSuccess,
        Action<string> onError)
    {
        mChannel.Send(
            runner,
            new ChannelRequest
            {
                Path = mConfig.WeatherCurrentApiPath,
                Method = AIHttpMethod.Get,
                TimeoutSeconds = mConfig.RequestTimeoutSeconds
            },
            response =>
        {
            AIWeatherCurrentResponse resp;
            try
            {
                // Only JsonException is caught below; any other exception from this call is not
                // handled in this callback.
                resp = JsonConvert.DeserializeObject<AIWeatherCurrentResponse>(response.Text);
            }
            catch (JsonException e)
            {
                onError?.Invoke("天气响应反序列化失败：" + e.Message);
                return;
            }

            if (resp == null)
            {
                onError?.Invoke("天气查询失败：响应为空");
                return;
            }

            if (!resp.success)
            {
                // A non-blank message wins; otherwise data.reason is used, then a fixed text. For
                // {"success":false,"message":"","data":{"reason":"city unknown"}} the error is
                // "city unknown".
                onError?.Invoke(string.IsNullOrWhiteSpace(resp.message)
                    ? resp.data?.reason ?? "天气查询失败"
                    : resp.message);
                return;
            }

            if (resp.data == null)
            {
                onError?.Invoke("天气查询失败：天气数据为空");
                return;
            }

            onSuccess?.Invoke(resp.data);
        },
            error =>
        {
            onError?.Invoke(ChannelResponse.GetErrorMessage(error));
        });
    }
}

[Serializable]
public class AIWeatherCurrentResponse
{
    public bool success;
    public string message;
    public AIWeatherCurrentData data;
}

[Serializable]
public class AIWeatherCurrentData
{
    public string monthDay;
    public string weekdayText;
    public string weekdayEnglish;
    public string timezone;
    public string city;
    public string cityNameId;
    public string weather;
    /// <summary>
    /// Nullable, so an absent or null temperature stays null instead of becoming 0.
    /// </summary>
    public double? temperatureC;
    public string reason;
    public string fetchedAt;
}
