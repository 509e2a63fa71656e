// Stand-in for the Unity engine: UnityEngine.Sprites.DataUtility (a sprite's UV rectangles and padding in its texture).
namespace UnityEngine.Sprites
{
    public sealed class DataUtility
    {
        /// <summary>The sprite's rectangle in its texture, as UVs (xMin, yMin, xMax, yMax).</summary>
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            Texture2D texture = sprite.texture;
            if (texture == null)
            {
                return new Vector4(0f, 0f, 1f, 1f);
            }
            Rect r = sprite.textureRect;
            return new Vector4(r.xMin / texture.width, r.yMin / texture.height, r.xMax / texture.width, r.yMax / texture.height);
        }

        /// <summary>The sprite's rectangle inside its borders, as UVs.</summary>
        public static Vector4 GetInnerUV(Sprite sprite)
        {
            Texture2D texture = sprite.texture;
            if (texture == null)
            {
                return new Vector4(0f, 0f, 1f, 1f);
            }
            Rect r = sprite.textureRect;
            Vector4 border = sprite.border;
            return new Vector4((r.xMin + border.x) / texture.width, (r.yMin + border.y) / texture.height, (r.xMax - border.z) / texture.width, (r.yMax - border.w) / texture.height);
        }

        /// <summary>The transparent margin trimmed from each side of the sprite (left, bottom, right, top).</summary>
        public static Vector4 GetPadding(Sprite sprite)
        {
            Rect full = sprite.rect;
            Rect used = sprite.textureRect;
            return new Vector4(used.xMin - full.xMin, used.yMin - full.yMin, full.xMax - used.xMax, full.yMax - used.yMax);
        }
    }
}
