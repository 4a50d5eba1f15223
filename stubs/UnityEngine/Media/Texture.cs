// Stand-in for Unity (UnityEngine): Texture and Texture2D; pixels and settings are kept, nothing is uploaded or drawn.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGBA32 = 4 }

    public enum TextureWrapMode { Clamp = 1 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int mipmapCount { get; protected set; } = 1;
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;

        // A blank placeholder (what Resources.Load gives for art).
        public Texture2D() : this(2, 2) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            format = textureFormat;
            if (mipChain) mipmapCount = 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2));
        }

        public TextureFormat format { get; private set; }

        void Resize(int w, int h)
        {
            width = w;
            height = h;
            _pixels = new Color[Math.Max(0, w) * Math.Max(0, h)];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels: the array has " + (colors?.Length ?? 0) + " colours, " + _pixels.Length + " needed");
            Array.Copy(colors, _pixels, colors.Length);
        }

        /// <summary>
        /// Does nothing in this stub; Unity's Apply uploads the pixels set by SetPixels to the GPU.
        /// </summary>
        public void Apply() { }

        // Reads the size from a PNG or JPEG header; the pixels are left blank.
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            if (TryPngSize(data, out int w, out int h) || TryJpegSize(data, out w, out h))
            {
                Resize(w, h);
                format = TextureFormat.RGBA32;
                return true;
            }
            Resize(8, 8); // Unity shows an 8x8 "?" texture for data it can't read
            return false;
        }

        static bool TryPngSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length < 24 || d[0] != 0x89 || d[1] != (byte)'P' || d[2] != (byte)'N' || d[3] != (byte)'G') return false;
            w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
            h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
            return w > 0 && h > 0;
        }

        static bool TryJpegSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            while (i + 9 < d.Length)
            {
                if (d[i] != 0xFF) return false;
                byte marker = d[i + 1];
                if (marker == 0xFF) { i++; continue; }
                int len = (d[i + 2] << 8) | d[i + 3];
                // SOF0..SOF15 except DHT (C4), JPG (C8) and DAC (CC)
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    h = (d[i + 5] << 8) | d[i + 6];
                    w = (d[i + 7] << 8) | d[i + 8];
                    return w > 0 && h > 0;
                }
                i += 2 + len;
            }
            return false;
        }
    }
}
