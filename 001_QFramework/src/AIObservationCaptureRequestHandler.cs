using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using QFramework;

/// <summary>
/// Answers the server's observation.capture_request with an observation snapshot of the window in
/// front (with its capture when it is a game), sent back on the same socket under the request's id.
/// </summary>
public class AIObservationCaptureRequestHandler : IRealtimeMessageHandler
{
    static readonly string[] sMessageTypes = new string[]
    {
        AIRealtimeMessageType.ObservationCaptureRequest
    };

    readonly IArchitecture mArchitecture;

    public IReadOnlyList<string> MessageTypes
    {
        get { return sMessageTypes; }
    }

    public AIObservationCaptureRequestHandler(IArchitecture architecture)
    {
        mArchitecture = architecture;
    }

    /// <summary>
    /// The request is identified by data.request_id (or requestId); without one, the message id is
    /// echoed so the server can still match the answer.
    /// </summary>
    public void Handle(AIRealtimeMessage message)
    {
        JObject data = message.data;
        string requestId = data?.Value<string>("request_id") ?? data?.Value<string>("requestId");
        if (string.IsNullOrWhiteSpace(requestId))
        {
            requestId = message.msgid ?? string.Empty;
        }

        // The analyze system logs the outcome; nothing waits for it here.
        _ = mArchitecture.GetSystem<GameObservationSystem>().SendSnapshotAsync(requestId);
    }
}
