// Plain stand-in of the program's server: the chat WebSocket. Connections are authenticated by the query
// (authorization=Bearer <token>, device-id); messages go out as {type, msgid, data} in order through one queue per
// connection; the client's listen / pet_click / companion / travel / observation messages are answered here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public sealed class SocketConnection
    {
        readonly WebSocket mSocket;
        readonly Channel<(string text, byte[] binary, bool close)> mOutbox =
            Channel.CreateUnbounded<(string, byte[], bool)>(new UnboundedChannelOptions { SingleReader = true });

        public readonly string Id = "ws_" + Guid.NewGuid().ToString("N").Substring(0, 16);
        public Account Account;
        public string DeviceId;
        public bool HandoffCapable;
        // Voice input of the legacy listen start/end flow.
        public string VoiceRequestId, VoiceSkillId;
        public readonly MemoryStream VoiceAudio = new MemoryStream();

        public SocketConnection(WebSocket socket) { mSocket = socket; }

        public void SendText(string text) => mOutbox.Writer.TryWrite((text, null, false));
        public void SendBinary(byte[] data) => mOutbox.Writer.TryWrite((null, data, false));
        public void Close() => mOutbox.Writer.TryWrite((null, null, true));

        public async Task PumpAsync(CancellationToken token)
        {
            try
            {
                await foreach (var item in mOutbox.Reader.ReadAllAsync(token))
                {
                    if (mSocket.State != WebSocketState.Open) break;
                    if (item.close)
                    {
                        await mSocket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "server_closed", token);
                        break;
                    }
                    if (item.text != null)
                        await mSocket.SendAsync(Encoding.UTF8.GetBytes(item.text), WebSocketMessageType.Text, true, token);
                    else
                        await mSocket.SendAsync(item.binary, WebSocketMessageType.Binary, true, token);
                }
            }
            catch (Exception) when (token.IsCancellationRequested || mSocket.State != WebSocketState.Open) { }
            catch (WebSocketException) { }
        }

        // Whole messages from the socket until it closes: (text, null) or (null, bytes).
        public async IAsyncEnumerable<(string text, byte[] binary)> ReceiveAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token)
        {
            var buffer = new byte[16 * 1024];
            while (mSocket.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                try
                {
                    do
                    {
                        result = await mSocket.ReceiveAsync(buffer, token);
                        if (result.MessageType == WebSocketMessageType.Close) yield break;
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                }
                catch (Exception) { yield break; }
                if (result.MessageType == WebSocketMessageType.Text) yield return (Encoding.UTF8.GetString(message.ToArray()), null);
                else yield return (null, message.ToArray());
            }
        }

        // Lets the queued messages go out, then closes the socket.
        public async Task FinishAsync(Task pump)
        {
            mOutbox.Writer.TryComplete();
            try { await Task.WhenAny(pump, Task.Delay(3000)); } catch (Exception) { }
            try
            {
                if (mSocket.State == WebSocketState.Open || mSocket.State == WebSocketState.CloseReceived)
                    await mSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            }
            catch (Exception) { }
        }

        public void Abort() { try { mSocket.Abort(); } catch (Exception) { } }
    }

    public sealed class ChatHub
    {
        readonly Store mStore;
        readonly Dictionary<string, List<SocketConnection>> mByAccount = new Dictionary<string, List<SocketConnection>>();
        static readonly string[] Modes = { "daily", "play", "dnd" };
        // Observation snapshots received per account, oldest first (what the analysis would get).
        readonly Dictionary<string, List<JObject>> mSnapshots = new Dictionary<string, List<JObject>>();

        public ChatHub(Store store) { mStore = store; }

        // Call under store.Gate.
        public bool IsConnected(Account user) => mByAccount.TryGetValue(user.Id, out var list) && list.Count > 0;
        public int Count(Account user) => mByAccount.TryGetValue(user.Id, out var list) ? list.Count : 0;
        public JArray Snapshots(Account user) => new JArray(mSnapshots.TryGetValue(user.Id, out var list) ? list : new List<JObject>());

        public static string Envelope(string type, JObject data) =>
            new JObject { ["type"] = type, ["msgid"] = "srv_" + Guid.NewGuid().ToString("N"), ["data"] = data ?? new JObject() }.ToString(Formatting.None);

        // Sends a message to every chat socket of the user. Call under store.Gate.
        public int Push(Account user, string type, JObject data)
        {
            if (!mByAccount.TryGetValue(user.Id, out var list) || list.Count == 0) return 0;
            string text = Envelope(type, data);
            foreach (var c in list) c.SendText(text);
            return list.Count;
        }

        // realtime.mode_handoff (a flat message, no envelope) to the user's chat sockets that announced
        // client_capabilities=realtime.mode_handoff_v1: a realtime voice session now owns the voice. Call under store.Gate.
        public void Handoff(Account user, string sessionId)
        {
            if (!mByAccount.TryGetValue(user.Id, out var list)) return;
            string text = new JObject
            {
                ["type"] = "realtime.mode_handoff", ["request_id"] = "handoff_" + Guid.NewGuid().ToString("N"), ["session_id"] = sessionId
            }.ToString(Formatting.None);
            foreach (var c in list.Where(c => c.HandoffCapable)) c.SendText(text);
        }

        public int Drop(Account user)
        {
            if (!mByAccount.TryGetValue(user.Id, out var list)) return 0;
            var copy = list.ToList();
            foreach (var c in copy) c.Close();
            Task.Delay(2000).ContinueWith(_ => { foreach (var c in copy) c.Abort(); });
            return copy.Count;
        }

        public async Task RunAsync(HttpContext ctx)
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            string auth = ctx.Request.Query["authorization"].ToString();
            string deviceId = ctx.Request.Query["device-id"].ToString();
            Account user;
            lock (mStore.Gate)
                user = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Auth.ValidAccess(mStore, auth.Substring(7).Trim())?.Account : null;
            if (user == null || string.IsNullOrWhiteSpace(deviceId))
            {
                ctx.Response.StatusCode = user == null ? 401 : 400;
                return;
            }
            var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            var conn = new SocketConnection(socket)
            {
                Account = user, DeviceId = deviceId,
                HandoffCapable = ctx.Request.Query["client_capabilities"].ToString().Split(',').Contains("realtime.mode_handoff_v1")
            };
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            var pump = conn.PumpAsync(cts.Token);
            lock (mStore.Gate)
            {
                if (!mByAccount.TryGetValue(user.Id, out var list)) mByAccount[user.Id] = list = new List<SocketConnection>();
                list.Add(conn);
            }
            Store.Log("chat socket " + conn.Id + " open for " + user.Id + " device " + deviceId);
            try
            {
                await foreach (var (text, binary) in conn.ReceiveAsync(cts.Token))
                {
                    lock (mStore.Gate)
                    {
                        if (text != null) Handle(conn, text);
                        else if (conn.VoiceRequestId != null) conn.VoiceAudio.Write(binary, 0, binary.Length);
                    }
                }
            }
            finally
            {
                lock (mStore.Gate) mByAccount[user.Id].Remove(conn);
                Store.Log("chat socket " + conn.Id + " closed");
                await conn.FinishAsync(pump);
                cts.Cancel();
            }
        }

        void Send(SocketConnection conn, string type, JObject data) => conn.SendText(Envelope(type, data));

        void Handle(SocketConnection conn, string text)
        {
            JObject msg;
            try { msg = JObject.Parse(text); }
            catch (JsonException) { return; }
            var user = conn.Account;
            string type = (string)msg["type"];
            var data = msg["data"] as JObject ?? new JObject();
            switch (type)
            {
                case "listen":
                    Listen(conn, msg);
                    break;
                case "pet_click":
                    PetBubble(conn, (string)msg["msgid"]);
                    break;
                case "companion.mode.switch":
                    string mode = ((string)data["mode"])?.Trim().ToLowerInvariant();
                    if (Modes.Contains(mode)) user.State.CompanionMode = mode;
                    Send(conn, "companion.mode.state", new JObject { ["mode"] = user.State.CompanionMode, ["request_msgid"] = (string)msg["msgid"] });
                    break;
                case "travel.event.choose_option":
                    Travel.ChooseOption(mStore, user, (string)data["event_id"], (string)data["option_id"]);
                    break;
                case "travel.travelitem.change":
                    Travel.ChangeItem(mStore, user, (string)data["item_id"], (string)data["action"], (string)data["slot"]);
                    break;
                case "realtime.mode_handoff_ack":
                    Store.Log("chat socket " + conn.Id + " handoff acknowledged " + (string)msg["request_id"]);
                    break;
                case "observation.snapshot":
                    var state = msg["game_state"] as JObject ?? new JObject();
                    var shot = state["screenshot"] as JObject;
                    var seen = new JObject
                    {
                        ["request_id"] = (string)msg["request_id"],
                        ["detected"] = state["detected"]?.Type == JTokenType.Boolean && (bool)state["detected"],
                        ["client_type"] = (string)state["client_type"],
                        ["event_count"] = (msg["events"] as JArray)?.Count ?? 0,
                        ["screenshot_bytes"] = shot == null ? 0 : ((string)shot["data"] ?? "").Length / 4 * 3
                    };
                    if (!mSnapshots.TryGetValue(user.Id, out var snapshots)) mSnapshots[user.Id] = snapshots = new List<JObject>();
                    snapshots.Add(seen);
                    Send(conn, "observation.snapshot.accepted", new JObject
                    {
                        ["request_id"] = seen["request_id"], ["accepted"] = true, ["event_count"] = seen["event_count"]
                    });
                    break;
                default:
                    Store.Log("chat socket " + conn.Id + " ignored message type " + type);
                    break;
            }
        }

        void Listen(SocketConnection conn, JObject msg)
        {
            string state = (string)msg["state"];
            string requestId = (string)msg["requestId"] ?? string.Empty;
            string skillId = (string)msg["skillId"] ?? string.Empty;
            switch (state)
            {
                case "detect":
                    Answer(conn, (string)msg["text"] ?? string.Empty, (string)msg["sticker"] ?? string.Empty, requestId, skillId);
                    break;
                case "start":
                    conn.VoiceRequestId = requestId;
                    conn.VoiceSkillId = skillId;
                    conn.VoiceAudio.SetLength(0);
                    break;
                case "end":
                    if (conn.VoiceRequestId == null) break;
                    // No speech recognition here: the transcript names what was heard.
                    double seconds = conn.VoiceAudio.Length / 32000.0;
                    bool en = conn.Account.State.ContentLocale == "en";
                    string heard = en ? "[voice message, " + seconds.ToString("0.0") + " s]" : "[语音消息 " + seconds.ToString("0.0") + " 秒]";
                    string id = string.IsNullOrEmpty(requestId) ? conn.VoiceRequestId : requestId;
                    Send(conn, "chat.stt", new JObject
                    {
                        ["type"] = "chat.stt", ["text"] = heard, ["session_id"] = conn.Id, ["request_id"] = id,
                        ["skill_id"] = conn.VoiceSkillId, ["display"] = true
                    });
                    Answer(conn, heard, string.Empty, id, conn.VoiceSkillId);
                    conn.VoiceRequestId = null;
                    conn.VoiceAudio.SetLength(0);
                    break;
                case "stop":
                    conn.VoiceRequestId = null;
                    conn.VoiceAudio.SetLength(0);
                    break;
            }
        }

        // The reply to a chat text: chat.llm_partial segments, then chat.llm_response with the whole reply. While the user's
        // spoken replies are on (PUT /auth/preferences/voice) each segment is also voiced: chat.tts start, then per segment
        // its sentence_start and its PCM16 as a binary frame, and stop before the final response.
        void Answer(SocketConnection conn, string text, string sticker, string requestId, string skillId)
        {
            var user = conn.Account;
            user.State.ChatSkillIds.Add(skillId);
            var memo = Memos.FromChat(mStore, user, text, requestId, skillId);
            string reply = Chat.Compose(user, text, sticker, memo);
            var segments = Chat.Split(reply);
            bool voiced = user.State.TtsEnabled;
            const int rate = 16000;
            var tts = new Func<string, JObject>(state => new JObject
            {
                ["type"] = "chat.tts", ["state"] = state, ["session_id"] = conn.Id, ["request_id"] = requestId, ["skill_id"] = skillId,
                ["scene"] = "chat", ["audio_format"] = "pcm16", ["sample_rate"] = rate, ["channels"] = 1
            });
            if (voiced) Send(conn, "chat.tts", tts("start"));
            for (int i = 0; i < segments.Count; i++)
            {
                Send(conn, "chat.llm_partial", new JObject
                {
                    ["type"] = "chat.llm_partial", ["content"] = segments[i], ["request_id"] = requestId,
                    ["skill_id"] = skillId, ["segment_index"] = i
                });
                if (!voiced) continue;
                var sentence = tts("sentence_start");
                sentence["text"] = segments[i];
                sentence["segment_index"] = i;
                Send(conn, "chat.tts", sentence);
                conn.SendBinary(Media.Pcm(segments[i], rate, Math.Clamp(segments[i].Length * 0.08, 0.3, 2.0)));
            }
            if (voiced) Send(conn, "chat.tts", tts("stop"));
            Send(conn, "chat.llm_response", new JObject
            {
                ["type"] = "chat.llm_response", ["content"] = reply, ["request_id"] = requestId,
                ["skill_id"] = skillId, ["sticker"] = sticker
            });
        }

        // A pet bubble answering a click: pet_bubble_prepare, then the pet-bubble chat.tts start / sentence / audio / stop.
        void PetBubble(SocketConnection conn, string clickMsgId)
        {
            var user = conn.Account;
            int clicks = ++user.State.PetClicks;
            string line = Chat.BubbleLine(user, clicks);
            string streamId = "bubble_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            string requestId = clickMsgId ?? streamId;
            const int rate = 16000;
            byte[] pcm = Media.Pcm(line, rate, 0.6);
            var common = new Func<string, JObject>(state => new JObject
            {
                ["type"] = "chat.tts", ["state"] = state, ["session_id"] = conn.Id, ["request_id"] = requestId, ["skill_id"] = string.Empty,
                ["scene"] = "pet_bubble", ["source"] = "click_response", ["stream_id"] = streamId, ["audio_format"] = "pcm16",
                ["sample_rate"] = rate, ["channels"] = 1
            });
            Send(conn, "pet_bubble_prepare", new JObject
            {
                ["bubble_id"] = string.Empty, ["source"] = "click_response", ["request_id"] = requestId, ["stream_id"] = streamId, ["text"] = line
            });
            Send(conn, "chat.tts", common("start"));
            var sentence = common("sentence_start");
            sentence["text"] = line;
            sentence["segment_index"] = 0;
            Send(conn, "chat.tts", sentence);
            var chunk = common("audio_chunk");
            chunk["seq"] = 1;
            chunk["audio_base64"] = Convert.ToBase64String(pcm);
            Send(conn, "chat.tts", chunk);
            var stop = common("stop");
            stop["total_chunks"] = 1;
            Send(conn, "chat.tts", stop);
        }
    }
}
