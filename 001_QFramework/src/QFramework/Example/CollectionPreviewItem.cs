/*
 * Serializable data for one collection entry: text ids and their resolved texts, wallpaper and
 * video flags, remote images, and a size that defaults to 2560 by 1440 with quantity one.
 */
using System;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QFramework.Example
{
    [Serializable] public sealed class CollectionPreviewItem
    {
        public string Id, NameId, DescriptionId, ObtainedLocationId, Name, Description, ObtainedDate, ObtainedLocation, Category, RedDotId;
        public bool IsWallpaper, IsVideo;
        public RemoteImageAsset Icon, Preview;
        public WallpaperLibraryItem Wallpaper;
        public int Width = 2560, Height = 1440, Quantity = 1;
    }
}
