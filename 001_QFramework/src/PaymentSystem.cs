/*
 * Runs the client payment flow. At init it picks the runtime channel and default method. Methods
 * are then loaded and orders created through a provider chosen by channel and method, or through
 * the mock provider when that is turned on. Each backend order update is copied into PaymentModel
 * and raised as events. The order's status controls polling: a non-terminal order gets a coroutine
 * on AIRuntimeDriver that queries it every 2 seconds for up to 90 seconds, and a terminal order
 * stops it. Two version counters drop stale async work, one for payment flows and one for each
 * order's poll. An abandoned order moves to a detached set, so its later polls only raise outcome
 * events and leave the current order alone.
 */
using System;
using System.Collections.Generic;
using QFramework;
using UnityEngine;

public class PaymentSystem : AbstractSystem
{
    /// <summary>
    /// Rebuilt on every TryPrepareApi. ResolveProvider returns the first match, so the order of
    /// registration decides which provider wins.
    /// </summary>
    private readonly List<IPaymentProvider> mProviders = new List<IPaymentProvider>();
    /// <summary>
    /// Maps an order id (case-insensitive) to the version of its running poll. Having an entry is
    /// what keeps that coroutine going, and removing it ends the coroutine at its next check.
    /// </summary>
    private readonly Dictionary<string, int> mPollingVersions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private const float OrderPollingIntervalSeconds = 2f;
    private const float OrderPollingMaxSeconds = 90f;
    private const int OrderPollingMaxContinuousErrors = 3;
    /// <summary>
    /// Orders the user has abandoned that are still polled in the background. Their results skip
    /// the model's current order.
    /// </summary>
    private readonly HashSet<string> mDetachedPollingOrderIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private PaymentModel mPaymentModel;
    private PaymentApi mPaymentApi;
    private IUnRegister mSteamPaymentUnRegister;
    private IUnRegister mPaymentOrderChangedUnRegister;
    private MockPaymentProvider mMockPaymentProvider;

    private bool mUseMockPaymentProvider;
    /// <summary>
    /// Only ever goes up, so a restarted poll gets a fresh version. If order A polls as version 3
    /// and is stopped and started again, it becomes 4, and the old coroutine fails its check and
    /// exits.
    /// </summary>
    private int mPollingVersionSeed;
    /// <summary>
    /// BeginPayment captures this counter and AbandonCurrentPayment increments it. Callbacks whose
    /// captured value no longer matches are ignored.
    /// </summary>
    private int mPaymentFlowVersion;

    /// <summary>
    /// The mock provider is created once here. RefreshApiWithCurrentConfig clears only mProviders,
    /// so the mock survives every refresh.
    /// </summary>
    protected override void OnInit()
    {
        AIRuntimeDriver.CreateIfNeeded();
        mPaymentModel = this.GetModel<PaymentModel>();

        string runtimeChannel = ResolveRuntimeChannel();
        mPaymentModel.RuntimeChannel.Value = runtimeChannel;
        mPaymentModel.SelectedMethod.Value = ResolveDefaultMethodForRuntimeChannel(runtimeChannel);

        IArchitecture architecture = this.GetArchitecture();
        mMockPaymentProvider = new MockPaymentProvider(architecture);
        mSteamPaymentUnRegister = architecture.RegisterEvent<SteamPaymentAuthorizationReceivedEvent>(OnSteamPaymentAuthorizationReceived);
        // Any PaymentOrderChangedEvent starts or stops polling, including the ones
        // ApplyOrderFromBackend sends. The duplicate start is harmless because StartPollingOrder
        // ignores ids that are already polled.
        mPaymentOrderChangedUnRegister = architecture.RegisterEvent<PaymentOrderChangedEvent>(OnPaymentOrderChangedForPolling);
    }

