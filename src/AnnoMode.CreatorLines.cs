using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno;

public partial class AnnoMode : MonoBehaviour {

  // The icon of a line type in the palette: the plant of a vegetation line, the piece a line is built
  // from, or a tool for paths that are only painted.
  private static Sprite CrLineIcon(CrLineType t) {
    if (t.Kind == "veg") { return CrVegIcon(t.Veg[0]); }
    if (t.Kind == "bridge") { return Icons.Piece(t.Prefab) ?? Icons.Item("Wood"); }
    if (t.Kind == "path" && t.Prefab != null) { return Icons.Piece(t.Prefab) ?? Icons.Item("Stone"); }
    if (t.Kind == "path") {
      if (t.Paint == "Paved") { return Icons.Piece("stone_floor_2x2") ?? Icons.Item("Stone"); }
      if (t.Paint == "Cultivated") { return Icons.Item("Cultivator") ?? Icons.Item("Hoe"); }
      return Icons.Item("Hoe") ?? Icons.Item("Wood");
    }
    return Icons.Piece(t.Prefab) ?? Icons.Item("Wood");
  }

  // While drawing: clicks add points, Backspace removes the last one, Enter (or a click on the last
  // point) places the line. Over a placed line with no points drawn yet, a click selects that line.
  private void UpdateCrFence() {
    HideRing();
    bool have = MouseGround(out Vector3 p) && !MouseOverUI();

    // With a line selected, input goes to that line and nothing here draws or adds points.
    if (crSel != null) { UpdateCrSel(have, p); return; }

    if (In.Pressed(Key.Backspace) && crPts.Count > 0) { crPts.RemoveAt(crPts.Count - 1); }

    if (In.Pressed(Key.Enter) || In.Pressed(Key.NumpadEnter)) {
      if (crPts.Count >= 2) { CrPlaceLine(); return; }
    }

    // Selecting a placed line only works before the first point is clicked, so a line being drawn
    // can cross an existing one.
    CrLineDef hoverDef = have && crPts.Count == 0 ? CrLineAt(p) : null;
    if (hoverDef != null) {
      // over a line one may change: a click takes it to the map panel and its settings
      CrDrawDef(hoverDef, false, -1);
      hoverText = $"{hoverDef.Type}  ·  click to change it";
      if (In.LeftDown) { crSel = hoverDef; crDragPt = -1; crSelDirty = false; Features.Use("creator.line_edit"); }
      return;
    }

    CrHandles(null, -1);
    CrDrawPath(have ? (Vector3?)p : null);
    if (!have) { return; }

    // the hint line with the current type and how many points it has
    CrLineType def = CrLineTypeOf(Plugin.CrFence.Value);
    string kind = def == null ? "Line" : def.Name;
    if (crPts.Count == 0)
      hoverText = $"{kind}  ·  click the first point";
    else {
      List<Vector3> full = new List<Vector3>(crPts) { p };
      float len = CrPathLen(Plugin.CrFenceCurve.Value ? CrCurve(full) : full);
      hoverText = $"{kind}  ·  {Mathf.RoundToInt(len)} m  ·  click more points" +
        (Plugin.CrFenceCurve.Value ? " to bend the curve" : "") + ", Enter or the last point places it  ·  Backspace undoes a point";
    }

    if (In.LeftDown) {
      // A click within 1.5 m of the last point places the line; further clicks closer than 0.5 m
      // are ignored so a double click does not add a duplicate point.
      if (crPts.Count >= 2 && FlatDist(p - crPts[crPts.Count - 1]) < 1.5f) { CrPlaceLine(); return; }
      if (crPts.Count == 0 || FlatDist(p - crPts[crPts.Count - 1]) > 0.5f) { crPts.Add(p); }
    }
  }

