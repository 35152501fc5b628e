/*
 * Draws the ship detail panel with its status, cargo, trade route editor and its explore, scrap
 * and route buttons, and handles picking and hovering ships in the world. It also runs a terrain
 * brush that raises, lowers, smooths or flattens ground heights in timed steps while the left
 * mouse button is held. A stroke first writes each touched cell's height into strokeOrig. When the
 * stroke ends, that map becomes one entry on a 15-deep undo stack, and the vegetation is
 * re-snapped over the bounding rectangle of the touched cells. Ground cells are keyed by VKey,
 * which packs x and z into one long.
 */
using GuiUtils;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        void ShipPanel()
        {
            // An unknown or removed ship id clears the selection, so the panel closes on the next
            // frame.
            ShipData s = Ships.Get(selShip);
            if (s == null) { selShip = 0; return; }
            ShipKind k = Ships.Kind(s.Kind);

            const float pw = 700f, ph = 500f;
            // The panel is centred on the UI canvas and panelRect keeps its bounds for the rest of
            // the frame.
            Rect r = Reg(new Rect((UI.W - pw) / 2f, (UI.H - ph) / 2f, pw, ph));
            panelRect = r;
            UI.Frame(r);
            UI.TextShadow(new Rect(r.x, r.y + 12, pw, 32), s.Name, UI.Title);
            UI.Text(new Rect(r.x, r.y + 44, pw, 18),
                $"{k.Name}  ·  {k.Cap} cargo" + (k.Troops > 0 ? $"  ·  {k.Troops} soldiers" : "") + $"  ·  {k.Speed:F1} m/s",
                UI.TinyC);
            UI.Divider(r.x + 40, r.y + 70, pw - 80);
            if (UI.CloseButton(new Rect(r.xMax - 46, r.y + 14, 30, 30))) { selShip = 0; return; }

            // portrait + the two column boxes below it – same corner style as the selection panels
            const float cr = 132f;
            Rect icon = new Rect(r.x + 28, r.y + 92, 112, 112);
            if (UI.Repaint) GUI.DrawTexture(icon, UI.Round);
            UI.Icon(new Rect(icon.x + 20, icon.y + 20, 72, 72), Icons.Piece(k.Prefab));
            if (UI.Hover(icon)) tip = "Click to focus the camera";
            // The click only moves the camera when ShipViews has a position for this ship under
            // the "own:" key. The focus point uses the water level for its height.
            if (UI.Click(icon) && ShipViews.Positions.TryGetValue("own:" + s.Id, out Vector3 at))
                focusTarget = new Vector3(at.x, AnnoWorld.Water, at.z);
            bool moving = Ships.Moving(s.Phase);
            // Phases 12, 13 and 14 count as exploring even when the Explore flag is off.
            bool exp = s.Explore || s.Phase == 12 || s.Phase == 13 || s.Phase == 14;
            Rect doing = new Rect(r.x + 18, icon.yMax + 12, cr, 28);
            UI.PlateBox(doing);
            // Both the dot colour and the label use the same priority: troops first, then
            // exploring, then active, then idle.
            UI.Tex(new Rect(doing.x + 10, doing.y + 8, 12, 12), UI.Dot,
                s.Troops != 0 ? UI.Red : exp ? new Color(0.55f, 0.8f, 1f) : s.Active ? UI.Green : UI.Gold);
            UI.Text(new Rect(doing.x + 28, doing.y, doing.width - 30, doing.height),
                s.Troops != 0 ? "War duty" : exp ? "Exploring" : s.Active ? (moving ? "At sea" : "On route") : "Idle", UI.Small);
            UI.Text(new Rect(r.x + 18, doing.yMax + 10, cr, 40), $"Trips: {s.Trips}\nSold for: {UI.Fmt(s.Profit)}", UI.Tiny);

            // The right column starts 172 px in, to clear the portrait and the boxes below it. Its
            // width leaves a matching 24 px margin on the right.
            float left = r.x + 172, y = r.y + 88, w = pw - 196;

            // -- status + cargo on the left --
            Section(left, ref y, w, "Status");
            UI.Text(new Rect(left, y, w, 22), Ships.StatusText(s), UI.Small);
            // trip progress bar – only meaningful while a voyage is underway
            if (s.Dur > 0 && s.Phase != 0 && s.Phase != 7)
                UI.Bar(new Rect(left, y + 24, w - 10, 8), s.T / s.Dur, UI.FillGreen);
            y += 36;
            if (!string.IsNullOrEmpty(s.Last))
            { UI.Text(new Rect(left, y, w, 34), "<color=#b3b0a3>" + s.Last + "</color>", WrapL); y += 34; }

            // A ship carrying troops shows only the army section. The early return skips cargo,
            // the route editor and all bottom buttons.
            if (s.Troops != 0)
            {
                ExpeditionData ex = Expeditions.Get(s.Troops);
                // A missing expedition shows as 0 soldiers and an empty label instead of failing.
                int men = ex != null ? Expeditions.Members(ex).Count() : 0;
                Section(left, ref y, w, "Army");
                UI.Icon(new Rect(left, y, 40, 40), Icons.Item("SpearFlint"), 1f);
                UI.Text(new Rect(left + 50, y, w - 50, 40),
                    $"{men} soldiers  ·  {ex?.Label}" + (s.Resume ? "\n<color=#b3b0a3>The trade route goes on when the army is back</color>" : ""), WrapL);
                return;
            }

            Section(left, ref y, w, "Cargo");
            float gx = left;
            // Only goods with a positive amount are listed. At most 8 of them are drawn, 50 px
            // apart.
            List<KV> cargo = s.Cargo.Where(kv => kv.V > 0).ToList();
            if (cargo.Count == 0) UI.Text(new Rect(left, y + 10, w, 22), "<color=#b3b0a3>empty</color>", UI.Small);
            foreach (KV kv in cargo.Take(8))
            {
                UI.GoodSlot(new Rect(gx, y, 44, 44), Icons.Item(kv.K), UI.Fmt(kv.V));
                gx += 50;
            }
            y += 54;

            Section(left, ref y, w, "Trade route");
            List<SiteData> ports = Ships.PortSites().ToList();
            SiteData site = Sites.Get(s.Site);

            // pinned to the panel bottom, so they share a row with the route button
            float brY = r.yMax - 52;
            // The explore and scrap buttons are drawn before the partner check, so they still show
            // when no port is known.
            ExploreButton(s, new Rect(left, brY, 220, 34));
            ScrapButton(s, new Rect(r.x + 18, brY, cr, 34));

            if (ports.Count == 0)
            {
                UI.Text(new Rect(left, y, w, 40),
                    "<color=#b3b0a3>No trading partner at the coast known yet. Send this ship out to explore – it takes scouts along to new coasts.</color>", WrapL);
                return;
            }

            // The partner and goods controls are locked while a route runs or the ship is in any
            // phase other than 0.
            bool locked = s.Active || s.Phase != 0;
            UI.Text(new Rect(left, y, 60, 26), "Partner", UI.Small);
            // With no partner chosen idx is -1. ">" then picks (−1+1) % n, the first port, and "<"
            // picks (−2+n) % n, the second to last.
            int idx = site != null ? ports.IndexOf(site) : -1;
            // The index wraps around. With idx 0 and 3 ports, (0−1+3) % 3 = 2 selects the last
            // port. The early return stops drawing the rest of the old partner's rows this frame.
            if (!locked && UI.Button(new Rect(left + 64, y, 28, 26), "<")) { SetPartner(s, ports[(idx - 1 + ports.Count) % ports.Count]); return; }
            string name = site != null ? site.Name + "  <color=#b3b0a3>(" + Sites.KindNames[site.Kind] + ", " + Sites.StatusName(site) + ")</color>" : "<color=#b3b0a3>choose a partner</color>";
            UI.Text(new Rect(left + 98, y, w - 136, 26), name, UI.Small);
            if (!locked && UI.Button(new Rect(left + w - 34, y, 28, 26), ">")) { SetPartner(s, ports[(idx + 1) % ports.Count]); return; }
            y += 32;

            if (site != null)
            {
                GoodRow(s, s.Export, true, site, left, ref y, w, locked);
                GoodRow(s, s.Import, false, site, left, ref y, w, locked);
                // The trip time shows as whole minutes rounded up, so 130 s reads as 3 min. When
                // Partners returns text, that red text is shown instead, and the Start button is
                // disabled.
                float tripSec = Ships.TripSeconds(s);
                string partners = Ships.Partners(site);
                UI.Text(new Rect(left, y, w, 20),
                    partners != null ? "<color=#ff7a62>" + partners + "</color>" :
                    tripSec > 0 ? $"<color=#b3b0a3>Round trip about {Mathf.CeilToInt(tripSec / 60f)} min</color>" : "<color=#b3b0a3>The course is charted when the route starts</color>", UI.Tiny);
            }

            Rect go = new Rect(r.xMax - 224, brY, 200, 34);
            Name("btn:route", go);
            if (s.Active)
            { if (UI.Button(go, "Stop route", true)) { Ships.StopRoute(s); Toast(s.Name + " returns to the harbor after this trip"); } }
            else if (UI.Button(go, "Start route", interactable: site != null && Ships.Partners(site) == null)) Toast(Ships.StartRoute(s, s.Site) ?? s.Name + " sets sail for " + site.Name);
        }

        void ScrapButton(ShipData s, Rect br)
        {
            Name("btn:scrap", br);
            string why = Ships.ScrapRefusal(s);
            // scrapAsk holds the id of the ship whose scrap button is armed. The first click arms
            // it and the second click scraps, so one stray click never destroys a ship.
            bool armed = scrapAsk == s.Id;
            // The button can only be clicked while ScrapRefusal returns null.
            if (UI.Button(br, armed ? "Really scrap?" : "Scrap ship", armed, why == null))
            {
                if (!armed) { scrapAsk = s.Id; }
                else
                {
                    scrapAsk = 0;
                    // Scrap returns null on success. Only then is the selection cleared, because
                    // the ship no longer exists.
                    string done = Ships.Scrap(s);
                    Toast(done ?? s.Name + " was scrapped – cargo and half the materials went to the warehouse");
                    if (done == null) { selShip = 0; return; }
                }
            }
            if (UI.Hover(br))
                tip = "<b>Scrap ship</b>\nTakes the ship apart. Its cargo and half of the building materials go to your warehouse." +
                      (why != null ? "\n\n<color=#ff7a62>" + why + "</color>" : "\n\n<color=#b3b0a3>Click twice to confirm.</color>");
        }

        void ExploreButton(ShipData s, Rect br)
        {
            Name("btn:explore", br);
            bool going = s.Explore;
            // This button is always clickable. StartExplore reports its own refusal through the
            // returned string, as StartRoute does.
            if (UI.Button(br, going ? "Stop exploring" : "Explore the coast", going, interactable: true))
            {
                if (going) { Ships.StopExplore(s); Toast(s.Name + " comes home after this coast"); }
                else Toast(Ships.StartExplore(s) ?? s.Name + " will explore unknown coasts");
            }
            if (UI.Hover(br))
                tip = "<b>Explore the coast</b>\nThe ship sails to the nearest unexplored coast and uncovers the fog along the way. " +
                      $"It takes up to {Ships.ScoutSeats(s.Kind)} scout{(Ships.ScoutSeats(s.Kind) == 1 ? "" : "s")} along and drops them off, so they can explore other islands too. " +
                      "When they are done, it sails straight on to the next coast and only comes home when nothing is left in reach." +
                      "\n\n<color=#b3b0a3>Stops the trade route. Free scouts (waiting at their lodge) board first.</color>";
        }

        void SetPartner(ShipData s, SiteData site)
        {
            // Picking the current partner again does nothing, so the player's chosen goods are
            // kept.
            if (site == null || s.Site == site.Id) return;
            s.Site = site.Id;
            // The stored path is cleared because it belongs to the old partner.
            s.Path.Clear();
            // Each default line gets half the ship kind's capacity, for example 20 of 40 cargo.
            int share = Ships.Kind(s.Kind).Cap / 2;
            // The default export is the good the site wants with the highest Economy.Count. If
            // several tie, the first in Wants order is chosen.
            string sell = site.Wants.OrderByDescending(g => Economy.Count(g)).FirstOrDefault();
            // The default import is the site's first made good other than Coins. Either default
            // stays unset when there is no candidate.
            string buy = site.Makes.FirstOrDefault(g => g != "Coins");
            s.Export.Clear();
            s.Import.Clear();
            if (sell != null) s.Export.Add(new KV(sell, share));
            if (buy != null) s.Import.Add(new KV(buy, share));
        }

        void GoodRow(ShipData s, List<KV> slot, bool sell, SiteData site, float x, ref float y, float cw, bool locked)
        {
            UI.Text(new Rect(x, y + 8, 60, 26), sell ? "Sell" : "Buy", UI.Small);
            // An entry with an empty key stands for "nothing", so slot[0] always exists below.
            if (slot.Count == 0) slot.Add(new KV("", 0));
            KV ln = slot[0];
            // Selling offers every good, except Coins, that the player holds or the site wants,
            // plus all wanted goods. Buying offers the site's made goods plus any non-Coins stock
            // it has on hand.
            List<string> pool = sell
                ? AllGoods().Where(g => g != "Coins" && (Economy.Count(g) > 0 || site.Wants.Contains(g))).Concat(site.Wants).Distinct().ToList()
                : site.Makes.Concat(site.Stock.Where(st => st.V > 0 && st.K != "Coins").Select(st => st.K)).Distinct().ToList();
            // The empty string at index 0 lets cycling pass through "nothing".
            pool.Insert(0, "");
            // A key missing from the pool, or a null key, gives IndexOf −1. That is clamped to 0,
            // so cycling starts as if "nothing" were selected.
            int cur = Mathf.Max(0, pool.IndexOf(ln.K ?? ""));
            // Cycling wraps around like the partner picker. A line with no quantity gets half the
            // capacity as soon as a good is chosen.
            if (!locked && UI.Button(new Rect(x + 64, y + 8, 28, 26), "<")) { ln.K = pool[(cur - 1 + pool.Count) % pool.Count]; if (ln.V <= 0) ln.V = Ships.Kind(s.Kind).Cap / 2; }
            Rect cell = new Rect(x + 98, y, 42, 42);
            if (string.IsNullOrEmpty(ln.K)) UI.Nine(cell, UI.Slot, 9);
            else UI.GoodSlot(cell, Icons.Item(ln.K), "",
                sell && site.Wants.Contains(ln.K) ? 1 : 0);
            if (!locked && UI.Button(new Rect(x + 146, y + 8, 28, 26), ">")) { ln.K = pool[(cur + 1) % pool.Count]; if (ln.V <= 0) ln.V = Ships.Kind(s.Kind).Cap / 2; }
            if (string.IsNullOrEmpty(ln.K))
            { UI.Text(new Rect(x + 184, y + 8, cw - 184, 26), "<color=#b3b0a3>nothing</color>", UI.Small); y += 50; return; }
            int cap = Ships.CapOf(s);
            // The quantity moves in steps of 5 and never drops below 5. For example, 7 minus 5
            // gives 5, not 2.
            if (!locked && UI.Button(new Rect(x + 184, y + 8, 26, 26), "-")) ln.V = Mathf.Max(5, ln.V - 5);
            UI.Text(new Rect(x + 212, y + 8, 44, 26), ln.V.ToString(), UI.SmallC);
            // The upper limit comes from Ships.CapOf(s) rather than the kind's capacity. With a
            // cap of 40, 38 plus 5 gives 40.
            if (!locked && UI.Button(new Rect(x + 258, y + 8, 26, 26), "+")) ln.V = Mathf.Min(cap, ln.V + 5);
            // The price shown is the site's sell price for exported goods and its buy price for
            // imported ones.
            int price = sell ? Sites.SellPrice(site, ln.K) : Sites.BuyPrice(site, ln.K);
            string detail = sell
                ? (site.Wants.Contains(ln.K) ? "  <color=#9ee377>wanted</color>" : "") + $"  ·  you have {Economy.Count(ln.K)}"
                : $"  ·  they have {Sites.Stock(site, ln.K)}";
            UI.Text(new Rect(x + 294, y + 2, cw - 294, 20), Defs.Nice(ln.K), UI.Small);
            UI.Text(new Rect(x + 294, y + 20, cw - 294, 20), $"<color=#b3b0a3>{price} coins each" + detail + "</color>", UI.Tiny);
            y += 50;
        }

        bool ShipClick()
        {
            Camera cam = Cam();
            if (cam == null) return false;
            // The pick takes the ship key nearest the mouse within a radius of 40. The first four
            // characters are a prefix such as "own:", and the rest must parse as the ship id.
            string key = ShipViews.Pick(cam, In.MousePos, 40f);
            if (key == null || !int.TryParse(key.Substring(4), out int id)) return false;
            OpenShip(id);
            return true;
        }

        void ShipHover()
        {
            // Hover text already set by a building or another source takes priority, so ship
            // picking is skipped.
            if (hoverText != null || hoverBuilding != null) return;
            Camera cam = Cam();
            if (cam == null) return;
            string key = ShipViews.Pick(cam, In.MousePos, 40f);
            if (key == null || !int.TryParse(key.Substring(4), out int id)) return;
            ShipData s = Ships.Get(id);
            if (s != null) hoverText = $"{s.Name} ({Ships.Kind(s.Kind).Name})  ·  {Ships.StatusText(s)}";
        }

        // -------- terrain editing --------

        public static bool TerrainOpen => Instance != null && (Instance.tab == "Terrain" || Instance.tab == "World Editor" || Instance.tool == Tool.Brush || Instance.tool == Tool.Zone || Instance.tool == Tool.Editor);

        /// <summary>
        /// x fills the upper 32 bits and z the lower 32 as an unsigned value. The cast to uint
        /// keeps a negative z from sign-extending over x. Decoding uses (int)(k &gt;&gt; 32) and
        /// (int)(uint)k. For example, x = 3 and z = −1 give 0x00000003FFFFFFFF, which decodes back
        /// to 3 and −1.
        /// </summary>
        static long VKey(int x, int z) => ((long)x << 32) ^ (uint)z;

        /// <summary>
        /// Other tools, placement and selection are cleared before the brush becomes the active
        /// tool.
        /// </summary>
        void SelectBrush(BrushMode m) { SetTool(Tool.None); CancelPlacement(); ClearSelection(); brushMode = m; tool = Tool.Brush; }

        void ShowRing(Vector3 p, float r, Color c)
        {
            // The ring is created once on first use and survives scene loads. Later calls only
            // reposition it. Without the Sprites/Default shader no ring is drawn.
            if (brushRing == null)
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null) return;
                GameObject go = new GameObject("AnnoBrushRing");
                DontDestroyOnLoad(go);
                brushRing = go.AddComponent<LineRenderer>();
                brushRing.sharedMaterial = new Material(sh);
                brushRing.useWorldSpace = true;
                brushRing.loop = true;
                brushRing.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                brushRing.widthMultiplier = 0.18f;
                brushRing.positionCount = 48;
            }
            brushRing.gameObject.SetActive(true);
            brushRing.startColor = brushRing.endColor = c;
            // The line width grows with the radius above 15, for example to 0.36 at radius 30, so
            // big rings stay visible.
            brushRing.widthMultiplier = Mathf.Max(0.18f, r * 0.012f);
            // && binds tighter than ||. A square shows for the brush when BrushSquare is set, or
            // in the editor when EdSquare is set and the line tool is not active.
            bool sq = tool == Tool.Brush && Plugin.BrushSquare.Value || tool == Tool.Editor && EdSquare && ed != Ed.Line;
            for (int i = 0; i < 48; i++)
            {
                Vector3 q;
                if (sq)
                {   // border of the square before it is rotated: a quarter per side
                    // The 48 points give 12 per side. s runs from −1 to 0.833, and each side's
                    // last point is the next side's start, so the closed loop meets at the
                    // corners.
                    int side = i / 12;
                    float s = (i % 12) / 12f * 2f - 1f;
                    float a = side switch { 0 => s, 1 => 1f, 2 => -s, _ => -1f };
                    float b = side switch { 0 => -1f, 2 => 1f, 1 => s, _ => -s };
                    // Rotation by EdAngle applies only to the editor's square. The brush's square
                    // always stays axis aligned.
                    if (tool == Tool.Editor && EdAngle != 0f)
                    {
                        float rd = EdAngle * Mathf.Deg2Rad, cs = Mathf.Cos(rd), sn = Mathf.Sin(rd);
                        float na = a * cs - b * sn, nb = a * sn + b * cs;
                        a = na; b = nb;
                    }
                    q = new Vector3(p.x + a * r, 0f, p.z + b * r);
                }
                else
                {
                    float a = (i / 48f) * Mathf.PI * 2f;
                    q = new Vector3(p.x + Mathf.Cos(a) * r, 0f, p.z + Mathf.Sin(a) * r);
                }
                // Every point is lifted 0.2 above the ground under it, so the ring follows the
                // terrain instead of cutting into slopes.
                q.y = Util.Ground(q) + 0.2f;
                brushRing.SetPosition(i, q);
            }
        }

        static void BrushSizeStep(int dir)
        {
            float cur = Plugin.BrushSize.Value;
            // The step is 5 above 30, 2 between 10 and 30, and 1 below 10. The thresholds differ
            // by direction so sizes retrace their path: 30 goes up to 35 and 35 comes back to 30,
            // while 30 goes down to 28.
            float step = (dir > 0 ? cur >= 30f : cur > 30f) ? 5f : (dir > 0 ? cur >= 10f : cur > 10f) ? 2f : 1f;
            // The size is kept between 2 and BrushMax.
            Plugin.BrushSize.Value = Mathf.Clamp(cur + dir * step, 2f, BrushMax);
        }

        static void HideRing() { if (brushRing != null) brushRing.gameObject.SetActive(false); }

        void EndStroke()
        {
            if (!stroking) return;
            stroking = false;
            // A stroke that touched no cell leaves no undo entry.
            if (strokeOrig != null && strokeOrig.Count > 0)
            {
                brushUndo.Add(strokeOrig);
                while (brushUndo.Count > 15) brushUndo.RemoveAt(0);
                SnapVegetation(strokeOrig.Keys);
            }
            strokeOrig = null;
        }

        void UpdateBrush()
        {
            // Right click or Escape ends the stroke first, so its changes still reach the undo
            // stack before the tool closes.
            if (In.RightDown || In.Pressed(Key.Escape)) { EndStroke(); HideRing(); SetTool(Tool.None); return; }
            if (In.Ctrl && In.PressedChar("z")) { UndoBrush(); return; }
            if (In.Pressed(Key.LeftBracket)) BrushSizeStep(-1);
            if (In.Pressed(Key.RightBracket)) BrushSizeStep(1);
            if (In.Pressed(Key.B))
            {
                Plugin.BrushSquare.Value = !Plugin.BrushSquare.Value;
                Toast(Plugin.BrushSquare.Value ? "Square brush" : "Round brush");
            }

            if (!MouseGround(out Vector3 c)) { HideRing(); return; }
            float r = Plugin.BrushSize.Value;
            Color tint = brushMode == BrushMode.Raise ? new Color(0.5f, 1f, 0.5f, 0.9f) :
                         brushMode == BrushMode.Lower ? new Color(1f, 0.55f, 0.4f, 0.9f) :
                         brushMode == BrushMode.Smooth ? new Color(0.55f, 0.8f, 1f, 0.9f) : new Color(1f, 0.85f, 0.4f, 0.9f);
            ShowRing(c, r, tint);

            hoverText = BrushName(brushMode) + "  ·  hold left mouse  ·  " + In.SizeKeys + " size  ·  B " +
                (Plugin.BrushSquare.Value ? "round" : "square") + "  ·  Ctrl+Z undo" +
                (brushMode == BrushMode.Flatten && stroking ? $"  ·  height {flatH:F1}" : "");

            // A click over the UI does not start a stroke. Setting strokeT to 0 makes the first
            // step run in the same frame.
            if (In.LeftDown && !MouseOverUI())
            {
                Features.Use("terrain.brush");
                stroking = true;
                strokeT = 0f;
                strokeOrig = new Dictionary<long, float>();
                // Flatten aims for the ground height under the point where the stroke began. That
                // height is fixed until the button is released.
                flatH = Util.Ground(c);
            }
            if (stroking && !In.LeftHeld) { EndStroke(); return; }
            if (!stroking) return;

            // Unscaled time keeps the brush's step rate independent of the game's time scale.
            strokeT -= Time.unscaledDeltaTime;
            if (strokeT > 0f) return;
            // The interval grows from 0.07 s at radius 15 or less to 0.2 s at BrushMax, so large
            // brushes run fewer, heavier steps. The same interval is passed on as dt, so the
            // height change per second stays the same.
            float tick = Mathf.Lerp(0.07f, 0.2f, Mathf.InverseLerp(15f, BrushMax, r));
            strokeT = tick;
            // An exception in one step is logged and the stroke goes on, so the per-frame update
            // keeps running.
            try { BrushStep(c, r, tick); }
            catch (Exception e) { Plugin.Warn("Gelaende-Pinsel: " + e.Message); }
        }

        static string BrushName(BrushMode m) => m == BrushMode.Raise ? "Raise" : m == BrushMode.Lower ? "Lower" : m == BrushMode.Smooth ? "Smooth" : "Flatten";

        void BrushStep(Vector3 c, float r, float dt)
        {
            // Strength is clamped to between 0.05 and 4, whatever the config holds.
            float k = Mathf.Clamp(Plugin.BrushStrength.Value, 0.05f, 4f);
            bool sq = Plugin.BrushSquare.Value;
            int x0 = Mathf.FloorToInt(c.x - r), x1 = Mathf.CeilToInt(c.x + r);
            int z0 = Mathf.FloorToInt(c.z - r), z1 = Mathf.CeilToInt(c.z + r);

            // read the field first – smoothing must not feed on its own result
            Dictionary<long, float> field = new Dictionary<long, float>();
            // The one-cell margin gives edge cells a full 3×3 neighbourhood to average.
            if (brushMode == BrushMode.Smooth)
                for (int x = x0 - 1; x <= x1 + 1; x++)
                    for (int z = z0 - 1; z <= z1 + 1; z++)
                        if (Heightmap.GetHeight(new Vector3(x, 0f, z), out float h)) field[VKey(x, z)] = h;

            // the square's edge fades over a few metres
            float edge = Mathf.Clamp(r * 0.15f, 1f, 4f);

            List<Vector2Int> cells = new List<Vector2Int>();
            Dictionary<long, float> fall = new Dictionary<long, float>();
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    // falloff across the brush, measured in the shape's own metric so it reaches the corners
                    float f;
                    if (sq)
                    {
                        // The square uses the larger axis distance, so corner cells at distance r
                        // still count.
                        float d = Mathf.Max(Mathf.Abs(x - c.x), Mathf.Abs(z - c.z));
                        if (d > r) continue;
                        float t = Mathf.Clamp01((r - d) / edge);
                        f = t * t * (3f - 2f * t);
                    }
                    else
                    {
                        float d = Mathf.Sqrt((x - c.x) * (x - c.x) + (z - c.z) * (z - c.z));
                        if (d > r) continue;
                        // The round falloff applies smoothstep to 1 − d/r. At half the radius t is
                        // 0.5, so f is 0.5. It peaks at 1 in the centre.
                        float t = 1f - d / r;
                        f = t * t * (3f - 2f * t);
                    }
                    // Cells with less than 1% influence are skipped, so they are neither written
                    // nor recorded for undo.
                    if (f < 0.01f) continue;
                    cells.Add(new Vector2Int(x, z));
                    fall[VKey(x, z)] = f;
                }

            // At full falloff, strength 1 and a 0.07 s step, raise and lower move 0.35 per step,
            // which is 5 per second.
            float rate = k * 5f * dt;
            Dictionary<long, float> orig = strokeOrig;
            TerrainWriter.Write(cells, (x, z, cur) =>
            {
                long key = VKey(x, z);
                // Only the first height seen in a stroke is recorded, so undo restores the ground
                // as it was before the stroke.
                if (orig != null && !orig.ContainsKey(key)) orig[key] = cur;
                float f = fall[key];
                switch (brushMode)
                {
                    case BrushMode.Raise: return cur + rate * f;
                    case BrushMode.Lower: return cur - rate * f;
                    // Flatten moves by at least rate, or by 35% of the gap times strength when
                    // that is larger. A 10-unit gap at strength 1 closes by 3.5 per step at full
                    // falloff.
                    case BrushMode.Flatten: return Mathf.MoveTowards(cur, flatH, Mathf.Max(rate, Mathf.Abs(flatH - cur) * k * 0.35f) * f);
                    default:
                        float sum = 0; int n = 0;
                        for (int dx = -1; dx <= 1; dx++)
                            for (int dz = -1; dz <= 1; dz++)
                                if (field.TryGetValue(VKey(x + dx, z + dz), out float h)) { sum += h; n++; }
                        // Smoothing blends towards the 3×3 average from the field read before this
                        // step. A factor of 0.6 × strength × falloff is clamped to 1. Where no
                        // neighbour height was read, the value is NaN.
                        return n == 0 ? float.NaN : Mathf.Lerp(cur, sum / n, Mathf.Clamp01(k * 0.6f * f));
                }
            });
        }

        /// <summary>Test hook: paint at a fixed point and return the timing</summary>
        public string RemoteBrush(string mode, Vector3 c, float r, float k, bool sq, int steps, float dt)
        {
            // The user's strength, shape and mode are saved here and restored after the test
            // steps.
            float oldK = Plugin.BrushStrength.Value; bool oldSq = Plugin.BrushSquare.Value; BrushMode oldM = brushMode;
            // The mode name is matched ignoring case. An unknown name makes Enum.Parse throw
            // before any setting is changed.
            brushMode = (BrushMode)Enum.Parse(typeof(BrushMode), mode, true);
            Plugin.BrushStrength.Value = k;
            Plugin.BrushSquare.Value = sq;
            stroking = true; strokeOrig = new Dictionary<long, float>();
            flatH = Util.Ground(c);
            Stopwatch sw = Stopwatch.StartNew();
            for (int i = 0; i < steps; i++) BrushStep(c, r, dt);
            sw.Stop();
            int n = strokeOrig.Count;
            // EndStroke adds the test stroke to the undo stack like a real stroke.
            EndStroke();
            Plugin.BrushStrength.Value = oldK;
            Plugin.BrushSquare.Value = oldSq;
            brushMode = oldM;
            // Dividing by at least 1 keeps zero steps from dividing by zero.
            return "brush " + mode + " r " + r + " pts " + n + " ms/step " + (sw.ElapsedMilliseconds / (float)Mathf.Max(1, steps)).ToString("F1");
        }

        void UndoBrush()
        {
            // An active stroke is committed first, so Ctrl+Z during a stroke undoes that stroke.
            EndStroke();
            if (brushUndo.Count == 0) { Toast("Nothing to undo"); return; }
            Dictionary<long, float> last = brushUndo[brushUndo.Count - 1];
            brushUndo.RemoveAt(brushUndo.Count - 1);
            // Each stored key is decoded back to its cell. The height saved in that entry is
            // written back, and cells outside the entry return NaN.
            TerrainWriter.Write(last.Keys.Select(k => new Vector2Int((int)(k >> 32), (int)(uint)k)).ToList(),
                (x, z, cur) => last.TryGetValue(VKey(x, z), out float h) ? h : float.NaN);
            SnapVegetation(last.Keys);
            Toast("Terrain change undone");
        }

        /// <summary>Re-snaps the vegetation in the given area to the edited ground</summary>
        public static void SnapVegetationIn(Rect r)
        {
            // Nothing is snapped when no AnnoMode instance exists to run the coroutine.
            if (Instance != null) Instance.StartCoroutine(SnapLater(r));
        }

        static void SnapVegetation(IEnumerable<long> keys)
        {
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (long k in keys)
            {
                float x = (int)(k >> 32);
                float z = (int)(uint)k;
                minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                minZ = Mathf.Min(minZ, z); maxZ = Mathf.Max(maxZ, z);
            }
            // Empty keys leave minX at MaxValue, which is above maxX, so no rectangle is built. A
            // single key gives a zero-size rectangle at its cell.
            if (minX > maxX) return;
            if (Instance != null) Instance.StartCoroutine(SnapLater(new Rect(minX, minZ, maxX - minX, maxZ - minZ)));
        }
    }
}
