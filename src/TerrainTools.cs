/*
 * Applies terrain edits by building TerrainOp settings, tweaking them, and spawning a TerrainOp at
 * a position. The settings are cloned from a prefab's TerrainOp, converted from an older
 * TerrainModifier, or created fresh. Apply registers a hidden template named by a hash of the
 * settings in ObjectDB's hash table, claims ownership of nearby terrain compilers, then spawns the
 * op. Sweep periodically replaces hoe-placed TerrainModifier pieces with equivalent ops.
 * RemoveModifiers and GrassArea work on areas. Reflection handles, the inactive holder object and
 * the template table are cached in static fields and shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using HarmonyLib;

namespace ValheimAnno
{
    public static class TerrainTools
    {
        /// <summary>
        /// Inactive parent that persists across scene loads, created lazily in Register; Apply
        /// relies on Register having created it first.
        /// </summary>
        private static GameObject holder;
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static FieldInfo opsList;
        private static FieldInfo opsByHash;
        private static MethodInfo poke;
        private static MethodInfo allInst;
        /// <summary>
        /// Countdown in seconds until Sweep does its next pass.
        /// </summary>
        private static float sweepT;
        /// <summary>
        /// Running total of swept modifiers, used only to throttle the log line.
        /// </summary>
        private static int bakedTotal;
        private static MethodInfo creation;
        /// <summary>
        /// Each distinct prefab tag is logged once with its full settings.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();

        /// <summary>
        /// Names are tried in order, and the first hit wins. For each name, ObjectDB's private
        /// terrain-op list is searched by object name, then ZNetScene's prefabs; null means no name
        /// matched. A reflection failure is swallowed and the prefab lookup still runs.
        /// </summary>
        public static GameObject Find(params string[] names)
        {
            foreach (var n in names)
            {
                try
                {
                    if (opsList == null) opsList = AccessTools.Field(typeof(ObjectDB), "m_terrainOps");
                    var ops = ObjectDB.instance != null && opsList != null ? opsList.GetValue(ObjectDB.instance) as List<TerrainOp> : null;
                    if (ops != null) foreach (var op in ops)
                            if (op != null && op.gameObject.name == n) return op.gameObject;
                }
                catch (Exception ex) { Plugin.Quiet(ex, "TerrainTools.cs:29"); }
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(n) : null;
                if (prefab != null) return prefab;
            }
            return null;
        }

        /// <summary>
        /// Turns off level, raise, smooth and the height check so only painting remains; a radius
        /// of 0.1 or less keeps the template's paint radius.
        /// </summary>
        public static void PaintOnly(GameObject prefab, Vector3 pos, float radius)
        {
            Op(prefab, pos, Quaternion.identity, s =>
            {
                s.m_level = false; s.m_raise = false; s.m_smooth = false; s.m_paintHeightCheck = false;
                if (radius > 0.1f) s.m_paintRadius = radius;
            });
        }
        public static void PaintOnly(GameObject prefab, Vector3 pos)
        {
            Op(prefab, pos, Quaternion.identity, s =>
            {
                s.m_level = false; s.m_raise = false; s.m_smooth = false; s.m_paintHeightCheck = false;
            });
        }

        /// <summary>
        /// Copies every instance field by reflection, so reference fields such as the paint curve
        /// are shared with the source; a null source yields default settings.
        /// </summary>
        private static TerrainOp.Settings Clone(TerrainOp.Settings s)
        {
            var c = new TerrainOp.Settings();
            if (s != null) foreach (var f in typeof(TerrainOp.Settings).GetFields(All))
                f.SetValue(c, f.GetValue(s));
            return c;
        }

        static string Dump(TerrainOp.Settings s)
        {
            return string.Join(", ", typeof(TerrainOp.Settings).GetFields(All)
                .Select(f => f.Name + "=" + f.GetValue(s)).ToArray());
        }

        /// <summary>
        /// Copies only the listed fields; everything else, including raise and the paint curve,
        /// keeps the Settings constructor's values, and Apply later fills an empty curve and a
        /// non-positive strength.
        /// </summary>
        static TerrainOp.Settings FromModifier(TerrainModifier m)
        {
            return new TerrainOp.Settings
            {
                m_levelOffset = m.m_levelOffset,
                m_level = m.m_level, m_levelRadius = m.m_levelRadius, m_square = m.m_square,
                m_smooth = m.m_smooth, m_smoothRadius = m.m_smoothRadius, m_smoothPower = m.m_smoothPower,
                m_paintCleared = m.m_paintCleared, m_paintHeightCheck = m.m_paintHeightCheck,
                m_paintType = m.m_paintType, m_paintRadius = m.m_paintRadius, m_paintStrength = m.m_paintStrength,
            };
        }

        /// <summary>
        /// Template choice order is a TerrainOp on the prefab, then a TerrainModifier, then blank
        /// settings; a null prefab gives blank settings.
        /// </summary>
        public static void Op(GameObject prefab, Vector3 pos, Quaternion rot,
                              Action<TerrainOp.Settings> tweak)
        {
            TerrainOp t = prefab != null ? prefab.GetComponentInChildren<TerrainOp>(true) : null;
            TerrainModifier old = t == null && prefab != null
                ? prefab.GetComponentInChildren<TerrainModifier>(true) : null;
            var s = t != null ? Clone(t.m_settings)
                  : old != null ? FromModifier(old)
                  : new TerrainOp.Settings();
            // If tweak throws, the settings are still applied with whatever changes it made before
            // failing.
            try { if (tweak != null) tweak(s); }
            catch (Exception ex) { Plugin.Warn("Gelaende-Einstellung: " + ex.Message); }
            // The tag is the prefab name, or "?" for null, plus a suffix when the settings did not
            // come from a TerrainOp.
            string tag = (prefab != null ? prefab.name : "?")
                + (t != null ? "" : old != null ? " (alte Vorlage)" : " (ohne Vorlage)");
            if (logged.Add(tag)) Plugin.Log("[Gelaende] " + tag + " | " + Dump(s));
            Apply(s, pos, rot);
        }

        /// <summary>
        /// Builds a text of every field value separated by '|': curve keys as time:value at 2
        /// decimals, floats at 3 decimals in invariant culture, other values via ToString. The
        /// text's stable hash becomes 8 hex digits. Equal settings map to one name, and floats such
        /// as 2.0004 and 2.0 both print "2.000", so they share a name.
        /// </summary>
        static string Signature(TerrainOp.Settings s)
        {
            var sb = new StringBuilder();
            foreach (var f in typeof(TerrainOp.Settings).GetFields(All))
            {
                object v = f.GetValue(s);
                if (v is AnimationCurve)
                {
                    foreach (var k in ((AnimationCurve)v).keys)
                        sb.Append(k.time.ToString("F2")).Append(':').Append(k.value.ToString("F2")).Append(',');
                }
                else if (v is float)
                    sb.Append(((float)v).ToString("F3", CultureInfo.InvariantCulture));
                else
                    sb.Append(v);
                sb.Append('|');
            }
            return "AnnoTOp_" + ((uint)sb.ToString().GetStableHashCode()).ToString("x8");
        }

        /// <summary>
        /// Returns the signature name after making sure a template exists. The template is created
        /// only once per name, or again after its object was destroyed, and it keeps the first
        /// settings object seen. The hash entry is rewritten on every call.
        /// </summary>
        static string Register(TerrainOp.Settings s)
        {
            if (holder == null)
            {
                holder = new GameObject("AnnoTerrainHolder");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            string name = Signature(s);
            TerrainOp t;
            if (!templates.TryGetValue(name, out t) || t == null)
            {
                var go = new GameObject(name);
                go.transform.SetParent(holder.transform, false);
                t = go.AddComponent<TerrainOp>();
                t.m_settings = s;
                t.m_onPlacedEffect = new EffectList();
                t.m_spawnOnPlaced = null;
                templates[name] = t;
            }
            try
            {
                if (opsByHash == null) opsByHash = AccessTools.Field(typeof(ObjectDB), "m_terrainOpsByHash");
                var byHash = ObjectDB.instance != null && opsByHash != null
                    ? opsByHash.GetValue(ObjectDB.instance) as Dictionary<int, TerrainOp> : null;
                // Keyed by the stable hash of the same name the spawned op object carries, so a
                // lookup by that object's name hash finds this template.
                if (byHash != null) byHash[name.GetStableHashCode()] = t;
            }
            catch (Exception ex) { Plugin.Warn("Gelaende-Vorlage anmelden: " + ex.Message); }
            return name;
        }

        /// <summary>
        /// Mutates the passed settings, defaulting to a flat curve of 1 and a strength of 1.
        /// Registration must come first because it creates holder.
        /// </summary>
        public static void Apply(TerrainOp.Settings settings, Vector3 pos, Quaternion rot)
        {
            if (settings.m_paintCurve == null || settings.m_paintCurve.length == 0)
                settings.m_paintCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            if (settings.m_paintStrength <= 0f) settings.m_paintStrength = 1f;
            string name = Register(settings);
            OwnTerrain(pos, settings.GetRadius());
            // Components added under the inactive holder stay inactive while their settings are
            // assigned. Unparenting with world position kept then activates the op at pos and rot.
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            go.transform.position = pos;
            go.transform.rotation = rot;
            var t = go.AddComponent<TerrainOp>();
            t.m_settings = settings;
            t.m_onPlacedEffect = new EffectList();
            t.m_spawnOnPlaced = null;
            go.transform.SetParent(null, true);
        }

        public static void LevelNoPaint(Vector3 pos, Quaternion rot)
        {
            Op(Find("mud_road_v2", "mud_road"), pos, rot, s =>
            {
                s.m_level = true;
                // A level radius below 1.5 is raised to 2; larger template radii are kept.
                if (s.m_levelRadius < 1.5f) s.m_levelRadius = 2f;
                s.m_paintCleared = false;         // Erdweg-Farbe aus
            });
        }
        public static void Grass(Vector3 pos)
        {
            Op(Find("replant_v2", "replant"), pos, Quaternion.identity, s =>
            {
                s.m_level = false; s.m_raise = false; s.m_smooth = false;
                s.m_paintCleared = true;
                // Reset paint with a 2.5 radius; GrassArea's 1.5 grid spacing makes neighbouring
                // patches overlap.
                s.m_paintType = TerrainModifier.PaintType.Reset;
                s.m_paintRadius = 2.5f;
                s.m_paintStrength = 1f;
                s.m_paintHeightCheck = false;
                if (s.m_paintCurve == null || s.m_paintCurve.length == 0)
                    s.m_paintCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            });
        }

        /// <summary>
        /// Disables paint clearing on every TerrainModifier under the piece, logs each prefab name
        /// once, and calls PokeHeightmaps(false) on each changed modifier.
        /// </summary>
        public static void StripPaint(GameObject go)
        {
            if (go == null) return;
            foreach (var tm in go.GetComponentsInChildren<TerrainModifier>(true))
                if (tm.m_paintCleared)
                {
                    tm.m_paintCleared = false;
                    string nm = Util.PrefabName(go);
                    if (stripped.Add(nm)) Plugin.Log("[Gelaende] Erdfarbe abgeschaltet an Bauteil " + nm);
                    try
                    {
                        if (poke == null) poke = AccessTools.Method(typeof(TerrainModifier), "PokeHeightmaps");
                        if (poke != null) poke.Invoke(tm, new object[] { false });
                    }
                    catch (Exception ex) { Plugin.Quiet(ex, "TerrainTools.cs:211"); }
                }
        }

        /// <summary>
        /// Distance is horizontal, since y is zeroed. A modifier at (3,10,4) from a centre at the
        /// origin is 5 away and is removed when radius is at least 5. Only names starting with an
        /// opNames prefix qualify. Networked objects are claimed and destroyed through ZNetScene,
        /// other objects locally. On an exception, the count so far is returned.
        /// </summary>
        public static int RemoveModifiers(Vector3 center, float radius)
        {
            int n = 0;
            try
            {
                if (allInst == null)
                    allInst = AccessTools.Method(typeof(TerrainModifier), "GetAllInstances", null, null);
                var all = allInst != null ? allInst.Invoke(null, null) as System.Collections.IEnumerable : null;
                if (all == null) return 0;
                // Iterates a copied array so destroying modifiers does not enumerate the live
                // collection.
                foreach (var o in System.Linq.Enumerable.ToArray(all.Cast<object>()))
                {
                    var tm = o as TerrainModifier;
                    if (tm == null) continue;
                    var d = tm.transform.position - center; d.y = 0f;
                    if (d.magnitude > radius) continue;
                    string nm = Util.PrefabName(tm.gameObject).ToLowerInvariant();
                    bool ours = System.Linq.Enumerable.Any(opNames, p => nm.StartsWith(p));
                    if (!ours) continue;
                    var zgo = tm.GetComponent<ZNetView>();
                    if (zgo != null && zgo.IsValid()) { zgo.ClaimOwnership(); ZNetScene.instance.Destroy(tm.gameObject); }
                    else UnityEngine.Object.Destroy(tm.gameObject);
                    n++;
                }
            }
            catch (Exception ex) { Plugin.Warn("Alte Bodenobjekte: " + ex.Message); }
            if (n > 0) Plugin.Log("[Gelaende] " + n + " alte Bodenobjekte entfernt");
            return n;
        }

        static bool IsHoe(GameObject go)
        {
            string nm = Util.PrefabName(go).ToLowerInvariant();
            return (nm.StartsWith("mud_road") || nm.StartsWith("replant")) && go.GetComponent<Piece>() != null;
        }

        /// <summary>
        /// Runs once per second of accumulated dt, or after 10 seconds following a failure. Each
        /// pass takes up to 150 hoe modifiers, oldest first by creation time (0 when unavailable).
        /// It skips those without a valid ZNetView or a heightmap, and replaces each remaining one
        /// with an op built from its settings.
        /// </summary>
        public static void Sweep(float dt)
        {
            sweepT -= dt;
            if (sweepT > 0f || ZNetScene.instance == null) return;
            sweepT = 1f;
            try
            {
                if (allInst == null)
                    allInst = AccessTools.Method(typeof(TerrainModifier), "GetAllInstances", null, null);
                if (creation == null)
                    creation = AccessTools.Method(typeof(TerrainModifier), "GetCreationTime", null, null);
                var all = allInst != null ? allInst.Invoke(null, null) as System.Collections.IEnumerable : null;
                if (all == null) return;
                var batch = all.Cast<object>().OfType<TerrainModifier>()
                    .Where(tm => tm != null && IsHoe(tm.gameObject))
                    .OrderBy(tm =>
                    {
                        try { return creation != null ? (long)creation.Invoke(tm, null) : 0L; }
                        catch (Exception ex) { Plugin.Quiet(ex, "TerrainTools.cs:273"); return 0L; }
                    })
                    .Take(150).ToList();
                int n = 0;
                foreach (var tm in batch)
                {
                    var zg = tm.GetComponent<ZNetView>();
                    if (zg == null || !zg.IsValid() || Heightmap.FindHeightmap(tm.transform.position) == null) continue;
                    var s = FromModifier(tm);
                    var pos = tm.transform.position;
                    var rot = tm.transform.rotation;
                    zg.ClaimOwnership();
                    ZNetScene.instance.Destroy(tm.gameObject);
                    Apply(s, pos, rot);
                    n++;
                }
                if (n > 0)
                {
                    bakedTotal += n;
                    // Logs when the total crosses a multiple of 600 in this batch, or when the
                    // batch was short. From 590, n=150 gives 740 % 600 = 140 < 150, so it logs;
                    // from 150 to 300 it stays silent.
                    if (bakedTotal % 600 < n || n < 150)
                        Plugin.Log("[Gelaende] " + bakedTotal + " alte Bodenobjekte eingebrannt");
                }
            }
            catch (Exception ex)
            {
                Plugin.Warn("Einbrennen: " + ex.Message);
                sweepT = 10f;
            }
        }

        /// <summary>
        /// The rectangle x0..x1 by z0..z1 is local to center and rot. With removeOld, modifiers are
        /// cleared within half the diagonal plus 1 of its middle: 3 by 4 gives a diagonal of 5 and
        /// a radius of 3.5.
        /// </summary>
        public static void GrassArea(float x0, float x1, float z0, float z1, Quaternion rot, Vector3 center, bool removeOld = false)
        {
            var mid = center + rot * new Vector3((x0 + x1) / 2f, 0f, (z0 + z1) / 2f);
            if (removeOld)
                RemoveModifiers(mid, 0.5f * Mathf.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0)) + 1f);
            // The 0.01 tolerance keeps the far edge when the span is a multiple of 1.5: 0..3
            // yields 0, 1.5 and 3.
            for (float x = x0; x <= x1 + 0.01f; x += 1.5f)
                for (float z = z0; z <= z1 + 0.01f; z += 1.5f)
                {
                    var p = center + rot * new Vector3(x, 0f, z);
                    p.y = Util.Ground(p);
                    Grass(p);
                }
        }

        /// <summary>
        /// Lowercase name prefixes that RemoveModifiers treats as removable ground modifiers.
        /// </summary>
        static readonly string[] opNames = {
            "mud_road","path","paved_road","replant","cultivate","raise","digg","level"
        };

        /// <summary>
        /// One hidden template op per settings signature.
        /// </summary>
        static readonly Dictionary<string, TerrainOp> templates = new Dictionary<string, TerrainOp>();
        /// <summary>
        /// Reused buffer, cleared on each OwnTerrain call.
        /// </summary>
        static readonly List<Heightmap> tmpMaps = new List<Heightmap>();
        static readonly HashSet<string> stripped = new HashSet<string>();

        /// <summary>
        /// Claims every valid, not-yet-owned compiler ZNetView for heightmaps within the op's
        /// radius, at least 0.5, before Apply spawns the op.
        /// </summary>
        static void OwnTerrain(Vector3 pos, float radius)
        {
            try
            {
                tmpMaps.Clear();
                Heightmap.FindHeightmap(pos, Mathf.Max(0.5f, radius), tmpMaps);
                foreach (var h in tmpMaps)
                {
                    var comp = h.GetAndCreateTerrainCompiler();
                    var zg = comp != null ? comp.GetComponent<ZNetView>() : null;
                    if (zg == null || !zg.IsValid()) continue;
                    if (!zg.IsOwner()) zg.ClaimOwnership();
                }
            }
            catch (Exception ex) { Plugin.Warn("Gelaende-Besitz: " + ex.Message); }
        }
    }
}
