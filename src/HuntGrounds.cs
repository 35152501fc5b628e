using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
namespace ValheimAnno {
/// <summary>How much of a settlement's hunting ground is still open, from the houses, paths and fields sitting in it.</summary>
public static class HuntGrounds
{
    public const float Inner = 15f;
    public static float Outer { get { return Plugin.WorkRadius.Value * 1.4f; } }
    static readonly Dictionary<int, Info> cache = new Dictionary<int, Info>();
    /// <summary>Ground spots around a settlement and whether each one is built over.</summary>
    public class Spot { public Vector3 P; public bool Built; }
    public class Info
    {
        public float Free = 1f;      // open spots / checked land spots
        public int Wild, Built, Water;
        public Vector3 At; public float T;
        public readonly List<Spot> Spots = new List<Spot>();
    }
    const float BuildingGap = 4.5f;
    static int pieceMask;
    public static Info Of(AnnoBuilding b)
    {
        if (b == null) return new Info();
        Info i;
        Vector3 at = b.transform.position;
        // A cached result is reused for up to 10 seconds while the building has moved less than 1
        // m; after that the ground is measured again.
        if (cache.TryGetValue(b.GetInstanceID(), out i) && Time.time - i.T < 10f && (i.At - at).sqrMagnitude < 1f) return i;
        i = Measure(at);
        cache[b.GetInstanceID()] = i;
        // Only the owner of the network object writes the free fraction, so clients never
        // overwrite each other's value.
        try { if (b.NV != null && b.NV.IsValid() && b.NV.IsOwner()) b.NV.GetZDO().Set("anno_huntfree", i.Free); }
        catch (Exception e) { Plugin.Quiet(e, "HuntGrounds.Of"); }
        return i;
    }
    public static Info Preview(Vector3 at)
    {
        // Placement previews move every frame; the result is reused within 1.5 m and 0.4 s of
        // unscaled time, so it still refreshes while the game is paused.
        if (preview != null && (preview.At - at).sqrMagnitude < 1.5f * 1.5f && Time.unscaledTime - preview.T < 0.4f) return preview;
        preview = Measure(at); preview.T = Time.unscaledTime;
        return preview;
    }
    static Info preview;
    public static Info Measure(Vector3 c)
    {
        if (pieceMask == 0) pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
        Info i = new Info { At = c, T = Time.time };
        float water = AnnoWorld.Water;
        // four rings between the inner and outer edge, spots about 10 m apart; alternating half steps stagger the rings
        for (int ring = 0; ring < 4; ring++)
        {
            // Rings sit at the middle of four equal bands; with Outer 49 the first ring is at 15 +
            // 34 × 0.5 / 4 ≈ 19.3 m.
            float r = Inner + (Outer - Inner) * (ring + 0.5f) / 4f;
            // About one spot per 10 m of circumference, never fewer than 8; a 19.3 m ring gets
            // round(121 / 10) = 12 spots.
            int fn = Mathf.Max(8, Mathf.RoundToInt(r * 2f * Mathf.PI / 10f));
            float off = (ring % 2) * 0.5f;
            for (int n = 0; n < fn; n++)
            {
                float a = (n + off) * Mathf.PI * 2f / fn;
                Vector3 p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r; p.y = Util.Ground(p);
                // Spots under or near water are counted apart and left out of both the spot list
                // and the free fraction.
                if (p.y < water + 0.3f) { i.Water++; continue; }
                bool built = Built(p);
                i.Spots.Add(new Spot { P = p, Built = built });
                if (built) i.Built++; else i.Wild++;
            }
        }
        int total = i.Wild + i.Built;
        // With no land spots at all the ground counts as fully built over, not fully open.
        i.Free = total > 0 ? (float)i.Wild / total : 0f;
        return i;
    }
    static bool Built(Vector3 p)
    {
        if (Roads.IsRoadCell(p)) return true;
        Heightmap hm = Heightmap.FindHeightmap(p);
        if (hm != null && hm.IsCultivated(p)) return true;
        if (Regrowth.InField(p)) return true;
        // The sphere is lifted 1.5 m so it catches pieces standing on the ground rather than
        // terrain colliders below it.
        foreach (Collider col in Physics.OverlapSphere(p + Vector3.up * 1.5f, BuildingGap, pieceMask, QueryTriggerInteraction.Ignore))
        {
            Piece pc = col.GetComponentInParent<Piece>();
            // Saplings and planted crops are pieces too but do not count as building.
            if (pc == null || Util.IsTreeSapling(pc) || pc.GetComponent<Plant>() != null) continue;
            return true;
        }
        return false;
    }
    /// <summary>A spot for the hunter: an open one, nudged a bit, that is free of trees and walls right now.</summary>
    public static bool PickSpot(Info i, out Vector3 spot)
    {
        spot = Vector3.zero;
        // Wild above zero guarantees the spot list holds at least one open spot, so the random
        // index below has something to hit.
        if (i == null || i.Wild == 0) return false;
        for (int t = 0; t < 12; t++)
        {
            Spot s = i.Spots[UnityEngine.Random.Range(0, i.Spots.Count)];
            if (s.Built) continue;
            Vector2 j = UnityEngine.Random.insideUnitCircle * 3.5f;
            Vector3 p = s.P + new Vector3(j.x, 0f, j.y); p.y = Util.Ground(p);
            // The first 8 tries ask for a wider clearance and the stricter check; the last 4
            // settle for 1.2 m.
            if (Regrowth.SpotOk(p, t < 8 ? 2.5f : 1.2f, t < 8)) { spot = p; return true; }
        }
        return false;
    }
    /// <summary>How many times slower game comes, from the free fraction (floored at 15%).</summary>
    public static float SpawnMult(float free) { return 1f / Mathf.Max(free, 0.15f); }

