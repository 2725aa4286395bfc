using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Who owns the pet's voice: the legacy voice (text-chat microphone, chat TTS, wake word, voice
/// bubbles) or a realtime call session. Legacy voice is blocked while a local admission is in
/// flight or a realtime session owns the voice.
///
/// A session owns the voice either because this client adopted it (AdoptLocalSession, after its
/// own admission) or because the server announced it on the chat socket (realtime.mode_handoff,
/// possibly a call on another device). The owner is released by EndOwnership for that session,
/// or, for a session this client did not adopt, by the user through ResumeLegacyByUser; a
/// session announced by the server for another device is therefore held until the user asks for
/// legacy voice back.
/// Version changes with every change of owner, so a delayed release can tell whether the owner
/// changed in the meantime.
/// </summary>
public static class LegacyVoiceHandoff
{
    private const string HandoffType = "realtime.mode_handoff";
    private const string AckType = "realtime.mode_handoff_ack";

    private static long sNextReservation;
    private static bool sOwnerIsLocal;

    public static bool Blocked => PendingAdmission != 0 || OwnerSession != null;

    /// <summary>
    /// Reservation of the local admission in flight, 0 when none.
    /// </summary>
    public static long PendingAdmission { get; private set; }

    /// <summary>
    /// The realtime session that owns the voice, null when legacy voice owns it.
    /// </summary>
    public static string OwnerSession { get; private set; }

    public static long Version { get; private set; }

    /// <summary>
    /// Reserves the voice for a local call. Refused while another local admission is in flight or
    /// a session adopted by this client still owns the voice. A session only announced by the
    /// server is given up, since the user is starting a call here.
    /// </summary>
    public static bool BeginLocalAdmission()
    {
        if (PendingAdmission != 0 || (OwnerSession != null && sOwnerIsLocal))
        {
            return false;
        }

        SetOwner(null, false);
        PendingAdmission = ++sNextReservation;
        return true;
    }

    /// <summary>
    /// Ends the given reservation. A reservation that is no longer the pending one is ignored, so
    /// every exit path may complete the same reservation.
    /// </summary>
    public static void CompleteLocalAdmission(long reservation)
    {
        if (reservation != 0 && PendingAdmission == reservation)
        {
            PendingAdmission = 0;
        }
    }

    /// <summary>
    /// Takes the voice for a session created by this client. Fails when another session took the
    /// voice while the admission was in flight.
    /// </summary>
    public static bool AdoptLocalSession(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            return false;
        }

        if (OwnerSession != null && OwnerSession != sessionId)
        {
            return false;
        }

