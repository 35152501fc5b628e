/*
 * Lets builders mark sea cells as dry, keeps those marks in sync with the world data, and changes
 * the water surfaces to match. SetCells edits a per-zone 64 x 64 bit mask, writes it back to the
 * zone data through Rivers.Set, updates the local copy and calls Refresh. Tick runs repeatedly but
 * does work at most every half second. It re-reads the stored strings of loaded zones into masks
 * and raw, drops zones no longer seen, and then, in UpdateVolumes, rebuilds or restores each water
 * volume's surface only when the masks under it have changed. Apply must run first: it installs
 * the GetWaterSurface postfix, which makes surface queries over dry cells return the lake level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Trockengelegtes Meer: je Zone eine Base64-Bitmaske (64 x 64 Zellen zu 1 m) im Zdo unter
    // 'cb_dry'. Fuer trockene Zellen liefert der GetWaterSurface-Postfix den Seespiegel, und
    // die Oberflaechen-Meshes der Wasservolumen werden dort ausgeschnitten (Render-Mesh und
    // Collider). Beim Zuruecksetzen kommen Original-Mesh und Collider wieder an ihren Platz.
    public static class SeaDry
    {
        /// <summary>
        /// Zone data key holding the Base64 mask. An empty string there means no dry cell in that
        /// zone.
        /// </summary>
        public const string Key = "cb_dry";

        const int N = 64;                                    // 64 Zellen je Zone: 1-m-Raster, Bit je Zelle
        /// <summary>
        /// 4096 bits pack into 512 bytes. Decode rejects any other length.
        /// </summary>
        const int Bytes = N * N / 8;                         // 512

        /// <summary>
        /// Decoded masks, only for zones with at least one dry bit. Cell (i, j) is bit b = j * 64 +
        /// i, stored in byte b &gt;&gt; 3 at bit position b &amp; 7.
        /// </summary>
        static readonly Dictionary<Vector2s, byte[]> masks = new Dictionary<Vector2s, byte[]>();
        /// <summary>
        /// Encoded strings with the same keys as masks. Tick compares against them to skip
        /// re-decoding, and Sig concatenates them.
        /// </summary>
        static readonly Dictionary<Vector2s, string> raw = new Dictionary<Vector2s, string>();
        /// <summary>
        /// Per water volume record of the replaced meshes. Destroyed volumes compare equal to null
        /// in Unity and are purged by UpdateVolumes.
        /// </summary>
        static readonly Dictionary<WaterVolume, Applied> applied = new Dictionary<WaterVolume, Applied>();

        /// <summary>
        /// Holds what Build changed on one volume, so that Restore can put the original mesh and
        /// collider back.
        /// </summary>
        class Applied
        {
            public MeshFilter MF;                            // Surface-MeshFilter des Volumes
            public Mesh Orig;                                // Original (Referenz, nicht besessen)
            public Mesh Made;                                // das eigene Render-Mesh ('CB_SeaDry')
            public MeshCollider MC;                          // ggf. derselbe Surface-Collider
            public Mesh OrigCol;                             // dessen Originalmesh
            public string Sig;                               // Maskensignatur, unveraendert = kein Mesh-Neubau
            public int Tris;                                 // Dreiecke des eingesetzten Meshes
        }

        /// <summary>
        /// Unscaled time before which Tick returns at once. Refresh sets it to 0 so the next Tick
        /// runs.
        /// </summary>
        static float nextTick;
        /// <summary>
        /// Set by Refresh so the next Tick calls Rivers.Rebuild even when no stored string changed.
        /// </summary>
        static bool dirty;
        public static int Zones => masks.Count;
        public static int Volumes => applied.Count;

        /// <summary>
        /// If the method cannot be found, the postfix is missing and dry cells keep reporting the
        /// sea surface. Mesh cutting still runs. The property cached here is looked up again in
        /// Instances if it is still null.
        /// </summary>
        public static void Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(WaterVolume), "GetWaterSurface");
            if (m != null)
                h.Patch(m, postfix: new HarmonyMethod(typeof(SeaDry), nameof(PostSurface)));
            else
                Plugin.Warn("SeaDry: WaterVolume.GetWaterSurface nicht gefunden - Meer kann nicht entfernt werden");
            pInst = AccessTools.Property(typeof(WaterVolume), "Instances");
        }

        /// <summary>
        /// Harmony postfix. __0 is the query position passed to GetWaterSurface, and the result is
        /// replaced only when that position lies in a dry cell.
        /// </summary>
        static void PostSurface(WaterVolume __instance, Vector3 __0, ref float __result)
        {
            // Volumes without a heightmap are left alone, as UpdateVolumes also skips them.
            if (masks.Count == 0 || __instance == null || __instance.m_heightmap == null)
                return;
            if (!IsDry(__0.x, __0.z))
                return;
            __result = Rivers.LakeLevelAt(__0.x, __0.z);
        }

        // ---------------------------------------------------- Abfrage

        public static bool IsDry(float x, float z)
        {
            if (masks.Count == 0)
                return false;
            var zone = ZoneSystem.GetZone(new Vector3(x, 0f, z));
            byte[] mask;
            if (!masks.TryGetValue(zone, out mask))
                return false;
            var zc = ZoneSystem.GetZonePos(zone);
            int i = Mathf.FloorToInt(x - (zc.x - 32f)), j = Mathf.FloorToInt(z - (zc.z - 32f));
            if (i < 0 || j < 0 || i >= N || j >= N)
                return false;
            int b = j * N + i;
            return (mask[b >> 3] & (1 << (b & 7))) != 0;
        }

        // Zellmittelpunkts-Bits (x = i+0.5, z = j+0.5) bilinear zu einem Feld 0..1 glaetten.
        static float DryField(float x, float z)
        {
            // Shifting by half a cell puts the integer lattice on cell centres. For x = 10.8: fx =
            // 10.3, ix = 10, tx = 0.3, so cells 10 and 11 are blended 0.7 : 0.3. Between a dry and
            // a wet centre the value is exactly 0.5 on their shared cell edge, which is where
            // Build cuts.
            float fx = x - 0.5f, fz = z - 0.5f;
            int ix = Mathf.FloorToInt(fx), iz = Mathf.FloorToInt(fz);
            float tx = fx - ix, tz = fz - iz;
            float v00 = IsDry(ix + 0.5f, iz + 0.5f) ? 1f : 0f;
            float v10 = IsDry(ix + 1.5f, iz + 0.5f) ? 1f : 0f;
            float v01 = IsDry(ix + 0.5f, iz + 1.5f) ? 1f : 0f;
            float v11 = IsDry(ix + 1.5f, iz + 1.5f) ? 1f : 0f;
            return Mathf.Lerp(Mathf.Lerp(v00, v10, tx), Mathf.Lerp(v01, v11, tx), tz);
        }

        // --------------------------------------------------------- Quelldaten

        static byte[] Decode(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;
            try
            {
                var b = Convert.FromBase64String(s);
                return b.Length == Bytes ? b : null;
            }
            catch
            {
                return null;
            }
        }

        // Zellenliste trockenlegen oder fluten: schreibt die 'cb_dry'-Maske der Zone und spiegelt
        // sie lokal; der alte Wert je Zone landet in rec. Rueckgabe: Anzahl geaenderter Zellen.
        public static int SetCells(IEnumerable<Vector2Int> cells, bool dry, Dictionary<Vector2s, string> rec)
        {
            // Cells are grouped by the zone of their centre, so each zone's string is read and
            // written once.
            var groups = new Dictionary<Vector2s, List<Vector2Int>>();
            foreach (var c in cells)
            {
                var zone = ZoneSystem.GetZone(new Vector3(c.x + .5f, 0f, c.y + .5f));
                List<Vector2Int> g;
                if (!groups.TryGetValue(zone, out g))
                    groups[zone] = g = new List<Vector2Int>();
                g.Add(c);
            }
            int changed = 0;
            foreach (var kv in groups)
            {
                // A null stored value skips the zone entirely: no bits change and nothing goes
                // into rec.
                var old = Rivers.Get(kv.Key, Key);
                if (old == null)
                    continue;
                // An unreadable or empty stored value starts from an all-clear mask.
                var arr = Decode(old) ?? new byte[Bytes];
                var zc = ZoneSystem.GetZonePos(kv.Key);
                // The zone corner is rounded to whole metres so that integer cell coordinates
                // subtract directly to indices 0..63.
                int base_x = Mathf.RoundToInt(zc.x - 32f), base_z = Mathf.RoundToInt(zc.z - 32f);
                int delta = 0;
                foreach (var c in kv.Value)
                {
                    int i = c.x - base_x, j = c.y - base_z;
                    if (i < 0 || j < 0 || i >= N || j >= N)
                        continue;
                    int b = j * N + i;
                    int bit = 1 << (b & 7);
                    // Cells already in the requested state are not counted. A cell listed twice is
                    // therefore counted once, because its second visit finds the bit already
                    // flipped.
                    if (((arr[b >> 3] & bit) != 0) == dry)
                        continue;
                    if (dry)
                        arr[b >> 3] |= (byte)bit;
                    else
                        arr[b >> 3] &= (byte)~bit;
                    delta++;
                }
                // Without a real change nothing is written and nothing is recorded.
                if (delta == 0)
                    continue;
                bool any = false;
                for (var i = 0; i < Bytes && !any; i++)
                    any = arr[i] != 0;
                // An all-clear mask is stored as an empty string, which Tick skips when collecting
                // zones, so the zone drops out of masks.
                string blob = any ? Convert.ToBase64String(arr) : "";
                // Only the first previous value per zone is kept, so reusing one rec across
                // several calls keeps the state from before the first of them.
                if (rec != null && !rec.ContainsKey(kv.Key))
                    rec[kv.Key] = old;
                Rivers.Set(kv.Key, blob, Key);
                // The local copy is updated at once so that IsDry sees the change before the next
                // Tick. raw gets the same string, so Tick will not decode it again.
                if (any)
                {
                    raw[kv.Key] = blob;
                    masks[kv.Key] = arr;
                }
                else
                {
                    raw.Remove(kv.Key);
                    masks.Remove(kv.Key);
                }
                changed += delta;
            }
            if (changed > 0)
                Refresh();
            return changed;
        }

        // Kreis um Zellmittelpunkte (x+0.5, z+0.5) - dieselbe Abtastung wie der Mesh-Bildner.
        public static List<Vector2Int> Circle(Vector3 p, float r)
        {
            var cells = new List<Vector2Int>();
            for (var x = Mathf.FloorToInt(p.x - r); x <= Mathf.CeilToInt(p.x + r); x++)
                for (var z = Mathf.FloorToInt(p.z - r); z <= Mathf.CeilToInt(p.z + r); z++)
                {
                    float dx = x + .5f - p.x, dz = z + .5f - p.z;
                    if (dx * dx + dz * dz <= r * r)
                        cells.Add(new Vector2Int(x, z));
                }
            return cells;
        }

        // ------------------------------------------------------- Zonenspiegel

        public static void Refresh()
        {
            dirty = true;
            nextTick = 0f;
        }

        /// <summary>
        /// Throttled to once per half second of unscaled time, so it keeps running while the game
        /// is paused or time-scaled.
        /// </summary>
        public static void Tick()
        {
            if (Time.unscaledTime < nextTick)
                return;
            nextTick = Time.unscaledTime + .5f;
            // changed starts from dirty, so a SetCells edit triggers Rebuild even though raw
            // already holds the new string.
            bool changed = dirty;
            dirty = false;

            // Loaded zones with a non-empty string. Any raw entry missing here, whether unloaded
            // or cleared, is removed below.
            var seen = new HashSet<Vector2s>();
            Rivers.ForEachLoaded((zn, nv) =>
            {
                var s = nv.GetZDO().GetString(Key, "");
                if (s.Length == 0)
                    return;
                seen.Add(zn);
                string old;
                if (raw.TryGetValue(zn, out old) && old == s)
                    return;
                var b = Decode(s);
                if (b == null)
                    return;                                  // kaputte Zdo laesst die Zone unangetastet
                raw[zn] = s;
                masks[zn] = b;
                changed = true;
            });
            // The keys are copied with ToList because entries are removed while iterating.
            foreach (var k in raw.Keys.Where(k => !seen.Contains(k)).ToList())
            {                                                // Zone entladen -> Maske weg
                raw.Remove(k);
                masks.Remove(k);
                changed = true;
            }
            if (changed)
                Rivers.Rebuild();

            // The volume pass is skipped only when nothing is dry and no volume still carries a
            // generated mesh.
            if (masks.Count == 0 && applied.Count == 0)
                return;
            UpdateVolumes();
        }

        // ------------------------------------------------ Wasservolumen-Mesh

        static System.Reflection.PropertyInfo pInst;          // WaterVolume.Instances (get_Instances)

        /// <summary>
        /// Takes a snapshot with ToList, so the caller may iterate while the instance list changes.
        /// Non-WaterVolume entries are skipped.
        /// </summary>
        public static IEnumerable<WaterVolume> All()
        {
            var l = Instances();
            if (l == null)
                yield break;
            foreach (var o in l.Cast<object>().ToList())
            {
                var wv = o as WaterVolume;
                if (wv != null)
                    yield return wv;
            }
        }

        /// <summary>
        /// Reads the static Instances property by reflection and returns null when it is missing or
        /// is not an IList.
        /// </summary>
        static IList Instances()
        {
            if (pInst == null)
                pInst = AccessTools.Property(typeof(WaterVolume), "Instances");
            return pInst != null ? pInst.GetValue(null, null) as IList : null;
        }

        static void UpdateVolumes()
        {
            // Destroyed volumes are removed from the register, and their generated meshes are
            // destroyed so they do not linger.
            foreach (var dead in applied.Keys.Where(k => k == null).ToList())
            {                                                // zerstoerte Volumen aus dem Register
                var a = applied[dead];
                if (a.Made != null)
                    UnityEngine.Object.Destroy(a.Made);
                applied.Remove(dead);
            }
            var l = Instances();
            if (l == null)
                return;
            foreach (var o in l)
            {
                var wv = o as WaterVolume;
                if (wv == null || wv.m_heightmap == null || wv.m_waterSurface == null)
                    continue;
                string sig = Sig(wv);
                Applied a;
                applied.TryGetValue(wv, out a);
                // A volume without a record compares as "", so volumes that were never dried and
                // still have no dry cells cost only the signature.
                if ((a != null ? a.Sig : "") == sig)
                    continue;                                // Maske unveraendert
                try
                {
                    // An empty signature with an existing record means every dry cell under the
                    // volume was cleared.
                    if (sig.Length == 0)
                    {                                        // nirgends trocken: Original zurueck
                        Restore(wv, a);
                        applied.Remove(wv);
                        continue;
                    }
                    if (a == null)
                        a = new Applied();
                    Build(wv, a);
                    a.Sig = sig;
                    applied[wv] = a;
                }
                catch (Exception e)
                {
                    // On an exception the record keeps its old signature or is never stored, so
                    // the same volume is tried again on a later Tick.
                    Plugin.Warn("[Meer] " + e.Message);
                }
            }
        }

        // Signatur der Masken aller Zonen unter der Wasserflaeche
        static string Sig(WaterVolume wv)
        {
            if (masks.Count == 0)
                return "";
            var b = wv.m_waterSurface.bounds;
            var lo = ZoneSystem.GetZone(new Vector3(b.min.x + 1f, 0f, b.min.z + 1f));
            var hi = ZoneSystem.GetZone(new Vector3(b.max.x - 1f, 0f, b.max.z - 1f));
            var sb = new System.Text.StringBuilder();
            for (var zx = lo.x; zx <= hi.x; zx++)
                for (var zz = lo.y; zz <= hi.y; zz++)
                {
                    string s;
                    var zn = new Vector2s(zx, zz);
                    if (raw.TryGetValue(zn, out s))
                        sb.Append(zx).Append(',').Append(zz).Append(':').Append(s).Append(';');
                }
            return sb.ToString();
        }

        // Original-Mesh und -Collider zurueck, Oberflaeche wieder an, eigenes Mesh weg.
        static void Restore(WaterVolume wv, Applied a)
        {
            // Without a record there is nothing to undo.
            if (a == null)
                return;
            if (a.MF != null && a.Orig != null)
                a.MF.sharedMesh = a.Orig;
            if (a.MC != null)
            {
                // The original collider mesh is put back, and the collider is re-enabled because
                // Build disables it when no water remains.
                a.MC.sharedMesh = a.OrigCol;
                a.MC.enabled = true;
            }
            if (wv != null && wv.m_waterSurface != null)
                wv.m_waterSurface.enabled = true;
            if (a.Made != null)
                UnityEngine.Object.Destroy(a.Made);
            a.Made = null;
        }

        // -------------------------------------------------------- Kachelbild

        // Kleinste-Quadrate-Ebene val = f0 + f1 x + f2 z ueber die Vertexpositionen, per
        // Stichprobe (etwa 3000 Punkte). Ergebnis [f0,f1,f2]. Degeneriert -> Mittelwert.
        static float[] Fit(Vector3[] v, Func<int, float> val)
        {
            double A = 0d, B = 0d, C = 0d, D = 0d, E = 0d, F = 0d, G = 0d, H = 0d, I = 0d;
            int stride = Mathf.Max(1, v.Length / 3000);
            for (var i = 0; i < v.Length; i += stride)
            {
                double x = v[i].x, z = v[i].z, u = val(i);
                A += 1d; B += x; C += z;
                D += x * x; E += x * z; F += z * z;
                G += u; H += x * u; I += z * u;
            }
            // Determinant of [[A,B,C],[B,D,E],[C,E,F]]. It is near zero when all samples lie on
            // one line in x/z.
            double det = A * (D * F - E * E) - B * (B * F - E * C) + C * (B * E - D * C);
            if (Math.Abs(det) < 1e-9)
                return new[] { (float)(A > 0d ? G / A : 0d), 0f, 0f };   // degeneriert: Mittelwert
            double f0 = (G * (D * F - E * E) - B * (H * F - E * I) + C * (H * E - D * I)) / det;
            double f1 = (A * (H * F - E * I) - G * (B * F - E * C) + C * (B * I - H * C)) / det;
            double f2 = (A * (D * I - H * E) - B * (B * I - H * C) + G * (B * E - D * C)) / det;
            return new[] { (float)f0, (float)f1, (float)f2 };
        }

        static float Ev(float[] f, float x, float z)
        {
            return f[0] + f[1] * x + f[2] * z;
        }

        /// <summary>
        /// Estimates how many distinct grid columns or rows the original mesh has. Counting stops
        /// after 601 values.
        /// </summary>
        static int Distinct(Vector3[] v, bool xAxis)
        {                                                    // Anzahl verschiedener X (oder Z) auf cm gerundet, bis ueber 600
            var set = new HashSet<int>();
            foreach (var p in v)
            {
                set.Add(Mathf.RoundToInt((xAxis ? p.x : p.z) * 100f));
                if (set.Count > 600)
                    break;
            }
            return set.Count;
        }

        /// <summary>
        /// Replaces the surface with a regular K x L grid in the mesh's local space. Each grid
        /// point gets attributes from plane fits and a dry value from DryField at its world
        /// position. Triangles are then kept whole, dropped, or clipped at the 0.5 level.
        /// </summary>
        static void Build(WaterVolume wv, Applied a)
        {
            // The original is captured only on the first call. Later rebuilds reuse a.Orig,
            // because MF.sharedMesh then already holds the generated mesh.
            if (a.MF == null)
            {
                a.MF = wv.m_waterSurface.GetComponent<MeshFilter>();
                if (a.MF == null)
                    return;
                a.Orig = a.MF.sharedMesh;                    // Referenz: besitzt das Original NICHT, aendert es nicht
                a.MC = wv.m_waterSurface.GetComponent<MeshCollider>();
                if (a.MC != null)
                    a.OrigCol = a.MC.sharedMesh;
            }
            var orig = a.Orig;
            if (orig == null)
                return;
            var tr = a.MF.transform;
            var v = orig.vertices;
            if (v.Length < 3)
                return;
            var b = orig.bounds;
            // World-space size in metres, used to aim at roughly 1-m cells.
            float sizeX = b.size.x * Mathf.Abs(tr.lossyScale.x);
            float sizeZ = b.size.z * Mathf.Abs(tr.lossyScale.z);

            // Segments are distinct values minus one. With 601 counted values, 600 > 512, so the
            // segment count falls back to 1.
            int segX = Mathf.Max(1, Distinct(v, true) - 1);
            int segZ = Mathf.Max(1, Distinct(v, false) - 1);
            if (segX > 512)
                segX = 1;
            if (segZ > 512)
                segZ = 1;

            // Takes the smallest multiple of the original segment count that reaches the world
            // size, capped at 256. For segX = 32: a size of 64 gives K = 64, and a size of 100
            // gives 32, 64, 96, 128, so K = 128. Using multiples keeps the original grid lines
            // inside the new grid.
            int K = segX;                                    // Vielfache der Original-Segmente bis etwa 1-m-Zellen
            while (K < sizeX - .01f && K < 256)
                K += segX;
            int L = segZ;
            while (L < sizeZ - .01f && L < 256)
                L += segZ;
            K = Mathf.Clamp(K, 1, 256);
            L = Mathf.Clamp(L, 1, 256);

            // Wasserhoehe: Mittel der Vertexhoehen
            float waterY = 0f;
            // Every new vertex gets this single height, so any height variation in the original
            // vertices is flattened.
            foreach (var vv in v)
                waterY += vv.y;
            waterY /= v.Length;

            var uv = orig.uv;
            var uv2 = orig.uv2;
            var col = orig.colors;
            var nm = orig.normals;
            var tg = orig.tangents;
            float[] u0 = null, u1 = null, a0 = null, a1 = null;
            float[] c0 = null, c1 = null, c2 = null, c3 = null;
            // An attribute is carried over only if there is one value per vertex. Each component
            // is reproduced as a plane in local x/z, so only linear variation survives.
            if (uv != null && uv.Length == v.Length)
            {
                u0 = Fit(v, i => uv[i].x);
                u1 = Fit(v, i => uv[i].y);
            }
            if (uv2 != null && uv2.Length == v.Length)
            {
                a0 = Fit(v, i => uv2[i].x);
                a1 = Fit(v, i => uv2[i].y);
            }
            if (col != null && col.Length == v.Length)
            {
                c0 = Fit(v, i => col[i].r);
                c1 = Fit(v, i => col[i].g);
                c2 = Fit(v, i => col[i].b);
                c3 = Fit(v, i => col[i].a);
            }
            // The first vertex's normal and tangent are applied to all new vertices.
            Vector3 n0 = nm != null && nm.Length > 0 ? nm[0] : Vector3.up;
            Vector4 t0 = tg != null && tg.Length > 0 ? tg[0] : new Vector4(1f, 0f, 0f, 1f);
            bool cw = true;                                  // Drehrichtung der Index-Dreiecke im Raum
            var tri = orig.triangles;
            // The sign of the first triangle's cross product in y chooses between the two index
            // orders below, so the new triangles face the same way as the original.
            if (tri.Length >= 3)
                cw = Vector3.Cross(v[tri[1]] - v[tri[0]], v[tri[2]] - v[tri[0]]).y >= 0f;

            // Gitter K x L Zellen, Trockenfeld je Gitterpunkt
            int gridCount = (K + 1) * (L + 1);
            // The extra capacity leaves room for the intersection vertices added by clipping.
            var verts = new List<Vector3>(gridCount + 512);
            var uvs = u0 != null ? new List<Vector2>(gridCount + 512) : null;
            var uvs2 = a0 != null ? new List<Vector2>(gridCount + 512) : null;
            var cols = c0 != null ? new List<Color>(gridCount + 512) : null;
            // Runs parallel to verts. Clipping vertices get 0, but they are never classified,
            // because tri3 only tests grid points.
            var dryD = new List<float>(gridCount + 512);

            // Appends a vertex with its fitted attributes and returns the new index.
            Func<float, float, int> addV = (lx, lz) =>
            {
                verts.Add(new Vector3(lx, waterY, lz));
                if (uvs != null)
                    uvs.Add(new Vector2(Ev(u0, lx, lz), Ev(u1, lx, lz)));
                if (uvs2 != null)
                    uvs2.Add(new Vector2(Ev(a0, lx, lz), Ev(a1, lx, lz)));
                if (cols != null)
                    cols.Add(new Color(Ev(c0, lx, lz), Ev(c1, lx, lz), Ev(c2, lx, lz), Ev(c3, lx, lz)));
                dryD.Add(0f);
                return verts.Count - 1;
            };

            // Grid points are laid out row by row, at index row * (K + 1) + column.
            float zellenX = b.size.x / K, zellenZ = b.size.z / L;
            for (var zeilen = 0; zeilen <= L; zeilen++)
                for (var spalten = 0; spalten <= K; spalten++)
                {
                    int idx = addV(b.min.x + spalten * zellenX, b.min.z + zeilen * zellenZ);
                    // DryField works in world coordinates, so each local grid point is transformed
                    // first.
                    var wp = tr.TransformPoint(verts[idx]);
                    dryD[idx] = DryField(wp.x, wp.z);
                }

            // Dreiecke an der 0.5-Isolinie des Trockenfelds zuschneiden
            var tris = new List<int>(K * L * 6);
            var poly = new List<int>(6);
            int[] tv = new int[3];
            bool[] td = new bool[3];
            Action<int, int, int> tri3 = (t0i, t1i, t2i) =>
            {
                // Corners are classified by the 0.5 threshold of the smoothed field.
                bool d0 = dryD[t0i] >= .5f, d1 = dryD[t1i] >= .5f, d2 = dryD[t2i] >= .5f;
                if (!d0 && !d1 && !d2)
                {                                            // rein nass: unveraendert
                    tris.Add(t0i); tris.Add(t1i); tris.Add(t2i);
                    return;
                }
                if (d0 && d1 && d2)
                    return;                                  // ganz trocken: ganz weg
                // Walks the three edges, keeping wet corners and inserting a point where an edge
                // changes state. One wet corner leaves a triangle, two leave a quad. For corner
                // values 0 and 0.75, t = 0.5 / 0.75 = 0.667 along the edge.
                poly.Clear();                                // Schnitt mit der 0.5-Isolinie
                tv[0] = t0i; tv[1] = t1i; tv[2] = t2i;
                td[0] = d0; td[1] = d1; td[2] = d2;
                for (var e = 0; e < 3; e++)
                {
                    int i0 = tv[e], i1 = tv[(e + 1) % 3];
                    if (!td[e])
                        poly.Add(i0);
                    if (td[e] != td[(e + 1) % 3])
                    {
                        float da = dryD[i0], db = dryD[i1];
                        float t = Mathf.Abs(db - da) > 1e-5f ? Mathf.Clamp01((.5f - da) / (db - da)) : .5f;
                        var p = Vector3.Lerp(verts[i0], verts[i1], t);
                        poly.Add(addV(p.x, p.z));
                    }
                }
                for (var k = 1; k + 1 < poly.Count; k++)     // Faecher - mit der Drehrichtung oben
                {
                    tris.Add(poly[0]); tris.Add(poly[k]); tris.Add(poly[k + 1]);
                }
            };
            for (var r = 0; r < L; r++)
                for (var c = 0; c < K; c++)
                {
                    // i0 and i1 lie on the current row, and i2 and i3 are the same columns one row
                    // further.
                    int i0 = r * (K + 1) + c, i1 = i0 + 1, i2 = i0 + K + 1, i3 = i2 + 1;
                    if (cw)
                    {                                        // Reihenfolge wie im Original
                        tri3(i0, i2, i1);
                        tri3(i1, i2, i3);
                    }
                    else
                    {
                        tri3(i0, i1, i2);
                        tri3(i1, i3, i2);
                    }
                }

            var nms = new Vector3[verts.Count];              // konstante Normalen und Tangenten
            var tgs = new Vector4[verts.Count];
            for (var i = 0; i < verts.Count; i++)
            {
                nms[i] = n0;
                tgs[i] = t0;
            }

            // Only the previously generated mesh is destroyed, never the original.
            if (a.Made != null)
                UnityEngine.Object.Destroy(a.Made);
            var mesh = new Mesh { name = "CB_SeaDry" };
            // Past 65535 vertices 16-bit indices overflow, so 32-bit indices are switched on.
            if (verts.Count > 65000)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts);
            if (uvs != null)
                mesh.SetUVs(0, uvs);
            if (uvs2 != null)
                mesh.SetUVs(1, uvs2);
            if (cols != null)
                mesh.SetColors(cols);
            mesh.normals = nms;
            mesh.tangents = tgs;
            mesh.SetTriangles(tris, 0);
            // The original bounds are reused because every new vertex lies inside them in x/z.
            mesh.bounds = orig.bounds;
            a.Made = mesh;
            a.Tris = tris.Count / 3;
            a.MF.sharedMesh = mesh;
            // The renderer is turned off when every triangle was cut away.
            wv.m_waterSurface.enabled = tris.Count > 0;

            if (a.MC != null)
            {
                if (tris.Count > 0)
                {
                    // The collider gets the same cut mesh, so dry cells can be walked through as
                    // well as seen through.
                    a.MC.sharedMesh = mesh;
                    a.MC.enabled = true;
                }
                else
                    a.MC.enabled = false;                    // nichts mehr nass: nichts im Wege
            }

            // Diagnostic summary of the last rebuild: original vertices, estimated segments, world
            // size, new grid and kept versus full triangle count.
            LastMesh = "orig " + v.Length + " verts (" + segX + "x" + segZ + ") size "
                     + sizeX.ToString("F1") + "x" + sizeZ.ToString("F1") + " -> " + K + "x" + L
                     + " tris " + a.Tris + "/" + (K * L * 2)
                     + (a.MC != null ? " +collider" : "");
        }

        /// <summary>
        /// Debug line for a position. The liquid level is sampled 15 below AnnoWorld.Water and
        /// stays -1 if that call throws.
        /// </summary>
        public static string Info(Vector3 p)
        {
            float level = -1f;
            try
            { level = Floating.GetLiquidLevel(new Vector3(p.x, AnnoWorld.Water - 15f, p.z), 1f, LiquidType.All); }
            catch
            {
            }
            return "dry " + IsDry(p.x, p.z) + " level " + level.ToString("F2")
                 + " zones " + masks.Count + " volumes " + applied.Count
                 + " | " + LastMesh;
        }

        /// <summary>
        /// Written by Build and shown by Info.
        /// </summary>
        public static string LastMesh = "";
    }
}