  // The panel while drawing a line: its settings (written back to the plugin's config), the number of
  // points and the length so far, and the buttons to place the line or start over. With a line
  // selected it shows that line's options instead.
  private void CrFenceOptions(float x, ref float y, float w) {
    if (crSel != null) { CrSelOptions(x, ref y, w); return; }
    if (crLineGroup == "Paths") { CrPathKindChips(x, ref y, w); }
    CrLineDef d = CrDefFromUi();
    CrLineSettings(x, ref y, w, d);
    // The settings are written back on every panel draw, so the next line starts with the same
    // ones.
    Plugin.CrFence.Value = d.Type;
    Plugin.CrFenceCurve.Value = d.Curve;
    Plugin.CrFenceSides.Value = d.Sides;
    Plugin.CrFenceWidth.Value = d.Width;
    crNewHill = d.Hill;
    Plugin.CrFenceRows.Value = d.Rows;
    Plugin.CrFenceGap.Value = d.Gap;
    Plugin.CrFenceSpacing.Value = d.Spacing;

    y += 4f;
    float len = CrPathLen(d.Curve ? CrCurve(crPts) : crPts);
    UI.Text(new Rect(x, y, w, 40f), crPts.Count == 0
      ? "<color=#b3b0a3>Click on the map to start the line. Click a line you placed to change it.</color>"
      : $"{crPts.Count} points  ·  {Mathf.RoundToInt(len)} m", UI.TinyWrap); y += 40f;
    Rect bp = new Rect(x, y, (w - 6f) / 2f, SelRowH), bc = new Rect(bp.xMax + 6f, y, bp.width, SelRowH);
    if (crPts.Count >= 2 && EdChip(bp, "Place  (Enter)", false, "crfence:place", "Places everything along the line.")) { CrPlaceLine(); }
    if (crPts.Count > 0 && EdChip(bc, "Start over", false, "crfence:clear", "Removes all points.")) { crPts.Clear(); CrHidePath(); }
    y += 38f;
  }

