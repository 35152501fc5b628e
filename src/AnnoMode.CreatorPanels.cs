/*
 * Draws the Creator's panels each GUI pass: a history popup, the left tool list, the right
 * settings panel, the bottom row of choice cards, and the grips that resize the two side panels. A
 * click on a tool goes through CrPick, which selects an editor mode and, for line tools, resets
 * the line state and picks a matching line type. CrInspector then branches on the current mode
 * through CrOptions, whose rows (CrLabel, CrChips, CrSlider) each move a shared y cursor passed by
 * ref. A panel drag starts in CrGrip, which sets crResize; CrResizeEvents then applies each drag
 * to crLW or crRW and saves the width to the config on release. Settings are read from Plugin
 * config entries and written back to them as they change.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimAnno
{
    // The Creator's own layout:
    //   left panel   the tools, by category                                  (CrPaletteUi)
    //   right panel  what the chosen tool does, and its settings             (CrInspector)
    //   bottom row   fence, plant mix and rock choices                       (CrBrowser)
    // Both side panels can be dragged to any width and tucked away; the widths persist.
    public partial class AnnoMode
    {
        // ---- History ---------------------------------------------------------------------
        // The Changes popup opened from the top bar: every step still in this go, newest first,
        // and clicking one goes back to just before it (everything after it is undone too).
        void CrHistory()
        {
            // The popup height is one row per undo entry plus 52 px for the heading and padding;
            // Max(1, n) keeps one row of room when the list is empty, for the "Nothing yet" line.
            int n = edUndo.Count;
            float rh = SelRowH, w = 330, h = Mathf.Max(1, n) * rh + 52f;
            var panel = Reg(new Rect(528, 60, w, h));
            UI.Frame(panel);
            UI.Text(new Rect(panel.x + 16, panel.y + 8, w - 32, 26), "<color=#f5d07a>History</color>  <color=#b3b0a3>newest first, click to go back</color>", UI.Small);
            if (n == 0) { UI.Text(new Rect(panel.x + 16, panel.y + 38, w - 32, 26), "<color=#b3b0a3>Nothing yet</color>", UI.Small); return; }
            // step walks the undo list from its end while row counts up from the top, so the
            // newest entry is in the first row; the label shows step + 1, so the oldest entry
            // reads "1.".
            for (int step = n - 1, row = 0; step >= 0; step--, row++)
            {
                var r = new Rect(panel.x + 10, panel.y + 38 + row * rh, w - 20, rh - 2);
                bool hover = UI.Hover(r);
                if (hover) UI.Nine(r, UI.SlotHi);
                UI.Text(new Rect(r.x + 8, r.y, r.width - 16, r.height), (step + 1) + ".  " + edUndo[step].What, UI.Small);
                // n - step is how many entries a click removes: with 5 entries, the row for index
                // 2 undoes indices 2, 3 and 4, which is three steps.
                if (hover) tip = "Undo this step and everything after it (" + (n - step) + " step" + (n - step == 1 ? "" : "s") + ")";
                if (UI.Click(r))
                {
                    // Undoes from the newest entry backward until Count equals the clicked index,
                    // so the clicked step itself is undone too.
                    int keep = step;
                    while (edUndo.Count > keep) EdUndoLast();
                    // Closes the popup and returns at once, because edUndo has shrunk under the
                    // loop's indices.
                    crHist = false;
                    return;
                }
            }
        }

        // ---- Tools (left-hand list) -------------------------------------------------------
        void CrPaletteUi()
        {
            float w = CrLW;
            // A width of zero or less means the panel is tucked away: only the edge tab to bring
            // it back is drawn, and while crHideAll is set not even that.
            if (w <= 0)
            {
                if (!crHideAll && CrEdgeTab(new Rect(0, CrTopH + 10, 22, 64), "›", "cr:left_show", "Show the tools")) Plugin.CrLeftHidden.Value = false;
                return;
            }
            var panel = Reg(new Rect(0, CrTopH, w, UI.H - CrTopH));
            UI.Frame(panel);
            // Below 150 px the list goes to icons only; this is the same 150 that CrResizeEvents
            // snaps to.
            bool narrow = w < 150;
            // Returns straight after hiding, so the rest of the panel is not drawn on this pass.
            if (CrEdgeTab(new Rect(panel.xMax - 28, panel.y + 6, 22, 22), "‹", "cr:left_hide", "Hide the tools  (" + Plugin.CrPanelsKey.Value + " hides all panels)"))
            { Plugin.CrLeftHidden.Value = true; return; }
            float x = panel.x + (narrow ? 8 : 14), y = panel.y + 30, iw = panel.width - (narrow ? 16 : 28);
            // cat holds the previous tool's category and a header is drawn each time it changes,
            // so tools of one category must be next to each other in CrPalette or the header
            // repeats.
            string cat = null;
            var cur = CrActive();
            foreach (var t in CrPalette)
            {
                if (t.Cat != cat)
                {
                    cat = t.Cat;
                    if (narrow) { UI.Divider(x + 4, y + 5, iw - 8); y += 10; }
                    else { UI.Text(new Rect(x + 4, y, iw, 20), "<color=#f5d07a>" + cat.ToUpperInvariant() + "</color>", UI.Tiny); y += 20; }
                }
                var r = new Rect(x, y, iw, 33);
                bool on = cur == t, hover = UI.Hover(r);
                // The control name comes from the tool name in lower case with spaces as
                // underscores: a tool named "Big Brush" gets "cr:tool:big_brush".
                Name("cr:tool:" + t.Name.ToLowerInvariant().Replace(" ", "_"), r);
                UI.Nine(r, on ? UI.SlotOn : hover ? UI.SlotHi : UI.Slot);
                // A tool's own Ic, when set, takes the place of the icon of its mode E.
                var icon = EdIcon(t.Ic ?? t.E);
                if (narrow) UI.Icon(new Rect(r.x + (r.width - 25) / 2, r.y + 4, 25, 25), icon);
                else
                {
                    UI.Icon(new Rect(r.x + 6, r.y + 4, 25, 25), icon);
                    UI.Text(new Rect(r.x + 38, r.y, r.width - 42, r.height), t.Name, UI.Small);
                }
                // The tool's own Tip is used first; EdTip of its mode is the fallback.
                if (hover) tip = "<b>" + t.Name + "</b>\n" + (t.Tip ?? EdTip(t.E)) + "\n\n<color=#b3b0a3>Free and instant. Ctrl+Z undoes the last step.</color>";
                if (UI.Click(r)) CrPick(t);
                y += 36;
            }
            // The note only appears in the worded layout, and only when at least 60 px are left
            // below the last tool.
            if (!narrow && y + 60 < panel.yMax)
            {
                y += 6;
                UI.Text(new Rect(x + 4, y, iw, 56), "<color=#b3b0a3>Coming next: villages & places, erosion, mountain ranges.</color>", UI.TinyWrap);
            }
            // The panel edge can be dragged to make the panel wider or narrower.
            CrGrip(new Rect(panel.xMax - 5, panel.y, 10, panel.height), "L");
        }

        // A slim tab on a panel's edge that hides the panel or puts it back; returns true when pressed.
        bool CrEdgeTab(Rect r, string glyph, string name, string help)
        {
            Reg(r); Name(name, r);
            bool hover = UI.Hover(r);
            UI.Nine(r, hover ? UI.SlotHi : UI.Slot, 6);
            GUI.Label(r, glyph, UI.SmallC);
            if (hover) tip = help;
            return UI.Click(r);
        }

        // A narrow bar on the panel's own edge; dragging it sideways makes that panel wider or
        // narrower. Pulling the left panel very narrow leaves only the icons.
        void CrGrip(Rect r, string side)
        {
            Reg(r);
            // The grip line shows on hover and while this side is being dragged, brighter (alpha
            // 0.9 against 0.5) during the drag.
            if (UI.Hover(r) || crResize == side)
                UI.Tex(new Rect(r.center.x - 1.5f, r.y, 3, r.height), UI.White, new Color(UI.Gold.r, UI.Gold.g, UI.Gold.b, crResize == side ? 0.9f : 0.5f));
            // The tip is left out while any panel is being resized.
            if (UI.Hover(r) && crResize == null) tip = "Drag to make this panel wider or narrower" + (side == "L" ? " (very narrow: icons only)" : "");
            var ev = Event.current;
            // Only a left-button press inside the grip starts a drag. Using the event keeps other
            // controls from reacting to the same press; CrResizeEvents carries the drag from there
            // on.
            if (ev.type == EventType.MouseDown && ev.button == 0 && r.Contains(ev.mousePosition))
            { crResize = side; Features.Use("creator.panels"); ev.Use(); }
        }

        /// <summary>
        /// Carries out a panel drag started by CrGrip. It checks the event on every call, not only
        /// inside the grip, so the drag follows the mouse wherever it goes.
        /// </summary>
        void CrResizeEvents()
        {
            if (crResize == null) return;
            var ev = Event.current;
            if (ev.type == EventType.MouseDrag)
            {
                float x = ev.mousePosition.x;
                // The left width is simply the mouse x; the right width is the distance from the
                // mouse to the right edge, at least 300: on a 1920 px screen with the mouse at
                // 1500, it is 420.
                if (crResize == "L")
                {
                    float w = Mathf.Clamp(x, CrLeftMin, CrLeftMax);
                    // Snaps the left width so it never rests between icon-only and worded layouts:
                    // at or below CrLeftMin + 20 the drag is kept as is, from there up to 107 it
                    // drops to CrLeftMin (icons only), and from 107 up to 150 it jumps to 150, the
                    // width at which wording returns. With CrLeftMin of 64, a drag to 100 gives 64
                    // and a drag to 120 gives 150.
                    if (w < 150 && w > CrLeftMin + 20) w = w < 107 ? CrLeftMin : 150; // icons only, or wording
                    crLW = w;
                }
                else crRW = Mathf.Clamp(UI.W - x, 300f, CrRightMax);
                // The drag event is used up so that the controls underneath do not react to it as
                // well.
                ev.Use();
            }
            // rawType catches a MouseUp even after another control has used it, and a repaint with
            // the left button up ends a drag whose release never came through. Saving only here
            // keeps the config from being written on every drag step.
            if (ev.rawType == EventType.MouseUp || (!UnityEngine.Input.GetMouseButton(0) && ev.type == EventType.Repaint))
            {
                // Any side other than "L" is saved as the right width.
                if (crResize == "L") Plugin.CrLeftWidth.Value = crLW; else Plugin.CrRightWidth.Value = crRW;
                crResize = null;
            }
        }

        void CrKeys()
        {
            // Checked each time CrKeys runs, so losing permission drops the user out of the
            // Creator with a message.
            if (!CrAllowed) { CrLeave(); CrSay("On this world World Edit is for admins only"); return; }
            if (In.Pressed(Plugin.CrPanelsKey.Value))
            {
                // The key toggles all panels; a toast only appears when hiding, telling how to get
                // them back.
                crHideAll = !crHideAll;
                Features.Use("creator.panels");
                if (crHideAll) Toast("Panels hidden  ·  " + Plugin.CrPanelsKey.Value + " shows them again");
            }
        }

        void CrPick(CrTool t)
        {
            // Forms, Copy, the sculpt brushes and plants only choose a mode and return early, so
            // they never touch the line group or the line type.
            if (t.Group == "Forms") { CrSetForm(crForm); return; } // the panel shows the chosen shape
            // The old selection is dropped so a fresh area has to be dragged, and crSelFor records
            // that it is for copying.
            if (t.Group == "Copy") { SelectEd(Ed.Select); edSelHas = false; crSelFor = "Copy"; return; } // then drag a map area
            // Compares the array reference, so only a tool that holds the SculptEds array itself
            // matches.
            if (t.Eds == SculptEds) { SelectEd(crLastSculpt); return; } // back to the last brush used
            if (t.E == Ed.Veg) { SelectEd(crLastPlant); return; }
            SelectEd(t.E);
            if (t.Group == null) return;
            // Moving to another line group drops the current selection, the placed points and the
            // path preview; picking a tool of the same group keeps them.
            if (crLineGroup != t.Group)
            {
                crLineGroup = t.Group;
                CrDeselect(); crPts.Clear(); CrHidePath();
            }
            // CrLineTypeOf falls back to the first available type, which may belong to another
            // group. In that case the first available type of this tool's group is stored; if that
            // group has none, the config stays as it was.
            var line = CrLineTypeOf(Plugin.CrFence.Value);
            if (line == null || line.Group != t.Group)
            {
                var pick = CrLineTypes.FirstOrDefault(q => q.Group == t.Group && q.Available);
                if (pick != null) Plugin.CrFence.Value = pick.Name;
            }
            // A path width under 1.5 is raised to 3; wider widths are kept.
            if (t.Group == "Paths" && Plugin.CrFenceWidth.Value < 1.5f) Plugin.CrFenceWidth.Value = 3; // a road is wider than a fence
        }

        string CrToolName(Ed e)
        {
            // The active palette tool's name comes first; after that, a fence tool of the current
            // line group; then any palette tool with this mode; and last the plain mode name from
            // EdNames.
            var c = CrActive(); if (c != null) return c.Name;
            if (e == Ed.Fence)
            {
                // Several palette tools share Ed.Fence and differ only by Group, so crLineGroup
                // decides which name is shown.
                var ln = CrPalette.FirstOrDefault(t => t.E == Ed.Fence && t.Group == crLineGroup);
                if (ln != null) return ln.Name;
            }
            foreach (var t in CrPalette) if (t.E == e) return t.Name;
            return EdNames[(int)e];
        }

        // ---- Selected tool (right-hand panel) ---------------------------------------------
        void CrInspector()
        {
            float w = CrRW;
            if (w <= 0)
            {
                if (!crHideAll && CrEdgeTab(new Rect(UI.W - 22, CrTopH + 10, 22, 64), "‹", "cr:right_show", "Show the settings")) Plugin.CrRightHidden.Value = false;
                return;
            }
            var panel = Reg(new Rect(UI.W - w, CrTopH, w, UI.H - CrTopH));
            UI.Frame(panel);
            const float pad = 18;
            if (CrEdgeTab(new Rect(panel.xMax - 28, panel.y + 10, 22, 22), "›", "cr:right_hide", "Hide the settings  (" + Plugin.CrPanelsKey.Value + " hides all panels)"))
            { Plugin.CrRightHidden.Value = true; return; }
            // While the road tool is in use, the panel shows Road whatever ed holds.
            var shown = tool == Tool.Road ? Ed.Road : ed;
            UI.TextShadow(new Rect(panel.x + pad, panel.y + 10, panel.width - 2 * pad - 26, SelRowH), CrToolName(shown), UI.Head);
            var selTip = CrActive();
            UI.Text(new Rect(panel.x + pad, panel.y + 42, panel.width - 2 * pad, 64), selTip != null && selTip.Tip != null ? selTip.Tip : EdTip(shown), UI.TinyWrap);
            UI.Divider(panel.x + pad, panel.y + 110, panel.width - 2 * pad);
            var body = new Rect(panel.x + 6, panel.y + 118, panel.width - 12, panel.height - 124);
            float iw = body.width - 28;
            // The content height crInspH is the one measured on the previous repaint. It is kept
            // at least body.height - 2, so short content never scrolls.
            crInspScroll = GUI.BeginScrollView(body, crInspScroll, new Rect(0, 0, body.width - 18, Mathf.Max(crInspH, body.height - 2)));
            float y = 4;
            // An exception from the options is logged through Plugin.Quiet and the scroll view is
            // still closed below, so the begin and end calls stay paired.
            try
            {
                if (tool == Tool.Road) CrRoadOptions(12, ref y, iw); else CrOptions(12, ref y, iw);
            }
            catch (Exception e) { Plugin.Quiet(e, "Creator.Options"); }
            GUI.EndScrollView();
            // The height is taken only on repaint, when y reflects the full layout, and is used on
            // the next pass.
            if (UI.Repaint) crInspH = y + 20;
            // The right panel's grip sits on its left edge, 5 px to either side of it.
            CrGrip(new Rect(panel.x - 5, panel.y, 10, panel.height), "R"); // widen the settings panel too
        }

        void CrOptions(float x, ref float y, float w)
        {
            // CrOptionsMerged gets the first try; when it returns true the whole chain is skipped,
            // but the footer below is still drawn.
            if (CrOptionsMerged(x, ref y, w)) { }
            else if (ed == Ed.Clear)
            {
                CrLabel(x, ref y, w, "Remove");
                // Two chips per row with a 6 px gap: at w = 300 each chip is 147 px wide.
                var a = new Rect(x, y, (w - 6) / 2, SelRowH); var b = new Rect(a.xMax + 6, y, a.width, SelRowH);
                if (EdChip(a, "Trees", Plugin.EdClearTrees.Value, "crclear:trees", "Trees, logs and stumps")) Plugin.EdClearTrees.Value = !Plugin.EdClearTrees.Value;
                if (EdChip(b, "Bushes", Plugin.EdClearBushes.Value, "crclear:bushes", "Bushes, plants and berries")) Plugin.EdClearBushes.Value = !Plugin.EdClearBushes.Value;
                y += 36;
                var c = new Rect(x, y, a.width, SelRowH); var e = new Rect(c.xMax + 6, y, a.width, SelRowH);
                if (EdChip(c, "Rocks", Plugin.EdClearRocks.Value, "crclear:rocks", "Rocks, boulders and ore rocks")) Plugin.EdClearRocks.Value = !Plugin.EdClearRocks.Value;
                if (EdChip(e, "Items", Plugin.EdClearItems.Value, "crclear:items", "Things lying on the ground: wood, stone, drops")) Plugin.EdClearItems.Value = !Plugin.EdClearItems.Value;
                y += 36;
                var f = new Rect(x, y, w, SelRowH);
                if (EdChip(f, "Built pieces (fences, walls, houses from the Creator)", Plugin.EdClearPieces.Value, "crclear:pieces", "Erases single built pieces too – fence parts, wall parts, anything. City buildings stay; demolish those in the city view. Ctrl+Z brings everything back.")) Plugin.EdClearPieces.Value = !Plugin.EdClearPieces.Value;
                y += 38;
                // CrAreaChips gets the first try at the rest of the rows; the brush settings
                // appear only when it returns false.
                if (CrAreaChips(x, ref y, w)) { }
                else CrBrushBasics(x, ref y, w, false);
            }
            else if (ed == Ed.Forest)
            {
                CrLabel(x, ref y, w, "Trees");
                // IndexOf gives -1 when the stored tree isn't in TreeTypes, so no chip is
                // highlighted; a click still stores a valid name.
                int ti = CrChips(x, ref y, w, TreeTypes, Array.IndexOf(TreeTypes, Plugin.EdTree.Value), "crtree", null);
                if (ti >= 0) Plugin.EdTree.Value = TreeTypes[ti];
                CrBrushBasics(x, ref y, w, false);
            }
            else if (ed == Ed.Rocks) CrPresetOptions(x, ref y, w, 1); // a mix of rocks to choose from
            else if (ed == Ed.Paint)
            {
                CrLabel(x, ref y, w, "Paint");
                int pi = CrChips(x, ref y, w, PaintTypes, Array.IndexOf(PaintTypes, Plugin.EdPaint.Value), "crpaint", null, 2);
                if (pi >= 0) Plugin.EdPaint.Value = PaintTypes[pi];
                if (CrAreaChips(x, ref y, w)) { }
                else CrSizeSlider(x, ref y, w, "Brush size", "Radius of the paint brush. Keys: " + In.SizeKeys + ".");
            }
            else if (ed == Ed.Line)
            {
                CrLabel(x, ref y, w, "Line");
                var lineTips = new[] { "A smooth slope from the first to the second point – paths up cliffs", "A raised wall or ridge", "A deep cut through the ground", "A real river with flowing water, like WATER → River (that tool can do curves and more settings)" };
                int li = CrChips(x, ref y, w, LineModes, Array.IndexOf(LineModes, Plugin.EdLine.Value), "crline", lineTips, 2);
                if (li >= 0) Plugin.EdLine.Value = LineModes[li];
                CrSizeSlider(x, ref y, w, "Width", "Half the width of the line. Keys: " + In.SizeKeys + ".");
                CrAmount(x, ref y, w);
            }
            else if (ed == Ed.Select) CrSelectOptions(x, ref y, w);
            else if (ed == Ed.Fence) CrFenceOptions(x, ref y, w);
            else if (ed == Ed.Veg) CrPresetOptions(x, ref y, w, 0); // mixes of plants
            else if (ed == Ed.River) CrRiverOptions(x, ref y, w);
            else if (ed == Ed.Lake) CrLakeOptions(x, ref y, w);
            else if (ed == Ed.House) CrHouseOptions(x, ref y, w);
            else if (ed == Ed.Piece) CrPieceOptions(x, ref y, w);
            else if (ed == Ed.Pick) CrPickOptions(x, ref y, w);
            else if (ed == Ed.Eyedrop) CrEyedropOptions(x, ref y, w);
            else if (ed == Ed.Biome) CrBiomeOptions(x, ref y, w);
            else if (ed == Ed.Road) CrRoadOptions(x, ref y, w);
            else CrBrushBasics(x, ref y, w, true); // Flatten, Raise, Lower, Smooth, Roughen, Terrace
            // The footer follows every branch, the CrOptionsMerged one included.
            y += 6;
            UI.Text(new Rect(x, y, w, 40), "<color=#b3b0a3>Right click or Esc stops the current step. Ctrl+Z undoes it.</color>", UI.TinyWrap);
            y += 40;
        }

        // Shape and size for the painted tools; terrain tools also get a strength slider.
        void CrBrushBasics(float x, ref float y, float w, bool terrain)
        {
            CrLabel(x, ref y, w, "Brush shape");
            CrShapeChips(x, ref y, w);
            CrSizeSlider(x, ref y, w, "Brush size", "Half the width of the brush. Keys: " + In.SizeKeys + ".");
            if (terrain)
            {
                // Strength runs from 10 % to 400 %, shown as the value times 100.
                float v = CrSlider(x, ref y, w, "Strength", "brush_crstrength", Plugin.BrushStrength.Value, .1f, 4f, v => Mathf.RoundToInt(v * 100) + " %", "How fast the brush changes the ground.");
                // Only a real move (more than 0.001) is written, rounded to steps of 0.05: a drag
                // to 1.234 stores 1.25.
                if (Mathf.Abs(v - Plugin.BrushStrength.Value) > .001f) Plugin.BrushStrength.Value = Mathf.Round(v * 20) / 20;
                if (ed == Ed.Roughen) CrAmount(x, ref y, w); // the Roughen brush's strength in metres
                if (ed == Ed.Terrace)
                {
                    float h = CrSlider(x, ref y, w, "Step height", "brush_crstep", Plugin.EdStepH.Value, 1, 20, v => Mathf.RoundToInt(v) + " m", "Height of each terrace step.");
                    // Step height is kept in whole metres from 1 to 20.
                    if (Mathf.Abs(h - Plugin.EdStepH.Value) > .01f) Plugin.EdStepH.Value = Mathf.Round(h);
                }
            }
            else
            {
                float d = CrSlider(x, ref y, w, "Density", "brush_crdensity", Plugin.EdDensity.Value, 0.1f, 2f, v => Mathf.RoundToInt(v * 100) + " %", "How many objects per stroke and per area.");
                // Density is stored in steps of 0.05, from 10 % to 200 %.
                if (Mathf.Abs(d - Plugin.EdDensity.Value) > .001f) Plugin.EdDensity.Value = Mathf.Round(d * 20) / 20;
            }
        }

        void CrSizeSlider(float x, ref float y, float w, string label, string help)
        {
            // Brush size is stored in whole metres, from 2 up to BrushMax.
            float v = CrSlider(x, ref y, w, label, "brush_crsize", Plugin.BrushSize.Value, 2f, BrushMax, v => Mathf.RoundToInt(v) + " m", help);
            if (Mathf.Abs(v - Plugin.BrushSize.Value) > .01f) Plugin.BrushSize.Value = Mathf.Round(v);
        }

        void CrAmount(float x, ref float y, float w)
        {
            // The top of the range is the smaller of 100 and TerrainLimit.Max.
            float v = CrSlider(x, ref y, w, "Amount", "brush_cramount", Plugin.EdAmount.Value, 1, Mathf.Min(100, TerrainLimit.Max), v => Mathf.RoundToInt(v) + " m", "Height or depth for Raise, Lower, Mountain, Hill, Mesa, Crater, Wall and Canyon.");
            if (Mathf.Abs(v - Plugin.EdAmount.Value) > .01f) Plugin.EdAmount.Value = Mathf.Round(v);
        }

        void CrSelectOptions(float x, ref float y, float w)
        {
            // With no area chosen there is only the hint, plus the paste chip once something has
            // been copied.
            if (!edSelHas)
            {
                UI.Text(new Rect(x, y, w, 44), "Drag out an area on the map (up to " + Mathf.RoundToInt(EdMaxSel) + " × " + Mathf.RoundToInt(EdMaxSel) + " m).", UI.TinyWrap);
                y += 48;
                if (edClip != null)
                {
                    var r = new Rect(x, y, w, SelRowH);
                    if (EdChip(r, edPasting ? "Pasting ... (R turns)" : "Paste copy  (Ctrl+V)", edPasting, "crop:paste", "Place the copied area. R turns it, right click stops."))
                        StartEdPaste();
                    y += 38;
                }
                return;
            }
            UI.Text(new Rect(x, y, w, 26), Mathf.RoundToInt(edSel.width) + " × " + Mathf.RoundToInt(edSel.height) + " m selected", UI.Small); y += SelRowH;
            CrAmount(x, ref y, w);
            var ops = new[] { "Flatten", "Raise", "Lower", "Smooth", "Roughen", "Terrace", "Mountain", "Hill", "Mesa", "Crater", "Lake", "Paint", "Clear", "Forest", "Rocks", "Vegetation", "Copy", "Paste" };
            // Paste is left out while nothing is copied. The chips are passed -1 as the selected
            // index, so none is highlighted: each one is a one-off action, not a mode.
            if (edClip == null) ops = ops.Where(o => o != "Paste").ToArray();
            int oi = CrChips(x, ref y, w, ops, -1, "crop", null);
            if (oi >= 0)
            {
                string o = ops[oi];
                // Paste and Vegetation are handled here; every other choice goes by its name to
                // EdSelOp.
                if (o == "Paste") { StartEdPaste(); return; }
                if (o == "Vegetation") { CrVegFillSel(); return; }
                EdSelOp(o);
            }
        }

        void CrLabel(float x, ref float y, float w, string s)
        {
            UI.Text(new Rect(x, y, w, 24), "<color=#f5d07a>" + s + "</color>", UI.Small);
            y += 26;
        }

        // A row of equal-width chips; returns the index clicked, or -1.
        int CrChips(float x, ref float y, float w, string[] labels, int sel, string id, string[] help, int perRow = 3)
        {
            int hit = -1;
            // Chip width leaves a 6 px gap between columns: at w = 300 with 3 per row, each chip
            // is (300 - 12) / 3 = 96 px.
            float cw = (w - 6 * (perRow - 1)) / perRow;
            for (int i = 0; i < labels.Length; i++)
            {
                // Chips fill left to right and wrap; with 3 per row, index 4 lands in column 1 of
                // row 1.
                int col = i % perRow, row = i / perRow;
                var r = new Rect(x + col * (cw + 6), y + row * (SelRowH + 6), cw, SelRowH);
                // A help text is only attached when help holds an entry for that index.
                if (EdChip(r, labels[i], i == sel, id + ":" + labels[i].ToLowerInvariant().Replace(" ", "_"), help != null && i < help.Length ? help[i] : null)) hit = i;
            }
            // y moves down 36 px per started row plus 4: seven labels at 3 per row make 3 rows, so
            // 112 px.
            y += Mathf.Ceil((float)labels.Length / perRow) * 36 + 4;
            return hit;
        }

        // A slider is a label above a full-width bar with the knob at the value's position; the
        // whole width is the track, and a drag on it sets the value. Returns the new value.
        float CrSlider(float x, ref float y, float w, string label, string id, float value, float min, float max, Func<float, string> fmt, string help)
        {
            UI.Text(new Rect(x, y, w - 80, 24), label, UI.Small);
            UI.Text(new Rect(x + w - 80, y, 80, 24), fmt(value), UI.SmallR);
            y += 24;
            // The bar is inset 8 px on each side while the track spans the full width; InverseLerp
            // clamps, so a press in the margins sets min or max.
            var bar = new Rect(x + 8, y + 9, w - 16, 12);
            var track = new Rect(x, y, w, SelRowH);
            if (help != null && UI.Hover(track)) tip = "<b>" + label + "</b>\n" + help;
            var ev = Event.current;
            // A drag starts only with a left press inside the track when nothing covers it.
            // sliderDrag is shared by all sliders and keyed by id, so only one slider follows the
            // mouse at a time.
            if (ev.type == EventType.MouseDown && ev.button == 0 && track.Contains(ev.mousePosition) && !UI.Covered()) sliderDrag = id;
            if (sliderDrag == id && (ev.type == EventType.MouseDown || ev.type == EventType.MouseDrag))
            { value = Mathf.Lerp(min, max, Mathf.InverseLerp(bar.x, bar.xMax, ev.mousePosition.x)); ev.Use(); }
            // The drag ends only when a MouseUp reaches this slider.
            if (sliderDrag == id && ev.type == EventType.MouseUp) { sliderDrag = null; ev.Use(); }
            float t = Mathf.InverseLerp(min, max, value);
            UI.Bar(bar, t);
            // The 14 px knob is centred on the bar at fraction t.
            UI.PlateBox(new Rect(bar.x + bar.width * t - 7, bar.y - 5, 14, 22));
            y += RowH;
            return value;
        }

        // ---- Bottom row: fence, plant mix and rock cards -----------------------------------
        // Only shown for the Fence, Veg. and Rocks tools.
        void CrBrowser()
        {
            // The row is only drawn for Fence, Veg and Rocks.
            if (ed != Ed.Fence && ed != Ed.Veg && ed != Ed.Rocks) return;
            float leftW = CrLW, rightW = CrRW;
            // The row spans the gap between the two side panels, so its width follows their
            // current widths.
            var panel = Reg(new Rect(leftW, UI.H - CrBottomH, UI.W - leftW - rightW, CrBottomH));
            UI.Frame(panel);
            float x = panel.x + 16, y = panel.y + 10;
            UI.Text(new Rect(x, y, 400, 22), "<color=#f5d07a>" + (ed == Ed.Fence ? (crLineGroup == "Paths" ? "PATHS & ROADS" : crLineGroup == "Plants" ? "HEDGES & LIGHTS" : "FENCES & WALLS") : ed == Ed.Rocks ? "ROCKS" : "PLANT MIXES") + "</color>", UI.Tiny);
            y += 24;
            // Fences count at least 6 cards, so a group with only a few types doesn't stretch
            // them. Card width is clamped to 58–104 px: on a 1000 px row with 6 cards, (1000 - 32
            // - 30) / 6 ≈ 156, clamped to 104, and perRow = floor(974 / 110) = 8.
            int count = ed == Ed.Fence ? Mathf.Max(6, CrLineTypes.Count(t => t.Available && t.Group == crLineGroup)) : CrPresets(CrKind).Count;
            float cw = Mathf.Clamp((panel.width - 32 - 6 * (count - 1)) / Mathf.Max(1, count), 58f, 104f);
            int perRow = Mathf.Max(1, Mathf.FloorToInt((panel.width - 32 + 6) / (cw + 6)));
            if (ed == Ed.Fence)
            {
                // While a built line is selected, the cards follow its type's group, not
                // crLineGroup; an unknown type falls back to the first entry of CrLineTypes.
                string grp = crSel != null ? (CrLineTypeOf(crSel.Type) ?? CrLineTypes[0]).Group : crLineGroup;
                var types = CrLineTypes.Where(t => t.Available && t.Group == grp).ToList();
                // Cards past perRow are not drawn at all; the row does not scroll.
                for (int i = 0; i < types.Count && i < perRow; i++)
                {
                    var lt = types[i];
                    var r = new Rect(x + i * (cw + 6), y, cw, 84);
                    string cur = crSel != null ? crSel.Type : Plugin.CrFence.Value;
                    if (CrCard(r, lt.Name, CrLineIcon(lt), cur == lt.Name, "crfence:" + lt.Name.ToLowerInvariant().Replace(" ", "_"), lt.Tip))
                    {
                        // With a line selected, the card changes that line's type and marks it
                        // dirty only when the type actually differs; otherwise it sets the type
                        // used next.
                        if (crSel != null) { if (crSel.Type != lt.Name) { crSel.Type = lt.Name; crSelDirty = true; } }
                        else Plugin.CrFence.Value = lt.Name;
                    }
                }
            }
            else
            {
                // ed is Veg (kind 0, plant mixes) or Rocks (kind 1): the preset lists differ.
                int kind = CrKind;
                var presets = CrPresets(kind);
                var cfg = PresetCfg(kind);
                for (int i = 0; i < presets.Count && i < perRow; i++)
                {
                    var p = presets[i];
                    var r = new Rect(x + i * (cw + 6), y, cw, 84);
                    // The icon comes from the preset's first item; an empty preset passes an empty
                    // prefab name.
                    string first = p.Items.Count > 0 ? p.Items[0].Prefab : "";
                    if (CrCard(r, p.Name, CrVegIcon(first), cfg.Value == p.Name, "crveg:" + p.Name.ToLowerInvariant().Replace(" ", "_"), CrPresetTip(p)))
                        cfg.Value = p.Name;
                }
            }
        }

        // A choice card: icon over its name. On = this one is used next.
        bool CrCard(Rect r, string label, Sprite icon, bool on, string name, string help)
        {
            Name(name, r);
            bool hover = UI.Hover(r);
            UI.Nine(r, on ? UI.SlotOn : hover ? UI.SlotHi : UI.Slot);
            // The icon is optional; without one the card shows only its name.
            if (icon != null) UI.Icon(new Rect(r.x + (r.width - 40) / 2, r.y + 8, 40, 40), icon);
            GUI.Label(new Rect(r.x + 4, r.y + 50, r.width - 8, 32), label, WrapC);
            if (hover && help != null) tip = "<b>" + label + "</b>\n" + help;
            return UI.Click(r);
        }

        // The available line type with this name, else the first available one
        static CrLineType CrLineTypeOf(string name) =>
            CrLineTypes.FirstOrDefault(t => t.Name == name && t.Available) ?? CrLineTypes.FirstOrDefault(t => t.Available);
    }
}
