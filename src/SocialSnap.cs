/*
 * Packs the ground around the player's home, their pieces, nearby trees and rocks, the town's
 * buildings and piece groups into a gzip-compressed binary file, and reads such files back with
 * range checks. Capture checks the game state and starts the Run coroutine. Run picks a square
 * around AnnoWorld.Home and walks every zone it touches: SampleZone fills the shared height, biome
 * and paint grids, and Collect adds pieces while buffering terrain objects. Zones that never
 * stream in are filled from the world generator instead. Write serialises the finished Snap, and
 * Read, ReadGroups and LimitStream undo it with bounds on every count. The Running flag and the
 * static groupIx are shared between calls, so only one capture runs at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;

namespace ValheimAnno;

/* Everything stored inside one town file – a grid of the ground (height, biome, paint
   mask), the player's own pieces, nearby world terrain (trees, rocks, bushes), the town's
   buildings and the groups its pieces were laid down in – in a compact, compressed form. */
public static class SocialSnap
{
    /// <summary>
    /// P indexes Snap.Prefabs. Pos holds x and z relative to the home centre but y as an absolute
    /// height. G is a 1-based index into Snap.Groups, with 0 meaning no group.
    /// </summary>
    public class Obj { public int P; public Vector3 Pos; public Quaternion Rot; public int G; public Vector3 Scale = Vector3.one; }
    /// <summary>
    /// Pos is relative to the home centre in x and z. Exact is set only when the position came from
    /// a recorded origin; Read marks every group it loads as exact.
    /// </summary>
    public class Grp { public Vector3 Pos; public float Yaw; public bool Exact; }
    /// <summary>
    /// X and Z are offsets from the home centre in metres and are stored at 2 cm resolution.
    /// </summary>
    public class Build { public int Bid; public int Type; public float X, Z; public bool Boost; }
    public class Snap
    {
        /// <summary>
        /// N is the side length of the square ground grid, so H and B hold N*N values in row-major
        /// order (j*N+i) and Paint holds three bytes per point.
        /// </summary>
        public int Age, Residents, Buildings, N;
        /// <summary>
        /// H0 is filled only by Read, where it is the baseline that every stored height is added
        /// to.
        /// </summary>
        public float Half, H0;
        public float[] H;
        public byte[] B;
        public byte[] Paint;
        /// <summary>
        /// Indices are clamped, so a lookup off the grid returns the nearest edge value; Height(-3,
        /// 0) gives the same value as Height(0, 0).
        /// </summary>
        public float Height(int i, int j) => H[Mathf.Clamp(j, 0, N - 1) * N + Mathf.Clamp(i, 0, N - 1)];
        public string Town = "";
        /// <summary>
        /// Used as the ground height when SampleZone has no world generator to fall back on.
        /// </summary>
        public float Water = 30f;
        public List<string> Prefabs = new List<string>();
        public List<Obj> Objs = new List<Obj>();
        public List<Build> Builds = new List<Build>();
        public List<Grp> Groups = new List<Grp>();
    }

    /// <summary>
    /// First int of the uncompressed stream; Read rejects any file that does not start with it.
    /// </summary>
    public const int Magic = 0x53424356;
    /// <summary>
    /// Read refuses files whose version is above this, and treats files below 2 as ending right
    /// after the object records.
    /// </summary>
    public const byte Ver = 2;                  // 2 adds buildings + groups
    public const float Step = 2f;               // ground sample spacing
    /// <summary>
    /// Heights are stored as ushort steps above the grid minimum, so 65535 × 0.02 ≈ 1310 m of
    /// relief fits before values clamp.
    /// </summary>
    public const float HStep = 0.02f;           // height resolution
    /// <summary>
    /// Run's upper bound MaxN / 2 * Step is integer division, 160 × 2 = 320 m, which gives exactly
    /// MaxN = 321 points.
    /// </summary>
    public const int MaxN = 321;                // up to 640 m across at 2 m steps
    // caps that keep one town file bounded: pieces first, nature only while it fits
    public const int MaxObjs = 40_000;
    /// <summary>
    /// Read accepts up to MaxObjs + MaxNature = 52,000 object records.
    /// </summary>
    public const int MaxNature = 12_000;
    /// <summary>
    /// The byte stored per grid point is an index into this array, so its order is part of the file
    /// format; any other biome is written as 0.
    /// </summary>
    public static readonly Heightmap.Biome[] Biomes = { Heightmap.Biome.Meadows, Heightmap.Biome.Swamp,
        Heightmap.Biome.Mountain, Heightmap.Biome.BlackForest, Heightmap.Biome.Plains, Heightmap.Biome.AshLands,
        Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean, Heightmap.Biome.Mistlands };

