// Stand-in for UnityEngine.EventSystems input modules. There is no pointer or keyboard device here,
// so the modules only exist, can be enabled/disabled and are reported by their EventSystem.
namespace UnityEngine.EventSystems
{
    public abstract class BaseInputModule : UIBehaviour
    {
    }

    public abstract class PointerInputModule : BaseInputModule
    {
        public const int kMouseLeftId = -1;
    }

    public class StandaloneInputModule : PointerInputModule
    {
    }
}