    protected override void OnDeinit()
    {
        mSteamPaymentUnRegister?.UnRegister();
        mSteamPaymentUnRegister = null;
        mPaymentOrderChangedUnRegister?.UnRegister();
        mPaymentOrderChangedUnRegister = null;
        // With the version entries cleared, every running poll exits at its next version check
        // without raising the timed-out event.
        mPollingVersions.Clear();
        mDetachedPollingOrderIds.Clear();
    }

    public string GetRuntimeChannel()
    {
        return mPaymentModel.RuntimeChannel.Value;
    }

    public void EnableMockPaymentForDevelopment(bool enabled, bool autoGrant = true)
    {
        // The flag only changes which provider ResolveProvider returns for later calls. The mock
        // is null before OnInit, so auto-grant is set only after init.
        mUseMockPaymentProvider = enabled;
        mMockPaymentProvider?.SetAutoGrant(autoGrant);
    }

    public void SetRuntimeChannel(string channel)
    {
        if (string.IsNullOrWhiteSpace(channel))
        {
            return;
        }

        // This does not change SelectedMethod, which keeps the value chosen for the previous
        // channel.
        mPaymentModel.RuntimeChannel.Value = channel;
    }

    public void LoadPaymentMethods(Action<PaymentMethodDto[]> onSuccess, Action<string> onError)
    {
        if (!TryPrepareApi(out string setupError))
        {
            onError?.Invoke(setupError);
            return;
        }

        // The channel is read before the request. The Steam fallback and the event therefore use
        // the channel at call time, even if it changes while the request is in flight.
        string channel = mPaymentModel.RuntimeChannel.Value;
        mPaymentApi.GetMethods(AIRuntimeDriver.Instance, channel, response =>
        {
            // A null response passes code -1 and a null message. If that counts as a failure, the
            // generic error text from IsBusinessSuccess is used.
            if (!IsBusinessSuccess(response?.code ?? -1, response?.message, out string error))
            {
                onError?.Invoke(error);
                return;
            }

            PaymentMethodDto[] methods = response?.data?.methods ?? Array.Empty<PaymentMethodDto>();
            // An empty method list on the Steam channel is replaced by one built-in steam_wallet
            // entry, so that method can still be selected.
            if (methods.Length == 0 && string.Equals(channel, "steam", StringComparison.OrdinalIgnoreCase))
            {
                methods = new[]
                {
                    new PaymentMethodDto
                    {
                        channel = "steam",
                        method = "steam_wallet",
                        displayName = "Steam 钱包",
                        actionType = "steam_overlay",
                        enabled = true,
                    },
                };
            }

            mPaymentModel.SetAvailableMethods(methods);
            // The first enabled method with a non-blank name becomes the selection. If none
            // qualifies, the previous selection stays.
            SelectDefaultMethod(methods);
            this.SendEvent(new PaymentMethodsUpdatedEvent
            {
                Channel = channel,
                Methods = methods,
            });
            onSuccess?.Invoke(methods);
        }, error =>
        {
            // Transport errors are stored in LastError before the caller is told.
            mPaymentModel.LastError.Value = error;
            onError?.Invoke(error);
        });
    }

