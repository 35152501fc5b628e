using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    public static class CrView
    {
        public static readonly string[] Names = new string[] { "Normal", "Far", "Extreme" };

        const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static int applied;

        // What the game had before we changed it.
        static float oLod, oFar, oShadow;
        static int oNear = -1, oDist = -1; static float oTlod = -1; static bool oClassic;

        public static int Applied { get { return applied; } }
        /// <summary>
        /// Fog and zoom are read from the level actually in effect, so a failed switch still gets
        /// the far settings for the level it was aiming at.
        /// </summary>
        public static float FogMul { get { return applied >= 2 ? 0.25f : applied == 1 ? 0.5f : 1f; } }
        public static float MaxZoom { get { return applied >= 2 ? 1400f : applied == 1 ? 800f : 380f; } }

        static float LodBias(int l) { return l >= 2 ? 10f : 4f; }
        static int ExtraZones(int l) { return l >= 2 ? 5 : 2; }
        static float TerrainLodMul(int l) { return l >= 2 ? 3f : 1.75f; }

        public static void Tick(bool creator)
        {
            var want = creator && Plugin.CreatorOn.Value ? Mathf.Clamp(Plugin.CrViewDist.Value, 0, 2) : 0;
            // On failure the wanted level is taken as applied anyway, so a throwing switch is not
            // retried every frame.
            if (want != applied) { try { Switch(want); } catch (System.Exception ex) { Plugin.Quiet(ex, "CrView.Switch"); applied = want; } }
            // Runs every frame while widened, because the game keeps resetting the far plane and
            // the haze renderers.
            if (applied > 0) Keep();
        }

        static void Switch(int want)
        {
            var cam = Utils.GetMainCamera();
            // The originals are captured only while nothing is applied, so going from Far to
            // Extreme never saves the widened values as the originals.
            if (applied == 0)
            {
                // Save everything the game uses, once, on the first switch.
                oLod = QualitySettings.lodBias;
                oShadow = QualitySettings.shadowDistance;
                oFar = cam != null ? cam.farClipPlane : 0;
                SimDist.Get(out oNear, out oDist); oClassic = SimDist.Classic;
                FindTerrainLod();
                if (tlod != null) oTlod = (float)tlodSize.GetValue(tlod);
            }

            if (want == 0)
            {
                QualitySettings.lodBias = oLod;
                // A zero far plane means no camera was found at save time, so there is nothing to
                // put back.
                if (cam != null && oFar > 0) cam.farClipPlane = oFar;
                // An oNear of -1 means the simulation distance was never read, and then it is left
                // untouched.
                if (oNear >= 0) { SimDist.SetExact(oNear, oDist); SimDist.Classic = oClassic; }
                if (tlod != null && oTlod > 0) SetTerrainLod(oTlod);
                RestoreHaze();
                applied = 0;
                Plugin.Log($"Creator view distance: normal again");
                return;
            }

            // Never lowers the lod bias below what the game had, so a user setting above 4 or 10
            // stays in force.
            QualitySettings.lodBias = Mathf.Max(oLod, LodBias(want));
            // The far zone ring is kept at least one beyond the near ring before the extra zones
            // are added: with near 2 and far 2, Far gives 3 + 2 = 5.
            if (oNear >= 0)
            { SimDist.SetExact(oNear, Mathf.Max(oDist, oNear + 1) + ExtraZones(want)); SimDist.Classic = false; }  // the old mode is hard-wired to 4x4

            // TerrainLod is the whole land plate: one mesh of the settled areas under everything
            // within m_terrainSize, always drawn, separate from the LOD groups that blink. Grow
            // it so the coast of other islands keeps its colour.
            if (tlod != null && oTlod > 0) SetTerrainLod(oTlod * TerrainLodMul(want));

            // Set last, so an exception above leaves the level to be set by the catch in Tick.
            applied = want;
            Plugin.Log($"Creator view distance: {Names[want]}  {SimDist.Describe()} lod {QualitySettings.lodBias}" + (tlod != null ? $" terrainlod {tlodSize.GetValue(tlod)}" : ""));
        }

        // Ocean farther than a kilometre is the horizon planes and the cloud layer, and they
        // cannot be made to look like water. The game owns them and will switch them back, so
        // they are switched off again every frame and looked up anew every few seconds.
        static readonly List<Renderer> hazeOff = new List<Renderer>();
        static Renderer[] haze;
        static float hazeT;

        static void Keep()
        {
            var cam = Utils.GetMainCamera();
            // Only raised, never lowered, so a camera that is already set farther keeps its value.
            if (cam != null && cam.farClipPlane < 9000f) cam.farClipPlane = 9000f;
            // The lookup runs at most once every five unscaled seconds, and also straight after a
            // restore has cleared the array.
            if (haze == null || Time.unscaledTime > hazeT)
            {
                hazeT = Time.unscaledTime + 5f;
                var found = new List<Renderer>();
                foreach (var n in new[] { "Distant_fog_planes", "Clouds" })
                {
                    var go = GameObject.Find("_GameMain/_Environment/" + n);
                    if (go != null) found.AddRange(go.GetComponentsInChildren<Renderer>(true));
                }
                haze = found.ToArray();
            }
            foreach (var r in haze)
                if (r != null && r.enabled) { r.enabled = false; if (!hazeOff.Contains(r)) hazeOff.Add(r); }
        }

        static void RestoreHaze()
        {
            foreach (var r in hazeOff) if (r != null) r.enabled = true;
            hazeOff.Clear(); haze = null;
        }

        static Component tlod; static FieldInfo tlodSize;

        static void FindTerrainLod()
        {
            if (tlod != null) return;
            var t = AccessTools.TypeByName("TerrainLod"); if (t == null) return;
            tlodSize = t.GetField("m_terrainSize", BF);
            // A missing field or one of another type disables the terrain plate handling, and
            // every later use tests tlod or oTlod before touching it.
            if (tlodSize == null || tlodSize.FieldType != typeof(float)) { tlodSize = null; return; }
            foreach (var o in Object.FindObjectsOfType(t)) { tlod = o as Component; if (tlod != null) break; }
        }

        // It sizes its mesh once on Awake, so it has to be rebuilt to pick up the new value.
        static void SetTerrainLod(float size)
        {
            if (tlod == null) return;
            tlodSize.SetValue(tlod, size);
            // Toggling the object off and on does not run Awake again, so Awake is called anew
            // after it, with the new size.
            try { tlod.gameObject.SetActive(false); tlod.gameObject.SetActive(true); AccessTools.Method(tlod.GetType(), "Awake")?.Invoke(tlod, null); }
            catch (System.Exception ex) { Plugin.Quiet(ex, "CrView.TerrainLod"); }
        }
    }
}