  // The settings the drawing options and a selected line share: type, shape, sides, rows, gaps and
  // spacing, or width and hills for paths, width and arch for bridges. Returns true when a change
  // means the line has to be rebuilt.
  private bool CrLineSettings(float x, ref float y, float w, CrLineDef d, string idp = "") {
    bool rebuild = false;
    CrLineType cur = CrLineTypeOf(d.Type);
    if (cur == null) { return rebuild; }

    // the type itself is picked from the grid below
    CrLabel(x, ref y, w, "Type");
    UI.Text(new Rect(x, y, w, 24f), $"{cur.Name}  <color=#b3b0a3>· pick another one below</color>", UI.Small); y += 28f;

    CrLabel(x, ref y, w, "Shape");
    Rect scl = new Rect(x, y, (w - 6f) / 2f, SelRowH), scr = new Rect(scl.xMax + 6f, y, scl.width, SelRowH);
    if (EdChip(scl, "Curves", d.Curve, "crshape:curves" + idp, "A smooth curve through all your points – for paths, rivers and round walls. More points = more control.") && !d.Curve) { d.Curve = true; rebuild = true; }
    if (EdChip(scr, "Corners", !d.Curve, "crshape:corners" + idp, "Straight from point to point with sharp corners – for square walls around a base.") && d.Curve) { d.Curve = false; rebuild = true; }
    y += 38f;

    if (cur.Kind == "bridge") {
      // a bridge's width is a whole number of deck pieces across
      float bw = CrSlider(x, ref y, w, "Width", "brush_crbw" + idp, d.Width, cur.DeckSize, 8f,
        q => $"{Mathf.Max(1, Mathf.RoundToInt(q / cur.DeckSize)) * cur.DeckSize} m", "Width of the deck.");
      // The width snaps to whole deck pieces, at least one: with 2 m pieces, a slider value of 5.3
      // gives 6 m.
      bw = Mathf.Max(1, Mathf.RoundToInt(bw / cur.DeckSize)) * cur.DeckSize;
      if (Mathf.Abs(bw - d.Width) > 0.01f) { d.Width = bw; rebuild = true; }
      // no stored arch (NaN) means the type's default
      float bs = float.IsNaN(d.Sag) ? cur.SagDefault : d.Sag;
      float as2 = CrSlider(x, ref y, w, "Arch / sag", "brush_crbs" + idp, bs, -8f, 10f,
        q => $"{(q > 0.05f ? "arch" : q < -0.05f ? "sag" : "flat")} {Mathf.Abs(q):0.#} m",
        "Positive: arches up in the middle. Negative: hangs down like a rope bridge.");
      // Arch snaps to half metres; the stored value only changes when the snapped value differs
      // from the current one.
      as2 = Mathf.Round(as2 * 2f) / 2f;
      if (Mathf.Abs(as2 - bs) > 0.01f) { d.Sag = as2; rebuild = true; }
      return rebuild;
    }
    if (cur.Kind == "path") {
      // Width also draws the path here; Hills is how it meets the ground
      float pw = CrSlider(x, ref y, w, "Width", "brush_crpw" + idp, d.Width, 1f, 16f, q => $"{q:0.#} m", "Width of the path or road.");
      pw = Mathf.Round(pw * 2f) / 2f;
      if (Mathf.Abs(pw - d.Width) > 0.01f) { d.Width = pw; rebuild = true; }
      CrLabel(x, ref y, w, "Hills & valleys");
      string[] hNames = { "Auto", "Tunnel", "Over the top", "Just paint" };
      string[] hTips = {
        "Ramps cut into hills, a tunnel where it gets too steep, bridges over water and deep dips.",
        "Straight through hills: wherever a hill is high enough, the path goes through a tunnel.",
        "No tunnels: the path follows the ground over every hill, however steep. Bridges over water stay.",
        "Only paints the path. The ground stays exactly as it is."
      };
      // Stored values outside 0–3 show as the nearest option; the value only changes when a chip
      // is clicked.
      int h = CrChips(x, ref y, w, hNames, Mathf.Clamp(d.Hill, 0, 3), "crhill" + idp, hTips, 2);
      if (h >= 0 && h != d.Hill) { d.Hill = h; rebuild = true; }
      return rebuild;
    }
    CrLabel(x, ref y, w, "Where");
    Rect bl = new Rect(x, y, (w - 6f) / 2f, SelRowH), br = new Rect(bl.xMax + 6f, y, bl.width, SelRowH);
    if (EdChip(bl, "On the line", d.Sides != "Both", "crsides:line" + idp, "Exactly along the line you draw.") && d.Sides == "Both") { d.Sides = "Line"; rebuild = true; }
    if (EdChip(br, "Both sides", d.Sides == "Both", "crsides:both" + idp, "Two rows, one on each side – draw along the middle of a path.") && d.Sides != "Both") { d.Sides = "Both"; rebuild = true; }
    y += 38f;

    // with two rows, the width is how far each row is from the line, in half metre steps
    if (d.Sides == "Both") {
      float s = CrSlider(x, ref y, w, "Distance from the line", "brush_crside" + idp, d.Width, 0.5f, 12f,
        q => $"{q:F1} m", "How far each row is from the line you draw.");
      s = Mathf.Round(s * 2f) / 2f;
      if (Mathf.Abs(s - d.Width) > 0.01f) { d.Width = s; rebuild = true; }
    }
    // how many rows high, for fences and walls
    if (cur.Kind == "seg" && cur.RowH > 0f) {
      // Rows are whole numbers from 1 to 6; the label shows rows times the type's row height.
      int rows = Mathf.Clamp(Mathf.RoundToInt(CrSlider(x, ref y, w, "Rows (height)", "brush_crrows" + idp, d.Rows, 1f, 6f, q => $"{Mathf.RoundToInt(q)} ({Mathf.RoundToInt(q) * cur.RowH:0.#} m)", "How many rows are stacked.")), 1, 6);
      if (rows != d.Rows) { d.Rows = rows; rebuild = true; }
    }
    // segments get a gap (or gate) every so many pieces; other types not fixed in place get a spacing
    if (cur.Kind == "seg") {
      // 0 means no gap or gate.
      int gap = Mathf.Clamp(Mathf.RoundToInt(CrSlider(x, ref y, w, cur.Gate != null ? "Gate every" : "Gap every", "brush_crgap" + idp, d.Gap, 0f, 20f,
        q => Mathf.RoundToInt(q) == 0 ? "never" : $"{Mathf.RoundToInt(q)} pieces",
        cur.Gate != null ? "Puts a gate after this many pieces. 0 = closed." : "Leaves a gap after this many pieces. 0 = closed.")), 0, 20);
      if (gap != d.Gap) { d.Gap = gap; rebuild = true; }
    } else if (!cur.Fixed) {
      // Plants may stand 1 m apart, everything else at least 1.5 m.
      float spMin = cur.Kind == "veg" ? 1f : 1.5f;
      float sp = CrSlider(x, ref y, w, "Distance", "brush_crspacing" + idp, d.Spacing, spMin, 30f, q => $"{q:F1} m", "Distance between the objects along the line.");
      sp = Mathf.Round(sp * 2f) / 2f;  // half metres
      if (Mathf.Abs(sp - d.Spacing) > 0.01f) { d.Spacing = sp; rebuild = true; }
    }
    return rebuild;
  }

