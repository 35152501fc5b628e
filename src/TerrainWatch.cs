/*
 * Keeps a queue of land parts to re-check and pokes each one to rebuild until its shown heights
 * match its terrain store or it runs out of tries. A second kind of queue entry handles a part
 * whose ground below the stored changes does not meet its east or north neighbour; both parts are
 * then rebuilt together. Tick drives all of it: it works the queue, checks one loaded part every
 * quarter second to feed the queue, asks TerrainWriter to smooth zone-border edges every three
 * seconds, and shows a toast after a clipped brush stroke. Parts that keep failing are remembered
 * by instance id.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Watches parts of the land whose shown heights differ from the stored changes and pokes
    // them until the screen shows the store. Also finds neighbouring parts whose ground below
    // the stored changes does not meet at the shared edge, rebuilds both, and smooths hard
    // edges at zone borders near the player every few seconds.
    public static class TerrainWatch
    {
        /// <summary>
        /// Field refs into the game's private level and smooth deltas, its started flag and the
        /// heightmap's shown heights, bound once by Init and read only after ok is true.
        /// </summary>
        private static AccessTools.FieldRef<TerrainComp, float[]> rL;
        private static AccessTools.FieldRef<TerrainComp, float[]> rS;
        private static AccessTools.FieldRef<TerrainComp, bool> rInit;
        private static AccessTools.FieldRef<Heightmap, List<float>> rH;
        /// <summary>
        /// init keeps Init from running twice even after a failure; ok is set only when all four
        /// refs were bound.
        /// </summary>
        private static bool init, ok;

        /// <summary>
        /// Holds at most one entry per heightmap, because Add updates an existing entry instead of
        /// adding a second one.
        /// </summary>
        private static readonly List<W> list = new List<W>();
        /// <summary>
        /// Nothing here clears these sets, so a part given up on stays skipped by the sweep's
        /// matching check for the rest of the session.
        /// </summary>
        private static readonly HashSet<int> gaveUp = new HashSet<int>();
        private static readonly HashSet<int> gaveUpBase = new HashSet<int>();
        public static bool HealOn = true;
        /// <summary>
        /// At is the unscaled time the entry is next due and Tries counts pokes already made. Base
        /// marks an entry that also waits for the neighbour ground to meet.
        /// </summary>
        private class W { public Heightmap HM; public float At; public int Tries; public bool Base; }

        private static int sweep;
        private static float sweepT;
        private static float toastT;
        public static int Repokes, GaveUp, Found, HealedEdges;
        public static int BaseFound, BaseRepokes, BaseFixed;
        /// <summary>
        /// Caps the ground-mismatch log lines at twelve, counting both pairs found and pairs given
        /// up on.
        /// </summary>
        private static int baseLogged;
        /// <summary>
        /// Set by BaseOff to the difference at the mismatching point it found and read afterwards
        /// for the log lines.
        /// </summary>
        private static float LastBaseOff;
        private static float healT;
        private static bool IsWorld, Wanted;
        public static bool AsGuest;
        /// <summary>
        /// Limits passed to TerrainWriter.HealEdges: a guest uses ClientSeen where the world host
        /// uses 2.9, and ClientAge where the host uses WorldAge.
        /// </summary>
        public const float ClientAge = 20f;
        public const float ClientSeen = 8.9f;
        public const float WorldAge = 6f;

        private static bool HealWanted()
        {
            // Smoothing is wanted while any of the three AnnoMode states is on, and never during a
            // SocialVisit.
            return (AnnoMode.Active || AnnoMode.TerrainOpen || AnnoMode.Creator) && !SocialVisit.Active;
        }

        private static void Init()
        {
            if (init) return;
            init = true;
            // A missing private field makes the reflection throw; ok then stays false, and because
            // init is already set the watcher stays off for the session.
            try
            {
                rL = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
                rS = AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
                rInit = AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
                rH = AccessTools.FieldRefAccess<Heightmap, List<float>>("m_heights");
                ok = true;
            }
            catch (Exception e) { Plugin.Warn("[Terrain] Anzeige-Pruefung: " + e.Message); }
        }

        // dug just now: look again after the land has had time to build
        public static void Wrote(Heightmap hm)
        {
            // The 0.3 s delay lets the game start its rebuild first; Tick also pushes the entry
            // back while a rebuild is still queued.
            Add(hm, 0.3f);
        }

        private static void Add(Heightmap hm, float delay) { Add(hm, delay, false); }
        private static void Add(Heightmap hm, float delay, bool bas)
        {
            if (hm == null) return;
            float due = Time.unscaledTime + delay;
            // Re-adding a queued part resets its due time and tries, and a plain request never
            // clears Base. A second base request for an entry already waiting on its base returns
            // early, so its retry count keeps running.
            foreach (W w in list)
                if (w.HM == hm) { if (bas && w.Base) return; w.At = due; w.Tries = 0; w.Base = w.Base || bas; return; }
            list.Add(new W { HM = hm, At = due, Base = bas });
        }

        private static Heightmap BaseOff(Heightmap hm)
        {
            // the neighbour to the east or north whose ground below the stored changes
            // does not meet this part at the shared edge
            var h = rH.Invoke(hm);
            int n = hm.m_width, stride = n + 1;
            // Needs the full (n+1) by (n+1) grid of shown heights, and skips a part with a queued
            // rebuild because its heights are about to change.
            if (h == null || h.Count < stride * stride || hm.HaveQueuedRebuild()) return null;
            var mp = TerrainPre.Get(hm);
            Vector3 c = hm.transform.position;
            // d = 0 checks the part 64 units east, d = 1 the part 64 units north. Each must be
            // another full-detail part of the same width that lies within one unit of that offset.
            for (int d = 0; d < 2; d++)
            {
                Heightmap g = Heightmap.FindHeightmap(c + (d == 0 ? new Vector3(64f, 0f, 0f) : new Vector3(0f, 0f, 64f)));
                if (g == null || object.ReferenceEquals(g, hm) || g.IsDistantLod || g.m_width != n || g.HaveQueuedRebuild()) continue;
                Vector3 o = g.transform.position;
                if (Mathf.Abs(o.x - c.x - (d == 0 ? 64f : 0f)) > 1f || Mathf.Abs(o.z - c.z - (d == 0 ? 0f : 64f)) > 1f) continue;
                var hn = rH.Invoke(g);
                if (hn == null || hn.Count < stride * stride) continue;
                var mn = TerrainPre.Get(g);
                for (int k = 0; k <= n; k++)
                {
                    // Heights are row-major with stride n+1. East compares this part's last column
                    // with the neighbour's first column; north compares last row with first row.
                    // With n = 32 and k = 5 east, i = 5*33+32 = 197 and j = 165.
                    int i = d == 0 ? k * stride + n : n * stride + k, j = d == 0 ? k * stride : k;
                    // The ground captured by TerrainPre is used where it exists and the index is
                    // in range; otherwise the shown height is compared.
                    float a = mp != null && i < mp.Pre.Length ? mp.Pre[i] : h[i];
                    float b = mn != null && j < mn.Pre.Length ? mn.Pre[j] : hn[j];
                    // The first point off by more than 5 cm ends the search, so only one neighbour
                    // is returned even when both are off. The kept difference is that point's, not
                    // the worst one on the edge.
                    if (Mathf.Abs(a - b) > 0.05f) { LastBaseOff = Mathf.Abs(a - b); return g; }
                }
            }
            return null;
        }

        // the ground below the stored changes is known for this part
        private static bool PreKnown(Heightmap hm)
        {
            // A captured ground, or no store at all, means the ground is known.
            if (TerrainPre.Get(hm) != null) return true;
            TerrainComp tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
            if (tc == null) return true;
            // not started yet
            if (!rInit.Invoke(tc)) return false;
            float[] l = rL.Invoke(tc), s = rS.Invoke(tc);
            if (l == null || s == null) return false;
            // Any nonzero delta means the shown heights already include changes and there is no
            // capture, so the ground cannot be read from them.
            for (int i = 0; i < l.Length && i < s.Length; i++) if (l[i] != 0f || s[i] != 0f) return false;
            return true;      // no changes stored, the shown heights are the ground itself
        }

        public static void Tick()
        {
            // Nothing runs while TerrainPre is inactive or the field refs could not be bound.
            if (!TerrainPre.Active) return;
            Init();
            if (!ok) return;
            float now = Time.unscaledTime;

            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var w = list[i];
                // A destroyed Unity object compares equal to null, so its entry is dropped.
                if (w.HM == null) { list.RemoveAt(i); continue; }
                if (now < w.At) continue;
                // Waits in 0.2 s steps while a rebuild is still queued, without counting a try.
                if (w.HM.HaveQueuedRebuild()) { w.At = now + 0.2f; continue; }
                if (w.Base)
                {
                    // A base entry is done once the part shows its store and meets both
                    // neighbours. BaseFixed counts only entries that needed at least one poke.
                    if (Shows(w.HM) && BaseOff(w.HM) == null) { list.RemoveAt(i); if (w.Tries > 0) BaseFixed++; continue; }
                    // Tries is compared before the increment, so a base entry gets three pokes and
                    // is dropped on the fourth failed check. The plain path below allows four
                    // pokes.
                    if (w.Tries++ >= 3)
                    {
                        list.RemoveAt(i); gaveUpBase.Add(w.HM.GetInstanceID());
                        if (baseLogged++ < 12)
                            Plugin.Log("[Terrain] ground at " + w.HM.transform.position.x.ToString("F0") + "," + w.HM.transform.position.z.ToString("F0")
                                       + " keeps differing from its neighbour below the stored changes (" + LastBaseOff.ToString("F2") + " m) after rebuilding");
                        continue;
                    }
                    // Base entries are checked again 0.6 s after a poke, plain entries 0.4 s
                    // after.
                    w.HM.Poke(1, false);
                    BaseRepokes++;
                    w.At = now + 0.6f;
                    continue;
                }
                if (Shows(w.HM)) { list.RemoveAt(i); continue; }
                if (w.Tries++ >= 4)
                {
                    list.RemoveAt(i); GaveUp++;
                    // Logs once per part, and only while fewer than twenty parts have been given
                    // up on. GaveUp counts every give-up, including repeats that come in through
                    // Wrote.
                    if (gaveUp.Add(w.HM.GetInstanceID()) && gaveUp.Count < 20)
                        Plugin.Log("[Terrain] ground at " + w.HM.transform.position.x.ToString("F0") + "," + w.HM.transform.position.z.ToString("F0")
                                   + " keeps differing from its store after rebuilding");
                    continue;
                }
                w.HM.Poke(1, false);
                Repokes++;
                w.At = now + 0.4f;
            }

            // one part every quarter second
            if (now >= sweepT)
            {
                // The index advances before it is read, and the modulo keeps it in range when the
                // list shrinks.
                sweepT = now + 0.25f;
                var list2 = Heightmap.GetAllHeightmaps();
                if (list2 != null && list2.Count > 0)
                {
                    sweep = (sweep + 1) % list2.Count;
                    Heightmap hm = list2[sweep];
                    if (hm != null && !hm.IsDistantLod && !hm.HaveQueuedRebuild())
                    {
                        // A part that does not show its store is queued first. Otherwise,
                        // including when that check was given up on, a part with known ground is
                        // checked against its neighbours.
                        if (!gaveUp.Contains(hm.GetInstanceID()) && !Shows(hm)) { Found++; Add(hm, 0.5f); }
                        else if (!gaveUpBase.Contains(hm.GetInstanceID()) && PreKnown(hm))
                        {
                            Heightmap nb = BaseOff(hm);
                            // Both parts need known ground, or shown heights that include changes
                            // would be compared. Both are then queued as base entries 1.5 s out.
                            if (nb != null && PreKnown(nb) && !gaveUpBase.Contains(nb.GetInstanceID()))
                            {
                                BaseFound++; Add(hm, 1.5f, true); Add(nb, 1.5f, true);
                                if (baseLogged++ < 12)
                                    Plugin.Log("[Terrain] ground at " + hm.transform.position.x.ToString("F0") + "," + hm.transform.position.z.ToString("F0")
                                               + " and its neighbour at " + nb.transform.position.x.ToString("F0") + "," + nb.transform.position.z.ToString("F0")
                                               + " differ by " + LastBaseOff.ToString("F2") + " m below the stored changes: rebuilding both");
                            }
                        }
                    }
                }
            }

            // smooth hard edges at zone borders near the player every three seconds
            if (now >= healT)
            {
                // The next pass is scheduled before the work, so a pass that throws still waits
                // three seconds.
                healT = now + 3f;
                try
                {
                    if (ZNet.instance != null && ZDOMan.instance != null)
                    {
                        // Acting as world host needs the server role without AsGuest; otherwise
                        // HealEdges gets !w as true and the guest limits.
                        bool w = ZNet.instance.IsServer() && !AsGuest;
                        TerrainWriter.TrackZones();
                        IsWorld = w;
                        Wanted = HealOn && HealWanted();
                        if (Wanted && Player.m_localPlayer != null)
                        {
                            // Centres on the AnnoMode focus while that mode is active, else on the
                            // player, with a radius of 230.
                            Vector3 c = AnnoMode.Active ? AnnoMode.Focus : Player.m_localPlayer.transform.position;
                            int hk; float bx;
                            int fixedN = TerrainWriter.HealEdges(c, 230f, true, !w, w ? 2.9f : ClientSeen, w ? WorldAge : ClientAge, out hk, out bx);
                            // A positive return is replaced by TerrainWriter.LastHealEdges before
                            // it is counted and logged.
                            if (fixedN > 0) fixedN = TerrainWriter.LastHealEdges;
                            if (fixedN > 0)
                            {
                                HealedEdges += fixedN;
                                Plugin.Log("[Terrain] " + fixedN + " hard edges at zone borders smoothed (" + TerrainWriter.LastHealPoints + " points, worst cut " + TerrainWriter.LastHealWorst.ToString("F1") + " m) near " + c.x.ToString("F0") + "," + c.z.ToString("F0") + (w ? "" : " as a guest") + TerrainWriter.LastHealInfo);
                                Features.Use("fix.terrain_edges_healed");
                                AnnoMode.Toast(L.T("Smoothed {0} hard edges in the ground", fixedN));
                            }
                        }
                    }
                }
                catch (Exception e) { Plugin.Quiet(e, "TerrainWatch.Heal"); }
            }

            // the last brush stroke was clipped at ground that is not loaded yet
            if (TerrainWriter.LastClipped > 0 && now - TerrainWriter.ClippedAt < 0.5f && now > toastT)
            {
                // Shows only within half a second of the clip and at most once every ten seconds,
                // so an old clip never toasts later.
                toastT = now + 10f;
                try { AnnoMode.Toast(L.T("The ground is still loading at the edge of your brush. Move the view closer and go over it again.")); } catch { }
            }
        }

        public static bool ShowsStore(Heightmap hm)
        {
            // Returns false while TerrainPre is inactive or the refs are unbound, while Shows
            // returns true when it cannot tell.
            if (!TerrainPre.Active) return false;
            Init();
            return ok && Shows(hm);
        }

        // is the land on the screen the same as the store in the world
        private static bool Shows(Heightmap hm)
        {
            TerrainComp tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
            if (tc == null || !rInit.Invoke(tc)) return true;     // nothing stored or not started yet
            float[] l = rL.Invoke(tc), s = rS.Invoke(tc);
            var h = rH.Invoke(hm);
            if (l == null || s == null || h == null) return true;   // nothing stored here

            var pr = TerrainPre.Get(hm);
            // Only the overlap of the shown heights and both delta arrays is compared.
            int n = Mathf.Min(h.Count, Mathf.Min(l.Length, s.Length));
            if (pr == null)
            {
                // Without a capture, the store matches only when it holds no changes at all.
                for (int i = 0; i < n; i++) if (l[i] != 0f || s[i] != 0f) return false;
                return true;
            }
            for (int i = 0; i < n; i++)
                if (Mathf.Abs(h[i] - TerrainPre.Stored(pr, h, l, s, i)) > 0.02f) return false;
            return true;
        }

        public static string Info()
        {
            // One status line used as the head of the seams report. Heal reads off, idle when not
            // wanted, or world or guest from the last heal pass.
            return "watch " + list.Count + " found " + Found + " repokes " + Repokes + " gaveUp " + GaveUp + " captures " + TerrainPre.Captures + " clipped " + TerrainWriter.ClippedTotal
                + " baseOff " + BaseFound + "/" + BaseRepokes + "/" + BaseFixed + " healedEdges " + HealedEdges
                + " heal " + (!HealOn ? "off" : !Wanted ? "idle" : (IsWorld ? "world" : "guest"));
        }
    }
}
