/*
 * Tracks upgrade levels 1 to 3 of work buildings in each building's ZDO and carries out upgrades.
 * Upgrade checks Blocker first. A step to level 2 places a small annex blueprint beside the main
 * building through Place and then renovates it in the current age. The step to level 3 looks up an
 * age design through AgeDesign, and Rebuild tears the old group down and builds it anew. Set
 * writes the level to every building sharing the group, so all parts of one complex report the
 * same level, while UpgradeSpots previews the same placements and Restore re-places missing
 * annexes up to a stored level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Ausbaustufen für Arbeitsgebäude: Stufe 2 setzt einen kleinen Anbau neben den Hauptbau,
    // Stufe 3 baut das Gebäude im Stil des laufenden Zeitalters neu. Der Ausbau kostet Geld,
    // Holz, Stein und etwas Material des laufenden Zeitalters.
    public static class Levels
    {
        /// <summary>
        /// Highest level. Of, Mult and the level checks clamp or compare against it, and the step
        /// that reaches it is tried as a full rebuild first.
        /// </summary>
        public const int Max = 3;
        /// <summary>
        /// ZDO key holding the side of the first annex: 1 for right, -1 for left, and 0 while none
        /// has been placed.
        /// </summary>
        public const string SideKey = "anno_axside";
        public const string AnnexKey = "anno_ax";

        /// <summary>
        /// Houses never upgrade, and any other type needs a key from Annex, so a null definition or
        /// an unlisted type returns false.
        /// </summary>
        public static bool Upgradeable(BDef d)
            => d != null && !d.IsHouse && Annex(d.Type) != null;

        /// <summary>
        /// A missing ZDO reads as level 1, and stored values are clamped to 1..3, so a stored 0
        /// reads as 1 and a stored 7 as 3.
        /// </summary>
        public static int Of(ZDO z) => z == null ? 1 : Mathf.Clamp(z.GetInt("anno_lvl", 1), 1, Max);
        /// <summary>
        /// Null or invalid buildings count as level 1.
        /// </summary>
        public static int Of(AnnoBuilding b) => b == null || !b.Valid ? 1 : Of(b.NV.GetZDO());

        // Wirkung eines Levels: +50% je Stufe über der eins
        public static float Mult(int lv) => 1f + 0.5f * (Mathf.Clamp(lv, 1, Max) - 1);
        /// <summary>
        /// Level 1 gives 1.0, level 2 gives 1.5 and level 3 gives 2.0.
        /// </summary>
        public static float Mult(AnnoBuilding b) => Mult(Of(b));

        // Schlüssel der Anbau- und Stufe-3-Baupläne; null = nicht ausbaubar
        public static string Annex(BType t) => t switch
        {
            BType.Holzfaeller => "wood",
            BType.Sammler => "forage",
            BType.Jaeger => "hunt",
            BType.Steinbruch => "stone",
            BType.Imkerei => "bee",
            BType.Raeucherei => "smoke",
            BType.Koehlerei => "coal",
            BType.Brauerei => "mead",
            BType.Karottenhof or BType.Gerstenhof => "farm",
            BType.Muehle => "mill",
            BType.Baeckerei => "bake",
            BType.Lager => "store",
            BType.Kaserne => "barracks",
            BType.Waffenschmied => "smith",
            BType.Spaeherhuette => "scout",
            BType.Skaldenfeuer => "skald",
            _ => null
        };

        // Beschreibung der Wirkung eines Levels
        public static string Effect(BDef d, int lv)
        {
            // Percent above base: level 1 gives 0, level 2 gives 50 and level 3 gives 100.
            int pct = Mathf.RoundToInt((Mult(lv) - 1f) * 100f);
            // Types whose level changes capacity or counts rather than speed are handled first.
            // All others fall through to the speed or yield texts below.
            switch (d.Type)
            {
                // The bracketed figure is the capacity times the level, so at level 3 it shows
                // three times the per-warehouse amount.
                case BType.Lager:      return $"Storage +{Economy.CapPerWarehouse} of each good ({Economy.CapPerWarehouse * lv} in this warehouse)";
                case BType.Kaserne:    return $"Squad size {Military.SquadMaxFor(lv)}";
                case BType.Spaeherhuette: return $"{Scouts.PerLodgeFor(lv)} scouts, faster training";
                case BType.Skaldenfeuer: return $"+{pct}% knowledge";
            }
            // A production cycle (Seconds > 0) takes precedence over the farm and hunting job
            // checks.
            if (d.Seconds > 0) return $"Produces {pct}% faster";
            if (d.Job == Job.Farm) return $"+{pct}% harvest";
            if (d.Job == Job.Jagd) return $"Hunts {pct}% faster";
            return $"Works {pct}% faster, resources regrow faster";
        }

        /// <summary>
        /// Both branches add material of the current age to a base of wood, stone and coins through
        /// Styles.Plus. The rebuild branch uses larger base amounts and passes 2 instead of 1 to
        /// Styles.Material.
        /// </summary>
        public static Dictionary<string, int> Cost(BDef d, int toLevel)
        {
            // Wood scales with the building's own wood cost, or 20 when it has none. For example,
            // a cost of 20 wood asks 20 for level 2 and max(25, 30) = 30 for level 3.
            int wood = d.Cost.TryGetValue("Wood", out int w) ? w : 20;
            // Every target level up to 2 gets the annex price, so only level 3 reaches the rebuild
            // price.
            if (toLevel <= 2)  // Anbau = kleines Zusatzgebäude: Holz + etwas Stein + Geld
                return Styles.Plus(new Dictionary<string, int> { { "Wood", Mathf.Max(15, wood) }, { "Stone", 10 }, { "Coins", 25 } },
                                   Styles.Material(Ages.Current, 1));
            // Stufe 3: Neubau, höhere Kosten
            return Styles.Plus(new Dictionary<string, int> { { "Wood", Mathf.Max(25, Mathf.RoundToInt(wood * 1.5f)) }, { "Stone", 25 }, { "Coins", 80 } },
                               Styles.Material(Ages.Current, 2));
        }

        // Stufe 3 = neu im aktuellen Zeitalter: ein Zeitalter höher als das Gebäude selbst
        public static int AgeNeeded(BDef d, int toLevel) => toLevel < Max ? d.Tier : d.Tier + 1;

        /// <summary>
        /// Returns a player-facing reason why the next level can't start, or null when it can. The
        /// checks run in the order full level, renovation, age, cost, so only the first failing one
        /// is reported.
        /// </summary>
        public static string Blocker(AnnoBuilding b)
        {
            int next = Of(b) + 1;
            if (next > Max) return "Fully upgraded";
            if (Styles.Busy(b)) return "Renovation in progress";
            // Only level 3 asks for one age above the building's own tier, as AgeNeeded shows.
            int need = AgeNeeded(b.Def, next);
            // DevTools.AllTiers skips the age check and DevTools.FreeBuild skips the cost check.
            if (!DevTools.AllTiers && Ages.Current < need)
                return $"Level {next} needs {Ages.Name(need)}";
            // Each short good is listed as its shortfall followed by Defs.Nice of its key. For
            // example, needing 30 wood with 12 in stock gives the count 18.
            if (!DevTools.FreeBuild && !Economy.Has(Cost(b.Def, next)))
                return "Missing: " + string.Join(", ", Cost(b.Def, next).Where(kv => Economy.Count(kv.Key) < kv.Value)
                                .Select(kv => (kv.Value - Economy.Count(kv.Key)) + " " + Defs.Nice(kv.Key)).ToArray());
            return null;
        }
        /// <summary>
        /// Loads the blueprint stored under "anno_ax_" plus the Annex key. It returns null when no
        /// such import exists or FreePlan throws, and callers treat that as no annex.
        /// </summary>
        static Blueprint AnnexPlan(BDef d)
        {
            var p = Imports.ByStem("anno_ax_" + Annex(d.Type));
            if (p == null) return null;
            try { return Imports.FreePlan(p); }
            catch (Exception e) { Plugin.Quiet(e, "Levels.cs:95"); return null; }
        }

        // Stufe 2->3: das Gebäude wird im Stil des aktuellen Zeitalters neu gebaut,
        // die alten Teile verschwinden.
        static readonly Dictionary<string, Vector2> designSize = new Dictionary<string, Vector2>();
        /// <summary>
        /// Preview footprint for UpgradeSpots. Free means unblocked, and Rebuild marks a full
        /// level-3 footprint rather than an annex.
        /// </summary>
        public struct Spot { public Vector3 Center; public Quaternion Rot; public float HalfW, HalfD; public bool Free; public bool Rebuild; }

        /// <summary>
        /// Returns null on success, otherwise a reason. The cost is spent here for annex steps and
        /// inside Rebuild for the level-3 rebuild.
        /// </summary>
        public static string Upgrade(AnnoBuilding b, MonoBehaviour runner)
        {
            var why = Blocker(b);
            if (why != null) return why;
            int cur = Of(b);
            // If no level-3 design loads for any allowed age, the code falls through, and level 3
            // is then reached with an annex just like level 2.
            if (cur + 1 >= Max)                                  // Stufe 2 -> 3
            {
                int age;
                var full = AgeDesign(b.Def, out age);
                if (full != null) return Rebuild(b, full, age, runner);
            }
            // When Place returns a coroutine, it has already stored the new level. A null result
            // means there is no annex plan or no free side.
            var annex = Place(b, cur + 1);                       // Stufe 1 -> Stufe 2
            // The level still rises, just without an annex. Side 0 leaves any stored side
            // untouched.
            if (annex == null) Set(b, cur + 1, 0);               // kein Anbau möglich: Stufe ohne Anbau
            if (!DevTools.FreeBuild) Economy.Spend(Cost(b.Def, cur + 1));
            // Then runs the annex build and the renovation in sequence, so the renovation starts
            // only after the annex coroutine has finished.
            runner.StartCoroutine(Then(annex, b, Ages.Current));
            Plugin.Log($"[Ausbau] {b.Def.Name} -> Stufe {cur + 1}{(annex == null ? " (ohne Anbau, kein Platz)" : "")}");
            return null;
        }
        // Anbau abwarten, dann im laufenden Zeitalter renovieren
        static IEnumerator Then(IEnumerator annex, AnnoBuilding b, int age)
        {
            // A null annex goes straight to the renovation.
            if (annex != null) yield return annex;
            // An age of 0 or lower skips the renovation.
            if (age > 0) yield return Styles.Renovate(b, age, false);
        }

        /// <summary>
        /// For example, a mill at age 2 gives "anno_l3_mill_2".
        /// </summary>
        public static string DesignStem(BDef d, int age) => "anno_l3_" + Annex(d.Type) + "_" + age;
        // neuester verfügbarer Entwurf <= Zeitalter; Ergebnis-Zeitalter wird an den Entwurf angeglichen
        public static Blueprint AgeDesign(BDef d, out int age)
        {
            // The search starts at the current age, raised to min when it is lower and clamped to
            // Ages.Max, then walks down. For example, tier 1 at current age 3 tries age 3, then
            // age 2.
            int min = AgeNeeded(d, Max);
            age = Mathf.Clamp(Mathf.Max(Ages.Current, min), 0, Ages.Max);
            for (var a = age; a >= min; a--)
            {
                // Missing stems are skipped. A plan that throws is logged, and the next older age
                // is tried.
                var p = Imports.ByStem(DesignStem(d, a)); if (p == null) continue;
                try { age = a; return Imports.BuildingPlan(d, p); }
                catch (Exception e) { Plugin.Warn("Stufe-3-Plan " + p.Stem + ": " + e.Message); }
            }
            // When nothing loads, age keeps its starting value, and callers act on the null
            // result.
            return null;
        }

        /// <summary>
        /// Replaces the whole group with the design at the old centre and yaw. It returns a reason
        /// if the spot is blocked, otherwise null after starting the build.
        /// </summary>
        static string Rebuild(AnnoBuilding b, Blueprint design, int age, MonoBehaviour runner)
        {
            var d = b.Def; var z = b.NV.GetZDO(); int grp = b.Group, bid = b.Bid;
            Vector3 center; float yaw;
            HouseGen.CenterOf(b, out center, out yaw);
            var rot = Quaternion.Euler(0f, yaw, 0f);
            // The parts are copied, so the level, style and ID set below go onto the copies and
            // not onto the design's own parts.
            var p = new Blueprint { Type = design.Type, HalfW = design.HalfW, HalfD = design.HalfD };
            bool first = true;
            foreach (var q in design.Parts)
            {
                var c = new BPPart { Prefab = q.Prefab, Pos = q.Pos, Rot = q.Rot, Yaw = q.Yaw, Tag = q.Tag };
                // Only tagged parts receive the level and the style.
                if (q.Tag != BType.None)
                {
                    c.Level = Max; c.Style = age;
                    // Only the first tagged part can take over the old build ID, and only for a
                    // job building whose ID is nonzero.
                    if (first && d.Job != Job.None && bid != 0) c.Bid = bid; // Arbeitsgebäude: Bau-ID übernehmen
                    first = false;
                }
                p.Parts.Add(c);
            }
            var at = new Vector3(center.x, HouseGen.TargetHeight(center, rot, p), center.z);
            // The old group's own pieces are excluded from the collision check because they are
            // about to be removed.
            if (HouseGen.BlockedExcept(p, at, rot, grp)) return "Not enough space for the new building – something stands in the way";
            // Payment happens only after the space check passes and before anything is destroyed.
            if (!DevTools.FreeBuild) Economy.Spend(Cost(d, Max));
            // The "anno_free" flag is read here, and for crop buildings with a stored field size
            // the field rectangle is too. Both are read before destruction and passed on to the
            // new build.
            bool was = z.GetBool("anno_free");
            Vector4? fld = null;
            if (d.Crop != null && z.GetFloat("anno_fs") > 0f)
                fld = new Vector4(z.GetFloat("anno_fx"), z.GetFloat("anno_fz"), z.GetFloat("anno_fs"), z.GetFloat("anno_fyaw"));
            // Lagerware vor dem Abriss herausnehmen und an den Neubau weitergeben
            var stock = b.Type == BType.Lager ? HouseGen.TakeStock(b) : null;
            Plans.Forget(grp);
            // Every view of the group within 60 units is destroyed except plants, pickables and
            // settlers, which survive the rebuild. Ownership is claimed before each destroy.
            foreach (var v in HouseGen.GroupViews(b.gameObject, grp, 60f))
                if (v != null && v.IsValid() && v.GetComponent<Plant>() == null && v.GetComponent<Pickable>() == null && v.GetComponent<Settler>() == null)
                {
                    v.ClaimOwnership(); ZNetScene.instance.Destroy(v.gameObject);
                }
            // The new build keeps the old group and gets Max as its tier and the design age as its
            // style.
            runner.StartCoroutine(HouseGen.Build(p, at, rot, d.Name, d, 0, stock, was, grp, tier: Max, style: age, finalBlock: true, keepField: fld));
            Plugin.Log($"[Ausbau] {d.Name} -> Stufe {Max}, Neubau im Stil von {Ages.Name(age)}");
            return null;
        }

        // Sicherheitsnetz: fehlende Anbauten bis zur gespeicherten Stufe nachziehen
        public static IEnumerator Restore(AnnoBuilding b, int level)
        {
            // Re-runs annex placement for each level from 2 up to the stored level, capped at Max,
            // one after another. Level 3 also gets an annex here rather than a rebuild.
            if (b == null || !b.Valid || !Upgradeable(b.Def)) yield break;
            for (int lv = 2; lv <= Mathf.Min(level, Max); lv++)
            {
                // This is checked every round because the building can vanish while an earlier
                // annex is building.
                if (b == null || !b.Valid) yield break;
                var c = Place(b, lv);
                // When no annex fits, the level is still set.
                if (c == null) Set(b, lv, 0); else yield return c;
            }
        }

        // Anbau seitlich: "anno_axside" 1 = rechts, -1 = links; ist noch keine Seite
        // belegt, beide Seiten versuchen, sonst die Gegenseite.
        static IEnumerator Place(AnnoBuilding b, int toLevel)
        {
            // Returns null when there is no annex plan or no allowed side is free. Otherwise it
            // sets the level and returns the build coroutine without starting it.
            var ax = AnnexPlan(b.Def); if (ax == null) return null;
            var z = b.NV.GetZDO();
            Vector3 center; float yaw;
            HouseGen.CenterOf(b, out center, out yaw);
            var rot = Quaternion.Euler(0f, yaw, 0f);
            // The main half extents default to 4 when the ZDO stores none.
            float hw = z.GetFloat("anno_hw", 4f), hd = z.GetFloat("anno_hd", 4f);
            int pref = z.GetInt(SideKey, 0);
            // With no stored side, right is tried before left. With a stored side, only the
            // opposite one is tried, so a second annex lands across from the first.
            int[] sides = pref != 0 ? new[] { -pref } : new[] { 1, -1 };
            int grp = b.Group;
            foreach (var side in sides)
            {
                var pos = AnnexPos(ax, center, rot, hw, hd, side);
                if (!AnnexFree(ax, pos, rot, grp)) continue;
                // Only the first annex records its side; later ones pass 0, so the stored side
                // stays.
                Set(b, toLevel, pref == 0 ? side : 0);
                Plugin.Log($"[Ausbau] {b.Def.Name} -> Stufe {toLevel} (Anbau {(side > 0 ? "rechts" : "links")})");
                return HouseGen.Build(ax, pos, rot, b.Def.Name + $" (Level {toLevel})",
                                      null, 0, null, false, grp, level: toLevel, tier: 1);
            }
            return null;
        }

        /// <summary>
        /// Works in the main building's local frame. For example, hw 4 and an annex HalfW of 3 on
        /// the right give x = 6.5, overlapping the main footprint by 0.5, and z = annex HalfD minus
        /// hd lines both back edges up at -hd.
        /// </summary>
        static Vector3 AnnexPos(Blueprint ax, Vector3 center, Quaternion rot, float hw, float hd, int side)
        {
            var pos = center + rot * new Vector3(side * (hw + ax.HalfW - 0.5f), 0f,
                                                 ax.HalfD - hd);
            // The height comes from TargetHeight, and AnnexFree then checks it against the water
            // level.
            pos.y = HouseGen.TargetHeight(pos, rot, ax);
            return pos;
        }
        /// <summary>
        /// A spot is free only if nothing outside the group blocks it, no sample point is a road
        /// cell, and it sits at least 0.5 above AnnoWorld.Water.
        /// </summary>
        static bool AnnexFree(Blueprint ax, Vector3 pos, Quaternion rot, int group)
            => !HouseGen.BlockedExcept(ax, pos, rot, group) && !OnRoad(ax, pos, rot) && pos.y >= AnnoWorld.Water + 0.5f;

        /// <summary>
        /// Computes the footprints Upgrade would use, without placing anything. It returns an empty
        /// list for invalid, non-upgradeable or fully upgraded buildings.
        /// </summary>
        public static List<Spot> UpgradeSpots(AnnoBuilding b)
        {
            var spots = new List<Spot>();
            if (b == null || !b.Valid || !Upgradeable(b.Def)) return spots;
            int cur = Of(b);
            if (cur >= Max) return spots;
            Vector3 center; float yaw;
            HouseGen.CenterOf(b, out center, out yaw);
            var rot = Quaternion.Euler(0f, yaw, 0f);
            int grp = b.Group;
            if (cur + 1 >= Max)                                  // Stufe 2 -> 3: komplette Neugestalt
            {
                // The design size is cached per type and current age, because AgeDesign loads
                // blueprints. A zero entry records that no design exists.
                var key = b.Def.Type + "/" + Ages.Current; // Design-Größe cachen
                if (!designSize.TryGetValue(key, out var sz))
                {
                    int age;
                    var full = AgeDesign(b.Def, out age);
                    sz = full != null ? new Vector2(full.HalfW, full.HalfD) : Vector2.zero;
                    designSize[key] = sz;
                }
                // With a design, the single rebuild footprint is returned. Without one, the method
                // falls through to annex spots, matching Upgrade.
                if (sz.x > 0f)
                {
                    // A blueprint holding only the half extents is enough for the height and
                    // blocking checks.
                    var dummy = new Blueprint { HalfW = sz.x, HalfD = sz.y };
                    var fp = new Vector3(center.x, HouseGen.TargetHeight(center, rot, dummy), center.z);
                    spots.Add(new Spot { Center = fp, Rot = rot, HalfW = sz.x, HalfD = sz.y,
                        Free = !HouseGen.BlockedExcept(dummy, fp, rot, grp), Rebuild = true });
                    return spots;
                }
            }
            var ax = AnnexPlan(b.Def); if (ax == null) return spots;
            var z = b.NV.GetZDO();
            float hw = z.GetFloat("anno_hw", 4f), hd = z.GetFloat("anno_hd", 4f);
            int pref = z.GetInt(SideKey, 0);
            // Uses the same side order as Place, with one spot per side tried.
            foreach (var side in pref != 0 ? new[] { -pref } : new[] { 1, -1 })
            {
                var pos = AnnexPos(ax, center, rot, hw, hd, side);
                spots.Add(new Spot { Center = pos, Rot = rot, HalfW = ax.HalfW, HalfD = ax.HalfD,
                                     Free = AnnexFree(ax, pos, rot, grp) });
            }
            return spots;
        }
        /// <summary>
        /// Writes the level to b and to every valid building sharing its nonzero group, claiming
        /// ownership of each ZDO first. Group 0 means only b, and the side is written only when it
        /// is nonzero.
        /// </summary>
        static void Set(AnnoBuilding b, int lv, int side)
        {
            var all = AnnoBuilding.All.Where(x => x != null && x.Valid && (x == b || (b.Group != 0 && x.Group == b.Group))).ToList();
            // b is updated even when All doesn't list it.
            if (!all.Contains(b)) all.Add(b);
            foreach (var x in all)
            {
                x.NV.ClaimOwnership();
                var z = x.NV.GetZDO();
                z.Set("anno_lvl", lv);
                if (side != 0) z.Set(SideKey, side);
            }
        }
        /// <summary>
        /// Samples a 3 by 3 grid over the footprint, inset 1.2 from each edge; for example, HalfW 3
        /// gives local x values of -1.8, 0 and 1.8. Any road cell among the nine points counts.
        /// </summary>
        static bool OnRoad(Blueprint bp, Vector3 pos, Quaternion rot)
        {
            for (int nx = -1; nx <= 1; nx++)
                for (int nz = -1; nz <= 1; nz++)
                    if (Roads.IsRoadCell(pos + rot * new Vector3(nx * (bp.HalfW - 1.2f), 0f, nz * (bp.HalfD - 1.2f))))
                        return true;
            return false;
        }
    }
}
