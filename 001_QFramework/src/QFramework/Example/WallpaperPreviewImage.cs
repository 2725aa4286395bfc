/*
 * Image that fills its rect with the sprite without stretching. After the base mesh is built, each
 * vertex's UV is scaled toward the centre of the sprite's outer UV rectangle along the axis where
 * the sprite is relatively longer. The result is a centred crop that matches the rect's aspect
 * ratio.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Sprites;

namespace QFramework.Example
{
    [AddComponentMenu("UI/Wallpaper Preview Image")]
    public sealed class WallpaperPreviewImage : Image
    {
        protected override void OnPopulateMesh(VertexHelper vertices)
        {
            base.OnPopulateMesh(vertices);
            Sprite sprite = overrideSprite != null ? overrideSprite : this.sprite;
            Rect rect = GetPixelAdjustedRect();
            // This guards the aspect divisions below against zero or negative sizes.
            if (sprite == null || rect.width <= 0f || rect.height <= 0f || sprite.rect.height <= 0f) return;
            float spriteAspect = sprite.rect.width / sprite.rect.height;
            float rectAspect = rect.width / rect.height;
            Vector4 outer = DataUtility.GetOuterUV(sprite);
            Vector2 center = new Vector2((outer.x + outer.z) * 0.5f,
                (outer.y + outer.w) * 0.5f);
            // For example, a 2000 by 1000 sprite (aspect 2) in a 500 by 500 rect (aspect 1) gives
            // xScale 0.5 and yScale 1, so the middle half of the width is shown. With equal
            // aspects, both scales stay 1.
            float xScale = spriteAspect > rectAspect ? rectAspect / spriteAspect : 1f;
            float yScale = spriteAspect < rectAspect ? spriteAspect / rectAspect : 1f;
            UIVertex vertex = new UIVertex();
            for (int i = 0; i < vertices.currentVertCount; i++) {
                vertices.PopulateUIVertex(ref vertex, i);
                Vector4 uv = vertex.uv0;
                // Scaling around the outer-UV centre keeps the crop centred and inside the
                // sprite's own region of its texture.
                uv.x = center.x + (uv.x - center.x) * xScale;
                uv.y = center.y + (uv.y - center.y) * yScale;
                vertex.uv0 = uv;
                vertices.SetUIVertex(vertex, i);
            }
        }
    }
}
