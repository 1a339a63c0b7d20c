// Stand-in for UnityEngine's textures, Sprite and ImageConversion (Unity can't be had here): pixels are really kept; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// wrapModeU and wrapModeV both read and write the single wrapMode in this stub, so setting
        /// one also changes the other and wrapModeV returns what was last set on either axis,
        /// unlike Unity, which keeps the two axes separate.
        /// </summary>
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed partial class Texture2D : Texture
    {
        private Color32[] pixels;
        private bool mips;

        private Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be positive");
            this.width = width; this.height = height; format = textureFormat; mips = mipChain;
            name = "";
        }

        public TextureFormat format { get; private set; }
        private int mipmapCount => mips ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
        /// <summary>
        /// This is always true in this stub, even after Apply(…, true), unlike Unity, where a
        /// texture made no longer readable reports false.
        /// </summary>
        public bool isReadable => true;

        private static Texture2D Solid(Color32 c) { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false); t.SetPixels32(Fill(16, c)); return t; }
        private static Color32[] Fill(int n, Color32 c) { var a = new Color32[n]; for (int i = 0; i < n; i++) a[i] = c; return a; }
        private static Texture2D white, black;
        public static Texture2D whiteTexture => white ?? (white = Solid(new Color32(255, 255, 255, 255)));
        public static Texture2D blackTexture => black ?? (black = Solid(new Color32(0, 0, 0, 255)));

        private Color32[] Data => pixels ?? (pixels = new Color32[width * height]);

        internal static int BytesPerPixel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: case TextureFormat.R8: return 1;
                case TextureFormat.ARGB4444: case TextureFormat.RGBA4444: case TextureFormat.RGB565: case TextureFormat.R16: case TextureFormat.RHalf: case TextureFormat.RG16: return 2;
                case TextureFormat.RGB24: return 3;
                case TextureFormat.RGHalf: case TextureFormat.RFloat: return 4;
                case TextureFormat.RGBAHalf: case TextureFormat.RGFloat: return 8;
                case TextureFormat.RGBAFloat: return 16;
                default: return 4;
            }
        }

        private long RawLength()
        {
            long total = 0;
            int w = width, h = height;
            for (int m = 0; m < mipmapCount; m++) { total += (long)w * h * BytesPerPixel(format); w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); }
            return total;
        }

        public void SetPixel(int x, int y, Color color) => Data[Index(x, y)] = color;
        /// <summary>
        /// The mipLevel argument is ignored here, so the write always lands in the base level,
        /// unlike Unity, which writes the given mip level.
        /// </summary>
        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);
        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            else { x = Math.Clamp(x, 0, width - 1); y = Math.Clamp(y, 0, height - 1); }
            return y * width + x;
        }

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        /// <summary>
        /// The miplevel argument is ignored here, and the whole base level is replaced, unlike
        /// Unity, which fills the given mip level.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel)
        {
            if (colors.Length != width * height) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data provided");
            pixels = Array.ConvertAll(colors, c => (Color32)c);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) Data[(y + j) * width + x + i] = colors[j * blockWidth + i];
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (colors.Length != width * height) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data provided");
            pixels = (Color32[])colors.Clone();
        }

        /// <summary>
        /// All three Apply overloads do nothing in this stub, unlike Unity, which uploads the
        /// pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        // The length must be that of the whole mip chain in this format, as Unity checks.
        public void LoadRawTextureData(byte[] data)
        {
            if (data == null || data.Length != RawLength())
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            SetPixelData(data, 0);
        }

        public void SetPixelData(byte[] data, int mipLevel, int sourceDataStartIndex = 0)
        {
            // A call for any level but 0 returns without storing anything, unlike Unity, which
            // fills that mip level.
            if (mipLevel != 0) return;
            int bpp = BytesPerPixel(format), n = width * height;
            if (data.Length - sourceDataStartIndex < n * bpp) throw new ArgumentException("SetPixelData: not enough data provided.");
            var p = new Color32[n];
            for (int i = 0, o = sourceDataStartIndex; i < n; i++, o += bpp)
            {
                switch (format)
                {
                    case TextureFormat.Alpha8: p[i] = new Color32(255, 255, 255, data[o]); break;
                    case TextureFormat.R8: p[i] = new Color32(data[o], 0, 0, 255); break;
                    case TextureFormat.RGB24: p[i] = new Color32(data[o], data[o + 1], data[o + 2], 255); break;
                    case TextureFormat.ARGB32: p[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]); break;
                    case TextureFormat.BGRA32: p[i] = new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]); break;
                    // Formats not listed above, half and float formats included, have their bytes
                    // read as 8-bit channels, unlike Unity, which keeps data in the texture's own
                    // format.
                    default: p[i] = bpp >= 4 ? new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]) : new Color32(data[o], data[o], data[o], 255); break;
                }
            }
            pixels = p;
        }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        // pivot is given relative to the rect (0..1), and kept in pixels as Unity does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture != null ? texture.name : "" };
        }
    }
}
