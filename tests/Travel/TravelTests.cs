using System;
using System.Collections.Generic;
using System.Linq;
using QFramework;
using QFramework.Example;
using Xunit;

namespace Tests.Travel
{
    public class TravelTests
    {
        static IArchitecture App => ProgramRun.App;

        [Fact]
        public void HomePageTellsWhereThePetTravels()
        {
            using var run = TravelRun.SignedIn();
            var account = run.Store.FindAccount(TravelRun.Phone);
            Backend.Travel.Snapshot trip;
            // The expected city, spot and length come from the server's own evaluation, read under
            // the store's Gate lock.
            lock (run.Store.Gate) trip = Backend.Travel.Evaluate(run.Store, account);
            // The Travel tab's first panel shows the city, the day and the spot of the server's trip.
            var first = run.Tab(UIMainNewPanelType.Travel).TravelPanel.TravelFirstPanel;
            // Only the address is waited on, so the date and spot texts must be filled in the same
            // refresh.
            Assert.True(run.RunUntil(() => first.TmpAddress.text.Contains(Backend.Game.L(account, trip.City.NameId))), run.Log);
            // A new trip starts on day 1, and the date text shows it against the trip's length.
            Assert.Equal((1, LanKit.Format("travel.days", 1, trip.TotalDays)), (trip.Day, first.TmpDate.text));
            Assert.Contains(Backend.Game.L(account, trip.Spot.NameId), first.TmpBehavior.text);
        }

        [Fact]
        public void DetailPageSetsUpTheCountryRadioAndTheTripChatAnswers()
        {
            using var run = TravelRun.SignedIn();
            var detail = run.Call<TravelDetailResponseData>((ok, fail) => App.GetSystem<TravelPageSystem>().LoadCurrentDetail(ok, fail));
            Assert.Equal(1, detail.TravelDetail.CurrentDay);
            // The Travel tab's detail button opens the second page.
            var travel = run.Tab(UIMainNewPanelType.Travel).TravelPanel;
            ProgramRun.Click(travel.TravelFirstPanel.BtnDetail);
            var page = travel.TravelSecondPanel;
            Assert.True(run.RunUntil(() => page.gameObject.activeInHierarchy), run.Log);
            // The country's two stations and its three fallback songs.
            Assert.True(run.RunUntil(() => App.GetSystem<RadioPlaybackSystem>().CountryStationCount == 5), run.Log);
            // The page's chat: the text typed and sent over the chat socket, in the normal conversation.
            var question = detail.TravelDetail.CityName + "好玩吗";
            Assert.True(run.RunUntil(() => page.BtnSend.interactable), run.Log);
            page.InputChat.text = question;
            ProgramRun.Click(page.BtnSend);
            Assert.True(run.RunUntil(() => App.GetModel<AITextChatStoreModel>().GetMessages("normal").Any(m =>
                m.Role == ChatRole.Assistant && m.State == ChatMessageState.Completed && m.Text.Contains(question))), run.Log);
            // Leaving the page logs nothing.
            int mark = run.Log.Length;
            ProgramRun.Click(page.BtnBack);
            Assert.True(run.RunUntil(() => travel.TravelFirstPanel.gameObject.activeInHierarchy && !page.gameObject.activeSelf), run.Log);
            Assert.DoesNotMatch("(?m)^(Exception|Error) ", run.Log.Substring(mark));
        }

        [Fact] // On a home day: the detail answers TRAVEL_NOT_ACTIVE and the country radio stays closed
        public void OnAHomeDayTheDetailAndTheCountryRadioAreClosed()
        {
            using var run = TravelRun.SignedIn();
            var page = App.GetSystem<TravelPageSystem>();
            var radio = App.GetSystem<RadioPlaybackSystem>();
            run.Call<TravelDetailResponseData>((ok, fail) => page.LoadCurrentDetail(ok, fail));
            // Three days take the server past the journey's end, as in the reward test.
            run.Advance(3);
            // The journey's end reaches the client first as a travel.notice; the country radio list goes with it.
            Assert.True(run.RunUntil(() => !App.GetSystem<TravelPetLocationSystem>().IsTraveling), run.Log);
            // Read with no wait right after the travel state flips, so the station list must be
            // cleared no later than it.
            Assert.Equal(0, radio.CountryStationCount);
            Assert.Equal("当前没有进行中的旅行", run.Failure<TravelDetailResponseData>((ok, fail) => page.LoadCurrentDetail(ok, fail)));
            Assert.False(run.Call<TravelHomeResponseData>((ok, fail) => page.LoadHome(ok, fail)).TravelCard.IsTraveling);
            // Asking for the country radio while not traveling leaves the exclusive source
            // selected.
            App.SendCommand(new TravelRadioCommand(TravelRadioAction.Country));
            Assert.Equal(RadioSourceType.Exclusive, radio.SelectedSource);
        }

