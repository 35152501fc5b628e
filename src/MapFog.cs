/*
 * Copies fog-of-war reveals from Fog into the minimap's own explored bits and fog texture, one
 * slice per frame. Tick waits 5 s after the map or player changes. It then starts a pass when
 * Fog.Version differs from the version last painted, throttled to 30 s between passes, or 3 s with
 * the map open. Each call walks texture rows for up to 1 ms, marks pixels that Fog reports as
 * explored, and applies the texture once the pass ends. row is the pass cursor, and -1 means idle.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Reveals the part of the map that your own fog still has over the settlement.
    //
    // Visiting the city grants it wholesale: TellSiteVisited puts the name in PHX
    // rules.TerrainTouch and releases SiteVisualFog everywhere. But the map keeps
    // its own fog buffer - Minimap.m_explored, saved in your character - and it
    // only ever fills in while the player is outside Keep3x3BrickNotFinished
    // (Minimap.UpdateTerrainExplorationNearPlayer). The walls occupy that whole
    // keep, so the player who actually built the place gets the brand-new city
    // drawn back under fog, forever. Clearing the flag in Patches.Reduce is not
    // enough either: the vanilla knob behind it is written back from the user's
    // CONFIG on every visit; Fog.Sync now re-reads that. Anno's own overrides
    // (per-site, DNF_Site_<n>, and Curse) name nothing inside the bounds, so
    // leaving them in place cannot bring the fog back.
    //
    // The fog buffer is rebuilt from m_explored alone on map open (UpdateFog),
    // and pins flag themselves explored when they are discovered
    // (UpdateDiscoveredPins) - so patching the texture for the live buffer, every
    // CheckExploration, would be wiped at once. This repaints the actually
    // EXPLORED pixels when Fog.Version changes: a pass of about 1 ms per frame,
    // watching the caller's message rate (exact reveals, bulk reveals, saves).
    public static class MapFog
    {
        private static readonly FieldInfo fExplored = AccessTools.Field(typeof(Minimap), "m_explored");
        private static readonly FieldInfo fFogTex = AccessTools.Field(typeof(Minimap), "m_fogTexture");
        private static readonly FieldInfo fTs = AccessTools.Field(typeof(Minimap), "m_textureSize");
        private static readonly FieldInfo fPs = AccessTools.Field(typeof(Minimap), "m_pixelSize");

        private static Minimap mm;
        private static Player pl;
        private static float since;
        private static int row = -1;
        /// <summary>
        /// ver is the Fog.Version painted by the last pass started; -1 forces a new pass.
        /// </summary>
        private static int ts, ver = -1;
        private static float ps, nextPass;
        private static System.Collections.BitArray explored;
        private static readonly System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
        private static Texture2D tex;
        private static bool changed;
        private static int passSet;

        public static int LastSet, Passes;

        public static string Debug()
        {
            return "mapfog passes " + Passes + " last " + LastSet
                + " row " + row + "/" + ts + " ver " + ver + "/" + Fog.Version
                + (mm == null ? " (no map)" : "");
        }

        /// <summary>
        /// Clears every wait, so the next Tick starts a pass at once without the 5 s delay.
        /// </summary>
        public static void Force() { ver = -1; nextPass = 0; since = -99f; }

        public static void Tick()
        {
            var m = Minimap.instance;
            var p = Player.m_localPlayer;
            if (m == null || p == null || !Fog.On || !AnnoWorld.Loaded || !Plugin.CityActive)
            {
                // Abandons any pass in progress; the next pass restarts from row 0.
                if (row >= 0)
                {
                    if (changed && tex != null) tex.Apply();
                    changed = false;
                    ver = -1;
                }
                row = -1;
                return;
            }
            if (m != mm || p != pl)
            {
                // A new map or player resets the pass and restarts the 5 s wait.
                mm = m; pl = p; row = -1; ver = -1;
                since = Time.unscaledTime;      // let the OnMapOpen pass go first
                return;
            }
            if (Time.unscaledTime - since < 5f) return;

            // Begin a pass when Fog.Version moved - assume the open map already
            // rebuilt from m_explored, or a fresh exploration - or on the slow
            // safety interval while the map is open.
            if (row < 0)
            {
                if (Fog.Version == ver) return;
                if (Time.unscaledTime < nextPass - (Minimap.IsOpen() ? 27f : 0f)) return;
                explored = fExplored != null ? fExplored.GetValue(m) as System.Collections.BitArray : null;
                tex = fFogTex != null ? fFogTex.GetValue(m) as Texture2D : null;
                ts = fTs != null ? (int)fTs.GetValue(m) : 0;
                ps = fPs != null ? (float)fPs.GetValue(m) : 0f;
                // When any field is missing or too small, row stays -1 and ver stays unchanged, so
                // the check repeats on every frame.
                if (explored == null || tex == null || ts <= 0 || ps <= 0f
                    || explored.Length < ts * ts || tex.width < ts || tex.height < ts) return;
                ver = Fog.Version;
                row = 0;
                changed = false;
                passSet = 0;
            }

            sw.Reset();
            sw.Start();
            const float lim = 10600f;           // the vanilla radius is 10500 m
            // Pixel index i maps to world coordinate (i - h) * ps. For example, with ts 2048 and
            // ps 12, row 0 sits at z = -12288, outside lim, and is skipped whole.
            int h = ts / 2;
            // The 1 ms limit is checked only between rows, so a started row always completes.
            while (row < ts && sw.Elapsed.TotalMilliseconds < 1.0)
            {
                float wz = (row - h) * ps;
                if (Mathf.Abs(wz) < lim)
                {
                    int rr = row * ts;
                    for (int g = 0; g < ts; g++)
                    {
                        float wx = (g - h) * ps;
                        if (wx < -lim || wx > lim) continue;
                        // Pixels already explored are skipped, so repeated passes only touch new
                        // reveals.
                        if (explored[rr + g]) continue;
                        if (!Fog.Explored(wx, wz)) continue;
                        explored[rr + g] = true;
                        var c = tex.GetPixel(g, row);
                        c.r = 0f;                   // alpha left as is
                        tex.SetPixel(g, row, c);
                        changed = true;
                        passSet++;
                    }
                }
                row++;
            }
            if (row < ts) return;               // resume next frame
            // Uploading the texture once per pass, and only if something changed, avoids a GPU
            // upload for every row.
            if (changed) tex.Apply();
            row = -1;
            Passes++;
            LastSet = passSet;
            nextPass = Time.unscaledTime + 30f;
            // Only passes that reveal at least 50 pixels are logged.
            if (passSet >= 50) Plugin.Log("[Karte] " + passSet
                + " Kartenpixel aus dem Nebel der Stadt aufgedeckt");
            if (passSet > 0) Features.Use("viking.mapfog");
        }
    }
}
