using System;
using System.Linq;
using QFramework;
using QFramework.Example;
using UnityEngine.EventSystems;
using Xunit;
using static Tests.Chat.ChatRun;

namespace Tests.Chat
{
    public class PetFeedTests
    {
        const string Phone = "13800138003";

        /// <summary>
        /// Exactly one socket, the program's chat socket, must receive each push.
        /// </summary>
        static void Push(ProgramRun run, string type, object data) =>
            Assert.Equal(1, (int)run.Server("POST", "/__test/push?account=" + Phone, new { type, data })["data"]["sockets"]);

        [Fact]
        public void WeatherCardShowsTheServersWeatherWithItsIcon()
        {
            using var run = SignedIn(Phone);
            var card = UnityEngine.Object.FindObjectOfType<UIMainNew_ChatPanel_CityWidget>();
            Assert.NotNull(card);
            Newtonsoft.Json.Linq.JObject served;
            // Under the store's lock, the weather is worked out with the server's own clock, as
            // the server would serve it.
            lock (run.Store.Gate) served = Backend.Game.Weather(run.Store.FindAccount(Phone), Backend.Time.Now);
            // The card's labels: the served city, the served weather under its Chinese name, and its temperature.
            Assert.True(run.RunUntil(() => card.TmpCity.text == (string)served["city"], 10), run.Log);
            // The code's position in WeatherCodes picks its names in WeatherNames, and the first
            // name is shown. A code that is not listed gives index −1, and the lookup throws.
            Assert.Equal(Backend.Catalog.WeatherNames[Array.IndexOf(Backend.Catalog.WeatherCodes, (string)served["weather"])][0], card.TmpWeather.text);
            // Invariant culture keeps '.' as the decimal point, e.g. 21.5 shows as "21.5℃".
            Assert.Equal(((double)served["temperatureC"]).ToString(System.Globalization.CultureInfo.InvariantCulture) + "℃", card.TmpTemper.text);
            Assert.NotNull(card.ImgWeatherIcon.sprite);
        }

        [Fact]
        public void NewsAndStockComeFromBootstrapAndPushes()
        {
            using var run = SignedIn(Phone);
            var feed = ProgramRun.App.GetSystem<NewsFeedSystem>();
            // The bootstrap items are visible before any push.
            Assert.True(run.RunUntil(() => feed.HasVisibleItems(), 5), run.Log);
            Push(run, "news", new { batchId = "b2", items = new[] { new { newsKey = "n1", title = "新闻标题", summary = "摘要" } } });
            // Dated today and shown until the end of the day, so the stock item is visible while
            // the test runs.
            Push(run, "stock", new { pushDate = DateTime.Now.ToString("yyyy-MM-dd"), pushTime = "09:00", text = "关注内容", displayUntil = "23:59:59" });
            // The list ends as exactly these two, stock before news. The failure message prints
            // what is shown.
            Assert.True(run.RunUntil(() => feed.GetVisibleItemsSnapshot().Select(i => i.Body).SequenceEqual(new[] { "关注内容", "摘要" }), 5),
                string.Join(", ", feed.GetVisibleItemsSnapshot().Select(i => i.Body)));
        }

        [Fact]
        public void AffinityPushUpdatesTheLevelAndShowsTheToast()
        {
            using var run = SignedIn(Phone);
            var affinity = ProgramRun.App.GetModel<AffinityModel>();
            Assert.True(run.RunUntil(() => affinity.HasSnapshot, 5), run.Log);
            run.Server("POST", "/__test/affinity?account=" + Phone, new { deltaExp = 30 });
            // The push is awaited through the model's exp.
            Assert.True(run.RunUntil(() => affinity.Current.exp == 30, 5), run.Log);
            // If no toast panel is open, the message compared is null and the check fails.
            Assert.Equal(LanKit.GetLan("chat.favorIncreased"), UIKit.GetPanel<UITipsBayWindow>()?.Data.Message);
        }

