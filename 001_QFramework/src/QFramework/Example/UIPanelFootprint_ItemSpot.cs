/*
 * Renders one spot in a grid. A visited spot shows its unlocked group with the name, first-visit
 * date and remote picture. Any other spot shows the lock group, with empty texts and no picture.
 * Bind is the whole refresh path and can be called again on a reused item; it always clears the
 * previous picture first and always leaves the button non-interactable.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    /// <summary>
    /// Footprint 右侧地点网格项，展示解锁图片、在线文本和锁定图标。
    /// </summary>
    public class UIPanelFootprint_ItemSpot : UIElement
    {
        public override string ComponentName => "UIPanelFootprint_ItemSpot";

        [SerializeField] public UnityEngine.RectTransform TransUnlock;
        [SerializeField] public UnityEngine.UI.Image ImgPic;
        [SerializeField] public TMPro.TextMeshProUGUI TmpPosName;
        [SerializeField] public TMPro.TextMeshProUGUI TmpDate;
        [SerializeField] public UnityEngine.RectTransform TransLock;
        [SerializeField] public UnityEngine.UI.Button BtnItem;

        /// <summary>
        /// Text bindings follow OnEnable/OnDisable, the same as in the region list item.
        /// </summary>
        private readonly BusinessTextBindings mBusinessTexts = new BusinessTextBindings();
        private RemoteImageBinder mImageBinder;

        private void OnDisable()
        {
            mBusinessTexts.Disable();
        }

        private void OnEnable()
        {
            mBusinessTexts.Enable();
        }

        private void Awake()
        {
            InitializeImageBinder();
        }

        public void Bind(TravelFootprintSpotDto spot)
        {
            // A null spot counts as locked. Every spot member read below sits behind unlocked, so
            // a null spot is never dereferenced.
            var unlocked = spot?.IsVisited == true;
            SetActive(TransUnlock, unlocked);
            SetActive(TransLock, !unlocked);
            mBusinessTexts.Bind(
                TmpPosName,
                unlocked ? spot.SpotNameId : null,
                unlocked ? spot.SpotName : string.Empty
            );
            // The missing flag is set only for an unlocked spot with a blank date, which makes the
            // "common.unknownDate" id apply. Locked spots pass empty text with missing false.
            mBusinessTexts.Bind(
                TmpDate,
                null,
                unlocked ? spot.FirstVisitedDate : string.Empty,
                missing: unlocked && string.IsNullOrWhiteSpace(spot.FirstVisitedDate),
                emptyTextId: "common.unknownDate"
            );
            if (BtnItem != null)
            {
                // Disabled on every bind, whatever the unlock state.
                BtnItem.interactable = false;
            }

            // Clearing first keeps a reused item from showing the previous spot's picture; locked
            // spots end up with no image.
            mImageBinder?.Clear();
            if (unlocked)
            {
                mImageBinder?.SetImage(spot.Image);
            }
        }

        protected override void OnBeforeDestroy()
        {
            mImageBinder?.Clear();
            base.OnBeforeDestroy();
        }

        private void InitializeImageBinder()
        {
            if (ImgPic == null)
            {
                return;
            }

            // Reuses an existing binder on the image or adds one, then points it at the image with
            // no placeholder sprites.
            mImageBinder = ImgPic.GetComponent<RemoteImageBinder>();
            if (mImageBinder == null)
            {
                mImageBinder = ImgPic.gameObject.AddComponent<RemoteImageBinder>();
            }

            mImageBinder.SetTargetImage(ImgPic);
            mImageBinder.SetPlaceholderSprites(null);
        }

        private static void SetText(TMPro.TextMeshProUGUI label, string value)
        {
            if (label != null)
            {
                label.text = value ?? string.Empty;
            }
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
            // Only the public serialized references are dropped; the image binder and text
            // bindings remain.
            TransUnlock = null;
            ImgPic = null;
            TmpPosName = null;
            TmpDate = null;
            TransLock = null;
            BtnItem = null;
        }
    }
}
