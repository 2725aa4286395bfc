/*
 * A debug command bar: a prefab-backed text field that passes submitted text to
 * RuntimeDebugConsoleActivator.ExecuteTestInput. Toggle creates a single instance from Resources
 * on first use and keeps it across scene loads. It flips visibility by changing a CanvasGroup's
 * alpha, interactability and raycast blocking rather than deactivating the object. A coroutine
 * defers each submission: it hides the bar one frame later and runs the command a frame after
 * that, while mSubmitting blocks toggles and repeat submits in between.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Miss
{
    public sealed class RuntimeUICommandBar : MonoBehaviour
    {
        private static RuntimeUICommandBar sInstance;

        [SerializeField] private CanvasGroup mOverlay;
        [SerializeField] private TMP_InputField mInput;

        private bool mVisible;
        private bool mSubmitting;

        public static void Toggle()
        {
            if (sInstance == null)
            {
                RuntimeUICommandBar prefab = Resources.Load<RuntimeUICommandBar>(
                    "Debug/RuntimeUICommandBar");
                if (prefab == null)
                {
                    Debug.LogError("[UI Test] 缺少 Debug/RuntimeUICommandBar Prefab。");
                    return;
                }
                sInstance = Instantiate(prefab);
                DontDestroyOnLoad(sInstance.gameObject);
            }
            // Toggle is ignored while a submitted command is pending, so the bar cannot reopen
            // before the command runs.
            if (!sInstance.mSubmitting) sInstance.SetVisible(!sInstance.mVisible);
        }

        private void Awake()
        {
            mInput.onSubmit.AddListener(OnSubmit);
            SetVisible(false);
        }

        private void SetVisible(bool visible)
        {
            mVisible = visible;
            mOverlay.alpha = visible ? 1f : 0f;
            mOverlay.interactable = visible;
            mOverlay.blocksRaycasts = visible;
            if (visible)
            {
                mInput.Select();
                mInput.ActivateInputField();
                return;
            }

            mInput.DeactivateInputField();
            // The selection is cleared only if the field still holds it, so any other selected
            // object stays selected.
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == mInput.gameObject)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        private void OnSubmit(string input)
        {
            // Ignores submits while the bar is hidden, while one is pending, for blank text, or
            // during an IME composition, so confirming a composition does not run a command.
            if (!mVisible || mSubmitting || string.IsNullOrWhiteSpace(input) ||
                !string.IsNullOrEmpty(Input.compositionString))
            {
                return;
            }
            mSubmitting = true;
            StartCoroutine(ExecuteAfterSubmit(input));
        }

        private IEnumerator ExecuteAfterSubmit(string input)
        {
            yield return null;
            SetVisible(false);
            yield return null;
            mSubmitting = false;
            // The flag is cleared before the command runs, so Toggle works again even if the
            // command throws.
            RuntimeDebugConsoleActivator.ExecuteTestInput(input);
        }

        private void OnDestroy()
        {
            mInput.onSubmit.RemoveListener(OnSubmit);
            // Clears the static only when it points at this instance, so the next Toggle loads a
            // fresh one from Resources.
            if (sInstance == this) sInstance = null;
        }
    }
}
