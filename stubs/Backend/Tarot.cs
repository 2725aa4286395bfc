// Plain stand-in of the program's server: the desktop-to-web tarot login tickets (start, status, cancel). Nobody signs in
// on the web page here, so a ticket stays pending_browser until it expires, is cancelled, or a test moves it on.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public static class Tarot
    {
        const int TicketSeconds = 300;

        public static void Map(IEndpointRouteBuilder app, Store store)
        {
            app.MapPost("/api/v2/auth/web/desktop/start", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    if (Req.Str(body, "channel") != "official") return Reply.BadRequest("channel 无效");
                    var launch = new TarotLaunch
                    {
                        Id = Ids.New("launch_"), Secret = Ids.Token(), Account = user, Status = "pending_browser",
                        ExpiresAt = Time.Now.AddSeconds(TicketSeconds)
                    };
                    store.Tarot[launch.Id] = launch;
                    return Reply.Ok(new JObject
                    {
                        ["launch_id"] = launch.Id,
                        ["launch_secret"] = launch.Secret,
                        ["browser_url"] = "https://tarot.service-host.example/auth/desktop?launch_id=" + Uri.EscapeDataString(launch.Id),
                        ["expires_in"] = TicketSeconds
                    });
                });
            });

            app.MapPost("/api/v2/auth/web/desktop/status", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    var launch = Find(store, user, body);
                    if (launch == null) return InvalidTicket();
                    if (launch.Status.StartsWith("pending") && launch.ExpiresAt <= Time.Now) launch.Status = "expired";
                    return Reply.Ok(new JObject { ["status"] = launch.Status });
                });
            });

            app.MapPost("/api/v2/auth/web/desktop/cancel", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    var launch = Find(store, user, body);
                    if (launch == null) return InvalidTicket();
                    if (launch.Status != "complete") launch.Status = "cancelled";
                    return Reply.Ok(new JObject { ["status"] = launch.Status });
                });
            });
        }

        static TarotLaunch Find(Store store, Account user, JObject body) =>
            store.Tarot.TryGetValue(Req.Str(body, "launch_id") ?? "", out var launch) && launch.Account == user && launch.Secret == Req.Str(body, "launch_secret")
                ? launch : null;

        static IResult InvalidTicket() =>
            Reply.Json(401, new JObject { ["code"] = "WEB_TOKEN_INVALID", ["message"] = "登录票据已失效", ["data"] = null });
    }
}
