using System.Collections.Generic;
using System.Linq;
using QFramework;
using QFramework.Example;
using Xunit;

namespace Tests.Collection
{
    public class CollectionTests
    {
        static IArchitecture App => ProgramRun.App;

        [Fact]
        public void CollectionPageListsWallpapersAndSouvenirsAndClearsARedDotWhenViewed()
        {
            using var run = ProgramRun.Start();
            // Each test has its own account, so grants and read marks don't cross between tests.
            run.SignInByPhone("13800138110");
            run.Server("POST", "/__test/grant?account=13800138110", new { itemId = "gift_postcard" });
            var page = run.Tab(UIMainNewPanelType.Collection).CollectionPanel;
            // This is the page's own list, so later checks see its changes.
            var items = page.Field<List<CollectionPreviewItem>>("mItems");
            Assert.True(run.RunUntil(() => items.Count == 3 && App.GetModel<CollectionRedDotModel>().GetUnreadCount("wallpaper") == 2), run.Log);
            // The two unlocked wallpapers (the locked ones are not owned), then the souvenir.
            Assert.Equal(new[] { "wp_morning_lake", "wp_starry_roof", "gift_postcard" }, items.Select(i => i.Id));
            Assert.Equal(new[] { true, true, false }, items.Select(i => i.IsWallpaper));
            // Every item starts with a red dot.
            Assert.All(items, i => Assert.NotNull(i.RedDotId));

            // The first card's click opens the wallpaper's detail, which counts as viewing it.
            Assert.True(run.RunUntil(() => page.GetComponentsInChildren<UICollectionCard>().Length == 3), run.Log);
            // The card is found by its item, since the card order is not relied on.
            ProgramRun.Click(page.GetComponentsInChildren<UICollectionCard>().Single(c => c.Field<CollectionPreviewItem>("mItem") == items[0]).BtnCard);
            Assert.Same(items[0], UIKit.GetPanel<UIWallpaperDetail>().Data.Item);
            Assert.True(run.RunUntil(() => App.GetModel<CollectionRedDotModel>().GetUnreadCount("wallpaper") == 1), run.Log);
            // Only the viewed wallpaper's dot is cleared, on the same item object.
            Assert.Null(items.First(i => i.Id == "wp_morning_lake").RedDotId);
            Assert.NotNull(items.First(i => i.Id == "wp_starry_roof").RedDotId);
        }

        [Fact]
        public void InventoryListsItemsAndUsingOneSpendsItOrIsRefused()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800138111");
            var inventory = App.GetSystem<InventorySystem>();
            var model = App.GetModel<InventoryModel>();
            inventory.GetInventoryList(null, null);
            Assert.True(run.RunUntil(() => model.HasData), run.Log);
            // The account starts with 3 rice balls.
            Assert.True(model.TryGetQuantity("food_rice_ball", out int before) && before == 3);

            InventoryUseResponse used = null; string error = null;
            inventory.UseInventoryItem("food_rice_ball", r => used = r, e => error = e);
            Assert.True(run.RunUntil(() => used != null || error != null), run.Log);
            Assert.Null(error);
            Assert.True(model.TryGetQuantity("food_rice_ball", out int after) && after == 2);

            // A tool is not consumable: the server refuses and the count stays.
            inventory.UseInventoryItem("tool_camera", _ => error = "used", e => error = e);
            Assert.True(run.RunUntil(() => error != null), run.Log);
            Assert.Contains("不能使用", error);
            Assert.True(model.TryGetQuantity("tool_camera", out int tools) && tools == 1);
        }

        [Fact]
        public void RedDotSummaryFollowsGrantsAndMarkingItemsRead()
        {
            using var run = ProgramRun.Start();
            run.SignInByPhone("13800138112");
            var redDots = App.GetModel<CollectionRedDotModel>();
            var inventory = App.GetModel<InventoryModel>();
            Assert.True(run.RunUntil(() => redDots.GetUnreadCount("inventory") == 3 && redDots.GetUnreadCount("wallpaper") == 2), run.Log);

            // A granted item arrives as a push: the summary and the inventory are refreshed.
            run.Server("POST", "/__test/grant?account=13800138112", new { itemId = "tool_map" });
            Assert.True(run.RunUntil(() => redDots.GetUnreadCount("inventory") == 4 && inventory.TryGetQuantity("tool_map", out _)), run.Log);

            var ids = inventory.Items.Select(i => i.reddot?.id).Where(id => id != null).ToList();
            Assert.Equal(4, ids.Count);
            IReadOnlyList<string> cleared = null;
            // An unknown id is added: the cleared list holds only the known ids, in their order.
            App.GetSystem<CollectionRedDotSystem>().ClearMany(ids.Append("inv_unknown").ToList(), c => cleared = c, null);
            Assert.True(run.RunUntil(() => cleared != null && redDots.GetUnreadCount("inventory") == 0), run.Log);
            Assert.Equal(ids, cleared);
            // Clearing inventory dots leaves the wallpaper count alone.
            Assert.Equal(2, redDots.GetUnreadCount("wallpaper"));
        }
    }
}
