/*
 * Draws the World Editor tray: a grid of tool cards with icons and hover tips, then a settings
 * section whose rows depend on the chosen editor tool, then a closing row with undo and the tree
 * and rock size toggle. The tray's height is worked out first from a per-tool row count, so the
 * frame is drawn before its contents. After that, trayTop is moved up to the tray's top edge. Card
 * clicks go through SetTool and SelectEd. Chips and sliders write straight into Plugin config
 * values, and area actions are handed to EdSelOp, StartEdPaste and EdUndoLast.
 */
using System;

using UnityEngine;

namespace ValheimAnno
{
/// <summary>
/// world editor mode: terrain brushes, clear, forest, rocks, paint, line, select/copy/paste and more.
/// everything is free and instant, one shared undo.
/// </summary>
public partial class AnnoMode : MonoBehaviour
{
    #region ui

    /// <summary>
    /// Picks a card icon for an editor tool. Where a case chains lookups with ??, a null result
    /// from one lookup falls through to the next, ending in a common item. Any tool not listed,
    /// such as Line, gets the path or hoe icon from the default branch.
    /// </summary>
    static Sprite EdIcon(Ed e)
    {
        switch (e)
        {
            case Ed.Raise: return Icons.Piece("raise") ?? Icons.Item("Hoe");
            case Ed.Lower: return Icons.Item("PickaxeAntler") ?? Icons.Item("Hoe");
            case Ed.Smooth: return Icons.Item("Hoe");
            case Ed.Flatten: return Icons.Piece("mud_road") ?? Icons.Item("Hoe");
            case Ed.Roughen: return Icons.Item("Flint") ?? Icons.Item("Stone");
            case Ed.Terrace: return Icons.Piece("stone_stair") ?? Icons.Item("Stone");
            case Ed.Peak: return Icons.Item("Crystal") ?? Icons.Item("Stone");
            case Ed.Clear: return Icons.Item("AxeBronze") ?? Icons.Item("AxeStone") ?? Icons.Item("Wood");
            case Ed.Forest: return Icons.Item("BeechSeeds") ?? Icons.Item("PineCone") ?? Icons.Item("Wood");
            case Ed.Rocks: return Icons.Item("Stone");
            case Ed.Paint: return Icons.Item("Dandelion") ?? Icons.Item("Hoe");
            case Ed.Select: return Icons.Item("Hammer") ?? Icons.Item("Hoe");
            case Ed.Fence: return Icons.Piece("wood_fence") ?? Icons.Item("Wood");
            case Ed.Veg: return Icons.Item("Raspberry") ?? Icons.Item("BeechSeeds") ?? Icons.Item("Wood");
            case Ed.River: return Icons.Item("FishingRod") ?? Icons.Item("Fish1") ?? Icons.Item("Wood");
            case Ed.Piece: return Icons.Item("Hammer") ?? Icons.Piece("woodwall");
            case Ed.Lake: return Icons.Item("Fish2") ?? Icons.Item("FishingRod") ?? Icons.Item("Wood");
            case Ed.House: return Icons.Piece("wood_wall_roof_top") ?? Icons.Piece("woodwall") ?? Icons.Item("Hammer");
            case Ed.Road: return Icons.Piece("mud_road") ?? Icons.Piece("stone_floor_2x2") ?? Icons.Item("Stone");
            case Ed.Pick: return Icons.Item("Hammer") ?? Icons.Item("Hoe");
            case Ed.Biome: return Icons.Item("Thistle") ?? Icons.Item("Dandelion") ?? Icons.Item("Hoe");
            case Ed.Eyedrop: return Icons.Item("MeadHealthMinor") ?? Icons.Item("MeadTasty") ?? Icons.Item("Hammer");
            default: return Icons.Piece("path") ?? Icons.Item("Hoe");
        }
    }

