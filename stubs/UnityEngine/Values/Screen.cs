// Stand-in for UnityEngine.Screen and Resolution: no display here, so the window and desktop sizes
// are plain values (1920x1080 unless the host calls SetResolution).
namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }

        public override string ToString() => width + " x " + height;
    }

    public static class Screen
    {
        static int s_Width = 1920;
        static int s_Height = 1080;

        public static int width => s_Width;
        public static int height => s_Height;

        // The desktop's resolution: the size the window was first given.
        public static Resolution currentResolution { get; private set; } = new Resolution { width = 1920, height = 1080 };

        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            s_Width = width;
            s_Height = height;
            fullScreenMode = fullscreenMode;
        }
    }
}
