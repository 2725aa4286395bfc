/*
 * Turns two realtime message types, mail updated and mail received, into mail commands sent
 * through the architecture. Each message needs a string eventId; an update also needs a
 * non-negative integer refreshWindowMs, and a receipt needs a string mailId. Messages failing any
 * of these checks are dropped without notice.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using QFramework;

public sealed class GameMailRealtimeHandler : IRealtimeMessageHandler
{
    private static readonly string[] sTypes = { "system_mail.updated", "system_mail.received" };

    public IReadOnlyList<string> MessageTypes => sTypes;

    public GameMailRealtimeHandler(IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    public void Handle(AIRealtimeMessage message)
    {
        if (message?.data?["eventId"]?.Type != JTokenType.String) return;
        if (message.type == "system_mail.updated")
        {
            var wait = message.data["refreshWindowMs"];
            // An integer token too large for int fails TryParse, so a refreshWindowMs of
            // 3000000000 is ignored.
            if (wait?.Type != JTokenType.Integer || !int.TryParse(wait.ToString(), out var ms) || ms < 0) return;
            mArchitecture.SendCommand(new GameMailUpdatedCommand
            {
                EventId = (string)message.data["eventId"],
                RefreshWindowMs = ms
            });
            return;
        }
        // Any type other than the update message falls through to the received path.
        if (message.data["mailId"]?.Type != JTokenType.String) return;
        mArchitecture.SendCommand(new GameMailReceivedCommand
        {
            EventId = (string)message.data["eventId"],
            MailId = (string)message.data["mailId"]
        });
    }

    private readonly IArchitecture mArchitecture;
}
