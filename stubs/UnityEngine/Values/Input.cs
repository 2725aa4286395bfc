// Stand-in for UnityEngine.Input and Touch: there is no keyboard, mouse or touch device here,
// so every query reports an idle device; IME state set by the program is kept.
using System;

namespace UnityEngine
{
    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        public static Vector3 mousePosition => Vector3.zero;
        public static Vector2 mouseScrollDelta => Vector2.zero;

        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetKeyUp(KeyCode key) => false;

        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;

        public static int touchCount => 0;

        public static Touch GetTouch(int index) =>
            throw new ArgumentException("Index out of bounds.", nameof(index));

        public static string compositionString => string.Empty;
        public static Vector2 compositionCursorPos { get; set; }
    }
}
