/*
 * Turns realtime billing and asset messages into QFramework events or credits-system updates.
 * Billing errors and budget notices are sent as events built from their payload fields. Every
 * other listed message type is passed to CreditsSystem.HandleRealtime along with its resource id
 * and version.
 */
using QFramework;

/// <summary>
/// A message with no data payload is dropped, and a missing maxOutputTokens or version becomes 0.
/// </summary>
public sealed class CreditsRealtimeHandler:IRealtimeMessageHandler{readonly IArchitecture architecture;public System.Collections.Generic.IReadOnlyList<string> MessageTypes{get;}=new[]{"asset.credits_changed","asset.subscription_changed","payment.order_changed","billing.budget_notice","billing.error"};public CreditsRealtimeHandler(IArchitecture architecture){this.architecture=architecture;}public void Handle(AIRealtimeMessage message){if(message?.data==null)return;if(message.type=="billing.error"){architecture.SendEvent(new CreditsBillingErrorEvent{ErrorCode=message.data.Value<string>("errorCode")});return;}if(message.type=="billing.budget_notice"){architecture.SendEvent(new CreditsBudgetNoticeEvent{RequestId=message.data.Value<string>("requestId"),NoticeCode=message.data.Value<string>("noticeCode"),Message=message.data.Value<string>("message"),MaxOutputTokens=message.data.Value<int?>("maxOutputTokens")??0});return;}architecture.GetSystem<CreditsSystem>().HandleRealtime(message.type,message.data.Value<string>("resourceId"),message.data.Value<long?>("version")??0);}}