    /// <summary>
    /// Returns the hover description for a tool card. The default branch covers any tool not
    /// listed, such as the two-point Line tool.
    /// </summary>
    static string EdTip(Ed e)
    {
        switch (e)
        {
            case Ed.Raise: return "Raise the ground.";
            case Ed.Lower: return "Lower the ground.";
            case Ed.Smooth: return "Even out bumps and sharp edges.";
            case Ed.Flatten: return "Level to the height where the stroke starts.";
            case Ed.Roughen: return "Natural bumps and dents. Amount sets how strong.";
            case Ed.Terrace: return "Snaps the ground to steps: stepped hills, rice terraces, castle mounds. Step height is adjustable.";
            case Ed.Peak: return "Grows sharp, rocky peaks. Hold longer for higher mountains.";
            case Ed.Clear: return "Instantly removes trees, stumps, bushes and rocks under the brush. Choose what goes below.";
            case Ed.Forest: return "Paints a forest. Choose the tree type and how dense.";
            case Ed.Rocks: return "Scatters rocks and boulders.";
            case Ed.Paint: return "Paints the ground: grass, dirt, paving or farmland.";
            case Ed.Fence: return "Click points along a line: fences, walls, stakes, torches or hedges follow it. Enter or a click on the last point places them, Backspace removes the last point.";
            case Ed.Piece: return "Build your own houses piece by piece – every piece from the hammer, free and instant. Pieces snap to each other like in Valheim. R turns, Alt+click removes a piece.";
            case Ed.Lake: return "Click around the shore of your lake: it digs a basin with a soft shore and fills it with real water – also high up in the mountains. Click the first point again or press Enter.";
            case Ed.House: return "Every blueprint house: pick one on the right, R turns it, click places it – finished and free. These are buildings for your map, not city buildings: nobody moves in.";
            case Ed.Road: return "All path types from the city builder, free in World Edit. With grid (G): click start and end. Without grid: paint freely.";
            case Ed.River: return "Click points along the river's way: it digs a bed with soft banks and fills it with real water – also high up in the hills, flowing downhill, steep parts become waterfalls. Enter places it.";
            case Ed.Veg: return "Your own vegetation mix: trees, bushes, plants and rocks with weights, density and size. Save it as a preset.";
            case Ed.Pick: return "Click a house or anything else to select it, Shift+click or drag a box for more. Then move it (M), turn it (R), copy it (Ctrl+D), delete it (Del) or look through its floors (arrow keys).";
            case Ed.Biome: return "Drag out an area and it becomes another biome: ground, weather, light, music and creatures. Trees and rocks can be swapped too.";
            case Ed.Eyedrop: return "Click anything to build more of exactly that: houses, build pieces, trees, rocks, bushes.";
            case Ed.Select: return "Drag out an area, then flatten it, raise it, turn it into a mountain, crater or lake, fill it with forest, clear it, copy and paste it ...";
            default: return "Click two points: a ramp between them, a wall, a canyon or a river.";
        }
    }