    public void BeginPayment(PaymentCreateContext context, Action<PaymentBeginResult> onSuccess, Action<string> onError)
    {
        if (!TryPrepareApi(out string setupError))
        {
            onError?.Invoke(setupError);
            return;
        }

        if (context == null)
        {
            onError?.Invoke("支付上下文不能为空");
            return;
        }

        if (string.IsNullOrWhiteSpace(context.SkuId))
        {
            onError?.Invoke("充值档位不能为空");
            return;
        }

        if (context.Quantity <= 0)
        {
            onError?.Invoke("充值数量必须大于 0");
            return;
        }

        // This only blocks while an order exists. If a second call comes in before the first has
        // produced an order, it passes, and its new flow version then makes the first call's
        // callbacks be ignored.
        if (mPaymentModel.IsPaying.Value && mPaymentModel.CurrentOrder != null)
        {
            onError?.Invoke("当前已有支付订单进行中，请稍后再试。");
            return;
        }

        // The caller's context object is filled in place: a blank channel takes the runtime
        // channel, a blank method takes ResolveDefaultMethod, and a blank request id is generated.
        context.Channel = string.IsNullOrWhiteSpace(context.Channel) ? mPaymentModel.RuntimeChannel.Value : context.Channel;
        context.Method = string.IsNullOrWhiteSpace(context.Method) ? ResolveDefaultMethod() : context.Method;
        context.ClientRequestId = string.IsNullOrWhiteSpace(context.ClientRequestId) ? CreateClientRequestId(context) : context.ClientRequestId;

        IPaymentProvider provider = ResolveProvider(context.Channel, context.Method);
        if (provider == null)
        {
            onError?.Invoke($"当前渠道暂不支持支付方式: channel={context.Channel}, method={context.Method}");
            return;
        }

        mPaymentModel.IsPaying.Value = true;
        mPaymentModel.LastError.Value = string.Empty;
        mPaymentModel.SelectedMethod.Value = context.Method;

        // Captured by both callbacks so that results arriving after an abandon or a newer payment
        // are dropped.
        int paymentFlowVersion = ++mPaymentFlowVersion;

        provider.BeginPayment(context, result =>
        {
            if (!IsPaymentFlowVersionValid(paymentFlowVersion))
            {
                return;
            }

            // An order created with Failed status gets its message filled in and is applied, and
            // neither callback runs. Listeners learn of the failure from the PaymentFailedEvent
            // that ApplyOrderFromBackend raises for Failed.
            if (TryGetCreatePaymentFailureError(result?.Order, out string createOrderFailedError))
            {
                if (string.IsNullOrWhiteSpace(result.Order.message))
                {
                    result.Order.message = createOrderFailedError;
                }
                mPaymentModel.LastError.Value = createOrderFailedError;
                ApplyOrderFromBackend(result.Order, "begin_payment");
                return;
            }

            // A null result or order clears the current order and still calls onSuccess, with the
            // null result.
            ApplyOrderFromBackend(result?.Order, "begin_payment");
            // The user is asked to act only on orders that are still open. A terminal order has
            // already raised its outcome event in ApplyOrderFromBackend.
            if (result?.Order != null && !PaymentOrderStatusDefine.IsTerminal(result.Order.status))
            {
                this.SendEvent(new PaymentWaitingUserActionEvent
                {
                       Order = result.Order,
                    ActionType = result.ActionType,
                    ActionPayload = result.ActionPayload,
                });
            }
            onSuccess?.Invoke(result);
        }, error =>
        {
            if (!IsPaymentFlowVersionValid(paymentFlowVersion))
            {
                return;
            }

            // On provider failure IsPaying is reset. The failure event carries whatever order is
            // current, which may be null.
            mPaymentModel.IsPaying.Value = false;
            mPaymentModel.LastError.Value = error;
            this.SendEvent(new PaymentFailedEvent
            {
                Order = mPaymentModel.CurrentOrder,
                Error = error,
            });
            onError?.Invoke(error);
        });
    }

    /// <summary>
    /// 放弃当前本地展示中的支付订单，让用户可以重新发起支付。
    /// 仅清理客户端当前订单状态；已发起的订单仍由后端订单查询和超时策略收口。
    /// </summary>
    public void AbandonCurrentPayment()
    {
        // Incrementing first invalidates any BeginPayment callbacks still in flight before the
        // order is detached.
        ++mPaymentFlowVersion;

        string orderId = mPaymentModel.CurrentOrder != null ? mPaymentModel.CurrentOrder.orderId : string.Empty;
        if (!string.IsNullOrWhiteSpace(orderId))
        {
            mDetachedPollingOrderIds.Add(orderId);
            // If a poll is already running for this id, no new one starts. The existing poll sees
            // the detached membership on its next result.
            StartPollingOrder(orderId);
        }

        mPaymentModel.ApplyCurrentOrder(null);
        mPaymentModel.LastError.Value = string.Empty;
        // OnPaymentOrderChangedForPolling ignores this null-order event, so the detached poll
        // keeps running.
        this.SendEvent(new PaymentOrderChangedEvent
        {
            Order = null,
            Source = "abandon_payment",
        });
    }