        SetOwner(sessionId, true);
        return true;
    }

    /// <summary>
    /// Releases the voice when the given session still owns it; otherwise nothing changes.
    /// </summary>
    public static void EndOwnership(string sessionId)
    {
        if (sessionId == null || OwnerSession != sessionId)
        {
            return;
        }

        SetOwner(null, false);
    }

    /// <summary>
    /// The user asks for legacy voice back. Refused while a local admission is in flight or a
    /// session adopted by this client owns the voice; a session only announced by the server is
    /// released.
    /// </summary>
    public static bool ResumeLegacyByUser()
    {
        if (PendingAdmission != 0 || (OwnerSession != null && sOwnerIsLocal))
        {
            return false;
        }

        SetOwner(null, false);
        return true;
    }

    /// <summary>
    /// Handles the server's realtime.mode_handoff: the named realtime session now owns the voice,
    /// every legacy voice is cleared, and the ack carrying the same request_id is built. Returns
    /// false, with no ack, for a message that is not a valid handoff.
    /// </summary>
    public static bool TryClearAndBuildAck(
        string rawJson,
        Action stopWakeWord,
        Action cancelVoiceInput,
        Action clearChatVoice,
        Action stopVoiceOutput,
        Action resetBubbles,
        out string ackJson,
        Action<string> log)
    {
        ackJson = null;
        if (!TryReadHandoff(rawJson, out var requestId, out var sessionId))
        {
            log?.Invoke("[LegacyVoiceHandoff] invalid mode_handoff ignored");
            return false;
        }

        var diagnosticId = DiagnosticId(requestId);
        // Ownership is taken first, so anything the clearing below restarts already sees Blocked.
        // A handoff that names no session only blocks when nothing blocks yet; it cannot take the
        // voice from this client's own admission or session.
        if (sessionId != null)
        {
            if (OwnerSession != sessionId)
            {
                SetOwner(sessionId, false);
            }
        }
        else if (!Blocked)
        {
            SetOwner(HandoffType + ":" + requestId, false);
        }

        Run(stopWakeWord, "stop_wake_word", diagnosticId, log);
        Run(cancelVoiceInput, "cancel_voice_input", diagnosticId, log);
        Run(clearChatVoice, "clear_chat_voice", diagnosticId, log);
        Run(stopVoiceOutput, "stop_voice_output", diagnosticId, log);
        Run(resetBubbles, "reset_bubbles", diagnosticId, log);

        ackJson = new JObject
        {
            ["type"] = AckType,
            ["request_id"] = requestId
        }.ToString(Formatting.None);
        log?.Invoke("[LegacyVoiceHandoff] cleared request_id=" + diagnosticId + " version=" + Version);
        return true;
    }

    /// <summary>
    /// A short stable id for logs, so raw request ids do not show up in them.
    /// </summary>
    public static string DiagnosticId(string requestId)
    {
        if (string.IsNullOrEmpty(requestId))
        {
            return "<none>";
        }

        using (var sha = SHA256.Create())
        {
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(requestId));
            var builder = new StringBuilder(12);
            for (var i = 0; i < 6; i++)
            {
                builder.Append(hash[i].ToString("x2"));
            }

            return builder.ToString();
        }
    }

    private static void SetOwner(string sessionId, bool local)
    {
        if (OwnerSession == sessionId && sOwnerIsLocal == local)
        {
            return;
        }

        OwnerSession = sessionId;
        sOwnerIsLocal = sessionId != null && local;
        Version++;
    }

    private static void Run(Action action, string stage, string diagnosticId, Action<string> log)
    {
        if (action == null)
        {
            return;
        }

        // Each step runs on its own, so one failure does not leave the other voices running.
        try
        {
            action();
        }
        catch (Exception exception)
        {
            log?.Invoke("[LegacyVoiceHandoff] " + stage + " failed request_id=" + diagnosticId
                + " exception=" + exception.GetType().Name);
        }
    }

    /// <summary>
    /// {"type":"realtime.mode_handoff","request_id":string,"session_id":string (optional)}.
    /// Read like the realtime voice messages: duplicate keys, trailing tokens or nesting deeper
    /// than 16 make it invalid.
    /// </summary>
    private static bool TryReadHandoff(string rawJson, out string requestId, out string sessionId)
    {
        requestId = null;
        sessionId = null;
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return false;
        }

        JObject root;
        try
        {
            using (var reader = new JsonTextReader(new StringReader(rawJson)))
            {
                reader.MaxDepth = 16;
                reader.DateParseHandling = DateParseHandling.None;
                root = JObject.Load(reader, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
                if (reader.Read())
                {
                    return false;
                }
            }
        }
        catch (Exception exception) when (exception is JsonException || exception is FormatException || exception is ArgumentException)
        {
            return false;
        }

        if (root["type"]?.Type != JTokenType.String || (string)root["type"] != HandoffType)
        {
            return false;
        }

        if (root["request_id"]?.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)root["request_id"]))
        {
            return false;
        }

        requestId = (string)root["request_id"];
        if (root["session_id"]?.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)root["session_id"]))
        {
            sessionId = (string)root["session_id"];
        }

        return true;
    }
}
