using System;
using System.Threading;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// The textures of the world map window, baked from the world generator (AnnoMap.BakeArea:
    /// biome colours, water by depth, hill shading) on a pool thread: Tex, 5120 m around home at
    /// 10 m a pixel, centred on Origin (NaN x until the first bake is in), and TexO, the whole
    /// world (21504 m around 0) at 84 m a pixel. Row 0 of a texture is its south edge. Unexplored
    /// land (Fog) is laid over in pale cloud, repainted when Fog.Version changes (at most every
    /// 2 s). A new world generator (another world) starts both over.
    /// </summary>
    public static class WorldMap
    {
        const int N = 512; const float Span = 5120f;
        const int NO = 256; const float SpanO = 21504f;
        /// <summary>Home further than this from Origin bakes the detail layer anew around it.</summary>
        const float Rebake = 1280f;

        public static Texture2D Tex, TexO;
        public static Vector2 Origin = new Vector2(float.NaN, float.NaN);

        class Layer
        {
            public int Size; public float Span;
            public Texture2D Tex;
            public Color32[] Base, Px;
            public Vector2 Center;
            public WorldGenerator For;
            public volatile bool Baking, Done;
            public Color32[] Result; public Vector2 Pending; public WorldGenerator PendingFor;
            public int Ver = -1; public bool Fogged; public float RetryT, PaintT;
        }

        static readonly Layer detail = new Layer { Size = N, Span = Span };
        static readonly Layer overview = new Layer { Size = NO, Span = SpanO };

        /// <summary>Keeps Tex (and Origin) baked around home; call every frame the map is open.</summary>
        public static void Ensure(Vector3 home)
        {
            var c = new Vector2(Mathf.Round(home.x / 512f) * 512f, Mathf.Round(home.z / 512f) * 512f);
            Keep(detail, c, false);
            Tex = detail.Tex;
            Origin = detail.Base != null ? detail.Center : new Vector2(float.NaN, float.NaN);
        }

        /// <summary>Keeps TexO baked for the whole world; call every frame the map is open.</summary>
        public static void EnsureOverview()
        {
            Keep(overview, Vector2.zero, true);
            TexO = overview.Tex;
        }

        static void Keep(Layer l, Vector2 c, bool fixedCenter)
        {
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null) return;
            if (l.For != wg) { l.For = wg; l.Base = null; l.Ver = -1; }
            if (l.Done)
            {
                l.Done = false; l.Baking = false;
                if (l.Result != null && l.PendingFor == wg) { l.Base = l.Result; l.Center = l.Pending; l.Ver = -1; }
                else if (l.Result == null) l.RetryT = Time.unscaledTime + 10f;
                l.Result = null;
            }
            bool far = l.Base != null && !fixedCenter && (c - l.Center).magnitude > Rebake;
            if (!l.Baking && (l.Base == null || far) && Time.unscaledTime >= l.RetryT) Bake(l, wg, c);
            if (l.Base == null) return;
            bool fog = Fog.On && !AnnoMode.Creator;
            if (l.Ver == -1 || (fog != l.Fogged) || (fog && l.Ver != Fog.Version && Time.unscaledTime >= l.PaintT)) Paint(l, fog);
        }

        static void Bake(Layer l, WorldGenerator wg, Vector2 c)
        {
            l.Baking = true; l.Pending = c; l.PendingFor = wg;
            float water = AnnoWorld.Water;
            int n = l.Size; float m = l.Span / l.Size;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { l.Result = AnnoMap.BakeArea(wg, c, water, n, m); }
                catch (Exception e) { l.Result = null; Plugin.Warn("[Weltkarte] " + e.Message); }
                l.Done = true;
            });
        }

        static void Paint(Layer l, bool fog)
        {
            int n = l.Size;
            if (l.Tex == null) l.Tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            if (l.Px == null) l.Px = new Color32[n * n];
            Array.Copy(l.Base, l.Px, l.Px.Length);
            if (fog)
            {
                var cloud = new Color32(226, 230, 236, 255);
                float m = l.Span / n, x0 = l.Center.x - l.Span / 2f, z0 = l.Center.y - l.Span / 2f;
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                        if (!Fog.Explored(x0 + (x + 0.5f) * m, z0 + (y + 0.5f) * m))
                            l.Px[y * n + x] = Color32.Lerp(cloud, l.Px[y * n + x], 0.2f);
            }
            l.Tex.SetPixels32(l.Px);
            l.Tex.Apply(false);
            l.Ver = Fog.Version; l.Fogged = fog; l.PaintT = Time.unscaledTime + 2f;
        }

        /// <summary>
        /// Draws the part of a layer texture (size metres square, centred on origin) that falls
        /// into the map rect mr, for a view centred on center (world x, z) that shows span metres
        /// across mr.width; world z runs up the screen. Nothing for a null texture.
        /// </summary>
        public static void DrawLayer(Rect mr, Texture2D tex, Vector2 origin, float size, Vector2 center, float span)
        {
            if (tex == null || span <= 0f || size <= 0f || mr.width <= 0f) return;
            float ppm = mr.width / span;
            float lw = size * ppm;
            float lx = mr.center.x + (origin.x - size / 2f - center.x) * ppm;
            float ly = mr.center.y - (origin.y + size / 2f - center.y) * ppm;
            float x0 = Mathf.Max(mr.xMin, lx), x1 = Mathf.Min(mr.xMax, lx + lw);
            float y0 = Mathf.Max(mr.yMin, ly), y1 = Mathf.Min(mr.yMax, ly + lw);
            if (x1 <= x0 || y1 <= y0) return;
            float u0 = (x0 - lx) / lw, u1 = (x1 - lx) / lw;
            float vTop = 1f - (y0 - ly) / lw, vBottom = 1f - (y1 - ly) / lw;
            GUI.DrawTextureWithTexCoords(Rect.MinMaxRect(x0, y0, x1, y1), tex, new Rect(u0, vBottom, u1 - u0, vTop - vBottom));
        }
    }
}
