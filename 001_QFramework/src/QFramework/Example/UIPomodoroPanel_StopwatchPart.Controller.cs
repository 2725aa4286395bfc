/*
 * Forwards clicks from a guarded start button to the callback given to Initialize. The callback is
 * replaced on every Initialize call, but the guard listener is added only on the first call after
 * construction or after Deinitialize. Deinitialize removes the listener and clears the callback,
 * and Show and Hide toggle the GameObject.
 */
using System;
using Newtonsoft.Json;
using QFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public class UIPomodoroPanel_StopwatchPart : ViewController, IController
    {
        #region Fields

        private Action mStartRequested;
        /// <summary>
        /// Keeps repeat Initialize calls from adding the guard listener twice.
        /// </summary>
        private bool mInitialized;

        [SerializeField]
        private global::ButtonClickGuard mBtnStopwatchStartGuard;

        /// <summary>
        /// This button gets no listener here; start clicks arrive only through the guard.
        /// </summary>
        public Button BtnStopwatchStart;

        #endregion

        #region Public Methods

        public void Initialize(Action startRequested)
        {
            mStartRequested = startRequested;

            if (mInitialized)
            {
                return;
            }

            mInitialized = true;
            mBtnStopwatchStartGuard?.OnGuardedClick.AddListener(OnStartClicked);
        }

        public void Deinitialize()
        {
            if (!mInitialized)
            {
                return;
            }

            mInitialized = false;
            mBtnStopwatchStartGuard?.OnGuardedClick.RemoveListener(OnStartClicked);
            mStartRequested = null;
        }

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        #endregion

        #region Event Callbacks

        private void OnStartClicked()
        {
            mStartRequested?.Invoke();
        }

        #endregion

        #region Architecture

        IArchitecture IBelongToArchitecture.GetArchitecture()
        {
            return global::GameApp.Interface;
        }

        #endregion
    }
}
