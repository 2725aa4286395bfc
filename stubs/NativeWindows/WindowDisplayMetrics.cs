// Plain stand-in for the program's own Windows native window layer (ObviTro.NativeWindows,
// WindowDisplayMetrics): the desktop DPI scale read from Windows. No desktop here, so it is 1
// (96 DPI).
namespace ObviTro.NativeWindows
{
    public static class WindowDisplayMetrics
    {
        public static float DesktopDpiScale => 1f;
    }
}
