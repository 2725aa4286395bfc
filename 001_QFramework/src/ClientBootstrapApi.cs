/*
 * Fetches the logged-in user's startup snapshot from the backend and hands it to callbacks.
 * GetBootstrap builds an authenticated GET request using the configured path and timeout. It sends
 * the request through the channel on the given runner and deserializes the response body with
 * Json.NET into ClientBootstrapResponse. The remaining classes are plain DTOs with no renaming
 * attributes, so their lowercase field names must match the JSON keys exactly.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// 客户端启动时拉取的服务端快照接口。
/// </summary>
public class ClientBootstrapApi
{
    private readonly IRequestChannel mChannel;
    private readonly AIBackendHttpConfig mConfig;

    public ClientBootstrapApi(IRequestChannel channel, AIBackendHttpConfig config)
    {
        mChannel = channel;
        mConfig = config;
    }

    /// <summary>
    /// 获取当前登录用户启动快照。
    /// </summary>
    public void GetBootstrap(AIRuntimeDriver runner,
                             Action<ClientBootstrapResponse> onSuccess,
                             Action<string> onError)
    {
        var path = mConfig.ClientBootstrapApiPath;
        // A blank path reports an error synchronously and sends no request.
        if (string.IsNullOrWhiteSpace(path))
        {
            onError?.Invoke("客户端启动快照接口路径未配置");
            return;
        }

        var request = new ChannelRequest
        {
            Path = path,
            Method = AIHttpMethod.Get,
            TimeoutSeconds = mConfig.RequestTimeoutSeconds,
            RequireAuth = true
        };

        mChannel.Send(runner, request,
            (response) =>
            {
                // onSuccess runs inside the try block, so an exception thrown by the success
                // handler is also reported through onError as a deserialization failure. A body
                // holding the JSON literal null reaches onSuccess as null.
                try
                {
                    var bootstrapResponse = DeserializeResponse(response.Text);
                    onSuccess?.Invoke(bootstrapResponse);
                }
                catch (Exception ex)
                {
                    onError?.Invoke($"客户端启动快照响应反序列化失败: {ex.Message}");
                }
            },
            (errorResponse) =>
            {
                // Channel failures are turned into a message by ChannelResponse.GetErrorMessage,
                // so onError always receives a string rather than the response.
                onError?.Invoke(ChannelResponse.GetErrorMessage(errorResponse));
            });
    }

    private static ClientBootstrapResponse DeserializeResponse(string json)
    {
        return JsonConvert.DeserializeObject<ClientBootstrapResponse>(json);
    }
}

/// <summary>
/// 客户端启动快照响应，当前顶层结构复用 RespBase。
/// </summary>
[Serializable]
public class ClientBootstrapResponse
{
    /// <summary>
    /// Code and message are passed through as received and are not checked here. Callers must
    /// inspect them, and whether data is null, themselves.
    /// </summary>
    public int code;
    public string message;
    public ClientBootstrapData data;
}

/// <summary>
/// 客户端启动快照业务数据。
/// </summary>
[Serializable]
public class ClientBootstrapData
{
    public string configVersion;
    public long serverTime;
    public string phoneBinding;
    /// <summary>
    /// Nullable, so a snapshot that omits the key stays null and can be told apart from an explicit
    /// false.
    /// </summary>
    public bool? ttsEnabled;
    public ClientBootstrapPetBehaviorData petBehavior;
    public ClientBootstrapWalletData wallet;
    public ClientBootstrapStaminaData stamina;
    public ClientBootstrapMonthlyCardData monthlyCard;
    public ActiveBenefitDto[] activeBenefits;
    public ClientBootstrapTravelRewardNoticeData travelRewardNotices;
    public ClientBootstrapTravelPendingEventsData travelPendingEvents;
    public ClientBootstrapTravelEquipmentStatusData travelEquipmentStatus;
    public NewsSocketNewsData news;
    public NewsSocketStockData stock;
}

/// <summary>
/// 客户端启动快照中的钱包数据。
/// </summary>
[Serializable]
public class ClientBootstrapWalletData
{
    public long seq;
    public WalletCurrencyBalanceDto[] balances;
}

/// <summary>
/// 客户端启动快照中的体力汇总数据。
/// </summary>
[Serializable]
public class ClientBootstrapStaminaData
{
    public long naturalBalance;
    public long monthlyBalance;
    public long paidBalance;
    /// <summary>
    /// The totals are taken from the server as given; this code does not add the three balances or
    /// compare them with the cap.
    /// </summary>
    public long totalBalance;
    public long totalBalanceCap;
    public bool paidSpendEnabled;
    public bool lowStamina;
    public long version;
}

/// <summary>
/// 客户端启动快照中的签到卡数据。
/// </summary>
[Serializable]
public class ClientBootstrapMonthlyCardData
{
    public bool active;
    public bool claimableToday;
    public bool claimedToday;
    public int remainingDays;
    public string planId;
    public string displayName;
    public long dailyStamina;
    public long dailyGold;
    public RemoteImageAsset icon;
}

/// <summary>
/// 客户端启动快照中的角色宏观行为状态。
/// </summary>
[Serializable]
public class ClientBootstrapPetBehaviorData
{
    /// <summary>
    /// 角色编码。
    /// </summary>
    public string characterCode;

    /// <summary>
    /// 当前宏观行为状态。
    /// </summary>
    public string state;

    /// <summary>
    /// 状态更新时间，毫秒。
    /// </summary>
    public long updatedAt;
}

/// <summary>
/// 客户端启动快照中的拾邻未展示奖励提示。
/// </summary>
[Serializable]
public class ClientBootstrapTravelRewardNoticeData
{
    public bool hasUnshownRewards;
}

/// <summary>
/// 客户端启动快照中的拾邻未展示事件弹窗数据。
/// </summary>
[Serializable]
public class ClientBootstrapTravelPendingEventsData
{
    public bool hasPendingEvents;
    public string runId;
    public TravelEventSocketEventDto[] events;
}

/// <summary>
/// 客户端启动快照中的拾邻装备槽数据。
/// </summary>
[Serializable]
public class ClientBootstrapTravelEquipmentStatusData
{
    public ClientBootstrapTravelEquipmentSlotData[] slots;
}

/// <summary>
/// 客户端启动快照中的单个装备槽数据。
/// </summary>
[Serializable]
public class ClientBootstrapTravelEquipmentSlotData
{
    public string slot;
    public string slotType;
    public string itemId;
}