    /// <summary>
    /// Set for the whole coroutine, so a second Capture call is refused rather than interleaved.
    /// </summary>
    public static bool Running { get; private set; }
    /// <summary>
    /// Fraction of zones finished, from 0 to 1; it is set to 1 at the end whether or not the
    /// capture succeeded.
    /// </summary>
    public static float Progress;
    public static int LastResidents, LastBuildings;

    // prefab name → kind, cached: the classification checks several components otherwise
    private static readonly Dictionary<int, byte> kinds = new Dictionary<int, byte>();
    // the two forms of scale a ZDO can carry
    private static readonly int HScale = "scale".GetStableHashCode();
    /// <summary>
    /// Each hash is computed once and reused for every object read in Collect.
    /// </summary>
    private static readonly int HScaleScalar = "scaleScalar".GetStableHashCode();
    // the group a piece was laid down in
    private static readonly int HGroup = "anno_grp".GetStableHashCode();
    /// <summary>
    /// Maps a piece's stored group id to its index in Snap.Groups for the current capture; Run
    /// clears it at the start because it is static.
    /// </summary>
    private static readonly Dictionary<int, int> groupIx = new Dictionary<int, int>();

    // 0 skip · 1 piece · 2 world terrain (trees, rocks, bushes)
    public static byte Kind(GameObject prefab)
    {
        // A null prefab returns 0 without touching the cache.
        if (prefab == null) return 0;
        int h = prefab.name.GetStableHashCode();
        if (kinds.TryGetValue(h, out byte k)) return k;
        k = 0;
        try
        {
            // The order of checks decides ties: creatures, items and anything without a ZNetView
            // are skipped first, and a prefab with a Piece counts as a piece even if it also has a
            // tree or rock component.
            if (prefab.GetComponent<Character>() != null || prefab.GetComponent<ItemDrop>() != null
                || prefab.GetComponent<ZNetView>() == null)
                k = 0;
            else if (prefab.GetComponent<Piece>() != null)
                k = 1;
            else if (prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<MineRock5>() != null
                || prefab.GetComponent<MineRock>() != null)
                k = 2;
            else if (prefab.GetComponent<Destructible>() != null || prefab.GetComponent<Pickable>() != null)
            {
                // Destructibles and pickables count as terrain only by name; for example, a prefab
                // named "Bush01" matches "bush" after lowering.
                string name = prefab.name.ToLowerInvariant();
                if (name.Contains("rock") || name.Contains("bush") || name.Contains("stub") || name.Contains("boulder"))
                    k = 2;
            }
        }
        catch (Exception e) { Plugin.Quiet(e, "SocialSnap.Kind"); }
        // The result is cached even when an exception left it at 0, so a failing prefab is never
        // checked again.
        kinds[h] = k;
        return k;
    }

    /* Builds a town file for the player's own town and calls back (bytes, error).
       The area is scanned zone by zone; zones not loaded yet are brought in by moving
       the view over them, and fall back to the world generator if they never load. */
    public static void Capture(Action<byte[], string> done)
    {
        // Every refusal reports through the callback at once, without starting the coroutine.
        if (Running) { done(null, L.T("Your town is already being packed")); return; }
        if (!AnnoMode.Active || AnnoMode.Creator || AnnoMode.Instance == null || SocialVisit.Active)
        { done(null, L.T("Open the city view at home to share your town")); return; }
        if (!Ledger.Scanned) { done(null, L.T("Your town is still loading – try again in a moment")); return; }
        // Only ledger entries that have a ZDO and pass Col.Mine are shared.
        var entries = Ledger.Buildings.Where(e => e.Z != null && Col.Mine(e.Z)).ToList();
        if (entries.Count == 0) { done(null, L.T("Build a town first – there is nothing to share yet")); return; }
        // The coroutine runs on AnnoMode.Instance, which has already been checked to be non-null.
        AnnoMode.Instance.StartCoroutine(Run(entries, done));
    }