    public void QueryOrder(string orderId, Action<PaymentOrderDto> onSuccess, Action<string> onError)
    {
        if (!TryPrepareApi(out string setupError))
        {
            onError?.Invoke(setupError);
            return;
        }

        if (string.IsNullOrWhiteSpace(orderId))
        {
            onError?.Invoke("订单 ID 不能为空");
            return;
        }

        mPaymentApi.QueryOrder(AIRuntimeDriver.Instance, orderId, response =>
        {
            if (!IsBusinessSuccess(response?.code ?? -1, response?.message, out string error))
            {
                onError?.Invoke(error);
                return;
            }

            // The result goes through the same detached or current split as polling, so querying
            // an abandoned order never puts it back as the current one.
            if (IsDetachedPollingOrder(orderId))
            {
                ApplyDetachedOrderFromBackend(response.data);
            }
            else
            {
                ApplyOrderFromBackend(response.data, "query_order");
            }
            onSuccess?.Invoke(response.data);
        }, onError);
    }

    public void StartPollingOrder(string orderId)
    {
        if (string.IsNullOrWhiteSpace(orderId))
        {
            return;
        }

        // There is at most one poll per order id at a time, and ids are compared without case.
        if (mPollingVersions.ContainsKey(orderId))
        {
            return;
        }

        int version = ++mPollingVersionSeed;
        mPollingVersions[orderId] = version;
        AIRuntimeDriver.Instance.Run(PollOrderRoutine(orderId, version));
    }

    public void StopPollingOrder(string orderId)
    {
        if (string.IsNullOrWhiteSpace(orderId))
        {
            return;
        }

        // The running coroutine exits at its next version check and raises no timed-out event. The
        // id stays in the detached set if it was there.
        mPollingVersions.Remove(orderId);
    }

    public void CancelOrder(string orderId, Action onSuccess, Action<string> onError)
    {
        if (!TryPrepareApi(out string setupError))
        {
            onError?.Invoke(setupError);
            return;
        }

        // The provider comes from the current order's channel and method, or from the runtime
        // channel and selected method, even when orderId names a different order.
        PaymentOrderDto current = mPaymentModel.CurrentOrder;
        string channel = current != null ? current.channel : mPaymentModel.RuntimeChannel.Value;
        string method = current != null ? current.method : mPaymentModel.SelectedMethod.Value;
        IPaymentProvider provider = ResolveProvider(channel, method);

        if (provider == null)
        {
            onError?.Invoke("当前订单没有可用的取消支付 Provider。");
            return;
        }

        provider.CancelPayment(orderId, () =>
        {
            PaymentOrderDto currentOrder = mPaymentModel.CurrentOrder;
            // This is read again after the provider succeeds. A missing, different or still-open
            // current order makes the local cancelled order become current. If this order is
            // already terminal, only its poll is stopped.
            if (currentOrder == null ||
                !string.Equals(currentOrder.orderId, orderId, StringComparison.OrdinalIgnoreCase) ||
                !PaymentOrderStatusDefine.IsTerminal(currentOrder.status))
            {
                // CreateLocalCancelledOrder writes into the captured current object when it is
                // this order, so that DTO is changed in place.
                ApplyOrderFromBackend(CreateLocalCancelledOrder(orderId,
                    current != null && string.Equals(current.orderId, orderId, StringComparison.OrdinalIgnoreCase) ? current : null), "cancel_order");
            }
            else
            {
                StopPollingOrder(orderId);
            }

            onSuccess?.Invoke();
        }, onError);
    }

