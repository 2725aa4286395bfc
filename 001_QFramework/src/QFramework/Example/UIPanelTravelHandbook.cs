/*
 * A month-by-month travel handbook panel. The user picks a month (1–12) and an optional country or
 * country-and-city filter, and the panel lists the matching places with bookmarked ones first.
 * Places come either from local data (supplied places, example data or SetMonthPlaces) or from
 * TravelArchiveSystem, which is queried again on each filter change and also stores pins. Month
 * and location handlers all end in NotifyFilterChanged, which reloads the archive or re-filters
 * the local list. Session and request counters discard late backend callbacks. OnInit must run
 * first, because month calls are ignored until mInitialized is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SuperScrollView;
using TDPet;

namespace QFramework.Example
{
    /// <summary>
    /// OnInit wires listeners once per instance. OnOpen resets filters and data for each opening.
    /// OnShow and OnHide toggle mArchiveOpen, which gates every archive load.
    /// </summary>
    public class UIPanelTravelHandbook : UIPanel
    {
        [SerializeField] private Button mMonthToggle, mLocationToggle, mDismiss, mBack;
        [SerializeField] private GameObject mMonthPopup, mLocationPopup;
        [SerializeField] private Button[] mMonthButtons;
        [SerializeField] private GameObject[] mMonthSelections;
        [SerializeField] private TravelHandbookMonth[] mMonths;
        [SerializeField] private LoopListView2 mMonthList;
        [SerializeField] private TMP_Text mMonthNumber, mMonthName, mMonthDescription, mSelectedLocation;
        [SerializeField] private Image mMonthDescriptionImage, mSeasonIcon;
        [SerializeField] private RectTransform mCountryPage, mCityPage, mCountryContent, mCityContent;
        [SerializeField] private Button mCountryTemplate, mCityTemplate, mAllLocations, mAllCities;
        [SerializeField] private TravelHandbookCountry[] mDefaultCountries;
        [SerializeField] private TopRightWidget mWindowWidget;
        [SerializeField] private RectTransform mPanelRoot;
        [SerializeField] private LoopListView2 mPlaceList;
        [SerializeField] private GameObject mPlaceEmpty;
        [SerializeField] private TravelHandbookPlaceData mExamplePlace;
        [SerializeField] private TravelHandbookDetailView mDetailView;
        [SerializeField] private ObviTroVisibilityMotion mMonthPopupMotion, mLocationPopupMotion, mPlacesMotion;
        /// <summary>
        /// Local-mode place lists keyed by month number 1–12. RefreshPlaces reads only the entry
        /// for mMonth.
        /// </summary>
        private readonly Dictionary<int, List<TravelHandbookPlaceData>> mMonthPlaces = new();
        /// <summary>
        /// The filtered and ordered list behind mPlaceList. GetPlaceItem indexes straight into it,
        /// so the list count must match SetListItemCount.
        /// </summary>
        private readonly List<TravelHandbookPlaceData> mVisiblePlaces = new();
        /// <summary>
        /// Country buttons follow the order of the non-null, non-empty-Id entries of mCountries.
        /// RefreshCountrySelections indexes them by that same count.
        /// </summary>
        private readonly List<Button> mCountryItems = new(), mCityItems = new();
        private readonly BusinessTextBindings mBusinessTexts = new();
        private IUnRegister mLanguageRegistration;
        private TravelHandbookCountry[] mCountries = Array.Empty<TravelHandbookCountry>();
        /// <summary>
        /// An empty string means no filter at that level. A city id is only meaningful together
        /// with a country id.
        /// </summary>
        private string mCountryId = String.Empty, mCityId = String.Empty;
        /// <summary>
        /// The exact delegates added to the month buttons are kept so OnBeforeDestroy can remove
        /// the same instances.
        /// </summary>
        private readonly List<UnityEngine.Events.UnityAction> mMonthActions = new();
        /// <summary>
        /// The running page-slide coroutine, or null. Every path that stops it also clears it.
        /// </summary>
        private Coroutine mSlide;
        /// <summary>
        /// Resting positions of the two location pages, captured in OnInit before any slide moves
        /// them.
        /// </summary>
        private Vector2 mCountryHome, mCityHome;
        private int mMonth = 1;
        private bool mInitialized;
        /// <summary>
        /// True only when the open call supplied no places, no example flag and no FilterChanged
        /// callback. In that case places and locations come from the archive backend.
        /// </summary>
        private bool mUseBackend;
        private readonly UIBackNavigation mBackNavigation = new UIBackNavigation();
        private readonly List<TravelHandbookPlaceData> mArchivePlaces = new();
        /// <summary>
        /// Place ids with a pin request in flight. These rows are shown non-interactive and cannot
        /// send a second request.
        /// </summary>
        private readonly HashSet<string> mPendingPins = new();
        /// <summary>
        /// The last pin state the server confirmed for each place. LoadArchive uses it together
        /// with mPinRevisions.
        /// </summary>
        private readonly Dictionary<string, bool> mConfirmedPins = new();
        /// <summary>
        /// The mPinRevision value at which each place's pin was last confirmed.
        /// </summary>
        private readonly Dictionary<string, int> mPinRevisions = new();
        /// <summary>
        /// The target of a failed pin save, per place. The next save for that place resends this
        /// target.
        /// </summary>
        private readonly Dictionary<string, bool> mRetryPinTargets = new();
        private bool mArchiveOpen;
        private bool mArchiveLoading;
        private bool mArchiveFailed;
        /// <summary>
        /// Bumped by ResetArchiveSession. Pin and load callbacks from an earlier session are
        /// ignored.
        /// </summary>
        private int mArchiveSession;
        /// <summary>
        /// Bumped for each load, and on hide or reset. Only the callback of the latest load is
        /// applied.
        /// </summary>
        private int mArchiveRequest;
        /// <summary>
        /// Increases with each confirmed pin, so loads can tell whether a pin was confirmed after
        /// they started.
        /// </summary>
        private int mPinRevision;
        private TMP_Text mArchiveStatus;
        private Button mArchiveRetry;
        private IUnRegister mAccountSubscription;

        private void OnDisable()
        {
            // Language registration is dropped while disabled and re-created in OnEnable, so only
            // one handler exists at a time.
            mBusinessTexts.Disable();
            mLanguageRegistration?.UnRegister();
            mLanguageRegistration = null;
        }

        private void OnEnable()
        {
            mBusinessTexts.Enable();
            mLanguageRegistration = GameApp.Interface.RegisterEvent<LanguageDisplayChangedEvent>(_ =>
            {
                RefreshMonthText();
            });
            // The language may have changed while the panel was disabled, so texts are refreshed
            // on re-enable. Before OnInit there is nothing to refresh yet.
            if (mInitialized) RefreshMonthText();
        }

        public const string Name = "UIPanelTravelHandbook";
        /// <summary>
        /// Backing field for the mData property at the end of the class.
        /// </summary>
        private UIPanelTravelHandbookData mPrivateData;

        public int SelectedMonth => mMonth;
        public string SelectedCountryId => mCountryId;
        public string SelectedCityId => mCityId;

        private void Update()
        {
            // Runs every frame and passes the back button to the shared back-navigation handler.
            mBackNavigation.Handle(this, mBack, true);
        }

        protected override void OnInit(IUIData uiData = null)
        {
            // Missing or mismatched open data is replaced by an empty data object, so later reads
            // of mData never see null.
            mData = uiData as UIPanelTravelHandbookData ?? new UIPanelTravelHandbookData();
            // Captured before any slide runs. SlideLocationPages and ShowCountries return the
            // pages to these positions.
            mCountryHome = mCountryPage.anchoredPosition;
            mCityHome = mCityPage.anchoredPosition;
            mMonthToggle.onClick.AddListener(ToggleMonths);
            mLocationToggle.onClick.AddListener(ToggleLocations);
            mDismiss.onClick.AddListener(ClosePopups);
            mBack.onClick.AddListener(GoBack);
            mAllLocations.onClick.AddListener(ClearLocation);
            mAllCities.onClick.AddListener(SelectAllCities);
            // Each iteration captures its own month, so button 0 jumps to month 1 and button 11 to
            // month 12.
            for (int i = 0; i < mMonthButtons.Length; i++)
            {
                int month = i + 1;
                UnityEngine.Events.UnityAction action = () => JumpToMonth(month);
                mMonthActions.Add(action);
                mMonthButtons[i].onClick.AddListener(action);
            }
            // The month strip always has 12 items. The place list starts empty and is sized by
            // RefreshPlaces.
            mMonthList.InitListView(12, GetMonthItem);
            mPlaceList.InitListView(0, GetPlaceItem);
            // The empty-list placeholder also serves as the retry button. Its text shows loading,
            // failure or the empty message.
            mArchiveStatus = mPlaceEmpty.GetComponentInChildren<TMP_Text>(true);
            mArchiveRetry = mPlaceEmpty.GetComponent<Button>() ?? mPlaceEmpty.AddComponent<Button>();
            mArchiveRetry.transition = Selectable.Transition.None;
            // The status text becomes the raycast target, so taps on the message reach the retry
            // button.
            if (mArchiveStatus != null) { mArchiveStatus.richText = false; mArchiveStatus.raycastTarget = true; mArchiveRetry.targetGraphic = mArchiveStatus; }
            mArchiveRetry.onClick.AddListener(RetryArchive);
            // Subscribed once per instance and removed in OnBeforeDestroy, so account changes are
            // seen even while the panel is hidden.
            mAccountSubscription = GameApp.Interface.RegisterEvent<AccountSessionChangedEvent>(OnArchiveAccountChanged);
            mInitialized = true;
        }

        protected override void OnOpen(IUIData uiData = null)
        {
            mData = uiData as UIPanelTravelHandbookData ?? new UIPanelTravelHandbookData();
            // Any supplied places, example data or filter callback keeps the panel in local mode.
            mUseBackend = !mData.UseExampleData && mData.Places == null && mData.FilterChanged == null;
            // The flag is set before the reset. ResetArchiveSession bumps the session, so
            // callbacks from a previous opening are dropped.
            mArchiveOpen = true;
            ResetArchiveSession();
            mWindowWidget?.Bind(this, mPanelRoot, UIMainNew.ResolveWindowHost(mData.PreviousPanel));
            mCountryId = mCityId = String.Empty;
            mMonthPlaces.Clear();
            // Out-of-range months are pulled into range, for example 0 becomes 1 and 15 becomes
            // 12.
            int month = Mathf.Clamp(mData.Month, 1, 12);
            if (mData.Places != null)
                mMonthPlaces[month] = new List<TravelHandbookPlaceData>(mData.Places);
            else if (mData.UseExampleData)
                TravelHandbookExampleData.CopyPlaces(mMonthPlaces, mExamplePlace.Landscape);
            mSelectedLocation.gameObject.SetActive(false);
            // In backend mode the location list starts empty and is filled from the countries
            // returned by each archive load.
            SetLocations(mUseBackend ? Array.Empty<TravelHandbookCountry>() : mData.Countries ?? mDefaultCountries);
            ClosePopups();
            // JumpToMonth leads through SelectMonth to NotifyFilterChanged. That is where the
            // first archive load or local refresh happens.
            JumpToMonth(Mathf.Clamp(mData.Month, 1, 12));
        }
        protected override void OnShow()
        {
            UIMainNew.NotifyWindowPageShown(this, mData?.PreviousPanel);
            mWindowWidget?.ApplyWindowState();
            // Reloads only when the panel comes back after OnHide cleared the flag. When OnOpen
            // has already set it, no second load starts here.
            if (!mArchiveOpen)
            {
                mArchiveOpen = true;
                if (mUseBackend) LoadArchive();
            }
        }
        protected override void OnHide()
        {
            mDetailView.Close();
            mArchiveOpen = false;
            // Invalidates any in-flight archive load. Pin callbacks check only the session, so
            // they still record their result.
            mArchiveRequest++;
            ClosePopups();
        }
        protected override void OnClose()
        {
            UIMainNew.NotifyWindowPageClosed(this);
            // Clearing the flag and bumping the session keeps late callbacks from touching a
            // closed panel.
            mArchiveOpen = false; ResetArchiveSession(); ClosePopups();
        }
        protected override void OnBeforeDestroy()
        {
            // The account subscription belongs to the instance, so it is removed here and not on
            // close.
            mArchiveOpen = false; ResetArchiveSession(); mAccountSubscription?.UnRegister();
            mArchiveRetry?.onClick.RemoveListener(RetryArchive);
            mMonthToggle.onClick.RemoveListener(ToggleMonths);
            mLocationToggle.onClick.RemoveListener(ToggleLocations);
            mDismiss.onClick.RemoveListener(ClosePopups);
            mBack.onClick.RemoveListener(GoBack);
            mAllLocations.onClick.RemoveListener(ClearLocation);
            mAllCities.onClick.RemoveListener(SelectAllCities);
            // Uses mMonthActions.Count, so only buttons that received a listener in OnInit are
            // touched.
            for (int i = 0; i < mMonthActions.Count; i++) mMonthButtons[i].onClick.RemoveListener(mMonthActions[i]);
            mWindowWidget?.Unbind(this);
            base.OnBeforeDestroy();
        }

        private void ToggleMonths()
        {
            // The new state is read before ClosePopups, because ClosePopups deactivates this
            // popup.
            bool show = !mMonthPopup.activeSelf;
            ClosePopups();
            mMonthPopup.SetActive(show);
            // Hiding immediately and then showing restarts the entrance animation from its start
            // on every opening.
            if (show) { mMonthPopupMotion.HideImmediate(); mMonthPopupMotion.Show(); }
            mDismiss.gameObject.SetActive(show);
        }

        private void ToggleLocations()
        {
            bool show = !mLocationPopup.activeSelf;
            ClosePopups();
            mLocationPopup.SetActive(show);
            mDismiss.gameObject.SetActive(show);
            // The location popup always opens on the country page at its resting position.
            if (show) { ShowCountries(); mLocationPopupMotion.HideImmediate(); mLocationPopupMotion.Show(); }
        }

        public void ClosePopups()
        {
            // A stopped slide leaves the pages mid-way. ShowCountries snaps them back the next
            // time the location popup opens.
            if (mSlide != null) { StopCoroutine(mSlide); mSlide = null; }
            mMonthPopup.SetActive(false);
            mLocationPopup.SetActive(false);
            mDismiss.gameObject.SetActive(false);
        }

        private void GoBack()
        {
            // Back closes the innermost layer first: open popups, then the detail view, and only
            // then the panel itself.
            if (mMonthPopup.activeSelf || mLocationPopup.activeSelf)
            {
                ClosePopups();
                return;
            }
            if (mDetailView.gameObject.activeSelf)
            {
                mDetailView.Close();
                // Restarts the list animation so the list re-enters as the detail view closes.
                mPlacesMotion.HideImmediate();
                mPlacesMotion.Show();
                return;
            }
            // Captured up front. ClearUIComponents replaces mData, so the exit callback must not
            // read mData after the panel closes.
            var previousPanel = mData.PreviousPanel;
            ObviTroExitMotion.Play(this, () =>
            {
                CloseSelf();
                previousPanel?.Show();
            });
        }

        /// <summary>
        /// Unlike SelectMonth, which month items call, this also scrolls the month strip so the
        /// chosen month sits at the start.
        /// </summary>
        public void JumpToMonth(int month)
        {
            if (!mInitialized || month < 1 || month > 12) return;
            SelectMonth(month);
            mMonthList.MovePanelToItemIndex(month - 1, 0);
        }

        public void SelectMonth(int month)
        {
            if (!mInitialized || month < 1 || month > 12) return;
            mMonth = month;
            // The month number is zero-padded, for example 3 becomes "03".
            mMonthNumber.text = month.ToString("00");
            mMonthName.text = "/" + mMonths[month - 1].EnglishName;
            mMonthDescription.text = MonthDescription(month - 1);
            mMonthDescriptionImage.sprite = mMonths[month - 1].DescriptionSprite;
            mSeasonIcon.sprite = mMonths[month - 1].SeasonIcon;
            RefreshMonthText();
            RefreshMonthHeaderLayout();
            // Loops over mMonthSelections.Length but marks the matching entries of mMonthButtons,
            // so the two arrays are expected to have equal length.
            for (int i = 0; i < mMonthSelections.Length; i++)
                mMonthButtons[i].GetComponent<UIPanelTravelHandbookOptionVisual>().SetSelected(i == month - 1);
            // Only items currently on screen are updated. Items scrolled in later get their state
            // from GetMonthItem, which compares against mMonth.
            for (int i = 0; i < mMonthList.ShownItemCount; i++)
            {
                LoopListViewItem2 shown = mMonthList.GetShownItemByIndex(i);
                shown.GetComponent<UIPanelTravelHandbookMonthItem>().SetSelected(shown.ItemIndex + 1 == month);
            }
            // Choosing a month closes any popup and then re-runs the place query for the new
            // month.
            ClosePopups();
            NotifyFilterChanged();
        }

        private void RefreshMonthHeaderLayout()
        {
            RectTransform name = mMonthName.rectTransform;
            // The right edge of the month name in its own local space is its rect's left edge plus
            // the preferred text width. For example, an xMin of -50 plus a width of 120 gives 70.
            float leftInHeader = name.rect.xMin + mMonthName.GetPreferredValues(mMonthName.text).x;
            RectTransform image = mMonthDescriptionImage.rectTransform;
            // That edge is converted into the description image's parent space so both header
            // elements share one coordinate system.
            float leftInImage = image.parent.InverseTransformPoint(name.TransformPoint(new Vector3(leftInHeader, 0, 0))).x;
            // English uses the text description and other languages use the description image.
            // Only one of them is shown.
            bool english = GameApp.Interface.GetModel<SettingModel>().CurrentLanguage.Value == LanguageType.English;
            mMonthDescriptionImage.gameObject.SetActive(!english);
            mMonthDescription.gameObject.SetActive(english);
            float descriptionRight;
            if (english)
            {
                RectTransform text = mMonthDescription.rectTransform;
                // The text box is sized to its preferred width, clamped to between 1 and 500
                // units.
                text.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Clamp(mMonthDescription.preferredWidth, 1, 500));
                // The description starts 24 units to the right of the month name.
                Vector3 start = image.parent.TransformPoint(new Vector3(leftInImage + 24, image.localPosition.y, image.localPosition.z));
                Vector3 delta = text.parent.InverseTransformPoint(start);
                // Subtracting xMin puts the text's left edge, not its pivot, at the start point.
                delta.x -= text.rect.xMin;
                text.localPosition = delta;
                descriptionRight = leftInImage + 24 + text.rect.width;
            }
            else descriptionRight = PositionHeaderImage(mMonthDescriptionImage, leftInImage + 24);
            // The season icon always follows 8 units to the right of whichever description is
            // visible.
            PositionHeaderImage(mSeasonIcon, descriptionRight + 8);
        }

        private string MonthDescription(int index)
        {
            // A localization id wins when present. Otherwise the fixed Description text is used
            // unchanged.
            return string.IsNullOrEmpty(mMonths[index].DescriptionId) ? mMonths[index].Description : LanKit.GetLan(mMonths[index].DescriptionId);
        }

        private void RefreshMonthText()
        {
            if (!mInitialized) return;
            mMonthDescription.text = MonthDescription(mMonth - 1);
            RefreshMonthHeaderLayout();
            // Only on-screen month items are updated here. Others receive the current text when
            // GetMonthItem binds them.
            for (int i = 0; i < mMonthList.ShownItemCount; i++)
            {
                LoopListViewItem2 shown = mMonthList.GetShownItemByIndex(i);
                shown.GetComponent<UIPanelTravelHandbookMonthItem>().SetDescription(MonthDescription(shown.ItemIndex));
            }
        }

        /// <summary>
        /// Moves an image so its visible left edge lands at visibleLeft and returns its visible
        /// right edge. This accounts for the empty margin that preserveAspect leaves inside the
        /// rect.
        /// </summary>
        private static float PositionHeaderImage(Image image, float visibleLeft)
        {
            RectTransform rect = image.rectTransform;
            float width = rect.rect.width;
            // With aspect kept, the visible width is the smaller of the rect width and height ×
            // sprite aspect. For example, a 200×50 rect with a 100×50 sprite gives min(200, 100) =
            // 100.
            if (image.preserveAspect && image.sprite != null) width = Mathf.Min(width, rect.rect.height * image.sprite.rect.width / image.sprite.rect.height);
            // The unused width is split according to the pivot. With a pivot x of 0.5 in that
            // example, the inset is (200 − 100) × 0.5 = 50.
            float inset = (rect.rect.width - width) * rect.pivot.x;
            Vector3 position = rect.localPosition;
            position.x = visibleLeft - rect.rect.xMin - inset;
            rect.localPosition = position;
            return visibleLeft + width;
        }

        private LoopListViewItem2 GetMonthItem(LoopListView2 list, int index)
        {
            // Only indices 0–11 produce items, matching the fixed count given to InitListView.
            if (index < 0 || index >= 12) return null;
            LoopListViewItem2 item = list.NewListViewItem("BtnMonthItem");
            item.GetComponent<UIPanelTravelHandbookMonthItem>().Bind(index + 1, mMonths[index].Acronym, MonthDescription(index), index + 1 == mMonth, SelectMonth);
            return item;
        }

        /// <summary>
        /// Rebuilds the country buttons and keeps the current country or city only if it still
        /// exists in the new list. Otherwise it clears the filter, which triggers a new query.
        /// </summary>
        public void SetLocations(TravelHandbookCountry[] countries)
        {
            mCountries = countries ?? Array.Empty<TravelHandbookCountry>();
            ClearItems(mCountryItems);
            ClearItems(mCityItems);
            foreach (TravelHandbookCountry country in mCountries)
            {
                // Null countries and countries without an id get no button.
                // RefreshCountrySelections skips the same entries.
                if (country == null || string.IsNullOrEmpty(country.Id)) continue;
                TravelHandbookCountry selected = country;
                var item = AddItem(mCountryTemplate, mCountryContent, country.Name, country.Id == mCountryId, () => SelectCountry(selected.Id), mCountryItems);
                mBusinessTexts.Bind(item.GetComponentInChildren<TMP_Text>(true), country.NameId, country.Name);
            }
            var selectedCountry = FindCountry(mCountryId);
            // The filter is cleared when the selected country is gone, or when a selected city is
            // missing from that country.
            if (!string.IsNullOrEmpty(mCountryId) && (selectedCountry == null || !string.IsNullOrEmpty(mCityId) && Array.Find(selectedCountry.Cities ?? Array.Empty<TravelHandbookCity>(), city => city != null && city.Id == mCityId) == null)) ClearLocation();
            var selectedCity = Array.Find(selectedCountry?.Cities ?? Array.Empty<TravelHandbookCity>(), c => c.Id == mCityId);
            if (selectedCountry != null)
            {
                TravelHandbookCity capturedCity = selectedCity;
                // The selected-location label is computed through the text bindings so it follows
                // language changes. It shows the country and, when a city is set, " · " and the
                // formatted city name.
                mBusinessTexts.BindComputed(mSelectedLocation, t => t.Text(selectedCountry.NameId, selectedCountry.Name) + (capturedCity == null ? string.Empty : " · " + TravelCityNameFormatter.Format(t.Text(capturedCity.NameId, capturedCity.Name), t.Text(capturedCity.ProvinceNameId, capturedCity.ProvinceName))));
            }
            // An open popup is reset to the country page so it never shows city buttons built from
            // the old list.
            if (mLocationPopup.activeSelf) ShowCountries();
        }

        public void SelectCountry(string countryId)
        {
            TravelHandbookCountry country = FindCountry(countryId);
            // Unknown ids are ignored and leave the current filter untouched.
            if (country == null) return;
            mCountryId = country.Id;
            // Picking a country always resets the city to "all cities".
            mCityId = String.Empty;
            mBusinessTexts.Bind(mSelectedLocation, country.NameId, country.Name);
            mSelectedLocation.gameObject.SetActive(true);
            RefreshCountrySelections();
            ClearItems(mCityItems);
            foreach (TravelHandbookCity city in country.Cities ?? Array.Empty<TravelHandbookCity>())
            {
                if (city == null || string.IsNullOrEmpty(city.Id)) continue;
                TravelHandbookCity selected = city;
                var item = AddItem(mCityTemplate, mCityContent, city.Name, false, () => SelectCity(selected.Id), mCityItems);
                mBusinessTexts.BindComputed(item.GetComponentInChildren<TMP_Text>(true), t => TravelCityNameFormatter.Format(t.Text(selected.NameId, selected.Name), t.Text(selected.ProvinceNameId, selected.ProvinceName)));
            }
            // The city list scrolls back to the top for each newly chosen country.
            mCityContent.anchoredPosition = Vector2.zero;
            mAllCities.GetComponent<UIPanelTravelHandbookOptionVisual>().SetSelected(true);
            if (mSlide != null) StopCoroutine(mSlide);
            // The city page is activated before the slide so it is visible while sliding in.
            mCityPage.gameObject.SetActive(true);
            mSlide = StartCoroutine(SlideLocationPages(true));
            NotifyFilterChanged();
        }

        public void SelectCity(string cityId)
        {
            TravelHandbookCountry country = FindCountry(mCountryId);
            TravelHandbookCity city = Array.Find(country?.Cities ?? Array.Empty<TravelHandbookCity>(), c => c != null && c.Id == cityId);
            // Only cities of the currently selected country are accepted. With no country
            // selected, every id is ignored.
            if (city == null) return;
            mCityId = city.Id;
            mAllCities.GetComponent<UIPanelTravelHandbookOptionVisual>().SetSelected(false);
            mBusinessTexts.BindComputed(mSelectedLocation, t => t.Text(country.NameId, country.Name) + " · " + TravelCityNameFormatter.Format(t.Text(city.NameId, city.Name), t.Text(city.ProvinceNameId, city.ProvinceName)));
            ClosePopups();
            NotifyFilterChanged();
        }

        public void ClearLocation()
        {
            mCountryId = mCityId = String.Empty;
            mSelectedLocation.gameObject.SetActive(false);
            RefreshCountrySelections();
            if (mSlide != null) { StopCoroutine(mSlide); mSlide = null; }
            // When the city page is showing, it animates back. Otherwise the pages snap to their
            // resting positions.
            if (mLocationPopup.activeSelf && mCityPage.gameObject.activeSelf) mSlide = StartCoroutine(SlideLocationPages(false));
            else ShowCountries();
            NotifyFilterChanged();
        }

        private void SelectAllCities()
        {
            mCityId = String.Empty;
            mAllCities.GetComponent<UIPanelTravelHandbookOptionVisual>().SetSelected(true);
            TravelHandbookCountry country = FindCountry(mCountryId);
            // Null-conditional reads leave the label without a country when none is found.
            mBusinessTexts.Bind(mSelectedLocation, country?.NameId, country?.Name);
            ClosePopups();
            NotifyFilterChanged();
        }

        private TravelHandbookCountry FindCountry(string id)
        {
            // Returns the first country with that id, or null if there is none, including when id
            // is empty.
            return Array.Find(mCountries, c => c != null && c.Id == id);
        }

        private void ShowCountries()
        {
            if (mSlide != null) { StopCoroutine(mSlide); mSlide = null; }
            mCountryPage.anchoredPosition = mCountryHome;
            mCityPage.anchoredPosition = mCityHome;
            mCityPage.gameObject.SetActive(false);
            RefreshCountrySelections();
        }

        /// <summary>
        /// Slides both pages over 0.2 seconds using unscaled time, so it runs even when the time
        /// scale is 0. Expanding shifts both pages left by the distance between their homes. For
        /// example, homes at x 0 and 600 end at −600 and 0, so the city page takes the country
        /// page's place.
        /// </summary>
        private IEnumerator SlideLocationPages(bool expanded)
        {
            Vector2 countryStart = mCountryPage.anchoredPosition, cityStart = mCityPage.anchoredPosition;
            Vector2 offset = expanded ? new Vector2(mCityHome.x - mCountryHome.x, 0) : Vector2.zero;
            for (float elapsed = 0; elapsed < 0.2f; elapsed += Time.unscaledDeltaTime)
            {
                float t = Mathf.SmoothStep(0, 1, elapsed / 0.2f);
                mCountryPage.anchoredPosition = Vector2.Lerp(countryStart, mCountryHome - offset, t);
                mCityPage.anchoredPosition = Vector2.Lerp(cityStart, mCityHome - offset, t);
                yield return null;
            }
            // Final positions are set exactly after the loop, because the last frame usually stops
            // short of t = 1.
            mCountryPage.anchoredPosition = mCountryHome - offset;
            mCityPage.anchoredPosition = mCityHome - offset;
            // The city page is hidden only after a collapse finishes.
            mCityPage.gameObject.SetActive(expanded);
            mSlide = null;
        }

        private void RefreshCountrySelections()
        {
            // "All locations" shows as selected exactly when no country is chosen.
            mAllLocations.GetComponent<UIPanelTravelHandbookOptionVisual>().SetSelected(String.IsNullOrEmpty(mCountryId));
            int itemIndex = 0;
            foreach (TravelHandbookCountry country in mCountries)
                if (country != null && !string.IsNullOrEmpty(country.Id))
                    mCountryItems[itemIndex++].GetComponent<UIPanelTravelHandbookOptionVisual>().SetSelected(country.Id == mCountryId);
        }

        private static Button AddItem(Button template, Transform content, string label, bool selected, UnityEngine.Events.UnityAction clicked, List<Button> items)
        {
            Button button = UnityEngine.Object.Instantiate(template, content);
            // Clones are named after the template plus their position, for example "Template_3".
            button.name = template.name + "_" + items.Count;
            button.GetComponentInChildren<TMP_Text>(true).text = label ?? string.Empty;
            button.GetComponent<UIPanelTravelHandbookOptionVisual>().SetSelected(selected);
            button.onClick.AddListener(clicked);
            button.gameObject.SetActive(true);
            items.Add(button);
            return button;
        }

        private void ClearItems(List<Button> items)
        {
            // Text bindings are removed before each clone is destroyed. Clones are also hidden at
            // once, since Unity destroys objects only at the end of the frame.
            foreach (Button item in items)
            { mBusinessTexts.Unbind(item.GetComponentInChildren<TMP_Text>(true)); item.gameObject.SetActive(false); UnityEngine.Object.Destroy(item.gameObject); }
            items.Clear();
        }

        public void SetMonthPlaces(int month, IReadOnlyList<TravelHandbookPlaceData> places)
        {
            // Months outside 1–12 throw. Null places give an empty list, and null entries are
            // dropped.
            if (month < 1 || month > 12) throw new ArgumentOutOfRangeException(nameof(month));
            List<TravelHandbookPlaceData> copied = new();
            if (places != null)
                for (int i = 0; i < places.Count; i++)
                    if (places[i] != null) copied.Add(places[i]);
            mMonthPlaces[month] = copied;
            // Only the month currently shown needs a refresh.
            if (mInitialized && month == mMonth) RefreshPlaces();
        }

        private LoopListViewItem2 GetPlaceItem(LoopListView2 list, int index)
        {
            if (index < 0 || index >= mVisiblePlaces.Count) return null;
            LoopListViewItem2 item = list.NewListViewItem("TravelHandbookPlaceItem");
            TravelHandbookPlaceData place = mVisiblePlaces[index];
            // In backend mode a row cannot be toggled while its pin save is pending.
            item.GetComponent<UIPanelTravelHandbookPlaceItem>().Bind(place, OnBookmarkChanged, !mUseBackend || !mPendingPins.Contains(place.Id), OpenDetail);
            return item;
        }

        private void OpenDetail(TravelHandbookPlaceData place)
        {
            ClosePopups();
            mDetailView.Show(place);
        }

        private void OnBookmarkChanged(TravelHandbookPlaceData place, bool selected)
        {
            // Backend mode does not change the flag here. It waits for the server result, which
            // then goes through SetBookmarkState.
            if (mUseBackend) SaveArchivePin(place, selected);
            else
            {
                place.IsBookmarked = selected;
                // Places without an id cannot be matched elsewhere, so only this object changes
                // before the refresh.
                if (!string.IsNullOrEmpty(place.Id)) SetBookmarkState(place.Id, selected);
                else RefreshPlaces(false);
                mData.BookmarkChanged?.Invoke(place, selected);
            }
        }

        public void SetBookmarkState(string placeId, bool selected)
        {
            if (string.IsNullOrEmpty(placeId)) return;
            // Every stored copy with that id is updated across all months and the archive list, so
            // duplicates stay in step.
            foreach (List<TravelHandbookPlaceData> places in mMonthPlaces.Values)
                foreach (TravelHandbookPlaceData item in places)
                    if (item != null && item.Id == placeId) item.IsBookmarked = selected;
            for (int i = 0; i < mArchivePlaces.Count; i++)
                if (mArchivePlaces[i].Id == placeId) mArchivePlaces[i].IsBookmarked = selected;
            if (!mInitialized) return;
            // The scroll position is kept so the list does not jump after a bookmark toggle.
            RefreshPlaces(false);
        }

        private void RefreshPlaces(bool resetPosition = true)
        {
            mVisiblePlaces.Clear();
            // Backend mode shows the archive list. Local mode shows the current month's list, or
            // nothing if that month has no entry.
            List<TravelHandbookPlaceData> source = mUseBackend ? mArchivePlaces : (mMonthPlaces.TryGetValue(mMonth, out var places) ? places : null);
            // Two passes put bookmarked places first and keep source order within each group. For
            // example, A (unpinned), B (pinned), C (pinned) become B, C, A. An empty country or
            // city id matches every place.
            if (source != null)
                for (int pass = 0; pass < 2; pass++)
                    foreach (TravelHandbookPlaceData place in source)
                        if (place != null && place.IsBookmarked == (pass == 0) && (string.IsNullOrEmpty(mCountryId) || place.CountryId == mCountryId) && (string.IsNullOrEmpty(mCityId) || place.CityId == mCityId))
                            mVisiblePlaces.Add(place);
            mPlaceList.SetListItemCount(mVisiblePlaces.Count, resetPosition);
            mPlaceList.RefreshAllShownItem();
            if (resetPosition && mVisiblePlaces.Count > 0) mPlaceList.MovePanelToItemIndex(0, 0);
            mPlaceEmpty.SetActive(mVisiblePlaces.Count == 0);
            // The status text follows a fixed priority: loading, then failed, then the empty-month
            // message.
            if (mArchiveStatus != null) mArchiveStatus.text = mUseBackend && mArchiveLoading ? LanKit.GetLan("travel.tipsLoading") : mUseBackend && mArchiveFailed ? LanKit.GetLan("travel.tipsFailed") : LanKit.GetLan("travel.noCitiesThisMonth");
            if (mArchiveRetry != null) mArchiveRetry.interactable = mUseBackend && mArchiveFailed && !mArchiveLoading;
            // The list animation replays only when the list is reset and the motion component is
            // active.
            if (resetPosition && mPlacesMotion.isActiveAndEnabled)
            {
                mPlacesMotion.HideImmediate();
                mPlacesMotion.Show();
            }
        }

        private void NotifyFilterChanged()
        {
            // In backend mode the filter goes to the server and FilterChanged is not invoked.
            // Local mode does not query the server.
            if (mUseBackend) LoadArchive();
            else
            {
                RefreshPlaces();
                mData.FilterChanged?.Invoke(mMonth, mCountryId, mCityId);
            }
        }

        private void ResetArchiveSession()
        {
            mDetailView.Close();
            // Bumping both counters makes every pending load and pin callback stale, and all pin
            // bookkeeping starts over.
            mArchiveSession++; mArchiveRequest++; mArchiveLoading = mArchiveFailed = false;
            mArchivePlaces.Clear(); mPendingPins.Clear(); mConfirmedPins.Clear(); mPinRevisions.Clear(); mRetryPinTargets.Clear(); mPinRevision = 0;
        }

        private void OnArchiveAccountChanged(AccountSessionChangedEvent change)
        {
            // Local data does not depend on the account.
            if (!mUseBackend) return;
            ResetArchiveSession();
            mCountryId = mCityId = String.Empty;
            mSelectedLocation.gameObject.SetActive(false);
            SetLocations(Array.Empty<TravelHandbookCountry>());
            RefreshPlaces();
            // The empty list is shown for a logged-out account. Loading starts only when the panel
            // is open and logged in.
            if (mArchiveOpen && change.IsLoggedIn) LoadArchive();
        }

        private void RetryArchive()
        {
            if (mUseBackend && mArchiveFailed && !mArchiveLoading) LoadArchive();
        }

        private void LoadArchive()
        {
            if (!mArchiveOpen) return;
            // The values are captured so the callbacks can tell whether they are still current.
            int request = ++mArchiveRequest, session = mArchiveSession, pinRevision = mPinRevision;
            // The old list is cleared and the loading text is shown at once.
            mArchiveLoading = true; mArchiveFailed = false; mArchivePlaces.Clear(); RefreshPlaces();
            GameApp.Interface.GetSystem<TravelArchiveSystem>().LoadTips(mMonth, string.IsNullOrEmpty(mCountryId) ? null : mCountryId, string.IsNullOrEmpty(mCityId) ? null : mCityId, data =>
            {
                // Responses are dropped when the panel object is destroyed, hidden, in a new
                // session or superseded by a later load.
                if (this == null || !mArchiveOpen || session != mArchiveSession || request != mArchiveRequest) return;
                mArchiveLoading = false;
                TravelHandbookCountry[] locations = TravelArchivePresentation.ToCountries(data.Countries);
                // Rebuilding locations may clear a filter that no longer exists. That starts a new
                // load and bumps mArchiveRequest.
                if (!SameLocations(mCountries, locations)) SetLocations(locations);
                // The check is repeated because SetLocations may have started a newer load, which
                // makes this response stale.
                if (request != mArchiveRequest) return;
                foreach (TravelTipsCityDto city in data.Items)
                    if (city.IsUnlocked)
                    {
                        // Only unlocked cities become places.
                        TravelHandbookPlaceData place = TravelArchivePresentation.ToPlace(city, null);
                        // A pin confirmed after this load started overrides the server data, which
                        // may predate it. For example, a load started at revision 4 uses the
                        // confirmed value of a pin confirmed at revision 5.
                        if (mPinRevisions.TryGetValue(place.Id, out int changedAt) && changedAt > pinRevision) place.IsBookmarked = mConfirmedPins[place.Id];
                        // A stored retry target is dropped once the server already shows that
                        // state and no save is pending.
                        if (!mPendingPins.Contains(place.Id) && mRetryPinTargets.TryGetValue(place.Id, out bool target) && place.IsBookmarked == target) mRetryPinTargets.Remove(place.Id);
                        mArchivePlaces.Add(place);
                    }
                RefreshPlaces();
            }, error =>
            {
                if (this == null || !mArchiveOpen || session != mArchiveSession || request != mArchiveRequest) return;
                mArchiveLoading = false; mArchiveFailed = true; RefreshPlaces();
                // Failure shows the retry state in the placeholder and the error in a toast.
                GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("travel.tipsFailedPrefix") + error);
            });
        }

        private void SaveArchivePin(TravelHandbookPlaceData place, bool target)
        {
            // A second save for the same place is ignored while one is pending. The place id's Add
            // into the pending set fails in that case.
            if (!mArchiveOpen || !mPendingPins.Add(place.Id)) return;
            // After a failure the next toggle resends the failed target, not the new one.
            if (mRetryPinTargets.TryGetValue(place.Id, out bool retryTarget)) target = retryTarget;
            int session = mArchiveSession;
            // Refreshing makes the row non-interactive while the request runs.
            RefreshPlaces(false);
            GameApp.Interface.GetSystem<TravelArchiveSystem>().SetCityPinned(place.Id, target, result =>
            {
                // Pin callbacks check only the session, so results still apply while the panel is
                // hidden.
                if (this == null || session != mArchiveSession) return;
                mPendingPins.Remove(place.Id); mRetryPinTargets.Remove(place.Id); mConfirmedPins[place.Id] = result.IsPinned;
                // The confirmation is stamped with a new revision so loads that started earlier do
                // not overwrite it.
                mPinRevisions[place.Id] = ++mPinRevision; SetBookmarkState(place.Id, result.IsPinned);
            }, error =>
            {
                if (this == null || session != mArchiveSession) return;
                // The failed target is kept for the next attempt, and the row becomes interactive
                // again.
                mPendingPins.Remove(place.Id); mRetryPinTargets[place.Id] = target; RefreshPlaces(false);
                if (mArchiveOpen) GameApp.Interface.GetSystem<HintTopToastSystem>()?.Show(LanKit.GetLan("travel.pinFailedPrefix") + error);
            });
        }

        /// <summary>
        /// Compares countries and their cities field by field, in order. Equal data in a different
        /// order counts as different, which makes SetLocations rebuild.
        /// </summary>
        private static bool SameLocations(TravelHandbookCountry[] a, TravelHandbookCountry[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i].Id != b[i].Id || a[i].Name != b[i].Name || a[i].NameId != b[i].NameId || a[i].Cities.Length != b[i].Cities.Length) return false;
                for (int j = 0; j < a[i].Cities.Length; j++)
                {
                    var first = a[i].Cities[j]; var second = b[i].Cities[j];
                    if (first.Id != second.Id || first.Name != second.Name || first.ProvinceName != second.ProvinceName || first.NameId != second.NameId || first.ProvinceNameId != second.ProvinceNameId) return false;
                }
            }
            return true;
        }

        protected override void ClearUIComponents()
        {
            // Setting null clears both backing fields. The getter then creates a fresh empty data
            // object on the next read.
            mData = null;
        }

        public UIPanelTravelHandbookData Data => mData;

        /// <summary>
        /// The getter never returns null because it creates data on demand. The setter also stores
        /// the value in the base mUIData field.
        /// </summary>
        private UIPanelTravelHandbookData mData
        {
            get => mPrivateData ?? (mPrivateData = new UIPanelTravelHandbookData());
            set
            {
                mUIData = value;
                mPrivateData = value;
            }
        }
    }
}
