// Plain stand-in of the program's server: the realtime voice call. A session is admitted with a single-use 43-character
// ticket (valid 30 s); the voice socket answers session.auth with auto.ready, echoes auto.mic, takes the audio frames and
// ends on session.close. Only what the client needs for a call to start and end (no speech turns, no duration mode).
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public static class Voice
    {
        public static void Map(IEndpointRouteBuilder app, Store store)
        {
            app.MapPost("/api/realtime/v1/sessions", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    string character = Req.Str(body, "character_code");
                    if (character == null || !Regex.IsMatch(character, @"\A[A-Za-z0-9_-]{1,128}\z") || Req.Str(body, "mode") != "auto"
                        || body["proactive_enabled"]?.Type == JTokenType.Boolean && (bool)body["proactive_enabled"])
                        return Error(400, "invalid_request", "请求参数无效");
                    if (body["protocol_version"] != null) return Error(400, "protocol_unsupported", "不支持的协议版本");
                    if (character != Game.CharacterCode) return Error(403, "character_unavailable", "当前角色不可用");
                    if (store.Voice.Values.Any(v => v.Account == user && v.Active)) return Error(409, "mode_conflict", "已有其他语音连接");
                    var session = new VoiceSession
                    {
                        Id = "rt_" + Guid.NewGuid().ToString("N"),
                        Account = user,
                        Ticket = Ids.Token(32),
                        TicketExpiresAt = Time.Now.AddSeconds(30)
                    };
                    store.Voice[session.Id] = session;
                    Store.Log("voice session " + session.Id + " admitted for " + user.Id);
                    return Reply.Ok(new JObject
                    {
                        ["session_id"] = session.Id, ["ticket"] = session.Ticket, ["expires_in"] = 30, ["mode"] = "auto"
                    });
                });
            });

            app.MapGet("/api/realtime/v1/auto/status", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                bool busy = store.Voice.Values.Any(v => v.Account == user && v.Active);
                return Reply.Ok(new JObject
                {
                    ["can_start"] = !busy,
                    ["action"] = busy ? "wait" : "start_new_session",
                    ["blocked_turns"] = new JArray(),
                    ["duration_sessions"] = new JArray(),
                    ["recovery_mode"] = "new_session",
                    ["has_more"] = false,
                    ["duration_has_more"] = false,
                    ["blocking_total"] = 0,
                    ["duration_blocking_total"] = 0,
                    ["session_state"] = busy ? "active" : "idle",
                    ["retry_after_ms"] = busy ? 5000 : (int?)null
                });
            }));

            app.Map("/api/realtime/v1/ws", (HttpContext ctx) => RunAsync(ctx, store));
        }

        static IResult Error(int status, string code, string message) =>
            Reply.Fail(status, status, message, new JObject { ["error_code"] = code });

        static string Frame(JObject o) => o.ToString(Formatting.None);

        static async Task RunAsync(HttpContext ctx, Store store)
        {
            if (!ctx.WebSockets.IsWebSocketRequest || ctx.Request.QueryString.HasValue)
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            var conn = new SocketConnection(socket);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            var pump = conn.PumpAsync(cts.Token);
            VoiceSession session = null;
            long audioBytes = 0;
            using var authTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var receiveToken = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, authTimeout.Token);
            try
            {
                await foreach (var (text, binary) in conn.ReceiveAsync(receiveToken.Token))
                {
                    if (text == null) { conn.SendText(Frame(SessionError("invalid_message"))); break; }
                    JObject msg;
                    try { msg = JObject.Parse(text); }
                    catch (JsonException) { conn.SendText(Frame(SessionError("invalid_message"))); break; }
                    string type = (string)msg["type"];
                    if (session == null)
                    {
                        lock (store.Gate)
                        {
                            if (type == "session.auth" && store.Voice.TryGetValue((string)msg["session_id"] ?? "", out var s)
                                && !s.TicketUsed && s.Ticket == (string)msg["ticket"] && s.TicketExpiresAt > Time.Now
                                && !store.Voice.Values.Any(v => v.Account == s.Account && v.Active))
                            {
                                s.TicketUsed = true;
                                s.Active = true;
                                session = s;
                                store.Hub.Handoff(s.Account, s.Id);
                            }
                        }
                        if (session == null) { conn.SendText(Frame(SessionError("owner_lost"))); break; }
                        authTimeout.CancelAfter(Timeout.Infinite);
                        Store.Log("voice session " + session.Id + " ready");
                        conn.SendText(Frame(Event("auto.ready", session, new JObject
                        {
                            ["mode"] = "auto", ["input_sample_rate"] = 16000, ["output_sample_rate"] = 24000,
                            ["interruption"] = "stop_playback_complete_billing", ["end_silence_ms"] = 800, ["max_input_ms"] = 30000
                        })));
                        continue;
                    }
                    if ((string)msg["session_id"] != session.Id) { conn.SendText(Frame(SessionError("invalid_message"))); break; }
                    if (type == "auto.mic" && msg["enabled"]?.Type == JTokenType.Boolean)
                        conn.SendText(Frame(Event("auto.mic", session, new JObject { ["enabled"] = (bool)msg["enabled"] })));
                    else if (type == "auto.audio")
                    {
                        try { audioBytes += Convert.FromBase64String((string)msg["audio"] ?? "").Length; }
                        catch (FormatException) { conn.SendText(Frame(SessionError("invalid_message"))); break; }
                    }
                    else if (type == "session.close") break;
                }
            }
            finally
            {
                if (session != null)
                {
                    lock (store.Gate) { session.Active = false; session.Ended = true; }
                    Store.Log("voice session " + session.Id + " ended (" + audioBytes + " audio bytes received)");
                }
                await conn.FinishAsync(pump);
                cts.Cancel();
            }
        }

        static JObject Event(string type, VoiceSession session, JObject fields)
        {
            var o = new JObject { ["type"] = type, ["session_id"] = session.Id, ["epoch"] = 0 };
            foreach (var p in fields.Properties()) o[p.Name] = p.Value;
            return o;
        }

        static JObject SessionError(string code) => new JObject { ["type"] = "session.error", ["code"] = code };
    }
}
