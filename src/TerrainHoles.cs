/*
 * Cuts tunnel openings into terrain collision by storing quads in each zone's terrain ZDO under
 * one string key and removing, after Heightmap.RebuildCollisionMesh, every collision triangle
 * whose centroid lies in a quad. Store writes the quads of one id into every zone they touch and
 * pokes those heightmaps; Tick polls loaded zones twice a second and pokes any whose string
 * changed. Parse caches parsed lists by raw string, and PostCollision runs the centroid test
 * against them. A prefix on Character.UnderWorldCheck skips that check under a piece flagged
 * cb_tun. Apply must run first so the reflection fields are set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // ====================================================================
    // Loecher im Kollisionsgitter des Gelaendes, z. B. fuer Tunnel-Eingaenge.
    //
    // Die Loecher werden je Zone als Zeichenkette am Gelaende-Speicher
    // abgelegt (Key). Nach jedem Neuaufbau des Kollisionsgitters werden alle
    // Dreiecke entfernt, deren Schwerpunkt in einem Loch-Viereck liegt.
    // Aendert sich die Zeichenkette einer geladenen Zone, wird deren
    // Heightmap neu aufgebaut.
    //
    // Unter Tunnel-Bauteilen wird die Unterwelt-Pruefung der Characters
    // ausgesetzt.
    // ====================================================================
    public static class TerrainHoles
    {
        public const string Key = "cb_holes";

        /// <summary>
        /// fCol is required for the collision patch; fCollider is optional and only used to refresh
        /// the MeshCollider.
        /// </summary>
        private static FieldInfo fCol, fCollider;
        private static MethodInfo mPoke;
        /// <summary>
        /// Keyed by the whole raw string, so every caller gets the same list object, and changing
        /// it changes the cached result; cleared once it grows past 200 entries.
        /// </summary>
        private static readonly Dictionary<string, List<Vector2[]>> cache = new Dictionary<string, List<Vector2[]>>();
        /// <summary>
        /// Last string Tick saw per zone; a zone not yet present counts as empty.
        /// </summary>
        private static readonly Dictionary<Vector2s, string> seen = new Dictionary<Vector2s, string>();
        /// <summary>
        /// Uses unscaled time so the polling rate does not depend on the time scale.
        /// </summary>
        private static float nextTick;
        /// <summary>
        /// Calls counts rebuilds of near heightmaps; Cuts is the total number of triangles removed.
        /// </summary>
        public static int Cuts, Calls;

        public static void Apply(Harmony h)
        {
            fCol = AccessTools.Field(typeof(Heightmap), "m_collisionMesh");
            fCollider = AccessTools.Field(typeof(Heightmap), "m_collider");
            mPoke = AccessTools.Method(typeof(Heightmap), "Poke");
            MethodInfo rebuild = AccessTools.Method(typeof(Heightmap), "RebuildCollisionMesh");
            if (rebuild != null && fCol != null)
                h.Patch(rebuild, postfix: new HarmonyMethod(typeof(TerrainHoles), "PostCollision"));
            else
                Plugin.Warn("TerrainHoles: Heightmap.RebuildCollisionMesh nicht gefunden - keine Tunnel-Eingaenge");
            // Unterwelt-Pruefung unter Tunneldecken aussetzen
            MethodInfo uw = AccessTools.Method(typeof(Character), "UnderWorldCheck");
            // The underworld prefix is installed even when the collision patch could not be.
            if (uw != null) h.Patch(uw, prefix: new HarmonyMethod(typeof(TerrainHoles), "PreUnderWorld"));
        }

        // ---- Format: id~x,z;x,z;x,z;x,z|...#id~... ------
        public static List<Vector2[]> Parse(string s)
        {
            // The id before '~' is ignored; "a~0,0;2,0;2,2;0,2" gives one quad, and a record
            // without '~', a quad without exactly four points, or a bad number is dropped
            // silently.
            if (string.IsNullOrEmpty(s)) return null;
            List<Vector2[]> cached;
            if (cache.TryGetValue(s, out cached)) return cached;
            List<Vector2[]> list = new List<Vector2[]>();
            foreach (string rec in s.Split('#'))
            {
                int col = rec.IndexOf('~');
                if (col < 0) continue;
                foreach (string q in rec.Substring(col + 1).Split('|'))
                {
                    string[] pts = q.Split(';');
                    if (pts.Length != 4) continue;
                    Vector2[] quad = new Vector2[4];
                    bool ok = true;
                    for (int i = 0; i < 4 && ok; i++)
                    {
                        string[] xz = pts[i].Split(',');
                        float x = 0f, z = 0f;
                        // Invariant culture makes '.' the decimal sign; each pair is read as x
                        // then z and stored as Vector2(x, z).
                        ok = xz.Length == 2 && float.TryParse(xz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                             float.TryParse(xz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
                        if (ok) quad[i] = new Vector2(x, z);
                    }
                    if (ok) list.Add(quad);
                }
            }
            if (cache.Count > 200) cache.Clear();
            cache[s] = list;
            return list;
        }

        /// <summary>
        /// Writes the format Parse reads, with at most two decimals: 12.3456 becomes "12.35" and 4
        /// becomes "4". An empty list gives "id~", which parses to no quads.
        /// </summary>
        public static string Ser(string id, List<Vector2[]> quads)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(id + "~");
            for (int i = 0; i < quads.Count; i++)
            {
                if (i > 0) sb.Append('|');
                for (int c = 0; c < 4; c++)
                {
                    if (c > 0) sb.Append(';');
                    sb.Append(quads[i][c].x.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
                      .Append(quads[i][c].y.ToString("0.##", CultureInfo.InvariantCulture));
                }
            }
            return sb.ToString();
        }

        // Punkt im konvexen Viereck; der Rand zaehlt als innen
        private static bool InQuad(Vector2[] q, float x, float z)
        {
            // Counts the sign of the cross product for each edge; for the square
            // (0,0),(2,0),(2,2),(0,2), point (1,1) gives +2 on every edge (inside), while (3,1)
            // gives +2 and -2 (outside). This works for either winding.
            int pos = 0, neg = 0;
            for (int i = 0; i < 4; i++)
            {
                Vector2 a = q[i];
                // The mask wraps index 3 back to 0, closing the quad.
                Vector2 b = q[(i + 1) & 3];
                float c = (b.x - a.x) * (z - a.y) - (b.y - a.y) * (x - a.x);
                if (c > 0f) pos++;
                else if (c < 0f) neg++;
            }
            // A zero cross product counts toward neither side, so points on an edge stay inside.
            return pos == 0 || neg == 0;
        }

        public static bool Inside(List<Vector2[]> quads, float x, float z)
        {
            if (quads == null) return false;
            foreach (Vector2[] q in quads)
                if (InQuad(q, x, z)) return true;
            return false;
        }

        public static string Debug(Vector3 pos)
        {
            string raw = ZoneString(pos);
            List<Vector2[]> q = Parse(raw);
            return "zone " + ZoneSystem.GetZone(pos) + " holes " +
                (raw == null ? "no terrain data" : raw.Length + " chars, " + (q != null ? q.Count : 0) + " quads") +
                " inside " + Inside(q, pos.x, pos.z) +
                " | rebuilds " + Calls + " cut triangles " + Cuts;
        }

        // Loch-Zeichenkette am Gelaende-Speicher des Punktes
        private static string ZoneString(Vector3 pos)
        {
            // Returns null when there is no compiler or no valid view, and an empty string when
            // the key is unset; Parse turns both into null.
            TerrainComp tc = TerrainComp.FindTerrainCompiler(pos);
            if (tc == null) return null;
            ZNetView nv = Rivers.ViewOf(tc);
            if (nv == null || !nv.IsValid()) return null;
            return nv.GetZDO().GetString(Key, "");
        }

        // --- Kollisionsgitter: Dreiecke, deren Schwerpunkt in einem Loch liegt, entfernen. -----------
        private static void PostCollision(Heightmap __instance)
        {
            try
            {
                // Distant LOD heightmaps are left untouched and are not counted.
                if (__instance == null || __instance.IsDistantLod) return;
                Calls++;
                List<Vector2[]> quads = Parse(ZoneString(__instance.transform.position));
                if (quads == null || quads.Count == 0) return;
                Mesh m = fCol.GetValue(__instance) as Mesh;
                if (m == null) return;
                Vector3[] verts = m.vertices;
                int[] tris = m.GetIndices(0);
                // Vertices are treated as offsets from the heightmap position, so only that
                // translation is added to reach world x and z.
                Vector3 c = __instance.transform.position;
                List<int> kept = new List<int>(tris.Length);
                int cut = 0;
                // The i + 2 bound skips a trailing incomplete triple.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = verts[tris[i]], b = verts[tris[i + 1]], d = verts[tris[i + 2]];
                    // Local vertices (0,0), (3,0), (0,3) under a heightmap at (64, 128) give the
                    // centroid (65, 129).
                    float x = c.x + (a.x + b.x + d.x) / 3f;
                    float z = c.z + (a.z + b.z + d.z) / 3f;
                    if (Inside(quads, x, z)) cut++;
                    else { kept.Add(tris[i]); kept.Add(tris[i + 1]); kept.Add(tris[i + 2]); }
                }
                if (cut == 0) return;
                Cuts += cut;
                // Only submesh 0 is replaced, with the kept triangles.
                m.SetIndices(kept.ToArray(), MeshTopology.Triangles, 0);
                MeshCollider mc = fCollider != null ? fCollider.GetValue(__instance) as MeshCollider : null;
                // Clearing and then reassigning sharedMesh makes the collider rebuild from the
                // changed mesh.
                if (mc != null) { mc.sharedMesh = null; mc.sharedMesh = m; }
            }
            catch (Exception e) { Plugin.Quiet(e, "TerrainHoles.PostCollision"); }
        }

        // Liegt ueber dem Character ein Tunnel-Bauteil (cb_tun), wird die
        // Unterwelt-Pruefung uebersprungen.
        private static bool PreUnderWorld(Character __instance)
        {
            try
            {
                if (__instance == null) return true;
                RaycastHit hit;
                // Bis 9 m nach oben nach einer Decke suchen
                if (Physics.Raycast(__instance.transform.position + Vector3.up * 0.4f, Vector3.up, out hit, 9f, roofMask, QueryTriggerInteraction.Ignore))
                {
                    ZNetView nv = hit.collider.GetComponentInParent<ZNetView>();
                    // Only a hit whose ZDO has cb_tun equal to 1 skips the check; any other roof
                    // lets it run.
                    if (nv != null && nv.IsValid() && nv.GetZDO().GetInt("cb_tun", 0) == 1) return false;
                }
            }
            catch {}
            // An exception is swallowed, and the check then runs normally.
            return true;
        }

        private static readonly int roofMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "piece_nonsolid");

        // Heightmap der Zone neu aufbauen lassen; bool-Parameter false, sonst Standardwerte
        public static void PokeZone(Vector2s zone)
        {
            // Every bool parameter of Poke gets false and every other parameter gets its default
            // or null.
            Heightmap hm = Heightmap.FindHeightmap(ZoneSystem.GetZonePos(zone));
            if (hm == null || mPoke == null) return;
            ParameterInfo[] pa = mPoke.GetParameters();
            object[] args = new object[pa.Length];
            for (int i = 0; i < pa.Length; i++)
                args[i] = pa[i].ParameterType == typeof(bool) ? (object)false : (pa[i].HasDefaultValue ? pa[i].DefaultValue : null);
            mPoke.Invoke(hm, args);
        }

        // Geladene Zonen, deren Loch-Zeichenkette sich geaendert hat, neu aufbauen.
        public static void Tick()
        {
            // Runs at most once every 0.5 s of unscaled time.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.5f;
            Rivers.ForEachLoaded(delegate(Vector2s zn, ZNetView nv)
            {
                string now = nv.GetZDO().GetString(Key, "");
                string old;
                // Because a missing zone counts as empty, a zone first seen with no holes is not
                // poked, and one first seen with holes is poked once.
                if (!seen.TryGetValue(zn, out old)) old = "";
                if (now == old) return;
                seen[zn] = now;
                PokeZone(zn); // Loch geloescht ODER neu hinzugekommen -> Gitter neu rechnen
            });
        }

        /// <summary>
        /// Takes one id's quads out of every loaded zone and then writes them back per zone; rec,
        /// if given, keeps each zone's string from before its first change, and every changed zone
        /// is poked at the end.
        /// </summary>
        public static void Store(string id, List<Vector2[]> quads, Dictionary<Vector2s, string> rec)
        {
            HashSet<Vector2s> touched = new HashSet<Vector2s>();
            // 1) bestehende Eintraege dieser Kennung aus allen geladenen Zonen entfernen
            Rivers.ForEachLoaded(delegate(Vector2s zn, ZNetView nv)
            {
                string cur = nv.GetZDO().GetString(Key, "");
                // Contains is only a quick pre-filter; the StartsWith test below decides which
                // records are removed.
                if (cur.Length == 0 || !cur.Contains(id + "~")) return;
                if (rec != null && !rec.ContainsKey(zn)) rec[zn] = cur;
                List<string> keep = new List<string>();
                foreach (string part in cur.Split('#'))
                    if (part.Length > 0 && !part.StartsWith(id + "~")) keep.Add(part);
                // Ownership is claimed before the ZDO string is written.
                nv.ClaimOwnership();
                nv.GetZDO().Set(Key, string.Join("#", keep.ToArray()));
                touched.Add(zn);
            });
            // 2) neue je Zone einhaengen; Loch verteilt sich zonenweise
            if (quads != null && quads.Count > 0)
            {
                // A quad is stored in every zone that holds one of its corners, so one spanning
                // zones (0,0) and (1,0) appears in both strings.
                HashSet<Vector2s> zones = new HashSet<Vector2s>();
                foreach (Vector2[] q in quads)
                    foreach (Vector2 p in q) zones.Add(ZoneSystem.GetZone(new Vector3(p.x, 0, p.y)));
                foreach (Vector2s zn in zones)
                {
                    List<Vector2[]> here = new List<Vector2[]>();
                    foreach (Vector2[] q in quads)
                    {
                        bool hit = false;
                        foreach (Vector2 p in q) if (ZoneSystem.GetZone(new Vector3(p.x, 0, p.y)) == zn) hit = true;
                        if (hit) here.Add(q);
                    }
                    string cur = Rivers.Get(zn, Key);
                    // Zones for which Rivers.Get returns null are skipped and not poked.
                    if (cur == null) continue;
                    if (rec != null && !rec.ContainsKey(zn)) rec[zn] = cur;
                    List<string> keep = new List<string>();
                    foreach (string part in cur.Split('#')) if (part.Length > 0 && !part.StartsWith(id + "~")) keep.Add(part);
                    // The id's new record is appended after the records of other ids.
                    keep.Add(Ser(id, here));
                    Rivers.Set(zn, string.Join("#", keep.ToArray()), Key);
                    touched.Add(zn);
                }
            }
            foreach (Vector2s zn in touched) PokeZone(zn);
        }
    }
}
