/*
 * Fetches the current affinity snapshot over an injected request channel and hands the decoded
 * result to caller callbacks. GetOverview sends one authenticated GET to the configured path and
 * deserializes the response text into AffinityOverviewResponse, whose data field is an
 * AffinitySnapshot. AffinityChangedData extends that snapshot with change details for pushed
 * updates. If onSuccess itself throws, the catch also reports through onError.
 */
using System;
using QFramework;
using Newtonsoft.Json;

public class AffinityApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public AffinityApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void GetOverview(
        AIRuntimeDriver runner,
        Action<AffinityOverviewResponse> onSuccess,
        Action<string> onError)
    {
        // A blank path is reported through onError at once, and no request is sent.
        if (string.IsNullOrWhiteSpace(mConfig.ProfileAffinityOverviewApiPath))
        {
            onError?.Invoke("亲密度总览接口路径未配置");
            return;
        }

        mChannel.Send(
            runner,
            new ChannelRequest
            {
                Path = mConfig.ProfileAffinityOverviewApiPath,
                Method = AIHttpMethod.Get,
                TimeoutSeconds = mConfig.RequestTimeoutSeconds,
                RequireAuth = true
            },
            response =>
            {
                try
                {
                    // A body of JSON null deserializes to null, and that null is passed to
                    // onSuccess unchanged.
                    var data = JsonConvert.DeserializeObject<AffinityOverviewResponse>(response.Text);
                    onSuccess?.Invoke(data);
                }
                catch (Exception exception)
                {
                    onError?.Invoke("亲密度总览响应反序列化失败: " + exception.Message);
                }
            },
            errorResponse =>
            {
                onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
            });
    }
}

[Serializable]
public class AffinityOverviewResponse
{
    public int code;
    public string message;
    public AffinitySnapshot data;
}

[Serializable]
public class AffinitySnapshot
{
    public string characterCode;
    public int level;
    public int exp;
    public int nextLevelExp;
    /// <summary>
    /// AffinityModel compares seq values to drop stale or duplicate updates for the same character.
    /// </summary>
    public long seq;

    public AffinitySnapshot Clone()
    {
        // MemberwiseClone keeps the runtime type, so cloning an AffinityChangedData yields an
        // AffinityChangedData. Every field is a value type or a string, so the copy shares no
        // mutable state.
        return (AffinitySnapshot)MemberwiseClone();
    }
}

[Serializable]
public class AffinityChangedData : AffinitySnapshot
{
    public int deltaExp;
    public bool levelChanged;
}
