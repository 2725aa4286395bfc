/*
 * Gives a Button hover feedback: pointer enter switches the background sprite and label color to
 * hover values, and pointer exit or disabling restores the normal ones. Missing references are
 * filled in Awake from the same object or its children. The normal sprite falls back to whatever
 * the image shows at that moment.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

[RequireComponent(typeof(Button))]
[DisallowMultipleComponent]
public class LaunchButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    private Image mBackgroundImage;

    [SerializeField]
    private TMP_Text mLabelText;

    [SerializeField]
    private Sprite mNormalSprite;

    [SerializeField]
    private Sprite mHoverSprite;

    [SerializeField]
    private Color mNormalTextColor = new Color(62f / 255f, 58f / 255f, 78f / 255f, 1f);

    [SerializeField]
    private Color mHoverTextColor = Color.white;

    private Button mButton;

    private void Awake()
    {
        EnsureReferences();
        // With no configured normal sprite, the image's starting sprite becomes the normal one, so
        // leaving hover can restore it.
        if (mNormalSprite == null && mBackgroundImage != null)
        {
            mNormalSprite = mBackgroundImage.sprite;
        }
        ApplyNormalState();
    }

    private void OnDisable()
    {
        // A button disabled mid-hover comes back in its normal look.
        ApplyNormalState();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // A non-interactable button gets no hover look, while exit applies the normal state
        // regardless.
        if (!CanShowHover())
        {
            return;
        }
        ApplyHoverState();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        ApplyNormalState();
    }

    private void EnsureReferences()
    {
        if (mButton == null)
        {
            mButton = GetComponent<Button>();
        }
        if (mBackgroundImage == null)
        {
            mBackgroundImage = GetComponent<Image>();
        }
        if (mLabelText == null)
        {
            // The true argument includes inactive children, so a label hidden at Awake is still
            // found.
            mLabelText = GetComponentInChildren<TMP_Text>(true);
        }
    }

    private void CaptureDefaultsFromScene()
    {
        if (mNormalSprite == null && mBackgroundImage != null)
        {
            mNormalSprite = mBackgroundImage.sprite;
        }

        if (mLabelText != null)
        {
            mNormalTextColor = mLabelText.color;
        }
    }

    private bool CanShowHover()
    {
        return mButton != null && mButton.isActiveAndEnabled && mButton.interactable;
    }

    private void ApplyNormalState()
    {
        // With no normal sprite the image keeps what it shows; the label color is always reset.
        if (mBackgroundImage != null && mNormalSprite != null)
        {
            mBackgroundImage.sprite = mNormalSprite;
        }
        if (mLabelText != null)
        {
            mLabelText.color = mNormalTextColor;
        }
    }

    private void ApplyHoverState()
    {
        if (mBackgroundImage != null && mHoverSprite != null)
        {
            mBackgroundImage.sprite = mHoverSprite;
        }
        if (mLabelText != null)
        {
            mLabelText.color = mHoverTextColor;
        }
    }
}
