// Stand-in for UnityEngine.Cursor and GUIUtility.systemCopyBuffer: plain state kept in memory
// (no pointer device or system clipboard here).
namespace UnityEngine
{
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public static class GUIUtility
    {
        // The system clipboard, kept in memory.
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}
