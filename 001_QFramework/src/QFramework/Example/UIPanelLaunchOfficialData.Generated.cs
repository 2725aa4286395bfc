/*
 * Declares an empty UIPanelData subclass with no fields of its own.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

// Generate Id:f17c245a-0aa6-4f16-ba38-63a42c6e98ff
namespace QFramework.Example
{
	public class UIPanelLaunchOfficialData : UIPanelData
	{
	}
}