    void DrawEditorTray()
    {
        // Only the first mainN + subN enum values, cast from the loop index, get cards. So the
        // order of Ed and of EdNames decides which tools appear and in which slot.
        int mainN = 7; // cards in the first row
        int subN = 6;
        // Tray width fits the wider first row: 7 cards of 92 px plus 6 gaps of 8 px plus 44 px
        // margin gives 644 + 48 + 44 = 736 px.
        float tW = mainN * 92 + (mainN - 1) * 8 + 44;
        int rows = 3; // settings rows below the cards
        if (ed == Ed.Roughen || ed == Ed.Terrace || ed == Ed.Forest || ed == Ed.Clear) rows = 4;
        if (ed == Ed.Paint) rows = 2;
        // Select needs the most rows when an area is selected. With no selection it needs two rows
        // when a clipboard exists, for the paste chip, and one row otherwise.
        if (ed == Ed.Select) rows = edSelHas ? 6 : edClip != null ? 2 : 1;
        if (ed == Ed.Line) rows = 3;
        // Fixed 278 px for the heading and both card rows, then the settings rows, one more row
        // for undo and size, and 24 px padding. For example, rows = 4 gives 278 + 5 * RowH + 24.
        float tH = 278 + rows * RowH + RowH + 24;
        // Centred horizontally, with its bottom edge at the current trayTop.
        Rect tray = Reg(new Rect((UI.W - tW) / 2, trayTop - tH, tW, tH));
        UI.Frame(tray);
        UI.TextShadow(new Rect(tray.x, tray.y + 9, tray.width, 28), "World Editor", UI.HeadC);
        UI.Divider(tray.x + 30f, tray.y + 44, tray.width - 60);
        trayTop = tray.y;

        for (int i = 0; i < mainN + subN; i++)
        {
            Ed e = (Ed)i;
            // The first 7 indices fill row 0 and the rest fill row 1. For example, i = 9 gives row
            // 1, column 2.
            int row = i < mainN ? 0 : 1, col = i < mainN ? i : i - mainN;
            // The second row is indented by 50 px to centre it. Seven cards span 7 * 100 - 8 = 692
            // px, six span 592 px, and half the difference is 50.
            float rowX = tray.x + 22 + (row == 1 ? 50 : 0);
            // Cards are 92 × 98 px on a 100 px column stride, with rows 106 px apart.
            Rect cell = new Rect(rowX + col * 100, tray.y + 56f + row * 106, 92, 98);
            Name("ed:" + EdNames[i].ToLowerInvariant(), cell);
            // A card shows as active only while the editor tool is on and this card's mode is the
            // current one.
            bool on = tool == Tool.Editor && ed == e, hov = UI.Hover(cell);
            UI.Nine(cell, on ? UI.SlotOn : hov ? UI.SlotHi : UI.Slot);
            UI.Icon(new Rect(cell.x + (cell.width - 48) / 2, cell.y + 10, 48, 48), EdIcon(e));
            GUI.Label(new Rect(cell.x + 4, cell.y + 64f, cell.width - 8, 30f), EdNames[i],
                WrapC);
            if (hov)
                tip = "<b>" + EdNames[i] + "</b>\n" + EdTip(e) + "\n\n<color=#b3b0a3>Free and instant. Ctrl+Z undoes the last step.</color>";
            // Clicking the active card turns the editor off. Clicking any other card switches to
            // that mode.
            if (UI.Click(cell)) { if (on) SetTool(Tool.None); else SelectEd(e); }
        }

        // settings section below the cards
        float sx = tray.x + 30f, sy = tray.y + 56f + 196 + 8 + 14, sW = tray.width - 60;
        // Outside the editor tool only a hint row is shown. The undo row further down is still
        // drawn.
        if (tool != Tool.Editor)
        {
            UI.Text(new Rect(sx, sy, sW, RowH),
                "<color=#b3b0a3>Pick a tool above. Everything is free, instant and can be undone with Ctrl+Z.</color>", UI.Small);
            sy += RowH;
        }
        else if (EdTerrainBrush(ed) || ed == Ed.Clear || ed == Ed.Forest || ed == Ed.Rocks)
        {
            // The three Clear chips toggle independent booleans, so any combination of trees,
            // bushes and rocks can be selected.
            if (ed == Ed.Clear)
            {
                UI.Text(new Rect(sx, sy, 200, RowH), "Remove", UI.Small);
                Rect cA = new Rect(sx + 200, sy + 3, 110, 28), cB = new Rect(cA.xMax + 8, cA.y, 110, cA.height), cC = new Rect(cB.xMax + 8, cA.y, 110, cA.height);
                if (EdChip(cA, "Trees", Plugin.EdClearTrees.Value, "edclear:trees", "Trees, logs and stumps")) Plugin.EdClearTrees.Value = !Plugin.EdClearTrees.Value;
                if (EdChip(cB, "Bushes", Plugin.EdClearBushes.Value, "edclear:bushes", "Bushes, plants and berries")) Plugin.EdClearBushes.Value = !Plugin.EdClearBushes.Value;
                if (EdChip(cC, "Rocks", Plugin.EdClearRocks.Value, "edclear:rocks", "Rocks, boulders and ore rocks")) Plugin.EdClearRocks.Value = !Plugin.EdClearRocks.Value;
                sy += RowH;
            }
            if (ed == Ed.Forest)
            {
                UI.Text(new Rect(sx, sy, 160, RowH), "Trees", UI.Small);
                // The space right of the 160 px label is split into six chips, with 30 px reserved
                // for the gaps between them.
                float s = (sW - 160 - 30f) / 6;
                float tx = sx + 160;
                for (int i = 0; i < TreeTypes.Length; i++)
                {
                    Rect r = new Rect(tx + i * (s + 6), sy + 3, s, 28);
                    // Only the first tree type gets a tip, describing it as the trees that grow in
                    // this biome. Clicking a chip stores that type's name in the config.
                    if (EdChip(r, TreeTypes[i], Plugin.EdTree.Value == TreeTypes[i], "edtree:" + TreeTypes[i].ToLowerInvariant(), i == 0 ? "Trees that grow in this biome" : null)) Plugin.EdTree.Value = TreeTypes[i];
                }
                sy += RowH;
            }
            UI.Text(new Rect(sx, sy, 200, RowH), "Brush shape", UI.Small);
            Rect a = new Rect(sx + 200, sy + 3, 110, 28), b = new Rect(a.xMax + 8, sy + 3, 110, 28);
            // Round and Square are two views of one boolean, so exactly one chip is lit.
            if (EdChip(a, "Round", !Plugin.BrushSquare.Value, "edshape:round")) Plugin.BrushSquare.Value = false;
            if (EdChip(b, "Square", Plugin.BrushSquare.Value, "edshape:square", "Key: B")) Plugin.BrushSquare.Value = true;
            sy += RowH;

            // Slider returns the possibly dragged value. The config is only rewritten when it
            // moved by more than 0.01, and it is then rounded to whole metres, so 12.4 is stored
            // as 12.
            float s2 = Slider(sx, ref sy, sW, "Brush size", "brush_edsize", Plugin.BrushSize.Value, 2f, BrushMax, v => Mathf.RoundToInt(v) + " m",
                "Half the width of the brush. Keys: [ and ].");
            if (Mathf.Abs(s2 - Plugin.BrushSize.Value) > .01f) Plugin.BrushSize.Value = Mathf.Round(s2);
            if (EdTerrainBrush(ed))
            {
                float s1 = Slider(sx, ref sy, sW, "Strength", "brush_edstrength", Plugin.BrushStrength.Value, 0.1f, 4f, v => Mathf.RoundToInt(v * 100) + " %", "How fast the brush changes the ground.");
                // Strength is stored in steps of 0.05. For example, 1.27 × 20 = 25.4 rounds to 25,
                // which stores 1.25.
                if (Mathf.Abs(s1 - Plugin.BrushStrength.Value) > .001f) Plugin.BrushStrength.Value = Mathf.Round(s1 * 20) / 20;
            }
            else
            {
                // Non-terrain brushes (Clear, Forest, Rocks) show Density instead of Strength,
                // with the same 0.05 rounding.
                float s1 = Slider(sx, ref sy, sW, "Density", "brush_eddensity", Plugin.EdDensity.Value, 0.1f, 2f, v => Mathf.RoundToInt(v * 100) + " %", "How many trees or rocks per stroke and per area.");
                if (Mathf.Abs(s1 - Plugin.EdDensity.Value) > .001f) Plugin.EdDensity.Value = Mathf.Round(s1 * 20) / 20;
            }
            // Roughen and Terrace get one extra slider each, matching the four rows counted for
            // them above.
            if (ed == Ed.Roughen) EdAmountSlider(sx, ref sy, sW);
            if (ed == Ed.Terrace) EdStepSlider(sx, ref sy, sW);
        }
        else if (ed == Ed.Paint)
        {
            UI.Text(new Rect(sx, sy, 160, RowH), "Paint", UI.Small);
            // Four paint chips share the width right of the label, with 18 px taken by the three 6
            // px gaps.
            float pw = (sW - 160 - 18) / 4;
            float px = sx + 160;
            for (int i = 0; i < PaintTypes.Length; i++)
            {
                Rect r = new Rect(px + i * (pw + 6), sy + 3, pw, 28);
                if (EdChip(r, PaintTypes[i], Plugin.EdPaint.Value == PaintTypes[i], "edpaint:" + PaintTypes[i].ToLowerInvariant())) Plugin.EdPaint.Value = PaintTypes[i];
            }
            sy += RowH;
            float sp = Slider(sx, ref sy, sW, "Brush size", "brush_edsize", Plugin.BrushSize.Value, 2f, BrushMax, v => Mathf.RoundToInt(v) + " m", "Radius of the paint brush. Keys: [ and ].");
            if (Mathf.Abs(sp - Plugin.BrushSize.Value) > .01f) Plugin.BrushSize.Value = Mathf.Round(sp);
        }
        else if (ed == Ed.Line)
        {
            UI.Text(new Rect(sx, sy, 160, RowH), "Line", UI.Small);
            float lw = (sW - 160 - 18) / 4;
            float lx = sx + 160;
            // The tips are matched to LineModes by index, one for each of the four modes.
            string[] tips = new[] { "A smooth slope from the first to the second point – paths up cliffs", "A raised wall or ridge", "A deep cut through the ground", "Digs a channel below the water line – instant river or moat" };
            for (int i = 0; i < LineModes.Length; i++)
            {
                Rect r = new Rect(lx + i * (lw + 6), sy + 3, lw, 28);
                if (EdChip(r, LineModes[i], Plugin.EdLine.Value == LineModes[i], "edline:" + LineModes[i].ToLowerInvariant(), tips[i])) Plugin.EdLine.Value = LineModes[i];
            }
            sy += RowH;
            // BrushSize holds half the width, so the label doubles it: a stored 5 is shown as "10
            // m".
            float sl = Slider(sx, ref sy, sW, "Width", "brush_edsize", Plugin.BrushSize.Value, 2f, BrushMax, v => Mathf.RoundToInt(v*2) + " m", "Width of the line. Keys: [ and ].");
            if (Mathf.Abs(sl - Plugin.BrushSize.Value) > .01f) Plugin.BrushSize.Value = Mathf.Round(sl);
            // The Amount slider sets the height of a wall or the depth of a canyon for the line.
            EdAmountSlider(sx, ref sy, sW);
        }
        else if (ed == Ed.Select)
        {
            if (!edSelHas)
            {
                // The hint shows the largest area that can be dragged out, rounded to whole
                // metres.
                UI.Text(new Rect(sx, sy, sW, RowH), "<color=#b3b0a3>Drag out an area on the map (up to " + Mathf.RoundToInt(EdMaxSel) + " × " + Mathf.RoundToInt(EdMaxSel) + " m).</color>", UI.Small);
                sy += RowH;
                // The paste chip only appears when something has been copied. It stays lit and
                // changes its label while pasting is in progress.
                if (edClip != null)
                {
                    Rect r = new Rect(sx, sy + 3, 220, 28);
                    if (EdChip(r, edPasting ? "Pasting ... (R turns)" : "Paste copy  (Ctrl+V)", edPasting, "edop:paste", "Place the copied area. R turns it, right click stops.")) StartEdPaste();
                    sy += RowH;
                }
            }
            else
            {
                UI.Text(new Rect(sx, sy, sW, RowH), Mathf.RoundToInt(edSel.width) + " × " + Mathf.RoundToInt(edSel.height) + " m selected", UI.Small);
                sy += RowH;
                EdAmountSlider(sx, ref sy, sW);
                // A 3 × 6 action grid. When nothing has been copied the Paste slot is null and
                // skipped, so Undo keeps the last column.
                string[][] ops = new[]
                {
                    new[] { "Flatten", "Raise", "Lower", "Smooth", "Roughen", "Terrace" },
                    // terrace snaps the terrain to steps: stepped hills, rice terraces, castle mounds
                    new[] { "Mountain", "Hill", "Mesa", "Crater", "Lake", "Paint" },
                    new[] { "Clear", "Forest", "Rocks", "Copy", edClip != null ? "Paste" : null, "Undo" },
                };
                // The tips are laid out row by row to match ops and are looked up with r * 6 + c.
                // For example, Crater at row 1, column 3 uses index 9.
                string[] tipsOp = {
                    "Levels the area to its average height, with soft slopes around it.",
                    "Raises the area by Amount.", "Lowers the area by Amount.", "Smooths the whole area.", "Adds natural bumps (Amount).",
                    "Turns slopes into steps (step height from the Terrace brush).",
                    "Grows a rocky mountain (Amount = height).", "A round, soft hill (Amount = height).", "A flat-topped plateau with steep sides (Amount = height).",
                    "A crater with a rim (Amount = depth).", "Digs a lake below the water line.", "Paints the area with the paint from the Paint brush.",
                    "Removes trees, bushes and rocks (what is chosen at the Clear brush).", "Fills the area with forest (tree type and density from the Forest brush).",
                    "Scatters rocks.", "Copies the ground and everything growing on it.", "Places the copy: click on the map, R turns it.", "Undoes the last step.",
                };
                // Six columns share the width, less 40 px for the five 8 px gaps.
                float w = (sW - 40) / 6;
                for (int r = 0; r < ops.Length; r++)
                {
                    for (int c = 0; c < 6; c++)
                    {
                        string o = ops[r][c];
                        if (o == null) continue;
                        Rect b = new Rect(sx + c * (w + 8), sy + 3, w, 28);
                        // Action chips are never drawn as lit. Undo and Paste have their own
                        // handlers, and every other action is passed by name to EdSelOp.
                        if (EdChip(b, o, false, "edop:" + o.ToLowerInvariant(), "<b>" + o + "</b>\n" + tipsOp[r * 6 + c]))
                        {
                            if (o == "Undo") EdUndoLast();
                            else if (o == "Paste") StartEdPaste();
                            else EdSelOp(o);
                        }
                    }
                    sy += RowH;
                }
            }
        }

        // undo and tree size
        Rect uR = new Rect(sx, sy + 4, 200, 28);
        // The last entry in edUndo is the step that will be undone, and its What text becomes the
        // tip.
        if (EdChip(uR, "Undo  (Ctrl+Z)", false, "edop:undo2", edUndo.Count > 0 ? "Undo: " + edUndo[edUndo.Count - 1].What : "Nothing to undo")) EdUndoLast();
        // The counter text sits to the right of the undo chip and uses the width that the two size
        // chips do not take.
        UI.Text(new Rect(uR.xMax + 14, sy, sW - 640, RowH), "<color=#b3b0a3>" + (edUndo.Count > 0 ? edUndo.Count + " steps can be undone" : "Nothing to undo yet") + "</color>", UI.Small);
        // The Valheim size chip is right-aligned, and the city builder size chip sits 8 px to its
        // left.
        Rect real = new Rect(sx + sW - 190, sy + 4, 190, 28);
        Rect city = new Rect(real.x - 8 - 210, real.y, 210, real.height);
        // Both chips share one tooltip and show the two states of one boolean.
        if (EdChip(city, "City builder size", !Plugin.EdRealSize.Value, "ed:size_city", "<b>Tree and rock size while editing</b>\nValheim size: trees and rocks show their real size, so what you place looks exactly like that when you play your Viking.\nCity builder size: they stay small like in the city view.")) Plugin.EdRealSize.Value = false;
        if (EdChip(real, "Valheim size", Plugin.EdRealSize.Value, "ed:size_valheim", "<b>Tree and rock size while editing</b>\nValheim size: trees and rocks show their real size, so what you place looks exactly like that when you play your Viking.\nCity builder size: they stay small like in the city view.")) Plugin.EdRealSize.Value = true;
        // When the mouse button is released, a drag on one of this tray's sliders (keys starting
        // with "brush_ed") is ended, so the next drag starts fresh.
        if (Event.current.type == EventType.MouseUp && sliderDrag != null && sliderDrag.StartsWith("brush_ed")) sliderDrag = null;
    }
    /// <summary>
    /// The Amount slider is shared by Roughen, Line and the selection actions. It ranges from 1 m
    /// up to 100 m or TerrainLimit.Max, whichever is lower, and is stored in whole metres.
    /// </summary>
    void EdAmountSlider(float x, ref float y, float sw)
    {
        float amt = Slider(x, ref y, sw, "Amount", "brush_edamount", Plugin.EdAmount.Value, 1f, Mathf.Min(100f, TerrainLimit.Max), v => Mathf.RoundToInt(v) + " m",
            "Height or depth for Raise, Lower, Mountain, Hill, Mesa, Crater, Wall and Canyon.");
        if (Mathf.Abs(amt - Plugin.EdAmount.Value) > .01f) Plugin.EdAmount.Value = Mathf.Round(amt);
    }
    /// <summary>
    /// Step height for Terrace, from 1 m to 20 m in whole metres. The Terrace selection action also
    /// uses this value.
    /// </summary>
    void EdStepSlider(float x, ref float y, float sw)
    {
        float st = Slider(x, ref y, sw, "Step height", "brush_edstep", Plugin.EdStepH.Value, 1f, 20f, v => Mathf.RoundToInt(v) + " m", "Height of each terrace step.");
        if (Mathf.Abs(st - Plugin.EdStepH.Value) > .01f) Plugin.EdStepH.Value = Mathf.Round(st);
    }

    #endregion
}
}
