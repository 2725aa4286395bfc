/*
 * Drives the skill backend calls: listing skills, setting slot contents, and starting or
 * cancelling a skill chat session. Each successful result is written into SkillLibraryModel before
 * a QFramework event is sent and the caller's callback runs. Every call builds a fresh SkillApi
 * from the current backend HTTP settings and passes AIRuntimeDriver.Instance to the request.
 * Overlapping list loads are refused, as is a second change to a slot index that already has one
 * pending. List loads also capture a session counter, so their responses are dropped once
 * ResetSession has run.
 */
using System;
using QFramework;

/// <summary>
/// 技能库业务系统。
/// 负责和技能库服务端交互并刷新运行时状态。
/// </summary>
public class SkillLibrarySystem : AbstractSystem
{
    private SkillLibraryModel mModel;
    /// <summary>
    /// True from request start until its response or error arrives, or until ResetSession runs; it
    /// blocks a second LoadSkills.
    /// </summary>
    private bool mIsRequesting;
    /// <summary>
    /// Set only after a successful LoadSkillsAfterLogin load, so a failed load lets the next call
    /// retry.
    /// </summary>
    private bool mHasRequestedInCurrentSession;
    /// <summary>
    /// Incremented by ResetSession. LoadSkills captures it and ignores callbacks whose captured
    /// value no longer matches.
    /// </summary>
    private int mSessionVersion;
    /// <summary>
    /// Slot indexes that have a SetSkillSlot request in flight.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> mPendingSlotChanges = new System.Collections.Generic.HashSet<int>();

    protected override void OnInit()
    {
        // Ensures the driver exists before requests pass AIRuntimeDriver.Instance.
        AIRuntimeDriver.CreateIfNeeded();
        mModel = this.GetModel<SkillLibraryModel>();
    }

    /// <summary>
    /// 每次登录态确认成功后调用。
    /// 当前会话内只成功拉取一次技能列表。
    /// </summary>
    public void LoadSkillsAfterLogin()
    {
        // Also skips when a load started directly through LoadSkills is still running, and that
        // load does not set the once-per-session flag.
        if (mIsRequesting || mHasRequestedInCurrentSession)
            return;

        LoadSkills(
            _ =>
            {
                // Reached only on business success. A transport or business failure leaves the
                // flag false.
                mHasRequestedInCurrentSession = true;
            },
            _ => { });
    }

    public void ResetSession()
    {
        // Clears the in-flight guard even if a response is still pending; a late callback from the
        // previous session is ignored.
        mSessionVersion++;
        mIsRequesting = false;
        mHasRequestedInCurrentSession = false;
        mPendingSlotChanges.Clear();
        mModel?.ResetSession();
    }

    public void LoadSkills(Action<ApiResponse<SkillListResponseData>> onSuccess, Action<string> onError)
    {
        // The in-flight rejection goes through onError immediately, so callers see it as an
        // ordinary failure.
        if (mIsRequesting)
        {
            onError?.Invoke("技能列表请求进行中");
            return;
        }

        mIsRequesting = true;
        mModel.SetLoading(true);

        SkillApi api = CreateApiWithCurrentConfig();
        int sessionVersion = mSessionVersion;
        api.GetSkills(AIRuntimeDriver.Instance,
            response =>
            {
                // A mismatch means ResetSession ran meanwhile. Returning here leaves the new
                // session's flags untouched and skips both callbacks.
                if (sessionVersion != mSessionVersion)
                    return;

                // Cleared before the business check, so a failed business code also ends the
                // loading state.
                mIsRequesting = false;
                mModel.SetLoading(false);

                string error;
                if (!IsBusinessSuccess(response, out error))
                {
                    onError?.Invoke(error);
                    return;
                }

                // The model is updated before the event is sent, so listeners read the new
                // snapshot.
                mModel.UpdateFromServerData(response.Data);
                this.SendEvent(new SkillLibraryUpdatedEvent
                {
                    Source = "load_skills"
                });

                onSuccess?.Invoke(response);
            },
            error =>
            {
                if (sessionVersion != mSessionVersion)
                    return;

                mIsRequesting = false;
                mModel.SetLoading(false);
                onError?.Invoke(error);
            });
    }

