/*
 * Adapts Steam wallet purchases to the shared payment provider contract. It uses SteamFacadeSystem
 * for the player's Steam id and the payment overlay, and PaymentApi for backend orders.
 * BeginPayment reserves an overlay ticket, then SendPayment creates the order and settles that
 * ticket on every outcome. The last created order id is kept so that an authorization callback
 * without an order id can still be matched. Authorization and cancel results are written to
 * PaymentModel and broadcast as architecture events, while query results go back only to the
 * caller.
 */
using System;
using System.Collections.Generic;
using QFramework;

/// <summary>
/// Steam 支付适配器。
///
/// 这里只负责把底层 Steam 能力适配成统一支付协议。
/// </summary>
public class SteamPaymentProvider : IPaymentProvider
{
    private readonly IArchitecture mArchitecture;
    private readonly PaymentApi mPaymentApi;
    /// <summary>
    /// Overwritten by each successful order creation; HandleCallback falls back to it, so with
    /// several orders open only the latest is matched.
    /// </summary>
    private string mCurrentOrderId = string.Empty;

    public string Channel => "steam";

    public SteamPaymentProvider(IArchitecture architecture, PaymentApi paymentApi)
    {
        mArchitecture = architecture;
        mPaymentApi = paymentApi;
    }

    public bool Supports(string method)
    {
        return string.Equals(method, "steam_wallet", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Supports is not consulted here; the request always uses "steam_wallet", whatever
    /// context.Method says.
    /// </summary>
    public void BeginPayment(PaymentCreateContext context, Action<PaymentBeginResult> onSuccess, Action<string> onError)
    {
        var steamFacade = mArchitecture.GetSystem<SteamFacadeSystem>();
        if (steamFacade == null)
        {
            onError?.Invoke("Steam 系统未初始化，无法发起 Steam 支付。");
            return;
        }

        // Only cached player data is used; without it the payment fails before any backend call.
        if (!steamFacade.TryGetCachedLocalPlayerInfo(out var player))
        {
            onError?.Invoke("未读取到有效 Steam 用户信息，无法发起 Steam 支付。");
            return;
        }

        var extra = context.Extra != null
            ? new Dictionary<string, string>(context.Extra)
            : new Dictionary<string, string>();
        // Set after the copy, so it replaces any steamId the caller put in Extra and leaves the
        // caller's map unchanged.
        extra["steamId"] = player.SteamId.ToString();

        var request = new PaymentCreateRequest
        {
            skuId = context.SkuId,
            quantity = context.Quantity,
            channel = Channel,
            method = "steam_wallet",
            clientRequestId = context.ClientRequestId,
            extra = extra
        };

        // The order is created only once the overlay step yields a ticket; if that step fails,
        // onError goes to the facade and no order is created.
        steamFacade.PreparePaymentOverlay(ticket =>
        {
            SendPayment(request, steamFacade, ticket, onSuccess, onError);
        }, onError);
    }

    /// <summary>
    /// Each branch completes the ticket once, before the caller's callback. It completes as false
    /// on business failure, empty data or transport error, and as true only when the order asks for
    /// the overlay.
    /// </summary>
    private void SendPayment(PaymentCreateRequest request, SteamFacadeSystem steamFacade, int ticket, Action<PaymentBeginResult> onSuccess, Action<string> onError)
    {
        mPaymentApi.CreatePayment(AIRuntimeDriver.Instance, request, response =>
        {
            if (!IsBusinessSuccess(response?.code ?? -1, response?.message, out var error))
            {
                steamFacade.CompletePaymentOverlayRequest(ticket, false);
                onError?.Invoke(error);
                return;
            }

            if (response.data == null)
            {
                steamFacade.CompletePaymentOverlayRequest(ticket, false);
                onError?.Invoke("创建 Steam 支付订单成功，但订单数据为空。");
                return;
            }

            mCurrentOrderId = response.data.orderId ?? string.Empty;
            // This is an exact, case-sensitive match, so an actionType of "Steam_Overlay"
            // completes the ticket as false.
            steamFacade.CompletePaymentOverlayRequest(ticket, response.data.actionType == "steam_overlay");

            onSuccess?.Invoke(new PaymentBeginResult
            {
                Order = response.data,
                ActionType = response.data.actionType,
                ActionPayload = response.data.actionPayload
            });
        }, error =>
        {
            steamFacade.CompletePaymentOverlayRequest(ticket, false);
            onError?.Invoke(error);
        });
    }

    public void HandleCallback(PaymentProviderCallback callback)
    {
        if (callback == null)
        {
            return;
        }

        // Callbacks for other providers are dropped silently, as are null callbacks and those with
        // no order id from either source.
        if (!string.Equals(callback.Provider, Channel, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var orderId = string.IsNullOrWhiteSpace(callback.OrderId) ? mCurrentOrderId : callback.OrderId;
        if (string.IsNullOrWhiteSpace(orderId))
        {
            return;
        }

        var providerPayload = new Dictionary<string, string>
        {
            { "appId", callback.AppId ?? string.Empty }
        };

        mPaymentApi.AuthorizePayment(AIRuntimeDriver.Instance, new PaymentAuthorizeRequest
        {
            orderId = orderId,
            authorized = callback.Authorized,
            providerPayload = providerPayload
        }, response =>
        {
            if (!IsBusinessSuccess(response?.code ?? -1, response?.message, out var error))
            {
                // There is no caller callback here, so failures reach the game only through
                // PaymentModel and PaymentFailedEvent.
                DispatchFailed(null, error);
                return;
            }

            DispatchOrder(response.data, "steam_authorize");
        }, queryError => DispatchFailed(null, queryError));
    }

    public void QueryPayment(string orderId, Action<PaymentOrderDto> onSuccess, Action<string> onError)
    {
        mPaymentApi.QueryOrder(AIRuntimeDriver.Instance, orderId, response =>
        {
            if (!IsBusinessSuccess(response?.code ?? -1, response?.message, out var error))
            {
                onError?.Invoke(error);
                return;
            }

            onSuccess?.Invoke(response.data);
        }, onError);
    }

    public void CancelPayment(string orderId, Action onSuccess, Action<string> onError)
    {
        mPaymentApi.CancelPayment(AIRuntimeDriver.Instance, new PaymentCancelRequest
        {
            orderId = orderId
        }, response =>
        {
            if (!IsBusinessSuccess(response?.code ?? -1, response?.message, out var error))
            {
                onError?.Invoke(error);
                return;
            }

            // The model and events are updated before onSuccess runs, so the caller already sees
            // the cancelled state.
            DispatchOrder(response.data, "steam_cancel");
            onSuccess?.Invoke();
        }, onError);
    }

    /// <summary>
    /// PaymentOrderChangedEvent is always sent, even for a null order, and at most one outcome
    /// event follows. For example, a status of "cancelled" that IsSuccess rejects matches
    /// "Cancelled" without regard to case and raises PaymentCancelledEvent with order.message as
    /// the reason.
    /// </summary>
    private void DispatchOrder(PaymentOrderDto order, string source)
    {
        mArchitecture.GetModel<PaymentModel>()?.ApplyCurrentOrder(order);
        mArchitecture.SendEvent(new PaymentOrderChangedEvent
        {
            Order = order,
            Source = source
        });

        if (order == null)
        {
            return;
        }

        if (PaymentOrderStatusDefine.IsSuccess(order.status))
        {
            mArchitecture.SendEvent(new PaymentSucceededEvent { Order = order });
            return;
        }

        if (string.Equals(order.status, "Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            mArchitecture.SendEvent(new PaymentCancelledEvent { Order = order, Reason = order.message });
            return;
        }

        if (string.Equals(order.status, "Failed", StringComparison.OrdinalIgnoreCase))
        {
            mArchitecture.SendEvent(new PaymentFailedEvent { Order = order, Error = order.message });
        }
    }

    /// <summary>
    /// When a model is registered, records the error and clears IsPaying, then always sends
    /// PaymentFailedEvent.
    /// </summary>
    private void DispatchFailed(PaymentOrderDto order, string error)
    {
        var model = mArchitecture.GetModel<PaymentModel>();
        if (model != null)
        {
            model.LastError.Value = error ?? string.Empty;
            model.IsPaying.Value = false;
        }

        mArchitecture.SendEvent(new PaymentFailedEvent
        {
            Order = order,
            Error = error
        });
    }

    private static bool IsBusinessSuccess(int code, string message, out string error)
    {
        if (ChannelResponse.IsSuccessfulBusinessCode(code))
        {
            error = string.Empty;
            return true;
        }

        error = string.IsNullOrWhiteSpace(message) ? "支付接口返回失败" : message;
        return false;
    }
}