    public void RecoverPendingOrders(Action<PaymentOrderDto[]> onSuccess, Action<string> onError)
    {
        if (!TryPrepareApi(out string setupError))
        {
            onError?.Invoke(setupError);
            return;
        }

        mPaymentApi.GetPendingOrders(AIRuntimeDriver.Instance, response =>
        {
            if (!IsBusinessSuccess(response?.code ?? -1, response?.message, out string error))
            {
                onError?.Invoke(error);
                return;
            }

            PaymentOrderDto[] orders = response?.data?.orders ?? Array.Empty<PaymentOrderDto>();
            mPaymentModel.SetPendingOrders(orders);

            // The first order becomes current whatever its status. Polls start directly for every
            // non-null, non-terminal order, because no order-changed event is sent here.
            if (orders.Length > 0)
            {
                mPaymentModel.ApplyCurrentOrder(orders[0]);
                for (int i = 0; i < orders.Length; i++)
                {
                    if (orders[i] != null && !PaymentOrderStatusDefine.IsTerminal(orders[i].status))
                    {
                        StartPollingOrder(orders[i].orderId);
                    }
                }
            }

            this.SendEvent(new PaymentPendingOrdersRecoveredEvent
            {
                Orders = orders,
            });
            onSuccess?.Invoke(orders);
        }, onError);
    }

    private void RegisterProvider(IPaymentProvider provider)
    {
        if (provider == null)
        {
            return;
        }

        mProviders.Add(provider);
    }

    /// <summary>
    /// Runs on every request, so config changes apply and polls, which read mPaymentApi on each
    /// query, use the newest instance.
    /// </summary>
    private void RefreshApiWithCurrentConfig()
    {
        mPaymentApi = CreateApiWithCurrentConfig();
        mProviders.Clear();
        IArchitecture architecture = this.GetArchitecture();
        RegisterProvider(new SteamPaymentProvider(architecture, mPaymentApi));
        RegisterProvider(new OfficialWebPaymentProvider(mPaymentApi, this.GetModel<AIBackendConfigModel>()?.Http));
        RegisterProvider(new UnsupportedPaymentProvider());
    }

    private bool TryPrepareApi(out string error)
    {
        AIBackendConfigModel configModel = this.GetModel<AIBackendConfigModel>();
        // A missing or unfinished config stops every request method before any network call.
        if (configModel == null || !configModel.IsLoadFinish)
        {
            error = "支付配置尚未加载完成，请稍后再试";
            return false;
        }

        RefreshApiWithCurrentConfig();
        error = string.Empty;
        return true;
    }

    private IPaymentProvider ResolveProvider(string channel, string method)
    {
        // When turned on, the mock is chosen for any method it supports, whatever the channel.
        if (mUseMockPaymentProvider && mMockPaymentProvider != null && mMockPaymentProvider.Supports(method))
        {
            return mMockPaymentProvider;
        }

        for (int i = 0; i < mProviders.Count; i++)
        {
            IPaymentProvider provider = mProviders[i];
            if (provider == null)
            {
                continue;
            }

            // Channels are matched without case. A null channel matches no provider that has a
            // channel.
            if (string.Equals(provider.Channel, channel, StringComparison.OrdinalIgnoreCase) && provider.Supports(method))
            {
                return provider;
            }
        }

        return null;
    }

    private void OnSteamPaymentAuthorizationReceived(SteamPaymentAuthorizationReceivedEvent e)
    {
        // CreditsSystem handles the authorization first. Only one it declines reaches the payment
        // provider.
        if (this.GetSystem<CreditsSystem>().TryHandleSteamAuthorization(e))
        {
            return;
        }

        // This goes through ResolveProvider, so with the mock on and supporting steam_wallet, the
        // mock receives the callback.
        IPaymentProvider provider = ResolveProvider("steam", "steam_wallet");
        provider?.HandleCallback(new PaymentProviderCallback
        {
            Provider = "steam",
            AppId = e.AppId,
            OrderId = e.OrderId,
            Authorized = e.Authorized,
        });
    }

