/*
 * Keeps a register of ground-levelling orders, hands their spots to workers and reshapes the
 * terrain when a spot is finished. Add builds a job from cells and saves it. Claim picks the
 * nearest open spot and stamps a claim time in a shared in-memory dictionary. Finish or Skip then
 * removes the spot, and Finish first writes terrain through LevelSpot; Release only drops the
 * claim. Marks outlines open jobs, and ShowPlan must be called every frame the preview should stay
 * visible, because PlanEndFrame hides it otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using static ValheimAnno.Util;

namespace ValheimAnno {
  // An ordered area to level: the ground under it is reshaped to one height, one spot at a time. Workers
  // claim the nearest open spot, and when the last spot is done the order leaves the register.
  public static class Leveling {
    public const int MaxSpots = 1200;
    public const float SpotSeconds = 3f;
    public const float ResidentRange = 150f;
    /// <summary>
    /// Claim treats an older stamp as open again, so a spot whose worker left returns to the pool
    /// without Release.
    /// </summary>
    const float ClaimSeconds = 90f;        // a wanderer who walks off forfeits their place

    /// <summary>
    /// Maps KeyOf keys to the Time.time of a claim or a failed attempt; it is not saved, and Reset
    /// and Cancel empty it.
    /// </summary>
    static readonly Dictionary<string, float> claimed = new Dictionary<string, float>();
    /// <summary>
    /// Shared by the job outlines and the preview mesh, and created on first use by either.
    /// </summary>
    static Material mat;
    /// <summary>
    /// Zero until first use; every method that needs it fills it in lazily.
    /// </summary>
    static int pieceMask;
    /// <summary>
    /// Pooled outlines reused by index; unused ones are deactivated, not destroyed.
    /// </summary>
    static readonly List<LineRenderer> marks = new List<LineRenderer>();
    static GameObject planGo;
    static Mesh planMesh;
    /// <summary>
    /// Hash of the cells and height behind the current preview mesh, so an unchanged plan is not
    /// rebuilt.
    /// </summary>
    static int planKey;
    /// <summary>
    /// Starts below any frame count, so it cannot match the current frame before ShowPlan has run.
    /// </summary>
    static int planFrame = -10;

    public static List<LevelJob> Jobs { get { return AnnoWorld.Data.LevelJobs; } }
    /// <summary>
    /// Counts remaining spots across all jobs of one side, or 0 while no world is loaded.
    /// </summary>
    public static int SpotsLeft(bool viking) { return AnnoWorld.Loaded ? Jobs.Where(j => j.Viking == viking).Sum(j => j.X.Count) : 0; }
    public static bool HasWork(bool viking) { return AnnoWorld.Loaded && Jobs.Any(j => j.Viking == viking && j.X.Count > 0); }
    public static void Reset() { claimed.Clear(); }

    // the cells that have no building piece close by, and how many were left out
    public static List<Vector3> FreeCells(List<Vector3> cells, out int skipped) {
      if (pieceMask == 0) pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
      var free = new List<Vector3>();
      foreach (var c in cells) if (!NearPiece(c)) free.Add(c);
      skipped = cells.Count - free.Count;
      return free;
    }

    static bool NearPiece(Vector3 cell) {
      if (pieceMask == 0) pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
      // Probes a 2.5 m sphere half a metre above the cell, ignoring triggers; only a collider
      // under a Piece counts.
      foreach (var col in Physics.OverlapSphere(cell + Vector3.up * 0.5f, 2.5f, pieceMask, QueryTriggerInteraction.Ignore))
        if (col.GetComponentInParent<Piece>() != null) return true;
      return false;
    }

    static bool LevelSpot(LevelJob job, float x, float z) {
      // The spot's tile goes to the order's height; around it the ground blends back over 2.5 m. Tiles inside
      // the ordered area (and one step beyond) are left to their own spots, and ground next to a piece stays.
      float minX = job.MinX - 1f, maxX = job.MaxX + 1f, minZ = job.MinZ - 1f, maxZ = job.MaxZ + 1f;
      if (pieceMask == 0) pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
      var tiles = new List<Vector2Int>();
      // For x = 10.3 the tiles run from floor(6.8) = 6 to ceil(13.8) = 14, so 9 per axis and 81 in
      // all.
      for (int tx = Mathf.FloorToInt(x - 1f - 2.5f); tx <= Mathf.CeilToInt(x + 1f + 2.5f); tx++)
        for (int tz = Mathf.FloorToInt(z - 1f - 2.5f); tz <= Mathf.CeilToInt(z + 1f + 2.5f); tz++)
          tiles.Add(new Vector2Int(tx, tz));
      // The callback gets each point and its current height and returns the new height, or NaN for
      // points it leaves out; success means at least one point was written.
      var written = TerrainWriter.Write(tiles,
        (px, pz, cur) => {
          // Distance is measured from the edge of a 2 m square centred on the spot, so any point
          // within 1 m on both axes gets exactly job.Y.
          float dx = Mathf.Max(Mathf.Abs(px - x) - 1f, 0f), dz = Mathf.Max(Mathf.Abs(pz - z) - 1f, 0f);
          float d = Mathf.Sqrt(dx * dx + dz * dz);
          if (d <= 0f) return job.Y;
          if (d >= 2.5f || (px >= minX && px <= maxX && pz >= minZ && pz <= maxZ)
              || Physics.CheckSphere(new Vector3(px, cur + 0.5f, pz), 2f, pieceMask, QueryTriggerInteraction.Ignore))
            return float.NaN;
          // At d = 1.25, t = 0.5 and the smoothstep is 0.5, so the point lands halfway between
          // job.Y and its current height.
          float t = d / 2.5f;   // smoothstep across the band
          return Mathf.Lerp(job.Y, cur, t * t * (3f - 2f * t));
        });
      if (written > 0) {
        // The 7 m square matches the tile span written above.
        AnnoMode.SnapVegetationIn(new Rect(x - 1f - 2.5f, z - 1f - 2.5f, 7f, 7f));
      }
      return written > 0;
    }

    public static float Middle(List<Vector3> cells) {
      // the cells' median height, to the half metre
      if (cells.Count == 0) return 0f;
      var ys = cells.Select(c => c.y).OrderBy(y => y).ToList();
      // With an even count this takes the upper middle: for heights 1.1, 1.3, 2.2, 2.6 it picks
      // 2.2, and 4.4 rounds to 4, giving 2.0.
      return Mathf.Round(ys[ys.Count / 2] * 2f) / 2f;
    }

    // queues a level: the job carries its own area, the minimum and maximum of the X/Z values
    public static LevelJob Add(List<Vector3> cells, float y, bool viking) {
      // Cells must not be empty, since Min and Max throw on an empty sequence.
      var job = new LevelJob { Id = AnnoWorld.NewId(), Y = y, Viking = viking, Total = cells.Count,
        MinX = cells.Min(c => c.x), MaxX = cells.Max(c => c.x), MinZ = cells.Min(c => c.z), MaxZ = cells.Max(c => c.z) };
      // X and Z are parallel lists; one index names one spot.
      foreach (var c in cells) { job.X.Add(c.x); job.Z.Add(c.z); }
      Jobs.Add(job);
      AnnoWorld.Save();
      return job;
    }

    static string KeyOf(LevelJob job, float x, float z) {
      // Coordinates are rounded to half metres, so x = 10.3 becomes 21 in the key.
      return job.Id.ToString() + ":" + Mathf.RoundToInt(x * 2f).ToString() + ":" + Mathf.RoundToInt(z * 2f).ToString();
    }

    // the nearest unclaimed spot within range of home, claimed for the caller
    public static Spot Claim(Vector3 from, Vector3 home, float range, bool viking) {
      if (!AnnoWorld.Loaded) return null;
      Spot best = null;
      float bestD = float.MaxValue;
      foreach (var job in Jobs) {
        if (job.Viking != viking) continue;
        for (int i = 0; i < job.X.Count; i++) {
          float hx = job.X[i] - home.x, hz = job.Z[i] - home.z;
          // The range is checked against home, while the distance from the caller decides which
          // spot wins.
          if (hx * hx + hz * hz > range * range) continue;
          // Settler spots count only where Settler.Simulated holds; viking spots skip this test.
          if (!viking && !Settler.Simulated(new Vector3(job.X[i], 0f, job.Z[i]))) continue;
          float fx = job.X[i] - from.x, fz = job.Z[i] - from.z;
          float d = fx * fx + fz * fz;
          // The distance test comes before building the key, so farther spots cost no string work.
          if (d >= bestD) continue;
          var key = KeyOf(job, job.X[i], job.Z[i]);
          // A spot claimed within the last ClaimSeconds is passed over.
          if (claimed.TryGetValue(key, out var at) && Time.time - at <= ClaimSeconds) continue;
          bestD = d;
          best = new Spot { Job = job, X = job.X[i], Z = job.Z[i], Key = key };
        }
      }
      // Only the winning spot is stamped; a null result leaves the dictionary unchanged.
      if (best != null) claimed[best.Key] = Time.time;
      return best;
    }

    public static bool Valid(Spot s) {
      // The job must still be registered and the spot still in its lists, so a spot removed by
      // another worker is no longer valid.
      return s != null && AnnoWorld.Loaded && Jobs.Contains(s.Job) && Index(s) >= 0;
    }

    static int Index(Spot s) {
      // Matches within 0.05 m, so float drift does not lose the spot.
      for (int i = 0; i < s.Job.X.Count; i++)
        if (Mathf.Abs(s.Job.X[i] - s.X) < 0.05f && Mathf.Abs(s.Job.Z[i] - s.Z) < 0.05f) return i;
      return -1;
    }

    public static void Release(Spot s) { if (s != null) claimed.Remove(s.Key); }
    public static void Finish(Spot s) { Done(s, true); }
    public static void Skip(Spot s) { Done(s, false); }

    /// <summary>
    /// Shared by Finish (level true) and Skip (level false); the claim is dropped before anything
    /// else.
    /// </summary>
    static void Done(Spot s, bool level) {
      if (s == null) return;
      claimed.Remove(s.Key);
      if (!Valid(s)) return;
      // A spot near a piece is removed like a skipped one, without touching the terrain.
      if (level && !NearPiece(s.Pos)) {
        bool ok = false;
        try {
          ok = LevelSpot(s.Job, s.X, s.Z);
          if (ok) Features.Use(s.Job.Viking ? "build.level_viking" : "build.level_settlers");
        } catch (Exception e) {
          Plugin.Quiet(e, "Leveling.Finish");
        }
        // The fresh stamp makes Claim pass this spot over for ClaimSeconds while it stays in the
        // job.
        if (!ok) { claimed[s.Key] = Time.time; return; }   // nothing written: the spot rests before it's tried again
      }
      // Valid above guarantees the index is not -1.
      int i = Index(s);
      s.Job.X.RemoveAt(i);
      s.Job.Z.RemoveAt(i);
      // Only a finished job triggers a save here; removing a single spot does not.
      if (s.Job.X.Count == 0) {
        Jobs.Remove(s.Job);
        AnnoMode.Toast("The ground is level (" + s.Job.Total.ToString() + " spots)");
        AnnoWorld.Save();
      }
    }

    public static void Cancel(bool? viking = null) {
      if (!AnnoWorld.Loaded) return;
      // Null removes every job; otherwise only that side's jobs go, but claims of both sides are
      // cleared.
      Jobs.RemoveAll(j => !viking.HasValue || j.Viking == viking.Value);
      claimed.Clear();
      AnnoWorld.Save();
    }

    // outlines of the open jobs, at most sixteen
    public static void Marks(bool show) {
      int n = 0;
      if (show && AnnoWorld.Loaded) {
        foreach (var job in Jobs) {
          if (n >= 16) break;
          if (job.X.Count == 0) continue;
          var line = Mark(n++);
          // Null means the shader was not found, and no further outlines are tried.
          if (line == null) break;
          float x0 = job.MinX - 1f, x1 = job.MaxX + 1f, z0 = job.MinZ - 1f, z1 = job.MaxZ + 1f;
          var corners = new[] { new Vector3(x0, 0f, z0), new Vector3(x1, 0f, z0), new Vector3(x1, 0f, z1), new Vector3(x0, 0f, z1) };
          // Each corner sits 0.2 m above the higher of the ground and the target height, so the
          // outline shows over both cut and fill.
          for (int i = 0; i < 4; i++) corners[i].y = Mathf.Max(Ground(corners[i]), job.Y) + 0.2f;
          line.positionCount = 4;
          line.SetPositions(corners);
          var col = job.Viking ? new Color(0.96f, 0.82f, 0.48f, 0.75f) : new Color(0.62f, 0.9f, 0.47f, 0.75f);
          line.startColor = line.endColor = col;
        }
      }
      // Outlines past the ones drawn this call are switched off.
      for (int i = n; i < marks.Count; i++)
        if (marks[i] != null && marks[i].gameObject.activeSelf) marks[i].gameObject.SetActive(false);
    }

    static LineRenderer Mark(int i) {
      // Grows the pool until index i exists.
      while (marks.Count <= i) {
        if (mat == null) {
          var shader = Shader.Find("Sprites/Default"); if (shader == null) return null;
          mat = new Material(shader);
        }
        var go = new GameObject("AnnoLevelMark");
        UnityEngine.Object.DontDestroyOnLoad(go);
        var lr = go.AddComponent<LineRenderer>();
        lr.sharedMaterial = mat;
        lr.useWorldSpace = true;
        lr.loop = true;
        lr.widthMultiplier = 0.25f;
        lr.shadowCastingMode = ShadowCastingMode.Off;
        lr.receiveShadows = false;
        marks.Add(lr);
      }
      var mark = marks[i];
      // Pooled outlines hidden by Marks are switched back on when reused.
      if (mark != null && !mark.gameObject.activeSelf) mark.gameObject.SetActive(true);
      return mark;
    }

    // green where the ground already fits, blue where it is filled, amber to red where it is cut
    public static Color DeltaColor(float d) {
      // d is target minus ground: within 0.25 m is green, positive means fill and blue, negative
      // means cut; the colour saturates at 3 m.
      if (Mathf.Abs(d) < 0.25f) return new Color(0.45f, 0.9f, 0.4f, 0.45f);
      float t = Mathf.Clamp01(Mathf.Abs(d) / 3f);
      if (d > 0f) return Color.Lerp(new Color(0.55f, 0.8f, 1f, 0.45f), new Color(0.1f, 0.3f, 1f, 0.7f), t);
      return Color.Lerp(new Color(1f, 0.8f, 0.35f, 0.45f), new Color(1f, 0.15f, 0.1f, 0.7f), t);
    }

    public static void ShowPlan(List<Vector3> cells, float y) {
      planFrame = Time.frameCount;
      Features.Use("build.level_preview");
      if (planGo == null) {
        if (mat == null) {
          var shader = Shader.Find("Sprites/Default"); if (shader == null) return;
          mat = new Material(shader);
        }
        planGo = new GameObject("AnnoLevelPlan");
        UnityEngine.Object.DontDestroyOnLoad(planGo);
        planMesh = new Mesh();
        planGo.AddComponent<MeshFilter>().sharedMesh = planMesh;
        var mr = planGo.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat; mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
        planKey = 0;
      }
      if (!planGo.activeSelf) planGo.SetActive(true);
      // Folds count, height and every cell into one int; an equal key means the mesh already shows
      // this plan.
      int key = cells.Count * 7919 + Mathf.RoundToInt(y * 20f);
      foreach (var cell in cells)
        key = ((key * 31 + Mathf.RoundToInt(cell.x * 2f)) * 31 + Mathf.RoundToInt(cell.z * 2f)) * 31 + Mathf.RoundToInt(cell.y * 20f);
      if (key == planKey) return;
      planKey = key;
      var verts = new List<Vector3>(cells.Count * 4); var colors = new List<Color>(cells.Count * 4); var tris = new List<int>(cells.Count * 6);
      foreach (var c in cells) {
        float delta = y - c.y;
        // Each cell is a 1.84 m quad floating 0.08 m over the higher of its ground and the target.
        float top = Mathf.Max(c.y, y) + 0.08f;
        var col = DeltaColor(delta);
        int vc = verts.Count;
        verts.Add(new Vector3(c.x - 0.92f, top, c.z - 0.92f));
        verts.Add(new Vector3(c.x - 0.92f, top, c.z + 0.92f));
        verts.Add(new Vector3(c.x + 0.92f, top, c.z + 0.92f));
        verts.Add(new Vector3(c.x + 0.92f, top, c.z - 0.92f));
        for (int i = 0; i < 4; i++) colors.Add(col);
        // Two triangles per quad, using the four corners just added.
        tris.Add(vc); tris.Add(vc + 1); tris.Add(vc + 2);
        tris.Add(vc); tris.Add(vc + 2); tris.Add(vc + 3);
      }
      planMesh.Clear();
      planMesh.SetVertices(verts);
      planMesh.SetColors(colors);
      planMesh.SetTriangles(tris, 0);
      planMesh.RecalculateBounds();
    }

    // hides the preview when it wasn't drawn this frame
    public static void PlanEndFrame() {
      // Must run after any ShowPlan call in the same frame, or the preview flickers off.
      if (planGo != null && planGo.activeSelf && planFrame != Time.frameCount) planGo.SetActive(false);
    }

    public static void HidePlan() {
      if (planGo != null && planGo.activeSelf) planGo.SetActive(false);
    }

    public static void Swing(GameObject who, string trigger = "swing_pickaxe") {
      try {
        // Plays the trigger through ZSyncAnimation; any exception is reported to Plugin.Quiet and
        // swallowed.
        var anim = who != null ? who.GetComponent<ZSyncAnimation>() : null;
        if (anim != null) anim.SetTrigger(trigger);
      } catch (Exception e) {
        Plugin.Quiet(e, "Leveling.Swing");
      }
    }

    public class Spot {
      public LevelJob Job;
      public float X;
      public float Z;
      public string Key;
      /// <summary>
      /// Samples the ground afresh on each read, so it follows terrain changes.
      /// </summary>
      public Vector3 Pos { get { return new Vector3(X, Ground(new Vector3(X, 0f, Z)), Z); } }
    }
  }
}
