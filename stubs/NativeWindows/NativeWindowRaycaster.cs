// Plain stand-in for the program's own Windows native window layer (ObviTro.NativeWindows,
// NativeWindowRaycaster): the GraphicRaycaster that NativeUIKitWindow puts in place of each UIKit
// raycaster so the native UI window can hit-test its graphics. There is no second window here, so
// it raycasts exactly as the GraphicRaycaster it derives from.
namespace ObviTro.NativeWindows
{
    public class NativeWindowRaycaster : UnityEngine.UI.GraphicRaycaster
    {
    }
}
