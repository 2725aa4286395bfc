/*
 * Holds the context a wallpaper detail panel is opened with: the owning panel, the collection page
 * and the preview item.
 */
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using QRCoder;
using DG.Tweening;
using I2.Loc;
using UILocalization = global::I2.Loc.Localize;
using TMPro;
using UnityEngine.Video;
namespace QFramework.Example
{
	public class UIWallpaperDetailData : UIPanelData
	{
		public UIPanel OwnerPanel;
		public UIMainNew_CollectionPanel OwnerPage;
		public CollectionPreviewItem Item;
	}
}
