/*
 * Builds request and event channels for the backend, reading the base URL from
 * AIBackendConfigModel in the GameApp architecture at creation time, so each channel keeps the URL
 * that was current when it was built. The management and desktop-login channels are bare HTTP
 * channels: the first has no auth provider and the second uses the caller's. The backend channel
 * stacks account handling over HTTP, and the localized channel wraps that stack once more. Each
 * event factory returns a new WsEventChannel.
 */
using Newtonsoft.Json;
using QFramework;
using UnityEngine;

public static class AIChannelFactory
{
    public static IRequestChannel CreateManagementChannel()
    {
        return new HttpRequestChannel(Architecture<GameApp>.Interface.GetModel<AIBackendConfigModel>().Http.BackendBaseUrl);
    }

    public static IRequestChannel CreateLocalizedBackendHttpChannel()
    {
        return new LocalizationRequestChannel(CreateBackendHttpChannel());
    }

    public static IRequestChannel CreateBackendHttpChannel()
    {
        var config = Architecture<GameApp>.Interface.GetModel<AIBackendConfigModel>();
        var tokens = Architecture<GameApp>.Interface.GetModel<AccountSessionModel>();
        // Both layers get the same AccountSessionModel instance, and Refresh is passed as a method
        // delegate rather than called here.
        return new AccountRequestChannel(
            new HttpRequestChannel(config.Http.BackendBaseUrl, tokens),
            tokens,
            Architecture<GameApp>.Interface.GetSystem<AccountSessionSystem>().Refresh,
            config.Http.BackendBaseUrl);
    }

    public static IRequestChannel CreateDesktopWebLoginChannel(IHttpAuthProvider attemptAuth)
    {
        return new HttpRequestChannel(Architecture<GameApp>.Interface.GetModel<AIBackendConfigModel>().Http.BackendBaseUrl, attemptAuth);
    }

    public static IEventChannel CreateRealtimeChannel()
    {
        return new WsEventChannel(false);
    }

    public static IEventChannel CreateCustomEventChannel()
    {
        return new WsEventChannel(false);
    }
}
