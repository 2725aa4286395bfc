// Plain stand-in of the program's server: the fixed catalog (items, wallpapers, skills, shop goods, products, travel world, weather
// cities) and the business texts (zh-CN / en) that the language packs are built from.
using System.Collections.Generic;
using System.Linq;

namespace Backend
{
    public static class Texts
    {
        public static readonly Dictionary<string, string[]> All = new Dictionary<string, string[]>();

        public static string Add(string id, string zh, string en)
        {
            All[id] = new[] { zh, en };
            return id;
        }

        public static string Get(string id, string locale) =>
            All.TryGetValue(id, out var pair) ? (locale == "en" ? pair[1] : pair[0]) : id;
    }

    public sealed class ItemDef
    {
        public string Id, NameId, DescriptionId, ItemType, Category;
        public bool Consumable;
        public int AffinityExp;
    }

    public sealed class WallpaperDef
    {
        public string Id, NameId, DescriptionId, Rarity;
        public bool Default;
        public int Width = 320, Height = 180;
    }

    public sealed class SkillDef
    {
        public string Id, NameId, DescriptionId;
        public int Days, Slot;
    }

    public sealed class ShopGoodsDef
    {
        public string Id, GoodsType, RefId, NameId, DescriptionId, Rarity, Currency = "gold";
        public int Amount = 1, Price, Limit;
    }

    public sealed class ProductDef
    {
        public string Id, Kind, NameId, TierId;
        public int? TierRank, PeriodCount, PeriodDays;
        public bool IsAnnual;
        public long AmountCents;
        public long? OriginalAmountCents;
        public int Points;
    }

    public sealed class SpotDef { public string Id, NameId; }

    public sealed class CityDef
    {
        public string Id, NameId, ProvinceNameId, CountryId;
        public SpotDef[] Spots;
        public int[] Months;
    }

    public sealed class CountryDef
    {
        public string Id, NameId, Timezone;
        public int UtcOffsetHours;
        public CityDef[] Cities;
    }

    public static class Catalog
    {
        public static readonly ItemDef[] Items =
        {
            Item("food_rice_ball", "饭团", "Rice Ball", "香喷喷的饭团，旅途中的好伙伴。", "A warm rice ball, a good friend on the road.", "food", true, 10),
            Item("food_matcha_cookie", "抹茶饼干", "Matcha Cookie", "微苦回甘的抹茶饼干。", "A bittersweet matcha cookie.", "food", true, 15),
            Item("tool_camera", "旅行相机", "Travel Camera", "能拍下旅途风景的小相机。", "A small camera for travel scenery.", "tool", false, 0),
            Item("tool_map", "旧地图", "Old Map", "标着神秘路线的旧地图。", "An old map with a mysterious route.", "tool", false, 0),
            Item("charm_clover", "四叶草护身符", "Clover Charm", "据说能带来好运。", "Said to bring good luck.", "charm", false, 0),
            Item("gift_postcard", "明信片", "Postcard", "从远方寄来的明信片。", "A postcard from far away.", "souvenir", false, 0),
        };

        public static readonly WallpaperDef[] Wallpapers =
        {
            Wallpaper("wp_morning_lake", "晨光湖畔", "Morning Lake", "清晨的湖面泛着微光。", "Soft light over a lake at dawn.", "common", true),
            Wallpaper("wp_starry_roof", "屋顶星空", "Starry Roof", "和小宠物一起看星星。", "Stargazing on the roof with the pet.", "rare", true),
            Wallpaper("wp_autumn_street", "秋日街角", "Autumn Street", "落叶铺满的街角。", "A street corner full of fallen leaves.", "rare", false),
            Wallpaper("wp_snow_cabin", "雪中小屋", "Snow Cabin", "大雪里亮着灯的小屋。", "A lit cabin in the snow.", "epic", false),
        };

        public static readonly SkillDef[] Skills =
        {
            // A new account gets each skill on trial for Days days, equipped in the chat slot the client ties to it.
            new SkillDef { Id = "stock_advice", NameId = Texts.Add("skill.stock_advice.name", "论筹", "Stock Advice"), DescriptionId = Texts.Add("skill.stock_advice.desc", "聊聊市场和投资想法。", "Talk through market and investment ideas."), Days = 7, Slot = 0 },
            new SkillDef { Id = "horoscope", NameId = Texts.Add("skill.horoscope.name", "星座运势", "Horoscope"), DescriptionId = Texts.Add("skill.horoscope.desc", "每天聊聊星座运势。", "Chat about your daily horoscope."), Days = 7, Slot = 1 },
        };

