/*
 * Finds TerrainComp objects whose Awake ran while no Heightmap was set, keeps them in a list, and
 * runs Awake again once a Heightmap exists at their position. Patch resolves the private fields
 * and methods by reflection and installs Harmony hooks on TerrainComp, Heightmap and ZNetScene, so
 * it must run before any hook can do anything. AwakePost records the failures, and UpdatePre,
 * FindPre and GetOrCreatePre all end up in TryHeal. TryHeal sets the shared busy flag while it
 * reruns Awake, so the hooks ignore the calls that this rerun causes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // ====================================================================
    // Gelaende-Speicher (TerrainComp), deren Awake ohne Heightmap
    // durchgelaufen ist, werden gemerkt und spaeter nachgeladen: sobald an
    // ihrer Stelle eine Heightmap existiert, wird Awake erneut ausgefuehrt.
    //
    // Geheilt wird im Update des Speichers, vor jeder Suche nach einem
    // Speicher in der Naehe und beim Anlegen eines Speichers durch die
    // Heightmap. Ausserdem werden Gelaende-Speicher beim sortierten Erzeugen
    // der Objekte vorgezogen, und statt einen zweiten Speicher anzulegen,
    // wird ein vorhandener, noch nicht erzeugter aus dem Zonenbestand geweckt.
    // ====================================================================
    public static class TerrainHeal
    {
        /// <summary>
        /// Switch read by GetOrCreatePre, CreateFirst, UpdatePre and FindPre; AwakePost still
        /// records broken instances while it is false.
        /// </summary>
        public static bool On = true;
        /// <summary>
        /// Raised on every Awake that ends without a Heightmap, including repeats of an instance
        /// already listed, so it can exceed the number of distinct instances.
        /// </summary>
        public static int Seen;
        /// <summary>
        /// Counts only TryHeal calls where Awake produced a Heightmap.
        /// </summary>
        public static int Healed;
        public static int Broken { get { return broken.Count; } }

        /// <summary>
        /// Instances waiting for a heal; an entry can later compare equal to null once Unity
        /// destroys it, and FindPre drops those.
        /// </summary>
        private static readonly List<TerrainComp> broken = new List<TerrainComp>();
        /// <summary>
        /// Per instance, the Time.time before which TryHeal refuses to retry after an exception;
        /// the whole map is emptied once it holds more than 200 entries.
        /// </summary>
        private static readonly Dictionary<TerrainComp, float> failUntil = new Dictionary<TerrainComp, float>();

        /// <summary>
        /// Filled by Patch; fInit and fMod are read only by Break and may stay null.
        /// </summary>
        private static FieldInfo fHmap, fRev, fInit, fMod;
        private static MethodInfo mAwake, mClean;
        private static bool busy;                    // verhindert Wiedereintritt waehrend der Heilung
        /// <summary>
        /// Limits the location log in AwakePost to the first 12 broken instances.
        /// </summary>
        private static int logged;

        // Abstand (x/z), in dem eine Suche nach einem Speicher diesen heilen laesst
        private const float Reach = 34f;

        /// <summary>
        /// Resolves all reflection targets, then patches; if a required member is missing, it warns
        /// and returns before installing any patch.
        /// </summary>
        public static void Patch(Harmony h)
        {
            try
            {
                Type t = typeof(TerrainComp);
                fHmap = AccessTools.Field(t, "m_hmap");
                fRev = AccessTools.Field(t, "m_lastDataRevision");
                fInit = AccessTools.Field(t, "m_initialized");
                fMod = AccessTools.Field(t, "m_modifiedHeight");
                mAwake = AccessTools.Method(t, "Awake");
                mClean = AccessTools.Method(t, "TryCleanInvalidTCs");
                MethodInfo mUpdate = AccessTools.Method(t, "Update");
                MethodInfo mFind = AccessTools.Method(t, "FindTerrainCompiler", new Type[] { typeof(Vector3) });
                // fInit, fMod and mClean are optional and are left out of this check.
                if (fHmap == null || fRev == null || mAwake == null || mUpdate == null || mFind == null)
                { Plugin.Warn("[Terrain] Nachladen: Valheim-Felder fehlen"); return; }

                // Gelaende-Speicher beim sortierten Erzeugen vor allen anderen
                // Objekten anlegen.
                mCreate = AccessTools.Method(typeof(ZNetScene), "CreateObject", new Type[] { typeof(ZDO) });
                // ZDO.Created is read by reflection to skip entries that already have a live
                // object.
                pCreated = AccessTools.Property(typeof(ZDO), "Created");
                MethodInfo mSorted = AccessTools.Method(typeof(ZNetScene), "CreateObjectsSorted");
                if (mCreate != null && pCreated != null && mSorted != null)
                    h.Patch(mSorted, prefix: new HarmonyMethod(typeof(TerrainHeal), "CreateFirst"));
                else
                    Plugin.Warn("[Terrain] Gelaende-Speicher zuerst laden: Valheim-Methoden fehlen");


                // Legt die Heightmap einen Speicher an, wird zuerst ein vorhandener,
                // noch nicht erzeugter Speicher der Zone geweckt und bei Bedarf geheilt.
                MethodInfo mHm = AccessTools.Method(typeof(Heightmap), "GetAndCreateTerrainCompiler");
                // The reuse hook needs both CreateObject and Created; without them it is not
                // installed and no warning is written.
                if (mHm != null && mCreate != null && pCreated != null)
                    h.Patch(mHm, prefix: new HarmonyMethod(typeof(TerrainHeal), "GetOrCreatePre"));
                // Awake gets a postfix so it can be checked after it has tried to link its
                // Heightmap.
                h.Patch(mAwake, postfix: new HarmonyMethod(typeof(TerrainHeal), "AwakePost"));
                h.Patch(mUpdate, prefix: new HarmonyMethod(typeof(TerrainHeal), "UpdatePre"));
                h.Patch(mFind, prefix: new HarmonyMethod(typeof(TerrainHeal), "FindPre"));
            }
            catch (Exception e) { Plugin.Warn("[Terrain] Nachladen-Patch: " + e.Message); }
        }

        /// <summary>
        /// True when the field holds null or anything that is not a Heightmap.
        /// </summary>
        private static bool NoHmap(TerrainComp tc)
        {
            return fHmap.GetValue(tc) as Heightmap == null;
        }

        // Findet sich am angefragten Punkt kein Speicher, wird im Zonenbestand nach
        // einem Speicher-Eintrag an derselben Stelle gesucht, der noch nicht erzeugt
        // ist. Dieser wird erzeugt und anstelle eines neuen zurueckgegeben.
        private static int tcHash;
        /// <summary>
        /// CreatedFirst counts objects made early by CreateFirst; Reused counts existing entries
        /// returned by GetOrCreatePre in place of a new compiler.
        /// </summary>
        public static int CreatedFirst, Reused;
        /// <summary>
        /// Shared buffer for FindObjects, cleared before each use.
        /// </summary>
        private static readonly List<ZDO> zoneObjs = new List<ZDO>();
        /// <summary>
        /// mCreate is set in Patch; mFindObj is looked up the first time GetOrCreatePre needs it.
        /// </summary>
        private static MethodInfo mCreate, mFindObj;
        private static PropertyInfo pCreated;

        /// <summary>
        /// Returning false skips the original and hands back the revived compiler through __result;
        /// returning true lets the original run. Distant LOD heightmaps and calls made during a
        /// heal always go to the original.
        /// </summary>
        private static bool GetOrCreatePre(Heightmap __instance, ref TerrainComp __result)
        {
            if (!On || busy || __instance == null || __instance.IsDistantLod) return true;
            if (ZNetScene.instance == null || ZDOMan.instance == null) return true;
            try
            {
                Vector3 pos = __instance.transform.position;
                // An existing compiler at this point is left for the original method to return.
                if (TerrainComp.FindTerrainCompiler(pos) != null) return true;
                // Zero means not yet computed, so the hash is worked out only once.
                if (tcHash == 0) tcHash = "_TerrainCompiler".GetStableHashCode();
                zoneObjs.Clear();
                if (mFindObj == null)
                {
                    mFindObj = AccessTools.Method(typeof(ZDOMan), "FindObjects");
                    if (mFindObj == null) return true;
                }
                // Zone und Zielliste; weitere Parameter bleiben null
                object[] fa = new object[mFindObj.GetParameters().Length];
                fa[0] = ZoneSystem.GetZone(pos);
                fa[1] = zoneObjs;
                mFindObj.Invoke(ZDOMan.instance, fa);
                foreach (ZDO zdo in zoneObjs)
                {
                    if (zdo == null || zdo.GetPrefab() != tcHash) continue;
                    Vector3 zp = zdo.GetPosition();
                    // Matches on x and z within 1 unit and ignores height: an entry at (64.4, 30,
                    // 127.8) matches a heightmap at (64, 0, 128).
                    if (Mathf.Abs(zp.x - pos.x) > 1f || Mathf.Abs(zp.z - pos.z) > 1f) continue;
                    // Nur noch nicht erzeugte Eintraege werden geweckt.
                    if ((bool)pCreated.GetValue(zdo, null)) continue;
                    // Any entry whose object cannot be created or has no TerrainComp is passed
                    // over, and the search moves to the next entry.
                    GameObject go = mCreate.Invoke(ZNetScene.instance, new object[] { zdo }) as GameObject;
                    TerrainComp vorhanden = go != null ? go.GetComponent<TerrainComp>() : null;
                    if (vorhanden == null) continue;
                    // The new object's Awake may already have left it without a Heightmap, so it
                    // is healed on the spot.
                    if (NoHmap(vorhanden)) TryHeal(vorhanden);
                    Reused++;
                    __result = vorhanden;
                    // The first matching entry wins; later ones in the zone are not looked at.
                    return false;
                }
            }
            catch (Exception e) { Plugin.Quiet(e, "TerrainHeal.GetOrCreatePre"); }
            // After an exception is logged, the original method still runs.
            return true;
        }

        // Verarbeitungsreihenfolge der Unity-Warteschlange: Gelaendespeicher vor Gebaeuden
        private static void CreateFirst(ZNetScene __instance, List<ZDO> __0)
        {
            // __0 is the list given to CreateObjectsSorted; as a void prefix it never stops the
            // original from running afterwards on the same list.
            if (!On || __0 == null || __instance == null) return;
            try
            {
                if (tcHash == 0) tcHash = "_TerrainCompiler".GetStableHashCode();
                for (int i = 0; i < __0.Count; i++)
                {
                    ZDO zdo = __0[i];
                    if (zdo == null || zdo.GetPrefab() != tcHash) continue;
                    if ((bool)pCreated.GetValue(zdo, null)) continue;
                    // Ohne Heightmap an der Stelle wird der Speicher nicht vorgezogen.
                    if (Heightmap.FindHeightmap(zdo.GetPosition()) == null) continue;
                    // Only calls that return an object are counted.
                    if (mCreate.Invoke(__instance, new object[] { zdo }) != null) CreatedFirst++;
                }
            }
            catch (Exception e) { Plugin.Quiet(e, "TerrainHeal.CreateFirst"); }
        }

        /// <summary>
        /// During TryHeal, busy is set, so the Awake that TryHeal reruns is not recorded here;
        /// TryHeal puts the instance back itself if it is still broken.
        /// </summary>
        private static void AwakePost(TerrainComp __instance)
        {
            if (busy || __instance == null) return;
            try
            {
                if (!NoHmap(__instance)) return;
                if (!broken.Contains(__instance)) broken.Add(__instance);
                Seen++;
                if (logged < 12) { logged++; Plugin.Log("[Terrain] Gelaende-Speicher ohne Gelaende: " + Where(__instance)); }
            }
            catch (Exception e) { Plugin.Quiet(e, "TerrainHeal.AwakePost"); }
        }

        /// <summary>
        /// The list count is checked first so healthy compilers pay little; while an instance stays
        /// broken, its original Update is skipped.
        /// </summary>
        private static bool UpdatePre(TerrainComp __instance)
        {
            if (broken.Count == 0 || !broken.Contains(__instance)) return true;
            if (!On) return true;
            TryHeal(__instance);
            // True only if TryHeal took the instance off the list, so a healed compiler runs
            // Update in the same frame.
            return !broken.Contains(__instance);
        }

        // Der Speicher steht in der Naehe eines gesuchten Punktes - heilen vor der Suche
        private static void FindPre(Vector3 __0)
        {
            // Heals broken compilers near the requested point before the original search runs.
            if (busy || broken.Count == 0 || !On) return;
            // Walks backwards because TryHeal removes the current entry and may append it again at
            // the end; that appended entry is not visited again.
            for (int i = broken.Count - 1; i >= 0; i--)
            {
                // Guards against the list having become shorter than the current index.
                if (i >= broken.Count) continue;
                TerrainComp tc = broken[i];
                if (tc == null) { broken.RemoveAt(i); continue; }
                Vector3 tp = tc.transform.position;
                // The reach is a square, not a circle: for a query at (0,0), a compiler at
                // (30,-30) is healed and one at (35,0) is not.
                if (Mathf.Abs(tp.x - __0.x) > Reach || Mathf.Abs(tp.z - __0.z) > Reach) continue;
                TryHeal(tc);
            }
        }

        /// <summary>
        /// Returns true only when a rerun of Awake leaves a Heightmap; it refuses while busy,
        /// during the cooldown, or when no Heightmap exists at the compiler's position.
        /// </summary>
        public static bool TryHeal(TerrainComp tc)
        {
            if (busy || tc == null) return false;
            // Nach einer gescheiterten Heilung wird der Speicher fuer einige
            // Sekunden nicht erneut versucht.
            float until;
            // A failure at Time.time 100 blocks new tries until 105.
            if (failUntil.TryGetValue(tc, out until) && Time.time < until) return false;
            Vector3 zp = tc.transform.position;
            // Without a Heightmap here the instance stays listed and untouched.
            if (Heightmap.FindHeightmap(zp) == null) return false;
            // Set before Awake runs so that AwakePost, FindPre and GetOrCreatePre ignore the calls
            // it causes.
            busy = true;
            try
            {
                // Removed first; every failure path below puts it back.
                broken.Remove(tc);
                // The boxed value must match the field's declared type, so a uint field gets
                // uint.MaxValue and any other type gets the int -1.
                fRev.SetValue(tc, fRev.FieldType == typeof(uint) ? (object)uint.MaxValue : (object)-1);
                ZNetView nv = tc.GetComponent<ZNetView>();
                if (nv != null) nv.Unregister("RPC_ApplyOperation"); // Doppelregistrierung
                // Exceptions from the reflected call arrive wrapped in TargetInvocationException
                // and are unwrapped in the catch.
                mAwake.Invoke(tc, null);
                // A plain failure without an exception sets no cooldown, so the next Update or
                // search tries again.
                if (NoHmap(tc)) { broken.Add(tc); return false; }
                // Speicherpruefung nach der Wiederholung
                try { if (mClean != null) mClean.Invoke(mClean.IsStatic ? null : tc, null); } catch (Exception e) { Plugin.Quiet(e, "TerrainHeal.Clean"); }
                Healed++;
                Plugin.Log("[Terrain] Gelaende-Speicher bei " + zp.x.ToString("F0") + "," + zp.z.ToString("F0") + " nachgeladen");
                return true;
            }
            catch (Exception ex)
            {
                Exception e = ex; if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                Plugin.Warn("[Terrain] Nachladen: " + e.Message);
                // The instance is listed again only while it still lacks a Heightmap.
                if (NoHmap(tc) && !broken.Contains(tc)) broken.Add(tc);
                if (failUntil.Count > 200) failUntil.Clear();
                failUntil[tc] = Time.time + 5f;
                return false;
            }
            finally { busy = false; }
        }

        // Lagebericht fuer das Log
        private static string Where(TerrainComp tc)
        {
            Vector3 p = tc.transform.position;
            Vector2s z = ZoneSystem.GetZone(p);
            // Falls back to the compiler's own position when no ZNet exists; the distance is the
            // larger of the zone differences, e.g. zones (3,1) and (0,2) are 3 apart.
            Vector2s bezug = ZoneSystem.GetZone(ZNet.instance != null ? ZNet.instance.GetReferencePosition() : p);
            ZoneSystem zs = ZoneSystem.instance;
            ZNetView nv = tc.GetComponent<ZNetView>();
            return p.x.ToString("F0") + "," + p.z.ToString("F0") + " Zone " + z.x + "," + z.y
                + " | Bezug Zone " + bezug.x + "," + bezug.y + " (" + Mathf.Max(Mathf.Abs(z.x - bezug.x), Mathf.Abs(z.y - bezug.y)) + " weg)"
                + " | Zone geladen " + (zs != null && zs.IsZoneLoaded(z))
                + " | fern " + (nv != null && nv.m_distant) + " | Stadtansicht " + AnnoMode.Active;
        }

        public static string Info()
        {
            return "theal on=" + On + " broken=" + broken.Count + " seen=" + Seen + " healed=" + Healed + " first=" + CreatedFirst + " reused=" + Reused; }
        // Testbefehl: nimmt dem Speicher am Punkt sein Gelaende und merkt ihn zur Heilung vor.
        public static string Break(Vector3 pos)
        {
            // Clears the compiler's Heightmap link, initialized flag and modified heights, takes
            // it out of the static s_instances list and queues it for healing.
            TerrainComp tc = TerrainComp.FindTerrainCompiler(pos);
            if (tc == null) return "tcbreak: kein Speicher bei " + pos;
            Heightmap hm = fHmap.GetValue(tc) as Heightmap;
            var list = AccessTools.Field(typeof(TerrainComp), "s_instances").GetValue(null) as System.Collections.IList;
            if (list != null) list.Remove(tc);
            fHmap.SetValue(tc, null);
            if (fInit != null) fInit.SetValue(tc, false);
            if (fMod != null) fMod.SetValue(tc, null);
            if (!broken.Contains(tc)) broken.Add(tc);
            if (hm != null) hm.Poke(true);   // Neuaufbau der Heightmap anstossen
            return "tcbreak ok at " + tc.transform.position;
        }
    }
}
