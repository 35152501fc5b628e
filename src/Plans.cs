/*
 * Keeps, for each building group, a compact record of its build pieces relative to a center and
 * yaw, finds which recorded pieces are gone, and rebuilds only those. Tick runs every half second.
 * It flushes saves queued by SaveSoon, then checks one owned building through State, which may
 * take a first baseline plan and then calls Missing. Save captures the pieces, merges in parts
 * from the older plan, and writes the result as hex into AnnoWorld.Data.Plans. Repair charges a
 * share of the rebuild cost and hands the missing parts to HouseGen.Build. All cached state
 * belongs to one world data object, and Sync resets it when that object changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Baupläne speichern • Schäden erkennen • nur fehlende Teile reparieren.
    public static class Plans
    {
        /// <summary>
        /// Repair returns this exact string when the fresh check finds no missing part. Error
        /// messages use other strings, and a started repair returns null.
        /// </summary>
        public const string Intact = "Nothing is missing";
        /// <summary>
        /// This is a squared distance: 0.1225 = 0.35², so pieces within 0.35 units of a recorded
        /// spot count as the same slot.
        /// </summary>
        private const float Tol2 = 0.1225f;
        /// <summary>
        /// These are flag bits in each encoded part's flag byte. Annex uses the low 5 bits (0–31),
        /// so the values 32, 64 and 128 never overlap it.
        /// </summary>
        private const byte FYaw = 64;
        private const byte FOrig = 128;
        private const byte FOYaw = 32;
        /// <summary>
        /// These are ZDO int keys for a piece's group id and for the building marker on
        /// workbenches. Stable hashes give the same keys in every session.
        /// </summary>
        private static readonly int HGroup = "anno_grp".GetStableHashCode(), HBuilding = "anno_bld".GetStableHashCode();
        /// <summary>
        /// This holds the world data instance that the caches were built for. Sync compares it by
        /// reference.
        /// </summary>
        private static WorldSave loadedFor;
        /// <summary>
        /// A countdown so that Tick does its work at most every 0.5 s.
        /// </summary>
        private static float tickT;
        /// <summary>
        /// A round-robin index into AnnoBuilding.All that survives between ticks.
        /// </summary>
        private static int rr;

        /// <summary>
        /// Holds the cached result of Missing for one group.
        /// </summary>
        private class Check
        {
            /// <summary>
            /// The time at which the missing count last changed.
            /// </summary>
            public float Since;
            public List<Part> Missing; // null = noch nicht geprüft
            /// <summary>
            /// The time of the last recount. Missing recounts at most once per second unless fresh
            /// is set.
            /// </summary>
            public float T = -10f;
            /// <summary>
            /// A value of -1 means the area is not counted as loaded. Otherwise it holds the time
            /// since which it has been ready.
            /// </summary>
            public float ReadySince = -1f;
            /// <summary>
            /// Starts at -1, so the first count always differs and sets Since.
            /// </summary>
            public int Count = -1;
        }
        /// <summary>
        /// Pos and Rot are in the building's local frame: relative to the plan center, with the
        /// plan yaw removed.
        /// </summary>
        public class Part
        {
            public int Hash; public Vector3 Pos; public Quaternion Rot = Quaternion.identity; public int Annex;
            public int OHash; public Vector3 OPos; public Quaternion ORot = Quaternion.identity; // Umbau: Original-Teil (0 = keins)
        }
        /// <summary>
        /// Center and Yaw come from HouseGen.CenterOf at capture time. Part coordinates are
        /// relative to them.
        /// </summary>
        public class Plan
        {
            public int Group; public Vector3 Center; public float Yaw;
            public readonly List<Part> Parts = new List<Part>();
        }
        /// <summary>
        /// Holds decoded plans per group, including null for groups without a readable plan.
        /// </summary>
        private static readonly Dictionary<int, Plan> cache = new Dictionary<int, Plan>();
        private static readonly Dictionary<int, Check> checks = new Dictionary<int, Check>();
        /// <summary>
        /// Maps each group to the earliest time Tick may save it.
        /// </summary>
        private static readonly Dictionary<int, float> pending = new Dictionary<int, float>();   // Gruppe -> Zeit
        private static readonly HashSet<int> tried = new HashSet<int>();                          // Baseline probiert

        /// <summary>
        /// A different AnnoWorld.Data object means other world data, so every group-keyed cache is
        /// dropped. The call also guarantees that Plans is non-null for all later code.
        /// </summary>
        private static void Sync()
        {
            if (ReferenceEquals(loadedFor, AnnoWorld.Data)) return;
            loadedFor = AnnoWorld.Data;
            cache.Clear(); checks.Clear(); pending.Clear(); tried.Clear(); orphans.Clear(); nextTry.Clear();
            if (AnnoWorld.Data.Plans == null) AnnoWorld.Data.Plans = new List<PlanData>();
        }

        public static Plan Get(int group)
        {
            Sync();
            // Group 0 means the building has no group and so never has a plan.
            if (group == 0) return null;
            if (cache.TryGetValue(group, out var p)) return p;
            p = null;
            // Save and Forget first remove every entry of the group, so normally there is at most
            // one.
            var d = AnnoWorld.Data.Plans.FirstOrDefault(x => x != null && x.G == group);
            if (d != null)
            {
                // Decode returns null for bad hex or an unknown version. Truncated data throws,
                // and the exception is logged here. Either way the null is cached.
                try { p = Decode(d); }
                catch (Exception e) { Plugin.Warn("Plan " + group + " unlesbar: " + e.Message); }
            }
            cache[group] = p; // null auch gemerkt (kein erneutes Dekodieren bei jedem Tick)
            return p;
        }
        public static bool Has(AnnoBuilding b) => b != null && b.Valid && Get(b.Group) != null;
        /// <summary>
        /// Drops the stored plan and all cached state for the group. Null entries in the list are
        /// removed as well.
        /// </summary>
        public static void Forget(int group)
        {
            Sync();
            if (group == 0) return;
            cache.Remove(group); checks.Remove(group); pending.Remove(group);
            AnnoWorld.Data.Plans.RemoveAll(x => x == null || x.G == group);
        }
        /// <summary>
        /// Calling again pushes the time back by 1 s. A burst of calls therefore ends in one save
        /// about 1 s after the last call.
        /// </summary>
        public static void SaveSoon(int group)
        {
            if (group == 0) return;
            Sync();
            pending[group] = Time.time + 1f;
        }

        // --- Anker / ein Haus unter Bau? -------------------------------------
        public static bool Busy(AnnoBuilding b) =>
            b != null && (HouseGen.Building(b.Group) || Styles.Busy(b));

        /// <summary>
        /// Returns the first valid loaded building of the group, or null if none is loaded.
        /// </summary>
        private static AnnoBuilding Anchor(int group)
        {
            foreach (var b in AnnoBuilding.All)
                if (b != null && b.Valid && b.Group == group) return b;
            return null;
        }

        /// <summary>
        /// Searches around the zone that contains c and keeps valid ZDOs tagged with the group.
        /// Pieces outside the searched sectors are not seen. The shared near list is reused, but
        /// the result is a new list.
        /// </summary>
        private static List<ZDO> GroupZdos(Vector3 c, int group)
        {
            near.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(c), new SimulationDistance(1, 0, false), near, null);
            var list = new List<ZDO>();
            foreach (var z in near)
                if (z != null && z.IsValid() && z.GetInt(HGroup, 0) == group) list.Add(z);
            return list;
        }

        // Anker seit 10 s da und Bereich geladen, sonst meldet die Prüfung ein Haus fälschlich als fehlend
        private static bool Ready(AnnoBuilding b, Vector3 center) =>
            ZNetScene.instance != null && ZoneSystem.instance != null && ZDOMan.instance != null &&
            Time.time - b.Since >= 10f &&
            ZNetScene.instance.IsAreaReady(center);
        /// <summary>
        /// Local offsets must stay under 65 on each axis. This keeps WPos values in range: 65 × 500
        /// = 32500 &lt; 32767.
        /// </summary>
        private static bool InRange(Vector3 v) => Mathf.Abs(v.x) < 65 && Mathf.Abs(v.y) < 65 && Mathf.Abs(v.z) < 65;

        // --- Plan eines Hauses einlesen (alle Teile der Gruppe) ---------------
        private static Plan Capture(AnnoBuilding b)
        {
            HouseGen.CenterOf(b, out var c, out var yaw);
            // The inverse yaw turns world offsets into the building's unrotated local frame.
            var inv = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));
            var plan = new Plan { Group = b.Group, Center = c, Yaw = yaw };
            foreach (var z in GroupZdos(c, b.Group))
            {
                if (z.GetInt(HBuilding, 0) != 0) continue;          // die Werkbänke selbst
                if (!Damage.IsPiece(z.GetPrefab())) continue;       // nur Bauteile
                if (ZNetScene.instance.FindInstance(z) == null) continue; // Phantomteil
                // The annex index is read from "anno_ax" and defaults to 0.
                var part = new Part { Hash = z.GetPrefab(), Pos = inv * (z.GetPosition() - c), Rot = inv * z.GetRotation(), Annex = z.GetInt("anno_ax", 0) };
                var orig = z.GetString("anno_orig", "");            // Umbau: das Original dazu
                if (orig.Length > 0)
                {
                    part.OHash = orig.GetStableHashCode();
                    // If the original's position or rotation was never stored, the current piece's
                    // values are used.
                    part.OPos = inv * (z.GetVec3("anno_opos", z.GetPosition()) - c);
                    part.ORot = inv * z.GetQuaternion("anno_orot", z.GetRotation());
                    // If the original lies out of range, the part is kept as a plain piece without
                    // an original.
                    if (!InRange(part.OPos)) part.OHash = 0;
                }
                // Parts outside the range are dropped entirely, because WPos could not encode
                // them.
                if (InRange(part.Pos)) plan.Parts.Add(part);
            }
            return plan;
        }

        // Platz eines Teils: bei Umbauten der des Originals. Alte Teile, deren Platz im neuen Plan
        // nicht belegt ist, werden übernommen.
        private static int SlotHash(Part t) => t.OHash != 0 ? t.OHash : t.Hash;
        /// <summary>
        /// A slot is keyed by prefab hash plus position. For renovated parts, both come from the
        /// original.
        /// </summary>
        private static Vector3 SlotPos(Part t) => t.OHash != 0 ? t.OPos : t.Pos;
        /// <summary>
        /// Each old part is moved into the new frame: world = old.Center + from·Pos, then local =
        /// to·(world − p.Center). For example, with yaw 0, old center (10,0,0), new center (11,0,0)
        /// and part at (1,0,0), the world point is (11,0,0) and the new local point is (0,0,0). An
        /// old part is kept unless the new plan already has the same slot within 0.35 units, so
        /// pieces lost before a save stay in the plan.
        /// </summary>
        private static void Merge(Plan p, Plan old)
        {
            var from = Quaternion.Euler(0f, old.Yaw, 0f);
            var to = Quaternion.Inverse(Quaternion.Euler(0f, p.Yaw, 0f));
            var have = new Dictionary<int, List<Vector3>>(); // Typ -> seine Plätze
            foreach (var t in p.Parts)
            {
                if (!have.TryGetValue(SlotHash(t), out var l)) have[SlotHash(t)] = l = new List<Vector3>();
                l.Add(SlotPos(t));
            }
            int added = 0;
            foreach (var t in old.Parts)
            {
                var e = new Part { Hash = t.Hash, Annex = t.Annex, OHash = t.OHash,
                    Pos = to * (old.Center + from * t.Pos - p.Center), Rot = to * from * t.Rot,
                    OPos = to * (old.Center + from * t.OPos - p.Center), ORot = to * from * t.ORot };
                var sp = SlotPos(e);
                if (have.TryGetValue(SlotHash(e), out var l) && l.Any(v => (v - sp).sqrMagnitude < Tol2)) continue;
                // Skips old parts that fall out of range in the new frame.
                if (!InRange(e.Pos)) continue;
                p.Parts.Add(e); added++;
            }
            if (added > 0) Plugin.Log("[Plan] Gruppe " + p.Group + ": " + added + " fehlende Teile aus dem alten Plan behalten");
        }

        // --- Speichern ---------------------------------------------------------
        public static bool Save(AnnoBuilding b, string why)
        {
            // Returns false when nothing was saved: invalid building, no group, no ZDO manager, an
            // empty plan or an exception.
            if (b == null || !b.Valid || b.Group == 0 || ZDOMan.instance == null) return false;
            try
            {
                var p = Capture(b);
                var old = Get(b.Group);
                if (old != null) Merge(p, old); // fehlende alte Teile übernehmen
                // The merge runs before this test, so a capture that finds nothing still saves if
                // the old plan had parts.
                if (p.Parts.Count == 0) return false;
                AnnoWorld.Data.Plans.RemoveAll(x => x == null || x.G == p.Group);
                AnnoWorld.Data.Plans.Add(Encode(p));
                // The in-memory plan goes straight into the cache, so nothing is decoded again.
                cache[p.Group] = p;
                // Dropping the check forces the next Missing call to recount against the new plan.
                checks.Remove(p.Group);
                Plugin.Log("[Plan] " + b.Def.Name + " (" + why + "): " + p.Parts.Count + " Teile");
                return true;
            }
            catch (Exception e) { Plugin.Warn("Plan speichern: " + e.Message); return false; }
        }

        // Fertiges, unbeschädigtes Gebäude ohne Plan: einmal versuchen, einen Plan aufzunehmen
        // (höchstens alle 2 s, erst wenn der Bereich geladen ist).
        private static void Baseline(AnnoBuilding b)
        {
            // Skips groups already tried or with a save pending, and buildings whose anchor is
            // younger than 10 s.
            if (b.Group == 0 || tried.Contains(b.Group) || pending.ContainsKey(b.Group) || Time.time - b.Since < 10f) return;
            if (nextTry.TryGetValue(b.Group, out var at) && Time.time < at) return;
            // The next attempt time is set before the remaining checks, so failed attempts also
            // wait 2 s.
            nextTry[b.Group] = Time.time + 2f;
            // A baseline is taken only of an undamaged building that is not a ruin and not busy,
            // and only by its owner.
            if (Damage.Of(b) > 0 || Ruins.Is(b) || Busy(b) || !b.NV.IsOwner()) return;
            HouseGen.CenterOf(b, out var c, out _);
            // An area that is not loaded returns without marking the group as tried, so the
            // attempt is repeated later.
            if (!Ready(b, c)) return;
            // The group is marked before Save runs, so a failed save is not retried until Sync
            // clears the set.
            tried.Add(b.Group);
            Save(b, "baseline");
        }

        // --- Prüfung: welche Teile des Plans fehlen ---------------------------
        public static List<Part> Missing(AnnoBuilding b, out int total, out bool sure, bool fresh = false)
        {
            total = 0; sure = false;
            var p = b != null && b.Valid ? Get(b.Group) : null;
            // Returns null when there is no plan. Total then stays 0 and sure stays false.
            if (p == null || ZDOMan.instance == null || ZNetScene.instance == null) return null;
            total = p.Parts.Count;
            if (!checks.TryGetValue(p.Group, out var c)) checks[p.Group] = c = new Check();
            float now = Time.time;
            if (fresh || c.Missing == null || now - c.T >= 1f)
            {
                c.T = now;
                // The host always takes the else branch, so for the host ReadySince is set once
                // and never reset.
                if (!Col.Host && !Ready(b, p.Center)) c.ReadySince = -1f; // Bereich läuft neu ein -> neu zählen
                else if (c.ReadySince < 0) c.ReadySince = now;
                // Groups the current ZDO positions by prefab. Each matched position is removed, so
                // one object satisfies only one plan part, and two identical parts at one spot
                // need two objects.
                var byHash = new Dictionary<int, List<Vector3>>();
                foreach (var z in GroupZdos(p.Center, p.Group))
                {
                    int h = z.GetPrefab();
                    if (!byHash.TryGetValue(h, out var l)) byHash[h] = l = new List<Vector3>();
                    l.Add(z.GetPosition());
                }
                var rot = Quaternion.Euler(0f, p.Yaw, 0f);
                var need = new List<Part>();
                foreach (var t in p.Parts)
                {
                    // Parts whose prefab no longer exists are never listed as missing, yet they
                    // still count in total.
                    if (ZNetScene.instance.GetPrefab(t.Hash) == null) continue; // nicht mehr im Spiel
                    var pos = p.Center + rot * t.Pos;
                    if (byHash.TryGetValue(t.Hash, out var l) && l.FindIndex(v => (v - pos).sqrMagnitude < Tol2) >= 0)
                        l.RemoveAt(l.FindIndex(v => (v - pos).sqrMagnitude < Tol2));
                    else
                        need.Add(t);
                }
                // Since is reset only when the count changes, so an unchanged count lets the wait
                // run out.
                if (need.Count != c.Count) { c.Count = need.Count; c.Since = now; }
                c.Missing = need;
            }
            // außer beim Host muss der Bereich geladen und die Zählung 3 s unverändert sein
            float wait = Col.Host ? 0f : 3f;
            // Example for a client: the area is ready at t=100 and the count last changed at
            // t=101, so sure becomes true from t=104. On the host, the wait is 0.
            sure = c.ReadySince >= 0 && now - c.ReadySince >= wait && now - c.Since >= wait;
            return c.Missing;
        }

        /// <summary>
        /// Broken is the value from Damage.Of. Plan is false when no plan could be read.
        /// </summary>
        public struct Info { public bool Plan, Sure; public int Missing, Total, Broken; }
        public static Info State(AnnoBuilding b)
        {
            var s = new Info { Broken = Damage.Of(b) };
            if (b == null || !b.Valid || b.Group == 0 || !AnnoWorld.Loaded) return s;
            // Buildings without a plan get a throttled baseline attempt on each call.
            if (Get(b.Group) == null) Baseline(b);
            var miss = Missing(b, out int total, out bool sure);
            if (miss == null) return s;
            s.Plan = true; s.Sure = sure; s.Total = total; s.Missing = miss.Count;
            // The recorded damage is only lowered, never raised, to the confirmed missing count.
            // This happens only for the owner, and only while nothing is being built.
            if (sure && b.NV.IsOwner() && !Busy(b) && miss.Count < s.Broken) { Damage.Set(b, miss.Count); s.Broken = miss.Count; }
            return s;
        }

        // --- Kosten + Reparieren ------------------------------------------------
        public static Dictionary<string, int> Cost(BDef d, int missing, int total)
        {
            var outp = new Dictionary<string, int>();
            // f is the missing share, clamped to 0..1. A total of 0 divides by 1.
            float f = Mathf.Clamp01(missing / (float)Mathf.Max(1, total));
            foreach (var kv in Ruins.RebuildCost(d))
                outp[kv.Key] = Mathf.Max(1, Mathf.CeilToInt(kv.Value * f));
            return outp;
        }
        public static string Repair(AnnoBuilding b, MonoBehaviour runner, Dictionary<string, int> cost = null)
        {
            // Returns null once a repair has started, otherwise a message for the player.
            if (b == null || !b.Valid || !Col.Mine(b.NV)) return "This is not your building";
            var p = Get(b.Group);
            if (p == null) return "No saved plan for this building";
            if (Busy(b)) return "This building is still under construction";
            // fresh forces a recount now, ignoring the one-second cache.
            var need = Missing(b, out int total, out bool sure, true);
            if (!sure) return "Part of this building is not loaded yet – bring your Viking closer and try again";
            if (need.Count == 0) return Intact;
            // A cost passed in by the caller is used as given.
            cost = cost ?? Cost(b.Def, need.Count, total);
            // With DevTools.FreeBuild set, nothing is checked or spent.
            if (!DevTools.FreeBuild)
            {
                if (!Economy.Has(cost))
                    return "Missing: " + string.Join(", ", cost.Where(kv => Economy.Count(kv.Key) < kv.Value)
                        .Select(kv => (kv.Value - Economy.Count(kv.Key)) + " " + Defs.Nice(kv.Key)).ToArray());
                Economy.Spend(cost);
            }
            var z = b.NV.GetZDO();
            // The footprint half sizes come from the anchor ZDO and default to 2.
            var bp = new Blueprint { Type = b.Type, HalfW = z.GetFloat("anno_hw", 2f), HalfD = z.GetFloat("anno_hd", 2f) };
            foreach (var s in need)
            {
                var pre = ZNetScene.instance.GetPrefab(s.Hash);
                if (pre == null) continue;
                // Positions stay in the plan's local frame. Build receives the center and yaw to
                // place them.
                var part = new BPPart { Prefab = pre.name, Pos = s.Pos, Rot = s.Rot, Annex = s.Annex };
                var opre = s.OHash != 0 ? ZNetScene.instance.GetPrefab(s.OHash) : null;
                // The original is attached only when its prefab still exists.
                if (opre != null) { part.Orig = opre.name; part.OrigPos = s.OPos; part.OrigRot = s.ORot; }
                bp.Parts.Add(part);
            }
            // Damage is cleared and the check is dropped before building, so the next State
            // recounts from scratch.
            Damage.Set(b, 0);
            checks.Remove(b.Group);
            // The build runs as a coroutine on runner, so pieces appear over later frames.
            runner.StartCoroutine(HouseGen.Build(bp, p.Center, Quaternion.Euler(0f, p.Yaw, 0f), b.Def.Name + " (repair)", null, 0, null, false, b.Group, 0, 1, 0, false, null, true));
            Plugin.Log("[Reparatur] " + b.Def.Name + ": " + bp.Parts.Count + " von " + total + " Teilen");
            return null;
        }

        // --- Dauerschleife -------------------------------------------------------
        public static void Tick(float dt)
        {
            // This runs on every call, even before the world is loaded.
            Damage.Hook();
            if (!AnnoWorld.Loaded || ZNetScene.instance == null || ZDOMan.instance == null) return;
            Sync();
            tickT -= dt;
            if (tickT > 0) return;
            tickT = 0.5f;
            if (pending.Count > 0)
            {
                // The keys are copied because entries are removed during the loop.
                foreach (var g in pending.Keys.ToList())
                {
                    if (Time.time < pending[g]) continue;
                    var b = Anchor(g);
                    // Without a loaded anchor the save is dropped, not postponed.
                    if (b == null) { pending.Remove(g); continue; }
                    // A building that is still under construction is retried 1 s later.
                    if (Busy(b)) { pending[g] = Time.time + 1f; continue; }
                    pending.Remove(g);
                    Save(b, "built");
                }
            }
            // reihum ein eigenes Gebäude prüfen
            var all = AnnoBuilding.All;
            // Looks at up to 8 entries and stops at the first eligible one, so State runs for at
            // most one building per tick.
            for (int i = 0; i < Mathf.Min(8, all.Count); i++)
            {
                // The modulo wraps the index: with 20 buildings and rr = 19, the next index is 0.
                rr = (rr + 1) % all.Count;
                var b = all[rr];
                if (b == null || !b.Valid || b.Group == 0 || !b.NV.IsOwner() || Ruins.Is(b) || !b.Primary()) continue;
                State(b);
                break;
            }
            // This subtracts one tick step, not dt, so about 600 ticks pass between prunes.
            pruneT -= 0.5f;
            // Pruning runs only on the host, and only while the ledger lists buildings.
            if (pruneT <= 0 && Col.Host && Ledger.Buildings.Count > 0)
            {
                pruneT = 300f;
                // Pläne erst entfernen, wenn ihr Gebäude zwei Runden hintereinander fehlt
                var live = new HashSet<int>(Ledger.Buildings.Select(e => e.Group));
                // Candidates are plans whose group is not in the ledger, has no pending save and
                // is not being built.
                var gone = new HashSet<int>(AnnoWorld.Data.Plans
                    .Where(x => x != null && !live.Contains(x.G) && !pending.ContainsKey(x.G) && !HouseGen.Building(x.G)).Select(x => x.G));
                // A plan is removed only if its group was a candidate in this round and in the
                // previous one.
                int n = AnnoWorld.Data.Plans.RemoveAll(x => x == null || (gone.Contains(x.G) && orphans.Contains(x.G)));
                orphans.Clear(); orphans.UnionWith(gone);
                // Caches are cleared wholesale because the removed groups are not tracked one by
                // one.
                if (n > 0) { cache.Clear(); checks.Clear(); Plugin.Log("[Plan] " + n + " Plaene verschwundener Gebaeude entfernt"); }
            }
        }

        // --- Serialisieren -------------------------------------------------------
        private static void WPos(BinaryWriter w, Vector3 v)
        {
            // Each coordinate is scaled by 500 into a short, which gives 2 mm steps. For example,
            // 1.234 becomes 617.
            w.Write((short)Mathf.RoundToInt(v.x * 500)); w.Write((short)Mathf.RoundToInt(v.y * 500)); w.Write((short)Mathf.RoundToInt(v.z * 500));
        }
        private static Vector3 RPos(BinaryReader r) => new Vector3(r.ReadInt16() / 500f, r.ReadInt16() / 500f, r.ReadInt16() / 500f);
        // nur Drehung um Y: 2 Bytes Winkel statt vier Werte
        private static bool YawOnly(Quaternion q) => Mathf.Abs(q.x) < 0.0001f && Mathf.Abs(q.z) < 0.0001f;
        /// <summary>
        /// A yaw-only rotation is written as the angle mapped to 0..65535. For example, 90° becomes
        /// 16384, and 360° wraps to 0.
        /// </summary>
        private static void WRot(BinaryWriter w, Quaternion q, bool yawOnly)
        {
            if (yawOnly) { w.Write((ushort)(Mathf.RoundToInt(Mathf.Repeat(q.eulerAngles.y, 360f) / 360f * 65536f) & 65535)); return; }
            // q and −q are the same rotation. Making w non-negative keeps the encoding consistent.
            if (q.w < 0) { q.x = -q.x; q.y = -q.y; q.z = -q.z; q.w = -q.w; }
            w.Write((short)Mathf.RoundToInt(q.x * 32767)); w.Write((short)Mathf.RoundToInt(q.y * 32767));
            w.Write((short)Mathf.RoundToInt(q.z * 32767)); w.Write((short)Mathf.RoundToInt(q.w * 32767));
        }
        private static Quaternion RRot(BinaryReader r, bool yawOnly)
        {
            if (yawOnly) return Quaternion.Euler(0f, r.ReadUInt16() / 65536f * 360f, 0f);
            float x = r.ReadInt16() / 32767f, y = r.ReadInt16() / 32767f, z = r.ReadInt16() / 32767f, w = r.ReadInt16() / 32767f;
            // Components are renormalized after rounding. An all-zero result becomes identity.
            float m = Mathf.Sqrt(x * x + y * y + z * z + w * w);
            return m > 1e-4f ? new Quaternion(x / m, y / m, z / m, w / m) : Quaternion.identity;
        }
        // Format 1: Teilezahl, dann je Teil Flags (Anbau, Nur-Yaw, Original), Hash, Position, Drehung; als Hex gespeichert
        private static PlanData Encode(Plan p)
        {
            using (var ms = new MemoryStream())
            {
                using (var w = new BinaryWriter(ms))
                {
                    w.Write((byte)1); // Format-Version
                    // The part count is written as a 32-bit int.
                    w.Write(p.Parts.Count);
                    foreach (var t in p.Parts)
                    {
                        bool yo = YawOnly(t.Rot), hasO = t.OHash != 0, yoO = hasO && YawOnly(t.ORot);
                        // Example: annex 3, yaw-only rotation, and an original with a full
                        // rotation give 3 | 64 | 128 = 195.
                        w.Write((byte)(Mathf.Clamp(t.Annex, 0, 31) | (yo ? FYaw : 0) | (hasO ? FOrig : 0) | (yoO ? FOYaw : 0)));
                        w.Write(t.Hash); WPos(w, t.Pos); WRot(w, t.Rot, yo);
                        // The original's fields follow only when the flag is set, and Decode reads
                        // them under the same condition.
                        if (hasO) { w.Write(t.OHash); WPos(w, t.OPos); WRot(w, t.ORot, yoO); }
                    }
                }
                // Group, center and yaw are stored as plain fields, and only the parts go into the
                // hex string.
                return new PlanData { G = p.Group, X = p.Center.x, Y = p.Center.y, Z = p.Center.z, Yaw = p.Yaw, D = ToHex(ms.ToArray()) };
            }
        }
        /// <summary>
        /// Only lowercase digits are used, and FromHex accepts only these.
        /// </summary>
        private const string HexDigits = "0123456789abcdef";
        private static string ToHex(byte[] b)
        {
            var s = new System.Text.StringBuilder(b.Length * 2);
            // Each byte becomes two characters, high nibble first. For example, 0xAB becomes "ab".
            foreach (byte x in b) { s.Append(HexDigits[x >> 4]); s.Append(HexDigits[x & 15]); }
            return s.ToString();
        }
        /// <summary>
        /// Returns null for an odd length or for any character outside HexDigits.
        /// </summary>
        private static byte[] FromHex(string s)
        {
            if ((s.Length & 1) != 0) return null;
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
            {
                int hi = HexDigits.IndexOf(s[2 * i]), lo = HexDigits.IndexOf(s[2 * i + 1]);
                if (hi < 0 || lo < 0) return null;
                b[i] = (byte)(hi * 16 + lo);
            }
            return b;
        }
        private static Plan Decode(PlanData d)
        {
            var p = new Plan { Group = d.G, Center = new Vector3(d.X, d.Y, d.Z), Yaw = d.Yaw };
            var raw = string.IsNullOrEmpty(d.D) ? null : FromHex(d.D);
            // An empty D gives a plan without parts, while unreadable hex gives null.
            if (raw == null) { if (!string.IsNullOrEmpty(d.D)) return null; return p; }
            using (var r = new BinaryReader(new MemoryStream(raw)))
            {
                // Any version other than 1 yields null. Truncated data throws, and Get catches it.
                if (r.ReadByte() != 1) return null;
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    byte f = r.ReadByte();
                    var t = new Part { Annex = f & 31, Hash = r.ReadInt32() };
                    t.Pos = RPos(r); t.Rot = RRot(r, (f & FYaw) != 0);
                    if ((f & FOrig) != 0) { t.OHash = r.ReadInt32(); t.OPos = RPos(r); t.ORot = RRot(r, (f & FOYaw) != 0); }
                    p.Parts.Add(t);
                }
            }
            return p;
        }

        // --- Bericht -------------------------------------------------------------
        public static string Describe(AnnoBuilding b, int list)
        {
            // State may also take a baseline or lower the recorded damage as a side effect.
            var s = State(b);
            var sb = new System.Text.StringBuilder(b.Def.Name + " group " + b.Group + ": broken " + s.Broken
                + (Ruins.Is(b) ? ", ruin" : "") + (Busy(b) ? ", busy" : ""));
            if (!s.Plan) return sb.Append(", no plan" + (tried.Contains(b.Group) ? " (baseline tried)" : "")).ToString();
            sb.Append(", plan " + s.Total + " parts, missing " + s.Missing + (s.Sure ? "" : " (not sure yet)"));
            // Within the same second this returns the list cached by State.
            var miss = Missing(b, out _, out _);
            if (miss != null)
                foreach (var t in miss.Take(list))
                {
                    var pre = ZNetScene.instance.GetPrefab(t.Hash);
                    sb.Append("\n  " + (pre != null ? pre.name : t.Hash.ToString()) + " at " + t.Pos.ToString("F2")
                        + (t.Annex > 0 ? " annex " + t.Annex : "") + (t.OHash != 0 ? " renovated" : ""));
                }
            return sb.ToString();
        }

        /// <summary>
        /// Starts at 300, so the first prune waits the full interval.
        /// </summary>
        private static float pruneT = 300f;
        /// <summary>
        /// Scratch list reused by GroupZdos.
        /// </summary>
        private static readonly List<ZDO> near = new List<ZDO>();
        /// <summary>
        /// Holds the candidate groups from the last prune round.
        /// </summary>
        private static readonly HashSet<int> orphans = new HashSet<int>();
        /// <summary>
        /// Maps each group to the earliest time of its next baseline attempt.
        /// </summary>
        private static readonly Dictionary<int, float> nextTry = new Dictionary<int, float>();
    }
}