    private void OnPaymentOrderChangedForPolling(PaymentOrderChangedEvent e)
    {
        if (e.Order == null || string.IsNullOrWhiteSpace(e.Order.orderId))
        {
            return;
        }

        if (PaymentOrderStatusDefine.IsTerminal(e.Order.status))
        {
            StopPollingOrder(e.Order.orderId);
        }
        else
        {
            StartPollingOrder(e.Order.orderId);
        }
    }

    /// <summary>
    /// The steps run in a fixed order: store as current, announce the change, start or stop
    /// polling, then raise at most one outcome event. A null order still clears the current order
    /// and announces it.
    /// </summary>
    private void ApplyOrderFromBackend(PaymentOrderDto order, string source)
    {
        mPaymentModel.ApplyCurrentOrder(order);
        this.SendEvent(new PaymentOrderChangedEvent
        {
            Order = order,
            Source = source,
        });

        if (order == null)
        {
            return;
        }

        if (PaymentOrderStatusDefine.IsTerminal(order.status))
        {
            StopPollingOrder(order.orderId);
        }
        else
        {
            StartPollingOrder(order.orderId);
        }

        // Statuses are checked in order: success, then Cancelled, then Failed, each compared
        // without case. Any other terminal status raises no outcome event.
        if (PaymentOrderStatusDefine.IsSuccess(order.status))
        {
            this.SendEvent(new PaymentSucceededEvent
            {
                Order = order,
            });
        }
        else if (string.Equals(order.status, "Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            this.SendEvent(new PaymentCancelledEvent
            {
                Order = order,
                Reason = order.message,
            });
        }
        else if (string.Equals(order.status, "Failed", StringComparison.OrdinalIgnoreCase))
        {
            this.SendEvent(new PaymentFailedEvent
            {
                Order = order,
                Error = order.message,
            });
        }
    }

    /// <summary>
    /// 已放弃当前订单后的后台轮询。页面当前订单保持 null，避免迟到的 createPayment/queryOrder 响应把用户拉回原页面。
    /// </summary>
    private void ApplyDetachedOrderFromBackend(PaymentOrderDto order)
    {
        if (order == null)
        {
            return;
        }

        // A non-terminal result is ignored so the background poll keeps going.
        if (!PaymentOrderStatusDefine.IsTerminal(order.status))
        {
            return;
        }

        // A terminal result ends both the poll and the detached membership before the outcome
        // event is raised.
        StopPollingOrder(order.orderId);
        mDetachedPollingOrderIds.Remove(order.orderId);

        if (PaymentOrderStatusDefine.IsSuccess(order.status))
        {
            this.SendEvent(new PaymentSucceededEvent
            {
                Order = order,
            });
        }
        else if (string.Equals(order.status, "Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            this.SendEvent(new PaymentCancelledEvent
            {
                Order = order,
                Reason = order.message,
            });
        }
        else if (string.Equals(order.status, "Failed", StringComparison.OrdinalIgnoreCase))
        {
            this.SendEvent(new PaymentFailedEvent
            {
                Order = order,
                Error = order.message,
            });
        }
    }

    private static PaymentOrderDto CreateLocalCancelledOrder(string orderId, PaymentOrderDto current)
    {
        // A given DTO is changed in place, keeping its own id and message when they are set. With
        // a fresh DTO and id "A", the result is order A, status Cancelled, with the default
        // message.
        PaymentOrderDto order = current ?? new PaymentOrderDto();
        order.orderId = string.IsNullOrWhiteSpace(order.orderId) ? orderId : order.orderId;
        order.status = "Cancelled";
        order.message = string.IsNullOrWhiteSpace(order.message) ? "payment cancelled by client" : order.message;
        // The timestamp is UTC, in a sortable year-first format without a zone.
        order.updatedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        return order;
    }

