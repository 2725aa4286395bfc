/*
 * Connects the Steam platform utility to SteamModel and coordinates a payment window handoff with
 * PetWindowSystem. State reaches the model through InitializeOnLaunch and RefreshLocalPlayerInfo,
 * while overlay and payment callbacks from the utility are re-sent as architecture events. A
 * payment follows a fixed order: PreparePaymentOverlay takes a ticket and begins the handoff,
 * WaitForPaymentWindow calls ready once the native window state reaches 2, and the caller then
 * reports back through CompletePaymentOverlayRequest. Tick must run every frame to pump callbacks
 * and to release a handoff whose deadline passed with no overlay shown. Overlay close, session
 * change, token expiry and Shutdown also release it.
 */
using System.Collections;
using Miss;
using QFramework;
using ObviTro.NativeWindows;
using UnityEngine;

/// <summary>
/// Steam 支付授权结果。
/// </summary>
public class SteamPaymentAuthorizationResult
{
    public string AppId;
    public string OrderId;
    public bool Authorized;
}

/// <summary>
/// Steam 门面系统。覆盖层启用时，先声明独立支付窗口意图，再等待
/// Unity 显式处理窗口变更。
/// </summary>
public class SteamFacadeSystem : AbstractSystem
{
    private SteamModel mSteamModel;
    private ISteamPlatformService mSteamPlatformService;
    /// <summary>
    /// This counter only grows, so each preparation gets a distinct ticket, starting at 1.
    /// </summary>
    private int mPaymentHandoffSequence;
    /// <summary>
    /// This is the ticket of the active handoff, with 0 meaning none. Waits and completions that
    /// carry any other ticket are ignored.
    /// </summary>
    private int mPaymentHandoffTicket;
    private bool mOverlayActive;
    /// <summary>
    /// This is the real-time limit for the overlay to appear. It is set 60 s from preparation and
    /// replaced by 15 s from completion when an overlay is expected.
    /// </summary>
    private double mOverlayDeadline;
    private IUnRegister mSessionRegistration;
    private IUnRegister mExpiredRegistration;

    protected override void OnInit()
    {
        mSteamModel = this.GetModel<SteamModel>();
        mSteamPlatformService = this.GetUtility<ISteamPlatformService>();

        // If the model or utility is missing, the system is left without listeners; the null
        // checks in later calls cover this case.
        if (mSteamModel == null)
        {
            LogUtilits.LogError("[Steam] SteamModel is not registered.");
            return;
        }

        if (mSteamPlatformService == null)
        {
            LogUtilits.LogError("[Steam] ISteamPlatformService is not registered.");
            return;
        }

        mSteamModel.IsPlatformSupported.Value = mSteamPlatformService.IsPlatformSupported;
        mSteamPlatformService.PaymentAuthorizationReceived += OnPaymentAuthorizationReceived;
        mSteamPlatformService.OverlayActiveChanged += OnOverlayActiveChanged;
        mSessionRegistration = this.RegisterEvent<AccountSessionChangedEvent>(
            _ => CancelPaymentPreparation());
        mExpiredRegistration = this.RegisterEvent<AccountTokenExpiredEvent>(
            _ => CancelPaymentPreparation());
    }

    protected override void OnDeinit()
    {
        mSessionRegistration?.UnRegister();
        mExpiredRegistration?.UnRegister();
        ReleasePaymentHandoff();
        if (mSteamPlatformService != null)
        {
            mSteamPlatformService.PaymentAuthorizationReceived -= OnPaymentAuthorizationReceived;
            mSteamPlatformService.OverlayActiveChanged -= OnOverlayActiveChanged;
            // This is called after unsubscribing, so PetWindowSystem and event listeners still
            // receive a final inactive state.
            OnOverlayActiveChanged(false);
        }
    }

