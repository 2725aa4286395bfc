/*
 * Converts a "system.notice" message into an AIRealtimeSystemNoticeEvent carrying level, title and
 * content, with missing fields replaced by empty strings. When the message has no data object, no
 * event is sent.
 */
using System.Collections.Generic;

public class AIRealtimeSystemNoticeHandler : IRealtimeMessageHandler
{
    static readonly string[] sMessageTypes = new string[]
    {
        "system.notice"
    };

    readonly QFramework.IArchitecture mArchitecture;

    public IReadOnlyList<string> MessageTypes
    {
        get { return sMessageTypes; }
    }

    public AIRealtimeSystemNoticeHandler(QFramework.IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    public void Handle(AIRealtimeMessage message)
    {
        // ToDataObject returns null only when the message has no data object, which is the one
        // case that ends without an event.
        AIRealtimeSystemNoticeData data = message.ToDataObject<AIRealtimeSystemNoticeData>();
        if (data == null)
        {
            return;
        }

        mArchitecture.SendEvent(new AIRealtimeSystemNoticeEvent
        {
            MsgId = message.msgid,
            Level = data.level ?? string.Empty,
            Title = data.title ?? string.Empty,
            Content = data.content ?? string.Empty,
            Message = message
        });
    }
}
