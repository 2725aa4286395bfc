/*
 * Renders one region entry of a list: the selected and unselected images, the region name and its
 * English name, visit counts, first-visit and seal dates, and a remote cover picture. The owner
 * calls Bind on each refresh. Bind compares the incoming id with the stored mRegionId to detect a
 * switch, and only on a switch does it reset the card motion and clear the cover. The name layout
 * swaps between compact rect values captured from the prefab and serialized expanded values, and
 * LateUpdate reruns it whenever the shown title or English text changes. Clicking reports the
 * stored region id through the callback given to Bind.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// Footprint 左侧地区列表项。
    /// </summary>
    public class UIPanelFootprint_ItemLab : UIElement
    {
        public override string ComponentName => "UIPanelFootprint_ItemLab";

        [SerializeField] public UnityEngine.UI.Image ImgUnSelect;
        [SerializeField] public UnityEngine.UI.Image ImgSelect;
        [SerializeField] public UnityEngine.UI.Image ImgPic;
        [SerializeField] public TMPro.TextMeshProUGUI TmpCity;
        [SerializeField] public TMPro.TextMeshProUGUI TmpSmallCity;
        [SerializeField] public TMPro.TextMeshProUGUI TmpYetVisit;
        [SerializeField] public TMPro.TextMeshProUGUI TmpFirstDate;
        [SerializeField] public TMPro.TextMeshProUGUI TmpSealDate;
        [SerializeField] public UnityEngine.UI.Button BtnWallpaper;

        /// <summary>
        /// Text bindings follow the component's lifetime: they are enabled in OnEnable and disabled
        /// in OnDisable.
        /// </summary>
        private readonly BusinessTextBindings mBusinessTexts = new BusinessTextBindings();
        /// <summary>
        /// An empty id means no region is bound. In that state the wallpaper button is made
        /// non-interactable and clicks are ignored.
        /// </summary>
        private string mRegionId = string.Empty;
        [SerializeField] private ObviTroInteractionMotion mCardMotion;
        /// <summary>
        /// Expanded layout values are set in the inspector. They are applied to all four labels
        /// when either name is wider than its compact rect.
        /// </summary>
        [SerializeField] private Vector2 mExpandedTitlePosition;
        [SerializeField] private Vector2 mExpandedTitleSize;
        [SerializeField] private Vector2 mExpandedEnglishPosition;
        [SerializeField] private Vector2 mExpandedEnglishSize;
        [SerializeField] private Vector2 mExpandedCountPosition;
        [SerializeField] private Vector2 mExpandedDatePosition;
        /// <summary>
        /// Compact values are not serialized. They are captured from the labels' prefab rects the
        /// first time RefreshNameLayout runs.
        /// </summary>
        private Vector2 mCompactTitlePosition;
        private Vector2 mCompactTitleSize;
        private Vector2 mCompactEnglishPosition;
        private Vector2 mCompactEnglishSize;
        private Vector2 mCompactCountPosition;
        private Vector2 mCompactDatePosition;
        /// <summary>
        /// Last texts used for layout; LateUpdate compares against these to decide whether to lay
        /// out again.
        /// </summary>
        private string mLayoutTitle;
        private string mLayoutEnglish;
        private bool mNameLayoutInitialized;

        private RemoteImageBinder mCoverBinder;
        /// <summary>
        /// The parent of the seal date label, shown only while a non-blank seal date is bound.
        /// </summary>
        private GameObject mSealContainer;
        private System.Action<string> mOnSelected;

        private void OnDisable()
        {
            mBusinessTexts.Disable();
            // Clearing the id below makes the next Bind after re-enabling count as a region
            // switch, even for the same region, so the motion and cover are reset again.
            mCardMotion.ResetState(false);
            mRegionId = string.Empty;
        }

        private void OnEnable()
        {
            mBusinessTexts.Enable();
        }

        private void Awake()
        {
            InitializeCoverBinder();
            // Stays null if the label or its parent is missing; SetSealDate then only sets the
            // text.
            mSealContainer = TmpSealDate != null && TmpSealDate.transform.parent != null
                ? TmpSealDate.transform.parent.gameObject
                : null;
            BtnWallpaper?.onClick.AddListener(OnClicked);
        }

        public void Bind(TravelFootprintRegionSummaryDto region, bool isSelected, System.Action<string> onSelected)
        {
            // The switch is computed before mRegionId is overwritten, and a null region maps to
            // empty. For example, "A" then "B" is a switch, but binding null twice is not.
            bool switchedRegion = mRegionId != (region?.RegionId ?? string.Empty);
            if (switchedRegion)
            {
                // On a switch the motion is reset straight to the new selection state. SetSelected
                // below still runs on every bind, including rebinding the same region.
                mCardMotion.ResetState(isSelected);
            }
            mCardMotion.SetSelected(isSelected, false);
            mRegionId = region?.RegionId ?? string.Empty;
            mOnSelected = onSelected;
            SetSelectionState(isSelected);

            mBusinessTexts.Bind(TmpCity, region?.DisplayNameId, region?.DisplayName);
            SetText(TmpSmallCity, region?.DisplayNameEn);
            // Lays out with whatever text the labels hold now; if the bound text arrives later,
            // LateUpdate's comparison catches it.
            RefreshNameLayout();
            // The lambdas capture this region, so the computed texts come from it; a null region
            // yields empty count text.
            mBusinessTexts.BindComputed(TmpYetVisit, _ => region == null
                ? string.Empty
                : LanKit.Format("travel.visitedSummary", region.VisitedCityCount, region.VisitedSpotCount));
            mBusinessTexts.BindComputed(TmpFirstDate, _ => FormatFirstVisitedDate(
                region?.IsVisited ?? false, region?.FirstVisitedDate));
            SetSealDate(region?.SealDate);
            if (BtnWallpaper != null)
            {
                BtnWallpaper.interactable = !string.IsNullOrWhiteSpace(mRegionId);
            }
            // The cover is cleared only on a switch, so rebinding the same region keeps the
            // current picture while SetImage runs again.
            if (switchedRegion)
            {
                mCoverBinder?.Clear();
            }
            mCoverBinder?.SetImage(region?.Cover);
        }

        private void LateUpdate()
        {
            // Runs every frame, but a full layout pass happens only when either displayed string
            // differs from the last laid-out one.
            if (mLayoutTitle != TmpCity.text || mLayoutEnglish != TmpSmallCity.text)
            {
                RefreshNameLayout();
            }
        }

        private void RefreshNameLayout()
        {
            // Takes the compact snapshot once, before any expanded value has been written to the
            // rects.
            if (!mNameLayoutInitialized)
            {
                mCompactTitlePosition = TmpCity.rectTransform.anchoredPosition;
                mCompactTitleSize = TmpCity.rectTransform.sizeDelta;
                mCompactEnglishPosition = TmpSmallCity.rectTransform.anchoredPosition;
                mCompactEnglishSize = TmpSmallCity.rectTransform.sizeDelta;
                mCompactCountPosition = TmpYetVisit.rectTransform.anchoredPosition;
                mCompactDatePosition = TmpFirstDate.rectTransform.anchoredPosition;
                mNameLayoutInitialized = true;
            }

            mLayoutTitle = TmpCity.text;
            mLayoutEnglish = TmpSmallCity.text;
            // Unbounded width and height give the text's natural single-line width to compare
            // against the compact width.
            var preferredTitle = TmpCity.GetPreferredValues(mLayoutTitle, float.PositiveInfinity, float.PositiveInfinity);
            var preferredEnglish = TmpSmallCity.GetPreferredValues(mLayoutEnglish, float.PositiveInfinity,
                float.PositiveInfinity);
            // For example, with a compact title width of 200 and a preferred width of 240, the
            // item expands. Only when both names fit does it return to the compact values, and the
            // count and date labels move along with the names.
            bool expanded = preferredTitle.x > mCompactTitleSize.x || preferredEnglish.x > mCompactEnglishSize.x;
            TmpCity.rectTransform.anchoredPosition = expanded ? mExpandedTitlePosition : mCompactTitlePosition;
            TmpCity.rectTransform.sizeDelta = expanded ? mExpandedTitleSize : mCompactTitleSize;
            TmpSmallCity.rectTransform.anchoredPosition = expanded ? mExpandedEnglishPosition : mCompactEnglishPosition;
            TmpSmallCity.rectTransform.sizeDelta = expanded ? mExpandedEnglishSize : mCompactEnglishSize;
            TmpYetVisit.rectTransform.anchoredPosition = expanded ? mExpandedCountPosition : mCompactCountPosition;
            TmpFirstDate.rectTransform.anchoredPosition = expanded ? mExpandedDatePosition : mCompactDatePosition;
        }

        protected override void OnBeforeDestroy()
        {
            // Drops the click listener, the cover and the callback before handing off to the base
            // teardown.
            BtnWallpaper?.onClick.RemoveListener(OnClicked);
            mCoverBinder?.Clear();
            mOnSelected = null;
            base.OnBeforeDestroy();
        }

        private void InitializeCoverBinder()
        {
            if (ImgPic == null)
            {
                return;
            }

            // Reuses a binder already on the image, adding one only if absent, so repeated
            // initialization never stacks components.
            mCoverBinder = ImgPic.GetComponent<RemoteImageBinder>();
            if (mCoverBinder == null)
            {
                mCoverBinder = ImgPic.gameObject.AddComponent<RemoteImageBinder>();
            }

            mCoverBinder.SetTargetImage(ImgPic);
            mCoverBinder.SetPlaceholderSprites(null);
        }

        private void OnClicked()
        {
            // A blank id means nothing is bound, so the click is swallowed instead of reporting an
            // empty id.
            if (!string.IsNullOrWhiteSpace(mRegionId))
            {
                mOnSelected?.Invoke(mRegionId);
            }
        }

        private static string FormatFirstVisitedDate(bool isVisited, string date)
        {
            // Not visited always shows the not-visited text, whatever the date. A visited region
            // with a blank date shows the unknown text; otherwise the date is formatted in.
            if (!isVisited)
            {
                return LanKit.GetLan("travel.notVisited");
            }

            return string.IsNullOrWhiteSpace(date)
                ? LanKit.GetLan("travel.firstVisitUnknown")
                : LanKit.Format("travel.firstVisit", date);
        }

        private static void SetText(TMPro.TextMeshProUGUI label, string value)
        {
            if (label != null)
            {
                label.text = value ?? string.Empty;
            }
        }

        private void SetSealDate(string sealDate)
        {
            SetText(TmpSealDate, sealDate);
            if (mSealContainer != null)
            {
                // Null, empty or whitespace-only dates hide the whole seal group, not just the
                // text.
                mSealContainer.SetActive(!string.IsNullOrWhiteSpace(sealDate));
            }
        }

        private void SetSelectionState(bool isSelected)
        {
            // Exactly one of the two selection images is active after this call.
            SetActive(ImgSelect, isSelected);
            SetActive(ImgUnSelect, !isSelected);
        }

        private static void SetActive(Component component, bool isActive)
        {
            if (component != null)
            {
                component.gameObject.SetActive(isActive);
            }
        }

        /// <summary>
        /// 清理代码层对 Prefab 序列化引用的持有。
        /// </summary>
        public void Clear()
        {
            // Only the public serialized references are dropped; private state such as the cover
            // binder, seal container and callback is kept.
            ImgUnSelect = null;
            ImgSelect = null;
            ImgPic = null;
            TmpCity = null;
            TmpSmallCity = null;
            TmpYetVisit = null;
            TmpFirstDate = null;
            TmpSealDate = null;
            BtnWallpaper = null;
        }
    }
}
