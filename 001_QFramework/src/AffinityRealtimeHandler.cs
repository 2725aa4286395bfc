/*
 * Routes the realtime message type listed in sMessageTypes to the affinity system. Each message is
 * converted to AffinityChangedData and passed to AffinitySystem.ApplyAffinityChanged. Messages
 * that fail to convert are dropped, and nothing happens when GetSystem yields null.
 */
using System.Collections.Generic;
using UnityEngine;
using QFramework;

public class AffinityRealtimeHandler : IRealtimeMessageHandler
{
    private static readonly string[] sMessageTypes =
    {
        "profile.affinity_changed"
    };

    private readonly IArchitecture mArchitecture;

    public IReadOnlyList<string> MessageTypes => sMessageTypes;

    public AffinityRealtimeHandler(IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    public void Handle(AIRealtimeMessage message)
    {
        var data = message.ToDataObject<AffinityChangedData>();
        if (data == null)
            return;

        mArchitecture.GetSystem<AffinitySystem>()?.ApplyAffinityChanged(data);
    }
}
