// Plain stand-in for the program's own UI Automation bridge (ObviTro.HotUpdate.Bootstrap,
// AotUiAutomationBridge): user32/kernel32 window calls and a native UI Automation wrapper (UA_*)
// that WindowsBrowserTabLocator uses to find a browser tab. There are no windows and no UI
// Automation here: no session is created and no window is found, so the locator reports "not
// found" and its callers take their fall-backs.
using System;
using System.Text;

namespace ObviTro.HotUpdate.Bootstrap
{
    public static class AotUiAutomationBridge
    {
        public static IntPtr UA_Create(int timeoutMilliseconds, int flags) => IntPtr.Zero;

        public static void UA_Destroy(IntPtr session) { }

        public static int UA_Root(IntPtr session, IntPtr window) => 0;

        public static int UA_Navigate(IntPtr session, int element, int direction) => 0;

        public static int UA_Property(IntPtr session, int element, int propertyId, StringBuilder value,
            int capacity, out int length)
        {
            length = 0;
            return 0;
        }

        public static int UA_Action(IntPtr session, int element, int action) => 0;

        public static IntPtr GetForegroundWindow() => IntPtr.Zero;

        public static bool SetForegroundWindow(IntPtr window) => false;

        public static bool ShowWindowAsync(IntPtr window, int command) => false;

        public static bool IsIconic(IntPtr window) => false;

        public static bool IsWindowVisible(IntPtr window) => false;

        public static IntPtr GetWindow(IntPtr window, uint command) => IntPtr.Zero;

        public static IntPtr GetTopWindow(IntPtr window) => IntPtr.Zero;

        public static int GetClassNameW(IntPtr window, StringBuilder className, int capacity) => 0;

        public static uint GetWindowThreadProcessId(IntPtr window, out uint processId)
        {
            processId = 0;
            return 0;
        }

        public static IntPtr OpenProcess(uint access, bool inheritHandle, uint processId) => IntPtr.Zero;

        public static bool QueryFullProcessImageNameW(IntPtr process, uint flags, StringBuilder name, ref uint size) => false;

        public static bool CloseHandle(IntPtr handle) => false;
    }
}
