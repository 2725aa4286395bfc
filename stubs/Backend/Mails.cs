// Plain stand-in of the program's server: the game mailbox (list, detail, claim with idempotent request ids, delete)
// and the system_mail.* pushes on the chat socket.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public static class Mails
    {
        const int Capacity = 100;

        public static Mail Deliver(Store store, Account account, string title, string body, string sender,
            List<MailAttachment> attachments, int expiresInDays, bool push = true)
        {
            var now = Time.Now;
            var mail = new Mail
            {
                Id = Ids.New("mail_"),
                Title = title,
                Body = body,
                SenderName = sender,
                Signature = sender,
                SentAt = now,
                ExpiresAt = now.AddDays(Math.Max(1, expiresInDays)),
                Attachments = attachments ?? new List<MailAttachment>()
            };
            for (int i = 0; i < mail.Attachments.Count; i++) mail.Attachments[i].AttachmentId = mail.Id + "_a" + (i + 1);
            mail.ReddotId = Game.AddNotice(account, "system_mail", "reddot_" + mail.Id);
            mail.ContentLocale = account.State.ContentLocale;
            account.State.Mails.Add(mail);
            while (Live(account).Count() > Capacity)
            {
                var oldest = Live(account).OrderBy(m => m.SentAt).First();
                account.State.Mails.Remove(oldest);
            }
            Store.Log("mail " + mail.Id + " delivered to " + account.Id + ": " + title);
            if (push) store.Hub.Push(account, "system_mail.received", new JObject { ["eventId"] = Ids.New("evt_"), ["mailId"] = mail.Id });
            return mail;
        }

        static IEnumerable<Mail> Live(Account account) => account.State.Mails.Where(m => m.ExpiresAt > Time.Now);

        public static void Map(IEndpointRouteBuilder app, Store store)
        {
            app.MapGet("/game/mail/list", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                var items = Live(user).OrderByDescending(m => m.SentAt).Take(Capacity).ToList();
                return Reply.Ok(new JObject
                {
                    ["serverTime"] = Time.Iso(Time.Now),
                    ["summary"] = new JObject
                    {
                        ["capacity"] = Capacity,
                        ["mailCount"] = items.Count,
                        ["claimableCount"] = items.Count(CanClaim),
                        ["pendingDeliveryCount"] = 0
                    },
                    ["items"] = new JArray(items.Select(m => Entry(user, m)))
                });
            }));

            app.MapGet("/game/mail/messages/{mailId}", (HttpContext ctx, string mailId) => Auth.WithUser(store, ctx, user =>
            {
                var mail = Live(user).FirstOrDefault(m => m.Id == mailId);
                if (mail == null) return Reply.NotFound("邮件不存在", "MAIL_NOT_FOUND");
                var detail = Entry(user, mail);
                detail["body"] = mail.Body;
                detail["signature"] = mail.Signature;
                detail["contentLocale"] = mail.ContentLocale;
                detail["attachments"] = new JArray(mail.Attachments.Select(a => Attachment(user, a, Req.BaseUrl(ctx))));
                return Reply.Ok(new JObject { ["serverTime"] = Time.Iso(Time.Now), ["mail"] = detail });
            }));

            app.MapPost("/game/mail/messages/claim", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user => Batch(store, user, body, "claim", Req.BaseUrl(ctx)));
            });

            app.MapPost("/game/mail/messages/delete", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user => Batch(store, user, body, "delete", Req.BaseUrl(ctx)));
            });
        }

        static IResult Batch(Store store, Account user, JObject body, string operation, string baseUrl)
        {
            string requestId = Req.Str(body, "requestId");
            if (!Guid.TryParse(requestId, out _) || !(body["mailIds"] is JArray ids) || ids.Count < 1 || ids.Count > 100
                || ids.Any(t => t.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)t) || ((string)t).Length > 128))
                return Reply.BadRequest("请求参数无效", "INVALID_ARGUMENT");
            string key = operation + ":" + requestId;
            // A repeated request id gets the answer of its first run, so nothing is granted or deleted twice.
            if (user.State.MailRequests.TryGetValue(key, out var previous)) return Reply.Ok(previous);
            bool onlyIfRead = body["onlyIfRead"]?.Type == JTokenType.Boolean && (bool)body["onlyIfRead"];
            var now = Time.Now;
            var results = new JArray();
            int succeeded = 0, already = 0, failed = 0;
            foreach (string id in ids.Select(t => (string)t).Distinct(StringComparer.Ordinal))
            {
                var mail = Live(user).FirstOrDefault(m => m.Id == id);
                var result = new JObject { ["mailId"] = id };
                string error = null;
                if (operation == "claim")
                {
                    if (mail == null) error = "MAIL_NOT_FOUND";
                    else if (mail.Attachments.Count == 0) error = "NO_ATTACHMENTS";
                    else if (mail.Claimed)
                    {
                        result["result"] = "alreadyClaimed";
                        result["claimId"] = mail.ClaimId;
                        result["claimedAt"] = Time.Iso(mail.ClaimedAt.Value);
                        result["rewards"] = new JArray();
                        already++;
                    }
                    else
                    {
                        mail.Claimed = true;
                        mail.ClaimId = Ids.New("claim_");
                        mail.ClaimedAt = now;
                        foreach (var a in mail.Attachments) Grant(store, user, a);
                        result["result"] = "claimed";
                        result["claimId"] = mail.ClaimId;
                        result["claimedAt"] = Time.Iso(now);
                        result["rewards"] = new JArray(mail.Attachments.Select(a => Attachment(user, a, baseUrl)));
                        succeeded++;
                    }
                }
                else
                {
                    if (mail == null)
                    {
                        if (user.State.DeletedMails.TryGetValue(id, out var deletedAt))
                        {
                            result["result"] = "alreadyDeleted";
                            result["deletedAt"] = Time.Iso(deletedAt);
                            already++;
                        }
                        else error = "MAIL_NOT_FOUND";
                    }
                    else if (mail.Attachments.Count > 0 && !mail.Claimed) error = "ATTACHMENT_UNCLAIMED";
                    else if (onlyIfRead && Game.IsUnread(user, mail.ReddotId)) error = "MAIL_UNREAD";
                    else
                    {
                        user.State.Mails.Remove(mail);
                        user.State.Notices.Remove(mail.ReddotId);
                        user.State.DeletedMails[id] = now;
                        result["result"] = "deleted";
                        result["deletedAt"] = Time.Iso(now);
                        succeeded++;
                    }
                }
                if (error != null)
                {
                    result["result"] = "failed";
                    result["errorCode"] = error;
                    failed++;
                }
                results.Add(result);
            }
            var batch = new JObject
            {
                ["requestId"] = requestId,
                ["requestedCount"] = results.Count,
                ["succeededCount"] = succeeded,
                ["alreadyProcessedCount"] = already,
                ["failedCount"] = failed,
                ["results"] = results
            };
            user.State.MailRequests[key] = batch;
            if (succeeded > 0) store.Hub.Push(user, "system_mail.updated", new JObject { ["eventId"] = Ids.New("evt_"), ["refreshWindowMs"] = 1000 });
            return Reply.Ok(batch);
        }

        static void Grant(Store store, Account user, MailAttachment a)
        {
            switch (a.AssetType)
            {
                case "item":
                    Game.GrantItem(store, user, a.AssetId, a.Quantity, "mail");
                    break;
                case "wallpaper":
                    Game.UnlockWallpaper(store, user, a.AssetId, "mail");
                    break;
                case "currency":
                    user.State.Wallet[a.AssetId] = (user.State.Wallet.TryGetValue(a.AssetId, out var v) ? v : 0) + a.Quantity;
                    user.State.WalletSeq++;
                    store.Hub.Push(user, "asset.wallet_changed", new JObject
                    {
                        ["seq"] = user.State.WalletSeq, ["balances"] = Game.WalletBalances(user), ["changedAt"] = Time.Iso(Time.Now)
                    });
                    break;
            }
        }

        static bool CanClaim(Mail m) => m.Attachments.Count > 0 && !m.Claimed;

        static JObject Entry(Account user, Mail m) => new JObject
        {
            ["mailId"] = m.Id,
            ["title"] = m.Title,
            ["senderName"] = m.SenderName,
            ["sentAt"] = Time.Iso(m.SentAt),
            ["receivedAt"] = Time.Iso(m.SentAt),
            ["expiresAt"] = Time.Iso(m.ExpiresAt),
            ["hasAttachments"] = m.Attachments.Count > 0,
            ["attachmentStatus"] = m.Attachments.Count == 0 ? "none" : m.Claimed ? "claimed" : "unclaimed",
            ["claimedAt"] = m.ClaimedAt.HasValue ? Time.Iso(m.ClaimedAt.Value) : null,
            ["canClaim"] = CanClaim(m),
            ["canDelete"] = !CanClaim(m),
            ["reddot"] = Game.Reddot(user, m.ReddotId)
        };

        static JObject Attachment(Account user, MailAttachment a, string baseUrl)
        {
            string name = a.AssetType == "item" ? Game.L(user, Catalog.FindItem(a.AssetId)?.NameId ?? a.AssetId)
                : a.AssetType == "wallpaper" ? Game.L(user, Catalog.FindWallpaper(a.AssetId)?.NameId ?? a.AssetId)
                : a.AssetId;
            string iconId = a.AssetType == "item" ? "item_" + a.AssetId : a.AssetType + "_" + a.AssetId;
            return new JObject
            {
                ["attachmentId"] = a.AttachmentId,
                ["assetType"] = a.AssetType,
                ["assetId"] = a.AssetId,
                ["displayName"] = name,
                ["quantity"] = a.Quantity,
                ["icon"] = new JObject { ["assetId"] = iconId, ["variant"] = "default", ["url"] = baseUrl + "/media/img/" + iconId + ".png", ["version"] = 1 }
            };
        }
    }
}