        [Fact] // The exclusive station's fixed host is never selected here.
        public void CountryRadioFallsFromTheWindowsOnlyStreamsToTheTripMusic()
        {
            using var run = TravelRun.SignedIn();
            var radio = App.GetSystem<RadioPlaybackSystem>();
            App.SendCommand(new TravelRadioCommand(TravelRadioAction.CountryAndPlay));
            // The source is set by the command at once; only playback is waited on.
            Assert.Equal(RadioSourceType.Country, radio.SelectedSource);
            Assert.True(run.RunUntil(() => radio.CurrentState.Status == RadioPlaybackStatus.Playing), run.Log);
            // Both stations of the radio API failed first: their streams decode through ffmpeg on Windows only.
            Assert.Contains("unsupported_platform", run.Log);
            Assert.True(radio.IsCountryBgm && radio.CurrentState.ItemId == "radio_song_1", run.Log);
            App.SendCommand(new TravelRadioCommand(TravelRadioAction.Pause));
            Assert.Equal(RadioPlaybackStatus.Paused, radio.CurrentState.Status);
            // Pausing also turns the radio setting off.
            Assert.False(App.GetModel<SettingModel>().RadioEnabled.Value);
        }

        [Fact]
        public void LettersListTheDaysAwayAndReadingOneMarksIt()
        {
            using var run = TravelRun.SignedIn();
            // After one day the list holds two letters, and reading the first sets only that
            // letter's flag.
            run.Advance(1);
            var letters = App.GetSystem<TravelLetterSystem>();
            var list = run.Call<IReadOnlyList<TravelLetterSummaryDto>>((ok, fail) => letters.LoadList(ok, fail));
            Assert.Equal(2, list.Count);
            var detail = run.Call<TravelLetterDetailResponseData>((ok, fail) => letters.LoadDetail(list[0].LetterId, ok, fail));
            // ReadChanged is true because this is the letter's first reading.
            Assert.True(detail.ReadChanged);
            Assert.Contains(detail.Letter.SpotName, detail.Letter.Content);
            list = run.Call<IReadOnlyList<TravelLetterSummaryDto>>((ok, fail) => letters.LoadList(ok, fail));
            Assert.Equal(new[] { true, false }, list.Select(l => l.IsRead));
        }

        [Fact] // Through the footprint map's region list and city pages
        public void FootprintsShowTheVisitedRegionAndItsCity()
        {
            using var run = TravelRun.SignedIn();
            ProgramRun.Click(run.Tab(UIMainNewPanelType.Travel).TravelPanel.TravelFirstPanel.BtnFootprint);
            var map = UIKit.GetPanel<UIPanelFootprint>();
            // Captured once, before loading finishes, so the panel must fill this same list object
            // rather than replace it.
            var regions = map.Field<List<TravelFootprintRegionSummaryDto>>("mRegions");
            Assert.True(run.RunUntil(() => map.CurrentCityCount > 0), run.Log);
            var visited = regions.FindIndex(r => r.IsVisited);
            Assert.Single(regions, r => r.IsVisited);
            // The visited region's card, scrolled to, selects it; its cities are paged through, visited or not.
            map.LeftLoopView.MovePanelToItemIndex(visited, 0);
            ProgramRun.Click(map.LeftLoopView.GetShownItemByItemIndex(visited).GetComponent<UIPanelFootprint_ItemLab>().BtnWallpaper);
            Assert.True(run.RunUntil(() => map.Field<TravelFootprintRegionResponseData>("mCurrentRegion")?.RegionId == regions[visited].RegionId), run.Log);
            var cities = map.Field<TravelFootprintRegionResponseData>("mCurrentRegion").Cities;
            var city = Assert.Single(cities, c => c.IsVisited);
            while (map.CanShowNextCity) ProgramRun.Click(map.BtnNext);
            Assert.Equal(cities.Count - 1, map.CurrentCityIndex);
            while (map.CanShowPreviousCity && cities[map.CurrentCityIndex] != city) ProgramRun.Click(map.BtnPre);
            Assert.True(cities[map.CurrentCityIndex] == city && map.gameObject.activeInHierarchy, run.Log);
            // A visited city shows its seal date.
            Assert.True(map.TmpSealDate.transform.parent.gameObject.activeSelf);
            Assert.Equal(1, city.VisitedSpotCount);
            Assert.True(city.Spots[0].IsVisited && !city.Spots[1].IsVisited);
        }

