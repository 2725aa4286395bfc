// Stand-in for TMPro's uGUI text components: TextMeshProUGUI, and the sub-mesh and selection-caret
// graphics an input field or fallback font adds as children. No rendering.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    // A layout element sized by its text (preferred sizes from TMP_Text's estimate).
    public class TextMeshProUGUI : TMP_Text, ILayoutElement
    {
        public virtual float minWidth => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
    }

    public class TMP_SubMeshUI : MaskableGraphic
    {
        public TMP_FontAsset fontAsset { get; set; }
        public Material fallbackMaterial { get; set; }
        public Material fallbackSourceMaterial { get; set; }
        public Material sharedMaterial { get; set; }
    }

    public class TMP_SelectionCaret : MaskableGraphic
    {
    }
}
