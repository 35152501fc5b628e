/*
 * Draws the info panels for three kinds of town building in an immediate-mode GUI: an expedition
 * hall, a tavern and barracks. Each method takes the building, a left edge x, a column width cw
 * and a running y passed by ref. It moves y down as it draws rows, so the caller can stack more
 * content below. Per-building settings live on the building's networked ZDO, and ownership is
 * claimed before each write this code makes to it. Hover checks assign the shared tip field, so
 * the last hovered element in draw order wins. Actions go to static helpers, and their outcome is
 * reported with Toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        /// <summary>
        /// Shows every delve as a clickable row, then either the party this hall already has out or
        /// the controls to put one together, and finally the summary of the last run.
        /// </summary>
        void HallInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            // The anno_dv_* keys are read from and written to this building's ZDO, so destination,
            // party size and repeat are kept per hall.
            ZDO z = b.NV.GetZDO(); int bid = b.Bid;
            // A non-null expedition means this hall has a party either gathering (State 0) or
            // under way (State 1). It locks the destination rows and replaces the lower section.
            var expedition = Delves.OfHall(bid);
            // The stored index is clamped into range before it indexes Delves.All. For example,
            // with four delves a stored 7 becomes 3.
            int d = Mathf.Clamp(z.GetInt("anno_dv_dun", 0), 0, Delves.All.Length - 1);
            // The menu is a list: the player clicks the row they want to send.
            Section(x, ref y, cw, "Destination");
            for (int k = 0; k < Delves.All.Length; k++)
            {
                // open decides dimming and clickability; sel marks the stored destination with a
                // plate and gold name.
                var dg = Delves.All[k]; bool open = Delves.Open(k); bool sel = k == d;
                Rect rr = new Rect(x, y, cw, 30f);
                if (sel) UI.PlateBox(rr);
                UI.Icon(new Rect(x + 6, y + 3, 24, 24), Icons.Item(dg.Icon), open ? 1 : 0.35f);
                UI.Text(new Rect(x + 38, y, 160, 30), open ? (sel ? "<color=#f5d07a>" + dg.Name + "</color>" : dg.Name) : "<color=#b3b0a3>" + dg.Name + "</color>", UI.Small);
                // A locked row shows the unlock name instead of time and strength. dg.Age is
                // capped at the last UnlockNames entry, so a higher age still finds a name.
                UI.Text(new Rect(x + 198, y, cw - 290, 30), open ? "<color=#b3b0a3>" + dg.Minutes.ToString("0") + " min  ·  strength " + dg.Strength.ToString("0") + "</color>" : "<color=#ff7a62>" + Defs.UnlockNames[Mathf.Min(dg.Age, Defs.UnlockNames.Length - 1)] + "</color>", UI.Tiny);
                // The first three drops, so the player sees what a run brings.
                float ix = x + cw - 4;
                // q counts down while ix moves left, so Loot[0] ends up leftmost. With five loot
                // entries, q runs 2, 1, 0 and the icons start at x+cw-30, x+cw-56 and x+cw-82.
                for (int q = Mathf.Min(3, dg.Loot.Length) - 1; q >= 0; q--) { ix -= 26; UI.Icon(new Rect(ix, y + 4, 22, 22), Icons.Item(dg.Loot[q].Key), open ? 1 : 0.35f); }
                // The tooltip lists all loot, not only the three icons, and adds the unlock age
                // only for locked rows.
                if (UI.Hover(rr)) tip = "<b>" + dg.Name + "</b>\n" + (open ? "" : "<color=#ff7a62>Unlocks " + Ages.Name(dg.Age) + "</color>\n") + "A run takes about " + dg.Minutes.ToString("0") + " minutes. A fair party has strength " + dg.Strength.ToString("0") + " (spearman 1, swordsman 1.6, silver guard 2.2).\n\nBrings back: " + string.Join(", ", dg.Loot.Select(kv => Defs.Nice(kv.Key)).ToArray());
                // The destination can change only on an open row while no party is out from this
                // hall.
                if (open && expedition == null && UI.Click(rr)) { b.NV.ClaimOwnership(); z.Set("anno_dv_dun", k); }
                y += 32f;
            }
            y += 6f;
            // dun is the selected destination and feeds the party section. The party-out section
            // looks up its own dungeon instead.
            var dun = Delves.All[d];
            // A party out: how many, where to, and how far along it is.
            if (expedition != null)
            {
                // Uses the dungeon recorded on the expedition, clamped the same way, because it
                // can differ from the currently stored selection.
                var e = Delves.All[Mathf.Clamp(expedition.Dungeon, 0, Delves.All.Length - 1)];
                Section(x, ref y, cw, "Party out");
                // While gathering, the count is the live member list. Once under way, it is the
                // Sent count fixed at departure.
                int n = expedition.State == 0 ? Delves.Members(expedition).Count() : expedition.Sent;
                UI.Icon(new Rect(x, y, 30, 30), Icons.Item(e.Icon), 1);
                UI.Text(new Rect(x + 38, y - 2, cw - 38, 18), n.ToString() + " soldiers  ·  " + e.Name, UI.Small);
                UI.Text(new Rect(x + 38, y + 16, cw - 38, 16), "<color=#b3b0a3>" + Delves.Phase(expedition) + "</color>", UI.Tiny);
                y += 40f;
                if (expedition.State == 1)
                {
                    // Progress is T over Dur, with the divisor floored at 1 so a zero duration
                    // cannot divide by zero.
                    UI.Bar(new Rect(x, y + 5, cw - 190, 12), expedition.T / Mathf.Max(1f, expedition.Dur), null);
                    // Remaining seconds are rounded up and split into m:ss. For example, 125.2 s
                    // left gives r = 126, shown as "2:06".
                    int r = Mathf.CeilToInt(Mathf.Max(0f, expedition.Dur - expedition.T));
                    UI.Text(new Rect(x + cw - 184, y, 90, 22), "back in " + (r / 60).ToString() + ":" + (r % 60).ToString("00"), UI.Tiny);
                }
                else UI.Text(new Rect(x, y, cw - 100, 22), "<color=#b3b0a3>They set out once everyone is here.</color>", UI.Tiny);
                Rect hr = new Rect(x + cw - 90, y - 3, 90, 26);
                // The label follows the state. The button is disabled once Recalled is set, so a
                // party cannot be recalled twice.
                if (UI.Button(hr, expedition.State == 0 ? "Call off" : "Recall", false, !expedition.Recalled)) Delves.Recall(expedition);
                if (UI.Hover(hr)) tip = expedition.State == 0 ? "<b>Call off</b>\nThe soldiers go back to their posts, the provisions go back into storage." : "<b>Recall</b>\nA runner calls the party back. They only bring what they found so far.";
                y += 32f;
                // The repeat flag is written back only when the checkbox value differs from the
                // stored one.
                bool rep0 = z.GetBool("anno_dv_rep", false); bool rep2 = UI.Checkbox(new Rect(x, y - 2, cw, 26), rep0, "Repeat automatically");
                if (rep2 != rep0) { b.NV.ClaimOwnership(); z.Set("anno_dv_rep", rep2); }
                y += 30f;
            }
            else
            {
                Section(x, ref y, cw, "Party for the " + dun.Name);
                // The party size defaults to 4 and is clamped to 1..10, matching the limits that
                // enable the - and + buttons.
                var pool = Delves.Ready(); int n = Mathf.Clamp(z.GetInt("anno_dv_n", 4), 1, 10);
                if (UI.Button(new Rect(x, y - 2, 26, 24), "-", false, n > 1)) { b.NV.ClaimOwnership(); z.Set("anno_dv_n", n - 1); }
                UI.Text(new Rect(x + 28, y - 2, 34, 24), "<b>" + n.ToString() + "</b>", UI.SmallC);
                if (UI.Button(new Rect(x + 64, y - 2, 26, 24), "+", false, n < 10)) { b.NV.ClaimOwnership(); z.Set("anno_dv_n", n + 1); }
                // take is the number that would really go: the requested size capped at the ready
                // pool. power is summed over the first take entries of the pool.
                int take = Mathf.Min(n, pool.Count); float power = Delves.PowerOf(pool.Take(take));
                // The divisor is floored at 0.5. For example, power 6.4 against strength 8 gives
                // ratio 0.8, which drives the risk text and the death chance.
                float ratio = power / Mathf.Max(0.5f, dun.Strength);
                Rect prr = new Rect(x + 100, y - 2, cw - 100, 24);
                UI.Text(prr, "<color=#b3b0a3>of " + pool.Count.ToString() + " ready</color>  ·  strength " + power.ToString("0.0") + " / " + dun.Strength.ToString("0") + "  ·  " + (take > 0 ? Delves.Risk(ratio) : "<color=#ff7a62>nobody ready</color>"), UI.Small);
                if (UI.Hover(prr)) tip = "<b>Party strength</b>\nThe strongest soldiers who are at home and at least half healthy go first: silver guards, swordsmen, mace bearers, spearmen, archers. Tower archers and soldiers on a campaign stay.\n\nChance for each soldier not to come back: about " + Mathf.RoundToInt(Delves.DeathChance(ratio) * 100f).ToString() + "%. Stronger parties bring more loot.";
                y += 28f;
                // Provisions are sized for at least one soldier, so the row still lists needs when
                // nobody is ready.
                var needs = Delves.Provisions(Mathf.Max(1, take));
                UI.Text(new Rect(x, y, 80, 22), "<color=#b3b0a3>Provisions</color>", UI.Tiny);
                float ix = x + 74;
                foreach (var nd in needs)
                {
                    // Each need can be met by any item in its group. FreeBuild skips the stock
                    // check and only affects the red colouring.
                    bool ok = DevTools.FreeBuild || Economy.CountAny(nd.Items) >= nd.Amount;
                    UI.Icon(new Rect(ix, y, 22, 22), Icons.Item(BestItem(nd.Items)), 1); UI.Text(new Rect(ix + 26, y, 130, 22), (ok ? "" : "<color=#ff7a62>") + nd.Amount.ToString() + " " + nd.Label.ToLowerInvariant() + (ok ? "" : "</color>"), UI.Small);
                    // Need entries are laid out 150 px apart on one line, with no wrapping.
                    ix += 150;
                }
                y += 30f;
                Rect brr = new Rect(x + cw - 170, y - 2, 170, 30);
                // Enabled only with someone ready and provisions in stock. Start gets the
                // requested size n, not take, and returns null on success or a reason that is
                // shown instead.
                if (UI.Button(brr, "Send expedition", false, take > 0 && (DevTools.FreeBuild || Economy.Has(needs, 1))))
                { string why = Delves.Start(z, d, n); Toast(why ?? "The party gathers for the " + dun.Name); }
                if (UI.Hover(brr)) tip = "<b>Send expedition</b>\nThe soldiers gather in front of the hall and set out together. They are away for about " + dun.Minutes.ToString("0") + " minutes and don't defend the town meanwhile.";
                // rep keeps the value from before this frame's click, so the waiting and resting
                // line below changes only on the next frame.
                bool rep = z.GetBool("anno_dv_rep", false); Rect rrd = new Rect(x, y, cw - 180, 26); bool rep2 = UI.Checkbox(rrd, rep, "Repeat automatically");
                if (rep2 != rep) { b.NV.ClaimOwnership(); z.Set("anno_dv_rep", rep2); }
                if (UI.Hover(rrd)) tip = "<b>Repeat automatically</b>\nAfter each run the soldiers rest for a minute, then the next party of the same size sets out – as long as soldiers and provisions are there.";
                y += 32f;
                if (rep)
                {
                    // Why the next run has not left, so "repeat" is never a mystery.
                    string wait = Delves.Waiting(bid); var rest = Delves.RestLeft(bid);
                    // A blocking reason takes precedence over the rest countdown. Each shown line
                    // adds 16 px to y.
                    if (wait != null) { UI.Text(new Rect(x, y - 4, cw, 18), "<color=#ff7a62>Waiting: " + wait + "</color>", UI.Tiny); y += 16; }
                    else if (rest > 0) { UI.Text(new Rect(x, y - 4, cw, 18), "<color=#b3b0a3>Resting – the next party sets out in " + Mathf.CeilToInt(rest).ToString() + " s</color>", UI.Tiny); y += 16; }
                }
            }
            // Last homecoming.
            string last = z.GetString("anno_dv_last", ""); if (!string.IsNullOrEmpty(last)) GUI.Label(new Rect(x, y, cw, 36), "<color=#b3b0a3>Last run – " + last + "</color>", UI.TinyWrap);
        }
        /// <summary>
        /// Lists the heroes the player owns with per-hero actions, then today's candidates from
        /// this tavern with hire buttons, then a help line with the in-game keys.
        /// </summary>
        void TavernInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            var heroes = Heroes.MineAll();
            // Your heroes.
            Section(x, ref y, cw, "Your heroes  (" + heroes.Count.ToString() + " / " + Heroes.MaxHeroes.ToString() + ")");
            // With no heroes, a hint row takes the list's place and reserves the same 36 px a hero
            // row uses.
            if (heroes.Count == 0) { UI.Text(new Rect(x, y, cw, 30), "<color=#b3b0a3>No hero yet – hire one below.</color>", UI.Small); y += 36f; }
            foreach (var hd in heroes)
            {
                // h can be null. The health percentage in the row is then left out.
                var h = Heroes.Body(hd);
                var kit = Heroes.KitItems(hd);
                // Class indices are clamped to 0..3 wherever they index the class name, icon and
                // description tables.
                string cls = Heroes.ClassName[Mathf.Clamp(hd.Cls, 0, 3)];
                // Row: [× dismiss] name, class and level – the tooltip has the rest; [Items] gives back what you gave; [Heal/Gear][Follow/Stay][Town].
                float rx = x + cw; 
                // The buttons are placed right to left from the row's right edge, each reserving
                // its width plus a gap: 28+78+56+50+66 = 278 px in all. The name column therefore
                // gets cw - 278 - 34.
                Rect rx1 = new Rect(rx - 24, y + 4, 24, 26); rx -= 28f;
                Rect hl = new Rect(rx - 74, y + 4, 74, 26); rx -= 78f;
                Rect kb = new Rect(rx - 52, y + 4, 52, 26); rx -= 56f;
                Rect cb = new Rect(rx - 46, y + 4, 46, 26); rx -= 50f;
                Rect fw = new Rect(rx - 60, y + 4, 60, 26); rx -= 66f;
                float nameW = rx - (x + 34);
                // Downed heroes get a dimmed class icon.
                UI.Icon(new Rect(x, y + 3, 28, 28), Icons.Item(Heroes.ClassIcon[Mathf.Clamp(hd.Cls, 0, 3)]), hd.Down ? 0.4f : 1);
                string hpTxt = h != null ? "  ·  " + Mathf.RoundToInt(h.S.Hp * 100f).ToString() + "%" : "";
                Rect nr = new Rect(x + 34, y, nameW, 34);
                UI.Text(new Rect(x + 34, y - 1, nameW, 18), hd.Name + "  <color=#b3b0a3>" + cls + " " + hd.Level.ToString() + hpTxt + "</color>", UI.Small);
                UI.Text(new Rect(x + 34, y + 15, nameW, 16), "<color=#b3b0a3>" + Heroes.ModeText(hd) + "</color>", UI.Tiny);
                // XP progress along the bottom edge of the row.
                if (hd.Level < Heroes.MaxLevel) UI.Bar(new Rect(x + 34, y + 31, nameW, 3), hd.Xp / Heroes.XpNeed(hd.Level), null);
                // The XP line appears only below MaxLevel. The unpaid warning appears only when
                // Unpaid is above zero.
                if (UI.Hover(nr)) tip = "<b>" + hd.Name + "</b> – " + cls + ", level " + hd.Level.ToString() + "\n" + Heroes.ClassDesc[Mathf.Clamp(hd.Cls, 0, 3)] +
                    "\n\nHealth " + Mathf.RoundToInt(Heroes.Health(hd)).ToString() + "  ·  damage ×" + Heroes.DamageMult(hd).ToString("0.00") + "  ·  " + Ages.Lands[Mathf.Clamp(hd.GearAge, 1, Ages.Max)] + " gear" +
                    (hd.Level < Heroes.MaxLevel ? "\nExperience " + Mathf.FloorToInt(hd.Xp).ToString() + " / " + Mathf.CeilToInt(Heroes.XpNeed(hd.Level)).ToString() + " to level " + (hd.Level + 1).ToString() : "\nHighest level") +
                    "\nWage: " + hd.Wage.ToString() + " coins per tax round" + (kit.Count > 0 ? "\nYour items: " + string.Join(", ", kit.Select(i => Localization.instance.Localize(i.m_shared.m_name)).ToArray()) : "") +
                    (hd.Unpaid > 0 ? "\n<color=#ff7a62>Not paid " + hd.Unpaid.ToString() + "/3 times – a third time and the hero leaves</color>" : "");
                // Dismiss: two clicks (the second within 4 s) – it is permanent and no coins are refunded.
                bool armed = dismissArm == hd.Id && Time.unscaledTime - dismissT < 4f;
                // The first click stores the hero id and time. A second click on the same hero
                // within 4 s dismisses. break ends the row loop straight after the roster changes,
                // and the remaining rows are drawn again next frame.
                if (UI.Button(rx1, armed ? "!" : "×", true, true)) { if (armed) { dismissArm = 0; Heroes.Dismiss(hd); Toast(hd.Name + " leaves your service" + (kit.Count > 0 ? " – your items are back in your inventory" : "")); break; } dismissArm = hd.Id; dismissT = Time.unscaledTime; Toast("Click again to dismiss " + hd.Name); }
                if (UI.Hover(rx1)) tip = "<b>Dismiss</b>\nThe hero leaves for good. No coins back. Items you gave them come back to you.";
                // Items: take back what you gave the hero.
                if (kit.Count > 0)
                {
                    // Shown only when the hero holds items the player gave. Returning them puts
                    // the hero back in class gear.
                    if (UI.Button(kb, "Items", false, true)) { Heroes.ReturnKit(hd); Toast(hd.Name + " gives your items back"); }
                    if (UI.Hover(kb)) tip = "<b>Your items</b>\n" + string.Join(", ", kit.Select(i => Localization.instance.Localize(i.m_shared.m_name)).ToArray()) + "\n\nClick: everything comes back into your inventory (what doesn't fit lands at your feet), the hero wears the class gear again.";
                }
                if (hd.Down)
                {
                    // The heal button is enabled only while hd.Back lies in the future by network
                    // time.
                    if (UI.Button(hl, "Heal " + Heroes.HealCost(hd).ToString(), false, hd.Back > ZNet.instance.GetTimeSeconds())) Heroes.HealNow(hd);
                    if (UI.Hover(hl)) tip = "<b>Heal now</b>\nThe healer patches " + hd.Name + " up for " + Heroes.HealCost(hd).ToString() + " coins. Back at the tavern as soon as you are in town.";
                    y += 36f;
                }
                else
                {
                    // New gear: the set of your current land, paid in coins.
                    if (hd.GearAge < Mathf.Clamp(Ages.Current, 1, Ages.Max))
                    {
                        if (UI.Button(hl, "Gear " + Heroes.GearCost(hd).ToString(), false, true)) Heroes.NewGear(hd);
                        if (UI.Hover(hl)) tip = "<b>New gear</b>\n" + hd.Name + " gets the " + Ages.Lands[Mathf.Clamp(Ages.Current, 1, Ages.Max)] + " set of a " + cls + " for " + Heroes.GearCost(hd).ToString() + " coins. Items you gave them stay.";
                    }
                    // Mode 1 means following. The button then reads "Stay" and calls Wait; any
                    // other mode gets "Follow".
                    if (UI.Button(fw, hd.Mode == 1 ? "Stay" : "Follow", false, true)) { if (hd.Mode == 1) Heroes.Wait(hd); else Heroes.Follow(hd); }
                    if (UI.Hover(fw)) tip = hd.Mode == 1 ? "<b>Stay</b>\nThe hero stops following and waits where they are." : "<b>Follow</b>\nThe hero follows your Viking: fights with you, comes through portals, into dungeons and aboard your ship. At most 3 follow you at once.\n\nIn the game: E on a hero, or " + Plugin.HeroKey.Value.ToString() + " for everyone nearby.";
                    // Disabled when Mode is already 0, the town mode.
                    if (UI.Button(cb, "Town", false, hd.Mode != 0)) Heroes.Home(hd, false);
                    if (UI.Hover(cb)) tip = "<b>Back to town</b>\nThe hero guards the town: joins \"To arms!\" and takes your orders like a soldier.";
                    y += 36f;
                }
            }
            y += 6f;
            // For hire today.
            Section(x, ref y, cw, "For hire today");
            // Candidates come from this building, so each tavern has its own list.
            var cands = Heroes.Candidates(b);
            if (cands.Count == 0) { UI.Text(new Rect(x, y, cw, 30), "<color=#b3b0a3>Nobody left today – new faces come tomorrow.</color>", UI.Small); y += 36f; }
            foreach (var cd in cands)
            {
                var hd = cd.Data;
                UI.Icon(new Rect(x, y + 3, 28, 28), Icons.Item(Heroes.ClassIcon[Mathf.Clamp(hd.Cls, 0, 3)]), 1);
                UI.Text(new Rect(x + 34, y - 1, cw - 200, 18), hd.Name + "  <color=#b3b0a3>" + Heroes.ClassName[Mathf.Clamp(hd.Cls, 0, 3)] + " " + hd.Level.ToString() + "</color>", UI.Small);
                UI.Text(new Rect(x + 34, y + 16, cw - 200, 16), "<color=#b3b0a3>wage " + hd.Wage.ToString() + " coins per tax round  ·  " + Ages.Lands[Mathf.Clamp(hd.GearAge, 1, Ages.Max)] + " gear</color>", UI.Tiny);
                Rect nr = new Rect(x, y, cw - 160, 34);
                if (UI.Hover(nr)) tip = "<b>" + hd.Name + "</b> – " + Heroes.ClassName[Mathf.Clamp(hd.Cls, 0, 3)] + ", level " + hd.Level.ToString() + "\n" + Heroes.ClassDesc[Mathf.Clamp(hd.Cls, 0, 3)] + "\n\nHealth " + Mathf.RoundToInt(Heroes.Health(hd)).ToString() + "  ·  damage ×" + Heroes.DamageMult(hd).ToString("0.00") + "\nGear: " + string.Join(", ", Heroes.GearOf(hd.Cls, hd.GearAge).Select(n => Defs.Nice(n)).ToArray());
                // Affordability looks only at Coins against the candidate's cost, unless FreeBuild
                // is on.
                bool can = DevTools.FreeBuild || Economy.Count("Coins") >= cd.Cost;
                UI.Text(new Rect(x + cw - 156, y + 4, 86, 26), (can ? "" : "<color=#ff7a62>") + cd.Cost.ToString() + " coins" + (can ? "" : "</color>"), UI.Small);
                // Hiring also needs a free hero slot. Hire returns null on success or a reason,
                // and break stops drawing candidates after a hire.
                if (UI.Button(new Rect(x + cw - 66, y + 4, 66, 26), "Hire", false, can && heroes.Count < Heroes.MaxHeroes))
                    { var why = Heroes.Hire(b, cd); Toast(why ?? (hd.Name + " joins you")); break; }
                y += 36f;
            }
            GUI.Label(new Rect(x, y + 2, cw, 34), "<color=#b3b0a3>In the game: E on a hero – follow / wait, Shift+E – back to town, hotbar key 1-8 – give that item, " + Plugin.HeroKey.Value.ToString() + " – everyone nearby follows or waits. Heroes gain experience in every fight, up to level 10.</color>", UI.TinyWrap);
        }
        /// <summary>
        /// Shows the squad size and a slot per allowed soldier, the training queue, an optional
        /// unit-type switch and the train button with its cost.
        /// </summary>
        void BarracksInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            // sq holds soldiers at home, roster is the total count for this barracks, q is the
            // queue length and away is how many are out on expeditions.
            var sq = Military.Squad(b.Bid); int roster = Roster.Soldiers(b.Bid), q = Military.Queue(b), away = Delves.AwayFrom(b.Bid);
            Section(x, ref y, cw, "Squad");
            UI.Icon(new Rect(x, y, 34, 34), Icons.Item("SpearFlint"), 1);
            int max = Military.SquadMaxOf(b);
            UI.Text(new Rect(x + 42, y - 2, 260, 22), roster.ToString() + " <size=13><color=#b3b0a3>/ " + max.ToString() + " soldiers</color></size>", UI.Num);
            UI.Text(new Rect(x + 42, y + 18, 300, 16), "Upkeep: 1 coin per soldier per minute", UI.Tiny);
            y += 42f;
            // Paper-doll slots: filled cards for the soldiers at home, ghosts for the ones out on an expedition.
            float sw = Mathf.Min(46f, (cw + 6f) / max - 6f);
            for (int k = 0; k < max; k++)
            {
                Rect rr = new Rect(x + k * (sw + 6f), y, sw, sw);
                // Slots fill in order: soldiers at home, then away, then in training, then empty.
                // For example, roster 5, sq 3, away 2, q 2 and max 10 give slots 0-2 home, 3-4
                // away, 5-6 training and 7-9 empty.
                bool home = k < sq.Count;
                // Marks slots at or past roster but within roster+q. The away branch is checked
                // first, so an overlap counts as away.
                bool inTraining = !home && k < roster + q && !(k < roster);
                UI.Nine(rr, home ? UI.SlotHi : UI.Slot, 9);
                if (home)
                {
                    UI.Icon(new Rect(rr.x + 8, rr.y + 6, 30, 30), Icons.Item(sq[k].IconName), 1);
                    // The bar turns red at 40% health or below.
                    UI.Bar(new Rect(rr.x + 4, rr.yMax - 9, rr.width - 8, 6), sq[k].Hp, sq[k].Hp > 0.4f ? UI.FillGreen : UI.FillRed);
                    if (UI.Hover(rr)) tip = SoldierTip(sq[k]);
                }
                else if (k < sq.Count + away)
                {
                    UI.Icon(new Rect(rr.x + 8, rr.y + 6, 30, 30), Icons.Item("Torch"), 0.55f);
                    if (UI.Hover(rr)) tip = "<b>Away</b>\nOn an expedition from the Expedition Hall";
                }
                else if (inTraining) { UI.Text(rr, "<color=#f5d07a>…</color>", UI.TxtC); if (UI.Hover(rr)) tip = "In training"; }
            }
            y += 56f;
            if (q > 0)
            {
                UI.Text(new Rect(x, y, 200, 18), "Training (" + q.ToString() + " waiting)", UI.Small);
                // Progress of the soldier currently in training: ProdTimer over TrainSeconds.
                UI.Bar(new Rect(x + 200, y + 4, cw - 210, 11), b.ProdTimer / Military.TrainSeconds, null);
                y += 26f;
            }
            int kind = Military.TrainKind(b); var cost = Military.CostOf(kind);
            // The unit-type switch appears only when some kind other than index 0 is unlocked.
            if (Enumerable.Range(1, Military.Kinds - 1).Any(Military.KindUnlocked))
            {
                Rect tb = new Rect(x + cw - 150, y - 3, 150, 22);
                // Each click moves to the kind NextKind returns.
                if (UI.Button(tb, Military.KindName(kind) + "  ›", false, true)) Military.SetTrainKind(b, Military.NextKind(kind));
                if (UI.Hover(tb)) tip = "<b>Unit type</b>\nClick to switch between " + string.Join(", ", Enumerable.Range(0, Military.Kinds).Where(Military.KindUnlocked).Select(Military.KindName).ToArray()) + ".";
            }
            Section(x, ref y, cw, "Train a " + Military.KindName(kind));
            // CostRow returns the x after the drawn costs, where the worker requirement is placed.
            float nx2 = UI.CostRow(x, y, cost, 22, UI.Small);
            // The free-worker count is floored at 0 for display and for the check below.
            int freeW = Mathf.Max(0, Economy.FreeWorkers(1));
            UI.Icon(new Rect(nx2 + 10, y - 1, 24, 24), Icons.Item(TierItem(1)), 1);
            UI.Text(new Rect(nx2 + 38, y, 220, 22), "1 Viking  <size=12><color=#b3b0a3>(" + freeW.ToString() + " free)</color></size>", UI.Small);
            Rect br = new Rect(x + cw - 150, y - 6, 150, 32);
            // && binds tighter than ||, so FreeBuild alone enables the button. Otherwise queued
            // soldiers count against capacity: roster 5 + q 2 < max 8 allows one more, and a free
            // Viking plus the cost are also needed.
            bool can = DevTools.FreeBuild || roster + q < max && freeW > 0 && Economy.Has(cost);
            // Train returns null on success, so the toast falls back to the "in training" message.
            if (UI.Button(br, "Train", false, can)) Toast(Military.Train(b) ?? Military.KindName(kind) + " in training");
            if (UI.Hover(br))
            {
                string t = Mathf.RoundToInt(Military.TrainSeconds).ToString() + " s. ";
                // Each known kind has its own text. Any other kind falls through to the spearman
                // tooltip.
                if (kind == Military.Mace) tip = "<b>Train a Mace bearer</b>\nTakes " + t + "Blunt blows (good against skeletons) and 20% more health than a spearman.";
                else if (kind == Military.Bow) tip = "<b>Train an Archer</b>\nTakes " + t + "Shoots enemies within " + Mathf.RoundToInt(Soldier.RangedReach).ToString() + " m and keeps its distance. Less health than a spearman.";
                else if (kind == Military.Sword) tip = "<b>Train a Swordsman</b>\nTakes " + t + "Iron sword, banded shield and iron armor: 35% more health than a spearman and much harder hits.\n\n<color=#b3b0a3>The Armorer forges the swords and shields from iron.</color>";
                else if (kind == Military.SilverGuard) tip = "<b>Train a Silver Guard</b>\nTakes " + t + "Silver sword and shield, wolf armor: 60% more health. Silver burns the undead.\n\n<color=#b3b0a3>The Silversmith makes the swords and shields.</color>";
                else tip = "<b>Train a Spearman</b>\nTakes " + t + "A free Viking leaves his job pool and takes a spear and shield from the warehouse.\n\n<color=#b3b0a3>The Weaponsmith makes spears and shields.</color>";
            }
            y += 34f;
        }
        /// <summary>
        /// Builds a soldier's tooltip. If the soldier's ZDO is a hero, class and level are added
        /// after the title.
        /// </summary>
        static string SoldierTip(Soldier s)
        {
            var hd = Heroes.Of(s.ZdoRef);
            string hero = hd != null ? "  <color=#b3b0a3>" + Heroes.ClassName[Mathf.Clamp(hd.Cls, 0, 3)] + ", level " + hd.Level.ToString() + "</color>" : "";
            return "<b>" + s.Title + "</b>" + hero + "\n" + Mathf.RoundToInt(s.Hp * 100f).ToString() + "% health  ·  " + s.StateText;
        }
    }
}
