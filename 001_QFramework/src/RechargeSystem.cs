/*
 * Coordinates recharging between RechargeModel, the catalog HTTP API and PaymentSystem.
 * LoadCatalog fetches SKUs into the model. StartRecharge validates a request against the model and
 * the benefit rules, marks the model busy, and then starts a payment. Payment events registered in
 * OnInit keep the model's current order in step and are re-sent as recharge events, and OnDeinit
 * removes those registrations. Failures in the public calls reach the caller's onError, and some
 * are also kept in LastError.
 */
using System;
using QFramework;

public class RechargeSystem : AbstractSystem
{
    public const string OfficialWebPaymentUnavailableMessage = "官网支付暂未开放";

    private RechargeModel mRechargeModel;
    private RechargeApi mRechargeApi;

    private IUnRegister mPaymentOrderChangedUnRegister;
    private IUnRegister mPaymentSucceededUnRegister;
    private IUnRegister mPaymentFailedUnRegister;
    private IUnRegister mPaymentCancelledUnRegister;

    protected override void OnInit()
    {
        // Ensures the driver exists before LoadCatalog passes AIRuntimeDriver.Instance to the API.
        AIRuntimeDriver.CreateIfNeeded();
        mRechargeModel = this.GetModel<RechargeModel>();
        // Handlers are registered on the architecture directly, and each handle is kept so
        // OnDeinit can remove it.
        var architecture = ((IBelongToArchitecture)this).GetArchitecture();
        mPaymentOrderChangedUnRegister = architecture.RegisterEvent<PaymentOrderChangedEvent>(OnPaymentOrderChanged);
        mPaymentSucceededUnRegister = architecture.RegisterEvent<PaymentSucceededEvent>(OnPaymentSucceeded);
        mPaymentFailedUnRegister = architecture.RegisterEvent<PaymentFailedEvent>(OnPaymentFailed);
        mPaymentCancelledUnRegister = architecture.RegisterEvent<PaymentCancelledEvent>(OnPaymentCancelled);
    }

    protected override void OnDeinit()
    {
        // The ?. guards cover any handle that OnInit did not reach.
        mPaymentOrderChangedUnRegister?.UnRegister();
        mPaymentSucceededUnRegister?.UnRegister();
        mPaymentFailedUnRegister?.UnRegister();
        mPaymentCancelledUnRegister?.UnRegister();
    }

    public void LoadCatalog(Action<RechargeCatalogResponse> onSuccess, Action<string> onError)
    {
        // The API object is rebuilt from the current backend config on every load. Until that
        // config finishes loading, the call fails at once without sending a request.
        if (!TryPrepareApi(out var configError))
        {
            mRechargeModel.LastError.Value = configError;
            onError?.Invoke(configError);
            return;
        }

        mRechargeApi.GetCatalog(
            AIRuntimeDriver.Instance,
            response =>
            {
                // A null response is checked as code -1, so it goes through the same business-code
                // test as a real reply. If that code fails, it gets the generic fallback message.
                if (!IsBusinessSuccess(response?.code ?? -1, response?.message, out var businessError))
                {
                    mRechargeModel.LastError.Value = businessError;
                    onError?.Invoke(businessError);
                    return;
                }

                // The model is updated before the event and callback fire, so listeners that read
                // RechargeModel already see the new SKUs.
                mRechargeModel.ApplyCatalog(response.data);
                this.SendEvent(new RechargeCatalogUpdatedEvent { Data = response.data });
                onSuccess?.Invoke(response);
            },
            error =>
            {
                // Transport errors are stored in LastError just like business errors.
                mRechargeModel.LastError.Value = error;
                onError?.Invoke(error);
            });
    }

    /// <summary>
    /// Same as the full overload with no payment method.
    /// </summary>
    public void StartRecharge(string skuId, int quantity, Action<PaymentBeginResult> onSuccess, Action<string> onError)
    {
        StartRecharge(skuId, quantity, null, onSuccess, onError);
    }

