/// <summary>
/// Works out from an order's status strings and nullable flags what the credits payment UI may
/// allow and what it should show. CanExitPayment only applies to official Alipay orders with no
/// payment result yet. When paymentExitAllowed is null, it treats the order as exitable only if a
/// cancel is pending and the action type is "none". CanPay, CanCancel and Message all build on
/// these checks, and every predicate returns false for a null order.
/// </summary>
public static class CreditsOrderState{public static bool IsOfficialAlipay(CreditsOrder order)=>order!=null&&order.channel=="official"&&order.method=="alipay";public static bool HasPaymentResult(CreditsOrder order)=>order!=null&&(order.status=="completed"||order.status=="paid_pending_fulfillment"||order.status=="processing_exception");public static bool CanExitPayment(CreditsOrder order)=>IsOfficialAlipay(order)&&!HasPaymentResult(order)&&(order.paymentExitAllowed==true||(order.paymentExitAllowed==null&&order.cancelPending==true&&order.action?.type=="none"));

/// <summary>
/// A flag counts only when it is exactly true, so null flags mean no pending work here.
/// </summary>
public static bool HasPendingWork(CreditsOrder order)=>order!=null&&(order.cancelPending==true||order.verificationPending==true||order.releasePending==true);

/// <summary>
/// Each flag must be exactly false, so a null (unknown) flag blocks repurchase even though
/// HasPendingWork would call it idle.
/// </summary>
public static bool CanRepurchase(CreditsOrder order)=>order!=null&&(order.status=="cancelled"||order.status=="closed")&&order.cancelPending==false&&order.verificationPending==false&&order.releasePending==false;

/// <summary>
/// Payment stays blocked once the order qualifies to exit payment, for example an official Alipay
/// order with paymentExitAllowed set to true.
/// </summary>
public static bool CanPay(CreditsOrder order,bool cancellationUnconfirmed=false)=>order!=null&&order.status=="pending_payment"&&!HasPendingWork(order)&&!cancellationUnconfirmed&&!CanExitPayment(order);

/// <summary>
/// Cancelling needs every payment condition plus the order's own canCancel flag.
/// </summary>
public static bool CanCancel(CreditsOrder order,bool cancellationUnconfirmed=false)=>CanPay(order,cancellationUnconfirmed)&&order.canCancel;

/// <summary>
/// Checks run in priority order and the first match wins: a payment result beats exit,
/// verification, cancel and release states. For example, a pending_payment order with
/// verificationPending and cancelPending both true gets the cancel-verifying text, not the plain
/// cancelling one. The Chinese strings are the defaults passed to LanKit.GetLan, and
/// CreditsDisplay.Status is used only when nothing matches.
/// </summary>
public static string Message(CreditsOrder order,bool cancellationUnconfirmed=false){if(order==null)return LanKit.GetLan("payment.queryingOrder","正在查询订单…");if(order.status=="completed")return LanKit.GetLan("payment.fulfilled","购买内容已到账");if(order.status=="paid_pending_fulfillment")return LanKit.GetLan("payment.deliveringNoPay","到账中，请勿重复付款");if(order.status=="processing_exception")return LanKit.GetLan("payment.keepOrderNumber","订单需核验，请保留订单号，勿重复付款");if(CanExitPayment(order))return order.status=="cancelled"||order.status=="closed"?LanKit.GetLan("payment.cancelled","订单已取消"):LanKit.GetLan("payment.exitedProcessing","已退出支付，订单处理中");if(order.verificationPending==true)return cancellationUnconfirmed||order.cancelPending==true?LanKit.GetLan("payment.cancelVerifyingNoPay","取消仍在核验中，请勿重复付款"):LanKit.GetLan("payment.statusVerifyingNoPay","支付状态核验中，请勿重复付款");if(order.cancelPending==true)return LanKit.GetLan("payment.cancellingNoPay","取消处理中，请勿重复付款");if(order.releasePending==true)return LanKit.GetLan("payment.endedRestoring","订单已结束，正在恢复购买资格");if(CanRepurchase(order))return LanKit.GetLan("payment.cancelledCanRebuy","订单已取消，现在可以重新购买");if(order.status=="cancelled"||order.status=="closed")return LanKit.GetLan("payment.endedEligibilityUnknown","订单已结束，购买资格尚待确认，请刷新状态");if(cancellationUnconfirmed)return LanKit.GetLan("payment.cancelQueryingNoPay","取消结果尚未确认，正在查询，请勿重复付款");return CreditsDisplay.Status(order.status);}}