  // The map panel with a line selected: its points, settings, deleting it, and the actions a drawn line
  // does not need while being drawn: add along it, fit the path to the ground the way it is now,
  // delete it, leave.
  private void CrSelOptions(float x, ref float y, float w) {
    CrLineDef d = crSel;
    UI.Text(new Rect(x, y, w, 24f), $"<color=#f5d07a>Selected line</color>  <color=#b3b0a3>{d.Pts.Count} points · {Mathf.RoundToInt(CrPathLen(d.Curve ? CrCurve(d.Pts) : d.Pts))} m</color>", UI.Small);
    y += 26f;
    UI.Text(new Rect(x, y, w, 58f), "<color=#b3b0a3>Drag the points on the map. Drag on the line adds a point, Alt+click removes one. Shift+click on the map makes the line longer.</color>", UI.TinyWrap);
    y += 58f;

    if (CrLineSettings(x, ref y, w, d, "_sel")) { crSelDirty = true; }

    y += 6f;
    bool isPath = IsPath(d);
    CrLabel(x, ref y, w, "Add along this line");
    // fences, walls and lights beside a path; paths and the rest beside anything else
    string[] neighbors = isPath ? new[] { "Wood fence", "Stone fence", "Stake wall", "Stone wall", "Hedge", "Wood torches", "Iron torches", "Tree avenue" } : new[] { "Dirt path", "Paved road", "Farm track", "Hedge", "Wood torches", "Iron torches", "Tree avenue", "Wood fence" };
    // The type of this line itself and types that are not available are left out.
    neighbors = neighbors.Where(n => n != d.Type && CrLineTypes.Any(q => q.Name == n && q.Available)).ToArray();
    int na = CrChips(x, ref y, w, neighbors.Select(n => "+ " + n).ToArray(), -1, "craddalong",
      neighbors.Select(n => isPath ? $"Adds {n.ToLowerInvariant()} on both sides of this path" : $"Adds {n.ToLowerInvariant()} along this line").ToArray(),
      2);
    if (na >= 0) { CrAddAlong(d, neighbors[na]); return; }

    y += 4f;
    if (isPath) {
      Rect bf = new Rect(x, y, w, SelRowH);
      if (EdChip(bf, "Fit to the terrain now", false, "crsel:fit", CrAdaptTip)) {
        // fits the path to the ground as it is now, as one undo step
        EdBegin("Fit path to terrain");
        string fit = CrAdaptPath(d);
        EdCommit();
        // A result starting with "ok" is shortened for the toast to the part after the first word
        // and before " pieces"; anything else is shown as it is.
        Toast(fit.StartsWith("ok") ? $"Path fitted  ·  {fit.Substring(fit.IndexOf(' ') + 1).Split(new[] { " pieces" }, StringSplitOptions.None)[0].Replace("terrain ", "ground points ").Trim()}" : $"Path: {fit}");
      }
      y += 38f;
    }

    Rect bd = new Rect(x, y, (w - 6f) / 2f, SelRowH), bc = new Rect(bd.xMax + 6f, y, bd.width, SelRowH);
    if (EdChip(bd, "Delete line  (Del)", false, "crsel:delete", "Removes the whole line. Ctrl+Z brings it back.")) { CrDeleteLine(d); return; }
    if (EdChip(bc, "Done  (Esc)", false, "crsel:done", "Stop editing this line.")) { CrDeselect(); return; }
    y += 38f;
  }

