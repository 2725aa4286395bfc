// Stand-in for TMPro's TMP_TextUtilities: hit tests against the estimated character boxes in textInfo.
using UnityEngine;

namespace TMPro
{
    public static class TMP_TextUtilities
    {
        // Index into textInfo.linkInfo of the link under the screen position, or -1.
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            if (text == null) return -1;
            if (text.havePropertiesChanged) text.ForceMeshUpdate(true);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out var local))
                return -1;
            var info = text.textInfo;
            for (int i = 0; i < info.linkCount; i++)
            {
                var link = info.linkInfo[i];
                int end = Mathf.Min(info.characterCount, link.linkTextfirstCharacterIndex + link.linkTextLength);
                for (int c = link.linkTextfirstCharacterIndex; c < end; c++)
                {
                    var ch = info.characterInfo[c];
                    if (local.x >= ch.bottomLeft.x && local.x <= ch.topRight.x &&
                        local.y >= ch.bottomLeft.y && local.y <= ch.topRight.y)
                        return i;
                }
            }
            return -1;
        }
    }
}