    public void StartRecharge(
        string skuId,
        int quantity,
        string method,
        Action<PaymentBeginResult> onSuccess,
        Action<string> onError)
    {
        // Checks run in a fixed order and the first failure returns. None of these rejections
        // changes the model.
        if (string.IsNullOrWhiteSpace(skuId))
        {
            onError?.Invoke("充值档位不能为空");
            return;
        }

        if (quantity <= 0)
        {
            onError?.Invoke("充值数量必须大于 0");
            return;
        }

        // Only one recharge may run at a time. The flag is set below before BeginPayment and
        // cleared by the failure paths or by applying a null or terminal order.
        if (mRechargeModel.IsRecharging.Value)
        {
            onError?.Invoke("当前已有充值订单进行中，请稍后再试。");
            return;
        }

        var sku = mRechargeModel.FindSku(skuId);
        // Before a catalog is loaded, an unknown SKU is let through because nothing can be looked
        // up; once a catalog is loaded, the SKU must exist. For example, with the catalog unloaded
        // and skuId "x", sku is null, no error is raised, and the benefit check below is skipped.
        if (mRechargeModel.IsCatalogLoaded.Value && sku == null)
        {
            onError?.Invoke("充值档位不存在或已下架");
            return;
        }

        if (sku != null)
        {
            var benefitSystem = this.GetSystem<BenefitSystem>();
            // The benefit restriction can only be checked when the SKU and its benefitType are
            // known.
            if (BenefitPurchaseRestriction.ShouldBlockPurchase(
                sku.benefitType,
                benefitSystem?.GetActiveBenefitsSnapshot(),
                out var benefitError))
            {
                onError?.Invoke(benefitError);
                return;
            }
        }

        var paymentSystem = this.GetSystem<PaymentSystem>();
        if (ShouldBlockRechargeForRuntimeChannel(paymentSystem?.GetRuntimeChannel()))
        {
            onError?.Invoke(OfficialWebPaymentUnavailableMessage);
            return;
        }

        var context = new PaymentCreateContext
        {
            SkuId = skuId,
            Quantity = quantity,
            Method = method
        };

        // State is set before the payment starts, so a repeat call made while waiting hits the
        // IsRecharging check above.
        mRechargeModel.SelectedSkuId.Value = skuId;
        mRechargeModel.IsRecharging.Value = true;
        mRechargeModel.LastError.Value = string.Empty;

        paymentSystem.BeginPayment(
            context,
            result =>
            {
                // Success recomputes IsRecharging from the returned order. A null order clears it,
                // and a non-terminal order keeps it set.
                mRechargeModel.ApplyCurrentOrder(result?.Order);
                this.SendEvent(new RechargeStartedEvent
                {
                    SkuId = skuId,
                    Quantity = quantity,
                    Order = result?.Order
                });
                onSuccess?.Invoke(result);
            },
            error =>
            {
                // A start failure releases the busy flag and publishes a failure with no order,
                // since none was created.
                mRechargeModel.IsRecharging.Value = false;
                mRechargeModel.LastError.Value = error;
                this.SendEvent(new RechargeFailedEvent
                {
                    Order = null,
                    Error = error
                });
                onError?.Invoke(error);
            });
    }

    public static bool ShouldBlockRechargeForRuntimeChannel(string runtimeChannel)
    {
        return false;
    }

    public void QueryRechargeOrder(string orderId, Action<PaymentOrderDto> onSuccess, Action<string> onError)
    {
        // This call leaves RechargeModel untouched.
        this.GetSystem<PaymentSystem>().QueryOrder(orderId, onSuccess, onError);
    }

    public void RecoverPendingOrders(Action<PaymentOrderDto[]> onSuccess, Action<string> onError)
    {
        this.GetSystem<PaymentSystem>().RecoverPendingOrders(orders =>
        {
            // Only the first recovered order becomes current. A null or empty result leaves the
            // model as it was.
            if (orders != null && orders.Length > 0)
            {
                mRechargeModel.ApplyCurrentOrder(orders[0]);
            }

            onSuccess?.Invoke(orders);
        }, onError);
    }

    public void CancelCurrentRecharge(Action onSuccess, Action<string> onError)
    {
        // Cancels only the order the model tracks. This method itself does not change the model.
        var currentOrderId = mRechargeModel.CurrentOrderId.Value;
        if (string.IsNullOrWhiteSpace(currentOrderId))
        {
            onError?.Invoke("当前没有可取消的充值订单");
            return;
        }

        this.GetSystem<PaymentSystem>().CancelOrder(currentOrderId, onSuccess, onError);
    }

    public void AbandonCurrentRecharge()
    {
        // Drops local tracking at once without waiting on PaymentSystem. The current id becomes
        // empty, IsRecharging becomes false, and the last error is cleared.
        this.GetSystem<PaymentSystem>()?.AbandonCurrentPayment();
        mRechargeModel.ApplyCurrentOrder(null);
        mRechargeModel.LastError.Value = string.Empty;
    }

