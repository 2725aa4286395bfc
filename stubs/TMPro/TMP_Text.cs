// Stand-in for TMPro's TMP_Text: text and formatting state on a MaskableGraphic, no rendering.
// The character/line info comes from a plain layout estimate (TextLayout), regenerated when the
// text is dirty: on ForceMeshUpdate and at each canvas update (Canvas.willRenderCanvases), as TMP does.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4 }

    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public abstract class TMP_Text : MaskableGraphic
    {
        static readonly HashSet<TMP_Text> sDirty = new HashSet<TMP_Text>();
        static bool sHooked;

        protected string m_text = string.Empty;
        TMP_FontAsset m_fontAsset;
        Material m_sharedMaterial;
        float m_fontSize = 36f, m_fontSizeMin = 18f, m_fontSizeMax = 72f, m_autoSize = -1f;
        bool m_enableAutoSizing, m_enableWordWrapping = true, m_isRichText = true;
        float m_characterSpacing;
        Vector4 m_margin;
        TextOverflowModes m_overflowMode;
        HorizontalAlignmentOptions m_horizontalAlignment = HorizontalAlignmentOptions.Left;
        VerticalAlignmentOptions m_verticalAlignment = VerticalAlignmentOptions.Top;
        TMP_TextInfo m_textInfo;

        public bool havePropertiesChanged { get; set; } = true;

        public virtual string text
        {
            get => m_text;
            set
            {
                value ??= string.Empty;
                if (m_text == value) return;
                m_text = value;
                MarkChanged();
            }
        }

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set
            {
                if (m_fontAsset == value) return;
                m_fontAsset = value;
                m_sharedMaterial = value != null ? value.material : null;
                MarkChanged();
            }
        }

        public Material fontSharedMaterial
        {
            get => m_sharedMaterial;
            set
            {
                if (m_sharedMaterial == value) return;
                m_sharedMaterial = value;
                MarkChanged();
            }
        }

        // With auto-sizing on this reports the size the last layout chose.
        public float fontSize
        {
            get => m_enableAutoSizing && m_autoSize > 0f ? m_autoSize : m_fontSize;
            set { if (m_fontSize != value) { m_fontSize = value; m_autoSize = -1f; MarkChanged(); } }
        }

        public float fontSizeMin { get => m_fontSizeMin; set { m_fontSizeMin = value; MarkChanged(); } }
        public float fontSizeMax { get => m_fontSizeMax; set { m_fontSizeMax = value; MarkChanged(); } }
        public bool enableAutoSizing { get => m_enableAutoSizing; set { m_enableAutoSizing = value; m_autoSize = -1f; MarkChanged(); } }
        public bool enableWordWrapping { get => m_enableWordWrapping; set { m_enableWordWrapping = value; MarkChanged(); } }
        public bool richText { get => m_isRichText; set { m_isRichText = value; MarkChanged(); } }
        public float characterSpacing { get => m_characterSpacing; set { m_characterSpacing = value; MarkChanged(); } }
        public Vector4 margin { get => m_margin; set { if (m_margin != value) { m_margin = value; MarkChanged(); } } }
        /// <summary>
        /// Only stored: layout here never truncates or adds an ellipsis, unlike TMP, whose Ellipsis
        /// mode cuts overflowing text and ends it with one.
        /// </summary>
        public TextOverflowModes overflowMode { get => m_overflowMode; set { m_overflowMode = value; MarkChanged(); } }
        public HorizontalAlignmentOptions horizontalAlignment { get => m_horizontalAlignment; set { m_horizontalAlignment = value; MarkChanged(); } }
        public VerticalAlignmentOptions verticalAlignment { get => m_verticalAlignment; set { m_verticalAlignment = value; MarkChanged(); } }

        public TMP_TextInfo textInfo => m_textInfo ??= new TMP_TextInfo();

        public virtual float preferredWidth => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity).x;

        public virtual float preferredHeight => GetPreferredValues(m_text, BoxWidth(), float.PositiveInfinity).y;

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, BoxWidth(), float.PositiveInfinity);

        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        // Size the text needs (margins included) when wrapped at the given width.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var s = Settings(m_enableAutoSizing ? m_fontSizeMax : m_fontSize);
            float inner = width - m_margin.x - m_margin.z;
            s.box = new Rect(0f, 0f, float.IsInfinity(width) || inner <= 0f ? 0f : inner, 0f);
            var size = TextLayout.Run(text, s, null);
            return new Vector2(size.x + m_margin.x + m_margin.z, size.y + m_margin.y + m_margin.w);
        }

        // Rebuilds the character and line info now (an inactive text only when ignoreActiveState).
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && !isActiveAndEnabled) return;
            Regenerate();
        }

        UnityEngine.Events.UnityAction m_OnDirtyVertsCallback;

        public void RegisterDirtyVerticesCallback(UnityEngine.Events.UnityAction action) => m_OnDirtyVertsCallback += action;

        public void UnregisterDirtyVerticesCallback(UnityEngine.Events.UnityAction action) => m_OnDirtyVertsCallback -= action;

        // As Graphic's: an active text tells the registered listeners that its vertices changed.
        public override void SetVerticesDirty()
        {
            base.SetVerticesDirty();
            if (IsActive()) m_OnDirtyVertsCallback?.Invoke();
        }

        protected void MarkChanged()
        {
            havePropertiesChanged = true;
            if (!sHooked)
            {
                sHooked = true;
                Canvas.willRenderCanvases += RegenerateDirty;
            }
            sDirty.Add(this);
            SetVerticesDirty();
            SetLayoutDirty();
        }

        static void RegenerateDirty()
        {
            if (sDirty.Count == 0) return;
            var texts = new List<TMP_Text>(sDirty);
            sDirty.Clear();
            foreach (var t in texts)
            {
                if (t == null) continue;
                if (!t.isActiveAndEnabled) { sDirty.Add(t); continue; }
                if (!t.havePropertiesChanged) continue;
                try { t.Regenerate(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        void Regenerate()
        {
            sDirty.Remove(this);
            var box = ContentBox();
            float size = m_fontSize;
            if (m_enableAutoSizing)
            {
                // Largest size in [min, max] whose layout fits the box, to a tenth of a point.
                float lo = m_fontSizeMin, hi = Math.Max(m_fontSizeMin, m_fontSizeMax);
                size = hi;
                if (box.width > 0f && box.height > 0f && !Fits(hi, box))
                {
                    for (int i = 0; i < 12 && hi - lo > 0.1f; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (Fits(mid, box)) lo = mid; else hi = mid;
                    }
                    size = lo;
                }
                m_autoSize = size;
            }
            var s = Settings(size);
            s.box = box;
            TextLayout.Run(m_text, s, textInfo);
            havePropertiesChanged = false;
            TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
        }

        bool Fits(float size, Rect box)
        {
            var s = Settings(size);
            s.box = box;
            var block = TextLayout.Run(m_text, s, null);
            return block.y <= box.height + 0.01f && block.x <= box.width + 0.01f;
        }

        TextLayout.Settings Settings(float size) => new TextLayout.Settings
        {
            fontSize = size,
            characterSpacing = m_characterSpacing,
            richText = m_isRichText,
            wrap = m_enableWordWrapping,
            horizontal = m_horizontalAlignment,
            vertical = m_verticalAlignment
        };

        Rect ContentBox()
        {
            var rt = rectTransform;
            var r = rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
            return new Rect(r.xMin + m_margin.x, r.yMin + m_margin.w,
                Math.Max(0f, r.width - m_margin.x - m_margin.z), Math.Max(0f, r.height - m_margin.y - m_margin.w));
        }

        float BoxWidth()
        {
            float w = ContentBox().width;
            return w > 0f ? w + m_margin.x + m_margin.z : float.PositiveInfinity;
        }
    }
}
