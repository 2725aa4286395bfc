using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QFramework;
using QFramework.Example;
using UnityEngine;

// AI实时通道独立于普通聊天通道：
// 这里只处理实时对话所需的上下行报文、连接生命周期和基础控制消息。
public class AIRealtimeSocketService
{
    private const float MaxReconnectDelaySeconds = 5f;
    private const string ChatRecordTraceTag = "[CHAT_RECORD_TRACE]";
    private readonly IEventChannel mChannel;
    private readonly AIRealtimeMessageRouter mRouter;
    private readonly string mWsUrl;
    private readonly IArchitecture mArchitecture;
    private readonly AIBackendConfigModel mConfig;
    private readonly AccountSessionModel mSessionModel;
    private readonly SkillChatSystem mSkillChatSystem;
    private readonly AIChatRealtimeHandler mChatHandler;
    private bool mIsReconnecting;
    private int mReconnectAttempt;
    private int mReconnectLoopVersion;
    private ChatScope mActiveVoiceScope = ChatScope.Normal;
    public bool IsConnected => mChannel.IsConnected;

    public void ClearLegacyVoiceForRealtime()
    {
        mChatHandler.HandleSocketDisconnected();
        mActiveVoiceRequestId = string.Empty;
        mActiveVoiceSkillId = string.Empty;
        mActiveVoiceScope = ChatScope.Normal;
    }
    public string SessionId => mChatHandler.SessionId;
    public IEventChannel EventChannel => mChannel;

    // 这两个状态用于区分“用户主动断开”和“异常断开后的自动重连”。
    private bool mManualDisconnect = true;
    private string mLastDisconnectReason = string.Empty;
    private string mActiveVoiceRequestId = string.Empty;
    private string mActiveVoiceSkillId = string.Empty;

    public AIRealtimeSocketService(AIBackendConfigModel config, IArchitecture architecture)
    {
        mConfig = config;
        mWsUrl = config.RealtimeChat.XingHeguWSUrl;
        mArchitecture = architecture;
        mSessionModel = architecture.GetModel<AccountSessionModel>();
        mSkillChatSystem = architecture.GetSystem<SkillChatSystem>();
        mChannel = AIChannelFactory.CreateRealtimeChannel();
        // 通道层只负责上报事件，不直接参与业务表现。
        mChannel.OnStateChanged += HandleStateChanged;
        mChannel.OnTextMessage += HandleTextMessage;
        mChannel.OnBinaryMessage += HandleBinaryMessage;
        mRouter = new AIRealtimeMessageRouter();
        mChatHandler = new AIChatRealtimeHandler(architecture);
        mRouter.RegisterHandler(mChatHandler);
        mRouter.RegisterHandler(new AIObservationCaptureRequestHandler(architecture));
        mRouter.RegisterHandler(new AIReminderRealtimeHandler());
        mRouter.RegisterHandler(new AIRealtimeSystemNoticeHandler(architecture));
        mRouter.RegisterHandler(new MemoRealtimeHandler(architecture));
        mRouter.RegisterHandler(new AIRealtimeInventoryHandler(architecture));
        mRouter.RegisterHandler(new AIRealtimeItemsGrantedHandler(architecture));
        mRouter.RegisterHandler(new AffinityRealtimeHandler(architecture));
        mRouter.RegisterHandler(new WalletRealtimeHandler(architecture));
        mRouter.RegisterHandler(new GameMailRealtimeHandler(architecture));
        mRouter.RegisterHandler(new BenefitRealtimeHandler(architecture));
        mRouter.RegisterHandler(new EnergyRealtimeHandler(architecture));
        mRouter.RegisterHandler(new MonthlyCardRealtimeHandler(architecture));
        mRouter.RegisterHandler(new CreditsRealtimeHandler(architecture));
        mRouter.RegisterHandler(new NewsFeedRealtimeHandler(architecture));
        mRouter.RegisterHandler(new PetBehaviorRealtimeHandler(architecture));
        mRouter.RegisterHandler(new CompanionModeRealtimeHandler(architecture.GetSystem<CompanionModeSystem>()));
        mRouter.RegisterHandler(new PetEmotionBubbleSocketHandler(architecture));
        mRouter.RegisterHandler(new PetBubbleRealtimeHandler(architecture.GetSystem<PetBubbleSocketSystem>()));
        mRouter.RegisterHandler(new PetTravelRewardRealtimeHandler(architecture));
        mRouter.RegisterHandler(new TravelEventRealtimeHandler(architecture));
        mRouter.RegisterHandler(new TravelEquipmentRealtimeHandler(architecture));
    }

