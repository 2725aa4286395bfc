/*
 * Row with one label and one button, whose click listener lives from Awake to OnDestroy and
 * forwards presses to the callback given by the latest Bind.
 */
using QFramework;
using System;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public sealed class CreditsTemporaryRow : MonoBehaviour
    {
        [SerializeField] TMP_Text mLabel;
        [SerializeField] Button mButton;
        Action mClick;

        void Awake()
        {
            mButton.onClick.AddListener(Click);
        }

        void OnDestroy()
        {
            mButton.onClick.RemoveListener(Click);
        }

        void Click()
        {
            mClick?.Invoke();
        }

        public void Bind(string text, Action click)
        {
            mLabel.text = text;
            mClick = click;
            // A null callback leaves the button disabled, so a row bound with text only can't be
            // pressed.
            mButton.interactable = click != null;
        }
    }
}