    /// <summary>
    /// The action string goes to the server unchanged. Because the pending guard is keyed by slot
    /// index, different slots can change in parallel but the same slot cannot.
    /// </summary>
    public void SetSkillSlot(int slotIndex, string skillId, string action, Action<SkillSlotSetResponseData> onSuccess, Action<string> onError,
        string source = null)
    {
        // 重复请求保护：每槽独立管理
        if (HasPendingSlotChange(slotIndex))
        {
            onError?.Invoke("技能槽位变更处理中");
            return;
        }

        RegisterPendingSlotChange(slotIndex);

        SkillApi api = CreateApiWithCurrentConfig();
        var request = new SkillSlotSetRequest
        {
            slotIndex = slotIndex,
            skillId = skillId,
            action = action
        };

        api.SetSkillSlot(AIRuntimeDriver.Instance, request, response =>
        {
            // Cleared first on every response path, including business failures and rejections, so
            // the slot can be retried.
            ClearPendingSlotChange(slotIndex);
            string error;
            if (!IsBusinessSuccess(response, out error))
            {
                onError?.Invoke(error);
                return;
            }

            SkillSlotSetResponseData data = response.Data;
            if (data == null)
            {
                onError?.Invoke("技能槽位响应数据为空");
                return;
            }

            // 服务端拒绝更新槽位
            if (!data.Allowed)
            {
                // Rejections report a readable message through onError and leave the model
                // unchanged.
                onError?.Invoke(ResolveSlotRejectReason(data.Reason));
                return;
            }

            // 优先使用 slots[] 整体刷新，兼容单槽位响应
            if (data.Slots != null && data.Slots.Count > 0)
            {
                mModel.UpdateSlots(data.Slots);
            }
            else
            {
                // 兼容服务端未返回 slots[] 的情况，至少更新当前槽位
                var singleSlot = new SkillSlotDto
                {
                    SlotIndex = data.SlotIndex,
                    SkillId = data.SkillId,
                    Expired = false
                };
                // The fallback marks the slot as not expired. A null data.SkillId is stored as an
                // empty id, which reads as an empty slot locally.
                mModel.UpdateSlots(new[] { singleSlot });
            }

            // The event carries the response's own SlotIndex and SkillId even when the slots array
            // was used for the update.
            this.SendEvent(new SkillSlotUpdatedEvent
            {
                SlotIndex = data.SlotIndex,
                SkillId = data.SkillId ?? string.Empty,
                Source = string.IsNullOrWhiteSpace(source) ? "set_slot" : source
            });

            onSuccess?.Invoke(data);
        }, error =>
        {
            ClearPendingSlotChange(slotIndex);
            onError?.Invoke(error);
        });
    }

    /// <summary>
    /// On success, the returned skill id must match a currently equipped, unexpired skill in slot 0
    /// or 1. That slot decides whether CurrentMode becomes Skill1 or Skill2.
    /// </summary>
    public void ActivateSession(string skillId, string sessionId, Action<SkillActivateSessionResponseData> onSuccess,
        Action<string> onError)
    {
        SkillApi api = CreateApiWithCurrentConfig();
        var request = new SkillActivateSessionRequest
        {
            skillId = skillId,
            sessionId = sessionId
        };

        api.ActivateSession(AIRuntimeDriver.Instance, request, response =>
        {
            string error;
            if (!IsBusinessSuccess(response, out error))
            {
                onError?.Invoke(error);
                return;
            }

            SkillActivateSessionResponseData data = response.Data;
            if (data == null)
            {
                onError?.Invoke("技能会话激活响应数据为空");
                return;
            }

            SkillChatSlotType resultSlotType;
            // If the server activated a skill that is not equipped locally, the local session is
            // cleared and the server session is cancelled fire-and-forget before the error is
            // reported.
            if (!TryResolveSlotTypeBySkillId(data.SkillId, out resultSlotType))
            {
                mModel.ClearActiveSession();
                CancelActivatedSessionAfterSlotMismatch(api, sessionId);
                onError?.Invoke("技能槽位状态不同步，请刷新后重试");
                return;
            }

            // The expiry seconds are stored as received; setting the mode notifies CurrentMode
            // observers.
            mModel.SetActiveSession(data.SkillId, data.ExpiresInSeconds);
            if (resultSlotType == SkillChatSlotType.Skill1)
                mModel.CurrentMode.Value = SkillChatMode.Skill1;
            else if (resultSlotType == SkillChatSlotType.Skill2)
                mModel.CurrentMode.Value = SkillChatMode.Skill2;

            this.SendEvent(new SkillSessionChangedEvent
            {
                SkillId = data.SkillId,
                IsActive = true,
                Source = "activate_session"
            });

            onSuccess?.Invoke(data);
        }, error =>
        {
            onError?.Invoke(error);
        });
    }

