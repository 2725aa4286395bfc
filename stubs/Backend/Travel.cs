// Plain stand-in of the program's server: the pet's journeys. A journey is worked out from the account's age (three days
// away, one day home, the city picked from the user id and the journey number); from that come the travel pages,
// letters, footprints, tips, the map and the archive, radio, journey rewards, travel phases and events, and travel equipment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public static class Travel
    {
        public static readonly string[] Slots = { "food_1", "food_2", "tool_1", "tool_2", "charm_1" };
        const int TravelDays = 3;
        const int CycleDays = TravelDays + 1;

        public sealed class Snapshot
        {
            public bool Traveling;
            public int RunIndex;
            public string RunId;
            public CityDef City;
            public CountryDef Country;
            public SpotDef Spot;
            public int Day;
            public int TotalDays = TravelDays;
            public DateTimeOffset DayStart;
        }

        sealed class VisitedDay
        {
            public int Run;
            public int Day;
            public CityDef City;
            public SpotDef Spot;
            public DateTimeOffset Date;
        }

        static int DayNumber(Account user, DateTimeOffset now) => (int)(now.UtcDateTime.Date - user.TravelStart.UtcDateTime.Date).TotalDays;

        static CityDef RunCity(Account user, int run) => Catalog.Cities[Ids.Hash(user.Id + "|run|" + run) % Catalog.Cities.Length];

        // The city the pet is in today, or null on a home day; no side effects.
        public static CityDef CityToday(Account user)
        {
            int d = Math.Max(0, DayNumber(user, Time.Now));
            return d % CycleDays < TravelDays ? RunCity(user, d / CycleDays) : null;
        }

        static string RunId(Account user, int run) => "run_" + user.Id.Substring(0, 8) + "_" + run;

        // Where the pet is today; journeys that ended since the last look hand out their rewards.
        public static Snapshot Evaluate(Store store, Account user)
        {
            var now = Time.Now;
            int d = Math.Max(0, DayNumber(user, now));
            int run = d / CycleDays, day = d % CycleDays;
            var snap = new Snapshot
            {
                RunIndex = run,
                Traveling = day < TravelDays,
                DayStart = new DateTimeOffset(user.TravelStart.UtcDateTime.Date.AddDays(d), TimeSpan.Zero)
            };
            if (snap.Traveling)
            {
                snap.RunId = RunId(user, run);
                snap.City = RunCity(user, run);
                snap.Country = Catalog.CountryOf(snap.City);
                snap.Day = day + 1;
                snap.Spot = snap.City.Spots[day % snap.City.Spots.Length];
            }
            int completed = d >= TravelDays ? (d - TravelDays) / CycleDays + 1 : 0;
            while (user.State.RewardedRuns < completed) Complete(store, user, user.State.RewardedRuns++);
            if (!snap.Traveling) user.State.TravelEvents.Clear();
            else if (user.State.TravelPhaseKey != snap.RunId + "|" + snap.Day)
            {
                // The pet moved on to today's spot since the last look.
                user.State.TravelPhaseKey = snap.RunId + "|" + snap.Day;
                var spots = snap.City.Spots;
                store.Hub.Push(user, "travel.phase", new JObject
                {
                    ["runId"] = snap.RunId, ["phase"] = "at_spot",
                    ["previousSpotId"] = day > 0 ? spots[(day - 1) % spots.Length].Id : string.Empty,
                    ["currentSpotId"] = snap.Spot.Id,
                    ["nextSpotId"] = day + 1 < TravelDays ? spots[(day + 1) % spots.Length].Id : string.Empty,
                    ["timestamp"] = Time.Iso(now)
                });
            }
            return snap;
        }

        static void Complete(Store store, Account user, int run)
        {
            var city = RunCity(user, run);
            var reward = Catalog.Items[Ids.Hash(user.Id + "|reward|" + run) % Catalog.Items.Length];
            Game.GrantItem(store, user, reward.Id, 1, "travel", false);
            user.State.UnshownRewards.Add(new JObject
            {
                ["rewardId"] = RunId(user, run) + "_" + reward.Id,
                ["rewardType"] = "item",
                ["title"] = Game.L(user, reward.NameId),
                ["nameId"] = reward.NameId,
                ["itemId"] = reward.Id,
                ["amount"] = 1
            });
            user.State.TravelEvents.Clear();
            Store.Log("journey " + RunId(user, run) + " to " + city.Id + " finished for " + user.Id + ", reward " + reward.Id);
            store.Hub.Push(user, "travel.notice", new JObject
            {
                ["noticeType"] = "completed", ["runId"] = RunId(user, run),
                ["message"] = Game.L(user, city.NameId), ["payload"] = new JObject { ["cityId"] = city.Id }
            });
            store.Hub.Push(user, "pet.travel_reward_notice", new JObject { ["travelId"] = RunId(user, run), ["noticeTime"] = Time.Ms(Time.Now) });
        }

        static List<VisitedDay> History(Account user, Snapshot snap)
        {
            var list = new List<VisitedDay>();
            for (int run = 0; run <= snap.RunIndex; run++)
            {
                var city = RunCity(user, run);
                int days = run < snap.RunIndex || !snap.Traveling ? TravelDays : snap.Day;
                for (int day = 0; day < days; day++)
                    list.Add(new VisitedDay
                    {
                        Run = run, Day = day + 1, City = city, Spot = city.Spots[day % city.Spots.Length],
                        Date = new DateTimeOffset(user.TravelStart.UtcDateTime.Date.AddDays(run * CycleDays + day), TimeSpan.Zero)
                    });
            }
            return list;
        }

        static string Date(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        static JObject Cover(string baseUrl, string assetId) => new JObject
        {
            ["assetId"] = assetId, ["variant"] = "default", ["url"] = baseUrl + "/media/img/" + assetId + ".png",
            ["mimeType"] = "image/png", ["version"] = 1, ["width"] = 96, ["height"] = 96
        };

        public static void Map(IEndpointRouteBuilder app, Store store)
        {
            app.MapGet("/game/travel/home", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                var snap = Evaluate(store, user);
                var history = History(user, snap);
                bool en = user.State.ContentLocale == "en";
                var card = new JObject
                {
                    ["isTraveling"] = snap.Traveling,
                    ["status"] = snap.Traveling ? "traveling" : "home",
                    ["runId"] = snap.RunId,
                    ["currentDay"] = snap.Traveling ? snap.Day : 0,
                    ["totalDays"] = TravelDays,
                    ["historySpotText"] = en ? "Spots visited: " + history.Count : "已去过 " + history.Count + " 个景点"
                };
                string hero;
                if (snap.Traveling)
                {
                    string city = Game.L(user, snap.City.NameId), spot = Game.L(user, snap.Spot.NameId);
                    card["cityNameId"] = snap.City.NameId;
                    card["spotNameId"] = snap.Spot.NameId;
                    card["provinceNameId"] = snap.City.ProvinceNameId;
                    card["cityId"] = snap.City.Id;
                    card["cityName"] = city;
                    card["provinceName"] = Game.L(user, snap.City.ProvinceNameId);
                    card["spotId"] = snap.Spot.Id;
                    card["spotName"] = spot;
                    card["cover"] = Cover(Req.BaseUrl(ctx), "travel_cover_" + snap.City.Id);
                    card["statusText"] = en ? "Day " + snap.Day + " of " + TravelDays + " at " + spot : "旅途第 " + snap.Day + "/" + TravelDays + " 天 · " + spot;
                    hero = en ? "The pet is travelling in " + city : "小宠物正在" + city + "旅行";
                }
                else
                {
                    card["statusText"] = en ? "Resting at home, leaving again tomorrow" : "在家休息，明天再出发";
                    hero = en ? "The pet is resting at home" : "小宠物在家休息";
                }
                var data = new JObject
                {
                    ["serverTime"] = Time.Iso(Time.Now),
                    ["heroTitle"] = hero,
                    ["travelCard"] = card,
                    ["exclusiveRadio"] = new JObject
                    {
                        ["radioId"] = "exclusive_radio",
                        ["radioName"] = en ? "Pet Radio" : "小宠物电台",
                        ["playMode"] = "random",
                        ["resourceIds"] = new JArray(Catalog.RadioSongs)
                    }
                };
                if (snap.Traveling)
                {
                    data["countryNameId"] = snap.Country.NameId;
                    data["countryName"] = Game.L(user, snap.Country.NameId);
                }
                return Reply.Ok(data);
            }));

            app.MapGet("/game/travel/detail", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                var snap = Evaluate(store, user);
                if (!snap.Traveling) return NotTraveling();
                var now = Time.Now;
                var local = now.ToOffset(TimeSpan.FromHours(snap.Country.UtcOffsetHours));
                var weather = Game.WeatherFor(snap.City, local);
                bool en = user.State.ContentLocale == "en";
                return Reply.Ok(new JObject
                {
                    ["countryId"] = snap.Country.Id,
                    ["countryNameId"] = snap.Country.NameId,
                    ["countryName"] = Game.L(user, snap.Country.NameId),
                    ["travelDetail"] = new JObject
                    {
                        ["cityId"] = snap.City.Id,
                        ["cityName"] = Game.L(user, snap.City.NameId),
                        ["cityNameId"] = snap.City.NameId,
                        ["spotNameId"] = snap.Spot.NameId,
                        ["provinceNameId"] = snap.City.ProvinceNameId,
                        ["provinceName"] = Game.L(user, snap.City.ProvinceNameId),
                        ["spotId"] = snap.Spot.Id,
                        ["spotName"] = Game.L(user, snap.Spot.NameId),
                        ["currentDay"] = snap.Day,
                        ["totalDays"] = TravelDays,
                        ["timezone"] = snap.Country.Timezone,
                        ["localDate"] = local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        ["localTime"] = local.ToString("HH:mm", CultureInfo.InvariantCulture),
                        ["localWeekday"] = ((int)local.DayOfWeek + 6) % 7 + 1,
                        ["background"] = new JObject { ["image"] = Media.Image(Req.BaseUrl(ctx), "travel_bg_" + snap.City.Id, "background", 192) },
                        ["weather"] = new JObject
                        {
                            ["temperatureC"] = weather.temperature,
                            ["conditionCode"] = weather.code,
                            ["conditionText"] = en ? weather.en : weather.zh,
                            ["updatedAt"] = Time.Iso(now)
                        }
                    },
                    ["countryRadio"] = Radio(user, snap, Req.BaseUrl(ctx))
                });
            }));

            app.MapGet("/game/travel/radio/current", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                var snap = Evaluate(store, user);
                return snap.Traveling ? Reply.Ok(Radio(user, snap, Req.BaseUrl(ctx))) : NotTraveling();
            }));

            app.MapGet("/game/travel/letter/list", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                var snap = Evaluate(store, user);
                var letters = History(user, snap).OrderByDescending(v => v.Date).Take(30).Select(v => new JObject
                {
                    ["letterId"] = LetterId(v),
                    ["cityName"] = Game.L(user, v.City.NameId),
                    ["letterDate"] = Date(v.Date),
                    ["sealDate"] = Date(v.Date),
                    ["summary"] = LetterText(user, v).Split('\n')[0],
                    ["contentLocale"] = user.State.ContentLocale,
                    ["placeDisplayName"] = Game.L(user, v.Spot.NameId),
                    ["isRead"] = user.State.ReadLetters.Contains(LetterId(v))
                });
                return Reply.Ok(new JObject { ["letters"] = new JArray(letters) });
            }));

            app.MapPost("/game/travel/letter/detail", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    var snap = Evaluate(store, user);
                    var v = History(user, snap).FirstOrDefault(x => LetterId(x) == Req.Str(body, "letterId"));
                    if (v == null) return Reply.NotFound("信件不存在");
                    bool changed = user.State.ReadLetters.Add(LetterId(v));
                    return Reply.Ok(new JObject
                    {
                        ["letter"] = new JObject
                        {
                            ["letterId"] = LetterId(v),
                            ["cityNameEn"] = Texts.Get(v.City.NameId, "en"),
                            ["letterDate"] = Date(v.Date),
                            ["sealDate"] = Date(v.Date),
                            ["content"] = LetterText(user, v),
                            ["spotName"] = Game.L(user, v.Spot.NameId),
                            ["contentLocale"] = user.State.ContentLocale,
                            ["placeDisplayName"] = Game.L(user, v.Spot.NameId),
                            ["thumbnailImage"] = Media.Image(Req.BaseUrl(ctx), "travel_spot_" + v.Spot.Id),
                            ["isRead"] = true
                        },
                        ["readChanged"] = changed
                    });
                });
            });

            app.MapGet("/game/travel/footprints/regions", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                var history = History(user, Evaluate(store, user));
                return Reply.Ok(new JObject
                {
                    ["regions"] = new JArray(Catalog.Countries.Select(country =>
                    {
                        var visits = history.Where(v => v.City.CountryId == country.Id).ToList();
                        var region = Region(user, country);
                        region["cover"] = Media.Image(Req.BaseUrl(ctx), "travel_region_" + country.Id);
                        region["isVisited"] = visits.Count > 0;
                        region["visitedCityCount"] = visits.Select(v => v.City.Id).Distinct().Count();
                        region["visitedSpotCount"] = visits.Select(v => v.Spot.Id).Distinct().Count();
                        region["firstVisitedDate"] = visits.Count > 0 ? Date(visits.Min(v => v.Date)) : null;
                        region["sealDate"] = visits.Count > 0 ? Date(visits.Max(v => v.Date)) : null;
                        return region;
                    }))
                });
            }));

            app.MapGet("/game/travel/footprints/regions/{regionId}", (HttpContext ctx, string regionId) => Auth.WithUser(store, ctx, user =>
            {
                var country = Catalog.FindCountry(regionId);
                if (country == null) return Reply.NotFound("地区不存在");
                var history = History(user, Evaluate(store, user));
                var region = Region(user, country);
                region["cities"] = new JArray(country.Cities.Select(city =>
                {
                    var visits = history.Where(v => v.City == city).ToList();
                    return new JObject
                    {
                        ["cityId"] = city.Id,
                        ["cityName"] = Game.L(user, city.NameId),
                        ["cityNameId"] = city.NameId,
                        ["provinceNameId"] = city.ProvinceNameId,
                        ["provinceName"] = Game.L(user, city.ProvinceNameId),
                        ["cityNameEn"] = Texts.Get(city.NameId, "en"),
                        ["cover"] = Media.Image(Req.BaseUrl(ctx), "travel_cover_" + city.Id),
                        ["isVisited"] = visits.Count > 0,
                        ["firstVisitedDate"] = visits.Count > 0 ? Date(visits.Min(v => v.Date)) : null,
                        ["sealDate"] = visits.Count > 0 ? Date(visits.Max(v => v.Date)) : null,
                        ["visitedSpotCount"] = visits.Select(v => v.Spot.Id).Distinct().Count(),
                        ["totalSpotCount"] = city.Spots.Length,
                        ["spots"] = new JArray(city.Spots.Select(spot =>
                        {
                            var first = visits.Where(v => v.Spot == spot).Select(v => (DateTimeOffset?)v.Date).Min();
                            return new JObject
                            {
                                ["spotId"] = spot.Id,
                                ["spotName"] = Game.L(user, spot.NameId),
                                ["spotNameId"] = spot.NameId,
                                ["image"] = Media.Image(Req.BaseUrl(ctx), "travel_spot_" + spot.Id),
                                ["isVisited"] = first.HasValue,
                                ["firstVisitedDate"] = first.HasValue ? Date(first.Value) : null
                            };
                        }))
                    };
                }));
                return Reply.Ok(region);
            }));

            app.MapGet("/game/travel/tips", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                var bad = CityFilter(ctx, out var filter);
                if (bad != null) return bad;
                var visited = new HashSet<string>(History(user, Evaluate(store, user)).Select(v => v.City.Id));
                string b = Req.BaseUrl(ctx);
                var items = Catalog.Cities
                    .Where(filter)
                    .OrderByDescending(c => user.State.PinnedCities.Contains(c.Id))
                    .Select(c => new JObject
                    {
                        ["cityId"] = c.Id,
                        ["cityName"] = Game.L(user, c.NameId),
                        ["countryId"] = c.CountryId,
                        ["countryName"] = Game.L(user, Catalog.CountryOf(c).NameId),
                        ["provinceName"] = Game.L(user, c.ProvinceNameId),
                        ["cityNameId"] = c.NameId,
                        ["countryNameId"] = Catalog.CountryOf(c).NameId,
                        ["provinceNameId"] = c.ProvinceNameId,
                        ["spotIds"] = new JArray(c.Spots.Select(s => s.Id)),
                        ["recommendedMonths"] = new JArray(c.Months),
                        ["image"] = Media.Image(b, "travel_cover_" + c.Id),
                        ["detailImages"] = new JArray(c.Spots.Select(s => Media.Image(b, "travel_spot_" + s.Id))),
                        ["isUnlocked"] = visited.Contains(c.Id),
                        ["isPinned"] = user.State.PinnedCities.Contains(c.Id)
                    });
                return Reply.Ok(new JObject { ["countries"] = Countries(user), ["items"] = new JArray(items) });
            }));

            IResult Pin(HttpContext ctx, string cityId, bool pinned) => Auth.WithUser(store, ctx, user =>
            {
                if (Catalog.FindCity(cityId) == null) return Reply.NotFound("城市不存在");
                if (pinned) user.State.PinnedCities.Add(cityId); else user.State.PinnedCities.Remove(cityId);
                return Reply.Ok(new JObject { ["cityId"] = cityId, ["isPinned"] = pinned });
            });
            app.MapPut("/game/travel/tips/cities/{cityId}/favorite", (HttpContext ctx, string cityId) => Pin(ctx, cityId, true));
            app.MapDelete("/game/travel/tips/cities/{cityId}/favorite", (HttpContext ctx, string cityId) => Pin(ctx, cityId, false));

            // The map of the current journey's city (the last journey's while the pet is home): its spots, those
            // visited or opened up by an equipped map, the items the pet carries, and the journey's log.
            app.MapGet("/game/travel/map/overview", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                var snap = Evaluate(store, user);
                var history = History(user, snap);
                var city = snap.City ?? RunCity(user, snap.RunIndex);
                bool en = user.State.ContentLocale == "en";
                string b = Req.BaseUrl(ctx);
                bool mapOpen = snap.Traveling && user.State.Equipment.ContainsValue("tool_map");
                var carried = new JArray(user.State.Equipment.Values.Select(Catalog.FindItem).Where(i => i != null)
                    .Select(i => new JObject { ["itemName"] = Game.L(user, i.NameId), ["itemImage"] = Media.Image(b, "item_" + i.Id) }));
                var attractions = new JArray(city.Spots.Select((spot, i) =>
                {
                    var first = history.FirstOrDefault(v => v.Spot == spot);
                    return new JObject
                    {
                        ["attractionId"] = spot.Id,
                        ["isUnlocked"] = first != null || mapOpen && i == city.Spots.Length - 1,
                        ["attractionName"] = Game.L(user, spot.NameId),
                        ["attractionDescription"] = first != null ? LetterText(user, first).Split('\n')[0] : en ? "Not visited yet" : "还没有去过",
                        ["attractionThumbnail"] = Media.Image(b, "travel_spot_" + spot.Id),
                        ["attractionImage"] = new JArray(Media.Image(b, "travel_spot_" + spot.Id, "detail", 192)),
                        ["spotCoordinates"] = new JObject { ["x"] = Ids.Hash(spot.Id + "|x") % 100 / 100f, ["y"] = Ids.Hash(spot.Id + "|y") % 100 / 100f },
                        ["availableItems"] = carried.DeepClone()
                    };
                }));
                var country = Catalog.CountryOf(city);
                return Reply.Ok(new JObject
                {
                    ["cityList"] = new JArray(history.Select(v => Game.L(user, v.City.NameId)).Distinct()),
                    ["currentCity"] = new JObject
                    {
                        ["cityName"] = Game.L(user, city.NameId),
                        ["cityDescription"] = Game.L(user, country.NameId) + " · " + Game.L(user, city.ProvinceNameId),
                        ["attractionGroup"] = new JArray(new JObject
                        {
                            ["groupId"] = city.Id, ["groupName"] = Game.L(user, city.NameId),
                            ["groupMapImage"] = Media.Image(b, "travel_map_" + city.Id, "map", 192), ["attractions"] = attractions
                        }),
                        ["travelLogs"] = new JArray(history.Where(v => v.Run == snap.RunIndex)
                            .Select(v => new JObject { ["time"] = Date(v.Date), ["content"] = LetterText(user, v).Split('\n')[0] }))
                    }
                });
            }));

            // The archive: every spot of the cities that match the filters, pinned ones first.
            app.MapGet("/game/travel/archive", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                var bad = CityFilter(ctx, out var filter);
                if (bad != null) return bad;
                var history = History(user, Evaluate(store, user));
                bool en = user.State.ContentLocale == "en";
                string b = Req.BaseUrl(ctx);
                var items = Catalog.Cities.Where(filter).SelectMany(c => c.Spots.Select(spot => (c, spot)))
                    .OrderByDescending(x => user.State.PinnedSpots.Contains(x.spot.Id))
                    .Select(x =>
                    {
                        var (c, spot) = x;
                        var country = Catalog.CountryOf(c);
                        var first = history.FirstOrDefault(v => v.Spot == spot);
                        string spotName = Game.L(user, spot.NameId), cityName = Game.L(user, c.NameId);
                        return new JObject
                        {
                            ["spotId"] = spot.Id, ["spotNameId"] = spot.NameId, ["spotName"] = spotName,
                            ["cityId"] = c.Id, ["cityNameId"] = c.NameId, ["cityName"] = cityName,
                            ["provinceNameId"] = c.ProvinceNameId, ["provinceName"] = Game.L(user, c.ProvinceNameId),
                            ["countryId"] = country.Id, ["countryNameId"] = country.NameId, ["countryName"] = Game.L(user, country.NameId),
                            ["image"] = Media.Image(b, "travel_spot_" + spot.Id),
                            ["title"] = spotName + " · " + cityName,
                            ["feeling"] = first != null ? LetterText(user, first).Split('\n')[0] : en ? "The pet has not been here yet." : "小宠物还没有来过这里。",
                            ["detailDescription"] = first != null ? LetterText(user, first) : string.Empty,
                            ["detailImages"] = new JArray(Media.Image(b, "travel_spot_" + spot.Id, "detail", 192)),
                            ["recommendedMonths"] = new JArray(c.Months),
                            ["isUnlocked"] = first != null,
                            ["isPinned"] = user.State.PinnedSpots.Contains(spot.Id)
                        };
                    });
                return Reply.Ok(new JObject { ["countries"] = Countries(user), ["items"] = new JArray(items) });
            }));

            IResult PinSpot(HttpContext ctx, string spotId, bool pinned) => Auth.WithUser(store, ctx, user =>
            {
                if (!Catalog.Cities.Any(c => c.Spots.Any(s => s.Id == spotId))) return Reply.NotFound("景点不存在");
                if (pinned) user.State.PinnedSpots.Add(spotId); else user.State.PinnedSpots.Remove(spotId);
                return Reply.Ok(new JObject { ["spotId"] = spotId, ["isPinned"] = pinned });
            });
            app.MapPut("/game/travel/archive/spots/{spotId}/favorite", (HttpContext ctx, string spotId) => PinSpot(ctx, spotId, true));
            app.MapDelete("/game/travel/archive/spots/{spotId}/favorite", (HttpContext ctx, string spotId) => PinSpot(ctx, spotId, false));

            app.MapGet("/game/travel/reward/content", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                Evaluate(store, user);
                string b = Req.BaseUrl(ctx);
                var rewards = new JArray(user.State.UnshownRewards.Select(r => new JObject
                {
                    ["rewardId"] = r["rewardId"], ["rewardType"] = r["rewardType"], ["title"] = r["title"], ["nameId"] = r["nameId"],
                    ["itemIcon"] = Media.Image(b, "item_" + (string)r["itemId"]), ["amount"] = r["amount"]
                }));
                user.State.UnshownRewards.Clear();
                return Reply.Ok(new JObject { ["serverTime"] = Time.Ms(Time.Now), ["rewards"] = rewards });
            }));
        }

        // The month / countryId / cityId filters of the tips and the archive; an IResult when they are malformed.
        static IResult CityFilter(HttpContext ctx, out Func<CityDef, bool> filter)
        {
            var q = ctx.Request.Query;
            filter = null;
            int? month = null;
            if (q.ContainsKey("month"))
            {
                if (!int.TryParse(q["month"], out int m) || m < 1 || m > 12) return Reply.BadRequest("month 必须在 1 到 12 之间");
                month = m;
            }
            string countryId = q.ContainsKey("countryId") ? q["countryId"].ToString() : null;
            string cityId = q.ContainsKey("cityId") ? q["cityId"].ToString() : null;
            if (cityId != null && countryId == null) return Reply.BadRequest("cityId 需要同时提供 countryId");
            filter = c => (countryId == null || c.CountryId == countryId) && (cityId == null || c.Id == cityId)
                && (!month.HasValue || c.Months.Contains(month.Value));
            return null;
        }

        static JArray Countries(Account user) => new JArray(Catalog.Countries.Select(country => new JObject
        {
            ["countryNameId"] = country.NameId,
            ["countryId"] = country.Id,
            ["countryName"] = Game.L(user, country.NameId),
            ["cities"] = new JArray(country.Cities.Select(c => new JObject
            {
                ["cityNameId"] = c.NameId, ["provinceNameId"] = c.ProvinceNameId, ["cityId"] = c.Id,
                ["cityName"] = Game.L(user, c.NameId), ["provinceName"] = Game.L(user, c.ProvinceNameId)
            }))
        }));

        static IResult NotTraveling() =>
            Reply.Fail(409, 409, "小宠物现在没有在旅行", new JObject { ["errorCode"] = "TRAVEL_NOT_ACTIVE" });

        static JObject Region(Account user, CountryDef country) => new JObject
        {
            ["regionId"] = country.Id,
            ["regionType"] = "country",
            ["countryId"] = country.Id,
            ["displayName"] = Game.L(user, country.NameId),
            ["displayNameId"] = country.NameId,
            ["displayNameEn"] = Texts.Get(country.NameId, "en")
        };

        static JObject Radio(Account user, Snapshot snap, string baseUrl)
        {
            bool en = user.State.ContentLocale == "en";
            string country = Game.L(user, snap.Country.NameId);
            var stations = new JArray(new[] { "fm1", "fm2" }.Select((name, i) =>
            {
                string id = snap.Country.Id + "_" + name;
                return new JObject
                {
                    ["stationId"] = id,
                    ["stationName"] = country + (en ? " Radio " : "电台 ") + (i + 1),
                    ["songName"] = (en ? "Song of " : "") + Game.L(user, snap.City.Spots[i].NameId) + (en ? "" : "之歌"),
                    ["streamUrl"] = baseUrl + "/media/audio/" + id + ".wav",
                    ["logoUrl"] = baseUrl + "/media/img/radio_" + id + ".png"
                };
            }));
            return new JObject
            {
                ["radioRegion"] = new JObject
                {
                    ["requestedLevel"] = "city", ["requestedId"] = snap.City.Id,
                    ["selectedLevel"] = "country", ["selectedId"] = snap.Country.Id, ["reason"] = "city_radio_unavailable"
                },
                ["radioName"] = country + (en ? " Radio" : "电台"),
                ["stations"] = stations,
                ["fallbackStations"] = new JArray(),
                ["fallbackResourceIds"] = new JArray(Catalog.RadioSongs)
            };
        }

        static string LetterId(VisitedDay v) => "letter_" + v.Run + "_" + v.Day;

        static string LetterText(Account user, VisitedDay v)
        {
            string city = Game.L(user, v.City.NameId), spot = Game.L(user, v.Spot.NameId);
            var country = Catalog.CountryOf(v.City);
            var weather = Game.WeatherFor(v.City, v.Date.ToOffset(TimeSpan.FromHours(country.UtcOffsetHours)));
            if (user.State.ContentLocale == "en")
                return "Today I visited " + spot + " in " + city + ".\nThe weather was " + weather.en.ToLowerInvariant() + ", about "
                    + weather.temperature.ToString("0", CultureInfo.InvariantCulture) + "°C. Day " + v.Day + " of my trip — I miss you!";
            return "今天我去了" + city + "的" + spot + "。\n天气" + weather.zh + "，大约 " + weather.temperature.ToString("0", CultureInfo.InvariantCulture)
                + "°C。这是旅途的第 " + v.Day + " 天，想你啦！";
        }

        // A travel event at the pet's current spot, pushed as travel.event.triggered; null when the pet is home.
        public static TravelEvent TriggerEvent(Store store, Account user, string baseUrl)
        {
            var snap = Evaluate(store, user);
            if (!snap.Traveling) return null;
            var now = Time.Now;
            bool en = user.State.ContentLocale == "en";
            string spot = Game.L(user, snap.Spot.NameId);
            var ev = new TravelEvent { EventId = Ids.New("tev_"), RunId = snap.RunId, ExpiresAt = now.AddMinutes(10) };
            ev.Payload = new JObject
            {
                ["eventId"] = ev.EventId,
                ["eventTitle"] = en ? "A fork in the road at " + spot : "在" + spot + "遇到了岔路",
                ["eventContent"] = en ? "The pet found two paths. Which way should it go?" : "小宠物发现了两条小路，要走哪一条呢？",
                ["eventImage"] = Media.Image(baseUrl, "travel_event_" + snap.Spot.Id),
                ["durationSeconds"] = 600,
                ["triggeredAt"] = Time.Iso(now),
                ["expiresAt"] = Time.Iso(ev.ExpiresAt),
                ["options"] = new JArray(
                    new JObject
                    {
                        ["optionId"] = "explore",
                        ["optionText"] = en ? "Explore the narrow path" : "走小路探险",
                        ["result"] = new JObject
                        {
                            ["resultText"] = en ? "The pet found a rice ball on the way!" : "小宠物在路边捡到了一个饭团！",
                            ["effects"] = new JArray(new JObject { ["effectType"] = "item", ["effectValue"] = "food_rice_ball:1", ["message"] = en ? "Rice Ball +1" : "饭团 +1" })
                        }
                    },
                    new JObject
                    {
                        ["optionId"] = "rest",
                        ["optionText"] = en ? "Take a rest" : "停下来休息",
                        ["result"] = new JObject
                        {
                            ["resultText"] = en ? "A nice rest. The pet feels closer to you." : "好好休息了一下，小宠物和你更亲近了。",
                            ["effects"] = new JArray(new JObject { ["effectType"] = "affinity", ["effectValue"] = "5", ["message"] = en ? "Affinity +5" : "亲密度 +5" })
                        }
                    }),
                ["defaultOptionId"] = "rest"
            };
            user.State.TravelEvents.Add(ev);
            store.Hub.Push(user, "travel.event.triggered", new JObject { ["runId"] = ev.RunId, ["event"] = ev.Payload });
            return ev;
        }

        // travel.event.choose_option from the chat socket.
        public static void ChooseOption(Store store, Account user, string eventId, string optionId)
        {
            Evaluate(store, user);
            var ev = user.State.TravelEvents.FirstOrDefault(e => e.EventId == eventId);
            var option = (ev?.Payload["options"] as JArray)?.OfType<JObject>().FirstOrDefault(o => (string)o["optionId"] == optionId);
            if (ev == null || option == null || ev.ExpiresAt <= Time.Now)
            {
                if (ev != null && ev.ExpiresAt <= Time.Now) user.State.TravelEvents.Remove(ev);
                store.Hub.Push(user, "travel.notice", new JObject
                {
                    ["noticeType"] = "event_rejected", ["runId"] = ev?.RunId ?? string.Empty,
                    ["message"] = user.State.ContentLocale == "en" ? "This event is no longer available." : "这个事件已经失效了。",
                    ["payload"] = new JObject { ["eventId"] = eventId, ["optionId"] = optionId, ["reason"] = ev == null ? "EVENT_NOT_FOUND" : option == null ? "OPTION_NOT_FOUND" : "EVENT_EXPIRED" }
                });
                return;
            }
            user.State.TravelEvents.Remove(ev);
            var effects = (JArray)option["result"]["effects"];
            var granted = new JArray();
            foreach (JObject effect in effects)
            {
                string type = (string)effect["effectType"], value = (string)effect["effectValue"];
                if (type == "item")
                {
                    var parts = value.Split(':');
                    int quantity = int.Parse(parts[1], CultureInfo.InvariantCulture);
                    Game.GrantItem(store, user, parts[0], quantity, "travel_event");
                    var def = Catalog.FindItem(parts[0]);
                    if (def != null)
                        granted.Add(new JObject
                        {
                            ["itemId"] = def.Id, ["itemType"] = def.ItemType, ["nameId"] = def.NameId, ["displayName"] = Game.L(user, def.NameId),
                            ["quantity"] = quantity
                        });
                }
                else if (type == "affinity") Game.AddAffinity(store, user, int.Parse(value, CultureInfo.InvariantCulture));
            }
            if (granted.Count > 0)
                store.Hub.Push(user, "asset.items_granted", new JObject
                {
                    ["items"] = granted, ["reason"] = "travel_event", ["source"] = "travel_event", ["sourceId"] = eventId
                });
            store.Hub.Push(user, "travel.notice", new JObject
            {
                ["noticeType"] = "event_resolved", ["runId"] = ev.RunId, ["message"] = option["result"]["resultText"],
                ["payload"] = new JObject { ["eventId"] = eventId, ["optionId"] = optionId, ["effects"] = effects.DeepClone() }
            });
        }

        // travel.travelitem.change from the chat socket: equip or unequip an owned item in a slot.
        public static void ChangeItem(Store store, Account user, string itemId, string action, string slot)
        {
            var snap = Evaluate(store, user);
            var def = Catalog.FindItem(itemId);
            string reason = null;
            if (slot == null || !Slots.Contains(slot)) reason = "SLOT_INVALID";
            else if (action == "equipped")
            {
                if (def == null || !user.State.Inventory.TryGetValue(itemId, out var owned) || owned.Quantity <= 0) reason = "ITEM_NOT_OWNED";
                else if (!slot.StartsWith(def.ItemType + "_", StringComparison.Ordinal)) reason = "SLOT_TYPE_MISMATCH";
            }
            else if (action == "unequipped")
            {
                if (!user.State.Equipment.TryGetValue(slot, out var current) || current != itemId) reason = "ITEM_NOT_EQUIPPED";
            }
            else reason = "ACTION_INVALID";
            var reply = new JObject { ["success"] = reason == null, ["item_id"] = itemId, ["action"] = action, ["slot"] = slot, ["reason"] = reason ?? string.Empty };
            if (reason == null)
            {
                if (action == "equipped") user.State.Equipment[slot] = itemId; else user.State.Equipment.Remove(slot);
                var unlocked = new JArray();
                var categories = new JArray();
                if (action == "equipped")
                {
                    if (itemId == "tool_map" && snap.Traveling) unlocked.Add(snap.City.Spots[snap.City.Spots.Length - 1].Id);
                    categories.Add(def.ItemType == "food" ? "meal" : def.ItemType == "tool" ? "discovery" : "luck");
                }
                reply["effects"] = new JObject
                {
                    ["unlockedSpots"] = unlocked,
                    ["expandedEventCategories"] = categories,
                    ["message"] = Game.L(user, def?.NameId ?? itemId) + (action == "equipped" ? " ✓" : " ✗")
                };
            }
            store.Hub.Push(user, "travel.travelitem.change", reply);
            if (reason == null)
            {
                var slots = new JObject();
                foreach (var s in Slots)
                    slots[s] = user.State.Equipment.TryGetValue(s, out var id) ? new JObject { ["itemId"] = id } : (JToken)JValue.CreateNull();
                store.Hub.Push(user, "travel.equipment.status", new JObject { ["slots"] = slots });
            }
        }
    }
}
