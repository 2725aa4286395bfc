// Plain stand-in of the program's server: a new account's starting state and the game endpoints read at start and on
// the main pages (bootstrap, voice preference and language, weather, feedback, red dots, inventory, wallpapers, skills,
// static resources, content locale, language packs, affinity).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public static class Game
    {
        public const string CharacterCode = "default";
        static readonly string[] NoticeCategories = { "inventory", "wallpaper", "system_mail" };

        public static void SetUpNewAccount(Store store, Account account)
        {
            var s = account.State;
            s.Wallet["gold"] = 500;
            s.Wallet["battery"] = 2;
            GrantItem(store, account, "food_rice_ball", 3, "signup", false);
            GrantItem(store, account, "tool_camera", 1, "signup", false);
            GrantItem(store, account, "charm_clover", 1, "signup", false);
            foreach (var wp in Catalog.Wallpapers.Where(w => w.Default)) UnlockWallpaper(store, account, wp.Id, "signup", false);
            foreach (var skill in Catalog.Skills)
            {
                GrantSkill(account, skill.Id, skill.Days);
                s.SkillSlots[skill.Slot] = skill.Id;
            }
            s.Credits.Add(new CreditsGroup { GroupId = "grp_signup", SourceType = "signup", Label = "注册赠送", Remaining = 100 });
            Mails.Deliver(store, account, "欢迎来到这里", "你好呀！这是小宠物为你准备的见面礼，记得领取附件哦。", "小宠物",
                new List<MailAttachment>
                {
                    new MailAttachment { AssetType = "item", AssetId = "food_matcha_cookie", Quantity = 2 },
                    new MailAttachment { AssetType = "wallpaper", AssetId = "wp_autumn_street", Quantity = 1 }
                }, 30, false);
        }

        public static string L(Account account, string textId) => Texts.Get(textId, account.State.ContentLocale);

        public static string AddNotice(Account account, string category, string id)
        {
            account.State.Notices[id] = new Notice { Id = id, Category = category, Time = Time.Now };
            return id;
        }

        public static bool IsUnread(Account account, string id) =>
            id != null && account.State.Notices.TryGetValue(id, out var n) && !n.Read;

        public static JToken Reddot(Account account, string id) => IsUnread(account, id) ? new JObject { ["id"] = id } : JValue.CreateNull();

        public static void GrantItem(Store store, Account account, string itemId, int quantity, string source, bool push = true)
        {
            var def = Catalog.FindItem(itemId);
            if (def == null || quantity <= 0) return;
            if (!account.State.Inventory.TryGetValue(itemId, out var owned))
            {
                owned = new OwnedItem { ItemId = itemId, ObtainedAt = Time.Now, ObtainedLocation = source };
                account.State.Inventory[itemId] = owned;
            }
            owned.Quantity += quantity;
            owned.ReddotId = AddNotice(account, "inventory", "inv_" + itemId + "_" + Ids.Token(6));
            if (push)
                store.Hub.Push(account, "inventory.item_added", new JObject
                {
                    ["reason"] = source, ["item_id"] = itemId, ["count"] = quantity, ["refresh_required"] = true
                });
        }

        public static void UnlockWallpaper(Store store, Account account, string wallpaperId, string source, bool push = true)
        {
            if (Catalog.FindWallpaper(wallpaperId) == null || account.State.Wallpapers.ContainsKey(wallpaperId)) return;
            account.State.Wallpapers[wallpaperId] = new OwnedItem
            {
                ItemId = wallpaperId, Quantity = 1, ObtainedAt = Time.Now, ObtainedLocation = source,
                ReddotId = AddNotice(account, "wallpaper", "wallpaper_" + wallpaperId)
            };
            if (push)
                store.Hub.Push(account, "inventory.changed", new JObject
                {
                    ["reason"] = "wallpaper_unlocked", ["item_id"] = wallpaperId, ["count"] = 1, ["refresh_required"] = true
                });
        }

        // Grants a skill for some days, or extends it from its current expiry while it is still running.
        public static JObject GrantSkill(Account account, string skillId, int days)
        {
            var now = Time.Now;
            bool extension = account.State.Skills.TryGetValue(skillId, out var expires) && expires > now;
            expires = (extension ? expires : now).AddDays(days);
            account.State.Skills[skillId] = expires;
            return new JObject
            {
                ["skillId"] = skillId, ["grantStatus"] = extension ? "extended" : "granted", ["durationDays"] = days,
                ["expiresAt"] = Time.Iso(expires), ["remainingSeconds"] = (long)(expires - now).TotalSeconds, ["isExtension"] = extension
            };
        }

        public static void AddAffinity(Store store, Account account, int exp)
        {
            var s = account.State;
            int before = s.AffinityLevel;
            s.AffinityExp += Math.Max(0, exp);
            while (s.AffinityExp >= NextLevelExp(s.AffinityLevel))
            {
                s.AffinityExp -= NextLevelExp(s.AffinityLevel);
                s.AffinityLevel++;
            }
            s.AffinitySeq++;
            var data = Affinity(account);
            data["deltaExp"] = exp;
            data["levelChanged"] = s.AffinityLevel != before;
            store.Hub.Push(account, "profile.affinity_changed", data);
        }

        static int NextLevelExp(int level) => 100 * level;

        public static JObject Affinity(Account account) => new JObject
        {
            ["characterCode"] = CharacterCode,
            ["level"] = account.State.AffinityLevel,
            ["exp"] = account.State.AffinityExp,
            ["nextLevelExp"] = NextLevelExp(account.State.AffinityLevel),
            ["seq"] = account.State.AffinitySeq
        };

        public static JArray WalletBalances(Account account) =>
            new JArray(account.State.Wallet.Select(p => new JObject { ["currencyType"] = p.Key, ["amount"] = p.Value }));

        public static void Map(IEndpointRouteBuilder app, Store store)
        {
            app.MapGet("/game/client/bootstrap", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                var s = user.State;
                var now = Time.Now;
                var travel = Travel.Evaluate(store, user);
                return Reply.Ok(new JObject
                {
                    ["configVersion"] = "standin-1",
                    ["serverTime"] = Time.Ms(now),
                    ["phoneBinding"] = user.MaskedPhone,
                    ["ttsEnabled"] = s.TtsEnabled,
                    ["petBehavior"] = new JObject
                    {
                        ["characterCode"] = CharacterCode,
                        ["state"] = travel.Traveling ? "traveling" : "idle",
                        ["updatedAt"] = Time.Ms(travel.DayStart)
                    },
                    ["wallet"] = new JObject { ["seq"] = s.WalletSeq, ["balances"] = WalletBalances(user) },
                    ["stamina"] = new JObject
                    {
                        ["naturalBalance"] = s.StaminaNatural, ["monthlyBalance"] = 0, ["paidBalance"] = 0,
                        ["totalBalance"] = s.StaminaNatural, ["totalBalanceCap"] = 999, ["paidSpendEnabled"] = false,
                        ["lowStamina"] = s.StaminaNatural < 10, ["version"] = s.StaminaVersion
                    },
                    ["monthlyCard"] = new JObject
                    {
                        ["active"] = false, ["claimableToday"] = false, ["claimedToday"] = false, ["remainingDays"] = 0,
                        ["planId"] = string.Empty, ["displayName"] = string.Empty, ["dailyStamina"] = 0, ["dailyGold"] = 0,
                        ["icon"] = null
                    },
                    ["activeBenefits"] = Credits.ActiveBenefits(user),
                    ["travelRewardNotices"] = new JObject { ["hasUnshownRewards"] = s.UnshownRewards.Count > 0 },
                    ["travelPendingEvents"] = new JObject
                    {
                        ["hasPendingEvents"] = s.TravelEvents.Count > 0,
                        ["runId"] = travel.RunId,
                        ["events"] = new JArray(s.TravelEvents.Select(e => e.Payload))
                    },
                    ["travelEquipmentStatus"] = new JObject
                    {
                        ["slots"] = new JArray(Travel.Slots.Select(slot => new JObject
                        {
                            ["slot"] = slot,
                            ["slotType"] = slot.Substring(0, slot.IndexOf('_')),
                            ["itemId"] = s.Equipment.TryGetValue(slot, out var item) ? item : string.Empty
                        }))
                    },
                    ["news"] = News(user, travel, now),
                    ["stock"] = null
                });
            }));

            app.MapPut("/auth/preferences/voice", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    if (body["tts_enabled"]?.Type != JTokenType.Boolean) return Reply.BadRequest("tts_enabled 必须是布尔值");
                    user.State.TtsEnabled = (bool)body["tts_enabled"];
                    return Reply.Ok(new JObject { ["tts_enabled"] = user.State.TtsEnabled });
                });
            });

            app.MapPost("/tts/voice-config", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    if (body["output_language"]?.Type != JTokenType.Integer) return Reply.BadRequest("output_language 无效");
                    int value = (int)body["output_language"];
                    if (value < 0 || value > 9) return Reply.BadRequest("不支持的语音语种");
                    user.State.OutputLanguage = value;
                    return Reply.Ok(new JObject { ["output_language"] = value });
                });
            });

            app.MapGet("/mcp/tools/weather/current", (HttpContext ctx) =>
            {
                lock (store.Gate)
                {
                    var user = Auth.Authenticate(store, ctx);
                    if (user == null) return Reply.Json(401, new JObject { ["success"] = false, ["message"] = "登录已失效", ["data"] = null });
                    return Reply.Json(200, new JObject { ["success"] = true, ["message"] = string.Empty, ["data"] = Weather(user, Time.Now) });
                }
            });

            app.MapPost("/game/feedback/submit", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    string content = Req.Str(body, "content");
                    if (string.IsNullOrEmpty(content)) return Reply.BadRequest("反馈内容不能为空");
                    if (content.Length > 2000) return Reply.BadRequest("反馈内容不能超过 2000 字");
                    string email = Req.Str(body, "email");
                    if (!string.IsNullOrEmpty(email) && !email.Contains('@')) return Reply.BadRequest("联系邮箱格式不正确");
                    string id = Req.Str(body, "feedbackId");
                    if (string.IsNullOrEmpty(id)) id = Ids.New("fb_");
                    if (!user.State.Feedback.Contains(id))
                    {
                        user.State.Feedback.Add(id);
                        Store.Log("feedback " + id + " from " + user.Id + " [" + Req.Str(body, "feedbackType") + "]: " + content);
                    }
                    return Reply.Ok(new JObject { ["feedbackId"] = id });
                });
            });

            app.MapGet("/notifications/summary", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
                Reply.Ok(new JObject
                {
                    ["categories"] = new JArray(NoticeCategories.Select(c =>
                    {
                        var unread = user.State.Notices.Values.Where(n => n.Category == c && !n.Read).ToList();
                        return new JObject
                        {
                            ["category"] = c,
                            ["unreadCount"] = unread.Count,
                            ["time"] = unread.Count == 0 ? null : Time.Iso(unread.Max(n => n.Time))
                        };
                    }))
                })));

            app.MapPost("/notifications/read", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    if (!(body["notificationIds"] is JArray ids) || ids.Count == 0 || ids.Count > 99)
                        return Reply.BadRequest("notificationIds 数量无效");
                    var cleared = new JArray();
                    foreach (var token in ids)
                    {
                        string id = token.Type == JTokenType.String ? (string)token : null;
                        if (id != null && user.State.Notices.TryGetValue(id, out var notice))
                        {
                            notice.Read = true;
                            cleared.Add(id);
                        }
                    }
                    return Reply.Ok(new JObject { ["clearedIds"] = cleared });
                });
            });

            app.MapGet("/asset/inventory/list", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                string type = ctx.Request.Query["itemType"].ToString();
                string baseUrl = Req.BaseUrl(ctx);
                var items = user.State.Inventory.Values
                    .Where(o => o.Quantity > 0)
                    .Select(o => (owned: o, def: Catalog.FindItem(o.ItemId)))
                    .Where(x => x.def != null && (string.IsNullOrEmpty(type) || string.Equals(x.def.ItemType, type, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(x => x.owned.ObtainedAt)
                    .Select(x => InventoryItem(user, x.owned, x.def, baseUrl));
                return Reply.Ok(new JObject { ["items"] = new JArray(items) });
            }));

            app.MapPost("/asset/inventory/use", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    string itemId = Req.Str(body, "itemId");
                    int quantity = body["quantity"]?.Type == JTokenType.Integer ? (int)body["quantity"] : 1;
                    var def = Catalog.FindItem(itemId);
                    if (def == null || !user.State.Inventory.TryGetValue(itemId, out var owned) || owned.Quantity <= 0)
                        return Reply.NotFound("物品不存在", "ITEM_NOT_FOUND");
                    if (!def.Consumable) return Reply.BadRequest("该物品不能使用", "ITEM_NOT_USABLE");
                    if (quantity <= 0 || quantity > owned.Quantity) return Reply.BadRequest("物品数量不足", "ITEM_NOT_ENOUGH");
                    int before = owned.Quantity;
                    owned.Quantity -= quantity;
                    int exp = def.AffinityExp * quantity;
                    if (exp > 0) AddAffinity(store, user, exp);
                    store.Hub.Push(user, "inventory.changed", new JObject
                    {
                        ["reason"] = "item_used", ["item_id"] = itemId, ["count"] = -quantity, ["refresh_required"] = true
                    });
                    return Reply.Ok(new JObject
                    {
                        ["success"] = true, ["biz_key"] = Ids.New("use_"), ["use_status"] = "used", ["itemId"] = itemId,
                        ["before_quantity"] = before, ["after_quantity"] = owned.Quantity,
                        ["effect_result"] = new JObject { ["affinityExp"] = exp }, ["idempotent_hit"] = false
                    });
                });
            });

            app.MapGet("/game/wallpaper/overview", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                string baseUrl = Req.BaseUrl(ctx);
                return Reply.Ok(new JObject
                {
                    ["currentWallpaperId"] = user.State.CurrentWallpaperId,
                    ["definitions"] = new JArray(Catalog.Wallpapers.Select(w => WallpaperDefinition(user, w, baseUrl)))
                });
            }));

            app.MapGet("/game/skills", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                var now = Time.Now;
                var owned = user.State.Skills;
                var skills = new JArray();
                foreach (var pair in owned)
                {
                    var def = Catalog.FindSkill(pair.Key);
                    int slot = Array.IndexOf(user.State.SkillSlots, pair.Key);
                    skills.Add(new JObject
                    {
                        ["skillId"] = def.Id,
                        ["name"] = L(user, def.NameId),
                        ["description"] = L(user, def.DescriptionId),
                        ["image"] = Media.Image(Req.BaseUrl(ctx), "skill_" + def.Id),
                        ["expiresAt"] = Time.Iso(pair.Value),
                        ["activatedAt"] = Time.Iso(user.CreatedAt),
                        ["remainingSeconds"] = Math.Max(0, (long)(pair.Value - now).TotalSeconds),
                        ["equippedSlot"] = slot >= 0 ? slot : (int?)null
                    });
                }
                return Reply.Ok(new JObject
                {
                    ["serverTime"] = Time.Ms(now),
                    ["version"] = 1,
                    ["skills"] = skills,
                    ["slots"] = new JArray(user.State.SkillSlots.Select((id, i) => new JObject
                    {
                        ["slotIndex"] = i, ["skillId"] = id, ["expired"] = id != null && owned.TryGetValue(id, out var until) && until <= now
                    }))
                });
            }));

            app.MapGet("/game/static/image-resources", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                string b = Req.BaseUrl(ctx);
                JObject Img(string id) => new JObject { ["version"] = 1, ["assetId"] = id, ["variant"] = "default", ["url"] = b + "/media/img/" + id + ".png" };
                return Reply.Ok(new JObject
                {
                    ["generatedAtUtc"] = Time.Iso(user.CreatedAt),
                    ["images"] = new JObject
                    {
                        ["weather"] = new JArray(Catalog.WeatherCodes.Select(c => Img("weather_" + c))),
                        ["travel"] = new JArray(Catalog.Cities.Select(c => Img("travel_cover_" + c.Id))),
                        ["items"] = new JArray(Catalog.Items.Select(i => Img("item_" + i.Id)))
                    },
                    ["audios"] = new JObject
                    {
                        ["exclusive_radio"] = new JArray(Catalog.RadioSongs.Select(id =>
                        {
                            byte[] wav = Media.Wav(id);
                            return new JObject
                            {
                                ["version"] = 1, ["sizeBytes"] = wav.Length, ["durationMs"] = 1000, ["resourceId"] = id,
                                ["url"] = b + "/media/audio/" + id + ".wav", ["mimeType"] = "audio/wav", ["fileExt"] = ".wav",
                                ["checksum"] = Ids.Sha256Hex(wav)
                            };
                        }))
                    }
                });
            }));

            app.MapGet("/game/user/contentLocale", (HttpContext ctx) => Auth.WithUser(store, ctx, user => Reply.Ok(ContentLocale(user))));

            async System.Threading.Tasks.Task<IResult> SetLocale(HttpContext ctx)
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    string locale = Req.Str(body, "locale");
                    if (locale != "zh-CN" && locale != "en" || body["expectedRevision"]?.Type != JTokenType.Integer)
                        return Reply.Fail(400, 400, "不支持的内容语言", new JObject { ["errorCode"] = "CONTENT_LOCALE_INVALID" });
                    if ((long)body["expectedRevision"] != user.State.LocaleRevision)
                    {
                        var conflict = ContentLocale(user);
                        conflict["errorCode"] = "CONTENT_LOCALE_CONFLICT";
                        return Reply.Fail(409, 409, "内容语言已被其他设备修改", conflict);
                    }
                    if (!user.State.LocaleInitialized || user.State.ContentLocale != locale)
                    {
                        user.State.ContentLocale = locale;
                        user.State.LocaleInitialized = true;
                        user.State.LocaleRevision++;
                    }
                    return Reply.Ok(ContentLocale(user));
                });
            }
            app.MapMethods("/game/user/contentLocale", new[] { "PATCH" }, (Delegate)SetLocale);

            app.MapGet("/game/localization/manifest", (HttpContext ctx) => Reply.Ok(Manifest(ctx)));
            app.MapGet("/game/localization/packs/{locale}.json", (string locale) =>
                locale == "zh-CN" || locale == "en" ? Results.Bytes(Pack(locale), "application/json") : Results.NotFound());

            app.MapGet("/profile/affinity/overview", (HttpContext ctx) => Auth.WithUser(store, ctx, user => Reply.Ok(Affinity(user))));
        }

        static JObject ContentLocale(Account user) => new JObject
        {
            ["contentLocale"] = user.State.ContentLocale,
            ["initialized"] = user.State.LocaleInitialized,
            ["revision"] = user.State.LocaleRevision
        };

        public static JObject InventoryItem(Account user, OwnedItem owned, ItemDef def, string baseUrl) => new JObject
        {
            ["itemId"] = def.Id,
            ["nameId"] = def.NameId,
            ["descriptionId"] = def.DescriptionId,
            ["displayName"] = L(user, def.NameId),
            ["description"] = L(user, def.DescriptionId),
            ["displayDescription"] = L(user, def.DescriptionId),
            ["itemIcon"] = Media.Image(baseUrl, "item_" + def.Id),
            ["itemType"] = def.ItemType,
            ["category"] = def.Category,
            ["preview"] = Media.Image(baseUrl, "item_" + def.Id, "preview", 192),
            ["obtainedAt"] = Time.Iso(owned.ObtainedAt),
            ["obtainedLocation"] = owned.ObtainedLocation,
            ["reddot"] = Reddot(user, owned.ReddotId),
            ["consumable"] = def.Consumable,
            ["affinityExp"] = def.AffinityExp,
            ["unlockAffinityLevel"] = 0,
            ["quantity"] = owned.Quantity,
            ["virtualQuantity"] = 0,
            ["owned"] = true,
            ["source"] = owned.ObtainedLocation,
            ["monthlyUnlocked"] = false,
            ["available"] = true,
            ["unavailableReason"] = null,
            ["locked"] = false,
            ["expiresAt"] = null,
            ["metadata"] = new JObject()
        };

        static JObject WallpaperDefinition(Account user, WallpaperDef w, string baseUrl)
        {
            user.State.Wallpapers.TryGetValue(w.Id, out var owned);
            byte[] png = Media.Png(w.Id, w.Width, w.Height);
            var def = new JObject
            {
                ["wallpaperId"] = w.Id,
                ["nameId"] = w.NameId,
                ["descriptionId"] = w.DescriptionId,
                ["reddot"] = owned == null ? JValue.CreateNull() : Reddot(user, owned.ReddotId),
                ["media"] = new JObject
                {
                    ["assetId"] = w.Id, ["variant"] = "original", ["version"] = 1,
                    ["url"] = baseUrl + "/media/wallpapers/" + w.Id + ".png", ["mimeType"] = "image/png", ["fileExt"] = ".png",
                    ["sizeBytes"] = png.Length, ["width"] = w.Width, ["height"] = w.Height, ["durationMs"] = 0,
                    ["checksum"] = Ids.Sha256Hex(png)
                },
                ["thumbnail"] = Media.Image(baseUrl, "wallpaper_thumb_" + w.Id, "thumbnail"),
                ["preview"] = Media.Image(baseUrl, "wallpaper_preview_" + w.Id, "preview", 192),
                ["sourceType"] = w.Default ? "default" : "reward",
                ["displayName"] = L(user, w.NameId),
                ["description"] = L(user, w.DescriptionId),
                ["displayDescription"] = L(user, w.DescriptionId),
                ["rarity"] = w.Rarity,
                ["mediaType"] = "image",
                ["tags"] = new JArray(w.Rarity),
                ["isUnlocked"] = owned != null,
                ["favorite"] = user.State.FavoriteWallpapers.Contains(w.Id),
                ["metadata"] = new JObject()
            };
            if (owned != null)
            {
                def["obtainedAt"] = Time.Iso(owned.ObtainedAt);
                def["obtainedLocation"] = owned.ObtainedLocation;
            }
            return def;
        }

        // Today's weather for the user: a city and weather picked from the user id and the date.
        public static JObject Weather(Account user, DateTimeOffset now)
        {
            var city = Catalog.Cities[Ids.Hash(user.Id + "|city|" + now.UtcDateTime.ToString("yyyy-MM-dd")) % Catalog.Cities.Length];
            var country = Catalog.CountryOf(city);
            var local = now.ToOffset(TimeSpan.FromHours(country.UtcOffsetHours));
            var w = WeatherFor(city, local);
            string zh = user.State.ContentLocale != "en" ? "zh" : "en";
            return new JObject
            {
                ["monthDay"] = local.ToString("MM-dd", CultureInfo.InvariantCulture),
                ["weekdayText"] = zh == "zh" ? "星期" + "日一二三四五六"[(int)local.DayOfWeek] : local.DayOfWeek.ToString(),
                ["weekdayEnglish"] = local.DayOfWeek.ToString(),
                ["timezone"] = country.Timezone,
                ["city"] = L(user, city.NameId),
                ["cityNameId"] = city.NameId,
                ["weather"] = w.code,
                ["temperatureC"] = w.temperature,
                ["reason"] = string.Empty,
                ["fetchedAt"] = Time.Iso(now)
            };
        }

        // Weather of a city on a local day: the code and a temperature that follows the season.
        public static (string code, double temperature, string zh, string en) WeatherFor(CityDef city, DateTimeOffset local)
        {
            int h = Ids.Hash(city.Id + "|" + local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            int index = h % Catalog.WeatherCodes.Length;
            double season = Math.Cos((local.Month - 7) / 12.0 * 2 * Math.PI);
            double temperature = Math.Round(12 + 14 * season + (h >> 8) % 7 - 3, 1);
            if (Catalog.WeatherCodes[index] == "snow" && temperature > 2) index = 2;
            return (Catalog.WeatherCodes[index], temperature, Catalog.WeatherNames[index][0], Catalog.WeatherNames[index][1]);
        }

        static JObject News(Account user, Travel.Snapshot travel, DateTimeOffset now)
        {
            string batch = "news_" + now.UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var items = new JArray();
            bool en = user.State.ContentLocale == "en";
            if (travel.City != null)
            {
                string city = L(user, travel.City.NameId);
                items.Add(NewsItem(batch, "travel_" + travel.RunId, en ? "The pet is travelling in " + city : "小宠物正在" + city + "旅行",
                    en ? "Day " + travel.Day + " of " + travel.TotalDays + "." : "旅途第 " + travel.Day + " 天，共 " + travel.TotalDays + " 天。", "travel", now));
            }
            int unread = user.State.Mails.Count(m => IsUnread(user, m.ReddotId));
            if (unread > 0)
                items.Add(NewsItem(batch, "mail_" + unread, en ? "You have " + unread + " unread mail" : "你有 " + unread + " 封未读邮件",
                    en ? "Open the mailbox to read them." : "打开邮箱看看吧。", "mail", now));
            if (items.Count == 0) return null;
            return new JObject { ["batchId"] = batch, ["items"] = items, ["totalCount"] = items.Count, ["pushedAt"] = Time.Iso(now) };
        }

        static JObject NewsItem(string batch, string key, string title, string summary, string category, DateTimeOffset now) => new JObject
        {
            ["newsKey"] = key, ["title"] = title, ["summary"] = summary, ["source"] = "standin", ["category"] = category,
            ["tags"] = new JArray(category), ["fetchedAt"] = Time.Iso(now), ["batchId"] = batch
        };

        static JObject Manifest(HttpContext ctx)
        {
            // Packs are listed with https URLs, as the client accepts no other scheme: the stand-in's own https address
            // (BackendServer adds one), else https on the host the request came to.
            var addresses = ctx.RequestServices.GetService<IServer>()?.Features.Get<IServerAddressesFeature>()?.Addresses;
            string https = addresses?.FirstOrDefault(a => a.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
            string host = https != null ? new Uri(https).Authority : ctx.Request.Host.Value;
            var packs = new JArray(new[] { "zh-CN", "en" }.Select(locale => new JObject
            {
                ["locale"] = locale,
                ["version"] = "1",
                ["url"] = "https://" + host + "/game/localization/packs/" + locale + ".json",
                ["sha256"] = Ids.Sha256Hex(Pack(locale))
            }));
            return new JObject
            {
                ["schemaVersion"] = 1,
                ["releaseId"] = "standin-" + Ids.Sha256Hex(Pack("zh-CN")).Substring(0, 12),
                ["defaultLocale"] = "zh-CN",
                ["localeAliases"] = new JObject { ["zh"] = "zh-CN", ["zh-Hans"] = "zh-CN", ["cn"] = "zh-CN", ["en-US"] = "en", ["en-GB"] = "en" },
                ["languagePacks"] = packs
            };
        }

        static byte[] Pack(string locale)
        {
            // The catalog adds its texts when it is first touched.
            _ = Catalog.Items.Length;
            var texts = new JObject();
            foreach (var pair in Texts.All.OrderBy(p => p.Key, StringComparer.Ordinal))
                texts[pair.Key] = locale == "en" ? pair.Value[1] : pair.Value[0];
            var pack = new JObject { ["locale"] = locale, ["version"] = "1", ["texts"] = texts };
            return new UTF8Encoding(false).GetBytes(pack.ToString(Formatting.None));
        }
    }
}
