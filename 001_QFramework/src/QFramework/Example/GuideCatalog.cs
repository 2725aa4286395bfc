/*
 * Stores three arrays of guide pages, each page holding images and text fields, in an asset
 * created from the editor menu, and returns one array per topic.
 */
using UnityEngine;

namespace QFramework.Example
{
    [System.Serializable]
    public sealed class GuidePage
    {
        public string Title;
        public Sprite Image;
        public Sprite EnglishImage;
        public string TitleId;
        public string BodyId;
    }

    [CreateAssetMenu(menuName = "ObviTro/Guide Catalog")]
    public sealed class GuideCatalog : ScriptableObject
    {
        public GuidePage[] Main = System.Array.Empty<GuidePage>();
        public GuidePage[] Travel = System.Array.Empty<GuidePage>();
        public GuidePage[] Memo = System.Array.Empty<GuidePage>();

        /// <summary>
        /// Any topic other than Travel or Memo, including undeclared enum values, gets the Main
        /// pages.
        /// </summary>
        public GuidePage[] GetPages(GuideTopic topic) => topic switch
        {
            GuideTopic.Travel => Travel,
            GuideTopic.Memo => Memo,
            _ => Main
        };
    }
}
