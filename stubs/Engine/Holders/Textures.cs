// Stand-in for the Unity engine (not the engine): textures, render textures and sprites. They keep
// their settings and a real pixel array; nothing is drawn. LoadImage reads PNG (8-bit, not
// interlaced); EncodeToPNG writes PNG, and EncodeToJPG also writes PNG data (lossless) so that what
// is written can be loaded back.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, RFloat = 14 }

    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Texture : Object
    {
        internal int w, h;

        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] px;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            Alloc(width, height);
        }

        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }
        public bool isReadable { get; private set; } = true;
        public override int width { get => w; set => throw new InvalidOperationException("Texture2D size is changed with Reinitialize"); }
        public override int height { get => h; set => throw new InvalidOperationException("Texture2D size is changed with Reinitialize"); }

        static Texture2D white, black;
        public static Texture2D whiteTexture => white ??= Solid("UnityWhite", Color.white);
        public static Texture2D blackTexture => black ??= Solid("UnityBlack", Color.black);

        static Texture2D Solid(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t.px.Length; i++) t.px[i] = c;
            return t;
        }

        void Alloc(int width, int height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture size must not be negative");
            w = width; h = height;
            px = new Color[width * height];
        }

        internal override void AfterClone() => px = (Color[])px.Clone();

        int Index(int x, int y)
        {
            if (w == 0 || h == 0) return -1;
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1); }
            return y * w + x;
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are dropped here. Unity's SetPixel clamps or repeats
            // them by the wrap mode, as GetPixel below does.
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            px[y * w + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            int i = Index(x, y);
            return i < 0 ? Color.clear : px[i];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < px.Length) throw new ArgumentException("SetPixels: the array must hold width*height colours");
            Array.Copy(colors, px, px.Length);
        }

        public Color32[] GetPixels32()
        {
            var r = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++) r[i] = px[i];
            return r;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < px.Length) throw new ArgumentException("SetPixels32: the array must hold width*height colours");
            for (int i = 0; i < px.Length; i++) px[i] = colors[i];
        }

        /// <summary>
        /// Apply does nothing here because there is no GPU copy to upload to. Unity's Apply sends
        /// pixel changes to the graphics card, and drawing and Blit only see them after that. Here
        /// Blit and the encoders read px straight away.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }

        /// <summary>Copies a block of the active RenderTexture (its kept pixels) into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int j = 0; j < sh; j++)
                for (int i = 0; i < sw; i++)
                {
                    // With no active RenderTexture this reads black, and recalculateMipMaps is
                    // ignored; Unity reads the screen when no render texture is active.
                    Color c = rt != null ? rt.Pixel(sx + i, sy + j) : Color.black;
                    SetPixel(destX + i, destY + j, c);
                }
        }

        public bool LoadImage(byte[] data) => LoadImage(data, false);

        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // Only PNG is decoded here, so JPG data makes LoadImage return false; Unity's
            // LoadImage decodes JPG as well.
            if (!Png.TryDecode(data, out int iw, out int ih, out Color32[] rows, out bool alpha)) return false;
            format = alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            Alloc(iw, ih);
            for (int i = 0; i < px.Length; i++) px[i] = rows[i];
            // markNonReadable only clears isReadable; the pixels stay and GetPixel still works.
            // Unity drops the CPU copy, and pixel reads then throw.
            if (markNonReadable) isReadable = false;
            return true;
        }

        public byte[] EncodeToPNG() => Png.Encode(w, h, GetPixels32());
        public byte[] EncodeToJPG(int quality) => EncodeToPNG();

        internal Color Pixel(int x, int y) => GetPixel(x, y);
    }

    public class RenderTexture : Texture
    {
        Color[] px;
        bool created;
        static readonly List<RenderTexture> pool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            w = width; h = height;
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }

        public override int width { get => w; set { w = value; px = null; } }
        public override int height { get => h; set { h = value; px = null; } }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        public bool Create() { created = true; return true; }
        public void Release() { created = false; px = null; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            for (int i = 0; i < pool.Count; i++)
            {
                var t = pool[i];
                if (t.w == width && t.h == height && t.depth == depthBuffer && t.format == format && !t.destroyed)
                {
                    pool.RemoveAt(i);
                    return t;
                }
            }
            var n = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            n.Create();
            return n;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            // Textures handed back stay in the pool with no limit; Unity frees temporary textures
            // that go unused for a few frames.
            if (temp != null && !pool.Contains(temp)) pool.Add(temp);
        }

        Color[] Buffer => px ??= new Color[Math.Max(0, w * h)];

        internal Color Pixel(int x, int y)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return Color.black;
            return Buffer[y * w + x];
        }

        // Graphics.Blit: nearest-sample copy of the source's pixels, scaled to this size.
        internal void CopyFrom(Texture source)
        {
            var buf = Buffer;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = source.width == 0 ? 0 : x * source.width / Math.Max(1, w);
                    int sy = source.height == 0 ? 0 : y * source.height / Math.Max(1, h);
                    buf[y * w + x] = source switch
                    {
                        RenderTexture r => r.Pixel(sx, sy),
                        Texture2D t => t.Pixel(sx, sy),
                        _ => Color.black,
                    };
                }
        }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Sprite : Object
    {
        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture.name };
        }
        /// <summary>
        /// extrude and meshType are ignored here; Unity uses them to build the sprite mesh.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit);

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>Pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(
            new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
    }

    // PNG reading and writing (8-bit channels, no interlace) over zlib from the runtime.
    static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static byte[] Encode(int w, int h, Color32[] px)
        {
            var raw = new byte[h * (1 + w * 4)];
            int o = 0;
            for (int row = h - 1; row >= 0; row--)   // PNG rows run top-down, texture rows bottom-up
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    var c = px[row * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
                }
            }
            var ms = new MemoryStream();
            ms.Write(Signature);
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)w); WriteBE(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(ms, "IHDR", ihdr);
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
            Chunk(ms, "IDAT", z.ToArray());
            Chunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }

        public static bool TryDecode(byte[] data, out int w, out int h, out Color32[] px, out bool alpha)
        {
            w = h = 0; px = null; alpha = false;
            try { return Decode(data, ref w, ref h, ref px, ref alpha); }
            catch (Exception) { return false; }
        }

        static bool Decode(byte[] data, ref int w, ref int h, ref Color32[] px, ref bool alpha)
        {
            if (data == null || data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int pos = 8, type = -1;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = (int)ReadBE(data, pos);
                string name = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int start = pos + 8;
                if (len < 0 || start + len > data.Length) return false;
                switch (name)
                {
                    case "IHDR":
                        w = (int)ReadBE(data, start); h = (int)ReadBE(data, start + 4);
                        if (data[start + 8] != 8 || data[start + 12] != 0) return false;
                        type = data[start + 9];
                        break;
                    case "PLTE": palette = data.AsSpan(start, len).ToArray(); break;
                    case "tRNS": trns = data.AsSpan(start, len).ToArray(); break;
                    case "IDAT": idat.Write(data, start, len); break;
                }
                pos = start + len + 4;
                if (name == "IEND") break;
            }
            int ch = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (ch == 0 || w <= 0 || h <= 0 || (type == 3 && palette == null)) return false;
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(raw);
            byte[] b = raw.ToArray();
            int stride = w * ch;
            if (b.Length < h * (stride + 1)) return false;
            var cur = new byte[stride];
            var prev = new byte[stride];
            px = new Color32[w * h];
            alpha = type == 4 || type == 6 || trns != null;
            for (int row = 0; row < h; row++)
            {
                int f = b[row * (stride + 1)];
                Array.Copy(b, row * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= ch ? cur[i - ch] : 0, up = prev[i], c = i >= ch ? prev[i - ch] : 0;
                    int add = f switch
                    {
                        0 => 0, 1 => a, 2 => up, 3 => (a + up) / 2,
                        4 => Paeth(a, up, c),
                        _ => throw new InvalidDataException("bad PNG filter"),
                    };
                    cur[i] = (byte)(cur[i] + add);
                }
                int dst = (h - 1 - row) * w;
                for (int x = 0; x < w; x++)
                {
                    int s = x * ch;
                    px[dst + x] = type switch
                    {
                        0 => new Color32(cur[s], cur[s], cur[s], 255),
                        2 => new Color32(cur[s], cur[s + 1], cur[s + 2], 255),
                        3 => new Color32(palette[cur[s] * 3], palette[cur[s] * 3 + 1], palette[cur[s] * 3 + 2], trns != null && cur[s] < trns.Length ? trns[cur[s]] : (byte)255),
                        4 => new Color32(cur[s], cur[s], cur[s], cur[s + 1]),
                        _ => new Color32(cur[s], cur[s + 1], cur[s + 2], cur[s + 3]),
                    };
                }
                (prev, cur) = (cur, prev);
            }
            return true;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static void Chunk(Stream s, string name, byte[] body)
        {
            var head = new byte[8];
            WriteBE(head, 0, (uint)body.Length);
            System.Text.Encoding.ASCII.GetBytes(name, 0, 4, head, 4);
            s.Write(head);
            s.Write(body);
            uint crc = Crc(head.AsSpan(4, 4), 0xFFFFFFFFu);
            crc = Crc(body, crc) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            WriteBE(tail, 0, crc);
            s.Write(tail);
        }

        static uint[] crcTable;
        static uint Crc(ReadOnlySpan<byte> bytes, uint crc)
        {
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                crcTable = t;
            }
            foreach (byte x in bytes) crc = crcTable[(crc ^ x) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static void WriteBE(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static uint ReadBE(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
    }
}