    public void Connect()
    {
        mManualDisconnect = false;
        if (!mIsReconnecting)
        {
            CancelAutoReconnect(false);
        }
        if (string.IsNullOrEmpty(mWsUrl))
        {
            return;
        }
        if (mChannel.IsConnected)
        {
            return;
        }

        // 部分 WebSocket 服务端会校验 URL Query 中的授权参数，
        // 这里按服务端约定将已有会话的 access_token 追加到连接地址。
        var connectUrl = BuildWebSocketConnectUrl();
        mChannel.Connect(connectUrl);
    }

    public void Disconnect()
    {
        mManualDisconnect = true;
        CancelAutoReconnect(true);
        mChatHandler.HandleSocketDisconnected();
        mChannel.Disconnect();
    }

    public bool SendText(string text, string sticker = "")
    {
        // 文本和贴纸都为空时不发送，避免产生无意义消息。
        if (string.IsNullOrEmpty(text) && string.IsNullOrEmpty(sticker))
        {
            return false;
        }

        if (!mChannel.IsConnected)
        {
            Connect();
            return false;
        }

        var requestRoute = CreateChatRequestRoute("chat");
        mChatHandler.BindRequestRoute(
            requestRoute.RequestId,
            requestRoute.SkillId,
            requestRoute.ConversationKey,
            requestRoute.Scope);

        var payload = new WSTextChatMessage
        {
            text = text ?? string.Empty,
            sticker = sticker ?? string.Empty,
            requestId = requestRoute.RequestId,
            skillId = requestRoute.SkillId
        };
        var json = JsonConvert.SerializeObject(payload);
        mChannel.SendText(json);
        mChatHandler.NotifyUserTextSent(
            text,
            sticker,
            requestRoute.RequestId,
            requestRoute.SkillId,
            requestRoute.ConversationKey,
            requestRoute.Scope);
        return true;
    }

    // 宠物点击复用实时 WebSocket 链路。
    public bool SendPetClick()
    {
        if (!mChannel.IsConnected)
        {
            Connect();
            return false;
        }
        var payload = new WSPetClickData();
        var json = JsonConvert.SerializeObject(AIRealtimeMessage.Create("pet_click", payload));
        mChannel.SendText(json);
        return true;
    }

    // 保持字符串协议载荷，归一化/校验均沿用 CompanionModeValues，而不是复制私有枚举。
    public bool SendCompanionModeSwitch(string mode)
    {
        var normalized = CompanionModeValues.Normalize(mode);
        if (!CompanionModeValues.IsValid(normalized))
        {
            return false;
        }
        if (!mChannel.IsConnected)
        {
            Connect();
            return false;
        }
        var payload = new WSCompanionModeSwitchData { mode = normalized };
        var json = JsonConvert.SerializeObject(
            AIRealtimeMessage.Create("companion.mode.switch", payload));
        mChannel.SendText(json);
        return true;
    }

    // 出行随机事件选项是一次显式用户决策：只有当前通道可用时才发送，
    // 断线时丢弃而不是缓存，避免另一个设备稍后收到过期选择。
    public bool SendTravelEventChooseOption(string eventId, string optionId)
    {
        if (string.IsNullOrWhiteSpace(eventId) || string.IsNullOrWhiteSpace(optionId))
        {
            return false;
        }
        if (!mChannel.IsConnected)
        {
            Connect();
            return false;
        }
        var payload = new WSTravelEventChooseOptionData
        {
            event_id = eventId,
            option_id = optionId
        };
        var json = JsonConvert.SerializeObject(
            AIRealtimeMessage.Create("travel.event.choose_option", payload));
        mChannel.SendText(json);
        return true;
    }

