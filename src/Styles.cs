using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    // A renovation swaps a building's pieces one by one, with a short pause
    // between them and a soft puff plus the place sound on every third, so
    // the house changes piece by piece while you watch it.
    // Every rule maps a source prefab to one or more target prefabs for an
    // era; the most specific rule for the era wins.
    public static class Styles
    {
        private class Target
        {
            public string Prefab;
            public Vector3 Off;
            public Quaternion Rot = Quaternion.identity;
        }
        private class Rule
        {
            public string Src;
            public int Age;
            public bool Ground, Low;
            public List<Target> To = new List<Target>();
        }
        private class Orig
        {
            public string Name;
            public Vector3 Pos;
            public Quaternion Rot;
            public int Annex;
            public readonly List<ZNetView> Now = new List<ZNetView>();
        }

        public const string OrigKey = "anno_orig";    // original prefab of this piece (so we can revert)
        public const string OPosKey = "anno_opos";    // pose before it was swapped
        public const string ORotKey = "anno_orot";
        public const string StyleKey = "anno_style";  // style era of THIS group

        static readonly List<Rule> rules = new List<Rule>();
        static readonly HashSet<int> busy = new HashSet<int>();

        static Rule Add(string src, int age, bool ground, bool low)
        {
            var r = new Rule { Src = src, Age = age, Ground = ground, Low = low };
            rules.Add(r); return r;
        }
        static void R(string src, int age, string to, bool ground = false, float dy = 0)
        { Add(src, age, ground, false).To.Add(new Target { Prefab = to, Off = new Vector3(0, dy, 0) }); }
        static void L(string src, int age, string to, float dy = 0)
        { Add(src, age, false, true).To.Add(new Target { Prefab = to, Off = new Vector3(0, dy, 0) }); }
        // one source becomes several targets, stacked at the given heights
        static void Rn(string src, int age, string to, params float[] ys)
        { var r = Add(src, age, false, false); foreach (var y in ys) r.To.Add(new Target { Prefab = to, Off = new Vector3(0, y, 0) }); }
        static void Ln(string src, int age, string to, params float[] ys)
        { var r = Add(src, age, false, true); foreach (var y in ys) r.To.Add(new Target { Prefab = to, Off = new Vector3(0, y, 0) }); }
        static void Rr(string src, int age, string to, Vector3 euler)
        { Add(src, age, false, false).To.Add(new Target { Prefab = to, Rot = Quaternion.Euler(euler) }); }

        static readonly string[] RoofSuffix = { "", "_45", "_67", "_icorner", "_icorner_45", "_icorner_67",
                                                    "_ocorner", "_ocorner_45", "_ocorner_67", "_top", "_top_45", "_top_67" };

        static string[] Poles = { "wood_pole2", "wood_pole_log" };

        static Styles()
        {
            // era 1: log poles, log beams and log walls
            R("wood_pole2", 1, "wood_pole_log");
            // Rotated 90 degrees about Z so the vertical log pole lies horizontal like a beam.
            Rr("wood_beam", 1, "wood_pole_log", new Vector3(0, 0, 90)); // a log pole laid on its side
            R("wood_beam_26",  1, "wood_log_26");
            R("wood_beam_45",  1, "wood_log_45");
            R("wood_beam_67",  1, "wood_log_67");
            // Four log rows at quarter steps replace one wall.
            Rn("woodwall",      1, "wood_wall_log", -0.75f, -0.25f, 0.25f, 0.75f);
            Rn("wood_wall_half", 1, "wood_wall_log", -0.25f, 0.25f);
            // era 2: iron-bound beams and poles, stone foundations, iron torches
            R("wood_beam", 2, "woodiron_beam");
            R("wood_beam_26", 2, "woodiron_beam_26");
            R("wood_beam_45", 2, "woodiron_beam_45");
            R("wood_beam_67", 2, "woodiron_beam_67");
            foreach (var p in Poles)
                R(p, 2, "woodiron_pole");
            Ln("woodwall", 2, "stone_wall_2x1", -0.5f, 0.5f);
            L("wood_wall_half", 2, "stone_wall_2x1");
            R("wood_floor",  2, "stone_floor_2x2", true, -0.45f);
            R("wood_stair",  2, "stone_stair", true, 0f);
            R("piece_groundtorch_wood", 2, "piece_groundtorch");
            // era 3: stone walls, crystal windows and stone pillars
            Rn("woodwall", 3, "stone_wall_2x1", -0.5f, 0.5f);
            R("wood_wall_half", 3, "stone_wall_2x1");
            R("wood_window", 3, "crystal_wall_1x1");
            foreach (var p in Poles)
                L(p, 3, "stone_pillar");
            // era 4: dark shingle roofs, darkwood poles and beams
            foreach (var s in RoofSuffix)
                R("wood_roof" + s, 4, "darkwood_roof" + s);
            foreach (var p in Poles)
                R(p, 4, "darkwood_pole");
            R("wood_beam", 4, "darkwood_beam");
            R("wood_beam_26", 4, "darkwood_beam_26");
            R("wood_beam_45", 4, "darkwood_beam_45");
            R("wood_beam_67", 4, "darkwood_beam_67");
            // era 5: black marble walls and floors, mist torches
            R("woodwall",      5, "blackmarble_tile_wall_2x2");
            R("wood_wall_half", 5, "blackmarble_2x1x1");
            R("stone_wall_2x1", 5, "blackmarble_2x1x1");
            R("wood_floor", 5, "blackmarble_floor", true, -0.45f);
            R("wood_stair", 5, "blackmarble_stair", true, 0f);
            R("piece_groundtorch_wood", 5, "piece_groundtorch_mist");
            R("piece_groundtorch", 5, "piece_groundtorch_mist");
            // era 6: grausten and ashwood
            L("woodwall", 6, "Piece_grausten_wall_2x2");
            R("woodwall", 6, "ashwood_wall_2x2");
            R("wood_wall_half", 6, "ashwood_halfwall_1x2");
            R("wood_window", 6, "ashwood_wall_arch");
            R("wood_roof_45", 6, "piece_grausten_roof_45");
            R("wood_wall_roof", 6, "ashwood_wall_roof_26");
            R("wood_wall_roof_45", 6, "ashwood_wall_roof_45");
            R("wood_wall_roof_67_a", 6, "ashwood_wall_roof_67_a");
            foreach (var p in Poles)
            {
                L(p, 6, "Piece_grausten_pillarbase_tapered");
                R(p, 6, "ashwood_pole_2m");
            }
            R("wood_beam", 6, "ashwood_beam_2m");
            R("wood_floor", 6, "Piece_grausten_floor_2x2", true, -0.25f);
            R("wood_stair", 6, "piece_grausten_stonestair", true, 0f);
            R("piece_groundtorch_wood", 6, "piece_Lavalantern");
            R("piece_groundtorch", 6, "piece_Lavalantern");
        }

        // material cost of an era, scaled by mult
        public static Dictionary<string, int> Material(int age, int mult)
        {
            var d = new Dictionary<string, int>();
            // Example with mult 2 for era 4: RoundLog 16, Tar 6, no Stone since Stone stops below
            // era 5.
            if (age >= 1 && age < 6) d["RoundLog"] = 8 * mult;
            if (age >= 2 && age < 5) d["Stone"] = 8 * mult;
            if (age >= 4) d["Tar"] = 3 * mult;
            if (age == 5) d["BlackMarble"] = 8 * mult;
            if (age >= 6) { d["Blackwood"] = 8 * mult; d["Grausten"] = 6 * mult; }
            return d;
        }
        /// <summary>
        /// Sums two cost tables without changing either; keys from both appear.
        /// </summary>
        public static Dictionary<string, int> Plus(Dictionary<string, int> a, Dictionary<string, int> b)
        {
            var r = new Dictionary<string, int>(a);
            foreach (var kv in b)
            { int v; r.TryGetValue(kv.Key, out v); r[kv.Key] = v + kv.Value; }
            return r;
        }

        public static string Describe(int age)
        {
            // Eras above 6 read as 6; 0 and negatives give null.
            switch (Mathf.Clamp(age, 0, 6))
            {
                case 1: return "core wood beams and log walls";
                case 2: return "stone foundations, iron-bound beams and iron torches";
                case 3: return "stone walls, crystal windows and stone pillars";
                case 4: return "dark shingle roofs and darkwood beams";
                case 5: return "black marble walls and floors, blue mist torches";
                case 6: return "grausten and ashwood, grausten roofs and lava lanterns";
                default: return null;
            }
        }

        // the style era stored on the building's ZDO
        public static int Of(AnnoBuilding b)
        {
            // Missing or invalid buildings count as era 0.
            if (b == null || !b.Valid) return 0;
            return b.NV.GetZDO().GetInt(StyleKey, 0);
        }
        public static bool Busy(AnnoBuilding b) { return b != null && busy.Contains(b.Group); }
        // the most specific matching rule: era dominates, then ground, then low
        static Rule Resolve(string src, int age, bool ground, bool low)
        {
            Rule best = null; int bestW = -1;
            foreach (var r in rules)
            {
                // Rules of any earlier era also match, so a piece with no rule for the chosen era
                // takes the latest one below it.
                if (r.Src != src || r.Age > age) continue;
                if (r.Ground && !ground) continue;
                if (r.Low && !low) continue;
                // Weight of a rule: era times 4 plus 2 for ground plus 1 for low, so a higher era
                // always beats any ground or low bonus. Era 2 ground scores 10 and era 3 plain
                // scores 12.
                int w = r.Age * 4 + (r.Ground ? 2 : 0) + (r.Low ? 1 : 0);
                // Ties keep the rule seen first, so among equal weights declaration order in the
                // static constructor decides.
                if (w <= bestW) continue;
                // only rules whose target prefabs all exist, so a wrong
                // name can never destroy the original piece
                if (r.To.Any(t => ZNetScene.instance.GetPrefab(t.Prefab) == null)) continue;
                best = r; bestW = w;
            }
            return best;
        }

        // offset of a prefab's center from its pivot: snap point bounds,
        // else mesh bounds
        static Vector3 Center(string prefab)
        {
            var m = PieceInfo.Get(prefab);
            // Snap point bounds win over the mesh because they define how pieces join.
            if (m.Snaps.Count > 0) return (m.SMin + m.SMax) * 0.5f;
            if (m.HasMesh) return m.Mesh.center;
            return Vector3.zero;
        }

        // swaps the group's pieces to the given era, bottom up
        public static IEnumerator Renovate(AnnoBuilding b, int age, bool annexOnly = false)
        {
            // Negative eras are rejected; era 0 resolves no rule, so every swapped piece returns
            // to its original.
            if (b == null || !b.Valid || age < 0) yield break;
            // Only one renovation per group at a time; a second call while busy returns at once.
            if (busy.Contains(b.Group)) yield break;
            int grp = b.Group;
            busy.Add(grp);
            int swapped = 0;
            try
            {
                Vector3 center; float yaw;
                HouseGen.CenterOf(b, out center, out yaw);

                var byChange = new Dictionary<string, Orig>();
                int anonId = 0;
                // pieces already swapped are grouped by their original
                // prefab and pose, so several targets revert as one piece
                foreach (var v in HouseGen.GroupViews(b.gameObject, grp, 60f))
                {
                    if (v == null || !v.IsValid()) continue;
                    var zv = v.GetZDO();
                    // Building cores (anno_bld set) are never swapped.
                    if (zv.GetInt("anno_bld", 0) != 0) continue;
                    string prefab = Util.PrefabName(v.gameObject);
                    string orig = zv.GetString(OrigKey, "");
                    Orig o;
                    if (orig.Length > 0)
                    {
                        var opos = zv.GetVec3(OPosKey, v.transform.position);
                        // Key rounds the original position to 5 cm steps, so targets stacked from
                        // one source land in one group despite float drift.
                        string key = orig + "|" + Mathf.RoundToInt(opos.x * 20) + "," + Mathf.RoundToInt(opos.y * 20) + "," + Mathf.RoundToInt(opos.z * 20);
                        if (!byChange.TryGetValue(key, out o))
                            byChange[key] = o = new Orig { Name = orig, Pos = opos,
                                Rot = zv.GetQuaternion(ORotKey, v.transform.rotation), Annex = zv.GetInt("anno_ax", 0) };
                    }
                    else
                        // pieces never swapped get a unique key each
                        byChange["#" + (anonId++)] = o = new Orig { Name = prefab,
                            Pos = v.transform.position, Rot = v.transform.rotation, Annex = zv.GetInt("anno_ax", 0) };
                    o.Now.Add(v);
                }

                foreach (var o in byChange.Values.OrderBy(x => x.Pos.y))
                {
                    if (b == null || !b.Valid) break;
                    if (o.Now.Any(v => v == null || !v.IsValid())) continue;
                    if (annexOnly && o.Annex <= 0) continue;
                    // Ground row means less than 0.7 above terrain or less than 0.5 above the
                    // building center.
                    bool groundRow = o.Pos.y - Util.Ground(o.Pos) < 0.7f || o.Pos.y - center.y < 0.5f;
                    // Low means less than 1.6 above the building center, which selects the Low
                    // rules such as stone pillars or grausten walls.
                    bool low = o.Pos.y - center.y < 1.6f;
                    var r = Resolve(o.Name, age, groundRow, low);
                    if (r == null)
                    {
                        // Skip when nothing would change: a single piece already of its original
                        // prefab, or an original prefab that no longer exists.
                        if (o.Now.Count == 1 && Util.PrefabName(o.Now[0].gameObject) == o.Name ||
                            ZNetScene.instance.GetPrefab(o.Name) == null) continue;
                        // no rule for this era: the piece goes back to its original
                        r = new Rule { Src = o.Name, Age = 0 };
                        r.To.Add(new Target { Prefab = o.Name });
                    }
                    var now = o.Now.Select(v => Util.PrefabName(v.gameObject)).OrderBy(x => x).ToArray();
                    var want = r.To.Select(t => t.Prefab).OrderBy(x => x).ToArray();
                    // Same multiset of prefab names means the piece already wears this era;
                    // comparing sorted arrays ignores order.
                    if (now.SequenceEqual(want)) continue;

                    // World position of the source's center, taken from the original pose rather
                    // than the current pieces.
                    Vector3 oc = o.Pos + o.Rot * Center(o.Name);
                    foreach (var t in r.To)
                    {
                        var pre = ZNetScene.instance.GetPrefab(t.Prefab);
                        var rq = o.Rot * t.Rot;
                        // the target piece's own center sits where the source's was
                        var at = oc + o.Rot * t.Off - rq * Center(t.Prefab);
                        var go = UnityEngine.Object.Instantiate(pre, at, rq);
                        var zv = go.GetComponent<ZNetView>();
                        if (zv != null && zv.IsValid())
                        {
                            var zd = zv.GetZDO();
                            zd.Set("anno_grp", grp);
                            Col.Stamp(zd);
                            if (o.Annex > 0) zd.Set("anno_ax", o.Annex);
                            // Each new piece keeps the original prefab and pose, so a later
                            // renovation or revert starts from the true source, not from this
                            // target.
                            zd.Set(OrigKey, o.Name);
                            zd.Set(OPosKey, o.Pos);
                            zd.Set(ORotKey, o.Rot);
                        }
                        TerrainTools.StripPaint(go);
                        RenderTweaks.Fresh(go);
                        // Counts swapped sources, not targets, so every target of a source on the
                        // third count gets the effect.
                        if (swapped % 3 == 0) // every third: a soft puff + the sound
                        {
                            var pc = go.GetComponent<Piece>();
                            if (pc != null)
                            {
                                try { pc.m_placeEffect.Create(at, rq); } catch (Exception e) { Plugin.Quiet(e, "Styles.cs:252"); }
                            }
                        }
                    }
                    // Originals go only after all targets were placed.
                    foreach (var v in o.Now)
                    {
                        v.ClaimOwnership();
                        ZNetScene.instance.Destroy(v.gameObject);
                    }
                    swapped++;
                    // Pauses 0.06 s after every second swap; with instant build it yields one
                    // frame every 20 swaps instead.
                    if (!DevTools.InstantBuild && swapped % 2 == 0)
                        yield return new WaitForSeconds(0.06f);
                    else if (swapped % 20 == 0)
                        yield return null; // one frame free now and then
                }
                // the whole group wears the new look; an annex-only
                // renovation leaves the group's style as it is
                if (b != null && b.Valid && !annexOnly) SetStyle(b, age);
                Plugin.Log($"[Renovierung] {(b != null && b.Valid ? b.Def.Name : "?")} -> {Ages.Name(age)}: {swapped} Teile getauscht");
            }
            finally
            {
                // always release the group and save what has changed, even
                // when the renovation stops early
                busy.Remove(grp);
                // Saving only when something changed, even if the loop stopped partway.
                if (swapped > 0) Plans.SaveSoon(grp);
            }
        }

        // stores the era on every building of the group
        static void SetStyle(AnnoBuilding b, int age)
        {
            // Group 0 means ungrouped, so only the building itself gets the era then.
            var parts = AnnoBuilding.All.Where(x =>
                x != null && x.Valid && (x == b || (b.Group != 0 && x.Group == b.Group))).ToList();
            foreach (var x in parts) { x.NV.ClaimOwnership(); x.NV.GetZDO().Set(StyleKey, age); }
        }
    }
}
