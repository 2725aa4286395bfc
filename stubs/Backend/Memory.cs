// Plain stand-in of the program's server: the cloud memory store (/mcp/memory/*, AIMemoryApi) with memories kept per
// account, and the model tickets of the Work helper (/auth/zhaozhao/model-session). No language model here: a query
// finds the account's memories that contain a word of the query (the whole query when it has no spaces), newest first.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public sealed class MemoryEntry
    {
        public string Id;
        public string Role;
        public string Content;
        public DateTimeOffset CreatedAt;

        public JObject ToJson() => new JObject { ["id"] = Id, ["role"] = Role, ["content"] = Content, ["created_at"] = Time.Iso(CreatedAt) };
    }

    public static class CloudMemory
    {
        const int ModelTicketSeconds = 600;

        public static void Map(IEndpointRouteBuilder app, Store store)
        {
            app.MapPost("/mcp/memory/save", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    if (!(body["messages"] is JArray messages) || messages.Count == 0) return Reply.BadRequest("messages 不能为空");
                    var saved = new JArray();
                    foreach (var message in messages.OfType<JObject>())
                    {
                        string content = Req.Str(message, "content");
                        if (string.IsNullOrEmpty(content)) continue;
                        var entry = new MemoryEntry { Id = Ids.New("mem_"), Role = Req.Str(message, "role") ?? "user", Content = content, CreatedAt = Time.Now };
                        user.State.CloudMemories.Add(entry);
                        saved.Add(entry.ToJson());
                    }
                    if (saved.Count == 0) return Reply.BadRequest("messages 没有内容");
                    return Reply.Ok(new JObject { ["saved"] = saved.Count, ["memories"] = saved });
                });
            });

            app.MapPost("/mcp/memory/query", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    string query = Req.Str(body, "query");
                    if (string.IsNullOrEmpty(query)) return Reply.BadRequest("query 不能为空");
                    var words = Regex.Split(query, @"[\s\p{P}]+").Where(w => w.Length > 0).ToArray();
                    var found = user.State.CloudMemories
                        .Select(m => (memory: m, hits: words.Count(w => m.Content.Contains(w, StringComparison.OrdinalIgnoreCase))))
                        .Where(x => x.hits > 0)
                        .OrderByDescending(x => x.hits).ThenByDescending(x => x.memory.CreatedAt)
                        .Select(x => { var json = x.memory.ToJson(); json["score"] = (double)x.hits / words.Length; return json; });
                    return Reply.Ok(new JObject { ["query"] = query, ["results"] = new JArray(found) });
                });
            });

            app.MapGet("/mcp/memory/all", (HttpContext ctx) => Auth.WithUser(store, ctx, user => Reply.Ok(new JObject
            {
                ["total"] = user.State.CloudMemories.Count,
                ["memories"] = new JArray(user.State.CloudMemories.OrderByDescending(m => m.CreatedAt).Select(m => m.ToJson()))
            })));

            app.MapDelete("/mcp/memory/{memoryId}", (HttpContext ctx, string memoryId) => Auth.WithUser(store, ctx, user =>
            {
                int removed = user.State.CloudMemories.RemoveAll(m => m.Id == memoryId);
                return removed == 0 ? Reply.NotFound("记忆不存在", "MEMORY_NOT_FOUND") : Reply.Ok(new JObject { ["deleted"] = true, ["id"] = memoryId });
            }));

            app.MapGet("/mcp/memory/status", (HttpContext ctx) => Auth.WithUser(store, ctx, user => Reply.Ok(new JObject
            {
                ["namespace"] = user.MemoryNamespace,
                ["count"] = user.State.CloudMemories.Count,
                ["last_saved_at"] = user.State.CloudMemories.Count == 0 ? JValue.CreateNull() : Time.Iso(user.State.CloudMemories.Max(m => m.CreatedAt))
            })));

            // A model ticket for the Work helper: the client takes it only with an https endpoint on
            // /api/v2/zhaozhao/model/v1 (the stand-in's own https address), model zhaozhao-default and scope chat.completions.
            app.MapPost("/auth/zhaozhao/model-session", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    if (Req.Str(body, "client_profile") != "zhaozhao-desktop") return Reply.BadRequest("client_profile 无效");
                    if (Req.Str(body, "model") != "zhaozhao-default")
                        return Reply.Fail(403, 403, "没有该模型的权限", new JObject { ["error_code"] = "MODEL_ACCESS_DENIED" });
                    var addresses = ctx.RequestServices.GetService<IServer>()?.Features.Get<IServerAddressesFeature>()?.Addresses;
                    string https = addresses?.FirstOrDefault(a => a.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
                    string host = https != null ? new Uri(https).Authority : ctx.Request.Host.Value;
                    return Reply.Ok(new JObject
                    {
                        ["endpoint"] = "https://" + host + "/api/v2/zhaozhao/model/v1",
                        ["model"] = "zhaozhao-default",
                        ["token"] = Ids.Token(),
                        ["scope"] = new JArray("chat.completions"),
                        ["expires_in"] = ModelTicketSeconds,
                        ["expires_at"] = Time.Iso(Time.Now.AddSeconds(ModelTicketSeconds)),
                        ["limits"] = new JObject { ["max_input_tokens"] = 32000, ["max_output_tokens"] = 4000, ["max_concurrency"] = 2 }
                    });
                });
            });
        }
    }
}
