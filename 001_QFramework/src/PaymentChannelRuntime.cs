/// <summary>
/// 支付渠道运行时判断。
/// 只复用统一的 AppChannelRuntime。
/// </summary>
public static class PaymentChannelRuntime
{
    public static bool IsSteam => Channel == "steam";
    public static bool IsOfficialWeb => Channel == "official";

    /// <summary>
    /// Read from AppChannelRuntime on every access, so IsSteam and IsOfficialWeb always follow its
    /// current value.
    /// </summary>
    public static string Channel => AppChannelRuntime.Channel;
}
