/*
 * Fills one target-attraction entry with a name, a count label, a remote preview image and a
 * locked look. Inspector references left empty are found by child object name in Awake, Reset,
 * OnValidate and again at the start of Setup, so Setup also works on a prefab that was not wired
 * by hand. A locked entry shows the lock image and fades the preview and texts through alpha
 * alone, leaving their colours unchanged.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// 旅行详情中的下方目标景区 Item
/// </summary>
[DisallowMultipleComponent]
public class TravelAttractionDetailBtnItem : MonoBehaviour
{
    [SerializeField] private RectTransform rectTransform;
    [SerializeField] private Image previewImage;
    [SerializeField] private Image imgLocked;
    [SerializeField] private TMP_Text attractionNameText;
    [SerializeField] private TMP_Text countText;
    [SerializeField] private RemoteImageBinder previewBinder;

    public int Index { get; private set; }
    public string DisplayName { get; private set; }
    public RectTransform RectTransform => rectTransform;

    private void Awake()
    {
        EnsureBindings();
    }

    private void Reset()
    {
        EnsureBindings();
    }

    private void OnValidate()
    {
        EnsureBindings();
    }

    public void Setup(int index, string displayName, string countLabel, RemoteImageAsset previewAsset = null, bool isUnlocked = true)
    {
        EnsureBindings();

        Index = index;
        DisplayName = displayName;

        if (attractionNameText != null)
        {
            attractionNameText.text = displayName;
        }

        if (countText != null)
        {
            countText.text = countLabel;
        }

        BindPreview(previewAsset);
        ApplyUnlockedState(isUnlocked);
    }

    private void EnsureBindings()
    {
        if (rectTransform == null)
        {
            // The result is null when this object has no RectTransform.
            rectTransform = transform as RectTransform;
        }

        if (previewImage == null)
        {
            // Looks for "ImgAreaImage" first and falls back to "ImgResult".
            previewImage = FindComponentInChildren<Image>("ImgAreaImage");
            if (previewImage == null)
            {
                previewImage = FindComponentInChildren<Image>("ImgResult");
            }
        }

        if (previewBinder == null)
        {
            // Prefers a binder on the preview image, then any binder among the children, inactive
            // ones included.
            if (previewImage != null)
            {
                previewBinder = previewImage.GetComponent<RemoteImageBinder>();
            }

            if (previewBinder == null)
            {
                previewBinder = GetComponentInChildren<RemoteImageBinder>(true);
            }
        }

        if (imgLocked == null)
        {
            imgLocked = FindComponentInChildren<Image>("ImgLocked");
        }

        if (attractionNameText == null)
        {
            attractionNameText = FindComponentInChildren<TMP_Text>("TmpAreaName");
            if (attractionNameText == null)
            {
                // If no child named "TmpAreaName" exists, this takes the first TMP_Text found
                // under the item.
                attractionNameText = GetComponentInChildren<TMP_Text>(true);
            }
        }

        if (countText == null)
        {
            countText = FindComponentInChildren<TMP_Text>("TmpCount");
        }
    }

    private void BindPreview(RemoteImageAsset previewAsset)
    {
        // A null asset leaves the image already bound in place, so a reused item keeps its old
        // preview.
        if (previewAsset == null)
        {
            return;
        }

        if (previewBinder == null)
        {
            return;
        }

        previewBinder.SetImage(previewAsset);
    }

    private void ApplyUnlockedState(bool isUnlocked)
    {
        if (imgLocked != null)
        {
            imgLocked.gameObject.SetActive(!isUnlocked);
        }

        if (previewImage != null)
        {
            Color previewColor = previewImage.color;
            // Locked entries use alpha 0.45 on the preview and 0.65 on both texts; unlocked
            // entries use 1 throughout.
            previewColor.a = isUnlocked ? 1f : 0.45f;
            previewImage.color = previewColor;
        }

        if (attractionNameText != null)
        {
            Color textColor = attractionNameText.color;
            textColor.a = isUnlocked ? 1f : 0.65f;
            attractionNameText.color = textColor;
        }

        if (countText != null)
        {
            Color countColor = countText.color;
            countColor.a = isUnlocked ? 1f : 0.65f;
            countText.color = countColor;
        }
    }

    private T FindComponentInChildren<T>(string targetName) where T : Component
    {
        // Includes inactive children and this object itself, and returns the first match by exact
        // name, or null if none matches.
        T[] components = GetComponentsInChildren<T>(true);
        for (int i = 0; i < components.Length; i++)
        {
            T component = components[i];
            if (component != null && component.name == targetName)
            {
                return component;
            }
        }

        return null;
    }
}
