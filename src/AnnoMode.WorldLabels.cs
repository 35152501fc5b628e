/*
 * Draws the city view's IMGUI overlays: the placement tooltip at the cursor, the drag-selection
 * rectangle, plates and problem badges over buildings, build-site progress, leveling numbers and
 * panel, the hunting overlay, banners for the player's Viking and squads, and combat health bars.
 * Every world position goes through ToScreen, which turns it into canvas units divided by UI.S and
 * rejects points behind the camera or farther than 600 units. Building problem text is cached per
 * building in the static labelInfo and refreshed at staggered times, because labels are drawn for
 * every hut every frame. Banners are registered with Reg as click targets, and clicking them
 * rewrites the selection sets (selSoldiers, selBuildings, selTrees) that the rest of the class
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno {
  public partial class AnnoMode : MonoBehaviour {
    static Texture2D Bubble() {
      if (bubbleTex) return bubbleTex; // the dialogue bubble: a rounded block with a tail below
      bubbleTex = MaskTex(48, (x, y) => {
        // The body is a rounded rectangle centred at y 0.12 with half-extents 0.62 by 0.38 plus a
        // corner radius of 0.3 (0.3² = 0.09). For example, (0.9, 0.12) gives qx 0.28 and 0.0784 ≤
        // 0.09, so it is inside; (0.95, 0.12) gives 0.1089, so it is outside.
        float qx = Mathf.Max(Mathf.Abs(x) - 0.62f, 0f), qy = Mathf.Max(Mathf.Abs(y - 0.12f) - 0.38f, 0f);
        bool body = qx * qx + qy * qy <= 0.09f;
        // The tail is 0.45 wide at y -0.4 and narrows to a point at y -0.95: there the slanted
        // edge needs x > -0.1375, which meets the right edge at -0.1.
        bool tail = y < -0.4f && y > -0.95f && x > -0.55f && x < -0.1f && x + 0.55f > (-0.4f - y) * 0.75f; // diagonal left edge
        // The three dots are circles of radius √0.016 on the body's centre line. They are tested
        // first, so they punch transparent holes even inside the body.
        foreach (float dx in new[] { -0.45f, 0f, 0.45f }) if ((x - dx) * (x - dx) + (y - 0.12f) * (y - 0.12f) < 0.016f) return false; // typing dots
        return body || tail;
      }, new Color(0.45f, 0.54f, 0.95f));
      return bubbleTex;
    }

    /// <summary>
    /// Builds an n×n texture in the colour c whose alpha is the fraction of four sub-samples per
    /// pixel for which inside returns true, so alpha is 0, 0.25, 0.5, 0.75 or 1. inside receives
    /// coordinates in -1..1 with y rising with the row index.
    /// </summary>
    static Texture2D MaskTex(int n, Func<float, float, bool> inside, Color c) { // 4 samples per pixel so the edges stay smooth
      var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
      // Clamp keeps the transparent border from wrapping onto the opposite edge when the texture
      // is sampled at its rim.
      t.wrapMode = TextureWrapMode.Clamp;
      var px = new Color[n * n];
      for (int r = 0; r < n; r++)
        for (int col = 0; col < n; col++) {
          int hits = 0;
          for (int s = 0; s < 4; s++) {
            // Sub-samples sit at the quarter points of the pixel. For example, with n = 48, column
            // 0 and s = 0: x = 0.25/48·2−1 ≈ -0.990; with s = 1: x = 0.75/48·2−1 ≈ -0.969.
            float x = (col + 0.25f + 0.5f * (s & 1)) / n * 2f - 1f, y = (r + 0.25f + 0.5f * (s >> 1)) / n * 2f - 1f;
            if (inside(x, y)) hits++;
          }
          // The index is row-major, matching the layout SetPixels expects.
          px[r * n + col] = new Color(c.r, c.g, c.b, hits / 4f);
        }
      // Apply uploads the pixels; without it the texture would keep its initial contents on the
      // GPU.
      t.SetPixels(px); t.Apply();
      return t;
    }

    void DrawCursorTip() {
      var p = Event.current.mousePosition;
      if (tool == Tool.Paste && clip != null) { DrawPasteTip(p); return; }
      if (tool == Tool.Place && selected != null) {
        var cost = Economy.CostOf(selected);
        // Overlap only counts when placement is blocked by actual objects rather than fog and at
        // least one hit is listed; only then are blocker reasons and the Shift/Ctrl hint shown.
        bool overlap = blocked && !fogBlocked && blockHits != null && blockHits.Count > 0;
        string why = overlap ? Blockers.Reasons(blockHits, 1) : "";
        bool hunting = selected.Job == Job.Jagd && huntInfo != null;
        // The height adds one amount for each optional row drawn below, so the two must stay in
        // step. For example, blocked with overlap and a reason gives 104+24+20+20 = 168; a
        // gatherer with a range note and no block gives 104+24+20 = 148.
        float w = overlap || hunting ? 470f : 380f, h = 104f + (blocked ? 24f : 0f) + (why != "" ? 20f : 0f) + (overlap ? 20f : 0f) + (IsGatherer(selected) ? 24f : 0f) + (rangeNote != null ? 20f : 0f) + (hunting ? 20f : 0f);
        var box = new Rect(p.x + 24f, p.y + 22f, w, h);
        // If the box would cross the screen edge (8 units margin), it flips to the other side of
        // the cursor, horizontally and vertically on their own.
        if (box.xMax > UI.W - 8f) box.x = p.x - w - 16f;
        if (box.yMax > UI.H - 8f) box.y = p.y - h - 16f;
        UI.Frame(box);
        UI.Text(new Rect(box.x + 16f, box.y + 8f, w - 30f, 24f), selected.Name, UI.Head);
        UI.Text(new Rect(box.x + 16f, box.y + 32f, w - 30f, 18f), planName ?? "", UI.Tiny);
        if (cost.Count > 0) UI.CostRow(box.x + 16f, box.y + 52f, cost, 20f, UI.Small);
        else UI.Text(new Rect(box.x + 16f, box.y + 52f, w, 20f), "<color=#9ee377>free</color>", UI.Small);
        // Fixed rows are the name at +8, the plan name at +32 and the cost at +52; ty then walks
        // down through the optional rows.
        float ty = box.y + 76f;
        if (blocked) {
          // Fog takes precedence over overlap, so unexplored ground never lists blockers.
          UI.Text(new Rect(box.x + 16f, ty, w - 30f, 20f), "<color=#ff7a62>" + (fogBlocked ? "Unexplored land" : "Space occupied" + (overlap ? ": " + Blockers.Summary(blockHits, 2) : "")) + "</color>", UI.Small);
          ty += 24f;
          if (why != "") { UI.Text(new Rect(box.x + 16f, ty, w - 30f, 18f), "<color=#b3b0a3>" + why + "</color>", UI.Tiny); ty += 20f; }
        }
        if (IsGatherer(selected)) { // resources in range, shown at the cursor
          // Hunting jobs add a flat 3 to the count passed as soil, and hunting scales the rate by
          // huntInfo.Free instead of 1. The count turns green only above 5.
          float soil = rangeCount + (selected.Job == Job.Jagd ? 3f : 0f);
          UI.Text(new Rect(box.x + 16f, ty, w, 20f), "<color=" + (rangeCount > 5 ? "#9ee377" : "#ff7a62") + ">" + rangeCount + " " + NearbyWord(selected.Job) + " in range</color>  <color=#b3b0a3>→ " + Regrowth.RateText(selected.Job, soil, hunting ? huntInfo.Free : 1f) + "</color>", UI.Small);
          ty += 24f;
          if (hunting) { UI.Text(new Rect(box.x + 16f, ty, w - 20f, 18f), HuntGrounds.Line(huntInfo, true), UI.Tiny); ty += 20f; }
        }
        if (rangeNote != null) { UI.Text(new Rect(box.x + 16f, ty, w - 20f, 18f), "<color=#b3b0a3>" + rangeNote + "</color>", UI.Tiny); ty += 20f; }
        // The key hint line lands at whatever ty the optional rows left; its text depends on
        // whether grid snapping is on.
        UI.Text(new Rect(box.x + 16f, ty, w - 20f, 20f), Plugin.GridOn.Value ? "LMB build  ·  R rotate  ·  T next variant  ·  G grid  ·  RMB cancel" : "LMB build  ·  R turn 5° (hold: smooth, Shift: back)  ·  T variant  ·  G grid  ·  RMB cancel", UI.Tiny);
        // This row sits below the hint at ty+20; the extra 20 in h reserves room for it. The Ctrl
        // hint appears only when some blocker has no Why text.
        if (overlap) UI.Text(new Rect(box.x + 16f, ty + 20f, w - 20f, 20f), "<color=#f5d07a>Shift+LMB build anyway" + (blockHits.Any(x => x.Why == null) ? "  ·  Ctrl+LMB your Viking clears the space" : "") + "</color>", UI.Tiny);
      } else if (hoverText != null) {
        // The plain hover plate is sized to the text width plus padding and flips only
        // horizontally.
        var sz = UI.Small.CalcSize(new GUIContent(hoverText));
        var box = new Rect(p.x + 24f, p.y + 22f, sz.x + 28f, 32f);
        if (box.xMax > UI.W - 8f) box.x = p.x - box.width - 16f;
        UI.PlateBox(box);
        UI.Text(new Rect(box.x + 14f, box.y, sz.x + 10f, box.height), hoverText, UI.Small);
      }
    }

    void DrawSelectionBox() {
      if (!dragging) return;
      Vector2 a = dragStart, b = In.MousePos;
      // The y flip against Screen.height turns bottom-up screen pixels into top-down canvas units,
      // and Min/Max make the rectangle valid whichever way the drag went. For example, with height
      // 1080, drag y values 900 and 600, and S = 1, the rectangle spans 180 to 480.
      var rect = Rect.MinMaxRect(Mathf.Min(a.x, b.x) / UI.S, (Screen.height - Mathf.Max(a.y, b.y)) / UI.S, Mathf.Max(a.x, b.x) / UI.S, (Screen.height - Mathf.Min(a.y, b.y)) / UI.S);
      var col = UI.Gold;
      UI.Tex(rect, UI.White, new Color(col.r, col.g, col.b, 0.12f));
      UI.Tex(new Rect(rect.x, rect.y, rect.width, 1.5f), UI.White, col);
      UI.Tex(new Rect(rect.x, rect.yMax - 1.5f, rect.width, 1.5f), UI.White, col);
      UI.Tex(new Rect(rect.x, rect.y, 1.5f, rect.height), UI.White, col);
      UI.Tex(new Rect(rect.xMax - 1.5f, rect.y, 1.5f, rect.height), UI.White, col);
    }

    static void CachedLabel(AnnoBuilding b, out int group, out string problem) {
      if (!labelInfo.TryGetValue(b, out var li)) { li = new LabelInfo(); labelInfo[b] = li; }
      // The Random jitter spreads refreshes of different buildings over 0.4–0.7 s, so they do not
      // all call Problem in the same frame. Group is cached too, so a group change shows with the
      // same delay.
      if (Time.time >= li.Until) { // refreshed a few times a second: this runs for every hut every frame
        li.Until = Time.time + 0.4f + UnityEngine.Random.value * 0.3f;
        li.Group = b.Group; li.Problem = Problem(b);
      }
      group = li.Group; problem = li.Problem;
      // Once every 10 s, entries whose building compares equal to null (a destroyed Unity object)
      // are dropped. ToList copies the keys first because removing while enumerating the
      // dictionary would throw.
      if (Time.time > labelPrune) {
        labelPrune = Time.time + 10f;
        foreach (var k in labelInfo.Keys.Where(k => k == null).ToList()) labelInfo.Remove(k);
      }
    }

    static string Problem(AnnoBuilding b) {
      // Checks run in priority order and the first match wins, so a ruin never reports damage or
      // roads.
      if (Ruins.Is(b)) return "Destroyed by " + Ruins.Cause(b) + " – rebuild it";
      int broken = Damage.Of(b);
      if (broken >= 3) return "Damaged (" + broken + " parts broken) – repair it";
      // Warehouses, watchtowers, expedition halls and taverns are exempt from the road check.
      if (b.Type != BType.Lager && b.Type != BType.Wachturm && b.Type != BType.Expeditionshalle && b.Type != BType.Taverne && !RoadNet.Connected(b)) return "No road to a warehouse";
      // A tower's own status is repeated only while it has fewer soldiers than Towers.Archers and
      // the status reads as a shortage.
      if (b.Type == BType.Wachturm && Roster.Soldiers(b.Bid) < Towers.Archers && b.Status != null && (b.Status.StartsWith("No ") || b.Status.StartsWith("Missing"))) return b.Status;
      // Houses return here whether or not something is missing, so later worker and status checks
      // never apply to them.
      if (b.Def.IsHouse) { var m = Colony.MissingNow(b.Def.HouseTier); return m == null ? null : "Not enough " + m; }
      // An unstaffed building reports nothing while free workers of its tier exist. Either way
      // this returns, so the status check below is skipped for it.
      if (b.Def.Job != Job.None && !b.HasWorker) return Colony.FreeWorkersCached(b.Def.WorkerTier) > 0 ? null : "No workforce – need more " + Defs.TierNames[b.Def.WorkerTier];
      if (b.Def.Seconds > 0f && !string.IsNullOrEmpty(b.Status) && (b.Status.StartsWith("Missing") || b.Status.StartsWith("No "))) return b.Status;
      return null;
    }

    void DrawLevelLabels() { // height change in m per spot near the mouse; under 0.25 is left out
      if (tool != Tool.Road || road == null || !road.Level || levelCells == null || levelCells.Count == 0 || !UI.Repaint) return;
      var cam = Cam(); if (!cam) return;
      bool at = MouseGround(out var mouse);
      // The lowest and highest cells are always labelled, so the extremes stay visible even far
      // from the mouse.
      var lowest = levelCells[0]; foreach (var c in levelCells) if (c.y < lowest.y) lowest = c; // lowest cell
      var highest = levelCells[0]; foreach (var c in levelCells) if (c.y > highest.y) highest = c; // highest cell
      int shown = 0;
      foreach (var c in levelCells) {
        float d = levelY - c.y;
        // d > 0 means the spot is filled (blue +) and d < 0 means it is dug (red −). Other cells
        // are shown only within 7 m of the mouse ground point, and only when the ground point was
        // found.
        if (Mathf.Abs(d) < 0.25f || c != lowest && c != highest && (!at || FlatDist(c - mouse) > 7f)) continue;
        // The check happens before the increment, so at most 81 labels are drawn before returning.
        if (shown++ > 80) return;
        // The label floats 0.35 above whichever is higher, the current ground or the target
        // height.
        if (ToScreen(cam, new Vector3(c.x, Mathf.Max(c.y, levelY) + 0.35f, c.z), out var p))
          UI.TextShadow(new Rect(p.x - 30f, p.y - 10f, 60f, 20f), "<color=" + (d > 0 ? "#9ccfff" : "#ffa08a") + ">" + (d > 0 ? "+" : "−") + Mathf.Abs(d).ToString("0.0") + "</color>", UI.TinyC);
      }
    }

    void LevelPanel() {
      int swork = Leveling.SpotsLeft(false), vk = Leveling.SpotsLeft(true);
      if (levelCells == null) { // no plan open: show what is still to be levelled
        if (swork + vk == 0) { panelRect = Rect.zero; return; }
        var r = panelRect = Reg(new Rect((UI.W - 420f) / 2f, 84f, 420f, 48f));
        UI.Frame(r);
        UI.Icon(new Rect(r.x + 12f, r.y + 10f, 28f, 28f), Icons.Item("Hoe"));
        UI.Text(new Rect(r.x + 48f, r.y, 260f, r.height), "Still to level: " + (swork > 0 ? "<color=#9ee377>" + swork + " by settlers</color>" : "") + (swork > 0 && vk > 0 ? "  ·  " : "") + (vk > 0 ? "<color=#f5d07a>" + vk + " by your Viking</color>" : ""), UI.Small);
        var stop = new Rect(r.xMax - 102f, r.y + 11f, 90f, 26f);
        if (UI.Button(stop, "Stop all")) { Leveling.Cancel(); Toast("Leveling stopped – the ground stays as it is now"); }
        if (UI.Hover(stop)) tip = "<b>Stop all</b>\nThe marked areas are dropped. What is already level stays level.";
        return;
      }
      var pr = panelRect = Reg(new Rect((UI.W - 460f) / 2f, 84f, 460f, 206f));
      UI.Frame(pr);
      UI.TextShadow(new Rect(pr.x, pr.y + 10f, pr.width, 28f), "Level Ground", UI.HeadC);
      // Example: cells from 8 to 12 m with levelY 10 give "fills up to 2.0 m" and "digs up to 2.0
      // m". Each part is shown only from 0.25 m.
      float lo = levelCells.Min(c => c.y), hi = levelCells.Max(c => c.y);
      float down = Mathf.Max(0f, levelY - lo), up = Mathf.Max(0f, hi - levelY);
      // Each coloured part closes the grey span and reopens it afterwards, so the final </color>
      // always has a partner.
      UI.Text(new Rect(pr.x, pr.y + 38f, pr.width, 18f), "<color=#b3b0a3>" + levelCells.Count + " spots" + (down >= 0.25f ? "  ·  </color><color=#9ccfff>fills up to " + down.ToString("0.0") + " m</color><color=#b3b0a3>" : "") + (up >= 0.25f ? "  ·  </color><color=#ffa08a>digs up to " + up.ToString("0.0") + " m</color><color=#b3b0a3>" : "") + (levelSkipped > 0 ? "  ·  " + levelSkipped + " left out next to buildings" : "") + "</color>", UI.TinyC);
      if (UI.Hover(new Rect(pr.x, pr.y + 38f, pr.width, 18f))) tip = "<b>Preview</b>\nEvery spot shows how it will be: <color=#9ccfff>blue</color> is filled up (the tile floats where the ground will be), <color=#ffa08a>red</color> is dug away, green hardly changes – the stronger the colour, the more. Near the mouse the numbers show each spot's change, the hover text its exact height.";
      float y = pr.y + 66f;
      UI.Text(new Rect(pr.x + 24f, y, 90f, 26f), "Height", UI.Small);
      // Steps of 0.5 m are clamped to levelLo..levelHi, and the button is disabled within 0.01 of
      // the limit. For example, 10.2 with levelLo 10.0 goes to max(9.7, 10.0) = 10.0.
      if (UI.Button(new Rect(pr.x + 110f, y, 30f, 26f), "-", false, levelY > levelLo + 0.01f)) levelY = Mathf.Max(levelY - 0.5f, levelLo);
      float dl = levelY - levelMid;
      UI.Text(new Rect(pr.x + 142f, y, 130f, 26f), "<b>" + levelY.ToString("0.0") + " m</b>" + (Mathf.Abs(dl) > 0.01f ? "  <color=#b3b0a3>(" + (dl > 0 ? "+" : "") + dl.ToString("0.0") + ")</color>" : ""), UI.SmallC);
      if (UI.Button(new Rect(pr.x + 274f, y, 30f, 26f), "+", false, levelY < levelHi - 0.01f)) levelY = Mathf.Min(levelY + 0.5f, levelHi);
      if (UI.Button(new Rect(pr.x + 314f, y, 122f, 26f), "Middle", false, Mathf.Abs(dl) > 0.01f)) levelY = levelMid;
      if (UI.Hover(new Rect(pr.x + 24f, y, 412f, 26f))) tip = "<b>Height</b>\nThe whole area is flattened to this height: higher ground is dug away, lower ground is filled up. It starts in the middle of what is there. How far the ground can change is set in the config (TerrainMaxHeightChange, 100 m by default)" + (levelHi - levelLo < 1000f ? "; here it can go from " + levelLo.ToString("0.0") + " to " + levelHi.ToString("0.0") + " m." : ".");
      y += 40f;
      var ew = new Rect(pr.x + 20f, y, pr.width / 2f - 24f, 34f);
      var ev = new Rect(pr.x + 234f, y, pr.width - 254f, 34f);
      bool walk = Plugin.Walkers.Value;
      // Handing the plan to Leveling clears levelCells, so the later buttons test levelCells !=
      // null and cannot submit the same plan twice in this pass.
      if (UI.Button(ew, "Level with your settlers", false, walk)) { Leveling.Add(levelCells, levelY, false); Toast("Free residents level the ground (" + levelCells.Count + " spots)"); levelCells = null; }
      if (UI.Hover(ew)) tip = "<b>Level with your settlers</b>\nFree residents walking through town (up to " + Mathf.RoundToInt(Leveling.ResidentRange) + " m from their home) take a spot each, dig and flatten it. Clearing orders come first." + (walk ? "" : "\n\n<color=#ff7a62>Residents walking around is switched off in the settings (BewohnerLaufen).</color>");
      if (levelCells != null && UI.Button(ev, "Level with your Viking")) { Leveling.Add(levelCells, levelY, true); Toast("Your Viking levels the ground (" + levelCells.Count + " spots)"); levelCells = null; }
      if (UI.Hover(ev)) tip = "<b>Level with your Viking</b>\nYour Viking walks from spot to spot and flattens the ground, faster than the residents. He works while the city view is open, after any clearing orders.";
      y += 46f;
      var cz = new Rect(pr.x + (pr.width - 120f) / 2f, y, 120f, 28f);
      // Cancel also hides the road preview that showed the plan.
      if (levelCells != null && UI.Button(cz, "Cancel")) { levelCells = null; Roads.HidePreview(); }
    }

    void DrawHuntGrounds() { // hunting-ground overlay
      if (huntInfo == null || !UI.Repaint) return;
      var cam = Cam(); if (!cam) return;
      // The projector returns null for points ToScreen rejects, so HuntGrounds can skip them.
      HuntGrounds.Draw(cam, huntInfo, (Vector3 w) => ToScreen(cam, w, out var p) ? (Vector2?)p : null);
    }

    bool ToScreen(Camera cam, Vector3 w, out Vector2 p) {
      // A render pass uses its own camera and pixel height for the y flip, instead of the live
      // screen.
      if (UI.Pass != null) { // render pass with its own camera and height
        var l = UI.Pass.Cam.WorldToScreenPoint(w);
        p = new Vector2(l.x / UI.S, (UI.Pass.H - l.y) / UI.S);
        // p is set even when this returns false; callers skip drawing on false.
        return l.z > 0f && l.z < 600f;
      }
      Vector3 v = In.WorldToScreen(cam, w);
      // under Rotate the drawing canvas is portrait but UnityEngine.Screen is not: map resolution-space in to canvas-space out
      p = Rot.On ? Rot.ToPortrait(new Vector2(v.x, v.y)) / UI.S : new Vector2(v.x / UI.S, (Screen.height - v.y) / UI.S);
      // z is depth along the view: 0 or less is behind the camera, and 600 or more is cut off as
      // too far.
      return v.z > 0f && v.z < 600f;
    }

    void DrawWorldLabels() { // labels over buildings, sites, units and settlers
      var cam = Cam(); if (!cam) return;
      bool detail = In.Held(Key.LeftAlt) || In.Held(Key.RightAlt); // hold Alt to show all labels
      bool gui = Event.current.type == EventType.Repaint;
      var drawn = new HashSet<int>();
      // Plates and badges are drawn only on Repaint events. drawn is rebuilt each call, so group 0
      // (no group) always gets a label and the first building seen in each other group speaks for
      // it.
      if (gui) foreach (var b in AnnoBuilding.All) { // one label per numbered group
        if (b == null || !b.Valid) continue;
        CachedLabel(b, out int grp, out var problem);
        if (grp != 0 && !drawn.Add(grp)) continue;
        bool picked = selBuildings.Contains(b) || areaHits.Contains(b);
        bool hot = hoverBuilding == b;
        var wpos = b.transform.position + Vector3.up * 3f;
        if (detail || picked || hot) {
          string l1 = (picked ? "<color=#f5d07a>" : "") + b.Def.Name + (picked ? "</color>" : "");
          // Houses show residents out of capacity with the tier name; producing buildings show
          // their status only when there is no problem; anything else gets a one-line plate.
          string l2 = b.Def.IsHouse ? b.Residents + " / " + b.Def.Capacity + " " + Defs.TierNames[b.Def.HouseTier] : (b.Def.Seconds > 0f && problem == null ? b.Status : null);
          if (problem != null) l2 = "<color=#ff7a62>" + problem + "</color>"; // problem line wins over the status
          WorldPlate(cam, wpos, l1, l2);
        } else if (problem != null && !DevTools.HideBadges) WorldBadge(cam, wpos, problem);
      }
      // Max(1, Total) keeps an empty site from dividing by zero. For example, 3 done of 12 gives
      // 0.25.
      if (gui) foreach (var s in HouseGen.Sites) WorldProgress(cam, s.Center + Vector3.up * 5f, s.Name, (float)s.Done / Mathf.Max(1, s.Total));
      if (gui) DrawCombatLabels(cam);
      DrawVikingBanner(cam);
      DrawSquadBanners(cam);
      // A missing config entry counts as banners switched on.
      if (Plugin.SquadBanners == null || Plugin.SquadBanners.Value) if (tool == Tool.None) DrawForeignSquadBanners(cam); // only without an active tool
      DrawSiteLabels(cam);
      if (detail && gui) foreach (var s in Settler.All) if (s != null) WorldPlate(cam, s.transform.position + Vector3.up * 2.2f, "<size=12>" + Settler.JobName(s.Job) + "</size>", "<size=11>" + s.StateText + "</size>");
      var ring = new Color(1f, 1f, 1f, 0.3f);
      // Trees whose kind is listed in skipKinds get a faint 30%-alpha marker; the rest get a white
      // one.
      foreach (var t in selTrees) {
        if (t != null && ToScreen(cam, t.transform.position + Vector3.up * 2.5f, out var sp))
          UI.Tex(new Rect(sp.x - 7f, sp.y - 7f, 14f, 14f), UI.Diamond, skipKinds.Count > 0 && skipKinds.Contains(PlayerWorker.Kind(t)) ? ring : Color.white);
      }
      if (gui) foreach (var t in ClearOrders.Pending) // pending clear orders: a small gold marker above each
        if (t != null && ToScreen(cam, t.transform.position + Vector3.up * 2.5f, out var sp))
          UI.Tex(new Rect(sp.x - 5f, sp.y - 5f, 10f, 10f), UI.Diamond, UI.Gold);
    }

    void DrawVikingBanner(Camera cam) { // small banner above the player, clickable like the squad banners
      var pl = Player.m_localPlayer;
      // The banner is hidden in Creator mode, with no local player, when the player is dead, or
      // when the anchor is off screen.
      if (Creator || pl == null || pl.IsDead() || !ToScreen(cam, pl.transform.position + Vector3.up * SquadBannerHeight, out var p)) return;
      string l1 = selViking ? "<color=#f5d07a>You</color>" : "You";
      string l2 = PlayerWorker.Busy ? PlayerWorker.StateText : PlayerWorker.Held ? "waiting here" : "ready";
      var w1 = UI.Small.CalcSize(new GUIContent(l1));
      var wv = UI.Tiny.CalcSize(new GUIContent(l2));
      float nwv = Mathf.Max(w1.x, wv.x) + 34f, bh = 40f;
      var bannerV = new Rect(p.x - nwv / 2f, p.y - bh - 10f, nwv, bh);
      // With a tool active the banner is still drawn, but it returns before hover and click
      // handling.
      if (tool == Tool.None) Reg(bannerV); // click target only without an active tool
      UI.Tex(new Rect(p.x - 1f, bannerV.yMax, 2f, 10f), UI.White, new Color(0.3f, 0.22f, 0.14f, 0.9f));
      UI.PlateBox(bannerV);
      UI.Tex(new Rect(bannerV.x + 7f, bannerV.y + 7f, 5f, bh - 14f), UI.White, UI.Gold);
      UI.Text(new Rect(bannerV.x + 6f, bannerV.y + 2f, nwv, 22f), l1, UI.SmallC);
      UI.Text(new Rect(bannerV.x + 6f, bannerV.y + 21f, nwv, 16f), l2, UI.TinyC);
      if (tool != Tool.None) return;
      if (UI.Hover(bannerV)) tip = "<b>Your Viking</b>\nClick to select, then right click to send them somewhere. Shift+click adds them to the selection.";
      if (UI.Click(bannerV)) {
        // A plain click makes the Viking the only selection; Shift keeps what was selected.
        if (!In.Shift) ClearSelection(); // Shift adds your Viking to the selection
        SelectViking();
      }
    }

    static Soldier SquadAnchor(List<Soldier> members) { // the member closest to the squad's middle
      var mid = Vector3.zero;
      foreach (var m in members) mid += m.transform.position;
      mid /= members.Count;
      // Needs at least one member, since an empty list divides by zero and First throws. The
      // groups built in DrawSquadBanners are never empty.
      return members.OrderBy(s => (s.transform.position - mid).sqrMagnitude).First();
    }

    void SelectSquadMembers(List<Soldier> members, bool add) {
      if (!add) ClearSelection();
      // Buildings and trees are cleared even when adding, so soldiers are never selected together
      // with them.
      selBuildings.Clear(); selTrees.Clear();
      foreach (var m in members) if (!selSoldiers.Contains(m)) selSoldiers.Add(m);
      Features.Use("military.squad_banner");
    }

    void DrawSquadBanners(Camera cam) { // a flag over each of your squads (one barracks each) and each hero; click selects, Shift+click adds
      if (Plugin.SquadBanners != null && !Plugin.SquadBanners.Value) return;
      if (Creator || tool != Tool.None) return; // only without an active tool, like the foreign flags
      // Archers stay on their towers and soldiers away on an expedition are not here to order.
      var squads = Soldier.All.Where(s => s != null && s.Valid && !s.Archer && !s.OnExpedition && (s.HutBid != 0 || s.IsHero))
        .GroupBy(s => s.IsHero ? (object)s : s.HutBid).Select(g => g.ToList()).ToList();
      // Heroes are grouped by their own object, so each gets a separate flag; all other soldiers
      // are grouped by their barracks id.
      foreach (var members in squads) {
        var el = SquadAnchor(members);
        // Only squads within SquadBannerRange of Focus on the ground plane get a flag.
        var fp = el.transform.position - Focus; fp.y = 0f;
        if (fp.magnitude > SquadBannerRange) continue;
        if (!ToScreen(cam, el.transform.position + Vector3.up * SquadBannerHeight, out Vector2 scr)) continue;
        bool hero = el.IsHero;
        // Gold marks a squad only when every member is selected; a partly selected squad stays
        // plain.
        bool selg = members.All(m => selSoldiers.Contains(m));
        string l1 = hero ? el.Title : "Squad";
        if (selg) l1 = "<color=#f5d07a>" + l1 + "</color>";
        var bk = hero ? null : el.Barracks();
        string l2 = hero ? "Hero" : (bk != null && bk.Def != null ? bk.Def.Name : "Squad") + " · " + members.Count;
        // Tags are stripped before measuring, so the colour markup does not widen the banner.
        Vector2 t1 = UI.Small.CalcSize(new GUIContent(StripTags(l1))), t2 = UI.Tiny.CalcSize(new GUIContent(l2));
        float pw = Mathf.Max(t1.x, t2.x) + 34f;
        const float ph = 40f;
        // Reg registers the banner as a click target so the click is not passed through to the
        // world underneath.
        var banner = Reg(new Rect(scr.x - pw / 2, scr.y - ph - 10, pw, ph));
        UI.Tex(new Rect(scr.x - 1, banner.yMax, 2, 10), UI.White, new Color(0.3f, 0.22f, 0.14f, 0.9f));
        UI.PlateBox(banner);
        // The side stripe is gold when the squad is selected, otherwise the hero or squad colour.
        UI.Tex(new Rect(banner.x + 7, banner.y + 7, 5, ph - 14), UI.White, selg ? UI.Gold : hero ? HeroColor : SquadColor);
        UI.Text(new Rect(banner.x + 6f, banner.y + 2, pw, 22f), l1, UI.SmallC);
        UI.Text(new Rect(banner.x + 6f, banner.y + 21, pw, 16f), l2, UI.TinyC);
        if (UI.Hover(banner))
          tip = "<b>" + StripTags(l1) + "</b>\nClick to select " + (hero ? "this hero" : "the whole squad") + ", Shift+click adds " + (hero ? "them" : "it") + ". Then right click to give orders.";
        // Returns after a click: the selection changed and the other flags would draw stale.
        if (UI.Click(banner)) { SelectSquadMembers(members, In.Shift); return; }
      }
    }

    void DrawCombatLabels(Camera cam) { // selected or wounded soldiers show an HP bar; hostiles in a fight show name and HP
      foreach (var s in Soldier.All) {
        if (s == null || !s.Valid) continue;
        bool sel = selSoldiers.Contains(s);
        // Hp is a fraction, so anything below 0.999 counts as wounded; the bar turns red at 0.4 or
        // less.
        bool bloodied = s.Hp < 0.999f;
        if (!sel && !bloodied) continue;
        if (!ToScreen(cam, s.transform.position + Vector3.up * 2.3f, out var p)) continue;
        if (sel) UI.Tex(new Rect(p.x - 6f, p.y - 22f, 12f, 12f), UI.Diamond, Color.white);
        UI.Bar(new Rect(p.x - 18f, p.y - 8f, 36f, 6f), s.Hp, s.Hp > 0.4f ? UI.FillGreen : UI.FillRed);
      }
      foreach (var ch in Character.GetAllCharacters()) {
        if (!Military.Hostile(ch)) continue;
        var off = ch.transform.position - Focus; off.y = 0f;
        // Hostiles farther than 90 m from Focus on the ground plane are ignored.
        if (off.magnitude > 90f) continue;
        float hp = ch.GetHealthPercentage();
        // A hostile is shown if it is hurt or is the order target or current target of any
        // soldier.
        bool targeted = hp < 0.999f || Soldier.All.Any(s => s != null && (s.OrderTarget == ch || s.Target == ch));
        if (!targeted) { try { var bai = ch.GetBaseAI(); targeted = bai != null && (bai.IsAlerted() || bai.HaveTarget()); } catch (Exception ex) { Plugin.Quiet(ex, "AnnoUI.cs:1495"); } } // otherwise only once the creature is alerted or has a target
        // The label sits 0.4 above the creature's own height, so tall creatures do not hide their
        // label.
        if (!targeted || !ToScreen(cam, ch.transform.position + Vector3.up * (ch.GetHeight() + 0.4f), out var p)) continue;
        UI.Bar(new Rect(p.x - 22f, p.y - 8f, 44f, 6f), hp, UI.FillRed);
        UI.Text(new Rect(p.x - 60f, p.y - 26f, 120f, 16f), "<size=11>" + Military.NameOf(ch) + "</size>", UI.TinyC);
      }
    }

    void WorldPlate(Camera cam, Vector3 world, string line1, string line2 = null) { // labels around the world: buildings and townspeople
      if (!ToScreen(cam, world, out Vector2 p)) return;
      var s1 = UI.Small.CalcSize(new GUIContent(line1));
      var s2 = line2 != null ? UI.Tiny.CalcSize(new GUIContent(line2)) : Vector2.zero;
      // The plate is anchored bottom-centre at the projected point: 44 high with a second line, 28
      // without, and as wide as the wider line plus 28.
      float w = Mathf.Max(s1.x, s2.x) + 28f, h = line2 != null ? 44f : 28f;
      var r = new Rect(p.x - w / 2f, p.y - h, w, h);
      UI.PlateBox(r);
      UI.Text(new Rect(r.x, r.y + 3f, w, 22f), line1, UI.SmallC);
      if (line2 != null) UI.Text(new Rect(r.x, r.y + 23f, w, 17f), line2, UI.TinyC);
    }
  }
}
