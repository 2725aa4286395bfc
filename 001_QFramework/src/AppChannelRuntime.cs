/// <summary>Distribution channel of this build.</summary>
public static class AppChannelRuntime
{
    public const string Steam = "steam";
    public const string OfficialWeb = "official";

    /// <summary>
    /// Fixed to the official web channel, so IsSteam is always false.
    /// </summary>
    public static string Channel => OfficialWeb;
    public static bool IsSteam => Channel == Steam;
    public static bool IsOfficialWeb => Channel == OfficialWeb;
}
