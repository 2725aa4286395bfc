// Plain stand-in of the program's server: the in-game shop (goods priced in wallet currency; a purchase debits the
// wallet and grants the goods: items, wallpapers or skill days), idempotent per requestId.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public static class Shop
    {
        public static void Map(IEndpointRouteBuilder app, Store store)
        {
            app.MapGet("/game/shop/catalog", (HttpContext ctx) => Auth.WithUser(store, ctx, user =>
            {
                string baseUrl = Req.BaseUrl(ctx);
                return Reply.Ok(new JObject
                {
                    ["shopId"] = "main",
                    ["catalogVersion"] = Catalog.ShopCatalogVersion,
                    ["refreshAt"] = Time.Iso(Time.Now.UtcDateTime.Date.AddDays(1)),
                    ["balances"] = Game.WalletBalances(user),
                    ["goods"] = new JArray(Catalog.ShopGoods.Select(g => Goods(user, g, baseUrl)))
                });
            }));

            app.MapPost("/game/shop/purchase", async (HttpContext ctx) =>
            {
                var body = await Req.Body(ctx);
                return Auth.WithUser(store, ctx, user =>
                {
                    var s = user.State;
                    string requestId = Req.Str(body, "requestId");
                    if (!string.IsNullOrEmpty(requestId) && s.ShopRequests.TryGetValue(requestId, out var previous)) return Reply.Ok(previous);
                    var goods = Catalog.FindGoods(Req.Str(body, "goodsId"));
                    if (goods == null) return Reply.NotFound("商品不存在", "GOODS_NOT_FOUND");
                    int quantity = body["quantity"]?.Type == JTokenType.Integer ? (int)body["quantity"] : 1;
                    if (quantity <= 0 || quantity > 99) return Reply.BadRequest("购买数量无效", "INVALID_QUANTITY");
                    string expected = Req.Str(body, "expectedCatalogVersion");
                    if (!string.IsNullOrEmpty(expected) && expected != Catalog.ShopCatalogVersion)
                        return Reply.Fail(409, 409, "商店目录已更新，请刷新后再试", new JObject
                        {
                            ["errorCode"] = "CATALOG_VERSION_MISMATCH", ["catalogVersion"] = Catalog.ShopCatalogVersion
                        });
                    if (goods.Limit > 0 && Bought(user, goods) + quantity > goods.Limit)
                        return Reply.Fail(409, 409, "已达到购买上限", new JObject { ["errorCode"] = "PURCHASE_LIMIT_REACHED" });
                    long cost = (long)goods.Price * quantity;
                    long balance = s.Wallet.TryGetValue(goods.Currency, out var have) ? have : 0;
                    if (balance < cost)
                        return Reply.Fail(409, 409, "余额不足", new JObject { ["errorCode"] = "INSUFFICIENT_BALANCE", ["required"] = cost, ["balance"] = balance });

                    s.Wallet[goods.Currency] = balance - cost;
                    s.WalletSeq++;
                    s.ShopPurchases[goods.Id] = (s.ShopPurchases.TryGetValue(goods.Id, out var n) ? n : 0) + quantity;
                    JToken skillGrant = JValue.CreateNull();
                    switch (goods.GoodsType)
                    {
                        case "item": Game.GrantItem(store, user, goods.RefId, goods.Amount * quantity, "shop"); break;
                        case "wallpaper": Game.UnlockWallpaper(store, user, goods.RefId, "shop"); break;
                        case "skill": skillGrant = Game.GrantSkill(user, goods.RefId, goods.Amount * quantity); break;
                    }
                    store.Hub.Push(user, "asset.wallet_changed", new JObject
                    {
                        ["seq"] = s.WalletSeq, ["balances"] = Game.WalletBalances(user), ["changedAt"] = Time.Iso(Time.Now)
                    });
                    var grant = Grant(user, goods);
                    grant["amount"] = goods.Amount * quantity;
                    var result = new JObject
                    {
                        ["success"] = true, ["orderId"] = Ids.New("shop_"), ["goodsId"] = goods.Id, ["quantity"] = quantity,
                        ["remainingCurrencyType"] = goods.Currency, ["remainingCurrencyAmount"] = s.Wallet[goods.Currency],
                        ["granted"] = new JArray(grant), ["skillGrantResult"] = skillGrant
                    };
                    if (!string.IsNullOrEmpty(requestId)) s.ShopRequests[requestId] = result;
                    Store.Log("shop purchase " + goods.Id + " x" + quantity + " by " + user.Id + " for " + cost + " " + goods.Currency);
                    return Reply.Ok(result);
                });
            });
        }

        // A wallpaper already owned (from mail or travel) counts as bought out.
        static int Bought(Account user, ShopGoodsDef goods) =>
            goods.GoodsType == "wallpaper" && user.State.Wallpapers.ContainsKey(goods.RefId) ? goods.Limit
            : user.State.ShopPurchases.TryGetValue(goods.Id, out var n) ? n : 0;

        static JObject Grant(Account user, ShopGoodsDef goods) => new JObject
        {
            ["rewardType"] = goods.GoodsType, ["refId"] = goods.RefId, ["amount"] = goods.Amount,
            ["title"] = Game.L(user, goods.NameId), ["source"] = "shop"
        };

        static JObject Goods(Account user, ShopGoodsDef g, string baseUrl)
        {
            int bought = Bought(user, g);
            var icon = Media.Image(baseUrl, "goods_" + g.Id);
            return new JObject
            {
                ["goodsId"] = g.Id,
                ["goodsType"] = g.GoodsType,
                ["displayName"] = Game.L(user, g.NameId),
                ["description"] = Game.L(user, g.DescriptionId),
                ["rarity"] = g.Rarity,
                ["prices"] = new JArray(new JObject { ["currencyType"] = g.Currency, ["amount"] = g.Price }),
                ["grants"] = new JArray(Grant(user, g)),
                ["purchaseLimitScope"] = g.Limit > 0 ? "lifetime" : "none",
                ["purchaseLimitCount"] = g.Limit,
                ["remainingPurchaseCount"] = g.Limit > 0 ? Math.Max(0, g.Limit - bought) : -1,
                ["iconUrl"] = (string)icon["url"],
                ["icon"] = icon,
                ["tags"] = new JArray(g.GoodsType),
                ["availableFrom"] = null,
                ["availableTo"] = null,
                ["metadata"] = new JObject()
            };
        }
    }
}