  // The map while a line is selected: drag its points, Alt+click removes one, Shift+click makes the
  // line longer, Del removes it. A settings change rebuilds it once nothing is being dragged.
  private void UpdateCrSel(bool have, Vector3 p) {
    CrLineDef d = crSel;
    // A settings change is only rebuilt once no slider and no point is being dragged, so one drag
    // gives one rebuild and one undo step rather than one each frame.
    if (crSelDirty && sliderDrag == null && crDragPt < 0) { crSelDirty = false; CrRebuild(d, "Change line"); }
    if (In.Pressed(Key.Delete)) { CrDeleteLine(d); return; }

    int drawn = -1;
    // A point handle is picked within 1.6 m; the nearest one within that range wins.
    float bestG = 1.6f;
    if (have) {
      for (int i = 0; i < d.Pts.Count; i++) { float dd = FlatDist(p - d.Pts[i]); if (dd < bestG) { bestG = dd; drawn = i; } }
    }

    // dragging a point: follows the map until the button is let go, then rebuilds the line once
    if (crDragPt >= 0) {
      // While the cursor is off the ground the point stays where it was, but the drag only ends
      // when the button is released.
      if (In.LeftHeld && have) { d.Pts[crDragPt] = new Vector3(p.x, 0f, p.z); hoverText = "Let go to rebuild the line"; }
      else if (!In.LeftHeld) { crDragPt = -1; CrRebuild(d, "Move line point"); }
      CrDrawDef(d, true, crDragPt >= 0 ? crDragPt : drawn);
      return;
    }

    CrDrawDef(d, true, drawn);
    if (!have) { return; }
    int seg = drawn < 0 ? CrNearSeg(d, p, 1.8f) : -1;
    hoverText = drawn >= 0 ? "Drag to move this point  ·  Alt+click removes it"
      : In.Shift ? "Shift+click makes the line longer from its nearer end"
      : seg >= 0 ? "Drag on the line to add a point"
      : "Shift+click: make it longer  ·  click elsewhere: new line  ·  Esc: done  ·  Del: delete";

    if (!In.LeftDown) { return; }
    bool alt = In.Held(Key.LeftAlt) || In.Held(Key.RightAlt);
    if (drawn >= 0) {
      // A line keeps at least two points; Alt+click on one of only two does nothing.
      if (alt) { if (d.Pts.Count > 2) { d.Pts.RemoveAt(drawn); CrRebuild(d, "Remove line point"); } }
      else { crDragPt = drawn; }
      return;
    }
    if (In.Shift) {
      Vector3 v = new Vector3(p.x, 0f, p.z);
      // Extending adds at the end nearer the click, so the new point never lands in the middle of
      // the route.
      if (FlatDist(v - d.Pts[0]) < FlatDist(v - d.Pts[d.Pts.Count - 1])) { d.Pts.Insert(0, v); } else { d.Pts.Add(v); }
      CrRebuild(d, "Extend line");
      return;
    }
    if (seg >= 0) {
      d.Pts.Insert(seg + 1, new Vector3(p.x, 0f, p.z));
      // The inserted point becomes the dragged one.
      crDragPt = seg + 1;  // and keeps following the map, rebuilt once it is let go
      return;
    }
    // a click away from any line: done with this one, starts a new line where it fell
    CrDeselect();
    crPts.Clear();
    // The click that ends the selection also becomes the first point of a new line.
    crPts.Add(p);
  }

