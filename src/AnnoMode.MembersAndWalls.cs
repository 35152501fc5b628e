/*
 * Draws the town pages and windows for multiplayer membership, and runs the wall tool. For another
 * player's town, most values come from caches in Peers and Town that fill in from replies sent by
 * that town's owner PC. Actions go through Town calls that return a message string; the code
 * treats a null return as nothing to report. Several fields carry state between frames. The
 * foreign squad is held in fSquadColony and fSquadBid, the building window in binfoColony and
 * binfoId, and the wall tool in wallDef, wallStarted and wallStart. SelectWall or
 * SelectForeignSquad must set these before UpdateWall, ForeignSquadInput or ForeignSquadPanel can
 * act.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        /// <summary>
        /// Shows either your own town (own true, acting as Owner) or the town in i (acting with
        /// rank). It draws the member list, an invite section when you may manage, and, on your own
        /// page, the other towns you belong to.
        /// </summary>
        private void TownMembers(bool own, Peers.Info i, Rank rank, Rect area)
        {
            // Holds the message of the button handled this pass and is shown once at the end, so
            // if several assignments happen, the last one is shown.
            string flash = null;
            float bw = area.x, y = area.y, w = area.width;
            var rows = new List<KeyValuePair<long, int>>();
            var names = new Dictionary<long, string>();
            if (own)
            {
                foreach (var m in Town.Members)
                {
                    rows.Add(new KeyValuePair<long, int>(m.Id, m.Rank));
                    names[m.Id] = m.Name;
                }
            }
            else
            {
                // For a foreign town, the rows are the player id to rank pairs the peer reported,
                // and the names come from its separate name map.
                rows.AddRange(i.Members.Select(kv => kv));
                foreach (var kv in i.MemberNames) names[kv.Key] = kv.Value;
            }
            // Your own town is always managed as Owner. mayManage gates both the rank buttons and
            // the invite section.
            var actor = own ? Rank.Owner : rank;
            bool mayManage = Town.May(actor, Town.Right.Manage);

            Section(bw, ref y, w, (own ? "Members of your town" : "Members of " + i.Name) +
                "  <color=#b3b0a3>(" + rows.Count + " / " + Town.MaxMembers + ")</color>");
            if (!own) { UI.Text(new Rect(bw, y, w, 26f), "<color=#f5d07a>Owner</color>   " + i.Owner, UI.Small); y += 28f; }

            // The empty note is extra: the loop below simply draws nothing for an empty list.
            if (rows.Count == 0)
            {
                UI.Text(new Rect(bw, y, w, 24f),
                    "<color=#b3b0a3>No members yet. Open another player's town (click its name plate) and invite them.</color>", UI.Small);
                y += SelRowH;
            }
            long me = Col.PlayerId();
            // Sorted by the numeric rank value, highest first.
            foreach (var kv in rows.OrderByDescending(kv => kv.Value))
            {
                long pid = kv.Key;
                var rk = (Rank)kv.Value;
                names.TryGetValue(pid, out var who);
                var info = Peers.All.Values.FirstOrDefault(p => p != null && p.Player == pid);
                // You always count as online. Others are online only if a known peer with that
                // player id says so.
                bool online = pid == me || (info != null && info.Online);
                var row = new Rect(bw, y, w, SelRowH);
                UI.Nine(row, UI.Slot, 9);
                // A member with no known name is shown as "Player" followed by the id.
                UI.Text(new Rect(row.x + 12f, row.y, 260f, SelRowH),
                    (string.IsNullOrEmpty(who) ? "Player " + pid : who) + (pid == me ? "  <color=#b3b0a3>(you)</color>" : "") +
                    "  <color=#b3b0a3>" + (online ? "online" : "offline") + "</color>", UI.Small);
                UI.Text(new Rect(row.x + 280f, row.y, 120f, SelRowH), "<color=#f5d07a>" + Town.RankName((int)rk) + "</color>", UI.Small);
                if (UI.Hover(new Rect(row.x + 280f, row.y, 120f, SelRowH)))
                    tip = "<b>" + Town.RankName((int)rk) + "</b>\n" + Town.RankRights[(int)rk];
                // Buttons appear only for other members, and only when the actor may set this
                // member's current rank at all (MaySetRank from rk to rk).
                if (mayManage && pid != me && Town.MaySetRank(actor, rk, rk))
                {
                    float bx = row.xMax - 250f;
                    // The "<" button is enabled while the rank value is above 1, so it never steps
                    // down to None. The ">" button is enabled only if the actor may grant rk+1.
                    // For example, with rk 2, "<" asks for 1 and ">" asks for 3.
                    if (UI.Button(new Rect(bx, row.y + 2f, 30f, 26f), "<", false, (int)rk > 1))
                        flash = SetRankFrom(own, i, pid, (Rank)((int)rk - 1));
                    if (UI.Button(new Rect(bx + 34f, row.y + 2f, 30f, 26f), ">", false, Town.MaySetRank(actor, rk, (Rank)((int)rk + 1))))
                        flash = SetRankFrom(own, i, pid, (Rank)((int)rk + 1));
                    // Removing sets Rank.None. For your own town, a null result becomes "Removed";
                    // a foreign town already turns null into an "Asking" message in SetRankFrom.
                    if (UI.Button(new Rect(bx + 72f, row.y + 2f, 172f, 26f), "Remove", true, true))
                        flash = SetRankFrom(own, i, pid, Rank.None) ?? "Removed";
                }
                // The row rect is SelRowH tall, but rows advance by RowH.
                y += RowH;
            }

            // People to invite: players known online who aren't already members.
            if (mayManage && (own || i.Online))
            {
                // inviteRank is a field, so the chosen rank persists across frames and across
                // towns.
                y += 8f; Section(bw, ref y, w, "Invite");
                UI.Text(new Rect(bw, y, 70f, 28f), "as", UI.Small);
                // Same stepper rules as the member rows: it goes no lower than value 1, and higher
                // only while the actor may grant the next rank to a non-member.
                if (UI.Button(new Rect(bw + 30f, y, 28f, 28f), "<", false, (int)inviteRank > 1))
                    inviteRank = (Rank)((int)inviteRank - 1);
                UI.Text(new Rect(bw + 58f, y, 90f, 28f), "<color=#f5d07a>" + Town.RankName((int)inviteRank) + "</color>", UI.SmallC);
                if (UI.Button(new Rect(bw + 148f, y, 28f, 28f), ">", false, Town.MaySetRank(actor, Rank.None, (Rank)((int)inviteRank + 1))))
                    inviteRank = (Rank)((int)inviteRank + 1);
                // If a rank kept from an earlier view is not grantable by the current actor, it
                // falls back to Builder.
                if (!Town.MaySetRank(actor, Rank.None, inviteRank)) inviteRank = Rank.Builder;
                UI.Text(new Rect(bw + 186f, y, w - 186f, 28f), "<color=#b3b0a3>" + Town.RankRights[(int)inviteRank] + "</color>", UI.Tiny);
                y += 36f;
                // The owner is never offered as a candidate: that is you on your own page, or the
                // town's player otherwise.
                long ownerPid = own ? me : i.Player;
                // Candidates are online peers with a nonzero player id that are not the owner, not
                // already listed in rows, and not you.
                var cand = Peers.All.Values.Where(p => p != null && p.Online && p.Player != 0 && p.Player != ownerPid &&
                    !rows.Any(rw => rw.Key == p.Player) && p.Player != me).ToList();
                if (cand.Count == 0) UI.Text(new Rect(bw, y, w, 24f), "<color=#b3b0a3>No other player online to invite.</color>", UI.Small);
                // Only the first four candidates are drawn; there is no scrolling here.
                foreach (var p in cand.Take(4))
                {
                    UI.Text(new Rect(bw, y, w - 160f, 28f), p.Owner + "  <color=#b3b0a3>" + p.Name + "</color>", UI.Small);
                    if (UI.Button(new Rect(bw + w - 150f, y, 150f, 28f), "Invite", false, true))
                    {
                        // Your own town invites through the candidate's colony id. For a foreign
                        // town, the request goes to its owner with the candidate's player id.
                        string r = own ? Town.InviteOrRank(p.Colony, inviteRank)
                                       : Town.ManageIn(i.Colony, p.Player, inviteRank);
                        flash = r ?? "Invitation sent to " + p.Owner;
                    }
                    y += RowH;
                }
            }

            // Towns you belong to.
            var mine = Town.MemberTowns();
            // This is listed only on your own page and is capped at three towns.
            if (own && mine.Count > 0)
            {
                y += 8f;
                Section(bw, ref y, w, "Towns you are a member of");
                foreach (var p in mine.Take(3))
                {
                    UI.Text(new Rect(bw, y, w - 160f, 28f),
                        p.Name + "  <color=#b3b0a3>" + Town.RankName((int)Town.MyRankIn(p.Colony)) + ", " +
                        (p.Online ? "online" : "resting") + "</color>", UI.Small);
                    // Opening returns at once, so the rest of this pass and the pending toast are
                    // skipped.
                    if (UI.Button(new Rect(bw + w - 150f, y, 150f, 28f), "Open", false, true)) { OpenTown(p.Colony); return; }
                    y += RowH;
                }
            }
            if (flash != null) Toast(flash);
        }

        /// <summary>
        /// Applies a rank change directly for your own town. For a foreign town it sends the
        /// request to that town's owner, and a null reply becomes an "Asking" message because the
        /// result arrives later.
        /// </summary>
        private static string SetRankFrom(bool own, Peers.Info i, long player, Rank r)
        {
            if (own) return Town.SetRank(player, r);
            string asked = Town.ManageIn(i.Colony, player, r);
            return asked != null ? asked : "Asking " + i.Owner + "...";
        }

        // Another town's techs, asked from the owner's PC like a member building's window.
        private void TownResearch(Peers.Info i, Rank rank, Rect area)
        {
            Town.Techs t;
            // t stays null until the owner PC has answered at least once.
            Town.TechsOf.TryGetValue(i.Colony, out t);
            // Re-requests at most every 6 seconds, and only during the Repaint event, since OnGUI
            // runs several events per frame and each would otherwise send a request.
            if (Time.time >= townReqT && UI.Repaint) { townReqT = Time.time + 6f; Town.RequestTechs(i.Colony); }
            if (t == null) { UI.Text(area, "<color=#b3b0a3>asking " + i.Owner + "...</color>", UI.SmallC); return; }
            bool mayResearch = Town.May(rank, Town.Right.Research);
            UI.Text(new Rect(area.x, area.y, area.width, 20f),
                "<color=#b3b0a3>" + t.Knowledge + " knowledge in " + i.Name + ".  " +
                (mayResearch ? "Research is paid by their town." : "Researching needs the rank Co-owner.") +
                "  Their ages and goods decide what works.</color>", UI.Tiny);
            // Lists techs marked Ready that this town has not finished, ordered by Row, then
            // Branch.
            var list = Tech.All.Where(t2 => t2.Ready && !t.Done.Contains(t2.Id))
                .OrderBy(t2 => t2.Row).ThenBy(t2 => t2.Branch).ToList();
            // The content height is one RowH per tech, for example 10 techs give 10 × RowH. The
            // width leaves 24 px for the scrollbar.
            var inner = new Rect(0f, 0f, area.width - 24f, list.Count * RowH);
            var view = new Rect(area.x, area.y + 26f, area.width, area.height - 26f);
            townScroll = GUI.BeginScrollView(view, townScroll, inner);
            for (int k = 0; k < list.Count; k++)
            {
                var d = list[k];
                // Rows use coordinates inside the scroll view, starting at 0.
                var row = new Rect(0f, k * RowH, inner.width, SelRowH);
                UI.Nine(row, UI.Slot, 9);
                // Row-1 is clamped into the Roman array, so a Row of 0 or less shows the first
                // numeral and too large a Row shows the last.
                UI.Text(new Rect(row.x + 12f, row.y, 300f, SelRowH), d.Name + "  <color=#b3b0a3>" +
                    Ages.Roman[Mathf.Clamp(d.Row - 1, 0, Ages.Roman.Length - 1)] + " · " + d.Branch + "</color>", UI.Small);
                // For example, a cost of 40 with one good reads "40 knowledge, " followed by the
                // amount and the good's nice name. With no goods it reads just "40 knowledge".
                string goods = d.Cost + " knowledge" + (d.Goods.Count > 0 ? ", " + string.Join(", ",
                    d.Goods.Select(kv => kv.Value + " " + Defs.Nice(kv.Key)).ToArray()) : "");
                UI.Text(new Rect(row.x + 310f, row.y, row.width - 440f, SelRowH),
                    "<size=12><color=#b3b0a3>" + goods + "</color></size>", UI.Small);
                // Inside the scroll view, the mouse position is in the same local coordinates as
                // row.
                if (row.Contains(Event.current.mousePosition))
                    tip = "<b>" + d.Name + "</b>\n" + d.Desc;
                // Only knowledge is checked to enable the button; goods are left to the owner's
                // town.
                if (mayResearch && UI.Button(new Rect(row.xMax - 120f, row.y + 2f, 116f, 26f), "Research", false, t.Knowledge >= d.Cost))
                    Toast(Town.Research(i.Colony, d.Id) ?? "Asking " + i.Owner + "...");
            }
            // Closes the scroll view begun above; every Begin needs its End.
            GUI.EndScrollView();
        }

        // Another member's building: read what their town's PC reports; change it only if your
        // rank allows it.
        private void DrawMemberBuilding()
        {
            // binfoColony and binfoId are set when the window is opened and name the town and the
            // building.
            var info = Peers.Of(binfoColony);
            var rank = Town.MyRankIn(binfoColony);
            // The window closes itself if the town is no longer known or you no longer hold a rank
            // there.
            if (info == null || rank == 0) { binfoOn = false; return; }
            // Asks again every 3 seconds, during Repaint only, and only while the owner is online.
            if (Time.time >= binfoReqT && UI.Repaint && info.Online)
            { binfoReqT = Time.time + 3f; Town.RequestInfo(binfoColony, binfoId); }
            Town.BInfo b;
            // b is null until a reply for this building id exists.
            Town.Infos.TryGetValue(binfoId, out b);

            float W = 520f, H = 250f;
            var w = Reg(new Rect((UI.W - W) / 2, (UI.H - H) / 2, W, H));
            UI.Frame(w);
            UI.TextShadow(new Rect(w.x, w.y + 12f, W, 32f),
                b != null && b.Name.Length > 0 ? b.Name : "Building", UI.Title);
            UI.Text(new Rect(w.x, w.y + 44f, W, 18f),
                "<color=#f2bfff>" + info.Name + "</color>  ·  you are " + Town.RankName((int)rank), UI.TinyC);
            UI.Divider(w.x + 40, w.y + 70, W - 80);
            if (UI.CloseButton(new Rect(w.xMax - 46f, w.y + 14f, 30f, 30f))) { binfoOn = false; return; }

            float cx = w.x + 30f, cy = w.y + 86f, cw = W - 60;
            // The checks run in order: owner offline, no reply yet, building gone. Each shows one
            // line and stops.
            if (!info.Online)
            { UI.Text(new Rect(cx, cy, cw, 24f), "<color=#b3b0a3>" + info.Owner + " is offline – the town is resting.</color>", UI.Small); return; }
            if (b == null)
            { UI.Text(new Rect(cx, cy, cw, 24f), "<color=#b3b0a3>asking " + info.Owner + "...</color>", UI.Small); return; }
            if (b.Gone)
            { UI.Text(new Rect(cx, cy, cw, 24f), "<color=#b3b0a3>This building is not in " + info.Name + "'s list.</color>", UI.Small); return; }

            UI.Text(new Rect(cx, cy, cw, 24f), b.Status.Length > 0 ? b.Status : "<color=#b3b0a3>no status</color>", UI.Small);
            cy += 26f;
            UI.Text(new Rect(cx, cy, cw, 22f), "<color=#b3b0a3>" + b.Detail + "</color>", UI.Small);
            cy += RowH;

            string msg = null;
            if (b.Recipes.Count > 0)
            {
                // Choice 0 means Auto, and 1..Count pick recipes 1-based. With 2 recipes, clicks
                // cycle 0→1→2→0 through (Choice+1) % (Count+1).
                string now = b.Choice > 0 && b.Choice <= b.Recipes.Count ? b.Recipes[b.Choice - 1] : "Auto";
                var r = new Rect(cx, cy, 240f, 30f);
                if (Town.May(rank, Town.Right.Production))
                {
                    // After a change, binfoReqT is pulled to half a second ahead so the new state
                    // is fetched sooner than the usual 3 seconds.
                    if (UI.Button(r, "Makes: " + now + "  ›", false, true))
                    { msg = Town.SetRecipe(binfoColony, binfoId, (b.Choice + 1) % (b.Recipes.Count + 1)); binfoReqT = Time.time + 0.5f; }
                }
                else UI.Text(r, "Makes: " + now + "  <color=#b3b0a3>(Builder can change it)</color>", UI.Small);
            }
            if (Town.May(rank, Town.Right.Demolish))
            {
                var dr = new Rect(w.xMax - 170f, w.yMax - 52f, 140f, 34f);
                // Demolish closes the window at once, without waiting for the owner's reply.
                if (UI.Button(dr, "Demolish", true, true)) { msg = Town.Demolish(binfoColony, binfoId) ?? "Asking " + info.Owner + "..."; binfoOn = false; }
                if (UI.Hover(dr))
                    tip = "<b>Demolish</b>\nHalf the cost goes back to " + info.Name + "'s storage. Only works while " + info.Owner + " is near the building (it has to be loaded on their PC).";
            }
            UI.Text(new Rect(cx, w.yMax - 44f, cw - 160f, 20f), "<color=#b3b0a3>Read only – this window shows what " + info.Owner + "'s town reports.</color>", UI.Tiny);
            // Any message from a recipe change or demolition is shown as a single toast.
            if (msg != null) Toast(msg);
        }

        // A click on a piece of another town you belong to: selects its squad or opens its
        // building window. False when the piece is not one of those.
        private bool MemberClick(Collider col)
        {
            // Only networked objects of another town count; anything else returns false so the
            // caller can handle the click.
            var znv = col.GetComponentInParent<ZNetView>();
            if (znv == null || !Col.Foreign(znv)) return false;
            long c;
            // RankFor also gives the town's colony id in c. A rank of 0 means you are not a
            // member.
            var rk = Town.RankFor(znv, out c);
            if (rk == 0) return false;
            var z = znv.GetZDO();
            // Soldiers need the Orders right, and archers are never selected this way. The squad
            // is keyed by the hut id stored on the unit.
            if (z.GetBool("anno_soldier", false))
            {
                if (!Town.May(rk, Town.Right.Orders) || z.GetBool("anno_archer", false)) return false;
                SelectForeignSquad(c, z.GetInt("anno_hbid", 0));
                return true;
            }
            // Anything that is not a soldier must resolve to a known building, else the click is
            // not handled here.
            var found = ForeignBuildingOf(znv);
            if (found == null) return false;
            OpenMemberBuilding(c, found.Id);
            return true;
        }

        private static AnnoBuilding ForeignBuildingOf(ZNetView nv)
        {
            // A piece that carries the building component directly wins. Otherwise its "anno_grp"
            // value is matched with a known foreign building of the same group and colony, where 0
            // means no group.
            var b = nv.GetComponentInParent<AnnoBuilding>();
            if (b != null) return b;
            int g = nv.GetZDO().GetInt("anno_grp", 0);
            if (g == 0) return null;
            long c = Col.Of(nv);
            return AnnoBuilding.Others.FirstOrDefault(x => x != null && x.Valid && x.Group == g && x.Colony == c);
        }

        // Another town's units: orders go to their town's PC, which carries them out.
        private void SelectForeignSquad(long colony, int bid)
        {
            // A unit with no hut id cannot form a squad, so nothing is selected.
            if (bid == 0) return;
            // Your own selection is cleared first, so only one kind of selection is active.
            ClearSelection();
            fSquadColony = colony; fSquadBid = bid;
            Features.Use("mp.member_orders");
        }

        private void ClearForeignSquad() { fSquadColony = 0; fSquadBid = 0; }
        /// <summary>
        /// The hut id alone marks the selection; 0 means none.
        /// </summary>
        private bool ForeignSquadSelected { get { return fSquadBid != 0; } }

        private List<ForeignUnit> ForeignSquad()
        {
            long c = fSquadColony; int bid = fSquadBid;
            // Recomputed on every call: the non-civilian units of that colony sharing the hut id,
            // which are only those currently known as ForeignUnit.
            return ForeignUnit.All.Where(u => u != null && u.Colony == c && !u.Civilian && u.HutBid == bid).ToList();
        }

        // Right click on the ground with another town's squad: move there.
        private bool ForeignSquadInput()
        {
            // Returns true only when it took the right click, so the caller skips its own
            // handling. A right click counts even if no ground was hit.
            if (!ForeignSquadSelected) return false;
            if (MouseOverUI()) return false;
            hoverText = "Right click: the squad of " + Peers.NameOf(fSquadColony) + " marches here";
            if (!In.RightDown) return false;
            Vector3 p;
            if (MouseGround(out p))
            {
                // The false flag means a move to p. The marker is drawn locally, while the owner's
                // PC carries out the order.
                Toast(Town.Order(fSquadColony, fSquadBid, p, false) ?? "Order sent to " + Peers.NameOf(fSquadColony));
                OrderMarker(p, false);
            }
            return true;
        }

        private void ForeignSquadPanel()
        {
            var squad = ForeignSquad();
            var w = Reg(new Rect(18f, UI.H - 196f, 452f, 132f));
            UI.Frame(w);
            UI.TextShadow(new Rect(w.x + 20f, w.y + 10f, 380f, 26f),
                "Squad  <size=14><color=#b3b0a3>of " + Peers.NameOf(fSquadColony) + " · " + squad.Count + " here</color></size>", UI.Head);
            if (UI.CloseButton(new Rect(w.xMax - 44f, w.y + 10f, 28f, 28f))) { ClearForeignSquad(); return; }
            UI.Text(new Rect(w.x + 20f, w.y + 44f, w.width - 40f, 36f),
                "<color=#b3b0a3>Right click on the ground to send them there. The owner's PC gives the order; soldiers far from the owner move once the owner comes near.</color>", UI.TinyWrap);
            // The true flag asks for a return to the barracks, so no target point is passed.
            if (UI.Button(new Rect(w.x + 18f, w.y + 88f, 190f, 30f), "Back to barracks", false, true))
                Toast(Town.Order(fSquadColony, fSquadBid, Vector3.zero, true) ?? "Order sent");
        }

        // A flag over every squad that is not yours, while your rank in that town may give orders.
        private void DrawForeignSquadBanners(Camera cam)
        {
            if (ForeignUnit.All.Count == 0) return;
            // Groups by colony and hut id, leaving out civilians, units without a hut, archers,
            // and towns where your rank lacks Orders. KeyValuePair is a struct, so equal pairs
            // fall into one group.
            foreach (var grp in ForeignUnit.All
                .Where(u => u != null && !u.Civilian && u.HutBid != 0 && !u.IsArcher &&
                       Town.May(Town.MyRankIn(u.Colony), Town.Right.Orders))
                .GroupBy(u => new KeyValuePair<long, int>(u.Colony, u.HutBid)).ToList())
            {
                var squad = grp.ToList();
                Vector3 c = Vector3.zero;
                // The banner is anchored on the unit nearest the squad's centre, so it sits on a
                // real soldier rather than in empty space between them.
                foreach (var u in squad) c += u.transform.position;
                c /= squad.Count;
                var el = squad.OrderBy(u => (u.transform.position - c).sqrMagnitude).First();
                // Only the horizontal distance from Focus counts; squads beyond 300 m get no
                // banner.
                var fp = el.transform.position - Focus; fp.y = 0f;
                if (fp.magnitude > 300f) continue;
                Vector2 scr;
                // Squads that ToScreen cannot place get no banner.
                if (!ToScreen(cam, el.transform.position + Vector3.up * SquadBannerHeight, out scr)) continue;

                bool selg = fSquadColony == grp.Key.Key && fSquadBid == grp.Key.Value;
                string l1 = selg ? "<color=#f5d07a>Squad</color>" : "Squad";
                string l2 = "<color=#f2bfff>" + Peers.NameOf(grp.Key.Key) + "</color> · " + squad.Count;
                // The width follows the wider of the two lines plus 34 px; l2 is measured without
                // its color tags. For example, widths of 50 and 80 give 114.
                Vector2 t1 = UI.Small.CalcSize(new GUIContent(l1)), t2 = UI.Tiny.CalcSize(new GUIContent(StripTags(l2)));
                float pw = Mathf.Max(t1.x, t2.x) + 34f;
                const float ph = 40f;

                // The banner floats 10 px above the anchor point, and the 2 px post below fills
                // that gap.
                var banner = Reg(new Rect(scr.x - pw / 2, scr.y - ph - 10, pw, ph));
                UI.Tex(new Rect(scr.x - 1, banner.yMax, 2, 10), UI.White, new Color(0.3f, 0.22f, 0.14f, 0.9f));
                UI.PlateBox(banner);
                UI.Tex(new Rect(banner.x + 7, banner.y + 7, 5, ph - 14), UI.White, selg ? UI.Gold : MemberSquadColor);
                UI.Text(new Rect(banner.x + 6f, banner.y + 2, pw, 22f), l1, UI.SmallC);
                UI.Text(new Rect(banner.x + 6f, banner.y + 21, pw, 16f), l2, UI.TinyC);
                if (UI.Hover(banner))
                    tip = "<b>Squad of " + Peers.NameOf(grp.Key.Key) + "</b>\nYou are a member of this town. Click to select, then right click to give orders.";
                // Selecting returns at once, so the remaining banners are not drawn this frame.
                if (UI.Click(banner)) { SelectForeignSquad(grp.Key.Key, grp.Key.Value); return; }
            }
        }

        // The nearest town you belong to and may clear in whose land reaches the things.
        private Peers.Info ClearTownFor(List<GameObject> things)
        {
            // With no things there is no centre, so the result is null.
            if (things.Count == 0) return null;
            Vector3 c = Vector3.zero;
            foreach (var g in things) c += g.transform.position;
            c /= things.Count;
            // Distances are on the XZ plane from the things' centre. Among towns where you hold
            // the Clear right and the centre lies within Radius + MemberClearReach, the nearest
            // town wins.
            return Town.MemberTowns().Where(i => Town.May(Town.MyRankIn(i.Colony), Town.Right.Clear) &&
                    new Vector2(i.X - c.x, i.Z - c.z).magnitude < i.Radius + MemberClearReach)
                .OrderBy(i => new Vector2(i.X - c.x, i.Z - c.z).magnitude).FirstOrDefault();
        }

        // Walls: click the start, then the end.
        private void SelectWall(Walls.WDef d)
        {
            // Leaves any other tool, placement and selection before the wall tool takes over.
            // wallStarted false means the next click sets the start.
            SetTool(Tool.None);
            CancelPlacement();
            ClearSelection();
            wallDef = d; wallStarted = false;
            tool = Tool.Wall;
            Toast(d.Name + ": click start, then end (right click to stop)");
        }

        private void HideWallLine() { if (wallLine != null) wallLine.gameObject.SetActive(false); }

        private void ShowWallLine(List<Pose> segs, bool ok)
        {
            // The LineRenderer is created once and then reused and toggled.
            if (wallLine == null)
            {
                var go = new GameObject("AnnoWallLine");
                wallLine = go.AddComponent<LineRenderer>();
                wallLine.material = new Material(Shader.Find("Sprites/Default"));
                wallLine.widthMultiplier = 0.7f; wallLine.numCapVertices = 2;
            }
            wallLine.gameObject.SetActive(true);
            // Gold when the line can be built, red when locked or unaffordable.
            var col = ok ? new Color(0.95f, 0.78f, 0.3f, 0.8f) : new Color(1f, 0.3f, 0.25f, 0.8f);
            wallLine.startColor = wallLine.endColor = col;
            var pts = new List<Vector3>();
            foreach (var s in segs)
            {
                var p = s;
                // Each pose is a piece's centre. Half of Seg along its local right axis gives the
                // piece's two ends, for example ±2 m when Seg is 4.
                var o = p.rotation * Vector3.right * wallDef.Seg * 0.5f;
                float y = p.position.y - wallDef.Lift + 1.2f;   // the line is drawn above the ground
                pts.Add(new Vector3(p.position.x, y, p.position.z) - o);
                pts.Add(new Vector3(p.position.x, y, p.position.z) + o);
            }
            // Every piece adds two points, so the count is twice the number of segments.
            wallLine.positionCount = pts.Count;
            wallLine.SetPositions(pts.ToArray());
        }

        // Wall tool, per frame: the first click sets the start, the line follows the mouse and the
        // second click builds it and pays; a wall goes on from its end, a gate starts over.
        private void UpdateWall()
        {
            // Without a chosen wall, the tool cannot work, so it is left.
            if (wallDef == null) { SetTool(Tool.None); return; }
            // Right click or Escape drops a started line, else leaves the tool.
            if (In.RightDown || In.Pressed(UnityEngine.InputSystem.Key.Escape))
            {
                if (wallStarted) { wallStarted = false; HideWallLine(); }
                else SetTool(Tool.None);
                return;
            }
            Vector3 p;
            // Without a ground hit nothing changes this frame, and the line keeps its last shape.
            if (!MouseGround(out p)) return;
            bool unlocked = Walls.Unlocked(wallDef);
            if (!wallStarted)
            {
                // Before the start click, a line from p to p previews a single piece under the
                // mouse.
                ShowWallLine(Walls.Line(wallDef, p, p), unlocked);
                hoverText = wallDef.Name + ": click the start point" + (unlocked ? "" : " – needs " + Ages.Name(wallDef.Age));
                if (In.LeftDown && !MouseOverUI()) { wallStart = p; wallStarted = true; }
                return;
            }
            var segs = Walls.Line(wallDef, wallStart, p);
            // The cost scales with the piece count. FreeBuild skips the stock check.
            var cost = Walls.Cost(wallDef, segs.Count);
            bool afford = DevTools.FreeBuild || Economy.Has(cost);
            ShowWallLine(segs, unlocked && afford);
            hoverText = wallDef.Name + " – " + segs.Count + (segs.Count == 1 ? " piece, " : " pieces, ") + Defs.CostText(cost)
                + (unlocked ? afford ? "  ·  click the end point" : " – not enough in stock" : " – needs " + Ages.Name(wallDef.Age));
            // The checks run in order: a click off the UI, then unlocked, then affordable.
            if (!In.LeftDown || MouseOverUI()) return;
            if (!unlocked) { Toast(wallDef.Name + " needs " + Ages.Name(wallDef.Age)); return; }
            if (!afford) { Toast("Missing: " + Defs.CostText(cost)); return; }
            // Build returns how many pieces it placed, and only that number is charged. For
            // example, with 10 planned and 8 built, the cost of 8 is spent. Zero means the prefab
            // was missing, and nothing is paid.
            int n = Walls.Build(wallDef, segs);
            if (n == 0) { Toast("Missing piece: " + wallDef.Prefab); return; }
            if (!DevTools.FreeBuild) Economy.Spend(Walls.Cost(wallDef, n));
            Features.Use("build.wall");
            // The next line starts where the last piece ends, so the wall stays closed.
            var last = segs[segs.Count - 1];
            // The end of the last piece is its centre plus half a segment along its right axis.
            Vector3 end = last.position + last.rotation * Vector3.right * wallDef.Seg * 0.5f;
            // A gate ends the line. A wall goes on from the last end, keeping the mouse's height.
            if (wallDef.Gate) { wallStarted = false; HideWallLine(); }
            else wallStart = new Vector3(end.x, p.y, end.z);
        }

        // The wall cards after the Military buildings in the same grid; a click picks the wall
        // tool, a click on the picked one ends it.
        private void DrawWallCards(Rect r, int start, int cols, float w, float h)
        {
            // Card index k continues after the cards already in the grid: column k % cols, row k /
            // cols. For example, start 5 and cols 4 put the first wall at column 1, row 1.
            for (int i = 0; i < Walls.All.Length; i++)
            {
                Walls.WDef d = Walls.All[i];
                int k = start + i;
                // The strides are the card size plus the 10 px gap that Tray uses.
                Rect c = new Rect(r.x + 22f + (k % cols) * (w + 10f), r.y + 58f + (k / cols) * (h + 10f), w, h);
                Name("wall:" + i, c);
                bool unlocked = Walls.Unlocked(d);
                bool lit = tool == Tool.Wall && wallDef == d;
                bool hot = UI.Hover(c);
                UI.Nine(c, lit ? UI.SlotOn : (hot ? UI.SlotHi : UI.Slot), 9);
                // Locked walls show their icon at 0.3 alpha.
                UI.Icon(new Rect(c.x + (c.width - 62) / 2, c.y + 10, 62, 62), Icons.Piece(d.Icon), unlocked ? 1 : 0.3f);
                GUI.Label(new Rect(c.x + 6, c.y + 76, c.width - 12, 40), unlocked ? d.Name : "<color=#b3b0a3>" + d.Name + "</color>", WrapC);
                // Unlocked cards show the cost. Locked ones show the unlock name, with Age clamped
                // into the name array.
                if (unlocked) UI.CostRow(c.x + 10, c.y + 121, d.Cost, 18f, UI.Tiny);
                else UI.Text(new Rect(c.x, c.y + 120, c.width, 20), "<color=#ff7a62>" + Defs.UnlockNames[Mathf.Clamp(d.Age, 0, Defs.UnlockNames.Length - 1)] + "</color>", UI.TinyC);
                if (hot)
                    tip = "<b>" + d.Name + "</b>\n" + d.Desc + "\n\nCost: " + Defs.CostText(d.Cost) + (d.Gate ? " per gate" : " per piece")
                        + "\n\n<color=#b3b0a3>" + (unlocked ? (d.Gate ? "Click where the gate goes, then its direction." : "Click a start point, then the end.")
                            : "Needs " + Ages.Name(d.Age) + ".") + "</color>";
                // A click on the wall already in use leaves the tool; any other wall card switches
                // to that wall.
                if (UI.Click(c)) { if (lit) SetTool(Tool.None); else SelectWall(d); }
            }
        }
    }
}
