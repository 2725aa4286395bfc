/*
 * Fetches the wallpaper overview from the backend once per login session, drops responses that
 * belong to an outdated session, and keeps wallpaper red dots in sync with collection events.
 * LoadOverviewAfterLogin wraps LoadOverview with flags that block parallel or repeated loads.
 * After a successful load it tries once to re-apply the locally remembered wallpaper. LoadOverview
 * captures the access token and a session revision when the request is sent and ignores the reply
 * if either has changed or the user has logged out. The revision is bumped by each
 * AccountSessionChangedEvent. Accepted data is merged with the local current wallpaper id, stored
 * in the model and broadcast as WallpaperOverviewUpdatedEvent.
 */
using System;
using QFramework;
using UnityEngine;

public class WallpaperLibrarySystem : AbstractSystem
{
    private WallpaperLibraryModel mLibraryModel;
    private WallpaperApplySystem mApplySystem;
    private WallpaperRuntimeModel mRuntimeModel;
    /// <summary>
    /// True while the request started by LoadOverviewAfterLogin is outstanding.
    /// </summary>
    private bool mIsRequesting;
    /// <summary>
    /// Set only on success, so after a failed load LoadOverviewAfterLogin can be called again.
    /// </summary>
    private bool mHasRequestedInCurrentSession;
    /// <summary>
    /// Limits the restore attempt to once per login load; cleared when a new login load starts and
    /// in ResetSession.
    /// </summary>
    private bool mHasTriedRestoreAfterLogin;
    private IUnRegister mRedDotClearedRegistration;
    private IUnRegister mSessionChangedRegistration;
    /// <summary>
    /// Any AccountSessionChangedEvent increments this, which invalidates every overview request
    /// already in flight.
    /// </summary>
    private int mSessionRevision;

    protected override void OnInit()
    {
        // LoadOverview passes AIRuntimeDriver.Instance to GetOverview, so the driver is created up
        // front.
        AIRuntimeDriver.CreateIfNeeded();
        mApplySystem = this.GetSystem<WallpaperApplySystem>();
        mLibraryModel = this.GetModel<WallpaperLibraryModel>();
        mRuntimeModel = this.GetModel<WallpaperRuntimeModel>();
        mRedDotClearedRegistration = this.GetArchitecture().RegisterEvent<CollectionRedDotClearedEvent>(OnRedDotCleared);
        mSessionChangedRegistration = this.GetArchitecture().RegisterEvent<AccountSessionChangedEvent>(_ => mSessionRevision++);
    }


    protected override void OnDeinit()
    {
        mRedDotClearedRegistration?.UnRegister();
        mSessionChangedRegistration?.UnRegister();
    }

    /// <summary>
    /// Compares every wallpaper's red-dot id with every cleared id and nulls matching red dots. The
    /// overview event is sent only if at least one red dot was cleared.
    /// </summary>
    private void OnRedDotCleared(CollectionRedDotClearedEvent e)
    {
        if (e.ClearedIds == null || mLibraryModel?.Wallpapers == null) return;
        bool changed = false;
        foreach (var w in mLibraryModel.Wallpapers)
        {
            string redDotId = w?.RedDot?.id;
            if (string.IsNullOrEmpty(redDotId)) continue;
            foreach (string clearedId in e.ClearedIds)
            {
                if (redDotId == clearedId) { w.RedDot = null; changed = true; break; }
            }
        }
        if (changed)
        {
            this.SendEvent(new WallpaperOverviewUpdatedEvent
            {
                State = mLibraryModel.StateSnapshot,
                Wallpapers = mLibraryModel.Wallpapers
            });
        }
    }

    public void LoadOverviewAfterLogin()
    {
        if (mIsRequesting)
        {
            return;
        }

        if (mHasRequestedInCurrentSession)
        {
            return;
        }

        mIsRequesting = true;
        mHasTriedRestoreAfterLogin = false;
        LoadOverview(_ =>
        {
            mIsRequesting = false;
            mHasRequestedInCurrentSession = true;
            TryRestorePersistedWallpaperAfterLogin();
        }, _ =>
        {
            mIsRequesting = false;
        });
    }

    /// <summary>
    /// Clears the flags and the overview but leaves mSessionRevision unchanged.
    /// </summary>
    public void ResetSession()
    {
        mIsRequesting = false;
        mHasRequestedInCurrentSession = false;
        mHasTriedRestoreAfterLogin = false;
        mLibraryModel?.UpdateOverview(null);
        mLibraryModel?.SetSelectedWallpaperId(string.Empty);
    }

    public void SelectWallpaper(string wallpaperId)
    {
        mLibraryModel.SetSelectedWallpaperId(wallpaperId);
    }