        public const string ShopCatalogVersion = "shop-1";

        public static readonly ShopGoodsDef[] ShopGoods =
        {
            new ShopGoodsDef { Id = "goods_matcha_cookie", GoodsType = "item", RefId = "food_matcha_cookie", NameId = "item.food_matcha_cookie.name", DescriptionId = "item.food_matcha_cookie.desc", Rarity = "common", Price = 40 },
            new ShopGoodsDef { Id = "goods_wp_snow_cabin", GoodsType = "wallpaper", RefId = "wp_snow_cabin", NameId = "wallpaper.wp_snow_cabin.name", DescriptionId = "wallpaper.wp_snow_cabin.desc", Rarity = "epic", Price = 300, Limit = 1 },
            new ShopGoodsDef { Id = "goods_stock_advice_30d", GoodsType = "skill", RefId = "stock_advice", NameId = Texts.Add("goods.stock_advice_30d.name", "论筹 30 天", "Stock Advice, 30 days"), DescriptionId = "skill.stock_advice.desc", Rarity = "rare", Amount = 30, Price = 200 },
        };

        public static readonly ProductDef[] Products =
        {
            new ProductDef { Id = "member_basic_month", Kind = "membership", NameId = Texts.Add("product.member_basic_month", "基础会员（月）", "Basic Membership (Monthly)"), TierId = "basic", TierRank = 1, PeriodCount = 1, PeriodDays = 30, AmountCents = 1800, Points = 1000 },
            new ProductDef { Id = "member_basic_year", Kind = "membership", NameId = Texts.Add("product.member_basic_year", "基础会员（年）", "Basic Membership (Annual)"), TierId = "basic", TierRank = 1, PeriodCount = 12, PeriodDays = 30, IsAnnual = true, AmountCents = 18000, OriginalAmountCents = 21600, Points = 1000 },
            new ProductDef { Id = "member_pro_month", Kind = "membership", NameId = Texts.Add("product.member_pro_month", "高级会员（月）", "Pro Membership (Monthly)"), TierId = "pro", TierRank = 2, PeriodCount = 1, PeriodDays = 30, AmountCents = 3800, Points = 3000 },
            new ProductDef { Id = "points_500", Kind = "permanent_points", NameId = Texts.Add("product.points_500", "500 积分", "500 Points"), AmountCents = 600, Points = 500 },
            new ProductDef { Id = "points_1200", Kind = "permanent_points", NameId = Texts.Add("product.points_1200", "1200 积分", "1200 Points"), AmountCents = 1200, OriginalAmountCents = 1440, Points = 1200 },
        };

        public static readonly CountryDef[] Countries =
        {
            Country("cn", "中国", "China", "Asia/Shanghai", 8,
                City("hangzhou", "杭州", "Hangzhou", "浙江", "Zhejiang", new[] { 3, 4, 9 },
                    ("west_lake", "西湖", "West Lake"), ("lingyin", "灵隐寺", "Lingyin Temple"), ("hefang", "河坊街", "Hefang Street")),
                City("chengdu", "成都", "Chengdu", "四川", "Sichuan", new[] { 4, 10, 11 },
                    ("kuanzhai", "宽窄巷子", "Kuanzhai Alley"), ("panda_base", "熊猫基地", "Panda Base"), ("jinli", "锦里", "Jinli Street")),
                City("xian", "西安", "Xi'an", "陕西", "Shaanxi", new[] { 5, 9, 10 },
                    ("bell_tower", "钟楼", "Bell Tower"), ("wild_goose", "大雁塔", "Big Wild Goose Pagoda"), ("city_wall", "城墙", "City Wall"))),
            Country("jp", "日本", "Japan", "Asia/Tokyo", 9,
                City("kyoto", "京都", "Kyoto", "京都府", "Kyoto Prefecture", new[] { 3, 4, 11 },
                    ("fushimi_inari", "伏见稻荷", "Fushimi Inari"), ("kiyomizu", "清水寺", "Kiyomizu-dera"), ("arashiyama", "岚山", "Arashiyama")),
                City("sapporo", "札幌", "Sapporo", "北海道", "Hokkaido", new[] { 1, 2, 7 },
                    ("odori_park", "大通公园", "Odori Park"), ("clock_tower", "时计台", "Clock Tower"), ("moiwa", "藻岩山", "Mount Moiwa"))),
            Country("fr", "法国", "France", "Europe/Paris", 1,
                City("paris", "巴黎", "Paris", "法兰西岛", "Île-de-France", new[] { 4, 5, 6 },
                    ("eiffel", "埃菲尔铁塔", "Eiffel Tower"), ("louvre", "卢浮宫", "Louvre"), ("montmartre", "蒙马特", "Montmartre")),
                City("nice", "尼斯", "Nice", "普罗旺斯", "Provence", new[] { 6, 7, 8 },
                    ("promenade", "英国人漫步大道", "Promenade des Anglais"), ("castle_hill", "城堡山", "Castle Hill"), ("old_town", "老城", "Old Town"))),
            Country("is", "冰岛", "Iceland", "Atlantic/Reykjavik", 0,
                City("reykjavik", "雷克雅未克", "Reykjavik", "首都区", "Capital Region", new[] { 1, 6, 12 },
                    ("hallgrimskirkja", "哈尔格林姆斯教堂", "Hallgrímskirkja"), ("harpa", "哈帕音乐厅", "Harpa"), ("old_harbour", "旧港", "Old Harbour"))),
        };

