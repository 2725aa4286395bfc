// Stand-in for the legacy UnityEngine.UI.InputField: only its focus, which follows selection.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public bool isFocused { get; private set; }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            // Set at once here; Unity's turns true on the next frame.
            isFocused = true;
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            isFocused = false;
            base.OnDeselect(eventData);
        }

        protected override void OnDisable()
        {
            isFocused = false;
            base.OnDisable();
        }
    }
}
