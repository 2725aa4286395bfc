/*
 * Sends a feedback submission to the backend as an authenticated JSON POST and turns the reply
 * text into a FeedbackSubmitResponse. The classes below are plain serializable shapes whose public
 * field names become the JSON keys through Newtonsoft.
 */
using System;
using Newtonsoft.Json;

public class FeedbackApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public FeedbackApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    /// <summary>
    /// A null request, or a FeedbackSubmitApiPath that is missing or blank, is reported through
    /// onError without sending anything.
    /// </summary>
    public void Submit(AIRuntimeDriver runner, FeedbackSubmitRequest request, Action<FeedbackSubmitResponse> onSuccess, Action<string> onError)
    {
        if (request == null)
        {
            onError?.Invoke("反馈请求不能为空");
            return;
        }

        if (mConfig == null || string.IsNullOrWhiteSpace(mConfig.FeedbackSubmitApiPath))
        {
            onError?.Invoke("FeedbackSubmitApiPath is not configured.");
            return;
        }

        ChannelRequest channelRequest = new ChannelRequest
        {
            Path = mConfig.FeedbackSubmitApiPath,
            Method = AIHttpMethod.Post,
            Body = JsonConvert.SerializeObject(request),
            TimeoutSeconds = mConfig != null ? mConfig.RequestTimeoutSeconds : 15f,
            RequireAuth = true,
        };

        mChannel.Send(
            runner,
            channelRequest,
            response =>
            {
                // Any exception raised while deserializing the response text is reported through
                // onError, with the exception message appended to a fixed prefix.
                try
                {
                    FeedbackSubmitResponse submitResponse = JsonConvert.DeserializeObject<FeedbackSubmitResponse>(response.Text);
                    onSuccess?.Invoke(submitResponse);
                }
                catch (Exception e)
                {
                    onError?.Invoke("反馈提交响应反序列化失败: " + e.Message);
                }
            },
            errorResponse =>
            {
                // Transport and HTTP failures are turned into text by
                // ChannelResponse.GetErrorMessage.
                onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
            });
    }
}

[Serializable]
public class FeedbackSubmitRequest
{
    public string feedbackType;
    public string content;
    public string email;
    public string feedbackId;
    public string appVersion;
    public string channel;
    /// <summary>
    /// FeedbackSystem always sends an empty array here.
    /// </summary>
    public FeedbackAttachmentDto[] attachments;
}

[Serializable]
public class FeedbackSubmitResponse
{
    public int code;
    public string message;
    public FeedbackSubmitData data;
}

[Serializable]
public class FeedbackSubmitData
{
    public string feedbackId;
}

[Serializable]
public class FeedbackAttachmentDto
{
    public string fileId;
    public string fileName;
    public string mimeType;
    public long fileSize;
}