    /// <summary>The spawn target scaled by the free fraction; none when almost everything is built over.</summary>
    public static int Target(int baseTarget, float free) { return free < 0.15f ? 0 : Mathf.Max(1, Mathf.RoundToInt(baseTarget * free)); }
    /// <summary>How much longer a hunting trip away takes compared to one from an open spot.</summary>
    public static float TripMult(float free) { return 1f + (1f - Mathf.Clamp01(free)) * 1.5f; }

    /// <summary>
    /// Colour bands match Word: 70% and up green, 35% and up yellow, below that red.
    /// </summary>
    public static string Hex(float free) { return free >= 0.7f ? "#9ee377" : free >= 0.35f ? "#f5d07a" : "#ff7a62"; }
    public static string Word(float free)
    {
        return free >= 0.7f ? "open" : free >= 0.35f ? "partly built over" : free >= 0.15f ? "mostly built over" : "built over";
    }
    public static string Line(Info i, bool full = true)
    {
        if (i == null) return "";
        int pct = Mathf.RoundToInt(i.Free * 100);
        return "<color=" + Hex(i.Free) + ">Hunting grounds " + pct + "% free – " + Word(i.Free) + "</color>"
            + (full && i.Built > 0 ? "  <color=#b3b0a3>(houses, paths, fields)</color>" : "");
    }
    public static string Tip(Info i)
    {
        int pct = i != null ? Mathf.RoundToInt(i.Free * 100) : 100;
        return "<b>Hunting grounds</b>\n"
            + "Deer and boar only come out on open land " + Mathf.RoundToInt(Inner) + "–" + Mathf.RoundToInt(Outer) + " m around the cabin. Houses, paths and fields"
            + " take that space away: <color=#9ee377>green dots</color> are free land, <color=#ff7a62>red dots</color> are built over.\n"
            + "Here " + pct + "% is free: game comes " + (i != null && i.Free < 0.15f ? "not at all" : SpawnMult(i != null ? i.Free : 1f).ToString("0.0") + "× slower")
            + ", hunting trips take " + TripMult(i != null ? i.Free : 1f).ToString("0.0") + "× as long. Hunting cabins at the edge of town work best.";
    }
    /// <summary>Dots over the ground spots: green open, red built. Called each frame the preview or the map is open.</summary>
    public static void Draw(Camera cam, Info i, Func<Vector3, Vector2?> toScreen)
    {
        if (i == null || cam == null || UI.Dot == null) return;
        Color prev = GUI.color;
        Color open = new Color(0.62f, 0.89f, 0.47f, 0.85f), built = new Color(1f, 0.42f, 0.36f, 0.9f);
        foreach (Spot s in i.Spots)
        {
            Vector2? v = toScreen(s.P + Vector3.up * 0.4f);
            if (v == null) continue;
            float d = Vector3.Distance(cam.transform.position, s.P);
            // Dots shrink with distance, 1100 / d pixels kept between 9 and 18; at 100 m that is
            // 11 px.
            float size = Mathf.Clamp(1100f / Mathf.Max(d, 1f), 9f, 18f);
            GUI.color = s.Built ? built : open;
            GUI.DrawTexture(new Rect(v.Value.x - size / 2f, v.Value.y - size / 2f, size, size), UI.Dot);
        }
        GUI.color = prev;
    }
}
}