    /// <summary>
    /// 在 MainScene 启动时初始化 Steam。
    /// </summary>
    public bool InitializeOnLaunch()
    {
        if (mSteamModel == null || mSteamPlatformService == null)
        {
            return false;
        }

        // The model is reset first, so a failed start keeps no player data from an earlier run.
        mSteamModel.ResetRuntime();
        mSteamModel.IsPlatformSupported.Value = mSteamPlatformService.IsPlatformSupported;

        if (!mSteamPlatformService.TryInitialize(out var errorMessage))
        {
            mSteamModel.IsInitialized.Value = false;
            mSteamModel.IsSteamRunning.Value = false;
            mSteamModel.LastError.Value = errorMessage;
            return false;
        }

        mSteamModel.IsInitialized.Value = true;
        mSteamModel.IsSteamRunning.Value = true;
        mSteamModel.LastError.Value = string.Empty;
        RefreshLocalPlayerInfo();
        return true;
    }

    public bool IsSteamRequiredForLaunch()
    {
        return mSteamPlatformService != null && mSteamPlatformService.RequireSteam;
    }

    /// <summary>
    /// 由 MainScene 主循环驱动 Steam 回调。
    /// </summary>
    public void Tick()
    {
        mSteamPlatformService?.TickCallbacks();
        // Only a pending handoff with no overlay open can time out here.
        if (mPaymentHandoffTicket != 0 &&
            !mOverlayActive &&
            Time.realtimeSinceStartupAsDouble >= mOverlayDeadline)
        {
            ReleasePaymentHandoff();
            // 覆盖层未就绪不是订单失败；窗口回到原宠物后，调用方可查询原订单。
            this.SendEvent(new SteamPaymentOverlayUnavailableEvent());
        }
    }

    /// <summary>
    /// 启用覆盖层时先请求独立支付窗口；成功后才发起服务器下单。
    /// </summary>
    public void PreparePaymentOverlay(System.Action<int> ready, System.Action<string> failure)
    {
        // Only one handoff runs at a time. A pending ticket or an open overlay rejects the request
        // before any window change.
        if (mPaymentHandoffTicket != 0 || mOverlayActive)
        {
            failure?.Invoke("Steam 支付窗口正在使用中，请先完成或关闭当前支付。");
            return;
        }

        if (mSteamPlatformService == null || !mSteamPlatformService.IsOverlayEnabled)
        {
            failure?.Invoke("Steam 覆盖层尚不可用，请确认已启用覆盖层并从 Steam 启动游戏后重试。");
            return;
        }

        // The ticket and the 60 s deadline are set before BeginSteamPaymentHandoff. That way, if
        // it throws, ReleasePaymentHandoff, which returns early without a ticket, can undo it.
        var ticket = ++mPaymentHandoffSequence;
        mPaymentHandoffTicket = ticket;
        mOverlayDeadline = Time.realtimeSinceStartupAsDouble + 60d;

        try
        {
            this.GetSystem<PetWindowSystem>().BeginSteamPaymentHandoff();
        }
        catch (System.Exception exception)
        {
            ReleasePaymentHandoff();
            Debug.LogException(exception);
            failure?.Invoke("支付窗口准备失败，请重新启动游戏后重试。");
            return;
        }

        AIRuntimeDriver.Instance.Run(WaitForPaymentWindow(ticket, ready, failure));
    }

    private IEnumerator WaitForPaymentWindow(
        int ticket,
        System.Action<int> ready,
        System.Action<string> failure)
    {
        // The window gets at least one frame and up to 2 s to leave state 1.
        var deadline = Time.realtimeSinceStartupAsDouble + 2d;
        yield return null;
        while (ticket == mPaymentHandoffTicket
            && NativeCameraWindow.SteamPaymentState == 1
            && Time.realtimeSinceStartupAsDouble < deadline)
        {
            yield return null;
        }

        // A changed ticket means the handoff was released or replaced while waiting, so this wait
        // ends without touching it.
        if (ticket != mPaymentHandoffTicket)
        {
            failure?.Invoke("支付准备已结束，请查询原订单后重试。");
            yield break;
        }

        // Any state other than 2, including one left by the 2 s timeout, releases the handoff
        // before ready is ever called.
        if (NativeCameraWindow.SteamPaymentState != 2)
        {
            ReleasePaymentHandoff();
            failure?.Invoke("未能激活支付窗口，请回到游戏后重试；本次尚未发送下单请求。");
            yield break;
        }

        try
        {
            ready(ticket);
        }
        catch (System.Exception exception)
        {
            // 异常可能发生在 HTTP 请求提交之后，不能立即收回窗口。
            CompletePaymentOverlayRequest(ticket, false);
            Debug.LogException(exception);
            failure?.Invoke("支付请求未能正常完成，请先查询原订单状态。");
        }
    }

