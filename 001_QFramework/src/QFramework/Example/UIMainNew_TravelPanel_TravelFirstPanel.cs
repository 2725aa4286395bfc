/*
 * Shows the first travel page: a card with the pet's current place, day count and status, loaded
 * through TravelPageSystem, plus buttons that open other panels or ask the parent to show details.
 * Open tags each load with a version number. Results that are stale or arrive while the component
 * is disabled are dropped. A location change reported during a load causes one fresh Open when the
 * load ends, and a change while idle clears the card and reloads it. LateUpdate resizes the
 * address label to fit its text, and PlayEntrance fades in header items and then reveals cards one
 * by one on real time.
 */
using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using QFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public class UIMainNew_TravelPanel_TravelFirstPanel : UIElement, IController
    {
        /// <summary>
        /// Real-time seconds between successive card reveals; zero reveals every card in the same
        /// frame.
        /// </summary>
        [SerializeField, Min(0f)] private float mEntranceCardInterval = 0.04f;
        [SerializeField] private ObviTroVisibilityMotion[] mEntranceFades;
        [SerializeField] private ObviTroVisibilityMotion[] mEntranceCards;
        private Coroutine mEntranceRoutine;
        /// <summary>
        /// Label width captured in Awake; it is the ceiling for both the label resize and the
        /// address fitting.
        /// </summary>
        private float mAddressMaxWidth;
        /// <summary>
        /// Last text and font the width was computed for, so LateUpdate resizes only when either
        /// changes.
        /// </summary>
        private string mAddressLayoutText;
        private TMP_FontAsset mAddressLayoutFont;
        private readonly BusinessTextBindings mBusinessTexts = new BusinessTextBindings();

        // 本地开关：开启后只有旅行中查看详情，并显示旅行中状态。
        private static readonly bool EnableTravelStateCheck = true;
        private static string NotTravelingMessage => LanKit.GetLan("travel.cannotEnter");
        private TravelPageSystem mTravelPageSystem;
        private TravelPetLocationSystem mTravelPetLocationSystem;
        /// <summary>
        /// Raised by each Open and by OnDisable; load callbacks carrying an older value are
        /// ignored.
        /// </summary>
        private int mLoadRequestVersion;
        [SerializeField] private UITravelLoadStatus mLoadStatus;
        /// <summary>
        /// True while the card shows loaded data; passed to the load status calls and reset when
        /// the travel context changes.
        /// </summary>
        private bool mHasContent;
        /// <summary>
        /// Travel context string the current content was loaded for, compared in Open to detect
        /// stale content.
        /// </summary>
        private string mContentContext;
        private bool mLoading;
        /// <summary>
        /// Set when a location event with a non-empty phase arrives mid-load; checked once the load
        /// finishes.
        /// </summary>
        private bool mLocationChangedDuringLoad;

        [SerializeField] public RectTransform TransOne;

        [SerializeField] public Image TransTwo;

        [SerializeField] public TextMeshProUGUI TmpState;

        [SerializeField] public TextMeshProUGUI TmpAddress;

        [SerializeField] public TextMeshProUGUI TmpDate;

        [SerializeField] public TextMeshProUGUI TmpBehavior;

        [SerializeField] public Button BtnDetail;

        [SerializeField] public Button BtnViewMemory;

        [SerializeField] public Image ImgThumbnail;

        [SerializeField] public Button BtnHandbook;

        [SerializeField] public Button BtnLetter;

        [SerializeField] public Button BtnWallpaper;

        [SerializeField] public Button BtnFootprint;
        [SerializeField] public UITravelRadio TravelRadio;
        
        public event Action DetailRequested;

        private void Awake()
        {
            // Read once, so the label's width at Awake is its maximum from then on.
            mAddressMaxWidth = TmpAddress.rectTransform.rect.width;
            mTravelPageSystem = this.GetSystem<TravelPageSystem>();
            mTravelPetLocationSystem = this.GetSystem<TravelPetLocationSystem>();
            // A retry simply runs the whole Open flow again.
            mLoadStatus.RetryRequested += Open;
            BtnDetail?.onClick.AddListener(OnDetailButtonClicked);
            BtnHandbook.onClick.AddListener(OnHandbookButtonClicked);
            BtnLetter?.onClick.AddListener(OnLetterButtonClicked);
            BtnWallpaper?.onClick.AddListener(OnWallpaperButtonClicked);
            BtnFootprint?.onClick.AddListener(OnFootprintButtonClicked);
        }

        private void OnEnable()
        {
            mBusinessTexts.Enable();
            this.RegisterEvent<TravelPetLocationChangedEvent>(OnTravelLocationChanged);
        }

        // Active Rich Text 在 Update 结束后判断和挂载组件，
        // 所以布局在它完成后的 LateUpdate 中按最新文本重算。
        private void LateUpdate()
        {
            if (mAddressLayoutText == TmpAddress.text && mAddressLayoutFont == TmpAddress.font)
            {
                return;
            }

            mAddressLayoutText = TmpAddress.text;
            mAddressLayoutFont = TmpAddress.font;
            // Lower bound 1 keeps an empty label from collapsing to zero; for example, preferred
            // 480 with max 300 gives 300.
            float width = Mathf.Clamp(TmpAddress.preferredWidth, 1f, mAddressMaxWidth);
            TmpAddress.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        }

        private void OnDisable()
        {
            StopEntrance();
            mBusinessTexts.Disable();
            this.UnRegisterEvent<TravelPetLocationChangedEvent>(OnTravelLocationChanged);
            mLoading = false;
            // Bumping the version discards any load still in flight; after re-enable, content
            // reloads only when Open is called.
            mLoadRequestVersion++;
        }

        public void PlayEntrance()
        {
            StopEntrance();
            foreach (ObviTroVisibilityMotion fade in mEntranceFades)
            {
                // Inactive fade targets are skipped, while every card is hidden below regardless
                // of its state.
                if (!fade.gameObject.activeInHierarchy) continue;
                fade.HideImmediate();
                fade.Show();
            }

            foreach (ObviTroVisibilityMotion element in mEntranceCards)
            {
                element.HideImmediate();
            }

            mEntranceRoutine = StartCoroutine(ShowEntranceCards());
        }

        private IEnumerator ShowEntranceCards()
        {
            for (int i = 0; i < mEntranceCards.Length; i++)
            {
                if (i > 0 && mEntranceCardInterval > 0f)
                {
                    // The first card shows at once; with three cards and 0.04 s, the last one
                    // appears after 0.08 s of real time.
                    yield return new WaitForSecondsRealtime(mEntranceCardInterval);
                }

                mEntranceCards[i].Show();
            }

            mEntranceRoutine = null;
        }

        private void StopEntrance()
        {
            if (mEntranceRoutine != null)
            {
                StopCoroutine(mEntranceRoutine);
                mEntranceRoutine = null;
            }

            // Cancels every fade and card motion, active or not, so an interrupted entrance leaves
            // no element half-shown.
            if (mEntranceFades != null)
            {
                foreach (ObviTroVisibilityMotion fade in mEntranceFades)
                {
                    fade.CancelAndRestore();
                }
            }

            if (mEntranceCards != null)
            {
                foreach (ObviTroVisibilityMotion element in mEntranceCards)
                {
                    element.CancelAndRestore();
                }
            }
        }

        protected override void OnBeforeDestroy()
        {
            mLoadStatus.RetryRequested -= Open;
            BtnDetail?.onClick.RemoveListener(OnDetailButtonClicked);
            BtnHandbook.onClick.RemoveListener(OnHandbookButtonClicked);
            BtnLetter?.onClick.RemoveListener(OnLetterButtonClicked);
            BtnWallpaper?.onClick.RemoveListener(OnWallpaperButtonClicked);
            BtnFootprint?.onClick.RemoveListener(OnFootprintButtonClicked);
            // Drops all subscribers so that none outlive this component.
            DetailRequested = null;
        }

        public void Open()
        {
            // This version is captured by both callbacks and identifies the load as the latest
            // one.
            int requestVersion = ++mLoadRequestVersion;
            // A changed travel state, run, spot or phase makes the shown content stale, so it is
            // cleared below.
            if (mContentContext != GetTravelContext())
            {
                mHasContent = false;
            }
            RefreshTravelContentVisibility();
            mLoading = true;
            mLocationChangedDuringLoad = false;
            if (!mHasContent) ClearHomeContent();
            mLoadStatus.Loading(mHasContent);
            if (mTravelPageSystem == null)
            {
                mTravelPageSystem = this.GetSystem<TravelPageSystem>();
            }

            // The system lookup can still fail; the failure path then runs with a localized
            // message.
            if (mTravelPageSystem == null)
            {
                HandleHomeLoadFailed(requestVersion, LanKit.GetLan("travel.unavailable"));
                return;
            }

            mTravelPageSystem.LoadHome(
                data => HandleHomeLoaded(requestVersion, data),
                error => HandleHomeLoadFailed(requestVersion, error));
        }

        private void RefreshTravelContentVisibility()
        {
            // The flag is a constant true, so the traveling check below is what decides
            // visibility.
            if (!EnableTravelStateCheck)
            {
                SetGameObjectActive(TransOne != null ? TransOne.gameObject : null, true);
                SetGameObjectActive(TransTwo != null ? TransTwo.gameObject : null, true);
                return;
            }

            if (mTravelPetLocationSystem == null)
            {
                mTravelPetLocationSystem = this.GetSystem<TravelPetLocationSystem>();
            }

            // A missing location system counts as not traveling, which hides both groups.
            bool isTraveling = mTravelPetLocationSystem != null && mTravelPetLocationSystem.IsTraveling;
            SetGameObjectActive(TransOne != null ? TransOne.gameObject : null, isTraveling);
            SetGameObjectActive(TransTwo != null ? TransTwo.gameObject : null, isTraveling);
        }

        private void HandleHomeLoaded(int requestVersion, TravelHomeResponseData data)
        {
            if (!IsCurrentRequest(requestVersion)) return;
            mLoading = false;
            // A location change during this load discards its result and starts a fresh Open.
            if (ReloadChangedLocation()) return;

            RefreshTravelContentVisibility();
            mHasContent = data?.TravelCard != null;
            mContentContext = GetTravelContext();
            mLoadStatus.Clear();
            // The no-info notice appears only when the response has no travel card and the pet is
            // traveling.
            if (!mHasContent && mTravelPetLocationSystem.IsTraveling)
            {
                mLoadStatus.ShowLocal("travel.noInfo", true);
            }

            var travelCard = data?.TravelCard;
            if (TmpAddress != null)
            {
                // Builds the address from country, province and city through the translator; the
                // lambda captures this response's data.
                mBusinessTexts.BindComputed(TmpAddress, translator =>
                    FormatFittingAddress(
                        translator.Text(data?.CountryNameId, data?.CountryName),
                        translator.Text(travelCard?.ProvinceNameId, travelCard?.ProvinceName),
                        translator.Text(travelCard?.CityNameId, travelCard?.CityName)));
            }

            if (TmpDate != null)
            {
                // Empty without a card; otherwise shows the current day against the total days.
                mBusinessTexts.BindComputed(TmpDate, _ =>
                    travelCard == null
                        ? string.Empty
                        : LanKit.Format("travel.days", travelCard.CurrentDay, travelCard.TotalDays));
            }

            if (TmpBehavior != null)
            {
                // Status parameters come from the statusText entry of TextParams only when that
                // entry is a JObject, otherwise null.
                mBusinessTexts.Bind(
                    TmpBehavior,
                    travelCard?.StatusTextId,
                    travelCard?.StatusText,
                    parameters: travelCard?.TextParams?["statusText"] as JObject);
            }
        }

        private void HandleHomeLoadFailed(int requestVersion, string error)
        {
            if (!IsCurrentRequest(requestVersion)) return;
            mLoading = false;
            if (ReloadChangedLocation()) return;
            // Reports failure to the load status, passing whether earlier content is still shown.
            mLoadStatus.Failed(mHasContent);
            string message = string.IsNullOrWhiteSpace(error) ? LanKit.GetLan("common.unknownError") : error;
        }

        private void ClearHomeContent()
        {
            // Unbinding first stops the bindings from writing text back over the cleared labels.
            mBusinessTexts.Unbind(TmpAddress);
            mBusinessTexts.Unbind(TmpBehavior);
            mBusinessTexts.Unbind(TmpDate);
            TmpAddress.text = TmpDate.text = TmpBehavior.text = string.Empty;
        }

        private void OnTravelLocationChanged(TravelPetLocationChangedEvent e)
        {
            if (mLoading)
            {
                // Only events with a non-empty phase request a reload, and the flag accumulates
                // until the load ends.
                mLocationChangedDuringLoad |= !string.IsNullOrEmpty(e.Phase);
                return;
            }

            // When no load is pending, the card is cleared and reloaded at once.
            mHasContent = false;
            ClearHomeContent();
            RefreshTravelContentVisibility();
            Open();
        }

        private bool ReloadChangedLocation()
        {
            // Returns true after starting a new Open, telling the caller to drop its own result.
            if (!mLocationChangedDuringLoad) return false;
            mHasContent = false;
            Open();
            return true;
        }

        private void OnDetailButtonClicked()
        {
            if (EnableTravelStateCheck)
            {
                if (mTravelPetLocationSystem == null)
                {
                    mTravelPetLocationSystem = this.GetSystem<TravelPetLocationSystem>();
                }

                // With the check on, a missing location system or a pet not traveling shows a
                // toast instead of opening details.
                if (mTravelPetLocationSystem == null || !mTravelPetLocationSystem.IsTraveling)
                {
                    ShowToast(NotTravelingMessage);
                    return;
                }
            }

            DetailRequested?.Invoke();
        }

        private void OnWallpaperButtonClicked()
        {
            var mainPanel = GetComponentInParent<UIMainNew>();
            UIPanelWallpaper panel = UIKit.OpenPanel<UIPanelWallpaper>(
                new UIPanelWallpaperData
                {
                    PreviousPanel = mainPanel
                });
            // The main panel hides behind an exit motion only if the new panel opened and a parent
            // main panel exists; the other navigation buttons follow the same pattern.
            if (panel == null || mainPanel == null) return;
            ObviTroExitMotion.Play(mainPanel, mainPanel.Hide);
        }

        private void OnHandbookButtonClicked()
        {
            var mainPanel = GetComponentInParent<UIMainNew>();
            UIPanelTravelHandbook panel = UIKit.OpenPanel<UIPanelTravelHandbook>(
                new UIPanelTravelHandbookData
                {
                    PreviousPanel = mainPanel,
                    UseExampleData = false
                });
            if (panel == null || mainPanel == null) return;
            ObviTroExitMotion.Play(mainPanel, mainPanel.Hide);
        }

        private void OnLetterButtonClicked()
        {
            var mainPanel = GetComponentInParent<UIMainNew>();
            UIPanelLetter panel = UIKit.OpenPanel<UIPanelLetter>(
                new UIPanelLetterData
                {
                    PreviousPanel = mainPanel
                });
            if (panel == null || mainPanel == null) return;
            ObviTroExitMotion.Play(mainPanel, mainPanel.Hide);
        }

        private void OnFootprintButtonClicked()
        {
            var mainPanel = GetComponentInParent<UIMainNew>();
            UIPanelFootprint panel = UIKit.OpenPanel<UIPanelFootprint>(
                new UIPanelFootprintData
                {
                    PreviousPanel = mainPanel
                });
            if (panel == null || mainPanel == null) return;
            ObviTroExitMotion.Play(mainPanel, mainPanel.Hide);
        }

        private void ShowToast(string message)
        {
            var toast = this.GetSystem<HintTopToastSystem>();
            if (toast != null)
            {
                // Shown for two seconds; without the toast system, the message is only logged as a
                // warning.
                toast.Show(message, 2f);
            }
            else
            {
                Debug.LogWarning(("[UIMainNew] " + message), this);
            }
        }

        private string GetTravelContext()
        {
            TravelPetLocationModel model = this.GetModel<TravelPetLocationModel>();
            // Joins traveling state, run id, display spot id and phase with "|", so a change in
            // any of them yields a different context.
            return model.IsTraveling + "|" + model.RunId + "|" + model.DisplaySpotId + "|" + model.Phase;
        }

        private bool IsCurrentRequest(int requestVersion) =>
            requestVersion == mLoadRequestVersion && isActiveAndEnabled;

        private string FormatFittingAddress(string countryName, string provinceName, string cityName)
        {
            // Tries the full address first, then the compact city name, then the raw city name,
            // measuring each against the label's maximum width; if the city name is blank, the
            // full address is kept even when it overflows.
            string compactCityName = TravelCityNameFormatter.Format(cityName, provinceName);
            string fullAddress = FormatAddress(countryName, compactCityName);
            if (TmpAddress.GetPreferredValues(fullAddress).x <= mAddressMaxWidth) return fullAddress;
            if (TmpAddress.GetPreferredValues(compactCityName).x <= mAddressMaxWidth) return compactCityName;
            return string.IsNullOrWhiteSpace(cityName) ? fullAddress : cityName;
        }

        private static string FormatAddress(string countryName, string cityName)
        {
            countryName = countryName?.Trim() ?? string.Empty;
            cityName = cityName?.Trim() ?? string.Empty;
            // A blank part drops its separator, so the result is either a single part or "country
            // ·  city".
            if (string.IsNullOrEmpty(countryName)) return cityName;
            if (string.IsNullOrEmpty(cityName)) return countryName;
            return countryName + "  ·  " + cityName;
        }

        private static void SetGameObjectActive(GameObject target, bool active)
        {
            if (target != null && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }
        
        public IArchitecture GetArchitecture()
        {
            return GameApp.Interface;
        }

        public void Clear()
        {
            TravelRadio = null;
            TransOne = null;
            TransTwo = null;
            TmpState = null;
            TmpAddress = null;
            TmpDate = null;
            TmpBehavior = null;
            BtnDetail = null;
            BtnViewMemory = null;
            ImgThumbnail = null;
            BtnHandbook = null;
            BtnLetter = null;
            BtnWallpaper = null;
            BtnFootprint = null;
        }

        public override string ComponentName => "UIMainNew_TravelPanel_TravelFirstPanel";
    }
}