    public void CancelSession(string sessionId, Action<SkillCancelSessionResponseData> onSuccess, Action<string> onError)
    {
        SkillApi api = CreateApiWithCurrentConfig();
        var request = new SkillCancelSessionRequest
        {
            sessionId = sessionId
        };

        api.CancelSession(AIRuntimeDriver.Instance, request, response =>
        {
            string error;
            if (!IsBusinessSuccess(response, out error))
            {
                onError?.Invoke(error);
                return;
            }

            // Local state is cleared only after the server confirms. A transport or business
            // failure leaves the active session and mode as they were.
            mModel.ClearActiveSession();

            this.SendEvent(new SkillSessionChangedEvent
            {
                SkillId = string.Empty,
                IsActive = false,
                Source = "cancel_session"
            });

            onSuccess?.Invoke(response.Data);
        }, error =>
        {
            onError?.Invoke(error);
        });
    }

    /// <summary>
    /// Skill2 maps to index 1 and every other slot type to 0. FromSlotIndex maps 1 back to Skill2
    /// and any other index, negatives included, to Skill1.
    /// </summary>
    public static int ToSlotIndex(SkillChatSlotType slotType)
    {
        return slotType == SkillChatSlotType.Skill2 ? 1 : 0;
    }

    public static SkillChatSlotType FromSlotIndex(int slotIndex)
    {
        return slotIndex == 1 ? SkillChatSlotType.Skill2 : SkillChatSlotType.Skill1;
    }

    private bool TryResolveSlotTypeBySkillId(string skillId, out SkillChatSlotType slotType)
    {
        slotType = SkillChatSlotType.Skill1;
        if (string.IsNullOrWhiteSpace(skillId))
            return false;

        // Goes through GetEquippedSkillId, so a slot whose skill has expired locally never
        // matches. Slot 0 is checked first when both slots hold the same id.
        if (string.Equals(mModel.GetEquippedSkillId(0), skillId, StringComparison.Ordinal))
        {
            slotType = SkillChatSlotType.Skill1;
            return true;
        }

        if (string.Equals(mModel.GetEquippedSkillId(1), skillId, StringComparison.Ordinal))
        {
            slotType = SkillChatSlotType.Skill2;
            return true;
        }

        return false;
    }

    private void CancelActivatedSessionAfterSlotMismatch(SkillApi api, string sessionId)
    {
        if (api == null || string.IsNullOrWhiteSpace(sessionId))
            return;

        var cancelRequest = new SkillCancelSessionRequest
        {
            sessionId = sessionId
        };
        // Both callbacks are empty, so the result of this cancel is not reported anywhere.
        api.CancelSession(AIRuntimeDriver.Instance, cancelRequest, _ => { }, _ => { });
    }

    private static string ResolveSlotRejectReason(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
            return "技能槽位更新被拒绝";

        // Known reject codes become user-facing messages, a blank reason gets a generic one, and
        // unknown codes pass through as raw text.
        switch (reason)
        {
            case "not_purchased":
                return "未持有该技能";
            case "skill_expired":
                return "技能已过期";
            case "invalid_slot":
                return "槽位非法";
            default:
                return reason;
        }
    }

    /// <summary>
    /// Skill Slot 和 Skill Session 使用当前后端配置中的 HTTP 设置创建接口。
    /// </summary>
    private SkillApi CreateApiWithCurrentConfig()
    {
        // The HTTP settings are read at call time, so a config change applies to the next request.
        AIBackendConfigModel backendModel = this.GetModel<AIBackendConfigModel>();
        return new SkillApi(AIChannelFactory.CreateBackendHttpChannel(), backendModel.Http);
    }

    private bool HasPendingSlotChange(int slotIndex)
    {
        return mPendingSlotChanges.Contains(slotIndex);
    }

    private void RegisterPendingSlotChange(int slotIndex)
    {
        mPendingSlotChanges.Add(slotIndex);
    }

    private void ClearPendingSlotChange(int slotIndex)
    {
        mPendingSlotChanges.Remove(slotIndex);
    }

    /// <summary>
    /// Success needs a non-null response whose code ChannelResponse.IsSuccessfulBusinessCode
    /// accepts. Otherwise the error is the server message, or a generic failure text when that
    /// message is blank.
    /// </summary>
    private static bool IsBusinessSuccess<T>(ApiResponse<T> response, out string error)
    {
        if (response != null && ChannelResponse.IsSuccessfulBusinessCode(response.Code))
        {
            error = string.Empty;
            return true;
        }

        error = response != null && !string.IsNullOrWhiteSpace(response.Message)
            ? response.Message
            : "技能接口返回失败";
        return false;
    }
}
