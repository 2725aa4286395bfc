/*
 * Implements the Steam utility with platform support and the overlay reported as unavailable.
 * Initialization and player lookup therefore always fail with an explanatory message. Ticking,
 * shutdown and the callback hooks do nothing, and this class never raises either event. Build
 * settings come from SteamBuildConfig, loaded on first use.
 */
using System;
using QFramework;
using UnityEngine;

/// <summary>
/// Steamworks.NET 平台实现。
/// 当前构建未启用 Steamworks.NET，各项能力均报告为不可用。
/// </summary>
public class SteamPlatformService : ISteamPlatformService, IUtility
{
    private SteamBuildConfig mBuildConfig;
    public event Action<SteamPaymentAuthorizationResult> PaymentAuthorizationReceived;
    public event Action<bool> OverlayActiveChanged;

    private SteamBuildConfig BuildConfig
    {
        get
        {
            // Load is retried on each access while the asset is missing, because a null result is
            // not cached.
            if (mBuildConfig == null)
            {
                mBuildConfig = SteamBuildConfig.Load();
            }

            return mBuildConfig;
        }
    }

    private uint AppId => BuildConfig != null ? BuildConfig.AppIdValue : 0;

    public bool IsPlatformSupported => false;

    public bool IsInitialized { get; private set; }

    public bool IsOverlayEnabled => false;

    public bool RequireSteam
    {
        get
        {
            // Launch requires Steam only when a config exists, its RequireSteam flag is set, and
            // the channel is not None.
            return BuildConfig != null
                && BuildConfig.RequireSteam
                && BuildConfig.Channel != SteamReleaseChannel.None;
        }
    }

    public bool TryInitialize(out string errorMessage)
    {
        errorMessage = string.Empty;

        // Checks run in the order support, config, app id. Since support is fixed at false, this
        // first branch decides the result.
        if (!IsPlatformSupported)
        {
            errorMessage = "Current platform does not support Steamworks.NET.";
            return false;
        }

        if (BuildConfig == null)
        {
            errorMessage = "SteamBuildConfig asset is missing from Resources.";
            return false;
        }

        if (AppId == 0)
        {
            errorMessage = $"Steam AppId is not configured. Channel={BuildConfig.Channel}.";
            return false;
        }

        errorMessage = "Steamworks.NET is not enabled in this build.";
        return false;
    }

    public void TickCallbacks()
    {
    }

    public void Shutdown()
    {
    }

    public bool TryGetLocalPlayerInfo(out SteamPlayerInfo playerInfo, out string errorMessage)
    {
        playerInfo = null;
        errorMessage = string.Empty;

        if (!IsPlatformSupported)
        {
            errorMessage = "Current platform does not support Steamworks.NET.";
            return false;
        }

        errorMessage = "Steamworks.NET is not enabled in this build.";
        return false;
    }

    private void RegisterPaymentCallbacks()
    {
    }

    private void UnregisterPaymentCallbacks()
    {
    }
}
