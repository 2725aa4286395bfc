// Stand-in for UnityEngine.Sprite and UnityEngine.Sprites.DataUtility: a rectangle of a texture with
// its pivot, border and pixels-per-unit kept as given; UVs worked out from them.
using System;

namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.width <= 0f || rect.height <= 0f || rect.xMin < 0f || rect.yMin < 0f ||
                rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rectangle lies outside the texture.");
            if (pixelsPerUnit <= 0f) throw new ArgumentException("Could not create sprite: pixelsPerUnit must be positive.");
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
            };
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>Pivot in pixels from the rectangle's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        /// <summary>The rectangle on the texture (sprites are never packed here).</summary>
        public Rect textureRect => rect;
    }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        /// <summary>The sprite's texture rectangle in UV space: (xMin, yMin, xMax, yMax).</summary>
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            if (sprite == null) throw new ArgumentNullException(nameof(sprite));
            var r = sprite.textureRect;
            float w = sprite.texture.width, h = sprite.texture.height;
            return new Vector4(r.xMin / w, r.yMin / h, r.xMax / w, r.yMax / h);
        }
    }
}
