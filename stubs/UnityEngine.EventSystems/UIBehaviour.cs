// Stand-in for UnityEngine.EventSystems.UIBehaviour: the MonoBehaviour base of every uGUI component,
// with the overridable lifecycle methods the engine loop sends.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnRectTransformDimensionsChange() { }

        public virtual bool IsActive() => isActiveAndEnabled;

        // True once the component has been destroyed (Unity's null comparison).
        public bool IsDestroyed() => this == null;
    }
}