    private void OnPaymentOrderChanged(PaymentOrderChangedEvent e)
    {
        // Order changes are always applied, with no id matching, unlike the result handlers below.
        mRechargeModel.ApplyCurrentOrder(e.Order);
        this.SendEvent(new RechargeOrderChangedEvent
        {
            Order = e.Order,
            Source = e.Source
        });
    }

    private void OnPaymentSucceeded(PaymentSucceededEvent e)
    {
        if (!ShouldPublishPaymentResult(e.Order))
        {
            return;
        }

        if (ShouldApplyPaymentResultToCurrentOrder(e.Order))
        {
            mRechargeModel.ApplyCurrentOrder(e.Order);
        }

        this.SendEvent(new RechargeSucceededEvent
        {
            Order = e.Order
        });
    }

    private void OnPaymentFailed(PaymentFailedEvent e)
    {
        if (!ShouldPublishPaymentResult(e.Order))
        {
            return;
        }

        if (ShouldApplyPaymentResultToCurrentOrder(e.Order))
        {
            mRechargeModel.ApplyCurrentOrder(e.Order);
            mRechargeModel.IsRecharging.Value = false;
            // A null error is stored as an empty string, so LastError is not set to null here.
            mRechargeModel.LastError.Value = e.Error ?? string.Empty;
        }

        this.SendEvent(new RechargeFailedEvent
        {
            Order = e.Order,
            Error = e.Error
        });
    }

    private void OnPaymentCancelled(PaymentCancelledEvent e)
    {
        if (!ShouldPublishPaymentResult(e.Order))
        {
            return;
        }

        if (ShouldApplyPaymentResultToCurrentOrder(e.Order))
        {
            mRechargeModel.ApplyCurrentOrder(e.Order);
            mRechargeModel.IsRecharging.Value = false;
        }

        // A cancellation is surfaced as RechargeFailedEvent, and a blank reason is replaced by the
        // default cancelled message.
        this.SendEvent(new RechargeFailedEvent
        {
            Order = e.Order,
            Error = string.IsNullOrWhiteSpace(e.Reason) ? "支付已取消" : e.Reason
        });
    }

    /// <summary>
    /// Publishes a result when the event names an order, or when no order is tracked. For example,
    /// with current "A" and an event carrying no order, this returns false and the event is
    /// dropped.
    /// </summary>
    private bool ShouldPublishPaymentResult(PaymentOrderDto order)
    {
        return (order != null && !string.IsNullOrWhiteSpace(order.orderId))
               || string.IsNullOrWhiteSpace(mRechargeModel.CurrentOrderId.Value);
    }

    /// <summary>
    /// Decides whether the event's order may overwrite the model. With current "A", an event for
    /// "a" gives true because case is ignored. An event for "B" gives false, so the result is
    /// published but the model keeps "A". With nothing tracked, every event gives true.
    /// </summary>
    private bool ShouldApplyPaymentResultToCurrentOrder(PaymentOrderDto order)
    {
        var currentOrderId = mRechargeModel.CurrentOrderId.Value;
        if (order == null || string.IsNullOrWhiteSpace(order.orderId))
        {
            return string.IsNullOrWhiteSpace(currentOrderId);
        }

        return string.IsNullOrWhiteSpace(currentOrderId)
               || string.Equals(currentOrderId, order.orderId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a new backend HTTP channel on each call, paired with the config model's Http
    /// settings.
    /// </summary>
    private RechargeApi CreateApiWithCurrentConfig()
    {
        var configModel = this.GetModel<AIBackendConfigModel>();
        return new RechargeApi(
            AIChannelFactory.CreateBackendHttpChannel(), configModel.Http);
    }

    private bool TryPrepareApi(out string error)
    {
        var configModel = this.GetModel<AIBackendConfigModel>();
        if (configModel == null || !configModel.IsLoadFinish)
        {
            error = "充值配置尚未加载完成，请稍后再试";
            return false;
        }

        mRechargeApi = CreateApiWithCurrentConfig();
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Whether a code counts as success is decided by ChannelResponse. On failure, the server
    /// message is used, or a generic message if it is blank.
    /// </summary>
    private static bool IsBusinessSuccess(int code, string message, out string error)
    {
        if (ChannelResponse.IsSuccessfulBusinessCode(code))
        {
            error = string.Empty;
            return true;
        }

        error = string.IsNullOrWhiteSpace(message) ? "充值接口返回失败" : message;
        return false;
    }
}
