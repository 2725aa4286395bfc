/// <summary>
/// 支付订单状态定义。
/// </summary>
public static class PaymentOrderStatusDefine
{
    /// <summary>
    /// The helpers below compare these status strings case-insensitively.
    /// </summary>
    public const string Created = "Created";
    public const string WaitingUserAction = "WaitingUserAction";
    public const string Paying = "Paying";
    public const string Authorized = "Authorized";
    public const string Paid = "Paid";
    public const string Granting = "Granting";
    public const string Granted = "Granted";
    public const string Cancelled = "Cancelled";
    public const string Failed = "Failed";
    public const string Timeout = "Timeout";
    public const string Closed = "Closed";
    public const string Refunded = "Refunded";
    public const string Chargeback = "Chargeback";

    public static bool IsTerminal(string status)
    {
        // Seven statuses end an order. Created, WaitingUserAction, Paying, Authorized, Paid and
        // Granting do not. A null or unknown status is never terminal.
        return string.Equals(status, Granted, System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, Cancelled, System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, Failed, System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, Timeout, System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, Closed, System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, Refunded, System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, Chargeback, System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSuccess(string status)
    {
        // Only Granted counts as success. Paid and Authorized orders are not successful yet, and
        // Refunded and Chargeback are terminal without being success.
        return string.Equals(status, Granted, System.StringComparison.OrdinalIgnoreCase);
    }
}
