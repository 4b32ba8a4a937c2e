// Stand-in for Unity's engine (UnityEngine): textures, sprites and materials as plain data.
// Nothing is rendered: the screen that ReadPixels reads is blank and Blit draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3, RGBA32 = 4
    }

    public enum FilterMode
    {
        Point, Bilinear, Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat, Clamp, Mirror, MirrorOnce
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }

        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly int m_Width;
        private readonly Color32[] m_Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width;
            m_Pixels = new Color32[width * height];
        }

        /// <summary>
        /// The screen is blank: the area read turns opaque black.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = destY; y < destY + (int)source.height && y * m_Width < m_Pixels.Length; y++)
            {
                for (int x = destX; x < destX + (int)source.width && x < m_Width; x++)
                {
                    m_Pixels[y * m_Width + x] = new Color32(0, 0, 0, 255);
                }
            }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])m_Pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }
    }

    public class RenderTexture : Texture
    {
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture };
        }
    }

    /// <summary>
    /// Holds only the colours set on it; a property counts as present once it has been set.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();

        public bool HasProperty(string name)
        {
            return m_Colors.ContainsKey(name);
        }

        public Color GetColor(string name)
        {
            m_Colors.TryGetValue(name, out Color color);
            return color;
        }

        public void SetColor(string name, Color value)
        {
            m_Colors[name] = value;
        }
    }

    public static class Graphics
    {
        public static void Blit(RenderTexture source, RenderTexture dest)
        {
        }
    }
}
