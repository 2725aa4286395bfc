// Stand-in for TMPro's TMP_InputField: text, caret/selection indices, focus, validation and the
// value/edit/select events; the label (textComponent) gets the text as TMP's UpdateLabel gives it.
// No keyboard here: text changes through text / SetTextWithoutNotify only. No caret drawing.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IPointerClickHandler, IScrollHandler, ICanvasElement, ILayoutElement
    {
        public enum ContentType { Standard, IntegerNumber }
        public enum InputType { Standard, Password }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] protected RectTransform m_TextViewport;
        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected string m_Text = string.Empty;

        ContentType m_ContentType = ContentType.Standard;
        InputType m_InputType = InputType.Standard;
        TMP_FontAsset m_GlobalFontAsset;
        bool m_AllowInput;
        int m_AnchorPosition, m_FocusPosition;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public OnValidateInput onValidateInput { get; set; }

        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public bool isFocused => m_AllowInput;

        public RectTransform textViewport { get => m_TextViewport; set => m_TextViewport = value; }
        public TMP_Text textComponent
        {
            get => m_TextComponent;
            set { m_TextComponent = value; UpdateLabel(); }
        }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }

        // Font of the label and placeholder.
        public TMP_FontAsset fontAsset
        {
            get => m_GlobalFontAsset;
            set
            {
                m_GlobalFontAsset = value;
                if (m_TextComponent != null) m_TextComponent.font = value;
                if (m_Placeholder is TMP_Text placeholderText) placeholderText.font = value;
            }
        }

        public ContentType contentType
        {
            get => m_ContentType;
            // Unlike TMP, setting this changes no other setting, such as inputType; IntegerNumber
            // takes effect only in SetText.
            set => m_ContentType = value;
        }

        public InputType inputType
        {
            get => m_InputType;
            // TMP also switches contentType to Custom here; this stub leaves it.
            set => m_InputType = value;
        }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        // As TMP: the validator (or the content type's) and the character limit apply to the new text.
        protected void SetText(string value, bool sendCallback = true)
        {
            if (m_Text == value) return;
            value ??= string.Empty;
            OnValidateInput validator = onValidateInput ?? (m_ContentType == ContentType.IntegerNumber ? ValidateInteger : null);
            if (validator != null)
            {
                string result = string.Empty;
                for (int i = 0; i < value.Length; i++)
                {
                    if (characterLimit > 0 && result.Length >= characterLimit) break;
                    char c = validator(result, result.Length, value[i]);
                    if (c != '\0') result += c;
                }
                m_Text = result;
                m_AnchorPosition = m_FocusPosition = m_Text.Length;
            }
            else
            {
                m_Text = characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
                m_AnchorPosition = Math.Min(m_AnchorPosition, m_Text.Length);
                m_FocusPosition = Math.Min(m_FocusPosition, m_Text.Length);
            }
            if (sendCallback) onValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        static char ValidateInteger(string text, int pos, char ch)
        {
            if (ch >= '0' && ch <= '9') return ch;
            if (ch == '-' && pos == 0 && text.IndexOf('-') < 0) return ch;
            return '\0';
        }

        // Caret and selection, in string indices (the label shows the text one to one).
        public int caretPosition { get => m_FocusPosition; set => m_AnchorPosition = m_FocusPosition = Clamp(value); }
        public int selectionStringAnchorPosition { get => m_AnchorPosition; set => m_AnchorPosition = Clamp(value); }
        public int selectionStringFocusPosition { get => m_FocusPosition; set => m_FocusPosition = Clamp(value); }

        int Clamp(int index) => Math.Max(0, Math.Min(index, m_Text.Length));

        public void MoveTextEnd(bool shift)
        {
            m_FocusPosition = m_Text.Length;
            if (!shift) m_AnchorPosition = m_FocusPosition;
        }

        // Focus starts with the whole text selected (TMP's onFocusSelectAll default).
        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable()) return;
            if (m_AllowInput) return;
            // TMP defers this to the next LateUpdate, so isFocused turns true a frame later there;
            // here it is at once.
            m_AllowInput = true;
            m_AnchorPosition = 0;
            m_FocusPosition = m_Text.Length;
            UpdateLabel();
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            if (clearSelection) m_AnchorPosition = m_FocusPosition = 0;
            UpdateLabel();
            onEndEdit.Invoke(m_Text);
        }

        // Ends a lingering selection highlight (nothing is drawn here).
        public void ReleaseSelection() { }

        public void ForceLabelUpdate() => UpdateLabel();

        // The label shows the text (masked for passwords) followed by a zero-width space, as TMP's does.
        protected void UpdateLabel()
        {
            if (m_TextComponent == null) return;
            string shown = m_InputType == InputType.Password ? new string('*', m_Text.Length) : m_Text;
            m_TextComponent.text = shown + "\u200B";
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        protected virtual void LateUpdate() { }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(m_Text);
        }

        /// <summary>
        /// Unlike TMP, a press neither places the caret nor starts a selection.
        /// </summary>
        public override void OnPointerDown(PointerEventData eventData) => base.OnPointerDown(eventData);

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        // Scrolling a multi-line field moves its text; nothing to move here.
        public virtual void OnScroll(PointerEventData eventData) { }

        // Canvas rebuild steps: caret and selection geometry only, which is not drawn here.
        public virtual void Rebuild(CanvasUpdate update) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }

        public virtual float minWidth => 0f;
        public virtual float preferredWidth => m_TextComponent != null ? m_TextComponent.preferredWidth : 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => m_TextComponent != null ? m_TextComponent.preferredHeight : 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 1;
    }
}