        [Fact] // Through the handbook's month, place and bookmark buttons
        public void HandbookFiltersTipsByMonthAndPinsACity()
        {
            using var run = TravelRun.SignedIn();
            ProgramRun.Click(run.Tab(UIMainNewPanelType.Travel).TravelPanel.TravelFirstPanel.BtnHandbook);
            var handbook = UIKit.GetPanel<UIPanelTravelHandbook>();
            // Like mRegions above, the panel must fill this same list object; Press only waits for
            // loading to finish.
            var places = handbook.Field<List<TravelHandbookPlaceData>>("mVisiblePlaces");
            void Press(UnityEngine.UI.Button button)
            {
                ProgramRun.Click(button);
                // Each click waits for loading to finish, so the next lookup sees the reloaded
                // places.
                Assert.True(run.RunUntil(() => !handbook.Field<bool>("mArchiveLoading")), run.Log);
            }
            // The handbook lists the unlocked cities, each under its recommended months: the pet's first city.
            var months = handbook.Field<UnityEngine.UI.Button[]>("mMonthButtons");
            // Month buttons are zero-based, months[0] being month 1; the first month with any
            // place is kept.
            int month = Enumerable.Range(1, 12).First(m => { Press(months[m - 1]); return places.Count > 0; });
            // A new account has exactly one unlocked city.
            var city = Backend.Catalog.FindCity(Assert.Single(places).Id);
            Assert.Contains(month, city.Months);
            // The place: the city's country, then the city.
            Press(handbook.Field<UnityEngine.UI.Button>("mLocationToggle"));
            // The country and city buttons are indexed in the order of Backend.Catalog's arrays,
            // so the panel must build them in that order.
            Press(handbook.Field<List<UnityEngine.UI.Button>>("mCountryItems")[Array.FindIndex(Backend.Catalog.Countries, c => c.Id == city.CountryId)]);
            Press(handbook.Field<List<UnityEngine.UI.Button>>("mCityItems")[Array.FindIndex(Backend.Catalog.Countries.Single(c => c.Id == city.CountryId).Cities, c => c == city)]);
            Assert.Equal(city.Id, Assert.Single(places).Id);
            // The item is fetched again on each use because the list's shown item can change after
            // a reload.
            UnityEngine.UI.Button Bookmark() => handbook.Field<SuperScrollView.LoopListView2>("mPlaceList").GetShownItemByIndex(0)
                .GetComponent<UIPanelTravelHandbookPlaceItem>().Field<UnityEngine.UI.Button>("mBookmarkButton");
            ProgramRun.Click(Bookmark());
            Assert.True(run.RunUntil(() => places[0].IsBookmarked), run.Log);
            // The bookmark survives a reload of the month filter.
            Press(months[month - 1]);
            Assert.True(places[0].Id == city.Id && places[0].IsBookmarked);
            ProgramRun.Click(Bookmark());
            Assert.True(run.RunUntil(() => !places[0].IsBookmarked), run.Log);
        }

        [Fact]
        public void AFinishedJourneyPullsItsRewardIntoThePopup()
        {
            using var run = TravelRun.SignedIn();
            // A new account first sees the guide; the reward waits for it to be closed.
            Assert.True(run.RunUntil(() => UIKit.GetPanel<UIPopUpGuide>() != null), run.Log);
            UIKit.GetPanel<UIPopUpGuide>().BtnClose.onClick.Invoke();
            run.Advance(3);
            Assert.True(run.RunUntil(() => UIKit.GetPanel<UIPopUpObtainItem>() != null), run.Log);
            var reward = Assert.Single(UIKit.GetPanel<UIPopUpObtainItem>().Data.Rewards);
            Assert.True(reward.rewardType == "item" && reward.amount == 1 && reward.title.Length > 0, run.Log);
        }

