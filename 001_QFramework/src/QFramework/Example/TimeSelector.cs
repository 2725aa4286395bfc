/*
 * Defines a UI element that only reports its component name; its Awake, OnBeforeDestroy and Clear
 * do nothing.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
	public class TimeSelector : UIElement
	{
		private void Awake()
		{
		}

		protected override void OnBeforeDestroy()
		{
		}
        
        public void Clear()
        {
        }
        
        
        public override string ComponentName
        {
            get { return "TimeSelector"; }
        }
	}
}