  // The segment between two drawn points nearest to a point, if the line's shape passes within
  // maxDist of it (-1 otherwise): where a new point is inserted when dragging on the line.
  private static int CrNearSeg(CrLineDef d, Vector3 p, float maxDist) {
    List<Vector3> shape = d.Curve ? CrCurve(d.Pts) : d.Pts;
    float best = float.MaxValue;
    foreach (Vector3 q in shape) { best = Mathf.Min(best, FlatDist(p - q)); }
    // The hit test runs against the drawn shape (the curve when curved), but the returned index is
    // the drawn segment nearest p, so a new point is always inserted between two clicked points,
    // not between curve samples.
    for (int i = 1; i < shape.Count; i++) { best = Mathf.Min(best, SegDist(p, shape[i - 1], shape[i])); }
    if (best > maxDist) { return -1; }
    int nearest = -1;
    float bd = float.MaxValue;
    for (int i = 1; i < d.Pts.Count; i++) {
      float s = SegDist(p, d.Pts[i - 1], d.Pts[i]);
      if (s < bd) { bd = s; nearest = i - 1; }
    }
    return nearest;
  }

  /// <summary>
  /// Distance from p to segment a–b measured on the ground plane only (y ignored). t clamps the
  /// projection to the segment, so beyond either end it falls back to the nearer endpoint; a
  /// segment shorter than 1 cm counts as its start point.
  /// </summary>
  private static float SegDist(Vector3 p, Vector3 a, Vector3 b) {
    Vector3 ab = b - a; ab.y = 0;
    Vector3 ap = p - a; ap.y = 0;
    float l = ab.sqrMagnitude;
    if (l < 0.0001f) { return ap.magnitude; }
    float t = Mathf.Clamp01(Vector3.Dot(ap, ab) / l);
    return (ap - ab * t).magnitude;
  }

  private void CrDeselect() {
    crSel = null;
    crDragPt = -1;
    crSelDirty = false;
    CrHidePath();
  }

  // A path through the drawn points that turns corners instead of stopping at every one: a centripetal
  // Catmull-Rom spline (no overshoot past any point), sampled about every metre.
  private static List<Vector3> CrCurve(List<Vector3> pts) {
    // Two points or fewer have nothing to bend; a copy is returned so callers may change it
    // without touching the input.
    if (pts.Count < 3) { return new List<Vector3>(pts); }
    List<Vector3> c = new List<Vector3>();
    c.Add(pts[0]);
    for (int i = 0; i < pts.Count - 1; i++) {
      // The missing neighbours at the two ends are mirrored through the end point, so the first
      // and last spans still have four control points and the curve ends exactly on the first and
      // last clicked points.
      Vector3 p0 = i > 0 ? pts[i - 1] : pts[i] + (pts[i] - pts[i + 1]);  // mirrored at the ends
      Vector3 p1 = pts[i], p2 = pts[i + 1];
      Vector3 p3 = i + 2 < pts.Count ? pts[i + 2] : pts[i + 1] + (pts[i + 1] - pts[i]);
      // Centripetal knots: each interval is the square root of the flat distance, clamped to at
      // least 0.01 so two equal points never give a zero interval. For points 4 m apart the
      // interval is 2.
      float t0 = 0f, t1 = t0 + Knot(p0, p1);
      float t2 = t1 + Knot(p1, p2);
      float t3 = t2 + Knot(p2, p3);
      // About one sample per metre of span, at least 2 and at most 400: a 3.2 m span gives 4
      // samples, a 1000 m span is capped at 400.
      int segs = Mathf.Clamp(Mathf.CeilToInt(FlatDist(p2 - p1)), 2, 400);
      for (int s = 1; s <= segs; s++) {
        float t = Mathf.Lerp(t1, t2, (float)s / segs);
        Vector3 a1 = Lerp3(p0, p1, t0, t1, t), a2 = Lerp3(p1, p2, t1, t2, t), a3 = Lerp3(p2, p3, t2, t3, t);
        Vector3 b1 = Lerp3(a1, a2, t0, t2, t), b2 = Lerp3(a2, a3, t1, t3, t);
        Vector3 v = Lerp3(b1, b2, t1, t2, t);
        // The curve is kept flat; heights come from the ground when it is drawn or built.
        v.y = 0;
        c.Add(v);
      }
    }
    return c;
  }

