/*
 * Draws the world map window and the site detail window, both as immediate-mode GUI that is
 * rebuilt on every GUI event. DrawWorldMap projects world X/Z positions onto a map rectangle
 * around mapCenter at the current zoom, and draws the terrain layers, colonies, caravans, ships,
 * settlements with non-overlapping labels, expeditions and scouts. After that it handles input:
 * zoom, drag, clicks that open sites or players, scout orders and camera jumps. It then fills a
 * side panel. The map and site windows hand control to each other through the mapOpen and siteOpen
 * fields, and scoutTargeting stays set across frames until a map click uses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno;

public partial class AnnoMode : MonoBehaviour
{
    // ===== the region map ==================
    private void DrawWorldMap()
    {
        // The window is capped at 1000 by 760 but shrinks to leave margins on small screens.
        float W = Mathf.Min(1000f, UI.W - 80f);
        float H = Mathf.Min(760f, UI.H - 160f);
        var r = Reg(new Rect((UI.W - W) / 2f, (UI.H - H) / 2f - 20f, W, H));
        UI.Frame(r);
        UI.TextShadow(new Rect(r.x, r.y + 10f, W, 30f), "World Map", UI.Title);
        if (UI.CloseButton(new Rect(r.xMax - 30f - 16f, r.y + 12f, 30f, 30f))) { mapOpen = false; scoutTargeting = null; return; }

        var mr = new Rect(r.x + 24f, r.y + 54f, W - 300f, H - 78f);
        Vector3 home = AnnoWorld.Home;
        WorldMap.Ensure(home);
        WorldMap.EnsureOverview();
        // A NaN X in mapCenter marks a map that has not been centered yet, so the first opening
        // centers on home and later openings keep the last pan.
        if (float.IsNaN(mapCenter.x)) mapCenter = new Vector2(home.x, home.z);
        // Span is how many world metres fit across the map width; at zoom 1 it is 5120, and at
        // zoom 2 it is 2560.
        float span = 5120f / mapZoom;
        if (UI.Repaint)
        {
            UI.Tex(mr, UI.White, new Color(0.11f, 0.2f, 0.29f));            // unknown: sea
            // The coarse overview layer covers 21504 m from the world origin and is only drawn
            // when zoomed out past 3072 m of span. When zoomed in further, only the detailed 5120
            // m layer around Origin shows.
            if (span > 5120f * 0.6f) WorldMap.DrawLayer(mr, WorldMap.TexO, Vector2.zero, 21504f, mapCenter, span);
            if (WorldMap.Tex != null && !float.IsNaN(WorldMap.Origin.x))
                WorldMap.DrawLayer(mr, WorldMap.Tex, WorldMap.Origin, 5120f, mapCenter, span);
        }
        // World to screen uses mr.width for both axes, so the scale stays square, and Z is
        // subtracted because screen Y grows downward. With span 5120 on a 700 px map, a point 512
        // m east of the center lands 70 px right of mr.center.
        Func<Vector3, Vector2> toS = wp => new Vector2(mr.center.x + (wp.x - mapCenter.x) / span * mr.width,
                                                       mr.center.y - (wp.z - mapCenter.y) / span * mr.width);
        // Exact inverse of toS, and it works in outer window coordinates; it is only called
        // outside the clip below.
        Func<Vector2, Vector3> toW = sp => new Vector3(mapCenter.x + (sp.x - mr.center.x) / mr.width * span, 0f,
                                                       mapCenter.y - (sp.y - mr.center.y) / mr.width * span);

        // Inside the clip, drawing and Event.current.mousePosition are local to mr, which is why
        // every screen point has o subtracted before use.
        GUI.BeginClip(mr);
        Vector2 o = new Vector2(mr.x, mr.y);
        // home
        Vector2 hp = toS(home) - o;
        UI.Tex(new Rect(hp.x - 9f, hp.y - 9f, 18f, 18f), UI.Diamond, UI.Gold);
        UI.Text(new Rect(hp.x - 80f, hp.y + 8f, 160f, 18f), "<color=#f5d07a>" + (Flat.WorldName ?? "Home") + "</color>", UI.TinyC);
        // other colonies (purple)
        Peers.Info hovPeer = null;
        // Only colonies with at least one building are shown. A hovered colony is remembered for
        // the click handling after the clip.
        foreach (var pi in Peers.All.Values)
        {
            if (pi == null || pi.Buildings <= 0) continue;
            Vector2 pp = toS(pi.Home) - o;
            UI.Tex(new Rect(pp.x - 8f, pp.y - 8f, 16f, 16f), UI.Diamond, new Color(0.95f, 0.75f, 1f));
            UI.Text(new Rect(pp.x - 80f, pp.y + 8f, 160f, 18f), "<color=#f2bfff>" + pi.Name + "</color>", UI.TinyC);
            var r2 = new Rect(pp.x - 10f, pp.y - 10f, 20f, 20f);
            if (r2.Contains(Event.current.mousePosition))
            {
                hovPeer = pi;
                tip = "<b>" + pi.Name + "</b>\n" + pi.Owner + (pi.Online ? "  ·  online" : "  ·  offline")
                    + "  ·  " + StripTags(Diplo.RelText(pi.Colony)) + "\n" + pi.Buildings + " buildings  ·  "
                    + pi.Pop + " residents\nClick: trade, alliance, war";
            }
        }
        // focus ring
        Vector2 fp = toS(Focus) - o;
        UI.Tex(new Rect(fp.x - 7f, fp.y - 7f, 14f, 14f), UI.Ring, new Color(1f, 1f, 1f, 0.8f));
        // caravans (along the route, between both)
        foreach (var d in AnnoWorld.Data.Deliveries)
        {
            // Deliveries whose source site no longer exists or that are marked Loss get no caravan
            // dot.
            var s = Sites.Get(d.From); if (s == null || d.Loss) continue;
            // Coin deliveries get twice the one-way travel time, and the Max keeps a zero travel
            // time from dividing by zero.
            float total = Mathf.Max(1f, Sites.TravelSeconds(s) * (d.Item == "Coins" ? 2f : 1f));
            // f is the elapsed fraction of the trip: 0 when Due - Clock equals the full duration,
            // and 1 at or after Due.
            float f = Mathf.Clamp01(1f - (d.Due - AnnoWorld.Data.Clock) / total);
            // Goods move from the site to home as f rises. Coins ping-pong instead: at f 0.25 the
            // dot is halfway to home, at 0.5 it is at home, and at 0.75 it is halfway back.
            Vector3 p = Vector3.Lerp(Sites.Pos(s), home, d.Item == "Coins" ? Mathf.PingPong(f * 2f, 1f) : f);
            Vector2 sp = toS(p) - o;
            UI.Tex(new Rect(sp.x - 4f, sp.y - 4f, 8f, 8f), UI.Dot, UI.Gold);
        }
        // the drawn ships + other players' ships
        var shipCol = new Color(0.55f, 0.82f, 1f);
        foreach (var sh in Ships.All)
        {
            // The route is only drawn for active ships with at least four path entries; PathOf
            // turns them into the 2D points joined here.
            if (sh.Active && sh.Path.Count >= 4)
            {
                var pts = Ships.PathOf(sh.Path);
                Vector2 a = toS(new Vector3(pts[0].x, 0f, pts[0].y)) - o;
                for (int i = 1; i < pts.Count; i++)
                {
                    Vector2 b = toS(new Vector3(pts[i].x, 0f, pts[i].y)) - o;
                    // A path point is only joined once it is at least 64 (squared screen
                    // distance) from the last drawn point, so dense paths don't stack dashes; the
                    // last point is always joined so the line reaches the end.
                    if ((b - a).sqrMagnitude >= 64f || i == pts.Count - 1)
                    { DrawDashes(a, b, shipCol); a = b; }
                }
            }
            // Own ship markers are looked up under an "own:" key plus the ship id. Ships with no
            // tracked position get a route but no marker.
            if (ShipViews.Positions.TryGetValue("own:" + sh.Id, out Vector3 wp))
            {
                Vector2 sp = toS(wp) - o;
                var rr = new Rect(sp.x - 9f, sp.y - 9f, 18f, 18f);
                UI.Tex(rr, UI.Dot, new Color(0.05f, 0.1f, 0.18f, 0.85f));
                UI.Icon(new Rect(sp.x - 7f, sp.y - 7f, 14f, 14f), Icons.Piece(Ships.Kind(sh.Kind).Prefab));
                if (rr.Contains(Event.current.mousePosition))
                    tip = "<b>" + sh.Name + "</b>  (" + Ships.Kind(sh.Kind).Name + ")\n" + Ships.StatusText(sh);
            }
        }
        // Entries with an "mp:" key are other players' ships and get a plain marker with no
        // tooltip.
        foreach (var kv in ShipViews.Positions)
        {
            if (!kv.Key.StartsWith("mp:")) continue;
            Vector2 sp = toS(kv.Value) - o;
            UI.Tex(new Rect(sp.x - 5f, sp.y - 5f, 10f, 10f), UI.Diamond, new Color(0.95f, 0.75f, 1f));
        }
        // the settlements
        SiteData hoverSite = null;
        // Solid holds rectangles that labels must not cover: home's name area plus each drawn
        // settlement dot. Points holds only placed labels, seeded with home's name.
        var solid = new List<Rect> { new Rect(hp.x - 80f, hp.y - 10f, 160f, 36f) };
        var points = new List<Rect> { new Rect(hp.x - 50f, hp.y + 6f, 100f, 20f) };
        var drawn = new List<KeyValuePair<SiteData, Vector2>>();
        foreach (var s in Sites.All)
        {
            if (!s.Discovered) continue;
            Vector2 sp = toS(Sites.Pos(s)) - o;
            // Settlements more than 20 px outside the map are skipped, so they get neither a dot
            // nor a label.
            if (sp.x < -20f || sp.y < -20f || sp.x > mr.width + 20f || sp.y > mr.height + 20f) continue;
            Color c = Sites.KindColor(s);
            var dot = new Rect(sp.x - 11f, sp.y - 11f, 22f, 22f);
            UI.Tex(new Rect(dot.x - 2f, dot.y - 2f, dot.width + 4f, dot.height + 4f), UI.Dot, new Color(0f, 0f, 0f, 0.6f));
            UI.Tex(dot, UI.Dot, c);
            UI.Icon(new Rect(dot.x + 3f, dot.y + 3f, 16f, 16f), SiteIcon(s));
            solid.Add(new Rect(dot.x - 2f, dot.y - 2f, dot.width + 4f, dot.height + 4f));
            if (dot.Contains(Event.current.mousePosition)) hoverSite = s;
            drawn.Add(new KeyValuePair<SiteData, Vector2>(s, sp));
        }
        // Rank per site kind, where a lower rank is labelled first. Kind 4 ranks ahead of kind 3,
        // and kinds outside 0..4 are clamped into the table.
        int[] prio = { 0, 1, 2, 4, 3 }; // boss, city, trader, race, outpost
        // The hovered site is labelled first (rank -1), then by kind rank, then nearest to home
        // first. Earlier labels claim space, so later ones are the ones that get dropped.
        foreach (var d in drawn.OrderBy(k => k.Key == hoverSite ? -1 : prio[Mathf.Clamp(k.Key.Kind, 0, prio.Length - 1)])
                               .ThenBy(k => (Sites.Pos(k.Key) - home).sqrMagnitude))
        {
            var s = d.Key; var sp = d.Value;
            var label = "<size=12><color=" + (s.Kind == Sites.Boss ? "#f5d07a" : "#efe6cf") + ">" + s.Name + "</color></size>";
            float lh = 17f;
            // Boss labels get a second line with either Defeated or their strength. The strength
            // uses invariant-culture grouping, for example 12,500, and the second line raises the
            // label height to 31.
            if (s.Kind == Sites.Boss) { label += "\n<size=11><color=" + (s.Defeated ? "#9ee377" : "#e8a090") + ">"
                + (s.Defeated ? "Defeated" : "Strength " + Mathf.RoundToInt(Sites.Strength(s)).ToString("N0", System.Globalization.CultureInfo.InvariantCulture))
                + "</color></size>"; lh = 31f; }
            float w = UI.TinyC.CalcSize(new GUIContent(label)).x + 10f;
            // Candidate spots are tried in order: below the dot, above it, right of it, then left
            // of it.
            var cand = new Rect[]
            {
                new Rect(sp.x - w / 2f, sp.y + 13f, w, lh),
                new Rect(sp.x - w / 2f, sp.y - 13f - lh, w, lh),
                new Rect(sp.x + 15f, sp.y - lh / 2f, w, lh),
                new Rect(sp.x - 15f - w, sp.y - lh / 2f, w, lh),
            };
            Rect? at = null;
            foreach (var c in cand) { bool bad = false; foreach (var t in solid) if (t.Overlaps(c)) { bad = true; break; } if (!bad) { at = c; break; } }
            // Bosses that found no free spot try the same four directions farther out. If those
            // also collide, they settle for any spot that only avoids other labels, even over
            // dots.
            if (!at.HasValue && s.Kind == Sites.Boss)
            {
                var alt = new Rect[] {
                    new Rect(sp.x - w / 2f, sp.y + 30f, w, lh), new Rect(sp.x - w / 2f, sp.y - 30f - lh, w, lh),
                    new Rect(sp.x + 34f, sp.y - lh / 2f, w, lh), new Rect(sp.x - 34f - w, sp.y - lh / 2f, w, lh) };
                foreach (var c in alt)
                    if (!solid.Any(t => t.Overlaps(c))) { at = c; break; }
                if (!at.HasValue) foreach (var c in cand.Concat(alt)) { if (points.Any(t => t.Overlaps(c))) continue; at = c; break; }
            }
            // Labels with no free spot are dropped, except for the hovered site, which falls back
            // to the spot below its dot.
            if (at == null && s != hoverSite) continue;
            // The placed label is added to both lists so that later labels avoid it.
            Rect box = at ?? cand[0]; solid.Add(box); points.Add(box);
            UI.Tex(box, UI.White, new Color(0.07f, 0.08f, 0.1f, 0.78f));
            UI.Text(box, label, UI.TinyC);
        }
        // exploration expeditions (their target + the trip)
        foreach (var ex in Expeditions.All)
        {
            Vector2 ep = toS(new Vector3(ex.X, 0f, ex.Z)) - o;
            // Expeditions of kind 1 are red, and all others light blue. The dashed line runs from
            // the current position to the target.
            Color ec = ex.Kind == 1 ? UI.Red : new Color(0.6f, 0.85f, 1f);
            UI.Tex(new Rect(ep.x - 7f, ep.y - 7f, 14f, 14f), UI.Diamond, ec);
            Vector2 tp = toS(new Vector3(ex.TX, 0f, ex.TZ)) - o;
            DrawDashes(ep, tp, ec);
        }
        // scouts
        foreach (var kv in Roster.ScoutZdos)
        {
            // Scouts that are invalid or on a ship are not drawn; the scout being targeted also
            // gets a gold ring.
            if (kv == null || !kv.IsValid() || Scouts.IsAboard(kv)) continue;
            Vector2 sp = toS(kv.GetPosition()) - o;
            UI.Tex(new Rect(sp.x - 5f, sp.y - 5f, 10f, 10f), UI.Dot, Color.white);
            if (kv == scoutTargeting) UI.Tex(new Rect(sp.x - 9f, sp.y - 9f, 18f, 18f), UI.Ring, UI.Gold);
        }
        GUI.EndClip();

        var e = Event.current;
        bool inMap = mr.Contains(e.mousePosition);
        // Scrolling multiplies the zoom by 0.8 (down) or 1.25 (up). The clamp keeps span between
        // 640 m (zoom 8) and 21504 m, the full overview layer.
        if (inMap && e.type == EventType.ScrollWheel)
        {
            // geometric zoom
            mapZoom = Mathf.Clamp(mapZoom * (e.delta.y > 0f ? 0.8f : 1.25f), 5120f / 21504f, 8f);
            e.Use();
        }
        // drag
        if (inMap && e.type == EventType.MouseDown && e.button == 0)
        {
            // The click priority is site, then colony, then the scout order, then drag. While a
            // scout is being targeted, site and colony clicks are ignored so the click becomes a
            // destination.
            if (hoverSite != null && scoutTargeting == null) { OpenSite(hoverSite.Id); e.Use(); return; }
            if (hovPeer != null && scoutTargeting == null) { OpenPlayer(hovPeer.Colony); e.Use(); return; }
            if (scoutTargeting != null)
            {
                // The scout order is cleared after any click in the map, whether it succeeded or
                // not.
                Vector3 clicked = toW(e.mousePosition);
                if (Scouts.IsAboard(scoutTargeting)) Toast("This scout is on a ship right now");
                else if (!Scouts.OnFoot(Scouts.PosOf(scoutTargeting), clicked)) Toast("Scouts can't cross the sea – open a ship at your harbor and send it out to explore");
                else { Scouts.Order(scoutTargeting, SMode.Return, clicked); Toast("Scout sent out"); }
                scoutTargeting = null; e.Use(); return;
            }
            // The drag start position and center are stored, so each drag event recomputes from
            // the start and does not build up rounding drift.
            mapDrag = true; mapDragFrom = e.mousePosition; mapDragCenter = mapCenter;
            e.Use();
        }
        if (mapDrag && e.type == EventType.MouseDrag)
        {
            // Pixel movement is converted to metres with span/mr.width. X is negated so the map
            // follows the mouse, and Y keeps its sign because screen Y is inverted relative to
            // world Z.
            Vector2 d = (e.mousePosition - mapDragFrom) / mr.width * span;
            mapCenter = mapDragCenter + new Vector2(-d.x, d.y);
            e.Use();
        }
        // Releasing the button anywhere ends a drag, even outside the map.
        if (e.type == EventType.MouseUp) mapDrag = false;
        // A right click moves the camera to the world point under the mouse.
        if (inMap && e.type == EventType.MouseDown && e.button == 1)
        { LookAt(toW(e.mousePosition)); e.Use(); return; }

        // tooltips
        if (hoverSite != null)
            tip = "<b>" + hoverSite.Name + "</b>\n" + Sites.KindNames[hoverSite.Kind] + "  ·  " + Sites.StatusName(hoverSite)
                + "\n<color=#b3b0a3>Click to open</color>";
        else if (inMap && tip == null)
            tip = scoutTargeting != null ? "<b>Click where the scout should go</b>"
                : "<color=#b3b0a3>Drag to move  ·  Wheel to zoom  ·  Right click: camera there</color>";

        // the side panel
        float px = mr.xMax + 18f, py = mr.y, pw = r.xMax - px - 22f;
        // The side panel starts to the right of the map and uses the frame's remaining width.
        UI.Text(new Rect(px, py, pw, 20f), "<color=#f5d07a>Known settlements</color>", UI.Small); py += 26f;
        // Discovered sites are listed nearest to home first, with only the first 12 shown.
        var known = Sites.All.Where(s => s.Discovered).OrderBy(s => (Sites.Pos(s) - home).magnitude).ToList();
        if (known.Count == 0) { UI.Text(new Rect(px, py, pw, 80f), "<color=#b3b0a3>None yet. Research Scouting, build a Scout's Lodge and send scouts into the fog.</color>", WrapL); py += 84f; }
        foreach (var s in known.Take(12))
        {
            var row = new Rect(px, py, pw, 34f); bool hv = UI.Hover(row);
            UI.Nine(row, hv ? UI.SlotHi : UI.Slot);
            UI.Tex(new Rect(row.x + 8f, row.y + 11f, 12f, 12f), UI.Dot, Sites.KindColor(s));
            UI.Text(new Rect(row.x + 26f, row.y + 1f, pw - 30f, 18f), "<size=13>" + s.Name + "</size>", UI.Small);
            UI.Text(new Rect(row.x + 26f, row.y + 17f, pw - 30f, 16f), "<size=11><color=#b3b0a3>" + Sites.KindNames[s.Kind] + "  ·  " + Sites.StatusName(s)
                + "  ·  " + Mathf.RoundToInt((Sites.Pos(s) - home).magnitude) + " m</color></size>", UI.Tiny);
            // Clicking a row opens that site and returns at once, skipping the rest of this
            // frame's drawing.
            if (UI.Click(row)) { OpenSite(s.Id); return; }
            py += 38f;
        }
        // scouts
        py += 8f;
        // The header shows the total scout count, while the list below shows at most the first
        // four entries and skips invalid ones.
        int scCount = Roster.ScoutZdos.Count;
        UI.Text(new Rect(px, py, pw, 20f), "<color=#f5d07a>Scouts</color>  <color=#b3b0a3>" + scCount + "</color>", UI.Small); py += 24f;
        foreach (var kv in Roster.ScoutZdos.Take(4))
        {
            if (kv == null || !kv.IsValid()) continue;
            UI.Text(new Rect(px, py, pw - 70f, 20f), "<size=12>" + Scout.StateOf(kv) + "</size>", UI.Tiny);
            // Send only arms targeting; the order itself is issued by the next map click.
            if (UI.Button(new Rect(px + pw - 66f, py - 2f, 66f, 22f), "Send")) scoutTargeting = kv;
            py += 26f;
        }
        if (scoutTargeting != null) UI.Text(new Rect(mr.x, mr.yMax + 2f, mr.width, 20f), "<color=#f5d07a>Click on the map where the scout should go  ·  Esc to cancel</color>", UI.TinyC);
    }

    // dashed line between two points on the map
    private void DrawDashes(Vector2 a, Vector2 b, Color c)
    {
        // Draws small squares at odd steps of 1/n along the segment, with n one step per 10 px
        // capped at 60. A 55 px segment gives n 5 and squares at 1/5 and 3/5; segments under 20 px
        // draw nothing.
        float len = Vector2.Distance(a, b);
        int n = Mathf.Min(60, Mathf.FloorToInt(len / 10f));
        for (int i = 1; i < n; i += 2)
        {
            Vector2 p = Vector2.Lerp(a, b, i / (float)n);
            UI.Tex(new Rect(p.x - 1.5f, p.y - 1.5f, 3f, 3f), UI.White, new Color(c.r, c.g, c.b, 0.7f));
        }
    }

    private static Sprite SiteIcon(SiteData s)
    {
        // Picks a map icon by site kind. Bosses use a trophy chosen by a clamped boss index,
        // tribes use a trophy matching their name prefix, and other kinds use a two-digit banner
        // piece numbered 1 to 10 with fallbacks.
        switch (s.Kind)
        {
            case Sites.Boss: // boss
                string[] tr = { "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader" };
                return Icons.Item(tr[Mathf.Clamp(s.Boss, 0, tr.Length - 1)]);
            case Sites.Trader: return Icons.Item("Coins");
            case Sites.Tribe: return Icons.Item(s.Name.StartsWith("Fuling") ? "TrophyGoblin" : s.Name.StartsWith("Draugr") ? "TrophyDraugr" : s.Name.StartsWith("Drake") ? "TrophyHatchling" : "TrophyGreydwarf");
            case Sites.Dvergr: return Icons.Item("TrophyDvergr") ?? Icons.Item("Iron");
            default: return Icons.Piece("piece_banner" + Mathf.Clamp(s.Banner, 1, 10).ToString("00")) ?? Icons.Item("ShieldWood");
        }
    }

    // ---- a site in detail -------------------------------------------------
    private void DrawSite()
    {
        // A siteOpen id that no longer resolves closes the window.
        var s = Sites.Get(siteOpen); if (s == null) { siteOpen = 0; return; }
        float W = 760f, H = 560f;
        var r = Reg(new Rect((UI.W - W) / 2f, (UI.H - H) / 2f - 20f, W, H));
        UI.Frame(r);
        UI.TextShadow(new Rect(r.x, r.y + 12f, W, 32f), s.Name, UI.Title);
        // Sites of kind 1 also show their leader and personality name.
        UI.Text(new Rect(r.x, r.y + 44f, W, 18f), Sites.KindNames[s.Kind] + (s.Kind == 1 ? "  ·  " + s.Leader + "  ·  " + Sites.PersonalityNames[s.Personality] : ""), UI.TinyC);
        UI.Divider(r.x + 40f, r.y + 70f, W - 80f);
        if (UI.CloseButton(new Rect(r.xMax - 30f - 16f, r.y + 14f, 30f, 30f))) { siteOpen = 0; return; }
        // Map closes the site window and opens the world map.
        if (UI.Button(new Rect(r.x + 20f, r.y + 16f, 92f, 26f), "Map")) { siteOpen = 0; mapOpen = true; return; }

        var medal = new Rect(r.x + 28f, r.y + 92f, 112f, 112f);
        if (UI.Repaint) GUI.DrawTexture(medal, UI.Round);
        UI.Icon(new Rect(medal.x + 23f, medal.y + 23f, 66f, 66f), SiteIcon(s));
        // Clicking the medal moves the camera to the site and closes the window.
        if (UI.Hover(medal)) tip = "Click to focus the camera"; if (UI.Click(medal)) { LookAt(Sites.Pos(s)); siteOpen = 0; return; }
        float x = r.x + 18f, y = medal.yMax + 12f;
        var st = new Rect(x, y, 132f, 28f); UI.PlateBox(st);
        UI.Tex(new Rect(st.x + 10f, st.y + 8f, 12f, 12f), UI.Dot, Sites.KindColor(s));
        UI.Text(new Rect(st.x + 28f, st.y, st.width - 30f, st.height), "<size=13>" + Sites.StatusName(s) + "</size>", UI.Small); y += 38f;
        // Relation is only shown for clans, Dvergr and traders.
        if (s.Kind == Sites.Clan || s.Kind == Sites.Dvergr || s.Kind == Sites.Trader)
        {
            var rel = new Rect(x, y, 132f, 18f);
            UI.Text(rel, "Relation " + Mathf.RoundToInt(s.Relation), UI.TinyC);
            // Maps the -100..100 relation onto the bar fill by offsetting by 100 and dividing by
            // 200.
            UI.Bar(new Rect(x + 4f, y + 18f, 124f, 10f), (s.Relation + 100f) / 200f, s.Relation >= 0 ? UI.FillGreen : UI.FillRed); y += 36f;
        }
        // The distance is measured to home, not to the camera.
        float dist = (Sites.Pos(s) - AnnoWorld.Home).magnitude;
        var di = new Rect(x, y, 132f, 18f);
        UI.Text(di, Mathf.RoundToInt(dist) + " m away", UI.TinyC);
        var ct = new Rect(x, y + 16f, 132f, 18f);
        UI.Text(ct, "<color=#b3b0a3>caravan " + Mathf.RoundToInt(Sites.TravelSeconds(s)) + " s</color>", UI.TinyC);

        // tabs
        float tx = r.x + 172f, ty = r.y + 84f;
        // Tabs are laid out 140 px apart. Clicking one stores its index in siteTab, which persists
        // across frames.
        for (int i = 0; i < SiteTabs.Length; i++)
        {
            var tb = new Rect(tx + i * 140f, ty, 132f, 30f);
            bool on = siteTab == i;
            UI.Nine(tb, on ? UI.SlotOn : (UI.Hover(tb) ? UI.SlotHi : UI.Slot));
            UI.Text(tb, (on ? "<color=#f5d07a>" : "") + SiteTabs[i] + (on ? "</color>" : ""), UI.SmallC);
            if (UI.Click(tb)) siteTab = i;
        }
        float bx2 = tx, by2 = ty + 46f, bw = r.xMax - tx - 26f;
        // The default branch draws the overview for tab 0 and for any out-of-range tab index.
        switch (siteTab)
        {
            default: SiteOverview(s, bx2, by2, bw); break;
            case 1: SiteTrade(s, bx2, by2, bw, r.yMax - 20f); break;
            case 2: SiteDiplomacy(s, bx2, by2, bw); break;
            case 3: SiteAttack(s, bx2, by2, bw); break;
        }
    }
}