    /// <summary>
    /// Callbacks run only for replies that match the current session; onError covers both transport
    /// errors and a non-success business code.
    /// </summary>
    public void LoadOverview(Action<ApiResponse<WallpaperOverviewResponseData>> onSuccess, Action<string> onError)
    {
        AccountSessionModel account = this.GetModel<AccountSessionModel>();
        var requestToken = account?.AccessToken;
        int sessionRevision = mSessionRevision;
        WallpaperOverviewApi api = CreateApiWithCurrentConfig();
        mLibraryModel.SetLoading(true);

        api.GetOverview(AIRuntimeDriver.Instance, response =>
        {
            // Example: a request sent at revision 3 is ignored if a session event has moved the
            // revision to 4, or if the token now differs.
            if (account == null || !account.IsLoggedIn || sessionRevision != mSessionRevision ||
                !string.Equals(account.AccessToken, requestToken, StringComparison.Ordinal))
            {
                return;
            }

            mLibraryModel.SetLoading(false);

            string error;
            if (!IsBusinessSuccess(response, out error))
            {
                onError?.Invoke(error);
                return;
            }

            // Runs before UpdateOverview so the model stores the filled-in current id.
            ApplyLocalCurrentWallpaperId(response.Data);
            mLibraryModel.UpdateOverview(response.Data);
            this.SendEvent(new WallpaperOverviewUpdatedEvent
            {
                State = mLibraryModel.StateSnapshot,
                Wallpapers = mLibraryModel.Wallpapers
            });
            onSuccess?.Invoke(response);
        }, error =>
        {
            if (account == null || !account.IsLoggedIn || sessionRevision != mSessionRevision ||
                !string.Equals(account.AccessToken, requestToken, StringComparison.Ordinal))
            {
                return;
            }

            mLibraryModel.SetLoading(false);
            onError?.Invoke(error);
        });
    }

    /// <summary>
    /// Mutates the response in place. The local id fills CurrentWallpaperId only when the server
    /// left it blank and the id matches an unlocked definition. For example, with local "w2" and w2
    /// locked, the field stays blank.
    /// </summary>
    private void ApplyLocalCurrentWallpaperId(WallpaperOverviewResponseData data)
    {
        if (data == null || !string.IsNullOrWhiteSpace(data.CurrentWallpaperId))
        {
            return;
        }

        string localWallpaperId = mRuntimeModel != null ? mRuntimeModel.CurrentWallpaperId.Value : string.Empty;
        if (string.IsNullOrWhiteSpace(localWallpaperId))
        {
            return;
        }

        for (int i = 0; i < data.Definitions.Count; i++)
        {
            WallpaperDefinitionDto definition = data.Definitions[i];
            if (definition != null && definition.IsUnlocked &&
                string.Equals(definition.WallpaperId, localWallpaperId, StringComparison.Ordinal))
            {
                data.CurrentWallpaperId = localWallpaperId;
                return;
            }
        }
    }

    /// <summary>
    /// Re-applies the saved wallpaper only when no wallpaper path is recorded yet, the saved id is
    /// in the library, unlocked, and has a media url. The apply callbacks are empty, so the outcome
    /// is ignored.
    /// </summary>
    private void TryRestorePersistedWallpaperAfterLogin()
    {
        if (mHasTriedRestoreAfterLogin)
        {
            return;
        }

        mHasTriedRestoreAfterLogin = true;

        if (mApplySystem == null || mRuntimeModel == null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(mRuntimeModel.CurrentWallpaperPath.Value))
        {
            return;
        }

        string wallpaperId = mRuntimeModel.CurrentWallpaperId.Value;
        if (string.IsNullOrWhiteSpace(wallpaperId))
        {
            return;
        }

        WallpaperLibraryItem wallpaper;
        if (mLibraryModel == null || !mLibraryModel.TryGetWallpaperById(wallpaperId, out wallpaper) || wallpaper == null)
        {
            return;
        }

        if (!wallpaper.IsUnlocked)
        {
            return;
        }

        if (wallpaper.MediaAsset == null || string.IsNullOrWhiteSpace(wallpaper.MediaAsset.url))
        {
            return;
        }

        mApplySystem.ApplyWallpaperById(
            wallpaperId,
            () =>
            {
            },
            error =>
            {
            });
    }

    /// <summary>
    /// Builds a new API object on every call from the current Http config, so config changes take
    /// effect on the next request.
    /// </summary>
    private WallpaperOverviewApi CreateApiWithCurrentConfig()
    {
        AIBackendConfigModel configModel = this.GetModel<AIBackendConfigModel>();
        _ = configModel.IsLoadFinish;
        return new WallpaperOverviewApi(AIChannelFactory.CreateLocalizedBackendHttpChannel(), configModel.Http);
    }

    /// <summary>
    /// Success is decided by ChannelResponse.IsSuccessfulBusinessCode. The error prefers the
    /// server's message and falls back to a generic text.
    /// </summary>
    private static bool IsBusinessSuccess(ApiResponse<WallpaperOverviewResponseData> response, out string error)
    {
        if (response != null && ChannelResponse.IsSuccessfulBusinessCode(response.Code))
        {
            error = string.Empty;
            return true;
        }

        error = response != null && !string.IsNullOrWhiteSpace(response.Message)
            ? response.Message
            : "壁纸总览接口返回失败";
        return false;
    }
}
