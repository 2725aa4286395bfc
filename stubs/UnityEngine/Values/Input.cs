// Stand-in for UnityEngine.Input and Touch: there is no keyboard, mouse or touch device here,
// so every query reports an idle device unless a host or test acts as one (PressKey, SetMouseButton,
// SetMousePosition: a press is down on the next frame); IME state set by the program is kept.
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
        // A key or button is down on the frames [down, up): a press is seen from the next frame on.
        static readonly System.Collections.Generic.Dictionary<object, (int Down, int Up)> sPresses = new System.Collections.Generic.Dictionary<object, (int, int)>();

        /// <summary>Acts as the device: the key goes down on the next frame and up on the frame after.</summary>
        public static void PressKey(KeyCode key) => sPresses[key] = (Time.frameCount + 1, Time.frameCount + 2);

        /// <summary>Acts as the device: the mouse button goes down (or up) on the next frame.</summary>
        public static void SetMouseButton(int button, bool held)
        {
            if (held) sPresses[button] = (Time.frameCount + 1, int.MaxValue);
            else if (Down(button).Up == int.MaxValue && Down(button).Down != int.MaxValue) sPresses[button] = (Down(button).Down, Time.frameCount + 1);
        }

        /// <summary>Acts as the device: the pointer's screen position from now on.</summary>
        public static void SetMousePosition(Vector3 position) => mousePosition = position;

        static (int Down, int Up) Down(object key) => sPresses.TryGetValue(key, out var press) ? press : (int.MaxValue, int.MaxValue);
        static bool Held(object key) { var p = Down(key); return p.Down <= Time.frameCount && Time.frameCount < p.Up; }

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta => Vector2.zero;

        public static bool GetKey(KeyCode key) => Held(key);
        public static bool GetKeyDown(KeyCode key) => Down(key).Down == Time.frameCount;
        public static bool GetKeyUp(KeyCode key) => Down(key).Up == Time.frameCount;

        public static bool GetMouseButton(int button) => Held(button);
        public static bool GetMouseButtonDown(int button) => Down(button).Down == Time.frameCount;
        public static bool GetMouseButtonUp(int button) => Down(button).Up == Time.frameCount;

        public static int touchCount => 0;

        public static Touch GetTouch(int index) =>
            throw new ArgumentException("Index out of bounds.", nameof(index));

        public static string compositionString => string.Empty;
        public static Vector2 compositionCursorPos { get; set; }
    }
}