  private static float Knot(Vector3 a, Vector3 b) => Mathf.Max(0.01f, Mathf.Sqrt(FlatDist(b - a)));
  private static Vector3 Lerp3(Vector3 a, Vector3 b, float ta, float tb, float t) =>
    tb - ta < 0.0001f ? a : Vector3.LerpUnclamped(a, b, (t - ta) / (tb - ta));

  // Walks the drawn points and drops a sample point every `step` meters along their route, so the
  // number of pieces depends on the length and never on how many kinks were clicked.
  private static List<Vector3> CrResample(List<Vector3> pts, float step) {
    List<Vector3> o = new List<Vector3>();
    // Fewer than two points give no route; they come back as a copy.
    if (pts.Count < 2) { return new List<Vector3>(pts); }
    o.Add(pts[0]);
    Vector3 cur = pts[0];
    int i = 1;
    // i only moves on once the next drawn point is closer than one step, so a long leg yields
    // several samples while a short kink is passed without a sample of its own. With step 2 and a
    // 5 m leg, samples fall at 2 and 4 m and the last metre carries into the next leg.
    while (i < pts.Count) {
      Vector3 next = pts[i];
      if (FlatDist(next - cur) >= step) {
        Vector3 dir = next - cur; dir.y = 0; dir.Normalize();
        cur += dir * step;
        o.Add(cur);
      } else { i++; }
    }
    // keep (or extend to) the very end instead of stopping short
    if (FlatDist(pts[pts.Count - 1] - o[o.Count - 1]) > step * 0.35f) { o.Add(pts[pts.Count - 1]); }
    else if (o.Count > 1) { o[o.Count - 1] = pts[pts.Count - 1]; }
    return o;
  }

  private static float CrPathLen(List<Vector3> pts) {
    float l = 0;
    for (int i = 1; i < pts.Count; i++) { l += FlatDist(pts[i] - pts[i - 1]); }
    return l;
  }

  // A parallel line at distance d: the normals of the two segments a point touches are averaged, so
  // both rows stay the same distance from the line.
  private static List<Vector3> CrOffset(List<Vector3> pts, float d) {
    List<Vector3> o = new List<Vector3>();
    for (int i = 0; i < pts.Count; i++) {
      Vector3 n = Vector3.zero;
      if (i > 0) { Vector3 dv = pts[i] - pts[i - 1]; dv.y = 0; n += new Vector3(-dv.z, 0, dv.x).normalized; }
      if (i < pts.Count - 1) { Vector3 dv = pts[i + 1] - pts[i]; dv.y = 0; n += new Vector3(-dv.z, 0, dv.x).normalized; }
      // A point with no direction (one point, or doubled points) is pushed along +x so the row
      // still has a position.
      if (n.sqrMagnitude < 0.0001f) { n = Vector3.right; } else { n.Normalize(); }
      // at a corner the averaged normal is shorter than the offset needs; scale it by the incoming
      // leg so the row keeps its distance from the line
      float scale = 1f;
      if (i > 0 && i < pts.Count - 1) {
        Vector3 dv = pts[i] - pts[i - 1]; dv.y = 0;
        float dot = Vector3.Dot(new Vector3(-dv.z, 0, dv.x).normalized, n);
        // The scale is 1 over the cosine between the incoming normal and the averaged one, capped
        // at 2 (dot floored at 0.5) so very sharp corners do not throw the row far out. A 90°
        // corner gives dot ≈ 0.707 and scale ≈ 1.41.
        scale = 1f / Mathf.Max(0.5f, dot);
      }
      o.Add(pts[i] + n * d * scale);
    }
    return o;
  }

