/*
 * Builds a colored minimap from world-generator terrain and shows a rotating window of it. Tick is
 * called with a focus position and yaw. It starts a background bake of a 384×384 base image (960 m
 * at 2.5 m per pixel) around a center snapped to 64 m, and a later Tick picks up the result
 * through volatile flags. Compose copies the base into px and paints road cells and crop fields
 * over it. UpdateView samples px into a 192×192 texture turned by yaw and pales unexplored ground
 * when fog is on. basePx, center and px change only on the calling thread; the worker writes only
 * bakeResult and bakeDone.
 */
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAnno
{
    /// <summary>
    /// Die Karte = das ECHTE WorldGenerator-Terrain in Farbe: einmal rund um die Basis
    /// gebacken (960 m mit 2,5 m/px), Wege und Felder werden regelmaessig darueber gelegt.
    /// Die Anzeige ist ein rotierendes Fenster (Blickrichtung oben) mit Nebel.
    /// </summary>
    public static class AnnoMap
    {
        /// <summary>
        /// N is the base image side in pixels, VN the view texture side, and M is meters per pixel.
        /// 384 × 2.5 gives 960 m, so the base reaches 480 m from its center, the offset written
        /// directly in Compose and UpdateView.
        /// </summary>
        public const int N = 384; const int VN = 192; public const float M = 2.5f;   // Basisbild 960 m Kantenlaenge.
        /// <summary>
        /// Half the view's side in meters: the 192-pixel view spans 2 × Range, so at 160 m one view
        /// pixel covers about 1.67 m.
        /// </summary>
        public static float Range = 160f;

        /// <summary>
        /// basePx is the bare terrain bake, px is basePx plus roads and fields, and bakeResult
        /// hands the worker's image over; it is null after a failed bake.
        /// </summary>
        static Color32[] basePx, px, bakeResult;
        static Texture2D view; static Color32[] viewPx;
        static Vector2 center, pendingCenter;
        /// <summary>
        /// Volatile because the thread-pool worker sets bakeDone and Tick reads it; the worker
        /// writes bakeResult before it sets bakeDone.
        /// </summary>
        static volatile bool baking, bakeDone;
        static float viewT, roadT;

        public static Texture Tex => view;
        public static Texture2D View => view;

        public static void Tick(Vector3 focus, float yaw)
        {
            if (bakeDone)
            {
                // Both flags are cleared even for a null result, so a failed bake keeps the old
                // image and the check below may start a new bake at once.
                bakeDone = false; baking = false;
                if (bakeResult != null) { basePx = bakeResult; center = pendingCenter; Compose(); }
            }
            // Snaps the focus to a 64 m grid, e.g. x = 100 gives round(1.5625) = 2, so 128, so
            // small moves do not shift the bake center.
            Vector2 c = new Vector2(Mathf.Round(focus.x / 64f) * 64f, Mathf.Round(focus.z / 64f) * 64f);
            // Rebakes only when no bake is running and there is no image yet or the snapped center
            // is over 200 m away. With Range 160 the view corner reaches about 226 m, and 200 +
            // 226 stays inside the 480 m half-width.
            if (!baking && (basePx == null || Vector2.Distance(c, center) > 200f)) StartBake(c);
            roadT -= Time.unscaledDeltaTime;
            // Roads and fields are repainted every 2 s of unscaled time, so changes show while the
            // game's time scale is altered.
            if (roadT <= 0f && basePx != null) { roadT = 2f; Compose(); }
            viewT -= Time.unscaledDeltaTime;
            // Needs px, which exists only after the first Compose; the view is refreshed about 12
            // times a second.
            if (viewT <= 0f && px != null) { viewT = 0.08f; UpdateView(focus, yaw); }
        }

        static void StartBake(Vector2 c)
        {
            // Without a world generator nothing is queued and baking stays false, so the next Tick
            // tries again.
            WorldGenerator wg = WorldGenerator.instance; if (wg == null) return;
            baking = true; pendingCenter = c;
            // The water level is read here and passed to the worker as a plain value; 30 is the
            // fallback when no ZoneSystem exists.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // bakeDone is set on success and on exception alike, so Tick always gets to clear
            // baking.
            ThreadPool.QueueUserWorkItem(_ => { try { bakeResult = Bake(wg, c, water); } catch (Exception e) { bakeResult = null; Plugin.Warn("Minimap: " + e.Message); } bakeDone = true; });
        }

        /// <summary>
        /// Clamps each channel to 0..1, scales it to a byte and makes the pixel opaque.
        /// </summary>
        static Color32 C(float r, float g, float b) => new Color32((byte)(Mathf.Clamp01(r) * 255), (byte)(Mathf.Clamp01(g) * 255), (byte)(Mathf.Clamp01(b) * 255), 255);

        static Color BiomeColor(Heightmap.Biome b)
        {
            // Any biome not listed falls back to the meadow color.
            switch (b)
            {
                case Heightmap.Biome.Meadows: return new Color(0.50f, 0.70f, 0.31f);
                case Heightmap.Biome.BlackForest: return new Color(0.33f, 0.50f, 0.27f);
                case Heightmap.Biome.Swamp: return new Color(0.43f, 0.41f, 0.26f);
                case Heightmap.Biome.Mountain: return new Color(0.84f, 0.86f, 0.90f);
                case Heightmap.Biome.Plains: return new Color(0.82f, 0.76f, 0.45f);
                case Heightmap.Biome.Mistlands: return new Color(0.44f, 0.46f, 0.47f);
                case Heightmap.Biome.AshLands: return new Color(0.45f, 0.29f, 0.22f);
                case Heightmap.Biome.DeepNorth: return new Color(0.88f, 0.92f, 0.96f);
                default: return new Color(0.50f, 0.70f, 0.31f);
            }
        }

        /// <summary>Basisbild um ein Zentrum (Hintergrund-Thread): Land nach Biom, Wasser
        /// nach Tiefe, Hoehenschattierung; Waelder per Schwellwert gestreut abgedunkelt.</summary>
        static Color32[] Bake(WorldGenerator wg, Vector2 c, float water) => BakeArea(wg, c, water, N, M);

        /// <summary>Bake fuer beliebige Zentren, Groesse und Zellgroesse.</summary>
        public static Color32[] BakeArea(WorldGenerator wg, Vector2 c, float water, int N, float M)
        {
            // Two passes: the first stores heights and colors, and the second shades each pixel
            // from its neighbors' heights, which must all exist first.
            float[] h = new float[N * N];
            Color[] col = new Color[N * N];
            float half = N * M / 2f;
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Samples pixel centers: with the defaults pixel x = 0 lies at c.x − 480 +
                    // 1.25.
                    float wx = c.x - half + (x + 0.5f) * M, wz = c.y - half + (y + 0.5f) * M;
                    int i = y * N + x;
                    float g = wg.GetHeight(wx, wz); h[i] = g;
                    if (g < water)
                    {
                        // Depth below water level, 0 to 10 m, blends light to dark blue; anything
                        // deeper stays dark.
                        float d = Mathf.Clamp01((water - g) / 10f);
                        col[i] = Color.Lerp(new Color(0.36f, 0.66f, 0.76f), new Color(0.14f, 0.36f, 0.55f), d);
                    }
                    else if (g < water + 0.9f) col[i] = new Color(0.88f, 0.82f, 0.61f);
                    else
                    {
                        Vector3 p = new Vector3(wx, g, wz);
                        Color cc = BiomeColor(wg.GetBiome(p));
                        // Waldflaeche nach Waldfaktor gestreut dunkeln.
                        float f = WorldGenerator.GetForestFactor(p);
                        // dark is 0 at forest factor 1.25 or more and 1 at 0.75 or less, e.g. f =
                        // 1.0 gives 0.5.
                        float dark = Mathf.Clamp01(Mathf.InverseLerp(1.25f, 0.75f, f));
                        // An integer hash of the pixel indices gives q in 0..1. It depends only on
                        // x and y, so every bake speckles the same pixels.
                        int hs = unchecked((int)((uint)x * 374761393) + unchecked((int)((uint)y * 668265263)));
                        hs = unchecked((int)((uint)(hs ^ (int)((uint)hs >> 13)) * 1274126177u));
                        float q = (float)((uint)(hs ^ (int)((uint)hs >> 16)) & 255) / 255f;
                        // More pixels darken as dark rises: at dark 0.5, q < 0.65 passes, about 65
                        // %, and those blend 0.425 toward dark green.
                        if (dark > 0.05f && q < 0.35f + 0.6f * dark)
                            cc = Color.Lerp(cc, new Color(0.18f, 0.34f, 0.17f), 0.55f * dark + 0.15f);
                        col[i] = cc;
                    }
                }
            Color32[] result = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    int i = y * N + x;
                    // Neighbor indices are clamped at the image edges, so border pixels reuse
                    // their own height.
                    float l = h[y * N + Mathf.Max(0, x - 1)], r = h[y * N + Mathf.Min(N - 1, x + 1)];
                    float u = h[Mathf.Max(0, y - 1) * N + x], d2 = h[Mathf.Min(N - 1, y + 1) * N + x];
                    // Height rising toward +x darkens and rising toward +z brightens, e.g. r − l =
                    // 2 m gives −0.16 and sh 0.84; sh stays within 0.75 to 1.20.
                    float sh = 1f + Mathf.Clamp((r - l) * -0.08f + (d2 - u) * 0.08f, -0.25f, 0.20f);
                    // Water is left unshaded so it stays flat.
                    if (h[i] < water) sh = 1f;
                    Color q = col[i] * sh;
                    result[i] = C(q.r, q.g, q.b);
                }
            return result;
        }

        /// <summary>Basisbild kopieren, dann Wegenetz und Felder darueberlegen.</summary>
        static void Compose()
        {
            if (basePx == null) return;
            // The overlay buffer is reallocated only when the base size changes; otherwise it is
            // overwritten in place.
            if (px == null || px.Length != basePx.Length) px = new Color32[basePx.Length];
            Array.Copy(basePx, px, basePx.Length);
            // Lower-left corner of the base image in world x/z, matching the bake's half-width.
            float bx0 = center.x - 480f, bz0 = center.y - 480f;
            var c = new Color32(206, 198, 184, 255);
            foreach (Vector2 cell in Roads.AllCells())
            {
                // Each road cell colors the single pixel that contains it; cells outside the image
                // are skipped.
                int x0 = Mathf.FloorToInt((cell.x - bx0) / M), z0 = Mathf.FloorToInt((cell.y - bz0) / M);
                for (int yy = 0; yy < 1; yy++)
                    for (int xx = 0; xx < 1; xx++)
                    {
                        int px_ = x0 + xx, pz = z0 + yy;
                        if (px_ >= 0 && pz >= 0 && px_ < N && pz < N) px[pz * N + px_] = c;
                    }
            }
            // Felder: angelegte Ackerflaechen in Braun.
            var field = new Color32(150, 112, 62, 255);
            foreach (AnnoBuilding b in AnnoBuilding.All)
            {
                // Only valid buildings whose definition has a crop can own a field.
                if (b == null || !b.Valid || b.Def.Crop == null) continue;
                var z = b.NV.GetZDO();
                // Field size and center come from the building's ZDO; a size of 0 or less means no
                // field is laid out.
                float fsz = z.GetFloat("anno_fs", 0f);
                if (fsz <= 0f) continue;
                float fx = z.GetFloat("anno_fx", 0f), fz = z.GetFloat("anno_fz", 0f);
                // Samples the square field every M meters, e.g. a 10 m field runs from −5 to 5 in
                // 2.5 m steps, giving 5×5 pixels.
                for (float ox = -fsz / 2f; ox <= fsz / 2f; ox += M)
                    for (float oz = -fsz / 2f; oz <= fsz / 2f; oz += M)
                    {
                        int x0 = Mathf.FloorToInt((fx + ox - bx0) / M), z0 = Mathf.FloorToInt((fz + oz - bz0) / M);
                        if (x0 >= 0 && z0 >= 0 && x0 < N && z0 < N) px[z0 * N + x0] = field;
                    }
            }
        }

        static void UpdateView(Vector3 focus, float yaw)
        {
            // The texture is created once, on first use; HideAndDontSave keeps it out of scene
            // unloading and saving.
            if (view == null) { view = new Texture2D(VN, VN, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave }; viewPx = new Color32[VN * VN]; }
            float bx0 = center.x - 480f, bz0 = center.y - 480f;
            float cos = Mathf.Cos(yaw * Mathf.Deg2Rad), sin = Mathf.Sin(yaw * Mathf.Deg2Rad);
            Color32 water = new Color32(40, 92, 128, 255);
            for (int vy = 0; vy < VN; vy++)
            {
                // Forward offset from −Range at row 0 to +Range at the top row; Unity's row 0 is
                // the bottom, so the view direction points up.
                float fwdP = ((vy + 0.5f) / VN * 2f - 1f) * Range;
                for (int vx = 0; vx < VN; vx++)
                {
                    float rightP = ((vx + 0.5f) / VN * 2f - 1f) * Range;
                    // Turns view offsets into world offsets by yaw: at yaw 0 forward is +z, at yaw
                    // 90 forward is +x.
                    float wx = focus.x + rightP * cos + fwdP * sin, wz = focus.z - rightP * sin + fwdP * cos;
                    int mx = (int)((wx - bx0) / M), mz = (int)((wz - bz0) / M);
                    // Points outside the base image show as plain water.
                    Color32 c = mx >= 0 && mz >= 0 && mx < N && mz < N ? px[mz * N + mx] : water;
                    // Unless creator mode is on, unexplored ground keeps only 15 % of its color
                    // and blends to pale grey.
                    if (Fog.On && !AnnoMode.Creator && !Fog.Explored(wx, wz)) c = Color32.Lerp(new Color32(226, 230, 236, 255), c, 0.15f);
                    viewPx[vy * VN + vx] = c;
                }
            }
            // Uploads the pixels without mipmaps.
            view.SetPixels32(viewPx); view.Apply(false);
        }
    }
}