    /// <summary>
    /// Zero or stale tickets are ignored. If the overlay is already open, its close event releases
    /// the handoff instead. Example: a completion at t=20 s with expectsOverlay true moves the
    /// deadline to 35 s, and Tick then releases the handoff if no overlay has appeared.
    /// </summary>
    public void CompletePaymentOverlayRequest(int ticket, bool expectsOverlay)
    {
        if (ticket == 0 || ticket != mPaymentHandoffTicket)
        {
            return;
        }

        if (mOverlayActive)
        {
            return;
        }

        if (!expectsOverlay)
        {
            ReleasePaymentHandoff();
            return;
        }

        // 授权请求已返回，覆盖层会由 Steam 异步接管。到期后若仍没收到
        // 覆盖层事件，MainScene 会回收窗口；支付结果仍保持未知，待查询原订单。
        mOverlayDeadline = Time.realtimeSinceStartupAsDouble + 15d;
    }

    private void CancelPaymentPreparation()
    {
        if (!mOverlayActive)
        {
            ReleasePaymentHandoff();
        }
    }

    /// <summary>
    /// The ticket is cleared before PetWindowSystem is called. A throwing EndSteamPaymentHandoff
    /// therefore cannot leave the handoff marked active, and a repeated call does nothing.
    /// </summary>
    private void ReleasePaymentHandoff()
    {
        if (mPaymentHandoffTicket == 0)
        {
            return;
        }

        mPaymentHandoffTicket = 0;
        try
        {
            this.GetSystem<PetWindowSystem>().EndSteamPaymentHandoff();
        }
        catch (System.Exception exception)
        {
            // System 清理顺序不应阻塞其余 System 清理。
            Debug.LogException(exception);
        }
    }

    public void Shutdown()
    {
        mSteamPlatformService?.Shutdown();
        ReleasePaymentHandoff();
    }

    /// <summary>
    /// Closing the overlay ends any pending handoff before PetWindowSystem receives the new state.
    /// </summary>
    private void OnOverlayActiveChanged(bool active)
    {
        mOverlayActive = active;
        if (!active)
        {
            ReleasePaymentHandoff();
        }

        this.GetSystem<PetWindowSystem>().SetSteamOverlayActive(active);
        this.SendEvent(new SteamOverlayChangedEvent
        {
            Active = active
        });
    }

    /// <summary>
    /// 刷新本地玩家展示信息。
    /// </summary>
    public bool RefreshLocalPlayerInfo()
    {
        if (mSteamPlatformService == null || mSteamModel == null)
        {
            return false;
        }

        // On failure, the cached player data is cleared and the error is recorded, so the model
        // keeps no earlier player info.
        if (!mSteamPlatformService.TryGetLocalPlayerInfo(out var playerInfo, out var errorMessage))
        {
            mSteamModel.ClearPlayerInfo();
            mSteamModel.LastError.Value = errorMessage;
            return false;
        }

        mSteamModel.ApplyPlayerInfo(playerInfo);
        mSteamModel.LastError.Value = string.Empty;
        return true;
    }

    /// <summary>
    /// Succeeds only when the model flags the info as ready and the cached object is valid.
    /// </summary>
    public bool TryGetCachedLocalPlayerInfo(out SteamPlayerInfo playerInfo)
    {
        playerInfo = null;
        if (mSteamModel == null || !mSteamModel.IsPlayerInfoReady.Value)
        {
            return false;
        }

        playerInfo = mSteamModel.CachedPlayerInfo;
        return playerInfo != null && playerInfo.IsValid;
    }

    /// <summary>
    /// 支付授权结果只作为入口动作结束的提示，不能被当作履约真相。
    /// </summary>
    private void OnPaymentAuthorizationReceived(SteamPaymentAuthorizationResult result)
    {
        // Null results are dropped; otherwise the fields are copied into the event unchanged.
        if (result == null)
        {
            return;
        }

        this.SendEvent(new SteamPaymentAuthorizationReceivedEvent
        {
            AppId = result.AppId,
            OrderId = result.OrderId,
            Authorized = result.Authorized
        });
    }
}
