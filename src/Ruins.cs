using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Ruined buildings. A raid can burn a block down: it stays as a ruin, stops producing, its
    // settlers are removed and most of its standing parts are torn down. Rebuilding it takes
    // resources rather than being a click.
    public static class Ruins
    {
        public const string Key    = "anno_ruin";
        public const string VisKey = "anno_ruinv";          // the burnt remains have been torn down
        public const string CauseKey = "anno_ruinc";        // who did it

        // ---------- what a block is ----------

        public static bool Is(ZDO z)     { return z != null && z.GetInt(Key, 0) > 0; }
        public static bool Is(AnnoBuilding b) { return b != null && b.Valid && Is(b.NV.GetZDO()); }
        public static string Cause(AnnoBuilding b)
        { return b == null || !b.Valid ? "" : b.NV.GetZDO().GetString(CauseKey, "raiders"); }

        // The storehouse and the harbour never burn down, so they are never ruined. Everything
        // else can be.
        public static bool CanRuin(BDef d) { return d != null && d.Type != BType.Lager && d.Type != BType.Hafen; }

        // Flip one built block into a ruin. Its stock is lost, its settlers are removed, and
        // what is left of it is torn down.
        public static void Ruin(ZDO z, string cause)
        {
            if (z == null || Is(z)) return;
            var bt = (BType)z.GetInt("anno_bld", 0);
            if (!CanRuin(Defs.Get(bt))) return;
            // Ownership is taken first so the flags written below are the owner's and get
            // replicated.
            if (!z.IsOwner()) try { z.SetOwner(ZDOMan.GetSessionID()); } catch (System.Exception ex) { Plugin.Quiet(ex, "Defense.cs:113"); }
            z.Set(Key, 1);
            z.Set(CauseKey, cause ?? "raiders");
            z.Set("anno_res", 0);                                           // its stock went up with it
            var bid = z.GetInt("anno_bid", 0);
            foreach (var s in Settler.All.ToList())
                if (s != null && s.HutBid == bid && bid != 0)
                {
                    var nvs = s.GetComponent<ZNetView>();
                    if (nvs != null && nvs.IsValid()) { nvs.ClaimOwnership(); ZNetScene.instance.Destroy(s.gameObject); }
                }
            // Tear down what is left of it.
            var inst = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
            var b = inst != null ? inst.GetComponent<AnnoBuilding>() : null;
            if (b != null) Apply(b);

            var bd = Defs.Get(bt);
            AnnoWorld.Note((bd != null ? bd.Name : "A building") + " destroyed by " + cause);
        }

        // ---------- tearing the remains down (owner side) ----------

        static MethodInfo miDestroy;

        public static void Apply(AnnoBuilding b)
        {
            // Only the owner tears down; the VisKey flag below makes sure this happens only once
            // for each ruin.
            if (b == null || !b.Valid || !b.NV.IsOwner()) return;
            var z = b.NV.GetZDO();
            if (!Is(z) || z.GetInt(VisKey, 0) > 0) return;
            z.Set(VisKey, 1);
            int g = b.Group;
            // Group 0 means no parts are linked to the block, but the flag stays set so this is
            // not tried again.
            if (g == 0) return;

            if (miDestroy == null) miDestroy = AccessTools.Method(typeof(WearNTear), "Destroy", new[] { typeof(HitData), typeof(bool) });
            int n = 0;
            foreach (var wn in UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
            {
                if (wn == null) continue;
                var nv = wn.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || nv.GetZDO().GetInt("anno_grp", 0) != g) continue;
                // Other blocks of our own that share the group are skipped, so a fire never takes
                // them down with it.
                if (nv.GetZDO().GetInt("anno_bld", 0) > 0) continue;                // our own building block
                var name = Util.PrefabName(wn.gameObject).ToLowerInvariant();
                if (name.Contains("floor") || name.Contains("stair")) continue;     // the hull stays

                // Beams and posts go about four in ten, the rest about eight in ten.
                bool beam = name.Contains("pole") || name.Contains("beam");
                int keepPct = beam ? 40 : 80;
                // Parts are picked by their id hash, not at random, so the choice stays the same
                // on every client and every run; a keepPct of 40 takes the parts whose hash mod
                // 100 is 0 to 39.
                if ((nv.GetZDO().m_uid.GetHashCode() & int.MaxValue) % 100 >= keepPct) continue;

                nv.ClaimOwnership();
                try
                {
                    if (miDestroy != null) miDestroy.Invoke(wn, new object[] { null, true });
                    else ZNetScene.instance.Destroy(wn.gameObject);
                }
                catch (System.Exception ex)
                {
                    Plugin.Quiet(ex, "Defense.cs:154");
                    ZNetScene.instance.Destroy(wn.gameObject);
                }
                n++;
            }
            Plugin.Log("[Ruine] " + b.Def.Name + ": " + n + " Teile eingerissen");
        }

        // ================================================================================= repair

        // What it takes to build this back. Half of its original cost, at least one of each, or
        // wood if it had no cost.
        public static Dictionary<string, int> RebuildCost(BDef d)
        {
            var o = new Dictionary<string, int>();
            // Integer halving rounded down with a floor of 1: a cost of 5 becomes 2, and a cost of
            // 1 stays 1.
            foreach (var kv in Economy.CostOf(d)) o[kv.Key] = Mathf.Max(1, kv.Value / 2);
            if (o.Count == 0) o["Wood"] = 10;
            return o;
        }

        public static string Rebuild(AnnoBuilding b, MonoBehaviour runner)
        {
            var cost = RebuildCost(b.Def);
            if (!DevTools.FreeBuild && !Economy.Has(cost))
                return "Missing: " + string.Join(", ", cost.Where(kv => Economy.Count(kv.Key) < kv.Value)
                                                            .Select(kv => (kv.Value - Economy.Count(kv.Key)) + " " + Defs.Nice(kv.Key))
                                                            .ToArray());
            if (Is(b) && Plans.Has(b))
            {
                var res = Plans.Repair(b, runner, cost);
                // A null result or "Nothing is missing" both mean the plan is done, so the ruin
                // flags are cleared.
                if (res != null && res != Plans.Intact) return res;
                b.NV.ClaimOwnership();                                          // end the ruin where it stands
                // Both flags are reset, so the block can be ruined and torn down again later.
                var z = b.NV.GetZDO(); z.Set(Key, 0); z.Set(VisKey, 0);
                return null;
            }
            var err = HouseGen.Rebuild(b, runner);
            if (err != null) return err;
            if (!DevTools.FreeBuild) Economy.Spend(cost);
            return null;
        }

        public static int AfterRaid(Vector3 near, int count, string who)
        {
            var cand = Ledger.Buildings
                .Where(e => CanRuin(e.Def) && !Is(e.Z))
                .OrderBy(e => (e.Pos - near).sqrMagnitude).Take(6).ToList();
            int done = 0;
            foreach (var e in cand.OrderBy(_ => UnityEngine.Random.value).Take(count))
            {
                Ruin(e.Z, who);
                done++;
                AnnoMode.Notify(e.Def.Name + " was burned down by " + who + " – rebuild it", "Show",
                                () => AnnoMode.LookAt(e.Pos));
            }
            return done;
        }
    }
}