        public static readonly CityDef[] Cities = Countries.SelectMany(c => c.Cities).ToArray();

        public static readonly string[] WeatherCodes =
            { "clear", "partly_cloudy", "cloudy", "rain", "rain_showers", "drizzle", "thunderstorm", "snow", "fog", "haze", "wind" };

        public static readonly string[][] WeatherNames =
        {
            new[] { "晴", "Clear" }, new[] { "多云", "Partly cloudy" }, new[] { "阴", "Cloudy" }, new[] { "雨", "Rain" },
            new[] { "阵雨", "Showers" }, new[] { "毛毛雨", "Drizzle" }, new[] { "雷阵雨", "Thunderstorm" }, new[] { "雪", "Snow" },
            new[] { "雾", "Fog" }, new[] { "霾", "Haze" }, new[] { "大风", "Windy" },
        };

        public static readonly string[] RadioSongs = { "radio_song_1", "radio_song_2", "radio_song_3" };

        public static ItemDef FindItem(string id) => Items.FirstOrDefault(i => i.Id == id);
        public static WallpaperDef FindWallpaper(string id) => Wallpapers.FirstOrDefault(w => w.Id == id);
        public static ProductDef FindProduct(string id) => Products.FirstOrDefault(p => p.Id == id);
        public static SkillDef FindSkill(string id) => Skills.FirstOrDefault(k => k.Id == id);
        public static ShopGoodsDef FindGoods(string id) => ShopGoods.FirstOrDefault(g => g.Id == id);
        public static CityDef FindCity(string id) => Cities.FirstOrDefault(c => c.Id == id);
        public static CountryDef FindCountry(string id) => Countries.FirstOrDefault(c => c.Id == id);
        public static CountryDef CountryOf(CityDef city) => FindCountry(city.CountryId);

        static ItemDef Item(string id, string zh, string en, string descZh, string descEn, string type, bool consumable, int exp) =>
            new ItemDef
            {
                Id = id,
                NameId = Texts.Add("item." + id + ".name", zh, en),
                DescriptionId = Texts.Add("item." + id + ".desc", descZh, descEn),
                ItemType = type,
                Category = type,
                Consumable = consumable,
                AffinityExp = exp
            };

        static WallpaperDef Wallpaper(string id, string zh, string en, string descZh, string descEn, string rarity, bool isDefault) =>
            new WallpaperDef
            {
                Id = id,
                NameId = Texts.Add("wallpaper." + id + ".name", zh, en),
                DescriptionId = Texts.Add("wallpaper." + id + ".desc", descZh, descEn),
                Rarity = rarity,
                Default = isDefault
            };

        static CountryDef Country(string id, string zh, string en, string tz, int offset, params CityDef[] cities)
        {
            foreach (var city in cities) city.CountryId = id;
            return new CountryDef { Id = id, NameId = Texts.Add("travel.country." + id, zh, en), Timezone = tz, UtcOffsetHours = offset, Cities = cities };
        }

        static CityDef City(string id, string zh, string en, string provinceZh, string provinceEn, int[] months, params (string id, string zh, string en)[] spots) =>
            new CityDef
            {
                Id = id,
                NameId = Texts.Add("travel.city." + id, zh, en),
                ProvinceNameId = Texts.Add("travel.province." + id, provinceZh, provinceEn),
                Months = months,
                Spots = spots.Select(s => new SpotDef { Id = id + "_" + s.id, NameId = Texts.Add("travel.spot." + id + "." + s.id, s.zh, s.en) }).ToArray()
            };
    }
}