    private static System.Collections.IEnumerator Run(List<Ledger.Entry> entries, Action<byte[], string> done)
    {
        Running = true; Progress = 0f;
        string fail = null;
        Vector3 c = AnnoWorld.Home;
        var buildings = entries.Select(e => e.Pos).ToList();
        float r = 0f;
        // r ends up as the largest x or z distance of any building from home.
        foreach (var b in buildings) r = Mathf.Max(r, Mathf.Abs(b.x - c.x), Mathf.Abs(b.z - c.z));
        // the buildings' reach plus a margin, at least 110 m and at most 320 m each way
        float half = Mathf.Clamp(Mathf.Ceil((r + 90f) / Step) * Step, 110f, MaxN / 2 * Step);
        // half = 148 gives 2 × 148 / 2 + 1 = 149 points per side; the maximum half of 320 gives
        // 321.
        int n = Mathf.RoundToInt(2 * half / Step) + 1;
        // x0 and z0 are the world coordinates of grid point (0, 0), the south-west corner.
        float x0 = c.x - half, z0 = c.z - half;
        var s = new Snap { Town = Peers.ColonyName(), Age = Ages.Current, N = n, Half = half,
            Water = AnnoWorld.Water, H = new float[n * n], B = new byte[n * n], Paint = new byte[n * n * 3] };
        var prefabIx = new Dictionary<string, int>();
        var nature = new List<Obj>();
        // Zone queries can return the same ZDO more than once, and this set makes sure each one is
        // taken only once.
        var seen = new HashSet<ZDOID>();
        // A buffer reused by every Collect call, which clears it first.
        var zdos = new List<ZDO>();
        groupIx.Clear();

        var pending = new List<Vector2s>();
        Vector2s z0z = ZoneSystem.GetZone(new Vector3(x0, 0, z0));
        // Together with the previous line this gives the zones under the two opposite corners; the
        // loop below adds every zone between them, bounds included.
        Vector2s z1z = ZoneSystem.GetZone(new Vector3(x0 + 2 * half, 0, z0 + 2 * half));
        for (int i = z0z.x; i <= z1z.x; i++) for (int j = z0z.y; j <= z1z.y; j++) pending.Add(new Vector2s(i, j));
        int total = pending.Count;

        // The view's focus is saved so it can be put back if the loop moves it.
        Vector3 camBack = AnnoMode.Focus;
        bool moved = false;
        // The sentinel zone can never match a real one, so the first unloaded zone always starts a
        // fresh wait.
        float waitT = 0f; Vector2s waiting = new Vector2s(int.MinValue, int.MinValue);
        while (pending.Count > 0 && fail == null)
        {
            // Closing the view or starting a visit aborts the capture and no file is produced.
            if (!AnnoMode.Active || AnnoMode.Creator || SocialVisit.Active)
            { fail = L.T("Sharing stopped – the city view was closed"); break; }
            // take any zone already in memory first
            int idx = pending.FindIndex(Loaded);
            if (idx >= 0)
            {
                var z = pending[idx]; pending.RemoveAt(idx);
                // A zone that throws is logged and dropped, and packing goes on with the others.
                try { SampleZone(s, z, x0, z0, generator: false); Collect(s, z, x0, z0, c, prefabIx, nature, seen, zdos); }
                catch (Exception e) { Plugin.Warn("Social: packing a zone failed: " + e.Message); }
                // Example: with 9 zones and 3 still pending, progress is 1 − 3/9 ≈ 0.67.
                Progress = 1f - pending.Count / (float)total;
                // Handles one loaded zone per frame to spread the work out.
                yield return null;
                continue;
            }
            // hold the view on the next zone and wait for it to stream in …
            var z2 = pending[0];
            // The first time a zone is waited for, the camera moves over it and an 8 s timer
            // starts on unscaled time, so pausing or slow motion does not stretch it. Zones that
            // load on the way are still taken first by the check above.
            if (!z2.Equals(waiting))
            { waiting = z2; waitT = Time.unscaledTime; moved = true; AnnoMode.RemoteCamera(ZoneSystem.GetZonePos(z2)); }
            else if (Time.unscaledTime - waitT > 8f)
            {
                // … and if it never does, take what the generator says is there — ground only.
                pending.RemoveAt(0);
                // The fallback writes heights and biomes only; paint stays zero and the zone
                // contributes no objects.
                try { SampleZone(s, z2, x0, z0, generator: true); }
                catch (Exception e) { Plugin.Quiet(e, "SocialSnap.Fallback"); }
            }
            // Checks again four times a second while waiting.
            yield return new WaitForSecondsRealtime(0.25f);
        }
        // The camera is put back only if it was moved and the city view is still open.
        if (moved && AnnoMode.Active && !SocialVisit.Active) AnnoMode.RemoteCamera(camBack);

        byte[] data = null;
        if (fail == null)
        {
            // nature fills the room the pieces leave, nearest to the centre first
            int spare = Mathf.Max(0, Mathf.Min(MaxNature, MaxObjs - s.Objs.Count));
            // Positions are already relative to home, so this sorts by squared horizontal distance
            // from the centre.
            s.Objs.AddRange(nature.OrderBy(o => o.Pos.x * o.Pos.x + o.Pos.z * o.Pos.z).Take(spare));
            // the residents of every tier
            LastBuildings = buildings.Count;
            // Sums Economy.Population over tiers 1 to TierNames.Length − 1, always at least tier
            // 1.
            try { LastResidents = Enumerable.Range(1, Mathf.Max(1, Defs.TierNames.Length - 1))
                .Sum(t => Economy.Population(t)); }
            catch (Exception e) { Plugin.Quiet(e, "SocialSnap.Pop"); LastResidents = 0; }
            // Buildings counts every shared entry, including ones that fall outside the square and
            // are left out of Builds below.
            s.Residents = LastResidents; s.Buildings = LastBuildings;
            // the town's buildings – only ones inside the shared area
            foreach (var e in entries)
            {
                try
                {
                    if (e.Z == null || e.Def == null) continue;
                    var p = e.Pos;
                    if (Mathf.Abs(p.x - c.x) > half || Mathf.Abs(p.z - c.z) > half) continue;
                    // Boost is true only for a building whose definition has positive Seconds and
                    // whose Bid is positive.
                    s.Builds.Add(new Build { Bid = e.Bid, Type = (int)e.Type, X = p.x - c.x, Z = p.z - c.z,
                        Boost = e.Def.Seconds > 0f && e.Bid > 0 });
                }
                catch (Exception ex) { Plugin.Quiet(ex, "SocialSnap.Build"); }
            }
            // best effort: a town that cannot be packed must never break the button
            try { data = Write(s); }
            catch (Exception e) { fail = L.T("Packing your town failed"); Plugin.Warn("Social: " + e); }
            // refuse a file too big to deliver rather than show a blank town
            if (data != null && data.Length > 4_193_280)
            { data = null; fail = L.T("Your town is too big to share (over 4 MB)"); }
            // The size is logged in whole kilobytes, rounded down by integer division.
            if (data != null) Plugin.Log("Social: packed " + s.Town + " – " + s.Objs.Count + " objects, "
                + n + "x" + n + " terrain, " + (data.Length / 1024) + " KB");
        }
        // Running is cleared before the callback, so the callback can start another capture.
        Running = false; Progress = 1f;
        // Success and failure end the same way: data is null whenever fail is set.
        done(data, fail);
    }

