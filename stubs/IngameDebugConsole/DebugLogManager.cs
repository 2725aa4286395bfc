// Stand-in for IngameDebugConsole's DebugLogManager: the console's window state is kept; nothing is drawn.
using System;
using TMPro;
using UnityEngine;

namespace IngameDebugConsole
{
    public class DebugLogManager : MonoBehaviour
    {
        public static DebugLogManager Instance { get; private set; }

        TMP_FontAsset mLogFont;

        // Raised when the console component is enabled and disabled.
        public event Action ConsoleEnabled;
        public event Action ConsoleDisabled;

        public bool IsLogWindowVisible { get; private set; }

        public void HideLogWindow() { IsLogWindowVisible = false; }

        public void SetLogFont(TMP_FontAsset font) { mLogFont = font; }

        void Awake()
        {
            if (Instance == null) Instance = this;
            else if (Instance != this) Destroy(gameObject);
        }

        void OnEnable() { ConsoleEnabled?.Invoke(); }

        void OnDisable() { ConsoleDisabled?.Invoke(); }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