  // Draws the route being drawn, up to the cursor, in orange, plus the edges of a path or the two
  // rows of a both-sides line.
  private void CrDrawPath(Vector3? mouse) {
    List<Vector3> pts = new List<Vector3>(crPts);
    if (mouse != null && crPts.Count > 0) { pts.Add(mouse.Value); }
    // With under two points there is no line to show, only the ring under the cursor.
    if (pts.Count < 2) { CrHidePath(); if (mouse != null) { ShowRing(mouse.Value, 0.8f, new Color(1f, 0.85f, 0.4f, 0.9f)); } return; }
    if (Plugin.CrFenceCurve.Value) { pts = CrCurve(pts); }
    if (mouse != null) { ShowRing(mouse.Value, 0.8f, new Color(1f, 0.85f, 0.4f, 0.9f)); } else { HideRing(); }
    CrLine(0, pts, new Color(1f, 0.85f, 0.4f, 1f));
    CrLineType def = CrLineTypeOf(Plugin.CrFence.Value);
    // a path draws its left and right edge lines: half its width either side of the route
    if (def != null && def.Kind == "path") {
      // The edges use half the width, while both-sides rows below use the full width as their
      // distance from the line, because for those Width is the distance of each row from the line.
      CrLine(1, CrOffset(pts, Plugin.CrFenceWidth.Value * 0.5f), new Color(1f, 0.85f, 0.5f, 0.8f));
      CrLine(2, CrOffset(pts,-Plugin.CrFenceWidth.Value * 0.5f), new Color(1f, 0.85f, 0.5f, 0.8f));
    } else if (Plugin.CrFenceSides.Value == "Both") {
      CrLine(1, CrOffset(pts,  Plugin.CrFenceWidth.Value), new Color(0.6f, 1, 0.6f, 0.9f));
      CrLine(2, CrOffset(pts, -Plugin.CrFenceWidth.Value), new Color(0.6f, 1, 0.6f, 0.9f));
    } else { for (int i = 1; i < 3; ++i) { if (crLR[i] != null) { crLR[i].gameObject.SetActive(false); } } }
  }

  // A colored line in the world, drawn just above the ground, created on first use with its own
  // material and kept across scene loads.
  private static void CrLine(int i, List<Vector3> pts, Color c) {
    LineRenderer lr = crLR[i];
    if (lr == null) {
      Shader sh = Shader.Find("Sprites/Default");
      // Without the shader no line is drawn at all; the renderer is retried on the next call.
      if (sh == null) { return; }
      GameObject g = new GameObject("AnnoCreatorLine" + i);
      // The renderer objects live in a static array, so they must outlive a scene load or the
      // slots would point to destroyed objects.
      DontDestroyOnLoad(g);
      lr = g.AddComponent<LineRenderer>();
      lr.sharedMaterial = new Material(sh);
      lr.useWorldSpace = true;
      lr.loop = false;
      lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      crLR[i] = lr;
    }
    lr.gameObject.SetActive(true);
    lr.startColor = lr.endColor = c;
    lr.widthMultiplier = 0.35f;
    List<Vector3> route = new List<Vector3>();
    for (int i2 = 0; i2 < pts.Count; i2++) {
      if (i2 > 0) {
        // between the drawn points the line is filled in every couple of meters, so it follows
        // the ground instead of cutting through it
        Vector3 a = pts[i2 - 1], b = pts[i2];
        // One extra point every 2 m of a leg, 1 to 200 pieces: a 9 m leg becomes 5 pieces with 4
        // points in between.
        int segs = Mathf.Clamp(Mathf.CeilToInt(FlatDist(b - a) / 2f), 1, 200);
        for (int s = 1; s < segs; s++) { route.Add(Vector3.Lerp(a, b, (float)s / segs)); }
      }
      route.Add(pts[i2]);
    }
    lr.positionCount = route.Count;
    // Each point is lifted 0.3 m above the ground under it so the line is not hidden in the
    // terrain.
    for (int i2 = 0; i2 < route.Count; i2++) { Vector3 w = route[i2]; w.y = Util.Ground(w) + 0.3f; lr.SetPosition(i2, w); }
  }

  private static void CrHidePath() {
    foreach (LineRenderer lr in crLR) { if (lr != null) { lr.gameObject.SetActive(false); } }
    CrHandles(null, -1);  // the point handles of the line being drawn or changed
  }
}