    /// <summary>
    /// A zone counts as loaded only when the zone system has it and a full-detail heightmap, not a
    /// distant level-of-detail one, covers its centre.
    /// </summary>
    private static bool Loaded(Vector2s z)
    {
        var zs = ZoneSystem.instance;
        if (zs == null || !zs.IsZoneLoaded(z)) return false;
        var hm = Heightmap.FindHeightmap(ZoneSystem.GetZonePos(z));
        return hm != null && !hm.IsDistantLod;
    }

    /* One zone's share of the ground grid: heights, the biome at each point, and the
       paint mask of the ground. */
    private static void SampleZone(Snap s, Vector2s zone, float x0, float z0, bool generator)
    {
        Vector3 zp = ZoneSystem.GetZonePos(zone);
        int N = s.N;
        // Zones are treated as 64 m squares centred on zp, and the grid columns taken cover the
        // half-open range [zp.x − 32, zp.x + 32), so a point on a border belongs to exactly one
        // zone. Example: x0 = −148 and zp.x = 0 give i0 = 58 and i1 = 89, and the next zone starts
        // at 90.
        int i0 = Mathf.Max(0, Mathf.CeilToInt((zp.x - 32f - x0) / Step));
        int i1 = Mathf.Min(N - 1, Mathf.CeilToInt((zp.x + 32f - x0) / Step) - 1);
        int j0 = Mathf.Max(0, Mathf.CeilToInt((zp.z - 32f - z0) / Step));
        int j1 = Mathf.Min(N - 1, Mathf.CeilToInt((zp.z + 32f - z0) / Step) - 1);
        Heightmap hm = null;
        WorldGenerator wg = WorldGenerator.instance;
        for (int j = j0; j <= j1; j++) for (int i = i0; i <= i1; i++)
        {
            Vector3 pos = new Vector3(x0 + i * Step, 0f, z0 + j * Step);
            float h = 0f;
            // The live ground height is used when it is available; otherwise the generator's
            // height, or Water when there is no generator.
            bool live = !generator && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out h);
            if (!live) h = wg != null ? wg.GetHeight(pos.x, pos.z) : s.Water;
            int at = j * N + i;
            s.H[at] = h;
            // The biome always comes from the world generator, even for live zones.
            var b = wg != null ? wg.GetBiome(pos.x, pos.z, 0.02f, false) : Heightmap.Biome.Meadows;
            int bi = Array.IndexOf(Biomes, b);
            s.B[at] = (byte)(bi < 0 ? 0 : bi);
            if (generator) continue;
            // The last heightmap is reused while points fall inside it, which saves a search per
            // point.
            if (hm == null || !hm.IsPointInside(pos, 0f)) hm = Heightmap.FindHeightmap(pos);
            if (hm == null) continue;
            var col = hm.GetPaintMask(pos);
            // Each mask channel from 0 to 1 becomes a byte; 0.5 gives 127.5, which rounds to 128.
            s.Paint[at * 3]     = (byte)Mathf.RoundToInt(Mathf.Clamp01(col.r) * 255f);
            s.Paint[at * 3 + 1] = (byte)Mathf.RoundToInt(Mathf.Clamp01(col.g) * 255f);
            s.Paint[at * 3 + 2] = (byte)Mathf.RoundToInt(Mathf.Clamp01(col.b) * 255f);
        }
    }

    /* Every piece and every bit of world terrain in this zone that lies inside the shared
       area, with its scale and, for pieces, the group it was laid down in. */
    private static void Collect(Snap s, Vector2s zone, float x0, float z0, Vector3 c,
        Dictionary<string, int> prefabIx, List<Obj> nature, HashSet<ZDOID> seen, List<ZDO> zdos)
    {
        ZDOMan zm = ZDOMan.instance; ZNetScene scene = ZNetScene.instance;
        // Without these managers the zone adds no objects, but its ground samples have already
        // been taken.
        if (zm == null || scene == null) return;
        zdos.Clear();
        zm.FindSectorObjects(zone, new SimulationDistance(0, 0, false), zdos, null);
        float half = s.Half;
        foreach (ZDO z in zdos)
        {
            // seen.Add is false for a ZDO already taken from an earlier zone.
            if (z == null || !z.IsValid() || !seen.Add(z.m_uid)) continue;
            var pos = z.GetPosition();
            float lx = pos.x - c.x, lz = pos.z - c.z;
            // Objects from a zone that only partly overlaps the square are dropped if they lie
            // outside it.
            if (Mathf.Abs(lx) > half || Mathf.Abs(lz) > half) continue;
            var prefab = scene.GetPrefab(z.GetPrefab());
            byte kind = Kind(prefab);
            if (kind == 0) continue;
            // Pieces stop at MaxObjs, but terrain objects keep being buffered because Run trims
            // them later.
            if (kind == 1 && (s.Objs.Count >= MaxObjs)) continue;
            // Prefab names get indices in the order they are first seen; this includes terrain
            // prefabs whose objects may later be trimmed away.
            if (!prefabIx.TryGetValue(prefab.name, out int ix))
            { ix = s.Prefabs.Count; prefabIx[prefab.name] = ix; s.Prefabs.Add(prefab.name); }
            var o = new Obj { P = ix, Pos = new Vector3(lx, pos.y, lz), Rot = z.GetRotation() };
            // a scale stretch — the two forms ZNetView keeps
            var sv = z.GetVec3(HScale, Vector3.zero);
            if (sv != Vector3.zero) o.Scale = sv;
            else { float sc = z.GetFloat(HScaleScalar, 0f); if (sc > 0f) o.Scale = Vector3.one * sc; }
            if (kind == 1)
            {
                // the group this piece was laid down in: its recorded origin when there is
                // one, else the position of the first piece seen
                int g = z.GetInt(HGroup, 0);
                // Groups are capped at 65000 so that index + 1 always fits the ushort pointer
                // Write stores.
                if (g != 0 && s.Groups.Count < 65000)
                {
                    if (!groupIx.TryGetValue(g, out int gi))
                    {
                        // A group counts as exact only when both anno_cx and anno_cy are present;
                        // a missing anno_cz falls back to the piece's own z.
                        float ox = z.GetFloat("anno_cx", float.NaN);
                        float oy = z.GetFloat("anno_cy", float.NaN);
                        var grp = !float.IsNaN(ox) && !float.IsNaN(oy)
                            ? new Grp { Pos = new Vector3(ox - c.x, oy, z.GetFloat("anno_cz", pos.z) - c.z),
                                Yaw = z.GetFloat("anno_cyaw", 0f), Exact = true }
                            : new Grp { Pos = new Vector3(lx, pos.y, lz) };
                        s.Groups.Add(grp);
                        gi = s.Groups.Count - 1;
                        groupIx[g] = gi;
                    }
                    else if (!s.Groups[gi].Exact)
                    {
                        // A group first made from a piece's position is upgraded once a later
                        // piece of the same group carries a recorded origin.
                        float ox = z.GetFloat("anno_cx", float.NaN);
                        float oy = z.GetFloat("anno_cy", float.NaN);
                        if (!float.IsNaN(ox) && !float.IsNaN(oy))
                            s.Groups[gi] = new Grp { Pos = new Vector3(ox - c.x, oy, z.GetFloat("anno_cz", pos.z) - c.z),
                                Yaw = z.GetFloat("anno_cyaw", 0f), Exact = true };
                    }
                    // Stored 1-based so that 0 can mean no group.
                    o.G = gi + 1;
                }
                s.Objs.Add(o);
            }
            else { nature.Add(o); }
        }
    }

    // ——— the file ———
    private static byte[] Write(Snap s)
    {
        // The memory stream outlives the gzip stream via leaveOpen, and ToArray runs only after
        // the inner using block has disposed and flushed the compressor.
        using var raw = new MemoryStream();
        using (var gz = new GZipStream(raw, CompressionMode.Compress, leaveOpen: true))
        using (var w = new BinaryWriter(gz))
        {
            // The field order here is the file format, and Read must consume it in exactly this
            // order.
            w.Write(Magic); w.Write(Ver);
            w.Write(s.Town ?? ""); w.Write(s.Age); w.Write(s.Residents); w.Write(s.Buildings);
            w.Write(s.Water); w.Write(s.Half); w.Write(s.N);
            // Heights are written as steps above the grid minimum; with min = 28.5, a height of
            // 30.5 is stored as 100.
            float min = s.H.Length > 0 ? s.H.Min() : 0f;
            w.Write(min); w.Write(HStep);
            foreach (float h in s.H)
                w.Write((ushort)Mathf.Clamp(Mathf.RoundToInt((h - min) / HStep), 0, ushort.MaxValue));
            // Only the bytes are written, with no length prefix; Read knows the lengths from N.
            w.Write(s.B);
            w.Write(s.Paint);
            w.Write(s.Prefabs.Count);
            foreach (var p in s.Prefabs) w.Write(p);
            w.Write(s.Objs.Count);
            foreach (var o in s.Objs)
            {
                // The prefab index is stored as a ushort, so the reader compares it against the
                // prefab count.
                w.Write((ushort)o.P);
                // Multiplying by 50 gives 2 cm units, and the ±32767 clamp limits offsets to about
                // ±655 m.
                w.Write((short)Mathf.Clamp(Mathf.RoundToInt(o.Pos.x * 50f), -short.MaxValue, short.MaxValue)); // 2 cm
                w.Write((short)Mathf.Clamp(Mathf.RoundToInt(o.Pos.z * 50f), -short.MaxValue, short.MaxValue));
                // y stays a full float because it is an absolute height, not an offset.
                w.Write(o.Pos.y);
                // The normalised components lie in [−1, 1] and are scaled to shorts; Read divides
                // them back out and renormalises.
                var q = o.Rot.normalized;
                w.Write((short)Mathf.RoundToInt(q.x * 32767)); w.Write((short)Mathf.RoundToInt(q.y * 32767));
                w.Write((short)Mathf.RoundToInt(q.z * 32767)); w.Write((short)Mathf.RoundToInt(q.w * 32767));
                // the scale stretch, only when there is one
                bool scaled = (o.Scale - Vector3.one).sqrMagnitude > 1e-4f;
                w.Write(scaled);
                // Written only when the scale differs from one by a vector length over 0.01.
                if (scaled) { w.Write(o.Scale.x); w.Write(o.Scale.y); w.Write(o.Scale.z); }
            }
            // the town's buildings
            w.Write(s.Builds.Count);
            // Bid and Type come first, then the position in 2 cm units and the boost flag,
            // matching Read.
            foreach (var b in s.Builds)
            {
                w.Write(b.Bid);
                w.Write((ushort)Mathf.Clamp(b.Type, 0, ushort.MaxValue));
                w.Write((short)Mathf.Clamp(Mathf.RoundToInt(b.X * 50f), -short.MaxValue, short.MaxValue));
                w.Write((short)Mathf.Clamp(Mathf.RoundToInt(b.Z * 50f), -short.MaxValue, short.MaxValue));
                w.Write(b.Boost);
            }
            // the groups, then each object's group pointer (0 = none)
            w.Write(GroupMagic);
            // Each group is four floats: position x, y, z and then yaw.
            w.Write(s.Groups.Count);
            foreach (var g in s.Groups) { w.Write(g.Pos.x); w.Write(g.Pos.y); w.Write(g.Pos.z); w.Write(g.Yaw); }
            // The object count is written again so the reader can check the pointer list against
            // the records it read.
            w.Write(s.Objs.Count);
            foreach (var o in s.Objs) w.Write((ushort)Mathf.Clamp(o.G, 0, ushort.MaxValue));
        }
        return raw.ToArray();
    }
    /// <summary>
    /// Marks the start of the group section; ReadGroups quietly ignores the section if this value
    /// does not match.
    /// </summary>
    public const int GroupMagic = 0x31505247;

    public static Snap Read(byte[] data, out string error)
    {
        error = null;
        try
        {
            // Any failure while reading, including the LimitStream cap, lands in the catch at the
            // end and reports a damaged file.
            using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            // refuse absurd inflations (zip bombs) — 64 MB is far above any real town file
            using var r = new BinaryReader(new LimitStream(gz, 64L << 20));
            if (r.ReadInt32() != Magic) { error = "not a town file"; return null; }
            int ver = r.ReadByte();
            if (ver > Ver) { error = L.T("This town was shared with a newer version of the mod – update to visit it"); return null; }
            // The town name is cut to 60 characters and the age is clamped to 0–6.
            var s = new Snap { Town = Clip(r.ReadString(), 60), Age = Mathf.Clamp(r.ReadInt32(), 0, Ages.Max),
                Residents = Mathf.Max(0, r.ReadInt32()), Buildings = Mathf.Max(0, r.ReadInt32()) };
            s.Water = r.ReadSingle(); s.Half = r.ReadSingle(); s.N = r.ReadInt32();
            // Comparisons in the !(x > y) form also reject NaN, because every comparison with NaN
            // is false.
            if (s.N < 2 || s.N > MaxN || !(s.Half > 0f) || !(s.Half < 1000f) || float.IsNaN(s.Water))
            { error = "bad terrain size"; return null; }
            // The baseline and step are taken from the file rather than from HStep; the step must
            // lie strictly between 0 and 1.
            s.H0 = r.ReadSingle(); float step = r.ReadSingle();
            if (float.IsNaN(s.H0) || !(step > 0f) || !(step < 1f)) { error = "bad heights"; return null; }
            int n2 = s.N * s.N;
            s.H = new float[n2];
            // Example: H0 = 28.5, a stored value of 100 and a step of 0.02 give a height of 30.5.
            for (int i = 0; i < n2; i++) s.H[i] = s.H0 + r.ReadUInt16() * step;
            s.B = r.ReadBytes(n2);
            s.Paint = r.ReadBytes(n2 * 3);
            // ReadBytes returns a shorter array at the end of the stream, which is how a truncated
            // grid is detected.
            if (s.B.Length != n2 || s.Paint.Length != n2 * 3) { error = "file cut off"; return null; }
            int np = r.ReadInt32();
            if (np < 0 || np > 4000) { error = "bad prefab list"; return null; }
            for (int i = 0; i < np; i++) s.Prefabs.Add(Clip(r.ReadString(), 80));
            int no = r.ReadInt32();
            if (no < 0 || no > MaxObjs + MaxNature) { error = "too many objects"; return null; }
            // Allows 4 m beyond the grid's half-width before a position counts as out of range.
            float lim = s.Half + 4f;
            // per raw record: its index in Objs, or -1 when it was dropped
            var raw = new int[no];
            for (int i = 0; i < no; i++)
            {
                raw[i] = -1;
                // Every record is read in full before it is checked, so the stream stays aligned
                // even when the record is dropped.
                var o = new Obj { P = r.ReadUInt16() };
                float x = r.ReadInt16() / 50f, z = r.ReadInt16() / 50f, y = r.ReadSingle();
                var q = new Quaternion(r.ReadInt16() / 32767f, r.ReadInt16() / 32767f, r.ReadInt16() / 32767f, r.ReadInt16() / 32767f);
                if (r.ReadBoolean()) o.Scale = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                // A record is dropped for a prefab index past the list, a position beyond lim, or
                // a height outside −200 to 2000.
                if (o.P >= np || Mathf.Abs(x) > lim || Mathf.Abs(z) > lim || float.IsNaN(y)
                    || y < -200f || y > 2000f) continue;
                float maxS = Mathf.Max(o.Scale.x, o.Scale.y, o.Scale.z);
                // A bad scale resets to one instead of dropping the object.
                if (float.IsNaN(maxS) || float.IsNaN(o.Scale.y) || float.IsNaN(o.Scale.z)
                    || maxS > 20f || Mathf.Min(o.Scale.x, o.Scale.y, o.Scale.z) < 0.01f) o.Scale = Vector3.one;
                float qm = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
                o.Pos = new Vector3(x, y, z);
                // A near-zero quaternion becomes identity rather than being normalised.
                o.Rot = qm > 1e-2f ? q.normalized : Quaternion.identity;
                raw[i] = s.Objs.Count;
                s.Objs.Add(o);
            }
            // files from before buildings/groups ended here: a normal town all the same
            if (ver >= 2)
            {
                int nb = r.ReadInt32();
                // More than 5000 buildings rejects the whole file.
                if (nb < 0 || nb > 5000) { error = "bad building list"; return null; }
                for (int i = 0; i < nb; i++)
                {
                    var b = new Build { Bid = r.ReadInt32(), Type = r.ReadUInt16(),
                        X = r.ReadInt16() / 50f, Z = r.ReadInt16() / 50f, Boost = r.ReadByte() == 1 };
                    // Buildings with a Bid that is not positive, or outside lim, are skipped
                    // without failing the file.
                    if (b.Bid > 0 && Mathf.Abs(b.X) <= lim && Mathf.Abs(b.Z) <= lim) s.Builds.Add(b);
                }
                // A group section that is missing or damaged does not fail the town.
                ReadGroups(r, s, raw, lim);
            }
            return s;
        }
        catch (Exception e) { error = L.T("The town file is damaged"); Plugin.Quiet(e, "SocialSnap.Read"); return null; }
    }

    // only a section that arrives whole and sane is honoured; otherwise the town has no groups
    private static void ReadGroups(BinaryReader r, Snap s, int[] raw, float lim)
    {
        try
        {
            // Without the marker the town keeps no groups, and every object's G stays 0.
            if (r.ReadInt32() != GroupMagic) return;
            int n = r.ReadInt32();
            if (n < 0 || n > 65000) return;
            var table = new List<Grp>(n);
            for (int i = 0; i < n; i++)
            {
                var g = new Grp { Pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                    Yaw = r.ReadSingle(), Exact = true };
                // An invalid entry is kept as a null slot so later indices stay aligned; pointers
                // to it are ignored, but the null remains in Groups.
                if (float.IsNaN(g.Pos.x) || float.IsNaN(g.Pos.y) || float.IsNaN(g.Pos.z)
                    || float.IsNaN(g.Yaw) || float.IsInfinity(g.Yaw)
                    || Mathf.Abs(g.Pos.x) > lim + 100f || Mathf.Abs(g.Pos.z) > lim + 100f
                    || g.Pos.y < -200f || g.Pos.y > 2000f) g = null;
                table.Add(g);
            }
            int o = r.ReadInt32();
            // Pointers are matched to raw records, so their count must equal the number of records
            // read, dropped ones included.
            if (o != raw.Length) return;
            var pointer = new ushort[o];
            for (int i = 0; i < o; i++) pointer[i] = r.ReadUInt16();
            // The table is assigned only after every pointer has been read, so a truncated section
            // leaves Groups empty.
            s.Groups = table;
            for (int i = 0; i < o; i++)
            {
                int ix = pointer[i];
                // A pointer belonging to a dropped record (raw[i] = −1) or to a null slot is
                // skipped; ix runs from 1 to n.
                if (raw[i] >= 0 && ix > 0 && ix <= n && table[ix - 1] != null) s.Objs[raw[i]].G = ix;
            }
        }
        catch (EndOfStreamException) { }
        catch (Exception e)
        {
            Plugin.Quiet(e, "SocialSnap.Groups");
            // Any other error removes every group link, so no object points into an emptied table.
            foreach (var o in s.Objs) o.G = 0;
            s.Groups.Clear();
        }
    }

    /// <summary>
    /// A null string becomes empty; longer strings keep their first max characters.
    /// </summary>
    private static string Clip(string s, int max) { s = s ?? ""; return s.Length <= max ? s : s.Substring(0, max); }

    // at most `left` bytes out, ever: a shared file that decompresses into gigabytes has to
    // fail at the limit, not take the game down
    private class LimitStream : Stream
    {
        /// <summary>
        /// left is the remaining byte budget for the life of the stream.
        /// </summary>
        private readonly Stream inner; private long left;
        public LimitStream(Stream s, long max) { inner = s; left = max; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Reads are cut down to the budget, and only the call after it is used up throws,
            // which ends Read through its catch.
            if (left <= 0) throw new IOException("too big");
            // The cast is exact because the value is never larger than count.
            int k = inner.Read(buffer, offset, (int)Math.Min(count, left));
            left -= k;
            return k;
        }
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException(); public override long Position
        { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { } public override long Seek(long o, SeekOrigin so) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }
}
