using System;
using UnityEngine;

/// <summary>
/// Device clock for hosted credentials. Uptime is milliseconds since the device started, the
/// same GetTickCount64 clock the hosted desktop process shares; it cannot be moved by changing the
/// system time. BootTime is the wall-clock second the device started, used to tell whether a
/// stored uptime deadline still belongs to this boot.
/// </summary>
public static class AccountCredentialClock
{
    /// <summary>
    /// BootTime is worked out from two clocks read at slightly different moments and rounded to
    /// seconds, so two readings in the same boot can differ by a second; anything further apart is
    /// treated as another boot (or a moved clock), and stored uptime deadlines are dropped.
    /// </summary>
    private const long SameBootToleranceSeconds = 2;

    private static long sBootTime;

    public static ulong Uptime
    {
        get
        {
            if (Application.platform == RuntimePlatform.WindowsPlayer ||
                Application.platform == RuntimePlatform.WindowsEditor)
                return ObviTroHostedProcess.Uptime;
            return (ulong)Environment.TickCount64;
        }
    }

    /// <summary>
    /// Unix seconds; computed once per run so values saved in this run compare equal.
    /// </summary>
    public static long BootTime
    {
        get
        {
            if (sBootTime == 0)
                sBootTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (long)(Uptime / 1000UL);
            return sBootTime;
        }
    }

    /// <summary>
    /// Uptime plus whole seconds, saturating at ulong.MaxValue; zero or negative seconds add
    /// nothing.
    /// </summary>
    public static ulong AddSeconds(ulong uptime, long seconds)
    {
        if (seconds <= 0) return uptime;
        var milliseconds = (ulong)seconds > ulong.MaxValue / 1000UL ? ulong.MaxValue : (ulong)seconds * 1000UL;
        return milliseconds > ulong.MaxValue - uptime ? ulong.MaxValue : uptime + milliseconds;
    }

    /// <summary>
    /// 0 (a snapshot written before boot times were kept) never matches.
    /// </summary>
    public static bool SameBoot(long bootTime)
    {
        return bootTime > 0 && Math.Abs(bootTime - BootTime) <= SameBootToleranceSeconds;
    }
}