    private bool IsDetachedPollingOrder(string orderId)
    {
        return !string.IsNullOrWhiteSpace(orderId) && mDetachedPollingOrderIds.Contains(orderId);
    }

    private System.Collections.IEnumerator PollOrderRoutine(string orderId, int version)
    {
        // elapsed counts only the fixed waits, not time spent waiting for replies. That allows at
        // most 45 queries: elapsed goes 2, 4 … 90, and the loop ends once it reaches 90.
        float elapsed = 0f;
        int continuousErrors = 0;
        PaymentOrderDto lastOrder = null;

        // Both the version check and the time budget are tested before each wait, so a poll
        // stopped during a wait exits right after it.
        while (IsPollingVersionValid(orderId, version) && elapsed < OrderPollingMaxSeconds)
        {
            yield return new WaitForSeconds(OrderPollingIntervalSeconds);
            elapsed += OrderPollingIntervalSeconds;

            if (!IsPollingVersionValid(orderId, version))
            {
                yield break;
            }

            bool requestDone = false;
            PaymentOrderDto polledOrder = null;
            string requestError = null;

            mPaymentApi.QueryOrder(AIRuntimeDriver.Instance, orderId, response =>
            {
                requestDone = true;
                if (!IsBusinessSuccess(response?.code ?? -1, response?.message, out string error))
                {
                    requestError = error;
                    return;
                }

                polledOrder = response.data;
            }, error =>
            {
                requestDone = true;
                requestError = error;
            });

            float waitSeconds = 0f;
            // A reply gets about one interval of frame time. A missing reply counts as an error,
            // even if it arrives later.
            while (!requestDone && waitSeconds < OrderPollingIntervalSeconds)
            {
                waitSeconds += Time.deltaTime;
                yield return null;
            }

            if (!requestDone)
            {
                requestError = "支付订单查询超时";
            }

            if (!string.IsNullOrWhiteSpace(requestError))
            {
                // Only consecutive errors count. With errors 1 and 2 the loop continues, and the
                // third ends it through the timeout path. Any success resets the count to 0.
                if (++continuousErrors >= OrderPollingMaxContinuousErrors)
                {
                    break;
                }

                continue;
            }

            continuousErrors = 0;
            lastOrder = polledOrder;
            if (IsDetachedPollingOrder(orderId))
            {
                ApplyDetachedOrderFromBackend(polledOrder);
            }
            else
            {
                // For a non-detached order, ApplyOrderFromBackend removes the version entry on a
                // terminal status, so the timeout event below is skipped.
                ApplyOrderFromBackend(polledOrder, "poll_order");
            }

            // A null order also ends the poll, without the timeout event, after clearing the
            // current order (or being ignored when detached).
            if (polledOrder == null || PaymentOrderStatusDefine.IsTerminal(polledOrder.status))
            {
                yield break;
            }
        }

        // Reached after the 90-second budget or three errors in a row. The event is raised only if
        // this coroutine still owns the entry, so stopped or replaced polls stay silent.
        if (IsPollingVersionValid(orderId, version))
        {
            mPollingVersions.Remove(orderId);
            mDetachedPollingOrderIds.Remove(orderId);
            this.SendEvent(new PaymentOrderPollingTimedOutEvent
            {
                OrderId = orderId,
                LastOrder = lastOrder,
            });
        }
    }

    private bool IsPollingVersionValid(string orderId, int version)
    {
        return !string.IsNullOrWhiteSpace(orderId) &&
               mPollingVersions.TryGetValue(orderId, out int currentVersion) &&
               currentVersion == version;
    }

    private bool IsPaymentFlowVersionValid(int version)
    {
        return mPaymentFlowVersion == version;
    }

