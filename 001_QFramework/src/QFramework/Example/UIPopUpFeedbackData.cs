/*
 * Panel data for the feedback popup, carrying its owning panel.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    public class UIPopUpFeedbackData : UIPanelData
    {
        public UIPanel OwnerPanel;
    }
}
