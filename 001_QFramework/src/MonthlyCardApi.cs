/*
 * Sends the monthly-card stamina claim as an authenticated POST with a JSON requestId body and
 * hands the deserialized response envelope to the caller. A missing configured path or a blank
 * requestId fails through onError without sending. Business codes inside the envelope are left for
 * the caller to judge.
 */
using System;
using Newtonsoft.Json;

public class MonthlyCardApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public MonthlyCardApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void ClaimMonthlyStamina(
        AIRuntimeDriver runner,
        string requestId,
        Action<ApiResponse<MonthlyCardClaimResponseData>> onSuccess,
        Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mConfig.MonthlyCardClaimApiPath))
        {
            onError?.Invoke("月卡领取接口路径未配置");
            return;
        }

        if (string.IsNullOrWhiteSpace(requestId))
        {
            onError?.Invoke("月卡领取 requestId 不能为空");
            return;
        }

        mChannel.Send(
            runner,
            new ChannelRequest
            {
                Path = mConfig.MonthlyCardClaimApiPath,
                Method = AIHttpMethod.Post,
                Body = JsonConvert.SerializeObject(new MonthlyCardClaimRequest { requestId = requestId }),
                TimeoutSeconds = mConfig.RequestTimeoutSeconds,
                RequireAuth = true
            },
            response =>
            {
                try
                {
                    // A malformed body becomes an onError message instead of an exception escaping
                    // the callback.
                    var apiResponse = JsonConvert.DeserializeObject<ApiResponse<MonthlyCardClaimResponseData>>(response.Text);
                    onSuccess?.Invoke(apiResponse);
                }
                catch (Exception ex)
                {
                    onError?.Invoke("月卡领取响应反序列化失败: " + ex.Message);
                }
            },
            errorResponse => onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse)));
    }
}

[Serializable]
public class MonthlyCardClaimRequest
{
    /// <summary>
    /// The lower-case field name makes Json.NET write the body key as requestId.
    /// </summary>
    public string requestId;
}

[Serializable]
public class MonthlyCardClaimResponseData
{
    public bool success;
    public string requestId;
    public bool idempotentHit;
    public string errorCode;
}
