// Plain stand-in of the program's server: test-only endpoints under /__test (read verification codes, expire access
// tokens, mark orders paid, deliver mail, grant items, push socket messages, drop sockets, trigger travel events, finish tarot logins,
// take generated images off the media host, read the skill ids of the chat messages answered).
// An account is named by ?account= with its uuid, e-mail or phone.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public static class TestEndpoints
    {
        public static void Map(IEndpointRouteBuilder app, Store store)
        {
            app.MapGet("/__test/codes", (HttpContext ctx) =>
            {
                string target = ctx.Request.Query["target"].ToString().Trim();
                string purpose = ctx.Request.Query["purpose"].ToString();
                target = target.Contains('@') ? target.ToLowerInvariant() : Phones.Normalize(target);
                lock (store.Gate)
                {
                    var codes = store.CodeLog.Where(c => c.Target == target && (purpose.Length == 0 || c.Purpose == purpose))
                        .OrderByDescending(c => c.SentAt).ToList();
                    return Reply.Ok(new JObject
                    {
                        ["target"] = target,
                        ["latest"] = codes.FirstOrDefault()?.Code,
                        ["codes"] = new JArray(codes.Select(c => new JObject
                        {
                            ["purpose"] = c.Purpose, ["code"] = c.Code, ["sentAt"] = Time.Iso(c.SentAt),
                            ["expiresAt"] = Time.Iso(c.ExpiresAt), ["used"] = c.Used
                        }))
                    });
                }
            });

            app.MapPost("/__test/expire-access", (HttpContext ctx) => WithAccount(store, ctx, user =>
            {
                int count = 0;
                foreach (var s in store.Sessions.Values.Where(s => s.Account == user && !s.Revoked))
                {
                    s.AccessExpiresAt = Time.Now.AddSeconds(-1);
                    count++;
                }
                Store.Log("test: expired the access tokens of " + count + " session(s) of " + user.Id);
                return Reply.Ok(new JObject { ["expiredSessions"] = count });
            }));

            app.MapPost("/__test/orders/{id}/paid", (string id) =>
            {
                lock (store.Gate)
                {
                    if (!store.Orders.TryGetValue(id, out var order)) return Reply.NotFound("order not found");
                    string error = Credits.MarkPaid(store, order);
                    if (error != null) return Reply.Fail(409, 409, error);
                    return Reply.Ok(new JObject { ["orderId"] = order.Id, ["status"] = order.Status, ["version"] = order.Version });
                }
            });

            app.MapPost("/__test/mail", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return WithAccount(store, ctx, user =>
                {
                    var attachments = new List<MailAttachment>();
                    foreach (var a in (body["attachments"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        string type = Req.Str(a, "assetType") ?? "item", assetId = Req.Str(a, "assetId");
                        int quantity = a["quantity"]?.Type == JTokenType.Integer ? (int)a["quantity"] : 1;
                        bool known = type == "item" ? Catalog.FindItem(assetId) != null : type == "wallpaper" ? Catalog.FindWallpaper(assetId) != null : type == "currency";
                        if (!known || quantity <= 0) return Reply.BadRequest("unknown attachment " + type + ":" + assetId);
                        attachments.Add(new MailAttachment { AssetType = type, AssetId = assetId, Quantity = quantity });
                    }
                    if (attachments.Count > 10) return Reply.BadRequest("at most 10 attachments");
                    var mail = Mails.Deliver(store, user, Req.Str(body, "title") ?? "系统邮件", Req.Str(body, "body") ?? string.Empty,
                        Req.Str(body, "senderName") ?? "系统", attachments,
                        body["expiresInDays"]?.Type == JTokenType.Integer ? (int)body["expiresInDays"] : 30);
                    return Reply.Ok(new JObject { ["mailId"] = mail.Id });
                });
            });

            app.MapPost("/__test/observation/capture", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return WithAccount(store, ctx, user =>
                {
                    var data = new JObject { ["request_id"] = Ids.New("obs_"), ["reason"] = "server_request", ["requested_at"] = Time.Iso(Time.Now) };
                    data.Merge(body);
                    return Reply.Ok(new JObject { ["request_id"] = data["request_id"], ["sockets"] = store.Hub.Push(user, "observation.capture_request", data) });
                });
            });

            app.MapGet("/__test/observation", (HttpContext ctx) => WithAccount(store, ctx, user =>
                Reply.Ok(new JObject { ["snapshots"] = store.Hub.Snapshots(user) })));

            app.MapPost("/__test/grant", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return WithAccount(store, ctx, user =>
                {
                    string itemId = Req.Str(body, "itemId");
                    int quantity = body["quantity"]?.Type == JTokenType.Integer ? (int)body["quantity"] : 1;
                    if (Catalog.FindItem(itemId) == null || quantity <= 0) return Reply.BadRequest("unknown item " + itemId);
                    Game.GrantItem(store, user, itemId, quantity, Req.Str(body, "source") ?? "test");
                    return Reply.Ok(new JObject { ["itemId"] = itemId, ["quantity"] = user.State.Inventory[itemId].Quantity });
                });
            });

            app.MapPost("/__test/affinity", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return WithAccount(store, ctx, user =>
                {
                    int delta = body["deltaExp"]?.Type == JTokenType.Integer ? (int)body["deltaExp"] : 10;
                    Game.AddAffinity(store, user, delta);
                    return Reply.Ok(Game.Affinity(user));
                });
            });

            app.MapPost("/__test/sockets/drop", (HttpContext ctx) => WithAccount(store, ctx, user =>
                Reply.Ok(new JObject { ["dropped"] = store.Hub.Drop(user) })));

            app.MapPost("/__test/media/missing", async (HttpContext ctx) =>
            {
                string prefix = Req.Str(await Req.Body(ctx), "prefix") ?? string.Empty;
                lock (store.Gate) store.MissingMedia.Add(prefix);
                Store.Log("test: images named " + prefix + "* are missing from the media host");
                return Reply.Ok(new JObject { ["prefix"] = prefix });
            });

            app.MapGet("/__test/sockets", (HttpContext ctx) => WithAccount(store, ctx, user =>
                Reply.Ok(new JObject { ["count"] = store.Hub.Count(user) })));

            app.MapGet("/__test/chat/skills", (HttpContext ctx) => WithAccount(store, ctx, user =>
                Reply.Ok(new JObject { ["skillIds"] = new JArray(user.State.ChatSkillIds) })));

            app.MapPost("/__test/push", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return WithAccount(store, ctx, user =>
                {
                    string type = Req.Str(body, "type");
                    if (string.IsNullOrEmpty(type)) return Reply.BadRequest("type is required");
                    return Reply.Ok(new JObject { ["sockets"] = store.Hub.Push(user, type, body["data"] as JObject ?? new JObject()) });
                });
            });

            app.MapPost("/__test/travel/event", (HttpContext ctx) => WithAccount(store, ctx, user =>
            {
                var ev = Travel.TriggerEvent(store, user, Req.BaseUrl(ctx));
                return ev == null ? Reply.Fail(409, 409, "the pet is not travelling") : Reply.Ok(new JObject { ["eventId"] = ev.EventId, ["runId"] = ev.RunId });
            }));

            app.MapPost("/__test/travel/advance", (HttpContext ctx) => WithAccount(store, ctx, user =>
            {
                int days = int.TryParse(ctx.Request.Query["days"], out int d) && d > 0 ? d : 1;
                user.TravelStart = user.TravelStart.AddDays(-days);
                var snap = Travel.Evaluate(store, user);
                return Reply.Ok(new JObject { ["traveling"] = snap.Traveling, ["runId"] = snap.RunId, ["day"] = snap.Day, ["unshownRewards"] = user.State.UnshownRewards.Count });
            }));

            app.MapPost("/__test/tarot/{launchId}", (HttpContext ctx, string launchId) =>
            {
                string status = ctx.Request.Query["status"].ToString();
                if (status.Length == 0) status = "complete";
                lock (store.Gate)
                {
                    if (!store.Tarot.TryGetValue(launchId, out var launch)) return Reply.NotFound("launch not found");
                    launch.Status = status;
                    return Reply.Ok(new JObject { ["launch_id"] = launch.Id, ["status"] = launch.Status });
                }
            });
        }

        static IResult WithAccount(Store store, HttpContext ctx, Func<Account, IResult> body)
        {
            lock (store.Gate)
            {
                var user = store.FindAccount(ctx.Request.Query["account"].ToString());
                return user == null ? Reply.NotFound("account not found") : body(user);
            }
        }
    }
}
