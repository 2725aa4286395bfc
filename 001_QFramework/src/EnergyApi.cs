/*
 * Sends two stamina wallet requests as authenticated JSON POSTs through the injected request
 * channel: one toggles paid-energy spending and one exchanges batteries for energy. Each public
 * method first checks its configured path and arguments. If a check fails, it reports the problem
 * through onError and sends nothing. Otherwise it serializes a request DTO and hands it to
 * SendJson, which parses the reply into an ApiResponse envelope. Either callback may be null.
 */
using Newtonsoft.Json;

public class EnergyApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public EnergyApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void SetUseBatteryEnergy(
        AIRuntimeDriver runner,
        bool enabled,
        System.Action<ApiResponse<EnergyUseBatteryResponseData>> onSuccess,
        System.Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mConfig.StaminaPaidSpendSwitchApiPath))
        {
            onError?.Invoke("付费体力扣费开关接口路径未配置");
            return;
        }

        string body = JsonConvert.SerializeObject(new EnergyUseBatteryRequest { enabled = enabled });
        SendJson(runner, mConfig.StaminaPaidSpendSwitchApiPath, body, onSuccess, onError, "付费体力扣费开关响应反序列化失败");
    }

    public void ExchangeBatteryForEnergy(
        AIRuntimeDriver runner,
        long batteryCount,
        string requestId,
        System.Action<ApiResponse<BatteryExchangeEnergyResponseData>> onSuccess,
        System.Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mConfig.BatteryExchangeEnergyApiPath))
        {
            onError?.Invoke("电池兑换体力接口路径未配置");
            return;
        }

        // Zero or negative counts are rejected locally, so the server only ever sees a positive
        // batteryCount.
        if (batteryCount <= 0)
        {
            onError?.Invoke("兑换电池数量必须大于 0");
            return;
        }

        // A blank requestId stops the call here, so the caller must supply one for every exchange.
        if (string.IsNullOrWhiteSpace(requestId))
        {
            onError?.Invoke("battery exchange requestId is required");
            return;
        }

        string body = JsonConvert.SerializeObject(new BatteryExchangeEnergyRequest
        {
            batteryCount = batteryCount,
            requestId = requestId
        });
        SendJson(runner, mConfig.BatteryExchangeEnergyApiPath, body, onSuccess, onError, "电池兑换体力响应反序列化失败");
    }

    /// <summary>
    /// The success callback gets the whole envelope as parsed, so any failure flag the server puts
    /// inside it is left for the caller to inspect.
    /// </summary>
    private void SendJson<T>(
        AIRuntimeDriver runner,
        string path,
        string body,
        System.Action<ApiResponse<T>> onSuccess,
        System.Action<string> onError,
        string deserializeErrorPrefix)
    {
        mChannel.Send(runner, new ChannelRequest
        {
            Path = path,
            Method = AIHttpMethod.Post,
            Body = body,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        }, response =>
        {
            // An exception thrown by onSuccess itself is also caught below and reported through
            // onError with the deserialize prefix.
            try
            {
                ApiResponse<T> envelope = JsonConvert.DeserializeObject<ApiResponse<T>>(response.Text);
                onSuccess?.Invoke(envelope);
            }
            catch (System.Exception exception)
            {
                onError?.Invoke($"{deserializeErrorPrefix}: {exception.Message}");
            }
        }, errorResponse =>
        {
            // Transport failures skip parsing and pass on the channel's own error message.
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }
}
