using System.Linq;
using QFramework;
using Xunit;

namespace Tests.Collection
{
    public class SkillShopTests
    {
        static IArchitecture App => ProgramRun.App;

        [Fact]
        public void SkillsLoadedAfterLoginEnableTheChatSkills()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800138120");
            var library = App.GetModel<SkillLibraryModel>();
            Assert.True(run.RunUntil(() => library.HasSkillData), run.Log);
            var chat = App.GetSystem<SkillChatSystem>();

            // Both slots come equipped after login.
            Assert.Equal("stock_advice", chat.GetEquippedSkillInventoryItem(SkillChatSlotType.Skill1)?.itemId);
            Assert.Equal("horoscope", chat.GetEquippedSkillInventoryItem(SkillChatSlotType.Skill2)?.itemId);
            // A slot offers its own skill, not the one equipped in the other slot.
            Assert.Equal(new[] { "stock_advice" }, chat.GetSelectableSkillItemsForSlot(SkillChatSlotType.Skill1).Select(i => i.itemId));

            bool switched = false;
            chat.TryApplyChatMode(SkillChatMode.Skill2, () => switched = true, null);
            // Checked without waiting, so the callback has to run during TryApplyChatMode.
            Assert.True(switched);
            Assert.Equal("horoscope", chat.GetCurrentContext().Item.ItemId);
        }

        [Fact]
        public void ShopCatalogAndPurchaseDebitTheWalletAndGrantTheGoods()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800138121");
            var shop = App.GetSystem<ShopSystem>();
            var wallet = App.GetModel<WalletModel>();
            // Starting gold is 500.
            Assert.True(run.RunUntil(() => wallet.GetAmount("gold") == 500), run.Log);

            ShopCatalogResponse catalog = null; string error = null;
            shop.GetCatalog(r => catalog = r, e => error = e);
            Assert.True(run.RunUntil(() => catalog != null || error != null), run.Log);
            Assert.Equal(catalog.data.catalogVersion, shop.CurrentCatalogVersion);
            // Single: the catalog holds exactly one skill goods.
            var skillGoods = catalog.data.goods.Single(SkillChatSystem.IsSkillGoods);
            Assert.Equal("stock_advice", SkillChatSystem.ResolveSkillItemId(skillGoods));

            ShopPurchaseResponse bought = null;
            shop.PurchaseGoods("goods_wp_snow_cabin", r => bought = r, e => error = e);
            Assert.True(run.RunUntil(() => bought != null || error != null), run.Log);
            Assert.Null(error);
            // 500 − 200 left means the wallpaper cost 300.
            Assert.Equal(200, bought.data.remainingCurrencyAmount);
            Assert.True(run.RunUntil(() => wallet.GetAmount("gold") == 200), run.Log);
            App.GetSystem<WallpaperLibrarySystem>().LoadOverview(null, null);
            Assert.True(run.RunUntil(() => App.GetModel<WallpaperLibraryModel>().TryGetWallpaperById("wp_snow_cabin", out var w) && w.IsUnlocked), run.Log);

            // The limit of one is reached; the skill days cost 200 and leave nothing for a cookie.
            shop.PurchaseGoods("goods_wp_snow_cabin", _ => { }, e => error = e);
            Assert.True(run.RunUntil(() => error != null), run.Log);
            Assert.Contains("上限", error);
            // error still holds the limit message, so this wait keys on the goods id changing.
            shop.PurchaseGoods("goods_stock_advice_30d", r => bought = r, e => error = e);
            Assert.True(run.RunUntil(() => bought.data.goodsId == "goods_stock_advice_30d"), run.Log);
            // The skill was already owned, so buying more days extends it.
            Assert.True(bought.data.skillGrantResult.IsExtension);
            // Reset so that the next wait needs a fresh error.
            error = null;
            shop.PurchaseGoods("goods_matcha_cookie", _ => { }, e => error = e);
            Assert.True(run.RunUntil(() => error != null), run.Log);
            Assert.Contains("余额不足", error);
            // The purchase flag clears after a refusal too.
            Assert.False(shop.IsPurchasingGoods);
        }
    }
}