        [Fact]
        public void PetClickBringsTheServersBubbleBack()
        {
            using var run = SignedIn(Phone);
            ProgramRun.App.SendCommand(new SettingCommandSetEnableInteractionSound { Value = false });
            var bubble = ProgramRun.App.GetModel<PetFloatingBubbleModel>();
            var view = UnityEngine.Object.FindObjectOfType<PetUIFloatingBubbleController>();
            var pet = ProgramRun.App.GetModel<PetAssetModel>().CurrentPetInstance;
            var pointer = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            // Down, up, then click, as a real left click delivers them.
            ExecuteEvents.Execute(pet, pointer, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(pet, pointer, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(pet, pointer, ExecuteEvents.pointerClickHandler);
            // Shown above the pet while the bubble is up: the line the stand-in chose for this first click.
            Assert.True(run.RunUntil(() => bubble.IsVisible && view.ImgBg.gameObject.activeInHierarchy, 5), run.Log);
            var account = run.Store.FindAccount(Phone);
            // The expected line is worked out from the account's click count after this one click.
            Assert.Equal(Backend.Chat.BubbleLine(account, account.State.PetClicks), view.TmpText.text);
            Assert.Equal(1, account.State.PetClicks);
        }

        [Fact]
        public void CompanionModeSwitchesThroughTheSocket()
        {
            using var run = SignedIn(Phone);
            var companion = ProgramRun.App.GetSystem<CompanionModeSystem>();
            foreach (var mode in new[] { "play", "dnd", "daily" })
            {
                Assert.True(companion.RequestSwitchMode(mode));
                // Each switch is confirmed before the next is asked for.
                Assert.True(run.RunUntil(() => companion.CurrentMode == mode, 5), run.Log);
            }
            // Switching to the mode already current is refused, and so is an unknown mode.
            Assert.False(companion.RequestSwitchMode("daily"));
            Assert.False(companion.RequestSwitchMode("party"));
        }

        [Fact]
        public void ServerDrivesPetStateActionsAndStickers()
        {
            using var run = SignedIn(Phone);
            var pet = ProgramRun.App.GetModel<PetBehaviorRuntimeModel>();
            var sticker = ProgramRun.App.GetModel<PetEmotionBubbleModel>();
            Push(run, "pet.behavior_state", new { state = "sleeping", seq = 5 });
            // seq 4 is older than 5 and is dropped, so the state stays "sleeping".
            Push(run, "pet.behavior_state", new { state = "idle", seq = 4 });
            // Action seq 1 still applies after state seq 5, so actions are ordered apart from
            // states.
            Push(run, "pet.behavior_action_start", new { actionId = "wave", actionType = "gesture", seq = 1 });
            Assert.True(run.RunUntil(() => pet.IsActionActive, 5), run.Log);
            Assert.Equal(("sleeping", "wave"), (pet.CurrentStateId, pet.CurrentActionId));
            Push(run, "pet.behavior_action_stop", new { actionId = "wave", actionType = "gesture", seq = 2 });
            Push(run, "pet.stickers", new
            {
                stickerId = "happy", bubbleId = "round", requestId = "r1",
                stickerImage = new { asset_id = "happy", url = "media/img/happy.png" }, bubbleImage = new { asset_id = "round", url = "media/img/round.png" }
            });
            Assert.True(run.RunUntil(() => sticker.IsVisible, 5), run.Log);
            Assert.False(pet.IsActionActive);
            // A relative media url is resolved against the server url.
            Assert.Equal(run.ServerUrl + "/media/img/happy.png", sticker.CurrentEmojiAsset.url);
            var view = UnityEngine.Object.FindObjectOfType<QFramework.Example.PetUIEmotionController>();
            Assert.True(run.RunUntil(() => view.ImgEmoji.gameObject.activeInHierarchy, 5), run.Log);
        }
    }
}
