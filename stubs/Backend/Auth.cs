// Plain stand-in of the program's server: accounts, verification codes, sessions and tokens (login, register, refresh,
// auto-login, logout, revocation, phone binding, password reset) and the Bearer check used by the other endpoints.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public static class Auth
    {
        static readonly string[] PhonePurposes = { "login", "reset_password", "bind_phone", "unbind_phone" };
        static readonly string[] EmailPurposes = { "register", "reset_password" };

        // The signed-in account of a request with a valid Bearer access token; null otherwise. Call under store.Gate.
        public static Account Authenticate(Store store, HttpContext ctx)
        {
            string header = ctx.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            return ValidAccess(store, header.Substring(7).Trim())?.Account;
        }

        public static Session ValidAccess(Store store, string token)
        {
            var session = store.FindByAccess(token);
            return session != null && !session.Revoked && session.AccessExpiresAt > Time.Now ? session : null;
        }

        // Runs body with the signed-in account under the store lock, or answers HTTP 401.
        public static IResult WithUser(Store store, HttpContext ctx, Func<Account, IResult> body)
        {
            lock (store.Gate)
            {
                var account = Authenticate(store, ctx);
                if (account == null) return Reply.Unauthorized("登录已失效，请重新登录");
                return body(account);
            }
        }

        public static void Map(IEndpointRouteBuilder app, Store store)
        {
            app.MapPost("/auth/email/code/send", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                string email = Req.Str(body, "email")?.ToLowerInvariant();
                string purpose = Req.Str(body, "purpose");
                lock (store.Gate)
                {
                    if (!IsEmail(email)) return Reply.BadRequest("邮箱格式不正确");
                    if (!EmailPurposes.Contains(purpose)) return Reply.BadRequest("验证码用途不正确");
                    bool exists = store.FindByEmail(email) != null;
                    if (purpose == "register" && exists) return Reply.Fail(409, 409, "该邮箱已注册");
                    if (purpose == "reset_password" && !exists) return Reply.NotFound("该邮箱未注册");
                    return SendCode(store, ctx, email, purpose);
                }
            });

            app.MapPost("/auth/phone/code/send", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                string raw = Req.Str(body, "phone");
                string purpose = Req.Str(body, "purpose");
                lock (store.Gate)
                {
                    if (!PhonePurposes.Contains(purpose)) return Reply.BadRequest("验证码用途不正确");
                    string phone = Phones.Normalize(raw);
                    if (purpose == "bind_phone" || purpose == "unbind_phone")
                    {
                        var user = Authenticate(store, ctx);
                        if (user == null) return Reply.Unauthorized("登录已失效，请重新登录");
                        if (purpose == "unbind_phone")
                        {
                            if (string.IsNullOrEmpty(user.Phone)) return Reply.BadRequest("当前账号未绑定手机号");
                            if (!SameBoundPhone(user, raw)) return Reply.BadRequest("手机号与绑定手机号不一致");
                            return SendCode(store, ctx, user.Phone, purpose);
                        }
                        if (!Phones.IsValid(phone)) return Reply.BadRequest("手机号格式不正确");
                        if (!string.IsNullOrEmpty(user.Phone)) return Reply.Fail(409, 409, "当前账号已绑定手机号");
                        if (store.FindByPhone(phone) != null) return Reply.Fail(409, 409, "该手机号已绑定其他账号");
                        return SendCode(store, ctx, phone, purpose);
                    }
                    if (!Phones.IsValid(phone)) return Reply.BadRequest("手机号格式不正确");
                    if (purpose == "reset_password" && store.FindByPhone(phone) == null) return Reply.NotFound("该手机号未注册");
                    return SendCode(store, ctx, phone, purpose);
                }
            });

            app.MapPost("/auth/account/register", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                string email = Req.Str(body, "email")?.ToLowerInvariant();
                string password = (string)body["password"];
                lock (store.Gate)
                {
                    if (!IsEmail(email)) return Reply.BadRequest("邮箱格式不正确");
                    if (!IsPassword(password)) return Reply.BadRequest("密码需为 6 到 32 位可见字符");
                    if (store.FindByEmail(email) != null) return Reply.Fail(409, 409, "该邮箱已注册");
                    if (!ConsumeCode(store, email, "register", Req.Str(body, "verification_code")))
                        return Reply.BadRequest("验证码错误或已过期");
                    var account = store.CreateAccount(email, null, password);
                    return Reply.Ok(LoginData(store, NewSession(store, account, Req.Str(body, "device_id"))));
                }
            });

            app.MapPost("/auth/login/password", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                string name = Req.Str(body, "account");
                string password = (string)body["password"];
                lock (store.Gate)
                {
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password)) return Reply.BadRequest("请输入账号和密码");
                    var account = name.Contains('@') ? store.FindByEmail(name.ToLowerInvariant()) : store.FindByPhone(Phones.Normalize(name));
                    if (account == null || !account.CheckPassword(password)) return Reply.Fail(401, 401, "账号或密码错误");
                    return Reply.Ok(LoginData(store, NewSession(store, account, Req.Str(body, "device_id"))));
                }
            });

            app.MapPost("/auth/login/phone-code", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                lock (store.Gate)
                {
                    string phone = Phones.Normalize(Req.Str(body, "phone"));
                    if (!Phones.IsValid(phone)) return Reply.BadRequest("手机号格式不正确");
                    if (!ConsumeCode(store, phone, "login", Req.Str(body, "verification_code")))
                        return Reply.BadRequest("验证码错误或已过期");
                    // A first login with a phone number opens an account for it.
                    var account = store.FindByPhone(phone) ?? store.CreateAccount(null, phone, null);
                    return Reply.Ok(LoginData(store, NewSession(store, account, Req.Str(body, "device_id"))));
                }
            });

            app.MapPost("/auth/password/reset/email", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                string email = Req.Str(body, "email")?.ToLowerInvariant();
                string password = (string)body["new_password"];
                lock (store.Gate)
                {
                    var account = store.FindByEmail(email);
                    if (account == null) return Reply.NotFound("该邮箱未注册");
                    if (!IsPassword(password)) return Reply.BadRequest("密码需为 6 到 32 位可见字符");
                    if (!ConsumeCode(store, email, "reset_password", Req.Str(body, "verification_code")))
                        return Reply.BadRequest("验证码错误或已过期");
                    ResetPassword(store, account, password);
                    return Reply.Ok(null, "密码已重置");
                }
            });

            app.MapPost("/auth/password/reset/phone", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                string password = (string)body["new_password"];
                lock (store.Gate)
                {
                    string phone = Phones.Normalize(Req.Str(body, "phone"));
                    var account = store.FindByPhone(phone);
                    if (account == null) return Reply.NotFound("该手机号未注册");
                    if (!IsPassword(password)) return Reply.BadRequest("密码需为 6 到 32 位可见字符");
                    if (!ConsumeCode(store, phone, "reset_password", Req.Str(body, "verification_code")))
                        return Reply.BadRequest("验证码错误或已过期");
                    ResetPassword(store, account, password);
                    return Reply.Ok(new JObject(), "密码已重置");
                }
            });

            app.MapPost("/auth/phone/bind", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    string phone = Phones.Normalize(Req.Str(body, "phone"));
                    if (!Phones.IsValid(phone)) return Reply.BadRequest("手机号格式不正确");
                    if (!string.IsNullOrEmpty(user.Phone)) return Reply.Fail(409, 409, "当前账号已绑定手机号");
                    if (store.FindByPhone(phone) != null) return Reply.Fail(409, 409, "该手机号已绑定其他账号");
                    if (!ConsumeCode(store, phone, "bind_phone", Req.Str(body, "verification_code")))
                        return Reply.BadRequest("验证码错误或已过期");
                    user.Phone = phone;
                    Store.Log("phone bound " + user.Id + " " + phone);
                    return Reply.Ok(new JObject { ["bound"] = true, ["phone"] = user.MaskedPhone });
                });
            });

            app.MapPost("/auth/phone/unbind", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    if (string.IsNullOrEmpty(user.Phone)) return Reply.BadRequest("当前账号未绑定手机号");
                    if (!SameBoundPhone(user, Req.Str(body, "phone"))) return Reply.BadRequest("手机号与绑定手机号不一致");
                    if (string.IsNullOrEmpty(user.Email))
                        return Reply.BadRequest("该账号没有绑定邮箱，解绑后将无法登录");
                    if (!ConsumeCode(store, user.Phone, "unbind_phone", Req.Str(body, "verification_code")))
                        return Reply.BadRequest("验证码错误或已过期");
                    Store.Log("phone unbound " + user.Id);
                    user.Phone = null;
                    return Reply.Ok(new JObject { ["unbound"] = true });
                });
            });

            app.MapPost("/auth/logout", (HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    string header = ctx.Request.Headers.Authorization.ToString();
                    var session = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                        ? ValidAccess(store, header.Substring(7).Trim()) : null;
                    if (session == null) return Reply.Unauthorized("登录已失效，请重新登录");
                    Revoke(store, session);
                    return Reply.Ok(null, "已退出登录");
                }
            });

            app.MapPost("/auth/login/auto", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                lock (store.Gate)
                {
                    var session = ValidAccess(store, Req.Str(body, "access_token"));
                    if (session == null) return Reply.Unauthorized("登录已失效，请重新登录");
                    return Reply.Ok(new JObject { ["memory_namespace_id"] = session.Account.MemoryNamespace });
                }
            });

            app.MapPost("/auth/refresh", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                string token = Req.Str(body, "refresh_token");
                string requestId = Req.Str(body, "refresh_request_id");
                lock (store.Gate)
                {
                    if (string.IsNullOrEmpty(token)) return Reply.Unauthorized("缺少刷新凭证");
                    var now = Time.Now;
                    var session = store.Sessions.Values.FirstOrDefault(s => s.RefreshToken == token);
                    if (session == null)
                    {
                        // A retry of the same hosted refresh inside the replay window gets the same answer.
                        var replay = store.Sessions.Values.FirstOrDefault(s => s.PreviousRefreshToken == token);
                        if (replay != null && !replay.Revoked && requestId != null && replay.LastRefreshRequestId == requestId
                            && now - replay.LastRefreshAt <= TimeSpan.FromSeconds(store.Options.RefreshReplayWindowSeconds))
                            return Reply.Ok(replay.LastRefreshData);
                        return Reply.Unauthorized("刷新凭证无效，请重新登录");
                    }
                    if (session.Revoked || session.RefreshExpiresAt <= now) return Reply.Unauthorized("刷新凭证已过期，请重新登录");
                    session.PreviousRefreshToken = session.RefreshToken;
                    session.LastRefreshRequestId = requestId;
                    session.LastRefreshAt = now;
                    session.Revision++;
                    session.AccessToken = "at_" + Ids.Token();
                    session.AccessExpiresAt = now.AddSeconds(store.Options.AccessTokenSeconds);
                    session.RefreshToken = "rt_" + Ids.Token();
                    session.RefreshExpiresAt = now.AddSeconds(store.Options.RefreshTokenSeconds);
                    session.LastRefreshData = LoginData(store, session);
                    Store.Log("session " + session.Id + " refreshed, credential_revision " + session.Revision);
                    return Reply.Ok(session.LastRefreshData);
                }
            });

            app.MapPost("/auth/session/revoke", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                string sessionId = Req.Str(body, "session_id");
                string token = Req.Str(body, "revocation_token");
                string requestId = Req.Str(body, "revoke_request_id");
                lock (store.Gate)
                {
                    var session = token == null ? null : store.Sessions.Values.FirstOrDefault(s => s.Id == sessionId && s.RevocationToken == token);
                    if (session == null) return Reply.NotFound("会话不存在");
                    Revoke(store, session);
                    return Reply.Ok(new JObject { ["revoked"] = true, ["session_id"] = session.Id, ["revoke_request_id"] = requestId });
                }
            });
        }

        public static JObject LoginData(Store store, Session s)
        {
            var now = Time.Now;
            long accessIn = Math.Max(1, (long)(s.AccessExpiresAt - now).TotalSeconds);
            long refreshIn = Math.Max(1, (long)(s.RefreshExpiresAt - now).TotalSeconds);
            return new JObject
            {
                ["host_session"] = new JObject
                {
                    ["uuid"] = s.Account.Id,
                    ["session_id"] = s.Id,
                    ["credential_revision"] = s.Revision.ToString(),
                    ["refresh_replay_window_seconds"] = store.Options.RefreshReplayWindowSeconds,
                    ["access_expires_at"] = Time.Iso(s.AccessExpiresAt),
                    ["refresh_expires_at"] = Time.Iso(s.RefreshExpiresAt),
                    ["revocation_token"] = s.RevocationToken
                },
                ["token_type"] = "Bearer",
                ["access_token"] = s.AccessToken,
                ["refresh_token"] = s.RefreshToken,
                ["expires_in"] = accessIn,
                ["refresh_expires_in"] = refreshIn,
                ["memory_namespace_id"] = s.Account.MemoryNamespace
            };
        }

        static Session NewSession(Store store, Account account, string deviceId)
        {
            var now = Time.Now;
            var session = new Session
            {
                Id = "sess_" + Guid.NewGuid().ToString("N"),
                Account = account,
                DeviceId = deviceId,
                Revision = 1,
                AccessToken = "at_" + Ids.Token(),
                AccessExpiresAt = now.AddSeconds(store.Options.AccessTokenSeconds),
                RefreshToken = "rt_" + Ids.Token(),
                RefreshExpiresAt = now.AddSeconds(store.Options.RefreshTokenSeconds),
                RevocationToken = "rv_" + Ids.Token()
            };
            store.Sessions[session.Id] = session;
            Store.Log("login " + account.Id + " session " + session.Id);
            return session;
        }

        static void Revoke(Store store, Session session)
        {
            if (session.Revoked) return;
            session.Revoked = true;
            Store.Log("session " + session.Id + " revoked");
        }

        static void ResetPassword(Store store, Account account, string password)
        {
            account.SetPassword(password);
            foreach (var s in store.Sessions.Values.Where(s => s.Account == account)) Revoke(store, s);
            Store.Log("password reset " + account.Id);
        }

        static IResult SendCode(Store store, HttpContext ctx, string target, string purpose)
        {
            var now = Time.Now;
            string key = target + "|" + purpose;
            if (store.Codes.TryGetValue(key, out var last) && now < last.SentAt.AddSeconds(store.Options.CodeCooldownSeconds))
            {
                int wait = (int)Math.Ceiling((last.SentAt.AddSeconds(store.Options.CodeCooldownSeconds) - now).TotalSeconds);
                ctx.Response.Headers["Retry-After"] = wait.ToString();
                return Reply.Fail(429, 429, "发送过于频繁，请 " + wait + " 秒后再试", new JObject { ["cooldown_seconds"] = wait });
            }
            var entry = new CodeEntry
            {
                Target = target,
                Purpose = purpose,
                Code = Ids.Digits(6),
                SentAt = now,
                ExpiresAt = now.AddSeconds(store.Options.CodeLifetimeSeconds)
            };
            store.Codes[key] = entry;
            store.CodeLog.Add(entry);
            Console.WriteLine("[backend] verification code for " + target + " (" + purpose + "): " + entry.Code);
            return Reply.Ok(new JObject { ["cooldown_seconds"] = store.Options.CodeCooldownSeconds }, "验证码已发送");
        }

        static bool ConsumeCode(Store store, string target, string purpose, string code)
        {
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(code)) return false;
            if (!store.Codes.TryGetValue(target + "|" + purpose, out var entry)) return false;
            if (entry.Used || entry.ExpiresAt <= Time.Now) return false;
            if (entry.Code != code.Trim())
            {
                // Five wrong guesses spend the code.
                if (++entry.FailedAttempts >= 5) entry.Used = true;
                return false;
            }
            entry.Used = true;
            return true;
        }

        static bool SameBoundPhone(Account user, string raw)
        {
            if (string.IsNullOrEmpty(raw) || string.IsNullOrEmpty(user.Phone)) return false;
            if (raw.Contains('*')) return raw.Trim() == user.MaskedPhone;
            return Phones.Normalize(raw) == user.Phone;
        }

        static bool IsEmail(string email) => email != null && email.Length <= 254 &&
            Regex.IsMatch(email, @"^[^@\s]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+$");

        static bool IsPassword(string password) => password != null && password.Length >= 6 && password.Length <= 32 && password.All(c => c >= '!' && c <= '~');
    }
}
