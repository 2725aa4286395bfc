/*
 * Wraps four authenticated skill endpoints: list skills, set a slot, activate a session and cancel
 * a session. Each public method checks its configured path and required request fields, reports
 * the first problem through onError without sending, and otherwise calls SendJson. SendJson sends
 * the request with the configured timeout, deserializes the reply into ApiResponse<T> and routes
 * it to the callbacks. The envelope's business code is passed on unchecked.
 */
using System;
using Newtonsoft.Json;

// 技能 HTTP API。
// 接口均需鉴权（RequireAuth = true），返回 ApiResponse<T>。
public class SkillApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public SkillApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    public void GetSkills(
        AIRuntimeDriver runner,
        Action<ApiResponse<SkillListResponseData>> onSuccess,
        Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mConfig.SkillListApiPath))
        {
            onError?.Invoke("技能列表接口路径未配置");
            return;
        }

        // A GET with a null body; the prefix labels any parse failure message.
        SendJson<SkillListResponseData>(
            runner,
            mConfig.SkillListApiPath,
            AIHttpMethod.Get,
            null,
            onSuccess,
            onError,
            "技能列表响应反序列化失败");
    }

    public void SetSkillSlot(
        AIRuntimeDriver runner,
        SkillSlotSetRequest request,
        Action<ApiResponse<SkillSlotSetResponseData>> onSuccess,
        Action<string> onError)
    {
        // Checks run in order: path, request, action, skillId. slotIndex is not validated, so any
        // int, including negatives, is sent as is.
        if (string.IsNullOrWhiteSpace(mConfig.SkillSlotSetApiPath))
        {
            onError?.Invoke("技能槽位设置接口路径未配置");
            return;
        }
        if (request == null)
        {
            onError?.Invoke("技能槽位请求不能为空");
            return;
        }
        if (string.IsNullOrWhiteSpace(request.action))
        {
            onError?.Invoke("技能槽位 action 不能为空");
            return;
        }
        if (string.IsNullOrWhiteSpace(request.skillId))
        {
            onError?.Invoke("技能槽位 skillId 不能为空");
            return;
        }

        SendJson<SkillSlotSetResponseData>(
            runner,
            mConfig.SkillSlotSetApiPath,
            AIHttpMethod.Post,
            JsonConvert.SerializeObject(request),
            onSuccess,
            onError,
            "技能槽位响应反序列化失败");
    }

    public void ActivateSession(
        AIRuntimeDriver runner,
        SkillActivateSessionRequest request,
        Action<ApiResponse<SkillActivateSessionResponseData>> onSuccess,
        Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mConfig.SkillActivateSessionApiPath))
        {
            onError?.Invoke("技能会话激活接口路径未配置");
            return;
        }
        // One combined message covers a null request, a missing skillId and a missing sessionId.
        if (request == null
            || string.IsNullOrWhiteSpace(request.skillId)
            || string.IsNullOrWhiteSpace(request.sessionId))
        {
            onError?.Invoke("技能会话激活参数不完整");
            return;
        }

        SendJson<SkillActivateSessionResponseData>(
            runner,
            mConfig.SkillActivateSessionApiPath,
            AIHttpMethod.Post,
            JsonConvert.SerializeObject(request),
            onSuccess,
            onError,
            "技能会话激活响应反序列化失败");
    }

    public void CancelSession(
        AIRuntimeDriver runner,
        SkillCancelSessionRequest request,
        Action<ApiResponse<SkillCancelSessionResponseData>> onSuccess,
        Action<string> onError)
    {
        if (string.IsNullOrWhiteSpace(mConfig.SkillCancelSessionApiPath))
        {
            onError?.Invoke("技能会话取消接口路径未配置");
            return;
        }
        // Only sessionId is required to cancel.
        if (request == null || string.IsNullOrWhiteSpace(request.sessionId))
        {
            onError?.Invoke("技能会话取消 sessionId 不能为空");
            return;
        }

        SendJson<SkillCancelSessionResponseData>(
            runner,
            mConfig.SkillCancelSessionApiPath,
            AIHttpMethod.Post,
            JsonConvert.SerializeObject(request),
            onSuccess,
            onError,
            "技能会话取消响应反序列化失败");
    }

    // —— helpers ————————————————————————————————————————
    private void SendJson<T>(
        AIRuntimeDriver runner,
        string path,
        AIHttpMethod method,
        string body,
        Action<ApiResponse<T>> onSuccess,
        Action<string> onError,
        string deserializeErrorPrefix)
    {
        mChannel.Send(runner, new ChannelRequest
        {
            Path = path,
            Method = method,
            Body = body,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        }, response =>
        {
            // onSuccess runs inside the try, so an exception thrown by the caller's handler is
            // also reported through onError under the deserialize prefix.
            try
            {
                ApiResponse<T> parsed = JsonConvert.DeserializeObject<ApiResponse<T>>(response.Text);
                onSuccess?.Invoke(parsed);
            }
            catch (Exception exception)
            {
                onError?.Invoke($"{deserializeErrorPrefix}: {exception.Message}");
            }
        }, errorResponse =>
        {
            // Transport failures skip parsing and take their message from
            // ChannelResponse.GetErrorMessage.
            onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
        });
    }
}
