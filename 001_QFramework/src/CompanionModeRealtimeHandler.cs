/*
 * Routes the single "companion.mode.state" realtime message type to CompanionModeSystem,
 * converting its data payload and ignoring a null message or payload. The message id is passed on
 * so the model records which message set the mode.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

public class CompanionModeRealtimeHandler : IRealtimeMessageHandler
{
    private static readonly string[] sMessageTypes =
    {
        "companion.mode.state"
    };

    private readonly CompanionModeSystem mSystem;

    public IReadOnlyList<string> MessageTypes => sMessageTypes;

    public CompanionModeRealtimeHandler(CompanionModeSystem system)
    {
        mSystem = system;
    }

    public void Handle(AIRealtimeMessage message)
    {
        if (message == null)
        {
            return;
        }

        WSCompanionModeStateData data = message.ToDataObject<WSCompanionModeStateData>();
        if (data == null)
        {
            return;
        }

        mSystem?.ApplySocketState(message.msgid, data);
    }
}
