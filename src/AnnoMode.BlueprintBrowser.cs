/*
 * Draws markers on world points, runs the creator's biome-painting tool and renders the blueprint
 * browser window. Biome painting is a per-frame drag in UpdateCrBiome: releasing the mouse calls
 * CrApplyBiome, which snaps both corners to BiomePaint cells and writes a new paint key inside an
 * EdBegin/EdCommit edit, so undo can reverse it. It can also clear the area's plants and rocks and
 * replant them. DrawBpBrowser draws the frame and tabs, hands the body to one drawer per tab, then
 * writes a status line. The browser's state (BpbTab, bpbSearch, bpbSource, bpbSize, bpbSort,
 * bpbScroll) persists across frames, and the scroll resets whenever a filter changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UI = ValheimAnno.UI;

namespace ValheimAnno;

public partial class AnnoMode : MonoBehaviour
{
  /// <summary>
  /// Puts a one-row square "!" badge just above and left of the projected point, and sets tip to
  /// the problem while the mouse is over it; nothing is drawn when ToScreen fails.
  /// </summary>
  void WorldBadge(Camera cam, Vector3 world, string problem)
  {
    if (!ToScreen(cam, world, out var gp)) return;
    var br = new Rect(gp.x - 15f, gp.y - SelRowH, SelRowH, SelRowH);
    if (UI.Repaint) GUI.DrawTexture(br, UI.Badge);
    UI.Text(br, "<b>!</b>", UI.TxtC);
    if (UI.Hover(br)) tip = $"<color=#ff7a62>{problem}</color>";
  }
  /// <summary>
  /// Draws a 160×40 plate centred horizontally above the projected point, with the name on top and
  /// a bar filled to f below it.
  /// </summary>
  void WorldProgress(Camera cam, Vector3 world, string name, float f)
  {
    if (!ToScreen(cam, world, out var gp)) return;
    var pr = new Rect(gp.x - 80f, gp.y - 40f, 160f, 40f);
    UI.PlateBox(pr);
    UI.Text(new Rect(pr.x, pr.y + 3f, pr.width, 18f), $"<size=12>{name}</size>", UI.SmallC);
    UI.Bar(new Rect(pr.x + 10f, pr.y + 24f, pr.width - 20f, 10f), f, null);
  }

  /// <summary>
  /// CrBiomes and CrBiomeNames are parallel arrays; a biome missing from CrBiomes falls back to its
  /// enum name.
  /// </summary>
  static string CrBiomeName(Heightmap.Biome b) { int i = System.Array.IndexOf(CrBiomes, b); return i < 0 ? b.ToString() : CrBiomeNames[i]; }
  /// <summary>
  /// Runs each frame in one of two states set by crBiomeDrag: idle shows a one-cell preview and
  /// starts a drag on a left press over ground, and dragging previews from the anchor to the cursor
  /// until release or cancel.
  /// </summary>
  void UpdateCrBiome()
  {
    HideRing();
    // The cursor must hit ground and must not be over UI; a release while this is false ends the
    // drag without painting.
    bool ok = MouseGround(out var p) && !MouseOverUI();
    if (!crBiomeDrag)
    {
      hoverText = $"Biome  ·  {CrBiomeName(crBiome)}  ·  drag out an area" + (ok ? $"  ·  here: {CrBiomeName(Heightmap.FindBiome(p))}" : "");
      if (ok) DrawCrBiomeRect(p, p);
      if (In.LeftDown && ok) { crBiomeDrag = true; crBiomeA = p; }
      return;
    }
    if (ok) DrawCrBiomeRect(crBiomeA, p);
    var wh = CrBiomeCells(crBiomeA, p);
    hoverText = $"Biome  ·  {CrBiomeName(crBiome)}  ·  {Mathf.RoundToInt(wh.x * BiomePaint.Cell)} × {Mathf.RoundToInt(wh.y * BiomePaint.Cell)} m  ·  let go to apply  ·  right click cancels";
    // Cancelling returns before the release check, so nothing is applied.
    if (In.RightDown || In.Pressed(Key.Escape)) { crBiomeDrag = false; HideEdLine(); return; }
    if (!In.LeftHeld)
    {
      crBiomeDrag = false;
      HideEdLine();
      // The returned message is shown as is, including the too-big refusal.
      if (ok) Toast(CrApplyBiome(crBiomeA, p, crBiome, crBiomeVeg));
    }
  }
  /// <summary>
  /// Sorts the corners so the drag direction does not matter, and counts cells inclusively: CellOf
  /// values 2 and 4 give 3 cells.
  /// </summary>
  static Vector2 CrBiomeCells(Vector3 a, Vector3 b)
  {
    int ax = BiomePaint.CellOf(Mathf.Min(a.x, b.x)), bx = BiomePaint.CellOf(Mathf.Max(a.x, b.x));
    int az = BiomePaint.CellOf(Mathf.Min(a.z, b.z)), bz = BiomePaint.CellOf(Mathf.Max(a.z, b.z));
    return new Vector2(bx - ax + 1, bz - az + 1);
  }
  /// <summary>
  /// The outline snaps outward to whole cell borders, because the far edge uses the next cell's
  /// start (+1). Each side adds 16 points without its end corner, because the next side starts
  /// there, so the loop holds 64 points.
  /// </summary>
  void DrawCrBiomeRect(Vector3 a, Vector3 b)
  {
    float c = BiomePaint.Cell;
    float x0 = BiomePaint.CellOf(Mathf.Min(a.x, b.x)) * c, x1 = (BiomePaint.CellOf(Mathf.Max(a.x, b.x)) + 1) * c;
    float z0 = BiomePaint.CellOf(Mathf.Min(a.z, b.z)) * c, z1 = (BiomePaint.CellOf(Mathf.Max(a.z, b.z)) + 1) * c;
    var pts = new List<Vector3>();
    int segs = 16;
    for (int i = 0; i < segs; i++) pts.Add(new Vector3(Mathf.Lerp(x0, x1, i / (float)segs), 0f, z0));
    for (int i = 0; i < segs; i++) pts.Add(new Vector3(x1, 0f, Mathf.Lerp(z0, z1, i / (float)segs)));
    for (int i = 0; i < segs; i++) pts.Add(new Vector3(Mathf.Lerp(x1, x0, i / (float)segs), 0f, z1));
    for (int i = 0; i < segs; i++) pts.Add(new Vector3(x0, 0f, Mathf.Lerp(z1, z0, i / (float)segs)));
    DrawEdPoly(pts, new Color(0.6f, 1f, 0.6f, 1f), 0.5f);
  }
  /// <summary>
  /// Paints the cell rectangle spanned by a and b and returns the text to show the player.
  /// </summary>
  public string CrApplyBiome(Vector3 a, Vector3 b, Heightmap.Biome biome, bool veg)
  {
    int x0 = BiomePaint.CellOf(Mathf.Min(a.x, b.x)), x1 = BiomePaint.CellOf(Mathf.Max(a.x, b.x));
    int z0 = BiomePaint.CellOf(Mathf.Min(a.z, b.z)), z1 = BiomePaint.CellOf(Mathf.Max(a.z, b.z));
    // The 400-cell cap is checked before EdBegin, so a refused area opens no edit.
    if ((x1 - x0 + 1) * (z1 - z0 + 1) > 20 * 20) return "That area is too big (max 1280 × 1280 m at once)";
    EdBegin("Biome " + CrBiomeName(biome));
    // Paint rectangles that lie wholly inside the new one are collected for removal. Ones that
    // only partly overlap are kept.
    var over = BiomePaint.All().Where(q => q.X0 >= x0 && q.X1 <= x1 && q.Z0 >= z0 && q.Z1 <= z1).Select(q => q.Key).ToList();
    // The new key takes the sequence number one past BiomePaint.Seq.
    var key = BiomePaint.MakeKey(BiomePaint.Seq + 1, biome, x0, z0, x1, z1);
    BiomePaint.SetKeys(new[] { key }, over);
    // Recording both the added key and the deleted keys on the current edit is what lets Ctrl+Z
    // reverse the paint.
    edCur.GKAdd.Add(key);
    edCur.GKDel.AddRange(over);
    string vegNote = "";
    if (veg)
    {
      float c = BiomePaint.Cell;
      // The bounds run from x0*c to (x1+1)*c. With a cell size of 10, cells 2..4 span 20..50,
      // which gives a centre of 35 and a half-width of 15.
      var center = new Vector3((x0 + x1 + 1) * c / 2f, 0f, (z0 + z1 + 1) * c / 2f);
      float hx = (x1 - x0 + 1) * c / 2f, hz = (z1 - z0 + 1) * c / 2f;
      // The radius is the larger half-extent, so the circle covers the whole rectangle, and the
      // inside test then trims the work back to the rectangle.
      float radius = Mathf.Max(hx, hz);
      Func<Vector3, bool> inside = q => Mathf.Abs(q.x - center.x) <= hx && Mathf.Abs(q.z - center.z) <= hz;
      // Clears at most 6000 plants and rocks.
      int removed = EdClear(center, radius, inside, true, 6000);
      float m2 = hx * hz * 4;
      // m2 is the full area. Trees are planted at one per 45 m² (10 to 6000) and rocks at one per
      // 900 m² (2 to 600), so 128×128 m = 16384 m² gives 364 trees and 18 rocks.
      int trees = EdPlant(center, radius, inside, false, Mathf.Clamp(Mathf.RoundToInt(m2 / 45f), 10, 6000), null);
      int rocks = EdPlant(center, radius, inside, true, Mathf.Clamp(Mathf.RoundToInt(m2 / 900f), 2, 600), null);
      vegNote = $"  ·  {removed} plants and rocks swapped for {trees + rocks}";
    }
    EdCommit();
    Features.Use("creator.biome");
    // Biome value 0 is the entry that restores the world's own biome, so it gets its own message.
    return ((int)biome == 0 ? "Original biome back" : CrBiomeName(biome)) + vegNote + "  ·  Ctrl+Z undoes it";
  }
  /// <summary>
  /// Lays out the biome chips, the vegetation toggle and a help text, advancing y by fixed amounts.
  /// crBiome changes only when CrChips returns a picked index. The nine tooltips follow the order
  /// of CrBiomeNames.
  /// </summary>
  void CrBiomeOptions(float x, ref float y, float w)
  {
    CrLabel(x, ref y, w, "Biome");
    int bi = CrChips(x, ref y, w, CrBiomeNames, Array.IndexOf(CrBiomes, crBiome), "crbiome", new[] { "Green meadows", "Dark forest", "Swamp", "Snowy mountain", "Plains", "Mistlands", "Ashlands", "Deep North", "Takes the painted biome away again, the world's own comes back" }, 2);
    if (bi >= 0) crBiome = CrBiomes[bi];
    y += 4f;
    var vr = new Rect(x, y, w, SelRowH);
    if (EdChip(vr, "Swap trees & rocks", crBiomeVeg, "crbiome:veg", "Removes trees, bushes and rocks in the area and plants the ones of the new biome."))
      crBiomeVeg = !crBiomeVeg;
    y += 38f;
    UI.Text(new Rect(x, y, w, 96f), "<color=#b3b0a3>Drag out an area: ground, weather, light, music and creatures change to the new biome. The height of the ground stays. Works in steps of 64 m, edges blend softly.</color>", UI.TinyWrap);
    y += 98f;
  }

  /// <summary>
  /// Opens the browser, optionally switches tab and resets the scroll. The Thunderstore tab asks
  /// for packs on every open, while valheimians.com loads page 1 only while its list is empty.
  /// </summary>
  public void BpbShow(string tab = null)
  {
    BpbOpen = true;
    if (tab != null) BpbTab = tab;
    bpbScroll = Vector2.zero;
    if (BpbTab == "ts") BpOnline.LoadPacks(false);
    if (BpbTab == "vh" && BpOnline.VhList.Count == 0) BpOnline.VhLoad(1);
  }
  /// <summary>
  /// Lets outside code drive the browser with name/value pairs. A scroll value that fails to parse
  /// becomes 0, and the source "all" clears the filter. Unknown names are ignored.
  /// </summary>
  public void BpbRemote(string what, string v)
  {
    if (what == "search") { bpbSearch = v; bpbScroll = Vector2.zero; }
    else if (what == "scroll") { float s = 0f; float.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out s); bpbScroll = new Vector2(0f, s); }
    else if (what == "source") { bpbSource = v == "all" ? null : v; bpbScroll = Vector2.zero; }
  }

  /// <summary>
  /// The thumbnail fills the card except for 48 px at the bottom, which hold the name (gold when
  /// selected) and the subtitle. Returns true when the card is clicked.
  /// </summary>
  bool BpCard(Rect r, ImportedBP ib, bool sel, string sub)
  {
    bool hover = UI.Hover(r);
    UI.Nine(r, sel ? UI.SlotOn : hover ? UI.SlotHi : UI.Slot, 9);
    var ir = new Rect(r.x + 5f, r.y + 5f, r.width - 10f, r.height - 48f);
    // Shows "no preview" once thumbnail making has failed, and "..." while it is still pending.
    DrawThumb(ir, BpThumbs.Get(ib), BpThumbs.Failed(ib) ? "no preview" : "...");
    UI.Text(new Rect(r.x + 8f, ir.yMax + 2f, r.width - 14f, 20f), (sel ? "<color=#f5d07a>" : "") + ib.Name + (sel ? "</color>" : ""), UI.Small);
    UI.Text(new Rect(r.x + 8f, ir.yMax + 21f, r.width - 14f, 18f), $"<color=#b3b0a3>{sub}</color>", UI.Tiny);
    return UI.Click(r);
  }

  //the thumbnail, or a dark fill with grey text when there is none
  static void DrawThumb(Rect ir, Texture2D t, string empty)
  {
    if (!UI.Repaint) return;
    if (t != null) { GUI.DrawTexture(ir, t, ScaleMode.ScaleAndCrop); return; }
    var c = GUI.color; GUI.color = DarkFill; GUI.DrawTexture(ir, Texture2D.whiteTexture); GUI.color = c;
    if (empty != null) GUI.Label(ir, $"<color=#b3b0a3>{empty}</color>", UI.SmallC);
  }
  bool BpTab(Rect r, string label, bool on)
  {
    bool hover = UI.Hover(r);
    UI.Nine(r, on ? UI.SlotOn : hover ? UI.SlotHi : UI.Slot, 9);
    UI.Text(r, (on ? "<color=#f5d07a>" : "") + label + (on ? "</color>" : ""), UI.SmallC);
    return UI.Click(r);
  }

  //picks a downloaded blueprint for Place or Blueprint creator
  void PickBlueprint(ImportedBP ib)
  {
    // In creator mode the House editor is selected first so CrSelectBp has a target. Otherwise a
    // BDef wraps the import for placing. The browser closes either way.
    if (Creator) { if (ed != Ed.House) SelectEd(Ed.House); CrSelectBp(ib); }
    else Select(new BDef { Type = BType.None, Name = ib.Name, Import = ib, Desc = "Blueprint", Category = "Blueprints" });
    BpbOpen = false;
  }
  void DrawBpBrowser()
  {
    // Cleared every frame; DrawBpMine sets it again only while the search field holds focus.
    bpbTyping = false;
    if (!BpbOpen) return;
    // The window is capped at 1180×780, keeps at least 30/40 px margins on smaller screens, and is
    // centred.
    float w = Mathf.Min(1180f, UI.W - 60);
    float h = Mathf.Min(780f, UI.H - 80);
    var raw = Reg(new Rect((UI.W - w) / 2f, (UI.H - h) / 2f, w, h));
    UI.Frame(raw);
    UI.TextShadow(new Rect(raw.x + 24f, raw.y + 12f, 180f, 32f), "Blueprints", UI.Title);
    // Escape closes the window as well, and the return skips drawing the rest of this frame.
    if (UI.CloseButton(new Rect(raw.xMax - 46f, raw.y + 14f, SelRowH, SelRowH)) || In.Pressed(Key.Escape)) { BpbOpen = false; return; }
    float tabsX = raw.x + 230f;
    float tabsY = raw.y + 16f;
    if (BpTab(new Rect(tabsX, tabsY, 190f, SelRowH), "Your blueprints (" + Imports.Unique.Count + ")", BpbTab == "mine")) { BpbTab = "mine"; bpbScroll = Vector2.zero; }
    // The online tabs go through BpbShow so their loading starts. "mine" only needs a tab switch
    // and a scroll reset.
    if (BpTab(new Rect(tabsX + 196f, tabsY, 150f, SelRowH), "Thunderstore", BpbTab == "ts")) BpbShow("ts");
    if (BpTab(new Rect(tabsX + 352f, tabsY, 170f, SelRowH), "valheimians.com", BpbTab == "vh")) BpbShow("vh");
    UI.Divider(raw.x + 30f, raw.y + 58f, w - 60);
    var body = new Rect(raw.x + 24f, raw.y + 70f, w - 48f, h - 70f - 40f);
    if (BpbTab == "mine") DrawBpMine(body);
    else if (BpbTab == "ts") DrawBpThunderstore(body);
    else DrawBpValheimians(body);
    string status = BpOnline.Status;
    if (BpOnline.Watching)
    {
      // Seconds left become m:ss, so 125 shows as 2:05. Stop ends the watch by setting WatchUntil
      // to 0.
      int left = Mathf.CeilToInt(BpOnline.WatchUntil - Time.unscaledTime);
      status = (string.IsNullOrEmpty(status) ? "" : status + "   ") + $"<color=#9ee377>Watching your Downloads folder ({left / 60}:{left % 60:00})</color>";
      if (UI.Button(new Rect(raw.xMax - 124f, raw.yMax - 38f, 96f, 26f), "Stop", false, true)) BpOnline.WatchUntil = 0f;
    }
    // A separator is added only when there is already status text.
    if (BpThumbs.Pending > 0) status += (string.IsNullOrEmpty(status) ? "" : "   ") + "<color=#b3b0a3>Making previews...</color>";
    UI.Text(new Rect(raw.x + 30f, raw.yMax - 38f, w - 170f, 26f), status, UI.Tiny);
  }
  void DrawBpMine(Rect body)
  {
    GUI.SetNextControlName("bpb_search");
    var sr = new Rect(body.x, body.y, 260f, 28f);
    // The search field is limited to 40 characters.
    bpbSearch = GUI.TextField(sr, bpbSearch ?? "", 40, UI.Field);
    if (GUI.GetNameOfFocusedControl() == "bpb_search") bpbTyping = true;
    // The placeholder shows only while the field is empty and unfocused.
    if (string.IsNullOrEmpty(bpbSearch) && GUI.GetNameOfFocusedControl() != "bpb_search")
      UI.Text(new Rect(sr.x + 10f, sr.y, sr.width, sr.height), "<color=#b3b0a3>Search...</color>", UI.Small);
    // A click outside the search box drops its focus.
    if (Event.current.type == EventType.MouseDown
        && !sr.Contains(Event.current.mousePosition)
        && GUI.GetNameOfFocusedControl() == "bpb_search")
      GUIUtility.keyboardControl = 0;
    // A null Source counts as "Your files". The order is Built-in, then Your files, then the rest
    // alphabetically.
    var sources = Imports.Unique.Select(b => b.Source ?? "Your files").Distinct().OrderBy(s => s == "Built-in" ? 0 : s == "Your files" ? 1 : 2).ThenBy(s => s).ToList();
    float cx = sr.xMax + 14f;
    if (BpTab(new Rect(cx, body.y, 70f, 28f), "All", bpbSource == null)) { bpbSource = null; bpbScroll = Vector2.zero; }
    cx += 76f;
    foreach (var s in sources)
    {
      // Tab labels drop the "OverDrive-" prefix and are capped at 220 px. Tabs stop once the next
      // one would reach into the 150 px kept for Open folder. Clicking the active source turns the
      // filter back to All.
      var short_= s.Replace("OverDrive-", "");
      float bw = Mathf.Min(220f, UI.Small.CalcSize(new GUIContent(short_)).x + 26f);
      if (cx + bw > body.xMax - 150f) break;
      if (BpTab(new Rect(cx, body.y, bw, 28f), short_, bpbSource == s)) { bpbSource = bpbSource == s ? null : s; bpbScroll = Vector2.zero; }
      cx += bw + 6f;
    }
    if (UI.Button(new Rect(body.xMax - 140f, body.y, 140f, 28f), "Open folder", false, true))
    {
      // The folder is created first so there is something to open. Failures are logged through
      // Plugin.Quiet.
      try { Directory.CreateDirectory(Imports.Dir); Application.OpenURL("file:///" + Imports.Dir.Replace('\\', '/')); }
      catch (Exception e) { Plugin.Quiet(e, "Bpb.OpenFolder"); }
    }
    float y = body.y + 36f;
    float f2 = body.x;
    var sizes = new[] { "Buildings", "Small stuff", "Everything" };
    for (int si = 0; si < sizes.Length; si++)
    {
      float bw = UI.Small.CalcSize(new GUIContent(sizes[si])).x + 26f;
      if (BpTab(new Rect(f2, y, bw, 26f), sizes[si], bpbSize == si)) { bpbSize = si; bpbScroll = Vector2.zero; }
      f2 += bw + 6f;
    }
    f2 += 14f;
    var sorts = new[] { "Biggest first", "Smallest first", "A-Z" };
    for (int so = 0; so < sorts.Length; so++)
    {
      float bw = UI.Small.CalcSize(new GUIContent(sorts[so])).x + 26f;
      if (BpTab(new Rect(f2, y, bw, 26f), sorts[so], bpbSort == so)) { bpbSort = so; bpbScroll = Vector2.zero; }
      f2 += bw + 6f;
    }
    // Source filter plus a case-insensitive name substring match.
    IEnumerable<ImportedBP> q = Imports.Unique.Where(b => (bpbSource == null || (b.Source ?? "Your files") == bpbSource) && (string.IsNullOrEmpty(bpbSearch) || b.Name.IndexOf(bpbSearch, StringComparison.OrdinalIgnoreCase) >= 0));
    // Size index 0 keeps blueprints with at least SmallPieces piece lines, 1 keeps smaller ones,
    // and 2 keeps all.
    if (bpbSize == 0) q = q.Where(b => b.PieceLines >= SmallPieces);
    else if (bpbSize == 1) q = q.Where(b => b.PieceLines < SmallPieces);
    q = bpbSort == 0 ? q.OrderByDescending(b => b.PieceLines) : bpbSort == 1 ? q.OrderBy(b => b.PieceLines) : q.OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase);
    var list = q.ToList();
    UI.Text(new Rect(f2 + 10f, y, body.xMax - f2 - 10f, 26f), $"<color=#b3b0a3>{list.Count} shown" + (Imports.Duplicates > 0 ? $"  ·  {Imports.Duplicates} duplicates hidden" : "") + "</color>", UI.Tiny);
    var box = new Rect(body.x, body.y + 72f, body.width, body.height - 72f);
    if (list.Count == 0)
    {
      UI.Text(new Rect(box.x, box.y + 20f, box.width, 60f), "<color=#b3b0a3>No blueprints here yet. Get some from Thunderstore or valheimians.com (tabs above), or drop .blueprint / .vbuild files into the folder.</color>", UI.TinyWrap);
      return;
    }
    // Columns are one per 220 px, with at least 2, and cards keep a 1.6 aspect plus 48 px of text.
    // A box 1112 px wide gives 4 columns of 265.5 px and cards about 213.9 px high.
    int cols = Mathf.Max(2, Mathf.FloorToInt((box.width - 20f) / 220f));
    float cw = (box.width - 20f - (cols - 1) * 10f) / cols, ch = cw / 1.6f + 48f;
    int rows = Mathf.CeilToInt(list.Count / (float)cols);
    // 20 px is kept for the scrollbar, and the view is tall enough for every row.
    var view = new Rect(0f, 0f, box.width - 20f, rows * (ch + 10f));
    bpbScroll = GUI.BeginScrollView(box, bpbScroll, view);
    for (int i = 0; i < list.Count; i++)
    {
      var rr = new Rect(i % cols * (cw + 10f), i / cols * (ch + 10f), cw, ch);
      // Cards outside the visible band are skipped, so only drawn cards can be clicked.
      if (rr.yMax < bpbScroll.y || rr.y > bpbScroll.y + box.height) continue;
      var ib = list[i];
      // The highlight follows crBp in creator mode and the Place tool's selection otherwise.
      bool selHere = Creator ? crBp == ib : tool == Tool.Place && selected != null && selected.Import == ib;
      if (BpCard(rr, ib, selHere, ib.PieceLines + " pieces  ·  " + ib.Source)) PickBlueprint(ib);
    }
    GUI.EndScrollView();
  }
  void DrawBpThunderstore(Rect body)
  {
    UI.Text(new Rect(body.x, body.y, body.width, 40f), "<color=#b3b0a3>Blueprint packs on Thunderstore. Download puts every house of the pack into your blueprints, with credit to the people who built them. More packs: OnlineThunderstorePacks in the config.</color>", UI.TinyWrap);
    float y = body.y + 48f;
    // Packs are requested again on any frame where the list is still empty.
    if (BpOnline.Packs.Count == 0) BpOnline.LoadPacks(false);
    foreach (BpOnline.Pack p in BpOnline.Packs)
    {
      var card = new Rect(body.x, y, body.width, 150f);
      UI.Nine(card, UI.Slot, 9);
      Texture2D icon = p.Info != null && p.Info.latest != null ? BpOnline.Image(p.Info.latest.icon) : null;
      // Shows "..." while a pack loads and a plain dark fill otherwise.
      DrawThumb(new Rect(card.x + 10f, card.y + 10f, 130f, 130f), icon, p.State == "loading" ? "..." : null);
      float tx = card.x + 156f;
      float tw = card.width - 156f - 220f;
      UI.Text(new Rect(tx, card.y + 10f, tw, 26f), $"<b>{p.Name}</b>  <color=#b3b0a3>by {p.Ns}</color>", UI.Head);
      if (p.State == "error")
        UI.Text(new Rect(tx, card.y + 44f, tw, 22f), "<color=#ff7a62>Can't reach Thunderstore right now.</color>", UI.Small);
      else if (p.Info != null && p.Info.latest != null)
      {
        UI.Text(new Rect(tx, card.y + 42f, tw, 60f), p.Info.latest.description, UI.TinyWrap);
        UI.Text(new Rect(tx, card.y + 112f, tw, 22f), $"<color=#b3b0a3>Version {p.Info.latest.version_number}  ·  {UI.Fmt(p.Info.latest.downloads)} downloads</color>", UI.Tiny);
      }
      var br = new Rect(card.xMax - 206f, card.y + 24f, 190f, RowH);
      int installed = p.Installed;
      string have = p.InstalledVersion;
      // A pack is outdated when some blueprints are installed, a version is known and it differs
      // from the latest one.
      bool outdated = installed > 0 && p.Info != null && p.Info.latest != null && have != null && have != p.Info.latest.version_number;
      if (p.Downloading)
      {
        // Progress is -1 without pack info, and the bar shows at least 2% so it stays visible. The
        // percentage appears only when progress is 0 or more.
        float prog = p.Info != null ? BpOnline.Progress(p.Info.latest.download_url) : -1f;
        UI.Bar(br, Mathf.Max(0.02f, prog), null);
        UI.Text(br, "Downloading " + (prog >= 0f ? Mathf.RoundToInt(prog * 100f) + "%" : ""), UI.SmallC);
      }
      else if (UI.Button(br, installed == 0 ? "Download" : outdated ? "Update" : "Download again", false, p.Info != null && p.Info.latest != null))
        BpOnline.Download(p);
      if (installed > 0)
      {
        UI.Text(new Rect(br.x, br.yMax + 6f, br.width, 20f), $"<color=#9ee377>{installed} blueprints installed</color>", UI.TinyC);
        if (UI.Button(new Rect(br.x, br.yMax + 30f, br.width, 28f), "Show them", false, true))
        {
          BpbTab = "mine";
          // Jumps to "mine" filtered by the source name formed as namespace-name.
          bpbSource = p.Ns + "-" + p.Name;
          bpbScroll = Vector2.zero;
        }
      }
      if (p.Info != null && p.Info.latest != null && UI.Button(new Rect(br.x, card.yMax - 36f, br.width, 26f), "Thunderstore page", false, true))
        Application.OpenURL("https://thunderstore.io/c/valheim/p/" + p.Ns + "/" + p.Name + "/");
      // Cards are 150 px high with a 10 px gap.
      y += 160f;
    }
  }
}
