/*
 * Carries one Vector3 show position, which is the zero vector when the constructor gets no
 * argument.
 */
using Sirenix.OdinInspector;
using UnityEngine;

namespace QFramework.Example
{
    public class UIChatPanelData
    {
        public Vector3 ShowPosition;

        public UIChatPanelData(Vector3 showPosition = default)
        {
            ShowPosition = showPosition;
        }
    }
}
