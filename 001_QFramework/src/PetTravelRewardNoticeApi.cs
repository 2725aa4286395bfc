/*
 * Fetches unshown travel reward notices from the backend. It sends an authenticated GET to the
 * configured path with the configured timeout and converts the body into a
 * PetTravelRewardPullResponse. A missing path, a transport error, or a body that cannot be parsed
 * is reported through onError as a message. A parsed body goes to onSuccess whatever its code,
 * including the code -1 response built for an empty body.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// 旅行奖励展示拉取接口。
///
/// 设计原则：
/// 1. API 只负责调用后端，并把响应转换为领域对象；
/// 2. 奖励弹窗、动画和状态确认由独立 System 负责。
/// </summary>
public class PetTravelRewardNoticeApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public PetTravelRewardNoticeApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void PullUnshownRewards(
        AIRuntimeDriver runner,
        Action<PetTravelRewardPullResponse> onSuccess,
        Action<string> onError)
    {
        // The check runs before any request is built, so an unconfigured path fails without a
        // network call.
        if (string.IsNullOrWhiteSpace(mConfig.TravelRewardNoticePullApiPath))
        {
            onError?.Invoke("旅行奖励展示拉取接口路径未配置");
            return;
        }

        var request = new ChannelRequest
        {
            Path = mConfig.TravelRewardNoticePullApiPath,
            Method = AIHttpMethod.Get,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        };

        mChannel.Send(
            runner,
            request,
            response =>
            {
                // The try also covers onSuccess, so an exception thrown by the caller's handler is
                // reported through onError with the same prefix.
                try
                {
                    var data = DeserializeResponse(response.Text);
                    onSuccess?.Invoke(data);
                }
                catch (Exception exception)
                {
                    onError?.Invoke("旅行奖励展示响应反序列化失败: " + exception.Message);
                }
            },
            errorResponse =>
            {
                onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
            });
    }

    private static PetTravelRewardPullResponse DeserializeResponse(string json)
    {
        // An empty body is not an error here. It returns code -1 with empty data, and onSuccess
        // receives it.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new PetTravelRewardPullResponse
            {
                code = -1,
                message = "旅行奖励展示响应为空",
                data = new PetTravelRewardPullData()
            };
        }

        // JObject.Parse throws for bodies that are not JSON objects, such as arrays, and the throw
        // becomes an onError message.
        var token = JObject.Parse(json);
        // A body without a data object or a code is read as the bare payload and wrapped with code 200.
        if (!(token["data"] is JObject) && token["code"] == null)
        {
            return new PetTravelRewardPullResponse
            {
                code = 200,
                message = string.Empty,
                data = token.ToObject<PetTravelRewardPullData>()
            };
        }

        return token.ToObject<PetTravelRewardPullResponse>();
    }
}

[Serializable]
public class PetTravelRewardPullResponse
{
    public int code;
    public string message;
    public PetTravelRewardPullData data;
}

[Serializable]
public class PetTravelRewardPullData
{
    public long serverTime;
    /// <summary>
    /// When the rewards field is absent, this initializer leaves an empty array rather than null.
    /// </summary>
    public PetTravelRewardDisplayItem[] rewards = Array.Empty<PetTravelRewardDisplayItem>();
}
