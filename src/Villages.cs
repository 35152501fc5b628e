/*
 * Builds and grows procedural villages for settlement sites, in three stages. PlanOf derives a
 * seeded Plan per site: a plaza, main and side roads, and rectangular plots beside them. Think
 * then assigns a role and a target level to each plot in the site's parallel lists (PlotRole,
 * PlotWant). Tick compares those targets with the built levels (PlotLv) and, when they differ,
 * starts the Run coroutine, which clears the ground, builds or rebuilds plots through BuildPlot,
 * and paints roads and plaza. Plot index 0 is always the hall, and Ensure must pad the per-plot
 * and per-road lists before anything indexes them. Static dictionaries cache plans, characters and
 * running builds by site Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// Doerfer mit Dorfplan:
    /// 1) Plan   - deterministisch aus Siedlungsdaten: Platz, Hauptstrasse,
    ///             Nebenstrassen, Bauplaetze mit Ausrichtung zur naechsten
    ///             Strasse, wasserfrei, auf freiem Boden
    /// 2) Aufbau - Haeuser aus Bauplaenen, Platz und Strassen als Wegmaterial
    /// 3) Entwicklung - Stufen 1-3 je Bauplatz, beim Ausbau abgerissen und
    ///             groesser neu gebaut, Ausbaustufe gepflasterte Hauptstrassen
    /// </summary>
    public static class Villages
    {
        /// <summary>
        /// Style codes index StyleNames; 0 means no style has been rolled yet, and PlanOf rolls one
        /// of 1-4 the first time it sees it.
        /// </summary>
        public const int StStar = 1; public const int StGrid = 2;
        public const int StStreet = 3; public const int StCross = 4;
        public static readonly string[] StyleNames =
            { "Village", "Star village", "Grid town", "Street village", "Crossroads village" };
        /// <summary>
        /// Look codes for the surroundings; 0 means not chosen yet, and Run picks one before the
        /// first clearing.
        /// </summary>
        public const int LookForest = 1; public const int LookClearing = 2;
        /// <summary>
        /// Tick compares this with the stored PlanV of a site already built under VillageV 2 and
        /// resets any village laid out under a different plan version.
        /// </summary>
        public const int PlanVersion = 3;

        // Hauptstrassen 4,4 m breit, Nebenstrassen 3 m.
        const float Gap = 1f;
        /// <summary>
        /// Half widths are measured from the centreline: Fits keeps plot sample points at least
        /// Half + 0.35 m from every road, and PaintRoad paints two offset strips once Half reaches
        /// 2 m.
        /// </summary>
        const float MainHalf = 2.2f;
        const float LaneHalf = 1.5f;

        // ----------------------------------------------------------- Plan

        public class Road
        {
            /// <summary>
            /// Polyline points in plan-local metres; Acc holds the running arc length to each point
            /// and is only valid after Finish.
            /// </summary>
            public readonly List<Vector2> P = new List<Vector2>();
            public readonly List<float> Acc = new List<float>();
            /// <summary>
            /// Root is the arc position where this road joins its parent, or else the point nearest
            /// the village centre; ParentT is the matching position on the parent road.
            /// </summary>
            public float Half, Len, Root, ParentT;
            public int Level; // 0 Hauptstrasse, 1 Nebenstrasse
            /// <summary>
            /// Index of an earlier road this one branches from, or -1; set by Junctions.
            /// </summary>
            public int Parent = -1;
            /// <summary>
            /// Must run after P changes, because At and Project read Acc. Points (0,0),(3,4),(6,8)
            /// give Acc 0,5,10 and Len 10.
            /// </summary>
            public void Finish()
            {
                Acc.Clear(); Acc.Add(0f);
                var d = 0f;
                for (var i = 1; i < P.Count; i++) { d += Vector2.Distance(P[i - 1], P[i]); Acc.Add(d); }
                Len = d;
            }
            /// <summary>
            /// Maps an arc length to a point by finding the first segment whose end distance
            /// reaches t and interpolating along it; tan is that segment's direction. With the
            /// points above, t = 7 falls in segment 1 at (7-5)/5 = 0.4, giving (4.2,5.6). A road
            /// with a single point returns P[0] and a tangent of +x.
            /// </summary>
            public Vector2 At(float t, out Vector2 tan)
            {
                t = Mathf.Clamp(t, 0f, Len);
                for (var i = 0; i < P.Count - 1; i++)
                    if (t <= Acc[i + 1] || i == P.Count - 2)
                    {
                        // The lower bound keeps duplicate points, which make zero-length segments,
                        // from dividing by zero.
                        var span = Mathf.Max(1e-4f, Acc[i + 1] - Acc[i]);
                        tan = (P[i + 1] - P[i]).normalized;
                        return Vector2.Lerp(P[i], P[i + 1], Mathf.Clamp01((t - Acc[i]) / span));
                    }
                tan = Vector2.right;
                return P[0];
            }
            /// <summary>
            /// Shortest distance in metres (not squared) from q to any segment; a road with fewer
            /// than two points yields float.MaxValue.
            /// </summary>
            public float Dist(Vector2 q)
            {
                var best = float.MaxValue;
                for (var i = 0; i < P.Count - 1; i++) best = Mathf.Min(best, SegDist2(q, P[i], P[i + 1]));
                return best;
            }
            /// <summary>
            /// Inverse of At: returns the arc length of the point on the road nearest to q,
            /// comparing squared distances per segment and keeping the best.
            /// </summary>
            public float Project(Vector2 q)
            {
                var best = float.MaxValue; var bt = 0f;
                for (var i = 0; i < P.Count - 1; i++)
                {
                    var d = P[i + 1] - P[i];
                    var f = Mathf.Clamp01(Vector2.Dot(q - P[i], d) / Mathf.Max(1e-4f, d.sqrMagnitude));
                    var dd = (P[i] + d * f - q).sqrMagnitude;
                    if (dd < best) { best = dd; bt = Acc[i] + f * d.magnitude; }
                }
                return bt;
            }
        }

        /// <summary>
        /// Rectangular building lot. F is the midpoint of its road-side edge; N is the unit normal
        /// pointing from the road into the lot, and the depth D runs along it. W is the width along
        /// the road, and T is the arc position of the lot centre on its road. A Center plot is
        /// instead a square of side W around the plan origin.
        /// </summary>
        public class Plot
        {
            public Vector2 F, N; // Front (Richtung zur Strasse)
            public float W, D, T;
            public bool Big, Hall, Center;
            /// <summary>
            /// Index into Plan.Roads; stays -1 for the centred hall of a star village.
            /// </summary>
            public int Road = -1;
            /// <summary>
            /// During Make, -2 temporarily marks a plot that directly follows another on the same
            /// side; the final pass replaces it with the neighbour's index or -1.
            /// </summary>
            public int Left = -1; // Nachbarparzelle zur Linken beim Hof-Zaun
            /// <summary>
            /// Axis along the road, N turned a quarter turn clockwise; N = (0,1) gives A = (1,0).
            /// </summary>
            public Vector2 A => new Vector2(N.y, -N.x);
        }

        /// <summary>
        /// Layout in 2D plan coordinates whose x and y map to world x and z, rotated by Q about
        /// Center; everything in Roads and Plots uses these local metres.
        /// </summary>
        public class Plan
        {
            public int Style;
            public float RotDeg, PlazaR;
            /// <summary>
            /// Plot width (house spacing) used by Make, adjusted per style from Char.S.
            /// </summary>
            public float S;
            public Vector2 Plaza;
            public readonly List<Road> Roads = new List<Road>();
            public readonly List<Plot> Plots = new List<Plot>();
            public Vector3 Center;
            public Quaternion Q;

            /// <summary>
            /// Local to world at Center's height. With Center (100,30,200) and no rotation, (5,-2)
            /// becomes (105,30,198).
            /// </summary>
            public Vector3 W(Vector2 l) => Center + Q * new Vector3(l.x, 0f, l.y);
            public Vector3 Dir(Vector2 d) => Q * new Vector3(d.x, 0f, d.y);
            /// <summary>
            /// Inverse of W; the height is dropped.
            /// </summary>
            public Vector2 Local(Vector3 w)
            {
                var v = Quaternion.Inverse(Q) * (w - Center);
                return new Vector2(v.x, v.z);
            }
            /// <summary>
            /// Farthest plot corner or road point from the origin, set at the end of Make; Run and
            /// ClearLook derive their demolish and clearing radii from it.
            /// </summary>
            public float Radius;
        }

        /// <summary>
        /// The road index equals creation order, so the first road made for a style is road 0,
        /// which Make and Junctions treat as the root.
        /// </summary>
        static Road NewRoad(Plan p, float half, int level, params Vector2[] pts)
        {
            var r = new Road { Half = half, Level = level };
            r.P.AddRange(pts); r.Finish(); p.Roads.Add(r);
            return r;
        }
        /// <summary>
        /// Counter-clockwise rotation in the x-y plane by degrees; (1,0) turned by 90 gives (0,1).
        /// </summary>
        static Vector2 Rot2(Vector2 v, float deg)
        {
            var r = deg * Mathf.Deg2Rad; float c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }
        static Vector2 Perp(Vector2 t) => new Vector2(-t.y, t.x); // Links

        /// <summary>Siedlungscharakter, deterministisch aus der Saat.</summary>
        public class Char
        {
            /// <summary>Hoefeabstand</summary>
            public float S;
            /// <summary>Wahrscheinlichkeit fuer Hofzaeune am Haus</summary>
            public float Fence;
            /// <summary>Wahrscheinlichkeit fuer eine Grossparzelle (Stallhof)</summary>
            public float BigP;
            /// <summary>Hauptstrasse: Kurvenausschlag</summary>
            public float Bend;
            /// <summary>Ringstrasse im Sterndorf</summary>
            public bool Ring;
            /// <summary>Hauspalette je Stufe</summary>
            public string[] Pal1, Pal2, Pal3;
            /// <summary>
            /// Sondergebaeude dieser Siedlung (Prefab->vorgesehene Stufe).
            /// </summary>
            public List<KeyValuePair<string, int>> Specials;
        }
        /// <summary>
        /// Fallback house pools: Candidates appends the stems missing from a village's palette, T1
        /// for level 1 and T2 from level 2.
        /// </summary>
        static readonly string[] T1 = { "anno_th1_thatched", "anno_th1_aframe", "anno_th1_woodshed", "anno_th1_bee", "anno_th1_stilt" };
        static readonly string[] T2 = { "anno_ka2_cabin", "anno_ka2_timber", "anno_ka2_farm" };
        /// <summary>
        /// Cache by site Id; Forget removes entries so the next call rebuilds them.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, Char> chars = new System.Collections.Generic.Dictionary<int, Char>();

        /// <summary>Anzeigenamen der Sondergebaeude.</summary>
        static readonly System.Collections.Generic.Dictionary<string, string> SpecialNames =
            new System.Collections.Generic.Dictionary<string, string>
        {
            ["anno_sk1_circle"] = "Skald's Circle",   ["anno_sk1_hall"] = "Saga Hall",
            ["anno_wh1_store"] = "Storehouse",          ["anno_wh1_barn"] = "Barn",
            ["anno_sc1_lookout"] = "Lookout Tower",   ["anno_ba1_longhouse"] = "Warriors' Longhouse",
            ["anno_ba1_palisade"] = "Palisade Fort",
            ["anno_me2_hall"] = "Mead Hall",          ["anno_mi2_granary"] = "Granary",
            ["anno_mi2_miller"] = "Mill",             ["anno_qu2_mason"] = "Mason's Yard",
            ["anno_lj1_yard"] = "Timber Yard",        ["anno_bk2_house"] = "Bakery",
            ["anno_ja3_manor"] = "Jarl's Manor",      ["anno_ja3_palisade"] = "Jarl's Stronghold",
        };
        /// <summary>Upgrade within a slot: which prefab a building becomes at a higher level.</summary>
        static readonly System.Collections.Generic.Dictionary<string, string> SpecialUp =
            new System.Collections.Generic.Dictionary<string, string>
        {
            ["anno_sk1_circle"] = "anno_sk1_hall", ["anno_wh1_store"] = "anno_wh1_barn",
            ["anno_ba1_longhouse"] = "anno_ba1_palisade",
        };
        /// <summary>
        /// Returns the cached character, or builds one from a Random seeded by the site seed, so
        /// equal seeds give equal villages. The order of the rnd calls below decides every value,
        /// so inserting or reordering a call changes all existing villages.
        /// </summary>
        public static Char CharOf(SiteData s)
        {
            if (chars.TryGetValue(s.Id, out var hit)) return hit;
            var rnd = new System.Random(s.Seed ^ 15386);
            var c = new Char();
            // Culture: rustic, Viking, Jarl - each with its own buildings.
            c.Pal1 = T1.OrderBy(_ => rnd.Next()).Take(3).ToArray();
            c.Pal2 = T2.OrderBy(_ => rnd.Next()).Take(rnd.NextDouble() < 0.5 ? 2 : 3).ToArray();
            // Level 3 reuses the level-2 palette and adds the manor, plus the longhouse for
            // builder sites.
            c.Pal3 = c.Pal2.Concat(new[] { "anno_ja3_manor" }).Concat(s.Personality == Sites.PBuilder
                ? new[] { "anno_ka2_longhouse" } : new string[0]).ToArray();
            // Base plot width between 13 and 16 m.
            c.S = 13f + (float)rnd.NextDouble() * 3f;
            // Base fence chance by personality, then scaled by 0.5-1.5; a builder drawing 0.7 gets
            // 0.6 * 1.2 = 0.72. WantsFence compares a position hash against it.
            c.Fence = s.Personality == Sites.PWarrior ? 0.15f : s.Personality == Sites.PBuilder ? 0.6f : 0.4f;
            c.Fence *= 0.5f + (float)rnd.NextDouble();
            c.BigP = 0.18f + (float)rnd.NextDouble() * 0.1f;
            // About 35% of villages get a straight main street; the rest bend by 3-10 m.
            c.Bend = rnd.NextDouble() < 0.35 ? 0f : 3f + (float)rnd.NextDouble() * 7f;
            c.Ring = rnd.NextDouble() < 0.5;
            // Specials: a personality-typed selection, seeded order - every village gets
            // a different mix (Lager, Muehle, Backstube, Jarlshof, ...).
            List<KeyValuePair<string, int>> L(params (string, int)[] a)
                => a.Select(x => new KeyValuePair<string, int>(x.Item1, x.Item2)).ToList();
            // Each entry pairs a special building with the lowest tier at which ChooseRole may
            // place it; the list is in ascending tier order.
            var sp = s.Personality == Sites.PTrader
                ? L(("anno_wh1_store", 1), ("anno_sk1_circle", 1), ("anno_wh1_barn", 1),
                    ("anno_mi2_granary", 2), ("anno_me2_hall", 2), ("anno_bk2_house", 2),
                    ("anno_ja3_manor", 3))
                : s.Personality == Sites.PWarrior
                    ? L(("anno_sc1_lookout", 1), ("anno_ba1_longhouse", 1), ("anno_sk1_circle", 1),
                        ("anno_me2_hall", 2), ("anno_ba1_palisade", 2), ("anno_ja3_palisade", 3))
                    : L(("anno_sk1_circle", 1), ("anno_lj1_yard", 1), ("anno_wh1_barn", 1),
                        ("anno_qu2_mason", 2), ("anno_mi2_miller", 2), ("anno_mi2_granary", 2),
                        ("anno_ja3_manor", 3));
            // Swaps neighbouring entries of equal tier with 50% chance, then skips the next index,
            // so each entry moves at most one place and tiers stay in ascending order.
            for (var i = 0; i + 1 < sp.Count; i++)            // shuffle within a level
                if (sp[i].Value == sp[i + 1].Value && rnd.NextDouble() < 0.5)
                {
                    var g = sp[i]; sp[i] = sp[i + 1]; sp[i + 1] = g; i++;
                }
            c.Specials = sp;
            // Cached so every later call, and ChooseRole's fit checks, see the same list.
            chars[s.Id] = c;
            return c;
        }

        // ------------------------------------------------------------- Plan

        /// <summary>Werkstatt-Bauplan je Ware und Stufe.</summary>
        static string WorkStem(string good, int lv)
        {
            switch (good)
            {
                case "Wood": case "FineWood": return lv < 2 ? "anno_lj1_shed" : "anno_lj1_yard";
                case "Stone": case "Flint": case "Copper": case "Tin":
                    return lv < 2 ? "anno_qu2_yard" : "anno_qu2_mason";
                case "Honey": return lv < 2 ? "anno_ap1_meadow" : "anno_ap1_garden";
                case "CookedMeat": return lv < 2 ? "anno_sm1_open" : "anno_sm1_hut";
                case "DeerHide": case "Feathers": case "RawMeat":
                case "LeatherScraps": case "TrollHide":
                    return lv < 2 ? "anno_hu1_shack" : "anno_hu1_lodge";
                case "Mushroom": case "Resin": case "Thistle": case "Raspberry": case "Blueberries":
                    return "anno_fo1_aframe";
                case "Coal": return lv < 2 ? "anno_ck2_shed" : "anno_ck2_yard";
                case "MeadHealthMinor": return lv < 2 ? "anno_me2_cottage" : "anno_me2_hall";
                case "Bronze": return lv < 2 ? "anno_ws1_shed" : "anno_ws1_cottage";
                case "Carrot": return "anno_ka2_farm";
                default: return lv < 2 ? "anno_wh1_store" : "anno_wh1_barn";
            }
        }

        /// <summary>
        /// Rolls the style once and stores it in the site, then returns the cached plan if its
        /// style still matches; otherwise it builds a fresh plan with Make, caches it and logs its
        /// size and build time.
        /// </summary>
        public static Plan PlanOf(SiteData s)
        {
            if (s.Style == 0)                                      // villages roll their look once
            {
                var d = new System.Random(s.Seed ^ 0x2F1);
                var h = d.Next(100);
                // The 100 buckets split into star 30%, grid 28%, street 24% and crossroads 18%; h
                // = 45 gives a grid town.
                s.Style = h < 30 ? StStar : h < 58 ? StGrid : h < 82 ? StStreet : StCross;
            }
            if (plans.TryGetValue(s.Id, out var hit) && hit.Style == s.Style) return hit;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var plan = Make(s);
            plans[s.Id] = plan;
            Plugin.Log("[Doerfer] " + s.Name + ": " + StyleNames[plan.Style] + ", " + plan.Roads.Count
                + " Strassen, " + plan.Plots.Count + " Bauplaetze, Radius " + Mathf.RoundToInt(plan.Radius)
                + " m (" + sw.ElapsedMilliseconds + " ms)");
            return plan;
        }
        /// <summary>
        /// Drops both cached plan and character, so the next PlanOf or CharOf rebuilds from the
        /// seed.
        /// </summary>
        public static void Forget(int id) { plans.Remove(id); chars.Remove(id); }

        /// <summary>
        /// Builds the plan in a fixed order: the style's roads, plaza and hall plot; plot width;
        /// rotation; junctions; plots along both sides of every road; sorting by closeness to the
        /// centre; resolving fence neighbours; and finally the radius. It uses its own seeded
        /// Random, separate from CharOf's.
        /// </summary>
        static Plan Make(SiteData s)
        {
            var rnd = new System.Random(s.Seed ^ 0x51ED);
            var ch = CharOf(s);
            var p = new Plan { Style = s.Style, S = ch.S };
            p.Center = Sites.Pos(s);
            Plot hall = null;
            switch (s.Style)
            {
                case StStar:
                    // Star village: any rotation, a plaza of radius 13 m at the origin.
                    p.RotDeg = (float)rnd.NextDouble() * 360f;
                    p.PlazaR = 13f; p.Plaza = Vector2.zero;
                    // Five to seven spokes spread evenly around the circle with up to ±7° jitter,
                    // each starting 1 m inside the plaza edge and ending 60-74 m out.
                    var n = 5 + rnd.Next(3);
                    var a0 = (float)rnd.NextDouble() * 360f;
                    for (var i = 0; i < n; i++)
                    {
                        var az = a0 + i * 360f / n + ((float)rnd.NextDouble() - 0.5f) * 14f;
                        var d = Rot2(Vector2.right, az);
                        var len = 60f + (float)rnd.NextDouble() * 14f;
                        NewRoad(p, 1.9f, 0, d * (p.PlazaR - 1f), d * len);
                    }
                    // Ring road of 37 points at 10° steps, so the first and last coincide and the
                    // circle closes; its radius is 37-41 m and it starts half a spoke gap after
                    // the first spoke.
                    if (ch.Ring)
                    {
                        var circ = new List<Vector2>();
                        var r = 37f + (float)rnd.NextDouble() * 4f;
                        for (var i = 0; i <= 36; i++) circ.Add(Rot2(Vector2.right, a0 + 180f / n + i * 10f) * r);
                        NewRoad(p, LaneHalf, 1, circ.ToArray());
                    }
                    // The star hall is a 20 m square centred on the plaza, tied to no road.
                    hall = new Plot { Hall = true, Center = true, F = Vector2.zero, N = Vector2.up, W = 20f, D = 20f };
                    break;

                // Grid town: rotated by 0° or 90°. A main road runs along x, lanes run at ±half/2
                // across it and one along y = -half, with further lanes optional. half = 30 gives
                // roads reaching ±51 m.
                case StGrid:
                    p.RotDeg = rnd.Next(2) * 90f;
                    var half = 29f + (float)rnd.NextDouble() * 5f;
                    var span = 1.7f * half;
                    NewRoad(p, MainHalf, 0, new Vector2(-span, 0f), new Vector2(span, 0f));
                    NewRoad(p, LaneHalf, 1, new Vector2(half / 2f, -span), new Vector2(half / 2f, span));
                    NewRoad(p, LaneHalf, 1, new Vector2(-half / 2f, -span), new Vector2(-half / 2f, span));
                    NewRoad(p, LaneHalf, 1, new Vector2(-span, -half), new Vector2(span, -half));
                    if (rnd.NextDouble() < 0.75) NewRoad(p, LaneHalf, 1, new Vector2(-span, half), new Vector2(span, half));
                    if (rnd.NextDouble() < 0.6) NewRoad(p, LaneHalf, 1, new Vector2(1.5f * half, -span), new Vector2(1.5f * half, span));
                    if (rnd.NextDouble() < 0.6) NewRoad(p, LaneHalf, 1, new Vector2(-1.5f * half, -span), new Vector2(-1.5f * half, span));
                    p.PlazaR = 8.5f;
                    // Plaza centre at y = -(2.2 + 8.5 - 0.5) = -10.2, so the disc overlaps the
                    // main road's south edge by 0.5 m.
                    p.Plaza = new Vector2(0f, -(MainHalf + p.PlazaR - 0.5f));
                    // Hall faces the main road from the north, its front 3.2 m off the centreline;
                    // its depth is capped by the space left between the main road and the next
                    // lane.
                    hall = new Plot { Hall = true, F = new Vector2(0f, 3.2f), N = Vector2.up, W = 17f, D = Mathf.Min(19f, half - MainHalf - 1f - LaneHalf - LaneHalf), Road = 0 };
                    break;

                // Street village: a sine-bent main road from x = -84 to 84 in 6 m steps (29
                // points). Subtracting bend * sin(ph) makes it pass through the origin.
                case StStreet:
                    p.RotDeg = (float)rnd.NextDouble() * 360f;
                    var bend = ch.Bend; var period = 30f + (float)rnd.NextDouble() * 15f;
                    var ph = (float)rnd.NextDouble() * Mathf.PI * 2f;
                    var sp = new List<Vector2>();
                    for (var x = -84f; x <= 84.01f; x += 6f)
                        sp.Add(new Vector2(x, bend * Mathf.Sin(x / period + ph) - bend * Mathf.Sin(ph)));
                    var main = NewRoad(p, MainHalf, 0, sp.ToArray());
                    // The hall sits at the road point nearest the origin, on the road's left, and
                    // the plaza sits opposite it on the right.
                    var hx = main.Project(Vector2.zero);
                    Vector2 ht; var hp = main.At(hx, out ht); var hn = Perp(ht);
                    hall = new Plot { Hall = true, F = hp + hn * 3.2f, N = hn, W = 17f, D = 19f, Road = 0, T = hx };
                    p.PlazaR = 8.5f; p.Plaza = hp - hn * (MainHalf + p.PlazaR - 0.5f);
                    // Two to four side lanes, giving up after 30 attempts in total so crowded
                    // layouts still finish.
                    var extra = 2 + rnd.Next(3);
                    for (int made = 0, tries = 0; made < extra && tries < 30; tries++)
                    {
                        // Branch point 22-62 m from the centre along x, on either side, projected
                        // onto the bent road.
                        var fx = ((rnd.NextDouble() < 0.5 ? -1f : 1f)) * (22f + (float)rnd.NextDouble() * 40f);
                        var f = main.Project(new Vector2(fx, 0f));
                        Vector2 t0; var pt = main.At(f, out t0);
                        var sign = rnd.NextDouble() < 0.5 ? -1f : 1f;
                        // Lane direction is perpendicular to the main road on a random side,
                        // turned by up to ±30°.
                        var d = Rot2(Perp(t0) * sign, ((float)rnd.NextDouble() - 0.5f) * 60f);
                        var len = 35f + (float)rnd.NextDouble() * 22f;
                        // The lane starts LaneHalf behind the main centreline so its painted strip
                        // meets the main road without a gap.
                        var start = pt - d * LaneHalf; var end = pt + d * len;
                        var hits = false;
                        // Samples the lane every 2 m from 4 m out and rejects it if it comes
                        // within 4 m of the plaza or 3 m of the hall.
                        for (var u = 4f; u <= len; u += 2f)
                        {
                            var q = pt + d * u;
                            if ((q - p.Plaza).magnitude < p.PlazaR + 4f || InRect(q, hall, 3f)) { hits = true; break; }
                        }
                        // Rejects lanes whose end lies within 26 m, or whose midpoint lies within
                        // 22 m, of any road other than the main one at index 0.
                        for (var i = 1; i < p.Roads.Count && !hits; i++)
                            if (p.Roads[i].Dist(end) < 26f || p.Roads[i].Dist(pt + d * (len / 2f)) < 22f) hits = true;
                        // Lanes have a start, middle and end point, so At and Dist treat them as
                        // two segments.
                        if (!hits) { NewRoad(p, LaneHalf, 1, start, pt + d * (len * 0.5f), end); made++; }
                    }
                    break;

                // Any other style value, StCross included, becomes a crossroads, and the plan's
                // style is forced to StCross.
                default:
                    p.Style = StCross;
                    p.RotDeg = (float)rnd.NextDouble() * 360f;
                    NewRoad(p, MainHalf, 0, new Vector2(-78f, 0f), new Vector2(78f, 0f));
                    // The crossing main road runs 27-35 m to one side of the centre and 136 m
                    // long.
                    var cross = (rnd.NextDouble() < 0.5 ? -1f : 1f) * (27f + (float)rnd.NextDouble() * 8f);
                    NewRoad(p, MainHalf, 0, new Vector2(cross, -68f), new Vector2(cross, 68f));
                    // Optional lanes: one at y = -30 reaching to the cross road, one at y = 34
                    // extending 46 m beyond it on its far side.
                    if (rnd.NextDouble() < 0.6) NewRoad(p, LaneHalf, 1, new Vector2(-cross * 2.2f, -30f), new Vector2(cross, -30f));
                    if (rnd.NextDouble() < 0.5) NewRoad(p, LaneHalf, 1, new Vector2(cross, 34f), new Vector2(cross + Mathf.Sign(cross) * 46f, 34f));
                    p.PlazaR = 8.5f;
                    p.Plaza = new Vector2(0f, -(MainHalf + p.PlazaR - 0.5f));
                    hall = new Plot { Hall = true, F = new Vector2(0f, 3.2f), N = Vector2.up, W = 17f, D = 19f, Road = 0 };
                    break;
            }

            // Hofabstand je Stil; danach Bauplaetze je Strassenseite mit
            // gewuerfelter Groesse.
            if (p.Style == StGrid) p.S = ch.S - 2.5f;
            else if (p.Style != StStar) p.S = ch.S - 0.8f;
            // Q must be set before the plot loop, because Fits converts sample points to world
            // positions through p.W for terrain heights.
            p.Q = Quaternion.Euler(0f, p.RotDeg, 0f);
            // Runs before plots are made, so Root and ParentT are ready for EnsureRoad when plots
            // are later built.
            Junctions(p);

            // The hall is always plot 0; ChooseRole, WantsFence, Think's ordering and Run's plaza
            // step rely on that index.
            p.Plots.Add(hall);
            if (hall.Road >= 0) hall.T = p.Roads[hall.Road].Project(hall.F);
            // Pairs a closeness score with each plot; sorting by it decides the plot order after
            // the hall.
            var list = new List<KeyValuePair<float, Plot>>();   // distance -> plot
            // Every accepted plot, the hall included, so Fits can reject overlaps.
            var all = new List<Plot> { hall };
            for (var ri = 0; ri < p.Roads.Count; ri++)
            {
                var r = p.Roads[ri];
                // side 1 is the left of the road's direction of travel, -1 the right.
                foreach (var side in new[] { 1f, -1f })
                {
                    Plot prev = null;
                    // Walks both sides of every road, starting 1.5 m in from the road start and
                    // stopping 4 m before its end.
                    for (var tPos = 1.5f; tPos < r.Len - 4f;)
                    {
                        // Big plots appear with chance BigP on main roads and 60% of that on
                        // lanes.
                        var big = rnd.NextDouble() < (r.Level == 0 ? ch.BigP : ch.BigP * 0.6f);
                        // Big plots span two normal widths less 2 m; S = 14 gives 26 m.
                        var w = big ? 2f * p.S - 2f : p.S;
                        var tc = tPos + w / 2f;
                        if (tc > r.Len - 3f) break;
                        Vector2 tan; var c = r.At(tc, out tan);
                        // The front edge starts 1 m beyond the road's half width.
                        var n = Perp(tan) * side; var f = c + n * (r.Half + 1f);
                        Plot plot = null;
                        // Tries the deepest depth first and keeps the first that passes Fits.
                        foreach (var d in big ? new[] { 16f, 13f, 10.5f } : new[] { 12.5f, 10f, 8f })
                        {
                            var cand = new Plot { F = f, N = n, W = w, D = d, T = tc, Road = ri, Big = big };
                            if (Fits(p, cand, all)) { plot = cand; break; }
                        }
                        // A big plot that fits at no depth is retried as a normal-width plot at
                        // the same start.
                        if (plot == null && big)             // no room: normal plot instead
                        {
                            w = p.S; tc = tPos + w / 2f;
                            c = r.At(tc, out tan); n = Perp(tan) * side; f = c + n * (r.Half + 1f);
                            foreach (var d in new[] { 12.5f, 10f, 8f })
                            {
                                var cand = new Plot { F = f, N = n, W = w, D = d, T = tc, Road = ri };
                                if (Fits(p, cand, all)) { plot = cand; break; }
                            }
                        }
                        if (plot != null)
                        {
                            // A successful plot advances tPos by W + 0.5, so one placed right
                            // after another is 0.5 m away and always marked; a failed slot resets
                            // prev, so the chain breaks there.
                            if (prev != null && Mathf.Abs(prev.T + prev.W / 2f - (plot.T - plot.W / 2f)) < 1.5f)
                                plot.Left = -2;               // fences meet at the plot boundary
                            all.Add(plot);
                            // Closeness score: distance from the centre plus 22 m per road level,
                            // less 4 m for big plots. A main-road plot 30 m out scores 30 and a
                            // lane plot 15 m out scores 37, so the main-road plot is assigned
                            // first.
                            var d2 = plot.F.magnitude + r.Level * 22f - (plot.Big ? 4f : 0f);
                            list.Add(new KeyValuePair<float, Plot>(d2, plot));
                            // After a failure the walk moves on 2.5 m and tries again.
                            prev = plot; tPos += plot.W + 0.5f;
                        }
                        else { prev = null; tPos += 2.5f; }
                    }
                }
            }
            // OrderBy is stable, so equal scores keep the order in which the walk found them.
            foreach (var kv in list.OrderBy(k => k.Key)) p.Plots.Add(kv.Value);
            // Now that indices are final, each marked plot looks for the plot on the same road and
            // same side (normals within 60°) whose far end meets its near end within 1.5 m, and
            // stores that index; unmarked plots get -1. The hall at index 0 is never matched.
            for (var i = 1; i < p.Plots.Count; i++)
            {
                var pl = p.Plots[i];
                if (pl.Left != -2) { pl.Left = -1; continue; }
                pl.Left = -1;
                for (var j = 1; j < p.Plots.Count; j++)
                {
                    var o = p.Plots[j];
                    if (j == i || o.Road != pl.Road || Vector2.Dot(o.N, pl.N) < 0.5f) continue;
                    // A neighbour is the plot whose upper end along the road meets this plot's
                    // lower end within 1.5 m.
                    if (Mathf.Abs(o.T + o.W / 2f - (pl.T - pl.W / 2f)) < 1.5f) { pl.Left = j; break; }
                }
            }
            // Covers both plots and road ends, so clearing and demolition radii reach every
            // painted road.
            p.Radius = 0;
            foreach (var pl in p.Plots) foreach (var c in Corners(pl)) p.Radius = Mathf.Max(p.Radius, c.magnitude);
            foreach (var r in p.Roads) foreach (var q in r.P) p.Radius = Mathf.Max(p.Radius, q.magnitude);
            return p;
        }

        // Kreuzungen: jede Strasse wird an den Schnittpunkt mit einer frueheren
        // Strasse angebunden, der dem Dorfmittelpunkt am naechsten liegt.
        static void Junctions(Plan p)
        {
            for (var i = 0; i < p.Roads.Count; i++)
            {
                var r = p.Roads[i];
                r.Parent = -1;
                r.Root = r.Project(Vector2.zero);
                if (p.Style == StStar && r.Level == 0) { r.Root = 0f; continue; }
                if (i == 0) { continue; }
                var best = float.MaxValue;
                for (var j = 0; j < i; j++)
                {
                    var o = p.Roads[j];
                    for (var a = 0; a < r.P.Count - 1; a++)
                        for (var b = 0; b < o.P.Count - 1; b++)
                        {
                            // x is the crossing point in plan coordinates; its distance from the
                            // origin ranks the candidates.
                            if (!SegHit(r.P[a], r.P[a + 1], o.P[b], o.P[b + 1], out var x)) continue;
                            var dd = x.magnitude;
                            if (dd < best) { best = dd; r.Parent = j; r.Root = r.Project(x); r.ParentT = o.Project(x); }
                        }
                }
            }
        }
        /// <summary>
        /// Solves a + t*r = c + u*s with 2D cross products; parallel segments return false. The
        /// 1e-3 tolerance counts touching ends as hits. For a(0,0) b(2,0) and c(1,-1) d(1,1): den =
        /// 4, t = 0.5, u = 0.5, x = (1,0).
        /// </summary>
        static bool SegHit(Vector2 a, Vector2 b, Vector2 c, Vector2 d, out Vector2 x)
        {
            x = Vector2.zero;
            var r = b - a; var s = d - c;
            var den = r.x * s.y - r.y * s.x;
            if (Mathf.Abs(den) < 1e-5f) return false;
            var qp = c - a;
            var t = (qp.x * s.y - qp.y * s.x) / den; var u = (qp.x * r.y - qp.y * r.x) / den;
            if (t < -1e-3f || t > 1 + 1e-3f || u < -1e-3f || u > 1 + 1e-3f) return false;
            x = a + r * t; return true;
        }
        /// <summary>
        /// Corners in order near-left, near-right, far-right, far-left relative to A; a Center plot
        /// is a W-sided square around the origin that ignores D.
        /// </summary>
        static Vector2[] Corners(Plot pl)
        {
            var along = pl.A * (pl.W / 2f);
            if (pl.Center) { var h = pl.W / 2f; return new[] { new Vector2(-h, -h), new Vector2(h, -h), new Vector2(h, h), new Vector2(-h, h) }; }
            return new[] { pl.F - along, pl.F + along, pl.F + along + pl.N * pl.D, pl.F - along + pl.N * pl.D };
        }
        /// <summary>
        /// Point-in-plot test grown by margin on every side; Center plots use an axis-aligned W by
        /// D box at the origin.
        /// </summary>
        static bool InRect(Vector2 q, Plot pl, float margin)
        {
            if (pl == null) return false;
            if (pl.Center) return Mathf.Abs(q.x) < pl.W / 2f + margin && Mathf.Abs(q.y) < pl.D / 2f + margin;
            var v = q - pl.F; var x = Vector2.Dot(v, pl.A); var y = Vector2.Dot(v, pl.N);
            return Mathf.Abs(x) < pl.W / 2f + margin && y > -margin && y < pl.D + margin;
        }
        /// <summary>
        /// Separating-axis test over both plots' edge directions: they count as overlapping unless
        /// some axis shows a gap of at least margin between their projections.
        /// </summary>
        static bool Overlap(Plot a, Plot b, float margin)
        {
            var A = Corners(a); var B = Corners(b);
            foreach (var ax in new[] { (a.Center ? Vector2.right : a.A), (a.Center ? Vector2.up : a.N), (b.Center ? Vector2.right : b.A), (b.Center ? Vector2.up : b.N) })
            {
                float a0 = float.MaxValue, a1 = float.MinValue, b0 = float.MaxValue, b1 = float.MinValue;
                foreach (var q in A) { var v = Vector2.Dot(q, ax); a0 = Mathf.Min(a0, v); a1 = Mathf.Max(a1, v); }
                foreach (var q in B) { var v = Vector2.Dot(q, ax); b0 = Mathf.Min(b0, v); b1 = Mathf.Max(b1, v); }
                if (a1 + margin <= b0 || b1 + margin <= a0) return false;
            }
            return true;
        }
        /// <summary>
        /// Samples a 5 by 3 grid over the plot (across at 0-100% width, along at front + 0.3 m,
        /// middle and back). Every sample must stay within 88 m of the centre, outside the plaza
        /// and clear of all roads. The plot must not overlap an accepted one within 0.7 m, its
        /// lowest corner or centre height must be more than 1 m above water, and the height spread
        /// must stay under 4.5 m.
        /// </summary>
        static bool Fits(Plan p, Plot pl, List<Plot> accepted)
        {
            var steps = 4;
            var a = pl.A;
            for (var i = 0; i <= steps; i++)
                for (var d = 0; d <= 2; d++)
                {
                    // The 0.3 m nudge keeps front samples off the 1 m margin the plot loop leaves
                    // to its own road.
                    var q = pl.F + a * (pl.W * ((float)i / steps - 0.5f)) + pl.N * (pl.D * d / 2f + (d == 0 ? 0.3f : 0f));
                    if (q.magnitude > 88f) return false;
                    if ((q - p.Plaza).magnitude < p.PlazaR + 0.6f) return false;
                    foreach (var r in p.Roads)
                        if (r.Dist(q) < r.Half + 0.35f) return false;
                }
            foreach (var o in accepted) if (Overlap(o, pl, 0.7f)) return false;
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var q in Corners(pl).Concat(new[] { pl.F + pl.N * (pl.D / 2f) }))
            {
                // Terrain height at the world position of each corner and the centre.
                var h = AnnoWorld.Height(p.W(q));
                lo = Mathf.Min(lo, h); hi = Mathf.Max(hi, h);
            }
            if (lo <= AnnoWorld.Water + 1f) return false;
            return hi - lo < 4.5f;                 // not a house-sized cliff
        }
        /// <summary>
        /// Distance in metres (not squared) from q to the segment a-b, clamping the projection to
        /// the segment ends.
        /// </summary>
        static float SegDist2(Vector2 q, Vector2 a, Vector2 b)
        {
            var d = b - a;
            var f = Mathf.Clamp01(Vector2.Dot(q - a, d) / Mathf.Max(1e-4f, d.sqrMagnitude));
            return (q - (a + d * f)).magnitude;
        }

        // -------------------------------------------------------- building

        static void News(SiteData s, string text)
        {
            // Keeps only the newest 8 entries, dropping the oldest first.
            s.News.Add(text); while (s.News.Count > 8) s.News.RemoveAt(0);
        }
        /// <summary>
        /// Role strings are "hall", "house", "work:" plus a good name, or "sp:" plus a prefab stem;
        /// a special shows its upgraded name from level 2 when it has one.
        /// </summary>
        public static string RoleName(string role, int lv)
        {
            if (role == "hall") return lv >= 3 ? "Jarl's Hall" : lv >= 2 ? "Longhouse" : "Chieftain's Hall";
            if (role == "house") return lv >= 3 ? "Jarl's house" : lv >= 2 ? "Karl's house" : "Viking's hut";
            if (role.StartsWith("work:"))
                return Defs.Nice(role.Substring(5)) + " workshop";
            if (role.StartsWith("sp:"))
            {
                var stem = role.Substring(3);
                if (lv >= 2 && SpecialUp.ContainsKey(stem)) stem = SpecialUp[stem];
                return SpecialNames.TryGetValue(stem, out var nm) ? nm : "building";
            }
            return "building";
        }

        /// <summary>
        /// One base slot, one per tier above 1, one at 12 and one at 20 population, one for
        /// builders. Tier 2, population 15, builder gives 1+1+1+0+1 = 4.
        /// </summary>
        static int SpecialSlots(SiteData s) => 1 + (s.Tier - 1) + (s.Pop >= 12 ? 1 : 0)
            + (s.Pop >= 20 ? 1 : 0) + (s.Personality == Sites.PBuilder ? 1 : 0);
        /// <summary>
        /// Hall plus houses plus special slots: the number of plots the village aims to occupy.
        /// </summary>
        static int WantCount(SiteData s) => 1 + s.Houses + SpecialSlots(s);
        /// <summary>Top level a plot may grow to: chief's hall/house lvl1-3, workshops and
        /// specials reach lvl2 only when they have an upgrade prefab, everything else lvl1.</summary>
        static int MaxLevel(SiteData s, string role)
        {
            var t = s.Tier;
            if (role == "hall" || role == "house") return Mathf.Clamp(t, 1, 3);
            var top = t >= 2 || s.Pop >= 14 ? 2 : 1;
            if (role.StartsWith("work:"))
                return WorkStem(role.Substring(5), 2) != WorkStem(role.Substring(5), 1) ? top : 1;
            if (role.StartsWith("sp:"))
                return SpecialUp.ContainsKey(role.Substring(3)) ? top : 1;
            return 1;
        }
        /// <summary>
        /// Returns the hall role for the hall plot. A big plot takes the first special from the
        /// character's list whose tier is reached, that is not already placed in base or upgraded
        /// form, and whose blueprint fits. Otherwise the plot becomes a workshop when the ratio
        /// allows, or else a house.
        /// </summary>
        static string ChooseRole(SiteData s, Plan p, int i)
        {
            var plot = p.Plots[i];
            if (plot.Hall) return "hall";
            var ch = CharOf(s);
            var sp = s.PlotRole.Count(r => r.StartsWith("sp:"));
            if (plot.Big && sp < SpecialSlots(s))
                foreach (var kv in ch.Specials)
                    if (kv.Value <= s.Tier && !s.PlotRole.Any(r => r == "sp:" + kv.Key)
                        && !s.PlotRole.Any(r => r.StartsWith("sp:") && SpecialUp.ContainsKey(r.Substring(3))
                            && SpecialUp[r.Substring(3)] == kv.Key)
                        && !(SpecialUp.ContainsKey(kv.Key) && s.PlotRole.Any(r => r == "sp:" + SpecialUp[kv.Key]))
                        && FitsBP(LoadBP(kv.Key, s.Tier), plot))
                        return "sp:" + kv.Key;
            var works = s.PlotRole.Count(r => r.StartsWith("work:"));
            var huts = s.PlotRole.Count(r => r == "house");
            // (works+1)*4 <= houses+works+2: with no workshop and 2 houses, 4 <= 4 allows the
            // first; a second needs 8 <= houses+3, so 5 houses. Goods cycle through Makes in
            // order.
            if (s.Makes.Count > 0 && (works + 1) * 4 <= huts + works + 2)
                return "work:" + s.Makes[works % s.Makes.Count];
            return "house";
        }
        /// <summary>
        /// Assigns the first plot still at want 0; failed plots sit at -1 and are skipped. Houses
        /// reach the cap 70% of the time, otherwise one level lower but never below 1. Quiet mode
        /// is used for the initial layout, so it posts no news.
        /// </summary>
        static bool AssignNext(SiteData s, Plan p, System.Random rnd, bool quiet)
        {
            for (var i = 0; i < p.Plots.Count; i++)
            {
                if (s.PlotWant[i] != 0) continue;
                var role = ChooseRole(s, p, i);
                var max = MaxLevel(s, role);
                var lv = role == "house" ? (rnd.NextDouble() < 0.7 ? max : Mathf.Max(1, max - 1)) : max;
                s.PlotRole[i] = role; s.PlotWant[i] = lv;
                if (!quiet)
                {
                    News(s, "Built a new " + RoleName(role, lv));
                    if (s.Discovered && role.StartsWith("sp:"))
                        AnnoMode.Toast(s.Name + " built a " + RoleName(role, lv));
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// With nothing assigned yet, fills WantCount plots quietly and returns. Later calls add
        /// one plot with 50% chance and raise one plot's target with 30% chance, both multiplied by
        /// 1.5 for builders, and turn on paving at tier 3.
        /// </summary>
        public static void Think(SiteData s, float dt, System.Random rnd)
        {
            var p = PlanOf(s);
            Ensure(s, p);
            var wants = s.PlotWant.Count(w => w > 0);
            if (wants == 0)                        // first settlement: lay out the village
            {
                for (var i = 0; i < WantCount(s); i++) if (!AssignNext(s, p, rnd, true)) break;
                return;
            }
            var pace = s.Personality == Sites.PBuilder ? 1.5f : 1f;
            if (wants < WantCount(s) && rnd.NextDouble() < 0.5 * pace) AssignNext(s, p, rnd, false);
            if (rnd.NextDouble() < 0.3 * pace)
            {
                var best = -1; var key = int.MaxValue;
                for (var i = 0; i < p.Plots.Count; i++)
                {
                    var a = s.PlotWant[i];
                    // Plots listed in NoUp had a failed upgrade and are no longer raised.
                    if (a <= 0 || a >= MaxLevel(s, s.PlotRole[i]) || s.NoUp.Contains(i)) continue;
                    // Upgrade priority key: the hall first, then specials, then everything else,
                    // lower levels before higher, then lower index. A special at level 1 on plot 9
                    // scores 1109 and beats a level-1 house on plot 5 at 2105.
                    var k = (s.PlotRole[i] == "hall" ? 0 : s.PlotRole[i].StartsWith("sp:") ? 1000 : 2000) + a * 100 + i;
                    if (k < key) { key = k; best = i; }
                }
                if (best >= 0)
                {
                    s.PlotWant[best]++;
                    News(s, "Upgraded " + (s.PlotRole[best] == "hall" ? "the hall to a " : "a building to a ")
                        + RoleName(s.PlotRole[best], s.PlotWant[best]));
                }
            }
            // Ausbaustufe: Hauptstrassen pflastern
            if (s.Tier >= 3 && s.Paved == 0) { s.Paved = 1; News(s, "Paved the main streets"); }
        }

        /// <summary>
        /// Pads every per-plot and per-road list to the plan's size, so plot and road indices can
        /// be read safely. New entries mean unassigned, unbuilt, no group and an unpainted road
        /// (-1). It never shrinks the lists.
        /// </summary>
        static void Ensure(SiteData s, Plan p)
        {
            while (s.PlotRole.Count < p.Plots.Count) s.PlotRole.Add("");
            while (s.PlotWant.Count < p.Plots.Count) s.PlotWant.Add(0);
            while (s.PlotLv.Count < p.Plots.Count) s.PlotLv.Add(0);
            while (s.PlotGrp.Count < p.Plots.Count) s.PlotGrp.Add(0);
            while (s.RoadA.Count < p.Roads.Count) s.RoadA.Add(-1f);
            while (s.RoadB.Count < p.Roads.Count) s.RoadB.Add(-1f);
        }
        public static string Summary(SiteData s)
        {
            if (s.Style == 0) return "";
            return StyleNames[s.Style] + "  ·  " + s.PlotWant.Count(w => w > 0) + " buildings";
        }

        /// <summary>
        /// True while the first rebuild, clearing, plaza or paving is still pending, or while a
        /// plot with a positive target has a built level that differs from it. Plots marked -1
        /// after a failure never count.
        /// </summary>
        static bool NeedsWork(SiteData s, Plan p)
        {
            if (s.VillageV < 2 || s.ClearV < 2 || !s.PlazaDone || s.Paved > s.PavedDone) return true;
            for (var i = 0; i < p.Plots.Count && i < s.PlotWant.Count; i++)
                if (s.PlotWant[i] > 0 && s.PlotLv[i] >= 0 && s.PlotLv[i] != s.PlotWant[i]) return true;
            return false;
        }

        /// <summary>
        /// Starts at most one build coroutine per site, guarded by the building set. An outdated
        /// plan version triggers a reset; an empty village gets its first layout from a seed-fixed
        /// Random; the coroutine starts only when NeedsWork finds something to do.
        /// </summary>
        public static void Tick(SiteData s)
        {
            // Existing comment applies: after 600 s the busy flag is cleared and the next Tick may
            // start a new build.
            if (building.Contains(s.Id) && buildStart.TryGetValue(s.Id, out var t0) && Time.time - t0 > 600f)
                building.Remove(s.Id);           // watchdog: a stuck coroutine must not stop a village forever
            if (building.Contains(s.Id) || AnnoMode.Instance == null) return;
            if (s.VillageV >= 2 && s.PlanV != PlanVersion)
            {                                        // old village layout: rebuild once on the new plans
                Plugin.Log("[Doerfer] " + s.Name + ": neuer Dorfplan, wird neu angelegt");
                Reset(s, s.Style);
            }
            var p = PlanOf(s);
            Ensure(s, p);
            if (s.PlotWant.All(w => w <= 0)) Think(s, 0f, new System.Random(s.Seed));
            if (!NeedsWork(s, p)) return;
            building.Add(s.Id); buildStart[s.Id] = Time.time;
            AnnoMode.Instance.StartCoroutine(Run(s, p));
        }

        /// <summary>
        /// Waits for the area to load, rebuilds from scratch on first placement, clears the
        /// surroundings once, then builds in two passes and finishes with plaza and paving. If the
        /// area stops being live, it quits and releases the busy flag, so a later Tick resumes from
        /// the stored levels.
        /// </summary>
        static System.Collections.IEnumerator Run(SiteData s, Plan p)
        {
            var center = p.Center; center.y = Util.Ground(center);
            // Load checks reach the radius plus 8 m, capped at 64 m.
            var R = Mathf.Min(p.Radius + 8f, 64f);
            var waited = 0f;
            // At most 30 half-second waits; after 15 s it goes on even if AreaReady is still
            // false.
            while (!AreaReady(center, R) && waited < 15f) { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            yield return new WaitForSeconds(0.5f);
            int n;
            if (s.VillageV < 2)                          // first placement: replace the whole old village
            {
                n = 0;
                var rad = p.Radius + 12f;
                // Removes every piece tagged with this site within radius + 12 m, whatever its
                // group.
                try { n = DemolishAll(s, center, rad); }
                catch (Exception e) { Plugin.Warn("Dorf abreissen: " + e.Message); }
                if (n > 0)
                {
                    try
                    {
                        // Resets terrain changes and lays grass on a 3.2 m grid inside the cleared
                        // circle.
                        TerrainTools.RemoveModifiers(center, rad);      // natural ground first
                        for (var x = -rad; x <= rad; x += 3.2f)
                            for (var z = -rad; z <= rad; z += 3.2f)
                                if (x * x + z * z <= rad * rad)
                                {
                                    var gp = center + new Vector3(x, 0f, z);
                                    gp.y = Util.Ground(gp);
                                    TerrainTools.Grass(gp);
                                }
                    }
                    catch (Exception e) { Plugin.Quiet(e, "Villages.cs:667"); }
                    yield return new WaitForSeconds(1f);
                }
                // Zeroes every built level and group and forgets painted road extents, so every
                // plot and road is built anew.
                for (var i = 0; i < s.PlotLv.Count; i++) { s.PlotLv[i] = 0; s.PlotGrp[i] = 0; }
                for (var i = 0; i < s.RoadA.Count; i++) { s.RoadA[i] = -1f; s.RoadB[i] = -1f; }
                s.PlazaDone = false; s.PavedDone = 0; s.Built = false; s.ClearV = 0; s.VillageV = 2; s.PlanV = PlanVersion;
                Plugin.Log("[Doerfer] " + s.Name + ": altes Dorf abgerissen (" + n + " Teile), neu als " + StyleNames[p.Style]);
            }
            if (s.ClearV < 2)                     // Umgebung einmal freiraeumen
            {
                // Seeds whose remainder mod 10 has an absolute value below 7 get a forest look;
                // seed -13 gives 3, so forest.
                if (s.Look == 0) s.Look = Mathf.Abs(s.Seed % 10) < 7 ? LookForest : LookClearing;
                var got = 0;
                try { got = ClearLook(s, p); }
                catch (Exception e) { Plugin.Warn("Lichtung: " + e.Message); }
                // ClearV is only set when the area is loaded, so a clearing done on an unloaded
                // area repeats next run.
                if (AreaReady(center, R)) s.ClearV = 2;
                Plugin.Log("[Doerfer] " + s.Name + ": " + (s.Look == LookClearing ? "Lichtung" : "Waldsiedlung") + ", " + got + " Objekte entfernt");
            }
            // Once the village has been built, later builds use longer pauses between steps.
            var slow = s.Built; n = 0;
            while (n < 2)                            // new plots first, then upgrades
            {
                for (var i = 0; i < p.Plots.Count && i < s.PlotWant.Count; i++)
                {
                    if (!AnnoWorld.Live(center)) { building.Remove(s.Id); yield break; }
                    var want = s.PlotWant[i];
                    var lv = s.PlotLv[i];
                    if (want <= 0 || lv < 0 || lv == want) continue;
                    // Pass 0 handles only unbuilt plots (level 0); pass 1 handles only upgrades
                    // and rebuilds (level above 0).
                    if ((n == 0) != (lv == 0)) continue;
                    yield return BuildPlot(s, p, i, slow);
                    // The plaza is painted right after plot 0, the hall.
                    if (i == 0 && !s.PlazaDone) { PaintPlaza(s, p); yield return null; }
                }
                n++;
            }
            if (!s.PlazaDone && AnnoWorld.Live(center)) PaintPlaza(s, p);
            // Paving repaints each main road over its recorded painted extent, then the plaza, and
            // records the level in PavedDone.
            if (s.Paved > s.PavedDone && AnnoWorld.Live(center))
            {
                for (var i = 0; i < p.Roads.Count; i++)
                    if (p.Roads[i].Level == 0 && s.RoadB[i] >= 0f)
                    {
                        PaintRoad(p, i, s.RoadA[i], s.RoadB[i], true);
                        yield return null;
                    }
                PaintDisc(p, p.Plaza, p.PlazaR, true);
                s.PavedDone = s.Paved;
            }
            if (AnnoWorld.Live(center)) s.Built = true;
            building.Remove(s.Id);
        }

        /// <summary>
        /// Paints the plaza, paved if paving has been ordered or done, and places a maypole and a
        /// fire pit. In star villages they sit 3 to 3.5 m inside the plaza edge. Both carry this
        /// site's Id, which DemolishAll uses to find the site's pieces.
        /// </summary>
        static void PaintPlaza(SiteData s, Plan p)
        {
            PaintDisc(p, p.Plaza, p.PlazaR, s.PavedDone > 0 || s.Paved > 0);
            foreach (var stem in new[] { "piece_maypole", "fire_pit" })
            {
                var pre = ZNetScene.instance.GetPrefab(stem);
                if (pre == null) continue;
                var off = stem == "fire_pit" ? new Vector2(2.8f, -1.5f) : new Vector2(-3.2f, 1.2f);
                if (p.Style == StStar) off = stem == "fire_pit"
                    ? new Vector2(0f, -p.PlazaR + 3f) : new Vector2(-p.PlazaR + 3.5f, 0f);
                var pos = p.W(p.Plaza + off); pos.y = Util.Ground(pos);
                var go = UnityEngine.Object.Instantiate(pre, pos, Quaternion.Euler(0f, p.RotDeg, 0f));
                var nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) { nv.GetZDO().Set("anno_grp", s.Id * 7 + 3); nv.GetZDO().Set("anno_site", s.Id); }
                TerrainTools.StripPaint(go);
            }
            s.PlazaDone = true;
        }

        // blueprint by stem, at the plot's age (1-7), so every level uses its own age's model
        static Blueprint LoadBP(string stem, int lv)
        {
            var rec = Imports.ByStem(stem);
            if (rec == null) return null;
            try
            {
                var bp = Imports.FreePlan(rec);
                var age = Mathf.Max(Mathf.Clamp(lv - 1, 0, Ages.Max), Ages.MinAge(bp));
                return Ages.Adapt(bp, age).Plan;
            }
            catch (Exception e) { Plugin.Quiet(e, "Villages.cs:740"); return null; }
        }

        /// <summary>
        /// Stems to try for a plot in order of preference; its Random is seeded from seed, plot and
        /// level, so rebuilds choose the same way. Halls prefer the level's building with smaller
        /// fallbacks; specials try their upgrade first; workshops try the level's stem, then level
        /// 1's. Houses take the shuffled palette, then the rest of the level's pool.
        /// </summary>
        static IEnumerable<string> Candidates(SiteData s, string role, int lv, int i)
        {
            var ch = CharOf(s);
            var rnd = new System.Random(s.Seed + i * 977 + lv * 131);
            if (role == "hall")
            {
                var halls = new List<string> { lv >= 3 ? "anno_ja3_hall" : lv >= 2 ? "anno_ka2_longhouse" : "anno_ka2_cabin" };
                if (lv >= 3) halls.Add("anno_ka2_longhouse");
                halls.Add("anno_ka2_cabin");
                return halls;
            }
            if (role.StartsWith("sp:"))
            {
                var stem = role.Substring(3);
                var list = new List<string>();
                if (lv >= 2 && SpecialUp.ContainsKey(stem)) list.Add(SpecialUp[stem]);
                list.Add(stem);
                return list;
            }
            if (role.StartsWith("work:")) return new[] { WorkStem(role.Substring(5), lv), WorkStem(role.Substring(5), 1) }.Distinct();
            var pal = lv >= 3 ? ch.Pal3 : lv >= 2 ? ch.Pal2 : ch.Pal1;
            var all = pal.OrderBy(_ => rnd.Next()).ToList();
            all.AddRange((lv >= 2 ? T2 : T1).Where(x => !all.Contains(x)).OrderBy(_ => rnd.Next()));
            return all;
        }
        /// <summary>
        /// Blueprint footprint against the plot: road-side plots allow 0.6 m extra width and 1 m
        /// extra depth. HalfW 6.5 needs W &gt;= 12.4.
        /// </summary>
        static bool FitsBP(Blueprint bp, Plot pl)
        {
            if (bp == null) return false;
            if (pl.Center) return 2f * bp.HalfW <= pl.W + 1f && 2f * bp.HalfD <= pl.D + 1f;
            return 2f * bp.HalfW <= pl.W + 0.6f && 2f * bp.HalfD <= pl.D + 1f;
        }

        /// <summary>
        /// Picks the first fitting blueprint, falling back to house stems, and places it. Failure
        /// to find one, a position within 0.6 m of water, or a blocked site calls Fail. Otherwise
        /// it removes the old building, clears and levels the ground, paints the road, spawns the
        /// parts, adds fence and props, then records the new level and group.
        /// </summary>
        static System.Collections.IEnumerator BuildPlot(SiteData s, Plan p, int i, bool slow)
        {
            var pl = p.Plots[i];
            var role = s.PlotRole[i];
            var lv = s.PlotWant[i];
            var old = s.PlotLv[i];
            var oldGrp = s.PlotGrp[i];
            Blueprint bp = null;
            foreach (var stem in Candidates(s, role, lv, i))
            {
                var b = LoadBP(stem, lv);
                if (FitsBP(b, pl)) { bp = b; break; }
            }
            if (bp == null && role != "house")
                foreach (var stem in Candidates(s, "house", lv, i))
                {
                    var b = LoadBP(stem, lv);
                    if (FitsBP(b, pl)) { bp = b; break; }
                }
            if (bp == null) { Fail(s, i, old); yield break; }
            Vector3 pos; Quaternion rot;
            // The centred hall turns by a multiple of 90° chosen from the seed.
            if (pl.Center) { pos = p.Center; rot = Quaternion.Euler(0f, p.RotDeg + 90f * (s.Seed % 4), 0f); }
            else
            {
                var n = p.Dir(pl.N);
                // With HalfD 5 the house centre sits 4.4 m behind F, so the front wall lies 0.6 m
                // on the road side of F, still 0.4 m off the road edge because F is Half + 1 from
                // the centreline.
                pos = p.W(pl.F) + n * (bp.HalfD - 0.6f);   // front edge at the plot's inner line
                rot = Quaternion.LookRotation(n, Vector3.up);
            }
            pos.y = HouseGen.TargetHeight(pos, rot, bp);
            if (pos.y < AnnoWorld.Water + 0.6f) { Fail(s, i, old); yield break; }
            // Pieces of this plot's own current group do not count as obstacles, so an upgrade may
            // overlap the building it replaces.
            if (HouseGen.BlockedExcept(bp, pos, rot, oldGrp)) { Fail(s, i, old); yield break; }
            // Also runs when an interrupted build left a group at level 0, so half-placed parts
            // are cleared.
            if (old > 0 || oldGrp != 0)
            {
                var got = RemoveGroup(s, p.W(pl.Center ? Vector2.zero : pl.F + pl.N * (pl.D / 2f)),
                    Mathf.Max(pl.W, pl.D) + 4f, oldGrp);       // demolish it before building the bigger one
                if (got > 0) yield return new WaitForSeconds(slow ? 0.8f : 0.2f);
            }
            // Footprint, trees and terrain are prepared before any part is spawned.
            HouseGen.ClearFootprint(pos, rot, bp);
            try { ClearCanopy(pos, rot, bp); } catch (Exception e) { Plugin.Warn("Dorf-Baeume: " + e.Message); }
            HouseGen.Level(pos, rot, bp);
            try
            {
                if (pl.Center) { PaintDisc(p, p.Plaza, p.PlazaR, s.PavedDone > 0); }
                else
                {
                    // EnsureRoad extends the recorded painted stretch to cover the plot front;
                    // PaintRoad then repaints 4 m beyond each side of the plot.
                    EnsureRoad(s, p, pl.Road, pl.T - pl.W / 2f, pl.T + pl.W / 2f);
                    PaintRoad(p, pl.Road, pl.T - pl.W / 2f - 4f, pl.T + pl.W / 2f + 4f,
                        p.Roads[pl.Road].Level == 0 && s.PavedDone > 0);
                    if (pl.Hall) PaintDisc(p, p.Plaza, p.PlazaR, s.PavedDone > 0);
                }
            }
            catch (Exception e) { Plugin.Warn("Dorfstrasse: " + e.Message); }
            yield return new WaitForSeconds(slow ? 0.6f : 0.25f);
            // A fresh random group id separates the new building's pieces from the old ones.
            var group = UnityEngine.Random.Range(1, int.MaxValue);
            var k = 0;
            // Parts are placed lowest first.
            foreach (var part in bp.Parts.OrderBy(q => q.Pos.y))
            {
                if (!AnnoWorld.Live(p.Center)) break;
                var pre = ZNetScene.instance.GetPrefab(part.Prefab);
                if (pre == null) continue;
                var go = UnityEngine.Object.Instantiate(pre, pos + rot * part.Pos, rot * part.Rot);
                Tag(go, group, s.Id);
                // Slow builds pause every 2 parts; otherwise the coroutine yields one frame per 40
                // parts.
                if (slow) { if (++k % 2 == 0) yield return new WaitForSeconds(0.05f); }
                else if (++k % 40 == 0) yield return null;
            }
            // An interrupted placement keeps the old level, so the plot is built again later and
            // its placed parts are removed first.
            if (!AnnoWorld.Live(p.Center)) { s.PlotGrp[i] = group; yield break; }
            if (role == "house" && !pl.Center)
                try { Yard(s, p, pl, i, bp, group); } catch (Exception e) { Plugin.Warn("Zaun: " + e.Message); }
            if (role == "house" || role.StartsWith("work:"))
                if (!pl.Center)
                    try { Props(s, p, pl, i, bp, group, role); } catch (Exception e) { Plugin.Warn("Hof: " + e.Message); }
            // Only a complete placement records the level; an interrupted one stores only the
            // group.
            s.PlotLv[i] = lv; s.PlotGrp[i] = group;
            yield return new WaitForSeconds(slow ? 0.5f : 0.1f);
        }

        /// <summary>
        /// A failed upgrade restores the old target and bars further upgrades of the plot. A failed
        /// new plot is set to -1 in both target and level with no role, so AssignNext and NeedsWork
        /// skip it from then on.
        /// </summary>
        static void Fail(SiteData s, int i, int old)
        {
            if (old > 0) { s.PlotWant[i] = old; if (!s.NoUp.Contains(i)) s.NoUp.Add(i); }
            else { s.PlotWant[i] = -1; s.PlotLv[i] = -1; s.PlotRole[i] = ""; }
        }

        /// <summary>
        /// Tags a spawned object with its group and site so RemoveGroup and DemolishAll can find it
        /// later.
        /// </summary>
        static void Tag(GameObject go, int group, int site)
        {
            var nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            nv.GetZDO().Set("anno_grp", group); nv.GetZDO().Set("anno_site", site);
            TerrainTools.StripPaint(go);
        }

        /// <summary>
        /// Fractional part of a fixed linear mix of the coordinates, giving the same value for a
        /// position on every run; (1,0) gives 14.07, so 0.07.
        /// </summary>
        static float Hash(Vector2 v) { var x = Mathf.Abs(v.x * 13.7f + v.y * 7.3f + 0.37f); return x % 1f; }
        /// <summary>
        /// Never fences the hall or plot 0; other plots fence when the hash of their front point is
        /// below the village's fence chance.
        /// </summary>
        static bool WantsFence(SiteData s, Plan p, int i)
        {
            if (i <= 0 || i >= p.Plots.Count) return false;
            var pl = p.Plots[i];
            return !pl.Hall && Hash(pl.F) < CharOf(s).Fence;
        }

        // -------------------------------------------------------- decoration

        /// <summary>Hofzaun um die Parzelle; die linke Seite entfaellt, wenn der Nachbar schon einen hat.</summary>
        static void Yard(SiteData s, Plan p, Plot pl, int i, Blueprint bp, int group)
        {
            if (!WantsFence(s, p, i)) return;
            // A fence needs at least 0.7 m beside the house on each side and 1.5 m of yard
            // behind it.
            if (2f * bp.HalfW + 1.4f > pl.W || pl.D - 2f * bp.HalfD < 1.5f) return;
            var pre = ZNetScene.instance.GetPrefab("wood_fence");
            if (pre == null) return;
            // Fence lines run 0.4 m inside the sides and back and start 1.2 m behind the front
            // edge.
            var hw = pl.W / 2f - 0.4f; var back = pl.D - 0.4f; var front = 1.2f;
            var px = pl.A;
            // Lays a fence line between two plot-local points, with posts every 2 m starting 1.1 m
            // in; lines shorter than 1.9 m are skipped. An 11 m line gives 5 posts at 1.1, 3.1,
            // 5.1, 7.1 and 9.1 m.
            Action<Vector2, Vector2> line = (a, b) =>
            {
                var pa = pl.F + px * a.x + pl.N * a.y; var pb = pl.F + px * b.x + pl.N * b.y;
                var wa = p.W(pa); var vec = p.W(pb) - wa; vec.y = 0f;
                var len = vec.magnitude; if (len < 1.9f) return;
                vec /= len;
                var cnt = Mathf.FloorToInt(len / 2f);
                var yaw = Mathf.Atan2(-vec.z, vec.x) * Mathf.Rad2Deg;
                for (var c = 0; c < cnt; c++)
                {
                    var post = wa + vec * (c * 2f + 1.1f); post.y = Util.Ground(post) - 0.05f;
                    Tag(UnityEngine.Object.Instantiate(pre, post, Quaternion.Euler(0f, yaw, 0f)), group, s.Id);
                }
            };
            line(new Vector2(hw, front), new Vector2(hw, back));       // right side
            line(new Vector2(hw, back), new Vector2(-hw, back));       // back
            // When the left neighbour also fences, its right side stands on the shared boundary,
            // so this side is left out.
            if (pl.Left < 0 || !WantsFence(s, p, pl.Left))
                line(new Vector2(-hw, back), new Vector2(-hw, front)); // left side (shared with neighbour if any)
        }

        /// <summary>
        /// Places a few yard props, seeded per plot so a rebuild picks the same. Up to two spots go
        /// behind the house when more than 2.6 m of depth remains, and one beside it when the side
        /// gap exceeds 2.4 m. It uses 1 to spots + 1 of them, capped by the spot count, and places
        /// nothing when there are no spots.
        /// </summary>
        static void Props(SiteData s, Plan p, Plot pl, int i, Blueprint bp, int group, string role)
        {
            var rnd = new System.Random(s.Seed + i * 7919);
            // Duplicate entries weight the random pick, so wood stacks are twice as likely as each
            // other prop.
            var pool = new List<string> { "wood_stack", "wood_stack", "stone_pile", "piece_chest_barrel", "piece_logbench01" };
            if (s.Makes.Contains("Honey")) pool.Add("piece_beehive");
            if (role.StartsWith("work:Wood")) { pool.Add("wood_stack"); pool.Add("wood_stack"); }
            var spots = new List<Vector2>();   // (x across plot, y from front edge) in plot-local space
            // backY is the back wall's distance from F, since BuildPlot puts the house centre
            // HalfD - 0.6 m behind F.
            var backY = 2f * bp.HalfD - 0.6f; var bxw = 2f * bp.HalfW - 1.2f;
            var space = pl.D - backY;
            if (space > 2.6f)
                for (var c = 0; c < 2; c++)
                    spots.Add(new Vector2(((float)rnd.NextDouble() - 0.5f) * (pl.W - 3f), backY + 0.3f + space * (0.35f + 0.3f * (float)rnd.NextDouble())));
            var sq = (pl.W - bxw) / 2f;
            if (sq > 2.4f)
                spots.Add(new Vector2((rnd.NextDouble() < 0.5 ? -1f : 1f) * (bxw / 2f + sq * 0.5f), 1.5f + (float)rnd.NextDouble() * Mathf.Max(0.5f, backY - 3f)));
            var cnt = 1 + rnd.Next(spots.Count + 1);
            foreach (var s2 in spots.Take(cnt))
            {
                var pre = ZNetScene.instance.GetPrefab(pool[rnd.Next(pool.Count)]);
                if (pre == null) continue;
                var pos = p.W(pl.F + pl.A * s2.x + pl.N * s2.y); pos.y = Util.Ground(pos);
                var yaw = Quaternion.LookRotation(p.Dir(pl.N), Vector3.up).eulerAngles.y + rnd.Next(4) * 90f + (float)rnd.NextDouble() * 20f - 10f;
                Tag(UnityEngine.Object.Instantiate(pre, pos, Quaternion.Euler(0f, yaw, 0f)), group, s.Id);
            }
        }

        /// <summary>
        /// Destroys each networked piece found within r that belongs to this site and, unless group
        /// is 0, to that group. Repeated colliders of one object count once; the return value is
        /// the number removed.
        /// </summary>
        static int RemoveGroup(SiteData s, Vector3 at, float r, int group)
        {
            var n = 0;
            var seen = new HashSet<ZNetView>();
            foreach (var c in Physics.OverlapSphere(at, r, ~0, QueryTriggerInteraction.Collide))
            {
                var nv = c.GetComponentInParent<ZNetView>();
                if (nv == null || !nv.IsValid() || !seen.Add(nv)) continue;
                var z = nv.GetZDO();
                if (z.GetInt("anno_site", 0) != s.Id) continue;
                if (group != 0 && z.GetInt("anno_grp", 0) != group) continue;
                if (nv.GetComponent<Piece>() == null) continue;
                nv.ClaimOwnership(); ZNetScene.instance.Destroy(nv.gameObject); n++;
            }
            return n;
        }
        static int DemolishAll(SiteData s, Vector3 center, float r) => RemoveGroup(s, center, r, 0);

        // Terrain-Werkzeuge fuer Wege (Erdweg, Pflaster)
        static GameObject dirtOp, pavedOp;
        /// <summary>
        /// Cached terrain tools; a paved request falls back to the dirt path when no paving tool is
        /// found.
        /// </summary>
        static GameObject Op(bool paved)
        {
            if (paved)
            {
                if (pavedOp == null) pavedOp = TerrainTools.Find("paved_road_v2", "paved_road");
                if (pavedOp != null) return pavedOp;
            }
            if (dirtOp == null) dirtOp = TerrainTools.Find("path_v2", "path");
            return dirtOp;
        }
        /// <summary>
        /// Widens the requested range to include the road's Root, so a painted stretch always
        /// reaches its junction. On the first paint it also paints 2 m around the junction on the
        /// parent road. Afterwards it paints only the part outside the recorded range. Recorded
        /// 20-40 and a request of 10-30 with Root 25 paints 10-20 and stores 10 as the new start.
        /// </summary>
        static void EnsureRoad(SiteData s, Plan p, int r, float a, float b)
        {
            if (r < 0 || r >= p.Roads.Count) return;
            var road = p.Roads[r];
            a = Mathf.Clamp(Mathf.Min(a, road.Root), 0f, road.Len); b = Mathf.Clamp(Mathf.Max(b, road.Root), 0f, road.Len);
            var u = s.RoadA[r]; var w = s.RoadB[r];
            if (road.Parent >= 0 && w < 0f) EnsureRoad(s, p, road.Parent, road.ParentT - 1f, road.ParentT + 1f);
            var pav = road.Level == 0 && s.PavedDone > 0;
            if (w < 0f) { PaintRoad(p, r, a, b, pav); s.RoadA[r] = a; s.RoadB[r] = b; return; }
            if (a < u) { PaintRoad(p, r, a, u, pav); s.RoadA[r] = a; }
            if (b > w) { PaintRoad(p, r, w, b, pav); s.RoadB[r] = b; }
        }
        /// <summary>
        /// Clears vegetation along the stretch, then stamps the tool every 0.6 m (dirt) or 1.2 m
        /// (paved), on two strips at ±0.95 m for wide roads. Points below water are skipped.
        /// </summary>
        static void PaintRoad(Plan p, int r, float a, float b, bool paved)
        {
            var road = p.Roads[r];
            a = Mathf.Clamp(a, 0f, road.Len); b = Mathf.Clamp(b, 0f, road.Len);
            if (b - a < 0.1f) return;
            var op = Op(paved);
            if (op == null) return;
            ClearStrip(p, road, a, b);
            var offs = road.Half >= 2f ? new[] { -0.95f, 0.95f } : new[] { 0f };
            var step = paved ? 1.2f : 0.6f;
            for (var t = a; t <= b + 0.01f; t += step)
            {
                Vector2 tan; var c = road.At(t, out tan); var n = Perp(tan);
                foreach (var o in offs)
                {
                    var w = p.W(c + n * o); w.y = Util.Ground(w);
                    if (w.y < AnnoWorld.Water) continue;
                    UnityEngine.Object.Instantiate(op, w, Quaternion.identity);
                }
            }
        }

        /// <summary>
        /// Stamps the tool on a square grid clipped to the circle, 1.4 m apart when paved and 1.1 m
        /// otherwise.
        /// </summary>
        static void PaintDisc(Plan p, Vector2 c, float r, bool paved)
        {
            var op = Op(paved);
            if (op == null) return;
            var step = paved ? 1.4f : 1.1f;
            for (var dx = -r; dx <= r; dx += step)
                for (var dz = -r; dz <= r; dz += step)
                {
                    if (dx * dx + dz * dz > r * r) continue;
                    var w = p.W(c + new Vector2(dx, dz)); w.y = Util.Ground(w);
                    UnityEngine.Object.Instantiate(op, w, Quaternion.identity);
                }
        }

        // --------------------------------------------------------- cleanup

        static void Remove(GameObject go, ref int n)
        {
            var nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(go); n++; }
        }

        /// <summary>
        /// Raeumt die Umgebung der Siedlung einmal: als Waldsiedlung nur den Platz
        /// und liegendes Stammholz, als Lichtung fast alles, mit lockerem Rand.
        /// </summary>
        static int ClearLook(SiteData s, Plan p)
        {
            var forest = s.Look != LookClearing;
            // A clearing reaches 8 m beyond the village radius; a forest village clears only
            // inside it.
            var rad = p.Radius + (forest ? 0f : 8f);
            var hit = new HashSet<GameObject>();
            var n = 0;
            foreach (var c in Physics.OverlapSphere(p.Center, rad, ~0, QueryTriggerInteraction.Collide))
            {
                var go = Roads.Vegetation(c);
                if (go == null || !hit.Add(go)) continue;
                var local = p.Local(go.transform.position);
                var rock = go.GetComponent<MineRock5>() != null;
                var nearPlaza = (local - p.Plaza).magnitude < p.PlazaR + 2f;
                if (forest)
                {
                    // Forest look: everything within 2 m of the plaza edge goes, except rocks,
                    // which go only inside the plaza; fallen logs go everywhere in range.
                    if (nearPlaza && (!rock || (local - p.Plaza).magnitude < p.PlazaR)) { Remove(go, ref n); continue; }
                    if (go.GetComponent<TreeLog>() != null) { Remove(go, ref n); continue; }
                }
                else
                {
                    // Clearing look: rocks within 10 m of the edge stay. Trees off the plaza and
                    // plots stay when the hash is below 0.55, and anything within 6 m of the edge
                    // stays when it is below 0.6, which gives the loose border.
                    if (rock && local.magnitude > p.Radius - 10f) continue;
                    var r = Hash(local);
                    var isTree = go.GetComponent<TreeBase>() != null;
                    var inPlot = p.Plots.Any(pl => InRect(local, pl, 3f));
                    if (isTree && !nearPlaza && !inPlot && r < 0.55f) continue;
                    if (local.magnitude > p.Radius - 6f && r < 0.6f) continue;
                    Remove(go, ref n);
                }
            }
            return n;
        }
        /// <summary>
        /// Walks the stretch in 6 m chunks and removes vegetation whose position lies within the
        /// road's half width plus a type-dependent margin (rocks 0.2 m, trees 1.4 m, others 0.6 m)
        /// of the chunk chord. Rocks are measured from their collider's bounds centre.
        /// </summary>
        static void ClearStrip(Plan p, Road road, float a, float b)
        {
            var done = new HashSet<GameObject>();
            var n = 0;
            for (var t = a; t <= b + 0.01f; t += 6f)
            {
                var tt = Mathf.Min(b, t + 6f);
                Vector2 tan; var u = road.At(t, out tan); var v = road.At(tt, out tan);
                var mid = p.W((u + v) / 2f);
                var radius = (v - u).magnitude / 2f + road.Half + 3f;
                foreach (var c in Physics.OverlapSphere(mid, radius, ~0, QueryTriggerInteraction.Collide))
                {
                    var go = Roads.Vegetation(c);
                    if (go == null || done.Contains(go)) continue;
                    var rock = go.GetComponent<MineRock5>() != null;
                    var q = p.Local(rock ? c.bounds.center : go.transform.position);
                    var tree = go.GetComponent<TreeBase>() != null;
                    if (SegDist2(q, u, v) > road.Half + (rock ? 0.2f : tree ? 1.4f : 0.6f)) continue;
                    done.Add(go); Remove(go, ref n);
                }
            }
        }

        /// <summary>
        /// Removes trees and logs whose trunk lies within a crown radius of the house footprint
        /// shrunk by 0.8 m per side. The radius is guessed from the object's name: oak 5.5 m, pine
        /// or fir 2.2 m, small 1.8 m, other 3.2 m.
        /// </summary>
        static int ClearCanopy(Vector3 pos, Quaternion rot, Blueprint bp)
        {
            var cx0 = -bp.HalfW + 0.8f; var cx1 = bp.HalfW - 0.8f;
            var cz0 = -bp.HalfD + 0.8f; var cz1 = bp.HalfD - 0.8f;
            var inv = Quaternion.Inverse(rot);
            var half = new Vector3(bp.HalfW + 6f, 10f, bp.HalfD + 6f);
            var done = new HashSet<GameObject>();
            var n = 0;
            foreach (var c in Physics.OverlapBox(pos + Vector3.up * 5f, half, rot, ~0, QueryTriggerInteraction.Collide))
            {
                var go = Roads.Vegetation(c);
                if (go == null || !done.Add(go)) continue;
                if (go.GetComponent<TreeBase>() == null && go.GetComponent<TreeLog>() == null) continue;
                var name = go.name.ToLowerInvariant();
                var cr = name.Contains("oak") ? 5.5f : name.Contains("pine") || name.Contains("fir") ? 2.2f :
                    name.Contains("small") ? 1.8f : 3.2f;
                var l = inv * (go.transform.position - pos);
                // dx and dz are the distances outside the shrunk footprint and are zero inside it.
                var dx = Mathf.Max(cx0 - l.x, 0f, l.x - cx1); var dz = Mathf.Max(cz0 - l.z, 0f, l.z - cz1);
                if (dx * dx + dz * dz > cr * cr) continue;
                Remove(go, ref n);
            }
            return n;
        }

        /// <summary>
        /// True only when the network scene exists and the centre and four points at distance R
        /// along the axes are loaded.
        /// </summary>
        static bool AreaReady(Vector3 c, float R)
        {
            var zn = ZNetScene.instance;
            if (zn == null) return false;
            foreach (var o in new[] { Vector3.zero, new Vector3(R, 0, 0), new Vector3(-R, 0, 0), new Vector3(0, 0, R), new Vector3(0, 0, -R) })
                if (!zn.IsAreaReady(c + o)) return false;
            return true;
        }

        /// <summary>
        /// Random point on a painted road stretch; falls back to the site position without a cached
        /// plan and to the plaza when nothing is painted.
        /// </summary>
        public static Vector3 StreetPoint(SiteData s)
        {
            if (!plans.TryGetValue(s.Id, out var p)) return Sites.Pos(s);
            var opts = new List<int>();
            for (var i = 0; i < p.Roads.Count && i < s.RoadB.Count; i++) if (s.RoadB[i] >= 0f) opts.Add(i);
            if (opts.Count == 0) return p.W(p.Plaza);
            var ri = opts[UnityEngine.Random.Range(0, opts.Count)];
            Vector2 tan;
            var q = p.Roads[ri].At(UnityEngine.Random.Range(s.RoadA[ri], s.RoadB[ri]), out tan);
            return p.W(q);
        }
        public static bool Busy(SiteData s) => building.Contains(s.Id);

        /// <summary>Player asks for a look change: tear everything down and start over.</summary>
        public static void Reset(SiteData s, int style)
        {
            s.Style = style; s.VillageV = 1;
            s.PlotRole.Clear(); s.PlotWant.Clear(); s.PlotLv.Clear(); s.PlotGrp.Clear();
            s.NoUp.Clear(); s.News.Clear(); Forget(s.Id);
        }

        /// <summary>
        /// Plans by site Id; PlanOf rebuilds one when the site's style changes.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, Plan> plans = new System.Collections.Generic.Dictionary<int, Plan>();
        /// <summary>
        /// Ids of sites whose build coroutine is running; Busy reads this set and Tick's watchdog
        /// clears stale entries.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<int> building = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Time each build started, for the 600 s watchdog in Tick.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, float> buildStart = new System.Collections.Generic.Dictionary<int, float>();
    }
}
