using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    public static class Scouts
    {
        public const int PerLodge = 2;
        // per-lodge head count grows with the upgrade level
        public static int PerLodgeFor(int lv) { return PerLodge + (Mathf.Clamp(lv, 1, 3) - 1); }
        public static int PerLodgeOf(AnnoBuilding b) { return PerLodgeFor(Levels.Of(b)); }
        public const float TrainSeconds = 20f;
        public const float Sight = 48f;
        public const float MaxRange = 2200f;
        public const float Speed = 6f;    // a man on wilderness trails
        private const float MaxWet = 40f; // a scout wades through shallows, never further out

        static float t;

        // coins and wood per scout
        public static readonly Dictionary<string, int> TrainCost = new Dictionary<string, int>
        { { "Coins", 10 }, { "Wood", 5 } };

        public static int Queue(AnnoBuilding b)
        {
            if (b != null && b.Valid) return b.NV.GetZDO().GetInt("anno_queue", 0);
            return 0;
        }
        static void SetQueue(AnnoBuilding b, int n)
        {
            if (b != null && b.Valid && b.NV.IsOwner()) b.NV.GetZDO().Set("anno_queue", Mathf.Max(0, n));
        }
        // training queued across every lodge
        public static int QueuedTotal()
        {
            return Ledger.Of(BType.Spaeherhuette).Sum(e => e.Z.GetInt("anno_queue", 0));
        }

        public static string Train(AnnoBuilding b)
        {
            // Queued scouts count toward the cap, so at level 1 (cap 2) one living plus one queued
            // blocks another order.
            if (Roster.Scouts(b.Bid) + Queue(b) >= PerLodgeOf(b))
                return "This lodge already has " + PerLodgeOf(b) + " scouts";
            if (!DevTools.FreeBuild)
            {
                if (Economy.FreeWorkers(1) <= 0) return "No free Vikings – every Viking already has a job";
                if (!Economy.Has(TrainCost))
                    return "Missing: " + string.Join(", ", TrainCost.Where(kv => Economy.Count(kv.Key) < kv.Value)
                        .Select(kv => (kv.Value - Economy.Count(kv.Key)) + " " + Defs.Nice(kv.Key)).ToArray());
                Economy.Spend(TrainCost);
            }
            // Ownership is claimed before SetQueue because it writes only while this session owns
            // the view.
            b.NV.ClaimOwnership();
            SetQueue(b, Queue(b) + 1);
            return null;
        }

        // is a scout visibly out there? then its route must stay untouched
        public static bool Watched(Vector3 p)
        {
            Vector3 cam = AnnoMode.Active ? AnnoMode.Focus
                : (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : p);
            Vector3 d = p - cam; d.y = 0f;
            // Within 60 m on the ground plane of the camera focus or local player counts as
            // watched; with neither, p compares with itself and is always watched.
            return d.magnitude < 60f;
        }
        static readonly Dictionary<int, Vector3> lodgePos = new Dictionary<int, Vector3>();

        static readonly System.Random rnd = new System.Random();

        public static void TickLodge(AnnoBuilding b, float dt)
        {
            lodgePos[b.Bid] = b.transform.position;  // remembered for when this zone is asleep
            int n = Queue(b);
            if (n <= 0) { b.ProdTimer = 0f; b.Status = "Ready"; return; }
            // The queue is cleared without refund when the lodge is already full.
            if (Roster.Scouts(b.Bid) >= PerLodgeOf(b)) { SetQueue(b, 0); return; }   // a player already filled it
            // The level multiplier speeds training; at 1.5 a 20 s scout takes about 13.3 s.
            b.ProdTimer += dt * Levels.Mult(b);
            b.Status = "Training " + Mathf.RoundToInt(b.ProdTimer / TrainSeconds * 100f) + "%";
            if (b.ProdTimer < TrainSeconds) return;
            b.ProdTimer = 0f;
            SetQueue(b, n - 1);
            // The queue is decremented before spawning, so a failed spawn loses that scout.
            try { Spawn(b); } catch (Exception e) { Plugin.Warn("Scout spawn: " + e); }
        }
        static void Spawn(AnnoBuilding b)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("AnnoViking") : null;
            if (prefab == null) return;
            Vector3 pos = b.transform.position + b.transform.right * 2f; pos.y = Util.Ground(pos) + .3f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            var nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();
            z.Set("anno_scout", true); Col.Stamp(z);
            z.Set("anno_hbid", b.Bid); z.Set("anno_job", (int)Job.Scout); z.Set("anno_tier", 2);
            Roster.NoteScout(b.Bid, z);
            // The mode and target are set before NewFrontier so the scout starts with a target.
            Order(z, SMode.Roam, Vector3.zero);  // no destination yet - it walks out on its own
            try { NewFrontier(z, pos); } catch (Exception e) { Plugin.Quiet(e, "Scouts.cs:451"); }
            // The component is added once; the prefab may already carry it.
            if ((object)go.GetComponent<Scout>() == null) go.AddComponent<Scout>();
            AnnoMode.Notify("A scout is ready and heads into the fog");
        }

        static void Place(ZDO z, Vector3 p)
        {
            p.y = AnnoWorld.Height(p) + 0.3f;
            Own(z);
            ZNetView nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
            if (nv != null)
            {
                ZNetView n = nv.GetComponent<ZNetView>();
                // Claiming the live view first lets MoveBody change the body this session does not
                // yet own.
                if (n != null && n.IsValid() && !n.IsOwner()) n.ClaimOwnership();
                Expeditions.MoveBody(nv.gameObject, p);
            }
            // The ZDO is set as well so the position also holds when the zone is unloaded.
            z.SetPosition(p);
        }
        // drop the scout where it now stands and re-seed its hunt there
        public static void Land(ZDO z, Vector3 at)
        {
            Place(z, at);
            z.Set("anno_sbx", at.x); z.Set("anno_sbz", at.z);
            // NaN clears the target so the next Goal call picks a fresh frontier from the landing
            // spot.
            z.Set("anno_smode", SMode.Roam); z.Set("anno_stx", float.NaN);
            Fog.Reveal(at, Sight * Tech.ScoutRevealMult);
        }
        // step off onto the new land at `at`
        public static void Disembark(ZDO z, Vector3 at)
        {
            Place(z, at);
            // 0 means no ship, as FreeForShip also assumes.
            z.Set("anno_sship", 0);   // no longer part of any crew
            // NaN base means HasBase is false, so a Guard scout walks back to its lodge rather
            // than to the old base.
            z.Set("anno_sbx", float.NaN); z.Set("anno_sbz", float.NaN);
            z.Set("anno_smode", SMode.Guard);
        }
        // at home and within 10 m of its base
        public static bool AtBase(ZDO z, Vector3 pos)
        {
            if (!HasBase(z) || z.GetInt("anno_smode", 0) != SMode.Guard) return false;
            Vector3 b = Base(z);
            return new Vector2(b.x - pos.x, b.z - pos.z).magnitude < 10f;
        }

        // the live view's position when its zone is loaded, else the stored one
        public static Vector3 PosOf(ZDO z)
        {
            ZNetView nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
            if (nv == null) return z.GetPosition();
            return nv.transform.position;
        }

        public static void Order(ZDO z, int mode, Vector3 target)
        {
            // Aboard scouts ignore orders; they leave the ship only through Disembark or Land.
            if (z == null || IsAboard(z)) return;
            Own(z); z.Set("anno_smode", mode);
            // Return stores the target directly; Roam clears it so the next Goal call picks a new
            // frontier.
            if (mode == SMode.Return) { z.Set("anno_stx", target.x); z.Set("anno_stz", target.z); }
            else if (mode == SMode.Roam) z.Set("anno_stx", float.NaN);   // force a fresh frontier
        }
        /// <summary>
        /// Claims the ZDO for this session before writing; a failure is logged quietly and the
        /// write still goes ahead.
        /// </summary>
        static void Own(ZDO z) { try { if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID()); } catch (Exception e) { Plugin.Quiet(e, "Scouts.cs:330"); } }

        static readonly Dictionary<ZDOID, Track> track = new Dictionary<ZDOID, Track>();

        // where a scout heads next: at home it walks to its base or lodge, otherwise
        // to its current target or a fresh frontier
        public static bool Goal(ZDO z, Vector3 pos, out Vector3 goal)
        {
            int mode = z.GetInt("anno_smode", SMode.Guard);
            goal = pos;
            if (mode == SMode.Aboard) return false;
            if (mode == SMode.Guard && HasBase(z)) { goal = Base(z); return true; }
            if (mode == SMode.Guard)
            {
                int hb = z.GetInt("anno_hbid", 0);
                Vector3 lp;
                // the lodge that trained this scout - its spot is remembered, so it can
                // still be walked back to while the lodge's zone is unloaded
                AnnoBuilding lodge = LodgeOf(hb);
                // The position is refreshed here as well as in TickLodge; the goal is 3 m in front
                // of the lodge.
                if (lodge != null) { lp = lodge.transform.position + lodge.transform.forward * 3f; lodgePos[hb] = lodge.transform.position; }
                else if (!lodgePos.TryGetValue(hb, out lp)) lp = AnnoWorld.Home;
                goal = lp; return true;
            }
            float tx = z.GetFloat("anno_stx", float.NaN), tz = z.GetFloat("anno_stz", float.NaN);
            // NaN in anno_stx marks "no target yet"; if NewFrontier sets none, the current
            // position is used, so the goal falls under 3 m and Tick calls Reached.
            if (float.IsNaN(tx)) { NewFrontier(z, pos); tx = z.GetFloat("anno_stx", pos.x); tz = z.GetFloat("anno_stz", pos.z); }
            goal = new Vector3(tx, 0f, tz);
            goal.y = AnnoWorld.Height(goal);
            return true;
        }

        // reachable on foot: no more than MaxWet of water on the straight line
        public static bool OnFoot(Vector3 a, Vector3 b) { return Coast.WaterOnLine(a, b) <= MaxWet; }

        public static AnnoBuilding LodgeOf(int bid)
        {
            return AnnoBuilding.All.FirstOrDefault(b => b != null && b.Valid && b.Bid == bid && b.Type == BType.Spaeherhuette);
        }
        // an unloaded zone fakes nothing, so an unexplained 'missing' could be just
        // its own zone having gone quiet - only the recorded position counts
        public static bool LodgeKnownGone(int bid)
        {
            Vector3 p;
            // Counts as gone only when the lodge's remembered spot is in a loaded zone and no
            // lodge with that id exists; an unloaded zone proves nothing.
            return lodgePos.TryGetValue(bid, out p) && ZoneSystem.instance != null
                && ZoneSystem.instance.IsZoneLoaded(p) && LodgeOf(bid) == null;
        }

        // scouts trained by the given lodge
        public static List<ZDO> Of(int bid)
        {
            return Roster.ScoutZdos.Where(z => z != null && z.IsValid() && z.GetInt("anno_hbid", 0) == bid).ToList();
        }

        public static void Reached(ZDO z, Vector3 pos)
        {
            int mode = z.GetInt("anno_smode", SMode.Guard);
            if (mode == SMode.Guard) return;
            if (mode == SMode.Return) { Own(z); z.Set("anno_smode", SMode.Roam); }  // arrived home
            NewFrontier(z, pos);
        }

        // walked into water: pick a new landward spot nearby, else a fresh frontier
        public static void Blocked(ZDO z, Vector3 pos)
        {
            if (z.GetInt("anno_smode", SMode.Guard) == SMode.Guard) return;
            Own(z); z.Set("anno_smode", SMode.Roam);
            float shore = AnnoWorld.Water;
            // Twelve random tries at most; if none lands on high ground, a full frontier search
            // follows.
            for (int i = 0; i < 12; i++)
            {
                float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                // Candidate distance runs from 30 m to 30 + MaxWet, i.e. 30 to 70 m.
                float d = 30f + (float)rnd.NextDouble() * MaxWet;
                Vector3 c = new Vector3(pos.x + Mathf.Cos(a) * d, 0f, pos.z + Mathf.Sin(a) * d);
                // Requires 0.8 m above water, a wider margin than the 0.4 m Tick uses, so the new
                // target is not itself at the edge.
                if (AnnoWorld.Height(c) >= shore + 0.8f) { z.Set("anno_stx", c.x); z.Set("anno_stz", c.z); return; }
            }
            NewFrontier(z, pos);
        }

        static bool seaHintShown;

        // picks the next landward place and - once the whole foot course here really
        // is exhausted, not just this one hop - turns for home rather than wandering off
        static void NewFrontier(ZDO z, Vector3 pos)
        {
            Own(z);
            Vector3 goal;
            // Candidates are kept only when reachable on foot from the current position, so a
            // scout never gets a target across open water.
            if (Fog.Frontier(pos, AnnoWorld.Home, MaxRange, rnd, out goal, w => OnFoot(pos, w)))
            { z.Set("anno_stx", goal.x); z.Set("anno_stz", goal.z); return; }
            // this foot course is done; head home for another go rather than standing
            // around on the wrong side of the continent
            if (HasBase(z))
            {
                z.Set("anno_smode", SMode.Guard);
                AnnoMode.Toast("A scout has explored this coast and walks back to the ship");
                return;
            }
            z.Set("anno_smode", SMode.Guard);
            AnnoMode.Toast("A scout found no more land to explore on foot and returns");
            // The sea hint is shown once per session because the flag is static and never reset.
            if ( !seaHintShown )
            {
                seaHintShown = true;
                AnnoMode.Notify("Your scouts can't cross the sea. Build a Shipyard and a Harbor, then send a ship out to explore – it takes scouts along to other coasts.");
            }
        }

        /// <summary>
        /// A base exists only while anno_sbx holds a number; NaN is the "no base" marker.
        /// </summary>
        public static bool HasBase(ZDO z) { return z != null && !float.IsNaN(z.GetFloat("anno_sbx", float.NaN)); }
        public static Vector3 Base(ZDO z)
        {
            // Callers check HasBase first; the 0 defaults are used only when no base is stored.
            Vector3 b = new Vector3(z.GetFloat("anno_sbx", 0f), 0f, z.GetFloat("anno_sbz", 0f));
            b.y = AnnoWorld.Height(b);
            return b;
        }

        public static bool IsAboard(ZDO z) { return z != null && z.GetInt("anno_smode", SMode.Guard) == SMode.Aboard; }

        // scouts currently on board a given ship
        public static List<ZDO> Crew(int ship)
        {
            return Roster.ScoutZdos.Where(z => z != null && z.IsValid() && z.GetInt("anno_sship", 0) == ship).ToList();
        }

        // up to `max` scouts not on any ship, those at home first
        public static List<ZDO> FreeForShip(int max)
        {
            // Scouts with no ship; Guard ones sort first because OrderBy is stable, keeping roster
            // order inside each group.
            return Roster.ScoutZdos.Where(z => z != null && z.IsValid() && z.GetInt("anno_sship", 0) == 0)
                .OrderBy(z => z.GetInt("anno_smode", SMode.Guard) != SMode.Guard ? 1 : 0)
                .Take(max).ToList();
        }

        // actually put a scout member into the ship's hold
        public static void Board(ZDO z, int ship)
        {
            Own(z);
            z.Set("anno_sship", ship);
            z.Set("anno_smode", SMode.Aboard);
        }

        public static string LastInfo = "";

        public static void Tick(float dt)
        {
            if (!AnnoWorld.Loaded || ZNetScene.instance == null) return;
            t += dt;
            if (t < 0.5f) return;   // half-second steps
            float step = t; t = 0f;
            float shore = AnnoWorld.Water;
            // Accumulated time is consumed as one step, so a scout moves Speed * step; e.g. a 0.6
            // s step at 6 m/s moves at most 3.6 m.
            foreach (ZDO z in Roster.ScoutZdos.ToList())
            {
                if (z == null || !z.IsValid()) continue;
                ZNetView ln = ZNetScene.instance.FindInstance(z);
                // A loaded body has the current position; otherwise the stored ZDO position is
                // used, so unloaded scouts keep moving.
                Vector3 goal, pos = ln != null ? ln.transform.position : z.GetPosition();
                Watchdog(z, pos, step);
                // a scout in a live zone that is being watched walks on its own body;
                // everywhere else its ZDO is moved here
                if (ln != null && AnnoWorld.Live(ln.transform.position)
                    && Watched(ln.transform.position)) continue;
                if (!Goal(z, pos, out goal)) continue;
                Vector3 p = pos, d = new Vector3(goal.x - p.x, 0f, goal.z - p.z);
                // Within 3 m counts as arrival; the same radius is used by Watchdog to decide
                // whether a scout has moved.
                if (d.magnitude < 3f) { Reached(z, p); continue; }
                // Capped at the remaining distance so the step never overshoots the goal.
                Vector3 np = p + d.normalized * Mathf.Min(d.magnitude, Scouts.Speed * step);
                float h = AnnoWorld.Height(np);
                // The next step would end below shore + 0.4, so the scout does not move this tick
                // and gets a landward target instead.
                if (h < shore + 0.4f) { Blocked(z, p); continue; }
                np.y = h + 0.2f;
                Own(z);
                if (ln != null)
                {
                    ZNetView n = ln.GetComponent<ZNetView>();
                    if (n != null && n.IsValid() && !n.IsOwner()) n.ClaimOwnership();
                    Expeditions.MoveBody(ln.gameObject, np);
                }
                z.SetPosition(np);
                Fog.Reveal(np, Scouts.Sight * Tech.ScoutRevealMult);
                Sites.CheckDiscover(np, Scouts.Sight * Tech.ScoutRevealMult);
            }
        }

        // A scout that should be going somewhere but has not moved more than 3 m
        // for ~12 seconds is unstuck: ordered back to roaming with a fresh frontier.
        const float StuckAfter = 12f;
        class Track { public Vector3 P; public float T; }

        static void Watchdog(ZDO z, Vector3 pos, float dt)
        {
            int mode = z.GetInt("anno_smode", SMode.Guard);
            // Guard and Aboard scouts are expected to stand still, so their tracking is dropped
            // instead of counting toward being stuck.
            if (mode == SMode.Guard || mode == SMode.Aboard) { track.Remove(z.m_uid); return; }
            Track k;
            // The first sighting only records a position; timing starts on the next call.
            if (!track.TryGetValue(z.m_uid, out k)) { track[z.m_uid] = new Track { P = pos }; return; }
            Vector3 d = pos - k.P; d.y = 0f;
            if (d.magnitude > 3f) { k.P = pos; k.T = 0f; return; }
            k.T += dt;
            if (k.T < StuckAfter) return;
            // Reset so a still-stuck scout gets another try only after another StuckAfter seconds.
            k.T = 0f; k.P = pos;
            Order(z, SMode.Roam, Vector3.zero);
            // pick the new target right away instead of waiting for the next Tick
            NewFrontier(z, pos);
        }
    }
}
