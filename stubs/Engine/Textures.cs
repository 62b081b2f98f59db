// Stand-in for the engine (not the real engine): textures as pixel arrays (row 0 is the bottom row), sprites, render
// textures, Graphics.Blit (point sampling) and a real PNG encoder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { RGB24, RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, sRGB }

    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;
        internal Color32[] m_pixels = new Color32[0];

        public int width => m_width;
        public int height => m_height;

        internal void Allocate(int w, int h)
        {
            m_width = Math.Max(0, w);
            m_height = Math.Max(0, h);
            m_pixels = new Color32[m_width * m_height];
        }

        // Clamped to the edges.
        internal Color32 Pixel(int x, int y)
        {
            if (m_width == 0 || m_height == 0) return default;
            x = Mathf.Clamp(x, 0, m_width - 1);
            y = Mathf.Clamp(y, 0, m_height - 1);
            return m_pixels[y * m_width + x];
        }
    }

    public class Texture2D : Texture
    {
        private readonly TextureFormat m_format;

        /// <summary>
        /// mipChain is ignored and no mip levels are ever made, unlike Unity, which builds a mip
        /// chain when it is true; the format is kept only so EncodeToPNG can choose RGB or RGBA.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_format = textureFormat;
            Allocate(width, height);
        }

        internal TextureFormat format => m_format;

        internal void SetPixel(int x, int y, Color color) { m_pixels[y * m_width + x] = color; }
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, whereas Unity clamps or
        /// repeats them according to the texture's wrap mode.
        /// </summary>
        internal Color GetPixel(int x, int y) { return Pixel(x, y); }

        // Copies the rectangle of the active RenderTexture to (destX, destY) in this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null)
            {
                Debug.LogError("ReadPixels was called to read pixels from system frame buffer, while not inside drawing frame.");
                return;
            }
            int sx0 = Mathf.RoundToInt(source.x), sy0 = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = sx0 + x, sy = sy0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= rt.m_width || sy >= rt.m_height) continue;
                    if (dx < 0 || dy < 0 || dx >= m_width || dy >= m_height) continue;
                    m_pixels[dy * m_width + dx] = rt.m_pixels[sy * rt.m_width + sx];
                }
        }

        // The pixels are kept on the CPU side only, so there is nothing to upload.
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        private static RenderTexture s_active;

        public static RenderTexture active
        {
            get { return s_active; }
            set { s_active = value; }
        }

        private RenderTexture(int width, int height)
        {
            Allocate(width, height);
        }

        /// <summary>
        /// Only the size is used, and every call allocates a new texture; depthBuffer, format and
        /// readWrite are ignored. Unity instead hands out pooled temporaries that may be reused.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height) { m_name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if ((object)temp != null && !temp.m_destroyed) StandInHost.DestroyNow(temp);
        }
    }

    public class Sprite : Object
    {
        private Texture2D m_texture;
        private Rect m_rect;

        public Texture2D texture => m_texture;
        public Rect textureRect => m_rect;

        internal static Sprite Create(Texture2D texture, Rect rect)
        {
            return new Sprite { m_texture = texture, m_rect = rect };
        }
    }

    public static class Graphics
    {
        // Fills dest with source, each destination pixel sampling the source at uv * scale + offset (nearest pixel).
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // A null dest does nothing here, unlike Unity, which blits to the screen when dest is
            // null.
            if (dest == null || source == null) return;
            for (int y = 0; y < dest.m_height; y++)
                for (int x = 0; x < dest.m_width; x++)
                {
                    float u = (x + 0.5f) / dest.m_width * scale.x + offset.x;
                    float v = (y + 0.5f) / dest.m_height * scale.y + offset.y;
                    dest.m_pixels[y * dest.m_width + x] = source.Pixel(Mathf.FloorToInt(u * source.m_width), Mathf.FloorToInt(v * source.m_height));
                }
        }
    }

    public static class ImageConversion
    {
        // A PNG of the texture, top row first: 8-bit RGBA, or RGB for an RGB24 texture.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            int w = tex.width, h = tex.height;
            int channels = alpha ? 4 : 3;
            byte[] raw = new byte[(w * channels + 1) * h];
            int k = 0;
            for (int row = 0; row < h; row++)
            {
                raw[k++] = 0;
                int y = h - 1 - row;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.m_pixels[y * w + x];
                    raw[k++] = c.r;
                    raw[k++] = c.g;
                    raw[k++] = c.b;
                    if (alpha) raw[k++] = c.a;
                }
            }
            byte[] compressed;
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZLibStream z = new ZLibStream(ms, CompressionLevel.Optimal, true))
                    z.Write(raw, 0, raw.Length);
                compressed = ms.ToArray();
            }
            using (MemoryStream png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                byte[] ihdr = new byte[13];
                WriteBE(ihdr, 0, (uint)w);
                WriteBE(ihdr, 4, (uint)h);
                ihdr[8] = 8;
                ihdr[9] = (byte)(alpha ? 6 : 2);
                Chunk(png, "IHDR", ihdr);
                Chunk(png, "IDAT", compressed);
                Chunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        private static void WriteBE(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] head = new byte[8];
            WriteBE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc32(head, 4, 4, 0xFFFFFFFFu);
            crc = Crc32(data, 0, data.Length, crc) ^ 0xFFFFFFFFu;
            byte[] tail = new byte[4];
            WriteBE(tail, 0, crc);
            s.Write(tail, 0, 4);
        }

        private static uint[] s_crcTable;

        private static uint Crc32(byte[] data, int offset, int count, uint crc)
        {
            if (s_crcTable == null)
            {
                uint[] t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int j = 0; j < 8; j++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                s_crcTable = t;
            }
            for (int i = 0; i < count; i++) crc = s_crcTable[(crc ^ data[offset + i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}