        [Fact] // With the chosen option's item reaching the reward popup (asset.items_granted)
        public void TravelPhaseEventAndNoticeArriveOverTheSocketAndAnOptionIsChosen()
        {
            using var run = TravelRun.SignedIn();
            var location = App.GetModel<TravelPetLocationModel>();
            run.Advance(1);
            // The pet moved on to its second spot.
            Assert.True(run.RunUntil(() => location.Phase == "at_spot" && location.PreviousSpotId != ""), run.Log);
            Assert.True(location.DisplaySpotId == location.CurrentSpotId && location.CurrentSpotId != location.PreviousSpotId);
            // The test server creates the event and returns its id, which the choice below must
            // name.
            var eventId = (string)run.Server("POST", "/__test/travel/event?account=" + TravelRun.Phone)["data"]["eventId"];
            var events = App.GetSystem<TravelEventSocketSystem>();
            Assert.True(run.RunUntil(() => events.HasPendingEvents), run.Log);
            App.SendCommand(new TravelEventCommand_SubmitChooseOption { EventId = eventId, OptionId = "explore" });
            // Checked with no wait, so the command itself must drop the pending event before the
            // server answers.
            Assert.False(events.HasPendingEvents);
            Assert.True(run.RunUntil(() => events.LatestNotice?.NoticeType == "event_resolved"), run.Log);
            Assert.True(run.RunUntil(() => UIKit.GetPanel<UIPopUpObtainItem>() != null), run.Log);
            Assert.Equal("food_rice_ball", Assert.Single(UIKit.GetPanel<UIPopUpObtainItem>().Data.Rewards).rewardId);
        }

        [Fact]
        public void EquipAndUnequipATravelItemOverTheSocket()
        {
            using var run = TravelRun.SignedIn();
            var equipment = App.GetSystem<TravelEquipmentSystem>();
            var slots = App.GetSystem<TravelEquipmentSocketSystem>();
            // What the (missing) collection page hands over: the owned items.
            var inventory = run.Call<InventoryListResponse>((ok, fail) => App.GetSystem<InventorySystem>().GetInventoryList(ok, fail));
            equipment.SetOwnedInventoryItems(inventory.data.items.ToArray());
            var food = equipment.GetSelectableItemsForSlot(TravelEquipSlotType.Food).Single();
            Assert.True(equipment.EquipItem(TravelEquipSlotType.Food, food));
            // The socket side files the food slot under "food_1".
            Assert.True(run.RunUntil(() => slots.TryGetEquippedItemId("food_1", out var id) && id == food.itemId), run.Log);
            Assert.Equal(food.itemId, equipment.GetEquippedItem(TravelEquipSlotType.Food)?.itemId);
            // A charm in a tool slot shows at once and is rolled back when the server refuses it.
            var charm = equipment.GetSelectableItemsForSlot(TravelEquipSlotType.Charm).Single();
            Assert.True(equipment.EquipItem(TravelEquipSlotType.Item1, charm));
            Assert.Equal(charm, equipment.GetEquippedItem(TravelEquipSlotType.Item1));
            Assert.True(run.RunUntil(() => equipment.GetEquippedItem(TravelEquipSlotType.Item1) == null), run.Log);
            Assert.True(equipment.UnequipItem(TravelEquipSlotType.Food));
            Assert.True(run.RunUntil(() => !slots.TryGetEquippedItemId("food_1", out _)), run.Log);
        }

        [Fact]
        public void MapOverviewAndArchiveFollowTheJourney()
        {
            using var run = TravelRun.SignedIn();
            var map = App.GetSystem<TravelMapOverviewSystem>();
            // LoadOverview only fetches; the data must be applied before TryGetCurrentSpotGroup
            // can see it.
            map.ApplyOverviewData(run.Call<TravelMapOverviewResponse>((ok, fail) => map.LoadOverview(ok, fail)).data);
            Assert.True(map.TryGetCurrentSpotGroup(out var city, out _, out var spots, out _));
            // On day 1 only the first spot of the current city is unlocked.
            Assert.Equal(new[] { true, false, false }, spots.Select(s => s.isUnlocked));
            Assert.Single(city.travelLogs);
            var archive = App.GetSystem<TravelArchiveSystem>();
            // With null filters the whole archive is loaded.
            var row = run.Call<TravelArchiveDto>((ok, fail) => archive.LoadArchive(null, null, null, ok, fail)).Items.Single(i => i.SpotId == spots[2].attractionId);
            Assert.True(run.Call<TravelArchivePinDto>((ok, fail) => archive.SetPinned(row.SpotId, true, ok, fail)).IsPinned);
            // Filtered by the row's own month, country and city, which leaves the three spots of
            // this city.
            var items = run.Call<TravelArchiveDto>((ok, fail) => archive.LoadArchive(row.RecommendedMonths[0], row.CountryId, row.CityId, ok, fail)).Items;
            // The pinned spot comes first, and the others keep their order.
            Assert.Equal(new[] { spots[2].attractionId, spots[0].attractionId, spots[1].attractionId }, items.Select(i => i.SpotId));
            Assert.Equal(new bool?[] { false, true, false }, items.Select(i => i.IsUnlocked));
            Assert.True(items[0].IsPinned);
        }
    }
}