    private string ResolveDefaultMethod()
    {
        // Uses the first enabled method with a non-blank name. Otherwise it falls back to
        // steam_wallet on the Steam channel, or an empty string on other channels.
        PaymentMethodDto[] methods = mPaymentModel.GetAvailableMethodsSnapshot();
        for (int i = 0; i < methods.Length; i++)
        {
            PaymentMethodDto method = methods[i];
            if (method != null && method.enabled && !string.IsNullOrWhiteSpace(method.method))
            {
                return method.method;
            }
        }

        string runtimeChannel = mPaymentModel.RuntimeChannel.Value;
        return ResolveDefaultMethodForRuntimeChannel(runtimeChannel);
    }

    private void SelectDefaultMethod(PaymentMethodDto[] methods)
    {
        if (methods == null || methods.Length == 0)
        {
            return;
        }

        for (int i = 0; i < methods.Length; i++)
        {
            PaymentMethodDto method = methods[i];
            if (method != null && method.enabled && !string.IsNullOrWhiteSpace(method.method))
            {
                mPaymentModel.SelectedMethod.Value = method.method;
                return;
            }
        }
    }

    private string ResolveRuntimeChannel()
    {
        return ResolveRuntimeChannelForAppChannel(PaymentChannelRuntime.Channel);
    }

    /// <summary>
    /// 根据发行分支解析支付运行时渠道。
    ///
    /// 参数：
    /// appChannel：`PaymentChannelRuntime.Channel` 返回的发行分支。
    ///
    /// 返回：
    /// official 渠道返回 `official`，其余渠道返回 `steam`。
    /// 业务逻辑：
    /// 支付方式列表和 provider 分发只使用 runtimeChannel。
    /// </summary>
    public static string ResolveRuntimeChannelForAppChannel(string appChannel)
    {
        // A null or empty app channel is not equal to official, so it also resolves to steam.
        if (!string.Equals(appChannel, "official", StringComparison.OrdinalIgnoreCase))
        {
            return "steam";
        }

        return "official";
    }

    /// <summary>
    /// 为当前支付运行时渠道选择首选支付方式。
    ///
    /// 参数：
    /// runtimeChannel：由 `ResolveRuntimeChannelForAppChannel` 解析出的支付渠道，目前为 `steam` 或 `official`。
    ///
    /// 返回：
    /// steam 渠道默认使用 `steam_wallet`；其他渠道返回空字符串，表示不预填支付方式。
    /// </summary>
    public static string ResolveDefaultMethodForRuntimeChannel(string runtimeChannel)
    {
        if (!string.Equals(runtimeChannel, "steam", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return "steam_wallet";
    }

    private static string CreateClientRequestId(PaymentCreateContext context)
    {
        // The id is made of the channel, SKU, Unix milliseconds and a GUID with no hyphens, joined
        // by underscores, so two calls in the same millisecond still differ.
        return $"{context.Channel}_{context.SkuId}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}";
    }

    private PaymentApi CreateApiWithCurrentConfig()
    {
        // Called only from RefreshApiWithCurrentConfig, after TryPrepareApi has confirmed that the
        // config model exists and has finished loading.
        AIBackendConfigModel configModel = this.GetModel<AIBackendConfigModel>();
        return new PaymentApi(
            AIChannelFactory.CreateBackendHttpChannel(),
            configModel.Http);
    }

    private static bool IsBusinessSuccess(int code, string message, out string error)
    {
        if (ChannelResponse.IsSuccessfulBusinessCode(code))
        {
            error = string.Empty;
            return true;
        }

        // A blank backend message is replaced by a generic failure text.
        error = string.IsNullOrWhiteSpace(message) ? "支付接口返回失败" : message;
        return false;
    }

    private static bool TryGetCreatePaymentFailureError(PaymentOrderDto order, out string error)
    {
        if (order != null && string.Equals(order.status, "Failed", StringComparison.OrdinalIgnoreCase))
        {
            // Only a Failed status counts as a creation failure. The backend message, when
            // present, is added after the prefix.
            error = string.IsNullOrWhiteSpace(order.message) ? "订单创建失败" : $"订单创建失败：{order.message}";
            return true;
        }

        error = string.Empty;
        return false;
    }
}
