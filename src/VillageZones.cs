/*
 * Lets the player mark rectangular village zones and then levels the terrain inside them gradually
 * over many frames. Check validates a proposed rectangle and picks the level height. Start records
 * a ZoneData, charges wood and calls Begin, which builds an ordered list of 1 m grid points and a
 * progress site. Tick spends a per-second budget on that list, writing a flat height inside the
 * zone and a smooth blend in a margin band around it. Because ZoneData.Next is saved and Ops is
 * deterministic, unfinished zones resume on the first Tick after the world loads or after Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimAnno
{
  /// <summary>Village zones: rectangular areas that are levelled step by step and then kept clear.</summary>
  public static class VillageZones
  {
    public const float MinSide = 8f, MaxSide = 64f;   // metres, hard limits
    /// <summary>
    /// Check counts how many world-generator heights differ from the chosen level by more than
    /// this.
    /// </summary>
    static float MaxCut => TerrainLimit.Max - 0.5f;   // the vanilla terrain tool's height limit
    /// <summary>
    /// At 60 fps this adds 3 per frame, so with the 30 threshold in Tick a batch of about 30 points
    /// runs roughly every 10 frames.
    /// </summary>
    const float OpsPerSec = 180f;                     // grid points processed per second

    /// <summary>
    /// The saved list itself: Start appends to it and Inside scans it, including zones still being
    /// levelled.
    /// </summary>
    public static List<ZoneData> All => AnnoWorld.Data.Zones;

    public static void Reset()
    {
      // Each site is removed before jobs is cleared, since no other reference to it remains here;
      // clearing loaded makes the next Tick rebuild jobs from unfinished zones.
      foreach (var j in jobs) HouseGen.Sites.Remove(j.Site);
      jobs.Clear();
      loaded = false;
    }

    static bool loaded;
    /// <summary>
    /// Refreshed just before each TerrainWriter.Write so that TargetOf, which runs inside it, can
    /// leave plot ground untouched.
    /// </summary>
    static List<TerrainWriter.Plot> plots;
    static readonly List<Job> jobs = new List<Job>();
    /// <summary>
    /// Ops is rebuilt from ZoneData by Begin, and Z.Next indexes into it; Acc carries the unspent
    /// fraction of the point budget between frames.
    /// </summary>
    class Job { public ZoneData Z; public List<Vector4> Ops; public HouseGen.Site Site; public float Acc; }

    public static string Debug()
    {
      StringBuilder sb = new StringBuilder();
      // Reports only jobs that still have points left, joined by "; ".
      foreach (var j in jobs)
        if (j.Z.Next < j.Ops.Count)
        {
          Vector4 o = j.Ops[j.Z.Next];
          sb.Append("next " + o.ToString() + " loaded " + Loaded(o) + " hm " + (Heightmap.FindHeightmap(new Vector3(o.x, 0f, o.z)) != null) + " site " + j.Site.Name + "; ");
        }
      return sb.ToString();
    }

    public static bool Busy => jobs.Count > 0;

    // ---------------- checks ----------------

    /// <summary>Wood for a zone of this size.</summary>
    public static int Cost(Rect r) { return Mathf.Max(5, Mathf.CeilToInt(r.width * r.height / 25f)); }

    /// <summary>Can a zone go here? Returns the centre height to level to.</summary>
    public static bool Check(Rect r, out float h, out string why, bool ignoreBuildings = false)
    {
      h = 0f; why = null;
      // The 0.01 tolerance keeps float rounding from rejecting a side of exactly 8 or 64 m.
      if (r.width < MinSide - 0.01f || r.height < MinSide - 0.01f) { why = "Too small – at least " + MinSide.ToString() + " × " + MinSide.ToString() + " m"; return false; }
      if (r.width > MaxSide + 0.01f || r.height > MaxSide + 0.01f) { why = "Too big – at most " + MaxSide.ToString() + " × " + MaxSide.ToString() + " m per zone"; return false; }
      Vector3 c = new Vector3(r.center.x, 0f, r.center.y);
      if (!Fog.AreaExplored(c, Mathf.Max(r.width, r.height) * 0.5f))
      { why = "Unexplored land – send scouts first"; return false; }
      // the land around the zone has to be loaded
      foreach (Vector2 o in new[] { new Vector2(r.xMin - 6f, r.yMin - 6f), new Vector2(r.xMax + 6f, r.yMin - 6f), new Vector2(r.xMin - 6f, r.yMax + 6f), new Vector2(r.xMax + 6f, r.yMax + 6f) })
        if (Heightmap.FindHeightmap(new Vector3(o.x + 0.05f, 0f, o.y + 0.05f)) == null)
        { why = "Too far from your Viking – the land there isn't loaded. Pick a spot closer to him"; return false; }
      var wg = WorldGenerator.instance;
      float water = AnnoWorld.Water;
      var vals = new List<float>();
      var raw = new List<float>();
      // Samples every 2 m including both edges, so a 10 × 10 m zone gives 6 × 6 = 36 samples.
      for (float x = r.xMin; x <= r.xMax + 0.01f; x += 2f)
        for (float y = r.yMin; y <= r.yMax + 0.01f; y += 2f)
        {
          float g = Util.Ground(new Vector3(x, 0f, y));
          vals.Add(g);
          // Current ground feeds the water test and the median; the world generator's height, when
          // available, feeds the steepness test.
          raw.Add(wg != null ? wg.GetHeight(x, y) : g);
        }
      if (vals.Count(v => v < water - 0.5f) > vals.Count * 0.3f) { why = "Too much water in this area"; return false; }
      var sorted = vals.OrderBy(v => v).ToList();
      // sorted[Count / 2] is the upper median; with 36 samples it is sorted[18]. It is raised to
      // at least 1 m above water.
      h = Mathf.Max(sorted[sorted.Count / 2], water + 1f);
      int drastic = 0;
      for (int i = 0; i < raw.Count; i++) if (Mathf.Abs(h - raw[i]) > MaxCut) drastic++;
      if (drastic > raw.Count * 0.15f) { why = "Too steep here – try a smaller or flatter spot"; return false; }
      // Only zones still being levelled block; finished ones do not.
      foreach (var j in jobs)
        if (Rect.MinMaxRect(j.Z.X0, j.Z.Z0, j.Z.X1, j.Z.Z1).Overlaps(r)) { why = "Another zone is being levelled here"; return false; }
      if (!ignoreBuildings)
      {
        Rect grown = new Rect(r.xMin - 2f, r.yMin - 2f, r.width + 4f, r.height + 4f);
        foreach (var b in AnnoBuilding.All)
          if (b != null && b.Valid && grown.Contains(new Vector2(b.transform.position.x, b.transform.position.z)))
          { why = "Buildings in the way – village zones go on empty land"; return false; }
        Vector3 half = new Vector3(r.width * 0.5f + 1f, 6f, r.height * 0.5f + 1f);
        // The box is 1 m wider than the zone on each side and spans from h − 3 to h + 9, ignoring
        // triggers.
        var cols = Physics.OverlapBox(new Vector3(c.x, h + 3f, c.z), half, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
        foreach (var col in cols)
        {
          Piece p = col.GetComponentInParent<Piece>();
          // Colliders without a networked Piece, and terrain-modifying pieces, do not block.
          if (p == null || p.GetComponent<ZNetView>() == null || p.GetComponent<TerrainOp>() != null) continue;
          if (Util.IsTreeSapling(p)) continue;
          why = "Something is built here – clear it first";
          return false;
        }
      }
      return true;
    }

    static float Band(Rect r, float h)
    {
      // Samples 4 m outside each edge at nine evenly spaced positions along it and takes the
      // largest height difference from h.
      float mx = 0f;
      for (float t = 0f; t <= 1.001f; t += 0.125f)
      {
        foreach (Vector2 o in new[] { new Vector2(Mathf.Lerp(r.xMin, r.xMax, t), r.yMin - 4f), new Vector2(Mathf.Lerp(r.xMin, r.xMax, t), r.yMax + 4f),
                                      new Vector2(r.xMin - 4f, Mathf.Lerp(r.yMin, r.yMax, t)), new Vector2(r.xMax + 4f, Mathf.Lerp(r.yMin, r.yMax, t)) })
          mx = Mathf.Max(mx, Mathf.Abs(Util.Ground(new Vector3(o.x, 0f, o.y)) - h));
      }
      // Example: a 3 m difference gives a 5.4 m band; 10 m gives 18, which is clamped to 14.
      return Mathf.Clamp(mx * 1.8f, 4f, 14f);
    }

    public static ZoneData Start(Rect r, float h, bool free)
    {
      var z = new ZoneData { X0 = r.xMin, X1 = r.xMax, Z0 = r.yMin, Z1 = r.yMax, H = h, B = Band(r, h) };
      All.Add(z);
      if (!free) Economy.Spend("Wood", Cost(r));
      // Begin has to run before the log line because it sets z.Total.
      Begin(z);
      AnnoWorld.Save();
      Plugin.Log("[Dorfzone] " + r.width.ToString("F0") + " x " + r.height.ToString("F0") + " m bei " + r.center.x.ToString("F0") + " " + r.center.y.ToString("F0") + ", Hoehe " + h.ToString("F1") + ", Rand " + z.B.ToString("F0") + " m, " + z.Total.ToString() + " Schritte");
      return z;
    }

    // ---------------- the operation list ----------------

    static void Begin(ZoneData z)
    {
      var ops = Ops(z);
      z.Total = ops.Count;
      // Done starts at z.Next so a resumed zone shows its earlier progress.
      var site = new HouseGen.Site { Center = new Vector3((z.X0 + z.X1) * 0.5f, z.H, (z.Z0 + z.Z1) * 0.5f), Name = "Village zone", Done = z.Next, Total = z.Total };
      HouseGen.Sites.Add(site);
      jobs.Add(new Job { Z = z, Ops = ops, Site = site });
    }

    /// <summary>Every 1 m grid point of the zone and its margin: the inside from the centre
    /// outwards, then the margin by distance from the zone's edge.</summary>
    static List<Vector4> Ops(ZoneData z)
    {
      // Example: X0 = 0, X1 = 10 and B = 4.2 give m = 5, so x runs from −5 to 15; the point at −5
      // has d = 5 and falls outside the band.
      int x0 = Mathf.CeilToInt(z.X0), x1 = Mathf.FloorToInt(z.X1), z0 = Mathf.CeilToInt(z.Z0), z1 = Mathf.FloorToInt(z.Z1);
      float cx = (z.X0 + z.X1) * 0.5f, cz = (z.Z0 + z.Z1) * 0.5f;
      int m = Mathf.CeilToInt(z.B);
      var inside = new List<Vector4>();
      var banded = new List<Vector4>();
      for (int x = x0 - m; x <= x1 + m; x++)
        for (int y = z0 - m; y <= z1 + m; y++)
        {
          float d = Dist(z, x, y);
          // Inside points store 0 in y; band points store their edge distance there, which is used
          // only for sorting.
          if (d <= 0f) inside.Add(new Vector4(x, 0f, y, 0f));
          else if (d < z.B) banded.Add(new Vector4(x, d, y, 0f));
        }
      // inside: from the centre outwards
      var o = inside.OrderBy(v => (v.x - cx) * (v.x - cx) + (v.z - cz) * (v.z - cz)).ThenBy(v => v.x).ThenBy(v => v.z).ToList();
      // The x and z tie-breaks make the order repeatable, which resuming at a saved Next relies
      // on.
      o.AddRange(banded.OrderBy(v => v.y).ThenBy(v => v.x).ThenBy(v => v.z));
      return o;
    }

    static float Dist(ZoneData z, float x, float y)
    {
      // Distance from the point to the nearest point of the rectangle, 0 on or inside it. Example:
      // X0 = 0, X1 = 10, x = 13 with z inside gives 3.
      float dx = Mathf.Max(Mathf.Max(z.X0 - x, 0f), x - z.X1), dz = Mathf.Max(Mathf.Max(z.Z0 - y, 0f), y - z.Z1);
      return Mathf.Sqrt(dx * dx + dz * dz);
    }

    static float TargetOf(ZoneData z, int x, int y, float cur)
    {
      float d = Dist(z, x, y);
      if (d <= 0f) return z.H;
      if (d >= z.B) return float.NaN;
      // Points at or beyond the band, and points inside a plot, return NaN instead of a height.
      if (plots != null && TerrainWriter.InPlot(plots, x, y, 0.3f)) return float.NaN;
      // Smoothstep blend: with B = 8 and d = 2, t = 0.25 and s = 0.15625, so the target lies about
      // 84% of the way from the current height to H.
      float t = d / z.B, s = t * t * (3f - 2f * t);
      return Mathf.Lerp(z.H, cur, s);
    }

    /// <summary>Flatten a square patch at the given height.</summary>
    public static void TestLevel(Vector3 p, float r, bool sq) { TerrainWriter.LevelRect(p, Quaternion.identity, r, r, p.y, 2f, null, false); }

    static int Clear(ZoneData z)
    {
      // The box covers the zone plus 60% of the band and spans from H − 25 to H + 35 including
      // triggers.
      float m = z.B * 0.6f;
      Vector3 c = new Vector3((z.X0 + z.X1) * 0.5f, z.H + 5f, (z.Z0 + z.Z1) * 0.5f);
      Vector3 half = new Vector3((z.X1 - z.X0) * 0.5f + m, 30f, (z.Z1 - z.Z0) * 0.5f + m);
      var seen = new HashSet<GameObject>();
      int trees = 0;
      var cols = Physics.OverlapBox(c, half, Quaternion.identity, ~0, QueryTriggerInteraction.Collide);
      foreach (var col in cols)
      {
        GameObject go = Roads.Vegetation(col);
        // One object can own several colliders; the set makes each count and be destroyed once.
        if (go == null || !seen.Add(go)) continue;
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) continue;
        if (go.GetComponent<TreeBase>() != null) trees++;
        // Ownership is claimed before Destroy so that this peer can remove the networked object.
        nv.ClaimOwnership(); ZNetScene.instance.Destroy(go);
      }
      // Each felled tree is worth 3 wood, credited only when a warehouse exists.
      if (trees > 0 && Economy.HasWarehouse) Economy.Add("Wood", trees * 3);
      return trees;
    }

    static bool Loaded(Vector4 o) { return Heightmap.FindHeightmap(new Vector3(o.x + 0.05f, 0f, o.z + 0.05f)) != null; }

    // ---------------- per-frame ----------------

    public static void Tick(float dt)
    {
      if (!AnnoWorld.Loaded) return;
      // Runs once per world load and re-queues every zone that is not Done.
      if (!loaded) { loaded = true; foreach (var z in All) if (!z.Done) Begin(z); }
      // Iterates backwards because finished jobs are removed at index i.
      for (int i = jobs.Count - 1; i >= 0; i--)
      {
        Job j = jobs[i];
        ZoneData z = j.Z;
        Vector3 c = new Vector3((z.X0 + z.X1) * 0.5f, z.H, (z.Z0 + z.Z1) * 0.5f);
        // A paused job skips the budget step, so no points build up while it is out of range.
        if (z.Next < j.Ops.Count && !Loaded(j.Ops[z.Next]))
        {
          j.Site.Name = "Village zone (paused – too far away)";
          continue;
        }
        j.Site.Name = "Village zone";
        // Cleared is stored on ZoneData, so this first clearing happens once per zone even across
        // reloads.
        if (!z.Cleared && AnnoWorld.Live(c)) { z.Cleared = true; int cut = Clear(z); if (cut > 0) Plugin.Log("[Dorfzone] " + cut.ToString() + " Baeume gefaellt"); }
        j.Acc += dt * OpsPerSec;
        if (j.Acc < 30f && !DevTools.InstantBuild) continue;
        int n = DevTools.InstantBuild ? 5000 : Mathf.Min(400, Mathf.FloorToInt(j.Acc));
        // Example: Acc 31.5 runs 31 points and leaves 0.5; Acc 500 runs 400, and the remaining 100
        // is capped to 60.
        j.Acc = Mathf.Min(j.Acc - n, 60f);
        var spots = new List<Vector2Int>();
        while (n-- > 0 && z.Next < j.Ops.Count)
        {
          Vector4 o = j.Ops[z.Next];
          // Stopping here leaves Next on the unloaded point, so the next Tick pauses the job.
          if (!Loaded(o)) break;
          spots.Add(new Vector2Int((int)o.x, (int)o.z));
          z.Next++;
        }
        if (spots.Count > 0)
        {
          // Next has already advanced, so points in a batch that throws are not retried.
          try { plots = TerrainWriter.Plots(); TerrainWriter.Write(spots, (int x, int y, float cur) => TargetOf(z, x, y, cur)); }
          catch (Exception e) { Plugin.Warn("Dorfzone: " + e.Message); }
        }
        j.Site.Done = z.Next;
        if (z.Next >= j.Ops.Count)
        {
          z.Done = true;
          // A second clearing on completion, even when Cleared is already set.
          try { Clear(z); } catch (Exception e) { Plugin.Quiet(e, "VillageZones.cs:232"); }
          // Covers the zone plus its full band on every side.
          AnnoMode.SnapVegetationIn(new Rect(z.X0 - z.B, z.Z0 - z.B, z.X1 - z.X0 + z.B * 2f, z.Z1 - z.Z0 + z.B * 2f));
          HouseGen.Sites.Remove(j.Site);
          jobs.RemoveAt(i);
          AnnoMode.Toast("Village zone levelled – ready to build");
          AnnoWorld.Save();
        }
      }
    }

    /// <summary>Building land around the town's first warehouse: a free zone of 2 × half metres
    /// centred on it, levelled to the warehouse's own height. Wider than MaxSide it is split into
    /// equal tiles; a tile that fails Check is left out.</summary>
    public static void AroundFirstWarehouse(Vector3 c, float half)
    {
      // Edges are whole metres, so neighbouring tiles touch exactly and never count as overlapping.
      int x0 = Mathf.RoundToInt(c.x - half), z0 = Mathf.RoundToInt(c.z - half);
      // Example: half = 40 gives side 80 and n = 2, so there are four 40 × 40 m tiles; integer
      // division keeps the tile sizes within 1 m of each other when side does not divide evenly.
      int side = Mathf.RoundToInt(half * 2f);
      int n = Mathf.CeilToInt(side / MaxSide);
      for (int i = 0; i < n; i++)
        for (int k = 0; k < n; k++)
        {
          var r = Rect.MinMaxRect(x0 + side * i / n, z0 + side * k / n, x0 + side * (i + 1) / n, z0 + side * (k + 1) / n);
          // The warehouse itself is about to stand in the middle, so buildings don't block the zone.
          if (!Check(r, out _, out string why, true)) { Plugin.Log("[Dorfzone] Erstes Lager, keine Zone bei " + r.center.x.ToString("F0") + " " + r.center.y.ToString("F0") + ": " + why); continue; }
          // The zone is levelled to the warehouse's height, not Check's median, so the ground under
          // the warehouse stays where it is built.
          Start(r, c.y, true);
        }
    }

    public static bool Inside(Vector3 p)
    {
      foreach (var z in All)
        if (p.x >= z.X0 && p.x <= z.X1 && p.z >= z.Z0 && p.z <= z.Z1) return true;
      return false;
    }
  }
}
