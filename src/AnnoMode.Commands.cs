/*
 * Runs the terrain editor from text commands, posts short notices, and keeps the world windows
 * apart. The map, research, site, player, town and building-info windows share flags. Each opener
 * clears the other flags, and DrawWorldWindows draws only the first open window in a fixed order.
 * RemoteMapZoom records a timed zoom and pan. TickMapZoom, called at the start of WorldHotkeys
 * each frame, moves the map along it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno
{
    public partial class AnnoMode
    {
        // ---------- Commands ----------
        public string RemoteEd(string[] a)
        {
            // a[1] is the subcommand and a[0] is not read. A missing or unknown subcommand falls
            // through to the usage string at the end.
            string op = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            // Parses with the invariant culture, so "1.5" reads the same in any locale. A missing
            // index gives 0, while malformed text throws from float.Parse.
            Func<int, float> num = (i) => a.Length > i ? float.Parse(a[i], System.Globalization.CultureInfo.InvariantCulture) : 0f;
            switch (op)
            {
                case "state": return "ed state tool=" + tool + " tab=" + (tab ?? "none") + " ed=" + ed;
                // The tool name is matched without regard to case, and an unknown name throws from
                // Enum.Parse.
                case "tool": SelectEd((Ed)Enum.Parse(typeof(Ed), a[2], true)); return "ed tool " + ed;
                // The two corners may come in any order: "sel 10 20 0 5" gives a rect from (0,5)
                // to (10,20).
                case "sel": SelectEd(Ed.Select); edSel = Rect.MinMaxRect(Mathf.Min(num(2), num(4)), Mathf.Min(num(3), num(5)), Mathf.Max(num(2), num(4)), Mathf.Max(num(3), num(5))); edSelHas = true; return "ed sel " + edSel;
                case "op":
                    return "ed op " + a[2] + ": " + EdSelOp(a[2]);
                case "amount": Plugin.EdAmount.Value = num(2); return "ed amount " + Plugin.EdAmount.Value;
                case "set":
                    // An unknown key changes nothing but is still echoed back.
                    if (a[2] == "tree") Plugin.EdTree.Value = a[3];
                    else if (a[2] == "paint") Plugin.EdPaint.Value = a[3];
                    else if (a[2] == "line") Plugin.EdLine.Value = a[3];
                    else if (a[2] == "density") Plugin.EdDensity.Value = num(3);
                    else if (a[2] == "step") Plugin.EdStepH.Value = num(3);
                    return "ed set " + a[2] + " " + a[3];
                case "brush":
                {
                    SelectEd((Ed)Enum.Parse(typeof(Ed), a[2], true));
                    var at = new Vector3(num(3), 0f, num(4));
                    float r = num(5); int steps = Mathf.Max(1, (int)num(6));
                    // The ground height at the brush centre is sampled once, before any step runs,
                    // so every step uses the same height.
                    EdBegin(EdNames[(int)ed]); edFlatH = Util.Ground(at);
                    // Every step hits the same point. A strength of 0 or none given falls back to
                    // 0.15.
                    for (int i = 0; i < steps; i++) EdBrushStep(at, r, num(7) > 0f ? num(7) : 0.15f);
                    // edCur is kept before EdCommit so its counts can still be reported. The ?.
                    // guards cover a null stroke.
                    var s = edCur; EdCommit();
                    return "ed brush " + ed + " h " + (s?.H.Count ?? 0) + " gone " + (s?.Gone.Count ?? 0) + " made " + (s?.Made.Count ?? 0) + " paint " + (s?.Paint.Count ?? 0);
                }
                case "line":
                {
                    var from = new Vector3(num(3), 0f, num(4)); var to = new Vector3(num(5), 0f, num(6)); var kind = a[2];
                    // The radius is the optional eighth argument; otherwise the brush size setting
                    // is used.
                    float r = a.Length > 7 ? num(7) : Plugin.BrushSize.Value;
                    return "ed line: " + EdLine(from, to, kind, r);
                }
                case "paste":
                    return "ed paste: " + EdPasteAt(new Vector3(num(2), 0f, num(3)), (int)num(4));
                case "round": Plugin.BrushSquare.Value = false; return "ed round";
                case "angle": Plugin.BrushSquare.Value = true; Plugin.BrushAngle.Value = EdSnapAngle(num(2)); return "ed angle " + EdAngle + " aligned " + EdAligned;
                case "undo":
                {
                    // Reports the stack size before and after, so an undo with nothing to undo
                    // shows equal numbers.
                    int before = edUndo.Count; EdUndoLast();
                    return "ed undo (" + before + " -> " + edUndo.Count + ")";
                }
                case "h": return "ed h " + Util.Ground(new Vector3(num(2), 0f, num(3))).ToString("F2");
                case "count":
                {
                    // census of what's standing now: trees, bushes, rocks, ground height
                    var at = new Vector3(num(2), 0f, num(3)); float r = num(4); int t = 0, b = 0, k = 0;
                    // A tree with several colliders would otherwise be counted once per collider.
                    var seen = new HashSet<GameObject>();
                    // The box is r wide on each side of the centre, reaches 90 m above and below
                    // the ground there, and checks every layer and trigger colliders too.
                    var cs = Physics.OverlapBox(new Vector3(at.x, Util.Ground(at), at.z), new Vector3(r, 90f, r), Quaternion.identity, ~0, QueryTriggerInteraction.Collide);
                    for (int i = 0; i < cs.Length; i++)
                    {
                        var g = Roads.Vegetation(cs[i]);
                        if (g == null || !seen.Add(g)) continue;
                        int kind = VegKind(g);
                        if (kind == 0) t++; else if (kind == 1) b++; else k++;
                    }
                    return "ed count trees " + t + " bushes " + b + " rocks " + k + " ground " + Util.Ground(at).ToString("F2");
                }
            }
            return "ed: tool|sel|op|amount|set|brush|line|paste|undo|count|h";
        }

        public static void Notify(string text, string label = null, Action act = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            // A repeated text replaces the older note, which moves it to the end with a fresh
            // timer.
            notes.RemoveAll(n => n.Text == text);
            // Notes with an action stay for 14 s, others for 8 s. Past six notes, the oldest are
            // dropped.
            notes.Add(new Note { Text = text, Until = Time.time + (act != null ? 14f : 8f), Label = label, Act = act });
            while (notes.Count > 6) notes.RemoveAt(0);
        }

        public static void LookAt(Vector3 p)
        {
            // The height is snapped to the ground under the point, and the map closes so the view
            // can move there.
            focusTarget = new Vector3(p.x, Util.Ground(p), p.z);
            if (Instance != null) Instance.mapOpen = false;
        }

        public static void OpenSite(int id)
        {
            // Static entry point that does nothing before an AnnoMode instance exists.
            if (Instance == null) return;
            Instance.siteOpen = id;
            Instance.playerOn = false;
            Instance.CloseTownWindows();
            Instance.siteTab = 0;
            Instance.mapOpen = false;
            Instance.researchOpen = false;
            Instance.attackPick.Clear();
            Instance.heroPick.Clear();
        }

        bool WorldWindowOpen => mapOpen || researchOpen || siteOpen != 0 || playerOn || townOn || binfoOn;

        public void RemoteMapZoom(float z, float secs, float cx, float cz)
        {
            // NaN x means no map centre has been set yet, so the centre starts at home.
            if (float.IsNaN(mapCenter.x)) { var home = AnnoWorld.Home; mapCenter = new Vector2(home.x, home.z); }
            // A NaN cx keeps the current centre, and cz is then ignored.
            centerMove = !float.IsNaN(cx);
            centerFrom = mapCenter;
            centerTo = centerMove ? new Vector2(cx, cz) : mapCenter;
            zoomFrom = mapZoom;
            // The zoom is clamped to 0.2 to 40; asking for 100 gives 40.
            zoomTo = Mathf.Clamp(z, 0.2f, 40f);
            zoomT0 = Time.time;
            zoomDur = Mathf.Max(0.01f, secs);
            // Zero or near-zero durations jump straight to the target. zoomDur set to -1 marks no
            // tween running.
            if (secs <= 0.01f) { mapZoom = zoomTo; mapCenter = centerTo; zoomDur = -1f; }
        }

        void TickMapZoom()
        {
            if (zoomDur <= 0f) return;
            float t = Mathf.Clamp01((Time.time - zoomT0) / zoomDur);
            // Smoothstep easing: t 0.25 gives 0.156, t 0.5 gives 0.5.
            float e = t * t * (3f - 2f * t);
            // Interpolates in log space so zoom changes by even ratios: from 1 to 4, halfway gives
            // 2, not 2.5.
            mapZoom = Mathf.Exp(Mathf.Lerp(Mathf.Log(zoomFrom), Mathf.Log(zoomTo), e));
            if (centerMove) mapCenter = Vector2.Lerp(centerFrom, centerTo, e);
            if (t >= 1f) zoomDur = -1f;
        }

        public void RemoteWorldUi(string what, int tab)
        {
            // Any value other than "map" or "research" closes both of these, including "tab".
            mapOpen = what == "map";
            researchOpen = what == "research";
            if (what == "close" || what == "map" || what == "research") { siteOpen = 0; playerOn = false; }
            if (what == "tab") { siteTab = tab; researchRow = tab; }
        }

        void WorldHotkeys()
        {
            TickMapZoom();
            // M toggles the map, and opening it closes every other world window.
            if (In.Pressed(Key.M)) { mapOpen = !mapOpen; if (mapOpen) { researchOpen = false; siteOpen = 0; playerOn = false; CloseTownWindows(); } }
            if (In.Pressed(Key.K)) { researchOpen = !researchOpen; if (researchOpen) { mapOpen = false; siteOpen = 0; playerOn = false; CloseTownWindows(); } }
            // Escape acts only while a world window is open, and it also cancels scout targeting.
            if (In.Pressed(Key.Escape) && WorldWindowOpen) { mapOpen = researchOpen = playerOn = false; CloseTownWindows(); siteOpen = 0; scoutTargeting = null; }
        }

        void DrawWorldWindows()
        {
            // The order sets which window wins when several flags are set; the map comes last.
            if (researchOpen) { DrawResearch(); return; }
            if (siteOpen != 0) { DrawSite(); return; }
            if (playerOn) { DrawPlayerTown(); return; }
            if (townOn) { DrawTown(); return; }
            if (binfoOn) { DrawMemberBuilding(); return; }
            if (mapOpen) { DrawWorldMap(); }
        }

        void DrawWorldButtons(Rect mapFrame)
        {
            // Both buttons sit one selection row above the map frame, at offsets 90 and 168.
            var mb = Reg(new Rect(mapFrame.x + 90, mapFrame.y - SelRowH, 74, 24));
            Name("btn:map", mb);
            // Clicking closes the other windows even when it toggles the map shut.
            if (UI.Button(mb, "Map", false, true)) { mapOpen = !mapOpen; researchOpen = false; siteOpen = 0; playerOn = false; CloseTownWindows(); }
            if (UI.Hover(mb)) tip = "<b>World map</b>   <color=#b3b0a3>(M)</color>\nExplored land, other settlements, scouts and armies.";
            var kr = Reg(new Rect(mapFrame.x + 168, mapFrame.y - SelRowH, 70, 24));
            Name("btn:research", kr);
            if (UI.Button(kr, "Research", false, true)) { researchOpen = !researchOpen; mapOpen = false; siteOpen = 0; playerOn = false; CloseTownWindows(); }
            if (UI.Hover(kr)) tip = "<b>Research</b>   <color=#b3b0a3>(K)</color>\nSpend knowledge on new techniques.";
        }

        // Knowledge and the forge strip, side by side at the top of the main panel.
        float KnowledgeChunk(float x, float y)
        {
            // Falls back to the Ruby icon when Thunderstone has none.
            UI.Icon(new Rect(x, y, RowH, RowH), Icons.Item("Thunderstone") ?? Icons.Item("Ruby"), 1f);
            UI.Text(new Rect(x + 42, y - 3, 110, 22), UI.Fmt(Mathf.FloorToInt(Tech.Knowledge)), UI.Num);
            // The rate shows green only while it is above zero.
            UI.Text(new Rect(x + 42, y + 18, 110, 16),
                    $"<color={(Tech.PerMinute > 0f ? "#9ee377" : "#b3b0a3")}>+{Tech.PerMinute:0.#} per minute</color>",
                    UI.Tiny);
            // The hover and click area is 150 wide and covers the icon and both lines of text.
            var kr = new Rect(x, y, 150, RowH);
            if (UI.Hover(kr)) tip = "<b>Knowledge</b>\nSpent on research (K). Comes from Skald's Fires (more with homes nearby), discoveries by scouts, trade and agreements.";
            if (UI.Click(kr)) { researchOpen = !researchOpen; mapOpen = false; siteOpen = 0; }
            // Returns the x for the next strip, leaving a 10 px gap.
            return x + 160;
        }
    }
}