    // 自由装备穿戴/卸下的真实发送口。断线时不缓存。
    public bool SendTravelItemChange(string itemId, string action, string slot = null)
    {
        if (string.IsNullOrWhiteSpace(itemId) || string.IsNullOrWhiteSpace(action))
        {
            return false;
        }
        if (!mChannel.IsConnected)
        {
            Connect();
            return false;
        }
        var payload = new WSTravelItemChangeData
        {
            item_id = itemId,
            action = action
        };
        if (!string.IsNullOrWhiteSpace(slot))
        {
            payload.slot = slot;
        }
        var json = JsonConvert.SerializeObject(
            AIRealtimeMessage.Create("travel.travelitem.change", payload));
        mChannel.SendText(json);
        return true;
    }

    public void SendListenMode(string mode, int sampleRate = 16000)
    {
        var payload = new WSListenModeMessage
        {
            mode = mode,
            sample_rate = sampleRate
        };
        mChannel.SendText(JsonConvert.SerializeObject(payload));
    }

    public bool SendVoiceStart() => SendVoiceControl("start");

    public bool SendVoiceCancel() => SendVoiceControl("stop");

    public bool SendVoiceEnd() => SendVoiceControl("end");

    public bool SendVoicePcmChunk(byte[] pcmData)
    {
        if (LegacyVoiceHandoff.Blocked)
        {
            return false;
        }

        if (pcmData == null || pcmData.Length == 0)
        {
            return false;
        }

        if (!mChannel.IsConnected)
        {
            Connect();
            return false;
        }

        mChannel.SendBinary(pcmData);
        return true;
    }

    public Task<GameObservationSendResult> SendObservationSnapshotAsync(GameObservationAnalyzeRequest request)
    {
        if (request == null)
        {
            return Task.FromResult(GameObservationSendResult.Fail("request_missing"));
        }

        if (mChannel == null || !mChannel.IsConnected)
        {
            return Task.FromResult(GameObservationSendResult.Fail("socket_not_connected"));
        }

        string json;
        using (RuntimeStallDiagnostics.Measure("Runtime.Observation.SerializeJson"))
        {
            json = JsonConvert.SerializeObject(request);
        }

        using (RuntimeStallDiagnostics.Measure("Runtime.Observation.SocketSend"))
        {
            mChannel.SendText(json);
        }

        using (RuntimeStallDiagnostics.Measure("Runtime.Observation.SummaryLog"))
        {
        }
        return Task.FromResult(GameObservationSendResult.Ok("sent"));
    }

    public void SimulateIncomingBinaryAudio(byte[] pcmData, int sampleRate = 16000, int channels = 1)
    {
        mChatHandler.SimulateIncomingBinaryAudio(pcmData, sampleRate, channels);
    }

    public void RegisterRealtimeMessageHandler(IRealtimeMessageHandler handler)
    {
        mRouter.RegisterHandler(handler);
    }

    public void UnregisterRealtimeMessageHandler(IRealtimeMessageHandler handler)
    {
        mRouter.UnregisterHandler(handler);
    }

    // 只在连接地址上追加认证、设备标识与能力参数，不修改共享通道接口。
    private string BuildWebSocketConnectUrl()
    {
        if (string.IsNullOrEmpty(mWsUrl))
        {
            return mWsUrl;
        }

        if (mSessionModel == null || !mSessionModel.HasAccessToken)
        {
            return mWsUrl;
        }

        var connectUrl = AppendOrReplaceQueryParameter(
            mWsUrl,
            "authorization",
            "Bearer " + mSessionModel.AccessToken);
        var deviceId = DeviceIdentityUtility.GetStableDeviceId(mArchitecture.GetUtility<ISettingStorage>());
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            connectUrl = AppendOrReplaceQueryParameter(connectUrl, "device-id", deviceId);
        }

        if (!mConfig.RealtimeVoice.Enabled)
        {
            return connectUrl;
        }

