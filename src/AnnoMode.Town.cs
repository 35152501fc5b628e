/*
 * Draws the terrain tray and the town windows of the AnnoMode overlay, and runs a coroutine that
 * puts loose objects back on the ground. The UI methods are immediate-mode: they run on every GUI
 * event, draw and read clicks in the same pass, and keep their choices in fields between calls.
 * OpenTown and OpenMemberBuilding set the window flags and reset the per-window fields. DrawTown
 * then reads those flags, chooses members, storage, deposit or research from townOpen and townTab,
 * and passes the layout area on. TownStorage and TownDeposit share townItem and townN through
 * AmountRow, and townReqT limits how often storage contents are requested from the owner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimAnno;

public partial class AnnoMode : MonoBehaviour
{
    /// <summary>Waits a few frames, then puts every loose object in the rect that floats above or sinks
    /// into the ground back onto it. Mineable stones are left alone.</summary>
    private static IEnumerator SnapLater(Rect r)
    {
        // Each yield of null resumes the coroutine on the next frame, so the scan below runs three
        // frames after the coroutine starts.
        yield return null;
        yield return null;
        yield return null;
        // One object can own several colliders in the box, so the set makes sure each object is
        // handled once.
        var done = new HashSet<GameObject>();
        // The rect's x and y map to world x and z; the height comes from Util.Ground on the next
        // line.
        var center = new Vector3(r.center.x, 0, r.center.y);
        float ground = Util.Ground(center);
        // The box reaches 60 m above and below the ground at the rect's
        // centre and one metre past each side, so objects on sloped edges are still caught;
        // triggers are included because vegetation may carry only trigger colliders.
        foreach (var col in Physics.OverlapBox(new Vector3(center.x, ground, center.z),
            new Vector3(r.width * 0.5f + 1f, 60f, r.height * 0.5f + 1f), Quaternion.identity, ~0, QueryTriggerInteraction.Collide))
        {
            var g = Roads.Vegetation(col);
            // Skips colliders for which Roads.Vegetation gives no object, and objects already
            // handled through another collider.
            if (g == null || !done.Add(g)) continue;
            if (g.GetComponent<MineRock5>() != null) continue; // never move a mineable stone
            var view = g.GetComponent<ZNetView>();
            // Only objects with a valid network view are moved, because the new position is also
            // written to their ZDO.
            if (view == null || !view.IsValid()) continue;
            Vector3 p = g.transform.position;
            float height = Util.Ground(p);
            // With ground at 10.0, an object at 10.1 differs by 0.1 and stays put; one at 10.3 is
            // moved down to 10.0.
            if (Mathf.Abs(height - p.y) < 0.15f) continue; // already on the ground
            // Ownership is claimed before the position changes, so this client holds the network
            // object when its ZDO is written.
            view.ClaimOwnership();
            p.y = height;
            g.transform.position = p;
            // Both the transform and the ZDO are set, so the local object and the networked record
            // agree.
            view.GetZDO().SetPosition(p);
        }
    }

    /// <summary>The terrain tray: raise, lower, smooth, flatten and the village zone,
    /// plus the brush shape, size and strength.</summary>
    private void DrawTerrainTray()
    {
        float gap = 10f;
        int cols = 5;
        // Five 116 px slots, four 10 px gaps and 44 px of padding: 580 + 40 + 44 = 664 px wide.
        float tw = cols * 116f + (cols - 1) * gap + 44f;
        const float th = 340f;
        var tr = Reg(new Rect((UI.W - tw) / 2f, trayTop - th, tw, th));
        UI.Frame(tr);
        UI.TextShadow(new Rect(tr.x, tr.y + 9, tr.width, 28), "Terrain", UI.HeadC);
        UI.Divider(tr.x + 30, tr.y + 44, tr.width - 60);
        // trayTop moves up to this tray's top edge, so any later use of it in the same pass starts
        // above the tray.
        trayTop = tr.y;
        string[] names = { "Raise", "Lower", "Smooth", "Flatten", "Village zone" };
        // Each missing icon falls back to the Hoe item. The order of icon, names and desc must
        // match, because one index selects from all three.
        var icon = new[] { Icons.Piece("raise") ?? Icons.Item("Hoe"), Icons.Item("PickaxeAntler") ?? Icons.Item("Hoe"),
            Icons.Item("Hoe"), Icons.Piece("mud_road") ?? Icons.Item("Hoe"), Icons.Item("Wood") };
        string[] desc =
        {
            "Hold the left mouse button to raise the ground.",
            "Hold the left mouse button to lower the ground.",
            "Evens out bumps and steep rock edges.",
            "Levels the ground to the height where you start the stroke.",
            "Drag out an area and your Vikings level it over time, with soft slopes at the edges. "
            + "Trees on it are cut down for wood.\n\n<color=#b3b0a3>1 Wood per 25 m², up to "
            + Mathf.RoundToInt(VillageZones.MaxSide) + " × " + Mathf.RoundToInt(VillageZones.MaxSide) + " m, on empty land.</color>",
        };
        for (int i = 0; i < cols; i++)
        {
            var rect = new Rect(tr.x + 22 + i * (116f + gap), tr.y + 58, 116f, 132f);
            Name("terrain:" + i, rect);
            // The first four slots cast their index to BrushMode, so the BrushMode order must
            // follow Raise, Lower, Smooth, Flatten. The fifth slot is lit by the zone tool
            // instead.
            bool on = i < 4 ? tool == Tool.Brush && brushMode == (BrushMode)i : tool == Tool.Zone;
            bool h = UI.Hover(rect);
            UI.Nine(rect, on ? UI.SlotOn : h ? UI.SlotHi : UI.Slot, 9);
            UI.Icon(new Rect(rect.x + (rect.width - 56f) / 2, rect.y + 10, 56f, 56f), icon[i], 1f);
            GUI.Label(new Rect(rect.x + 6, rect.y + 56f + 14, rect.width - 12, 36), names[i], WrapC);
            UI.Text(new Rect(rect.x, rect.y + 104, rect.width, 20), i < 4 ? "<color=#9ee377>free</color>" : "<color=#b3b0a3>1 Wood / 25 m²</color>", UI.TinyC);
            if (h)
            {
                tip = "<b>" + names[i] + "</b>\n" + desc[i]
                    + (i < 4 ? "\n\n<color=#b3b0a3>Hold the left mouse button. [ and ] change the size, B switches round/square, "
                      + "Ctrl+Z undoes the last stroke. Up to " + Mathf.RoundToInt(TerrainLimit.Max) + " m up or down from the original ground.</color>" : "");
            }

            if (UI.Click(rect))
            {
                // Clicking the lit slot toggles it off: it ends any running stroke, hides the ring
                // and clears the tool.
                if (on) { EndStroke(); HideRing(); SetTool(Tool.None); }
                else if (i < 4) SelectBrush((BrushMode)i);
                else SetTool(Tool.Zone);
            }
        }
        // The settings rows start 58 + 132 + 14 = 204 px below the tray top, just under the slots.
        float cx = tr.x + 30f, ry = tr.y + 58 + 132f + 14, cw = tr.width - 60f;
        var shapeLabel = new Rect(cx, ry, LabelW, RowH);
        UI.Text(shapeLabel, "Brush shape", UI.Small);
        if (UI.Hover(shapeLabel))
        {
            tip = "<b>Brush shape</b>\nRound: soft hill shape.\nSquare: full strength up to a short soft edge, good for plateaus, walls and straight cliffs.\n\n<color=#b3b0a3>Key: B</color>";
        }
        var round = new Rect(cx + LabelW, ry + 3, 120, 28);
        var square = new Rect(round.xMax + 10, round.y, 120, round.height);
        Name("brushshape:round", round);
        Name("brushshape:square", square);
        UI.Nine(round, !Plugin.BrushSquare.Value ? UI.SlotOn : UI.Hover(round) ? UI.SlotHi : UI.Slot, 9);
        GUI.Label(round, "Round", UI.SmallC);
        UI.Nine(square, Plugin.BrushSquare.Value ? UI.SlotOn : UI.Hover(square) ? UI.SlotHi : UI.Slot, 9);
        GUI.Label(square, "Square", UI.SmallC);
        // Clicking sets the setting directly. The highlight on the next pass follows
        // Plugin.BrushSquare.
        if (UI.Click(round)) Plugin.BrushSquare.Value = false;
        if (UI.Click(square)) Plugin.BrushSquare.Value = true;
        ry += RowH;
        float size = Slider(cx, ref ry, cw, "Brush size", "brushsize", Plugin.BrushSize.Value, 2f, BrushMax,
            v => Mathf.RoundToInt(v) + " m", "Half the width of the terrain brush, up to " + Mathf.RoundToInt(BrushMax) + " m. Keys: [ and ].");
        // The setting is only written when the slider actually moved, and it is rounded to whole
        // metres, so 7.6 becomes 8.
        if (Mathf.Abs(size - Plugin.BrushSize.Value) > 0.01f) Plugin.BrushSize.Value = Mathf.Round(size);
        float str = Slider(cx, ref ry, cw, "Strength", "brushstrength", Plugin.BrushStrength.Value, 0.1f, 4f,
            v => Mathf.RoundToInt(v * 100) + " %", "How fast the brush changes the ground. Up to 400 %.");
        // Strength snaps to steps of 0.05: a slider value of 1.23 gives Round(24.6) = 25, stored
        // as 1.25 and shown as 125 %.
        if (Mathf.Abs(str - Plugin.BrushStrength.Value) > 0.001f) Plugin.BrushStrength.Value = Mathf.Round(str * 20) / 20;
        if (Event.current.type == EventType.MouseUp)
        {
            // A mouse-up only releases a drag held by one of these two sliders, so a drag held by
            // another slider is left alone.
            if (sliderDrag is "brushsize" or "brushstrength")
                sliderDrag = null;
        }
    }

    public static void OpenTown(long colony)
    {
        // Static entry point; without a live Instance there is no window to open, so the call does
        // nothing.
        if (Instance == null) return;
        Instance.townOpen = colony;
        Instance.townOn = true;
        Instance.binfoOn = Instance.playerOn = Instance.mapOpen = Instance.researchOpen = false;
        Instance.siteOpen = 0;
        // Your own town opens on tab 2, the members; another town opens on tab 0, the storage.
        Instance.townTab = colony == Col.Me ? 2 : 0;
        Instance.townItem = null;
        // A zero request time lets TownStorage ask for stock on its first repaint.
        Instance.townReqT = 0;
        Features.Use("mp.member_town");
    }

    /// <summary>Opens the info window for a member's building and closes the other windows.</summary>
    private void OpenMemberBuilding(long colony, ZDOID id)
    {
        binfoColony = colony;
        binfoId = id;
        binfoOn = true;
        // A zero request time makes the building info ask for fresh data right away.
        binfoReqT = 0;
        townOn = playerOn = mapOpen = researchOpen = false;
        siteOpen = 0;
        // The selection is cleared so the building window is the only thing in focus.
        ClearSelection();
    }

    /// <summary>Closes the town and building windows.</summary>
    private void CloseTownWindows() => townOn = binfoOn = false;

    /// <summary>The town members button on the HUD plate, shown in multiplayer or while
    /// your town has members.</summary>
    private void MembersButton(Rect plate)
    {
        // Hidden in single player unless your town already has members.
        if (!Col.Multi && Town.Members.Count == 0) return;
        var btn = Reg(new Rect(plate.x + 10, plate.y + 8, 26, 26));
        bool h = UI.Hover(btn);
        UI.Nine(btn, h ? UI.SlotHi : UI.Slot, 6);
        UI.Tex(new Rect(btn.x + 6, btn.y + 6, 14, 14), UI.Diamond, h || (townOn && townOpen == Col.Me) ? Color.white : UI.Gold);
        if (h)
            tip = "<b>Town members</b>  <color=#b3b0a3>(" + Town.Members.Count + " / " + Town.MaxMembers + ")</color>\nInvite other players into your town and give them a rank. Towns you are a member of are listed here too.";
        if (UI.Click(btn))
        {
            // A second click while your own town is open closes it instead of reopening it.
            if (townOn && townOpen == Col.Me) { townOn = false; return; }
            OpenTown(Col.Me);
        }
    }

    /// <summary>Membership of a peer: their rank in your town or an invitation on the left,
    /// your own membership in their town or their invitation on the right.</summary>
    private void DrawMembership(Peers.Info i, float x, float y, float w)
    {
        Section(x, ref y, w, "Town members");
        string msg = null;
        long colony = i.Colony;
        // The peer's rank in your town. Rank.None means they are not a member, which switches to
        // the invitation controls.
        Rank mine = Town.RankOf(i.Player);
        var mem = new Rect(x, y, w / 2 - 10, SelRowH);
        if (mine > Rank.None)
        {
            UI.Text(new Rect(mem.x, mem.y, 170, SelRowH), "In your town: <color=#f5d07a>" + Town.RankName((int)mine) + "</color>", UI.Small);
            // The arrows step the rank by one enum value between Citizen and CoOwner. SetRank
            // returns a message or null, and a null leaves msg unset unless a fallback is given.
            if (UI.Button(new Rect(mem.x + 176, mem.y, 28, 28), "<", interactable: mine > Rank.Citizen)) msg = Town.SetRank(i.Player, mine - 1);
            if (UI.Button(new Rect(mem.x + 208, mem.y, 28, 28), ">", interactable: mine < Rank.CoOwner)) msg = Town.SetRank(i.Player, mine + 1);
            // A null result from SetRank means the removal went through, so the fallback text is
            // shown instead.
            if (UI.Button(new Rect(mem.x + 242, mem.y, mem.width - 242, 28), "Remove", danger: true)) msg = Town.SetRank(i.Player, Rank.None) ?? i.Owner + " was removed";
            if (UI.Hover(new Rect(mem.x, mem.y, 240, SelRowH))) tip = "<b>" + Town.RankName((int)mine) + "</b>\n" + Town.RankRights[(int)mine];
        }
        else
        {
            UI.Text(new Rect(mem.x, mem.y, 90, SelRowH), "Invite as", UI.Small);
            // inviteRank is a field, so the chosen rank stays between passes and between peers.
            if (UI.Button(new Rect(mem.x + 76, mem.y, 28, 28), "<", interactable: inviteRank > Rank.Citizen)) inviteRank--;
            UI.Text(new Rect(mem.x + 104, mem.y, 80, SelRowH), "<color=#f5d07a>" + Town.RankName((int)inviteRank) + "</color>", UI.SmallC);
            if (UI.Button(new Rect(mem.x + 184, mem.y, 28, 28), ">", interactable: inviteRank < Rank.CoOwner)) inviteRank++;
            // Inviting needs the peer online. InviteOrRank returns an error or null, and null
            // leads to the confirmation text.
            if (UI.Button(new Rect(mem.x + 218, mem.y, mem.width - 218, 28), "Invite", interactable: i.Online))
            {
                var err = Town.InviteOrRank(colony, inviteRank);
                msg = err ?? "Invitation sent – " + i.Owner + " has " + Mathf.RoundToInt(Town.InviteSecs) + " s to accept";
            }
            if (UI.Hover(new Rect(mem.x, mem.y, w / 2 - 10, SelRowH)))
                tip = "<b>Invite into your town as " + Town.RankName((int)inviteRank) + "</b>\n" + Town.RankRights[(int)inviteRank]
                    + "\n<color=#b3b0a3>Members can only act while you are online. They keep their own town.</color>";
        }

        var own = new Rect(x + w / 2 + 10, y, w / 2 - 10, SelRowH);
        Rank theirs = Town.MyRankIn(colony);
        // The first pending invitation from this peer's colony, or null if there is none.
        var inv = Town.Incoming.FirstOrDefault(o => o.Colony == colony);
        if (theirs > Rank.None)
        {
            UI.Text(new Rect(own.x, own.y, 150, SelRowH), "You are <color=#f5d07a>" + Town.RankName((int)theirs) + "</color>", UI.Small);
            // The method returns right after switching windows, so nothing more of this panel is
            // drawn and no toast is shown.
            if (UI.Button(new Rect(own.x + 150, own.y, 110, 28), "Open town")) { OpenTown(colony); return; }
            if (UI.Button(new Rect(own.x + 266, own.y, own.width - 266, 28), "Leave", danger: true, interactable: i.Online)) msg = Town.Leave(colony) ?? "You left " + i.Name;
        }
        else if (inv != null)
        {
            UI.Text(new Rect(own.x, own.y, 170, SelRowH), "Invites you as <color=#f5d07a>" + Town.RankName((int)inv.Rank) + "</color>", UI.Small);
            if (UI.Button(new Rect(own.x + 176, own.y, 86, 28), "Accept")) msg = Town.Accept(inv) ?? "Accepted";
            // Decline gives no result here, so the message is always set.
            if (UI.Button(new Rect(own.x + 268, own.y, own.width - 268, 28), "Decline", danger: true)) { Town.Decline(inv); msg = "Declined"; }
        }
        else
            UI.Text(own, "<color=#b3b0a3>You are not a member of their town</color>", UI.Small);
        // At most one toast per pass; if several buttons fired, the last one's message wins.
        if (msg != null) Toast(msg);
    }

    /// <summary>The town window: the members of your own town, or the storage, deposit
    /// and research tabs of a town you are a member of.</summary>
    private void DrawTown()
    {
        bool mine = townOpen == Col.Me;
        var i = mine ? null : Peers.Of(townOpen);
        Rank rank = Town.MyRankIn(townOpen);

        // The window closes itself once the peer is gone or you are no longer a member of their
        // town.
        if (!mine && (i == null || rank == Rank.None)) { townOn = false; return; }

        float w = 760, h = 540;
        var win = Reg(new Rect((UI.W - w) / 2, (UI.H - h) / 2 - 20, w, h));
        UI.Frame(win);
        string owner = mine ? Peers.ColonyName() : i.Name;
        UI.TextShadow(new Rect(win.x, win.y + 12, w, 32), "<color=#f2bfff>" + owner + "</color>", UI.Title);
        string sub = mine ? "Your town  ·  " + Town.Members.Count + " / " + Town.MaxMembers + " members"
            : i.Owner + "  ·  " + (i.Online ? "online" : "offline – resting, nothing can be done")
              + "  ·  you are " + Town.RankName((int)rank);
        UI.Text(new Rect(win.x, win.y + 44, w, 18), sub, UI.TinyC);
        UI.Divider(win.x + 40, win.y + 70, w - 80);
        if (UI.CloseButton(new Rect(win.xMax - 46, win.y + 14, 30f, 30f))) { townOn = false; return; }
        // Look moves the view to the peer's home and closes the window.
        if (!mine && UI.Button(new Rect(win.x + 20, win.y + 16, 92, 26), "Look")) { LookAt(i.Home); townOn = false; return; }

        float cx = win.x + 30f, cy = win.y + 84;
        float cw = w - 60f;
        if (!mine)
        {
            // The tab width divides the row evenly among TownTabs, leaving 30 px for the
            // gaps.
            float tab = (cw - 30f) / TownTabs.Length;
            for (int t = 0; t < TownTabs.Length; t++)
            {
                var r = new Rect(cx + t * (tab + 10), cy, tab, SelRowH);
                UI.Nine(r, townTab == t ? UI.SlotOn : UI.Hover(r) ? UI.SlotHi : UI.Slot, 9);
                UI.Text(r, TownTabs[t], UI.SmallC);
                // Changing tab clears the selected good, the request timer and the scroll
                // position.
                if (UI.Click(r)) { townTab = t; townItem = null; townReqT = 0; townScroll = Vector2.zero; }
            }
            cy += 44;
        }
        var area = new Rect(cx, cy, cw, win.yMax - cy - 20);
        // Members are shown for your own town and on tab 2. This check comes before the online
        // check, so members stay visible while the owner is offline.
        if (mine || townTab == 2)
        {
            TownMembers(mine, i, rank, area);
            return;
        }
        // Storage, deposit and research need the owner online, so an offline town shows only a
        // resting note.
        if (!i.Online)
        {
            UI.Text(area, "<color=#b3b0a3>" + i.Name + " is resting while " + i.Owner + " is offline.</color>", UI.SmallC);
            return;
        }
        // Tab 0 is storage and tab 1 is deposit; any other index goes to research.
        if (townTab == 0) TownStorage(i, rank, area);
        else if (townTab == 1) TownDeposit(i, rank, area);
        else TownResearch(i, rank, area);
    }

    /// <summary>Goods in their storage; with the right rank you can take some.</summary>
    private void TownStorage(Peers.Info i, Rank rank, Rect area)
    {
        Town.Stocks.TryGetValue(i.Colony, out var st);
        // Stock is requested at most every 3 s, and only on repaint events, because OnGUI runs
        // several times per frame for different events.
        if (Time.time >= townReqT && UI.Repaint)
        {
            townReqT = Time.time + 3f;
            Town.RequestStock(i.Colony);
        }
        // Until the first reply for this colony arrives there is no entry, so a waiting note is
        // shown.
        if (st == null)
        {
            UI.Text(area, "<color=#b3b0a3>asking " + i.Owner + "...</color>", UI.SmallC);
            return;
        }
        float x = area.x, y = area.y, w = area.width;
        // Goods with zero or less are dropped and the rest sorted largest first. At most 48 are
        // drawn, four rows of twelve.
        var list = st.Goods.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).ToList();
        if (list.Count == 0) { UI.Text(new Rect(x, y, w, 24), "<color=#b3b0a3>The storage is empty</color>", UI.Small); return; }

        // Without the Take right the grid is read-only: clicks do not select a good and no take
        // row appears.
        bool can = Town.May(rank, Town.Right.Take);
        UI.Text(new Rect(x, y, w, 20), "<color=#b3b0a3>" + (can ? "Click a good to take some into your inventory." : "Read only – taking goods needs the rank Co-owner.")
            + "  Up to " + st.Cap + " per good.</color>", UI.Tiny);
        y += 24;
        int cols = 12;
        int i2 = 0;
        float cell = 50, gap = 6;
        foreach (var kv in list.Take(48))
        {
            // Cells fill row by row. Index 13 is column 1 of row 1, so it sits 56 px right of and
            // 56 px below the first cell.
            var cellR = new Rect(x + (i2 % cols) * (cell + gap), y + (i2 / cols) * (cell + gap), cell, cell);
            UI.GoodSlot(cellR, Icons.Item(kv.Key), UI.Fmt(kv.Value), 0, townItem == kv.Key);
            if (UI.Hover(cellR)) tip = "<b>" + Defs.Nice(kv.Key) + "</b>\n" + kv.Value + " in storage";
            if (can && UI.Click(cellR)) townItem = kv.Key;
            i2++;
        }
        // y moves past every used row: 13 goods give CeilToInt(13 / 12) = 2 rows, so 2 × 56 + 10 =
        // 122 px.
        y += Mathf.CeilToInt(i2 / (float)cols) * (cell + gap) + 10;
        if (can && townItem != null)
        {
            // If the good is no longer in stock, have stays 0 and the take button is disabled.
            st.Goods.TryGetValue(townItem, out int have);
            AmountRow(x, ref y, w, townItem, have, "in storage");
            // The amount is clamped to the stock: with townN 50 and 30 in storage, 30 are asked
            // for. A null result from Take means the request was sent, so a waiting note is shown.
            if (UI.Button(new Rect(x, y, 220, RowH), "Take " + Mathf.Min(townN, have) + " " + Defs.Nice(townItem), interactable: have > 0))
                Toast(Town.Take(i.Colony, townItem, Mathf.Min(townN, have)) ?? "Asking " + i.Owner + "...");
        }
    }

    private void TownDeposit(Peers.Info i, Rank rank, Rect area)
    {
        float x = area.x, y = area.y, w = area.width;
        // Depositing needs the Deposit right of your rank in that town.
        if (!Town.May(rank, Town.Right.Deposit))
        {
            UI.Text(new Rect(x, y, w, 24), "<color=#b3b0a3>Putting goods into their storage needs the rank Citizen.</color>", UI.Small);
            return;
        }
        var list = Town.InventoryGoods();
        if (list.Count == 0) { UI.Text(new Rect(x, y, w, 24), "<color=#b3b0a3>Your inventory has no goods (materials and food).</color>", UI.Small); return; }
        UI.Text(new Rect(x, y, w, 20), "<color=#b3b0a3>Goods in your inventory. Click one, pick the amount and put it into " + i.Name + "'s storage.</color>", UI.Tiny);
        y += 24;
        int cols = 12;
        int n = 0;
        float cell = 50, gap = 6;
        foreach (var kv in list.Take(48))
        {
            var cellR = new Rect(x + (n % cols) * (cell + gap), y + (n / cols) * (cell + gap), cell, cell);
            UI.GoodSlot(cellR, Icons.Item(kv.Key), UI.Fmt(kv.Value), 0, townItem == kv.Key);
            if (UI.Hover(cellR)) tip = "<b>" + Defs.Nice(kv.Key) + "</b>\n" + kv.Value + " in your inventory";
            if (UI.Click(cellR)) townItem = kv.Key;
            n++;
        }
        y += Mathf.CeilToInt(n / (float)cols) * (cell + gap) + 10;
        // The amount row and button only appear once a good has been clicked.
        if (townItem == null) return;
        // The count is read from the inventory on every pass, so the clamp below follows items
        // used up meanwhile.
        int have = Town.InInventory(townItem);
        AmountRow(x, ref y, w, townItem, have, "in your inventory");
        if (UI.Button(new Rect(x, y, 220, RowH), "Put in " + Mathf.Min(townN, have) + " " + Defs.Nice(townItem), interactable: have > 0))
            Toast(Town.Deposit(i.Colony, townItem, Mathf.Min(townN, have)) ?? "Sending to " + i.Name + "...");
    }

    private void AmountRow(float x, ref float y, float cw, string item, int have, string where)
    {
        var row = new Rect(x, y, cw, 44);
        UI.Nine(row, UI.Slot, 9);
        UI.Icon(new Rect(row.x + 12, row.y + 8, 28, 28), Icons.Item(item), 1f);
        UI.Text(new Rect(row.x + 48, row.y + 3, 300, 22), Defs.Nice(item), UI.Small);
        UI.Text(new Rect(row.x + 48, row.y + 23, 300, 18), "<color=#b3b0a3>" + have + " " + where + "</color>", UI.Tiny);
        // Shift steps by 50, otherwise by 10 from 50 upward and by 5 below. Pressing + at 45 gives
        // 50, and the next + gives 60.
        int step = In.Shift ? 50 : townN >= 50 ? 10 : 5;
        float mx = row.xMax - 160;
        // The amount never goes below 1.
        if (UI.Button(new Rect(mx, row.y + 8, RowH, 28), "-")) townN = Mathf.Max(1, townN - step);
        UI.Text(new Rect(mx + 36, row.y, 74, 44), "<size=16>" + townN + "</size>", UI.SmallC);
        // The amount never goes above Town.MaxTransfer.
        if (UI.Button(new Rect(mx + 112, row.y + 8, RowH, 28), "+")) townN = Mathf.Min(Town.MaxTransfer, townN + step);
        // y moves past the 44 px row plus 8 px of space, so the caller's button goes below it.
        y += 52;
    }
}
