// Stand-in for UnityEngine.UI.Image, RawImage and the legacy Text: the shown sprite/texture/text and
// their settings are kept; nothing is drawn.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        Sprite m_Sprite;
        Sprite m_OverrideSprite;
        float m_FillAmount = 1f;

        public Sprite sprite
        {
            get => m_Sprite;
            set { if (m_Sprite != value) { m_Sprite = value; SetAllDirty(); } }
        }

        public Sprite overrideSprite
        {
            get => m_OverrideSprite != null ? m_OverrideSprite : sprite;
            set { if (m_OverrideSprite != value) { m_OverrideSprite = value; SetAllDirty(); } }
        }

        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }

        public float fillAmount
        {
            get => m_FillAmount;
            set => m_FillAmount = Mathf.Clamp01(value);
        }

        // Sizes the rect to the sprite's pixel size (canvas reference of 100 pixels per unit).
        public virtual void SetNativeSize()
        {
            var active = overrideSprite;
            if (active == null) return;
            float ppu = active.pixelsPerUnit / 100f;
            if (ppu <= 0f) ppu = 1f;
            var rt = rectTransform;
            rt.anchorMax = rt.anchorMin;
            // No rounding here; Unity rounds each side to whole units and takes the reference from
            // the Canvas.
            rt.sizeDelta = new Vector2(active.rect.width / ppu, active.rect.height / ppu);
            SetAllDirty();
        }
    }

    public class RawImage : MaskableGraphic
    {
        Texture m_Texture;
        Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => m_Texture;
            set { if (m_Texture != value) { m_Texture = value; SetVerticesDirty(); SetMaterialDirty(); } }
        }

        public Rect uvRect
        {
            get => m_UVRect;
            set { if (m_UVRect != value) { m_UVRect = value; SetVerticesDirty(); } }
        }
    }

    public class Text : MaskableGraphic
    {
        string m_Text = string.Empty;

        public virtual string text
        {
            get => m_Text;
            set { if (m_Text != value) { m_Text = value ?? string.Empty; SetVerticesDirty(); SetLayoutDirty(); } }
        }
    }
}