        return AppendOrReplaceQueryParameter(
            connectUrl,
            "client_capabilities",
            "realtime.mode_handoff_v1");
    }

    private static string AppendOrReplaceQueryParameter(string url, string key, string value)
    {
        var queryStart = url.IndexOf('?');
        var baseUrl = queryStart >= 0 ? url.Substring(0, queryStart) : url;
        var queryText = queryStart >= 0 ? url.Substring(queryStart + 1) : string.Empty;
        var encodedValue = Uri.EscapeDataString(value ?? string.Empty);
        var prefix = key + "=";

        if (string.IsNullOrEmpty(queryText))
        {
            return baseUrl + "?" + prefix + encodedValue;
        }

        var parameters = queryText.Split('&');
        var replaced = false;
        for (var index = 0; index < parameters.Length; index++)
        {
            if (!parameters[index].StartsWith(prefix))
            {
                continue;
            }

            parameters[index] = prefix + encodedValue;
            replaced = true;
            break;
        }

        var nextQuery = string.Join("&", parameters);
        if (!replaced)
        {
            nextQuery = nextQuery + "&" + prefix + encodedValue;
        }

        return baseUrl + "?" + nextQuery;
    }

    private void HandleStateChanged(bool isConnected, string reason)
    {
        if (isConnected)
        {
            var reconnectAttempt = mReconnectAttempt;

            // 重连成功后结束重连周期，让后续心跳或异常断开可以重新进入恢复流程。
            CancelAutoReconnect();
            if (reconnectAttempt > 0)
            {
                mArchitecture.SendEvent(new AIWebSocketReconnectSucceededEvent
                {
                    TotalAttempts = reconnectAttempt
                });
            }

            mArchitecture.SendEvent(new AIWebSocketStateChangedEvent
            {
                IsConnected = true,
                Message = reason
            });
            mArchitecture.SendEvent(new AIRealtimeSocketStateChangedEvent
            {
                IsConnected = true,
                Message = reason
            });
            SendListenMode("manual");
            return;
        }

        mLastDisconnectReason = reason ?? string.Empty;
        mChatHandler.HandleSocketDisconnected();

        // 只在非主动断开时触发重连，避免用户点击断开后被强制拉回连接状态。
        if (!mManualDisconnect)
        {
            StartAutoReconnect(mLastDisconnectReason);
        }

        mArchitecture.SendEvent(new AIWebSocketStateChangedEvent
        {
            IsConnected = false,
            Message = mLastDisconnectReason
        });
        mArchitecture.SendEvent(new AIRealtimeSocketStateChangedEvent
        {
            IsConnected = false,
            Message = mLastDisconnectReason
        });
    }

    // WebSocket 二进制帧交给聊天处理器按实时 TTS 音频帧处理。
    private void HandleBinaryMessage(byte[] data)
    {
        mChatHandler.HandleBinaryMessage(data);
    }

    private ChatRequestRoute CreateChatRequestRoute(string prefix)
    {
        var skillContext = mSkillChatSystem != null
            ? mSkillChatSystem.GetCurrentContext()
            : new SkillChatContext { Mode = SkillChatMode.Normal };
        var skillId = skillContext.HasSkill && skillContext.Item != null
            ? skillContext.Item.ItemId ?? string.Empty
            : string.Empty;
        return new ChatRequestRoute
        {
            RequestId = NewRequestId(prefix),
            SkillId = skillId,
            ConversationKey = ChatConversationKeys.ForSkill(skillId),
            Scope = ResolveChatScope(skillContext.Mode)
        };
    }

    private static string NewRequestId(string prefix)
    {
        var normalizedPrefix = string.IsNullOrWhiteSpace(prefix) ? "chat" : prefix.Trim();
        return normalizedPrefix + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N");
    }

    private struct ChatRequestRoute
    {
        public string RequestId;
        public string SkillId;
        public string ConversationKey;
        public ChatScope Scope;
    }

    private static ChatScope ResolveChatScope(SkillChatMode mode)
    {
        switch (mode)
        {
            case SkillChatMode.Skill1:
                return ChatScope.Skill1;
            case SkillChatMode.Skill2:
                return ChatScope.Skill2;
            case SkillChatMode.Memo:
                return ChatScope.Memo;
            default:
                return ChatScope.Normal;
        }
    }

    private bool SendVoiceControl(string state)
    {
        if (LegacyVoiceHandoff.Blocked && state != "stop")
        {
            return false;
        }

        if (string.IsNullOrEmpty(state))
        {
            return false;
        }

        if (!mChannel.IsConnected)
        {
            Connect();
            return false;
        }

        ChatRequestRoute requestRoute;
        if (state == "start" || string.IsNullOrEmpty(mActiveVoiceRequestId))
        {
            requestRoute = CreateChatRequestRoute("voice");
            mActiveVoiceRequestId = requestRoute.RequestId;
            mActiveVoiceSkillId = requestRoute.SkillId;
            mActiveVoiceScope = requestRoute.Scope;
            mChatHandler.BindRequestRoute(
                requestRoute.RequestId,
                requestRoute.SkillId,
                requestRoute.ConversationKey,
                requestRoute.Scope);
            mChatHandler.InterruptActiveVoiceForNewRequest(requestRoute.RequestId);
        }
        else
        {
            requestRoute = new ChatRequestRoute
            {
                RequestId = mActiveVoiceRequestId,
                SkillId = mActiveVoiceSkillId,
                ConversationKey = ChatConversationKeys.ForSkill(mActiveVoiceSkillId),
                Scope = mActiveVoiceScope
            };
        }

        var payload = new WSListenStateMessage
        {
            state = state,
            requestId = requestRoute.RequestId,
            skillId = requestRoute.SkillId
        };
        var json = JsonConvert.SerializeObject(payload);
        mChannel.SendText(json);
        if (state == "end" || state == "stop")
        {
            mActiveVoiceRequestId = string.Empty;
            mActiveVoiceSkillId = string.Empty;
            mActiveVoiceScope = ChatScope.Normal;
        }
        return true;
    }

    // 当前实时通道按 JSON 文本消息解析；未知类型不会触发业务表现。
    private void HandleTextMessage(string type, string rawJson)
    {
        if (type == "realtime.mode_handoff")
        {
            string ackJson;
            if (!LegacyVoiceHandoff.TryClearAndBuildAck(
                rawJson,
                () => mArchitecture.GetSystem<AIWakeWordSystem>().StopWork("realtime_handoff"),
                () => mArchitecture.GetSystem<AIChatSystem>().CancelVoiceInput(),
                () =>
                {
                    mChatHandler.HandleSocketDisconnected();
                    mActiveVoiceRequestId = string.Empty;
                    mActiveVoiceSkillId = string.Empty;
                },
                () => mArchitecture.GetSystem<AIVoiceSystem>().ForceStopAllVoiceOutput(),
                () => mArchitecture.GetSystem<PetFloatingBubbleSystem>().ResetSession(),
                out ackJson,
                message =>
                {
#if UNITY_EDITOR || DEVELOPMENT_BUILD
                    Debug.Log(message);
#endif
                }))
            {
                return;
            }
            var diagnosticId = LegacyVoiceHandoff.DiagnosticId((string)JObject.Parse(ackJson)["request_id"]);
#if UNITY_EDITOR || DEVELOPMENT_BUILD
            Debug.Log(ChatRecordTraceTag
                + " mode_handoff_ack request_id="
                + diagnosticId);
#endif
            if (!mChannel.IsConnected)
            {
                return;
            }
            try
            {
                mChannel.SendText(ackJson);
            }
            catch (Exception ex)
            {
#if UNITY_EDITOR || DEVELOPMENT_BUILD
                Debug.LogWarning(ChatRecordTraceTag + " mode_handoff_ack_failed " + ex.Message);
#endif
                throw;
            }
            return;
        }

#if UNITY_EDITOR || DEVELOPMENT_BUILD
        Debug.Log(BuildRealtimeReceiveLogMessage(type, rawJson));
#endif
        mRouter.Dispatch(type, rawJson);
    }

    // 解析需要的字段仅用于日志展示；实际消息体仍原样输出，格式异常不影响既有路由。
    private static string BuildRealtimeReceiveLogMessage(string transportType, string rawJson)
    {
        var interfaceType = transportType ?? string.Empty;
        var msgId = string.Empty;
        var requestId = string.Empty;
        var requestMsgId = string.Empty;

        try
        {
            var payload = JObject.Parse(rawJson ?? string.Empty);
            interfaceType = payload.Value<string>("type") ?? interfaceType;
            msgId = payload.Value<string>("msgid") ?? payload.Value<string>("msg_id") ?? string.Empty;

            if (payload["data"] is JObject data)
            {
                requestId = data.Value<string>("request_id") ?? data.Value<string>("requestId") ?? string.Empty;
                requestMsgId = data.Value<string>("request_msgid") ?? data.Value<string>("requestMsgId") ?? string.Empty;
            }
        }
        catch (JsonException)
        {
            // 服务器偶发返回非 JSON 或类型不一致的数据时，保留完整原文继续定位问题。
        }

        return "[AI RealtimeSocket] 收到消息"
            + " | interface/type=" + (string.IsNullOrWhiteSpace(interfaceType) ? "UNKNOWN" : interfaceType)
            + " | msgid=" + FormatLogIdentifier(msgId)
            + " | request_id=" + FormatLogIdentifier(requestId)
            + " | request_msgid=" + FormatLogIdentifier(requestMsgId)
            + " | body=" + (rawJson ?? string.Empty);
    }

    private static string FormatLogIdentifier(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "<none>" : value;
    }

    private void StartAutoReconnect(string reason)
    {
        if (mManualDisconnect)
        {
            return;
        }

        if (mIsReconnecting)
        {
            return;
        }

        mIsReconnecting = true;
        var loopVersion = ++mReconnectLoopVersion;

        mArchitecture.SendEvent(new AIWebSocketReconnectStartedEvent
        {
            Reason = reason
        });

        AIRuntimeDriver.Instance.Run(AutoReconnect(loopVersion, reason));
    }

    // 主动断开或连接恢复成功后，需要取消异步重连循环，避免继续自动拉起 WebSocket。
    private void CancelAutoReconnect(bool resetAttemptCounter = true)
    {
        mIsReconnecting = false;
        mReconnectLoopVersion++;
        if (resetAttemptCounter)
        {
            mReconnectAttempt = 0;
        }
    }

    // 每轮只等待一次后发起连接；若期间已连接、主动断开或循环被取消，则直接结束。
    private IEnumerator AutoReconnect(int loopVersion, string reason)
    {
        while (ShouldContinueReconnect(loopVersion))
        {
            mReconnectAttempt++;
            var delaySeconds = GetReconnectDelaySeconds(mReconnectAttempt);

            mArchitecture.SendEvent(new AIWebSocketReconnectAttemptEvent
            {
                Attempt = mReconnectAttempt,
                DelaySeconds = delaySeconds,
                Reason = reason
            });

            yield return new WaitForSecondsRealtime(delaySeconds);

            if (!ShouldContinueReconnect(loopVersion))
            {
                yield break;
            }

            Connect();
            mIsReconnecting = false;
            yield break;
        }
    }

    private bool ShouldContinueReconnect(int loopVersion)
    {
        if (mManualDisconnect)
        {
            mIsReconnecting = false;
            return false;
        }

        if (loopVersion != mReconnectLoopVersion)
        {
            mIsReconnecting = false;
            return false;
        }

        if (mChannel.IsConnected)
        {
            mIsReconnecting = false;
            return false;
        }

        return true;
    }

    // 重连间隔按“1 秒 -> 2 秒 -> 4 秒 -> 之后固定 5 秒”执行。
    private float GetReconnectDelaySeconds(int attempt)
    {
        if (attempt <= 1)
        {
            return 1f;
        }

        if (attempt == 2)
        {
            return 2f;
        }

        if (attempt == 3)
        {
            return 4f;
        }

        return MaxReconnectDelaySeconds;
    }

    private static string FormatTraceText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var normalized = text.Replace("\r", "\\r").Replace("\n", "\\n");
        if (normalized.Length <= 120)
        {
            return normalized;
        }

        return normalized.Substring(0, 120) + "...";
    }
}
// 提醒操作消息目前只解析数据，不触发本地表现。
public class AIReminderRealtimeHandler : IRealtimeMessageHandler
{
    private static readonly string[] sMessageTypes = { "reminder.operation" };
    public IReadOnlyList<string> MessageTypes => sMessageTypes;
    public void Handle(AIRealtimeMessage message)
    {
        // reminder 服务器下发的任务（数据/时间）
        var data = message.ToDataObject<WSReminderOperationMessage>();
    }
}
