/*
 * Draws the bodies of a site window's tabs (overview, trade, diplomacy and attack) in immediate
 * mode, so each method runs every frame and lays out its widgets by advancing a local y from the
 * given top. Each tab reads one SiteData and sets the shared tip field when the pointer is over a
 * widget. Button actions call into Sites, Expeditions and Economy; a null string back means
 * success, and any other string is shown as the toast instead. The attack tab keeps squad and hero
 * choices in attackPick and heroPick between frames and clears them only after an attack starts.
 * AutoRow picks a tech row from the state of Tech.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Valheim.SettingsGui;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        private void SiteOverview(SiteData s, float x, float y, float cw)
        {
            // Any kind other than Boss, Clan, Trader or Tribe falls through to the outpost
            // heading, which pairs with the Dvergr text below.
            Section(x, ref y, cw, s.Kind == Sites.Boss ? "The boss and his host" : s.Kind == Sites.Clan ? "The clan" : s.Kind == Sites.Trader ? "The trader" : s.Kind == Sites.Tribe ? "The camp" : "The outpost");
            // For a clan the text is built from live data; for example Pop 40 and Tier 2 give "40
            // people · a village of Karls", and a Style above 0 appends the village summary.
            string purpose = s.Kind == Sites.Boss ? (s.Defeated ? "Defeated. The way into the next age is open." : "The boss waits at his altar, guarded by his host. As long as the guards stand he cannot be harmed. Summoning at the altar does not work here – lead your army against the camp.")
                : s.Kind == Sites.Clan ? s.Pop + " people  ·  " + (s.Tier >= 3 ? "a town of Jarls" : s.Tier >= 2 ? "a village of Karls" : "a hamlet of Vikings") + (s.Style > 0 ? "  ·  " + Villages.Summary(s) : "") + "\nThey make: " + string.Join(", ", s.Makes.Select(Defs.Nice).ToArray()) + "\nThey need: " + string.Join(", ", s.Wants.Select(Defs.Nice).ToArray())
                : s.Kind == Sites.Trader ? "Buys and sells goods for coins. Traders are under the protection of the gods and cannot be attacked."
                : s.Kind == Sites.Tribe ? (s.Defeated ? "Wiped out. They will be back one day." : "Hostile creatures. They raid nearby settlements now and then. Wipe them out to take their loot.")
                : "The Dvergr trade rare goods and remember every slight.";
            // The text box is a fixed 90 px high and y advances by 96 whatever the text length.
            UI.Text(new Rect(x, y, cw, 90), purpose, WrapL);
            y += 96;
            // Traders get no garrison or strength lines.
            if (s.Kind != Sites.Trader)
            {
                // Only the heading reflects scouting; the garrison slots below are drawn either
                // way.
                Section(x, ref y, cw, s.Scouted ? "Garrison" : "Garrison (unknown)");
                float gx = x;
                // Empty entries are skipped and slots sit 58 px apart; with cw 300 they go at 0,
                // 58, 116, 174 and 232, after which gx reaches 290, passes the 248 limit and the
                // loop stops.
                foreach (var kv in s.Garrison.Where(k => k.V > 0))
                {
                    var slot = new Rect(gx, y, 52, 52);
                    UI.GoodSlot(slot, UnitIcon(kv.K), kv.V.ToString(), 0, false);
                    if (UI.Hover(slot)) tip = "<b>" + UnitName(kv.K) + "</b>\n" + kv.V + " in the camp";
                    gx += 58; if (gx > x + cw - 52) break;
                }
                // The boss slot goes right after the last garrison slot, only while the boss lives
                // and has a valid index into BossAltar.Names.
                if (s.Kind == Sites.Boss && !s.Defeated && s.Boss >= 0)
                {
                    var bslot = new Rect(gx, y, 52, 52);
                    UI.GoodSlot(bslot, SiteIcon(s), "", 0, true);
                    if (UI.Hover(bslot)) tip = "<b>" + BossAltar.Names[s.Boss] + "</b>\nProtected while his guards stand";
                }
                y += 62;
                // Compares the soldiers at home with the site's strength, which is the same figure
                // the attack tab weighs a chosen army against.
                float mine = Expeditions.HomePower(), theirs = Sites.Strength(s);
                UI.Text(new Rect(x, y, cw, 20), "Their strength  <color=#ff7a62>" + Mathf.RoundToInt(theirs) + "</color>     Your soldiers at home  <color=#9ee377>" + Mathf.RoundToInt(mine) + "</color>", UI.Small);
                y += 26;
            }
            if (s.Kind == Sites.Clan && s.News.Count > 0)
            {
                Section(x, ref y, cw, "Recently in " + s.Name);
                // The explicit type argument makes Reverse resolve to the LINQ version, which
                // yields a reversed sequence, so the last three news items are shown with the last
                // one first.
                foreach (var n in s.News.Reverse<string>().Take(3))
                {
                    UI.Text(new Rect(x, y, cw, 18), "<size=12><color=#b3b0a3>" + n + "</color></size>", UI.Tiny);
                    y += 18;
                }
                y += 6;
            }
            // Matching is by substring, so any log line that contains the site name counts; the
            // last four such lines are shown, last first.
            var log = AnnoWorld.Data.Log.Where(l => l.Contains(s.Name)).Reverse().Take(4).ToList();
            if (log.Count > 0)
            {
                Section(x, ref y, cw, "History");
                foreach (var l in log)
                {
                    UI.Text(new Rect(x, y, cw, 18), "<size=12><color=#b3b0a3>" + l + "</color></size>", UI.Tiny);
                    y += 18;
                }
            }
        }
        // Icon and name for a soldier type – vikings have no item icon of their own, everything else uses the trophy.
        private static Sprite UnitIcon(string prefab)
        {
            // Prefabs are tried first as "Trophy" plus the prefab name; the checks below cover
            // prefabs whose trophy item is named differently, and anything left over gets the
            // skeleton trophy.
            if (prefab == "AnnoViking") return Icons.Item("SpearFlint");
            var t = Icons.Item("Trophy" + prefab);
            if (t != null) return t;
            if (prefab == "Greydwarf_Elite") return Icons.Item("TrophyGreydwarfBrute");
            if (prefab == "Greydwarf_Shaman") return Icons.Item("TrophyGreydwarfShaman");
            if (prefab == "Draugr_Elite") return Icons.Item("TrophyDraugrElite");
            if (prefab == "GoblinBrute") return Icons.Item("TrophyGoblinBrute");
            if (prefab == "GoblinShaman") return Icons.Item("TrophyGoblinShaman");
            if (prefab == "Greyling") return Icons.Item("TrophyGreydwarf");
            if (prefab == "Charred_Melee" || prefab == "Charred_Archer") return Icons.Item("TrophyCharredMelee");
            return Icons.Item("TrophySkeleton");
        }
        private static string UnitName(string prefab)
        {
            if (prefab == "AnnoViking") return "Warriors";
            // Underscores are replaced first so "gd_king" becomes "gd king" and then matches; for
            // example "Greydwarf_Elite" gives "Greydwarf Elite" and "GoblinBrute" gives
            // "FulingBrute".
            return prefab.Replace("_", " ").Replace("Goblin", "Fuling").Replace("gd king", "The Elder");
        }
        private void SiteTrade(SiteData s, float x, float y, float cw, float bottom)
        {
            // When trading is refused, only the reason is shown and no lists are drawn.
            if (!Sites.CanTrade(s, out string why))
            {
                UI.Text(new Rect(x, y, cw, 40), "<color=#ff7a62>" + why + "</color>", UI.Small);
                return;
            }
            // The line is 190 px narrower than the column to leave room for the ship button at the
            // right.
            UI.Text(new Rect(x, y - 6, cw - 190, 18), "<color=#b3b0a3>Goods travel by caravan – delivery in about " + Mathf.RoundToInt(Sites.TravelSeconds(s)) + " s. Their coins: " + Sites.Stock(s, "Coins") + "</color>", UI.Tiny);
            // The ship option appears only when there is at least one harbor and the site has a
            // port.
            if (Ships.Harbors().Count > 0 && Coast.Port(s, out _))
            {
                var go = new Rect(x + cw - 180, y - 10, 180, 24);
                // A ship whose kind uses the Karve prefab is preferred, otherwise the first ship;
                // with none the button is disabled.
                var sh = Ships.All.FirstOrDefault(z => Ships.Kind(z.Kind).Prefab == "Karve") ?? Ships.All.FirstOrDefault();
                if (UI.Button(go, "Trade route by ship", false, sh != null))
                {
                    // An idle ship is given this site as partner first, while an active one keeps
                    // its route; returning stops drawing because the ship panel takes over.
                    if (!sh.Active) SetPartner(sh, s);
                    OpenShip(sh.Id);
                    return;
                }
                if (UI.Hover(go)) tip = sh != null ? "<b>Trade route by ship</b>\nA ship sails back and forth on its own: it sells your goods here and brings back what you buy." : "<b>Trade route by ship</b>\nOrder a ship at the Shipyard first.";
            }
            y += 18;
            // Two equal columns with a 16 px gap between them: goods they sell on the left, goods
            // they buy on the right.
            float half = (cw - 16) / 2;
            UI.Text(new Rect(x, y, half, 20), "<color=#f5d07a>They sell</color>", UI.Small);
            UI.Text(new Rect(x + half + 16, y, half, 20), "<color=#f5d07a>They buy</color>", UI.Small);
            y += 26;
            float top = y;
            // The goods they make come first, then anything else they hold, with duplicates
            // removed and at most eight rows; the loop also stops once the next row would pass
            // bottom minus 46.
            foreach (var g in s.Makes.Concat(s.Stock.Where(kv => kv.V > 0).Select(kv => kv.K)).Distinct().Take(8))
            {
                int n = Sites.Stock(s, g), pr = Sites.BuyPrice(s, g);
                UI.GoodSlot(new Rect(x, y, 40, 40), Icons.Item(g), n.ToString(), 0, false);
                UI.Text(new Rect(x + 46, y, half - 160, 20), "<size=13>" + Defs.Nice(g) + "</size>", UI.Small);
                UI.Text(new Rect(x + 46, y + 19, half - 160, 18), "<size=12>" + pr + " coins each</size>", UI.Tiny);
                // n is read before buying, so with 4 in stock the "10" button reports "Bought 4"
                // when Buy succeeds.
                if (UI.Button(new Rect(x + half - 108, y + 6, 50, 28), "1", false, n > 0)) Toast(Sites.Buy(s, g, 1) ?? "Bought 1 " + Defs.Nice(g));
                if (UI.Button(new Rect(x + half - 54, y + 6, 54, 28), "10", false, n > 0)) Toast(Sites.Buy(s, g, 10) ?? "Bought " + Mathf.Min(10, n) + " " + Defs.Nice(g));
                y += 46;
                if (y > bottom - 46) break;
            }
            // y is reset so the right column starts level with the left one.
            y = top;
            float rx = x + half + 16;
            // Wanted goods always appear first; other goods show only if the player holds between
            // 1 and 150, so a large stock of an unwanted good is left out.
            foreach (var g in s.Wants.Concat(AllGoods().Where(g => Economy.Count(g) > 0 && Economy.Count(g) <= 150)).Distinct().Take(8))
            {
                int n = Economy.Count(g), pr = Sites.SellPrice(s, g);
                bool want = s.Wants.Contains(g);
                // Wanted goods get the highlighted slot and a "wanted" tag.
                UI.GoodSlot(new Rect(rx, y, 40, 40), Icons.Item(g), n.ToString(), 0, want);
                UI.Text(new Rect(rx + 46, y, half - 160, 20), "<size=13>" + Defs.Nice(g) + (want ? "  <color=#9ee377>wanted</color>" : "") + "</size>", UI.Small);
                UI.Text(new Rect(rx + 46, y + 19, half - 160, 18), "<size=12>" + pr + " coins each</size>", UI.Tiny);
                // Here n is the player's own count, so selling is disabled when the player has
                // none and the "10" message is capped by that count.
                if (UI.Button(new Rect(rx + half - 108, y + 6, 50, 28), "1", false, n > 0)) Toast(Sites.Sell(s, g, 1) ?? "Sold 1 " + Defs.Nice(g));
                if (UI.Button(new Rect(rx + half - 54, y + 6, 54, 28), "10", false, n > 0)) Toast(Sites.Sell(s, g, 10) ?? "Sold " + Mathf.Min(10, n) + " " + Defs.Nice(g));
                y += 46;
                if (y > bottom - 46) break;
            }
        }
        private void SiteDiplomacy(SiteData s, float x, float y, float cw)
        {
            // Only clans and Dvergr can be negotiated with; everyone else gets a fixed line.
            if (s.Kind != Sites.Clan && s.Kind != Sites.Dvergr)
            {
                UI.Text(new Rect(x, y, cw, 60), s.Kind == Sites.Trader ? "Traders don't take sides. Trade with them to build trust." : "There is nothing to talk about. Only steel speaks here.", WrapL);
                return;
            }
            Section(x, ref y, cw, "Relation  " + Mathf.RoundToInt(s.Relation) + "  ·  " + Sites.StatusName(s));
            // Relation runs from -100 to 100 and is mapped to a 0–1 fill; -40 gives 0.3 and is
            // drawn red because it is below 0.
            UI.Bar(new Rect(x, y, cw, 12), (s.Relation + 100) / 200f, s.Relation >= 0 ? UI.FillGreen : UI.FillRed);
            y += 26;
            // The war threshold shown depends on personality: -35 for warriors, -55 otherwise.
            UI.Text(new Rect(x, y, cw, 36), "<color=#b3b0a3>Trade and gifts improve the relation, attacks and demands hurt it. Below " + (s.Personality == Sites.PWarrior ? "-35" : "-55") + " they declare war.</color>", WrapL);
            y += 44;
            float bw = (cw - 12) / 2;
            Action<string, string, string, Func<string>> row = null;
            int col = 0;
            // The lambda captures col and y and lays buttons two per line: after the right-hand
            // button col goes back to 0 and y moves down 42.
            row = (label, hint, req, run) =>
            {
                var r = new Rect(x + col * (bw + 12), y, bw, RowH);
                // Buttons are always enabled, and req appears only in the tooltip, so the action
                // itself decides whether it succeeds and returns the message to toast.
                if (UI.Button(r, label, label.StartsWith("Declare"), true)) Toast(run() ?? label + ": done");
                if (UI.Hover(r)) tip = "<b>" + label + "</b>\n" + hint + (req != null ? "\n<color=#ff7a62>" + req + "</color>" : "");
                if (++col > 1) { col = 0; y += 42; }
            };
            // The coin warning is suppressed while DevTools.FreeBuild is on.
            row("Gift 50 coins", "Raises the relation" + (Tech.Has("hospitality") ? " (twice as much thanks to Hospitality)" : "") + ".", Economy.Count("Coins") < 50 && !DevTools.FreeBuild ? "Not enough coins" : null, () => Sites.Gift(s, 50));
            row("Gift 200 coins", "A generous gift.", Economy.Count("Coins") < 200 && !DevTools.FreeBuild ? "Not enough coins" : null, () => Sites.Gift(s, 200));
            // At war the only option is peace; otherwise the agreement, alliance, tribute (clans
            // only) and war buttons are offered.
            if (s.Status == Sites.StWar)
            {
                row("Offer peace", "End the war. They want compensation unless they offered peace themselves.", null, () => Sites.OfferPeace(s));
            }
            else
            {
                row("Trade agreement (100)", "Better prices and +1 knowledge per minute. Needs relation 30 and Envoys.", !Tech.Has("envoys") ? "Research Envoys" : s.Relation < 30 ? "Relation too low" : null, () => Sites.Agreement(s));
                // The requirement shown is the first unmet one, checked in order: Envoys research,
                // then an existing agreement, then relation 70.
                row("Alliance (300)", "No raids, +2 knowledge per minute. Needs a trade agreement, relation 70 and Envoys.", !Tech.Has("envoys") ? "Research Envoys" : s.Status != Sites.StAgreement ? "Needs a trade agreement" : s.Relation < 70 ? "Relation too low" : null, () => Sites.Alliance(s));
                if (s.Kind == Sites.Clan) row("Demand tribute", "If your army is much stronger they pay. Hurts the relation either way.", null, () => Sites.DemandTribute(s));
                // DeclareWar returns nothing, so the lambda supplies the toast text itself.
                row("Declare war", "Ends all agreements. They will raid you.", null, () => { Sites.DeclareWar(s); return "You are at war with " + s.Name; });
            }
        }
        private void SiteAttack(SiteData s, float x, float y, float cw)
        {
            // The check is made first but acted on after the list of running expeditions, so
            // marches already under way stay visible even when a new attack is not allowed.
            bool canAttack = Sites.CanAttack(s, out string why);
            // Marches and battles against this site.
            foreach (var e in Expeditions.All.Where(e => e.Target == "site" && e.Site == s.Id).ToList())
            {
                // The order of checks sets priority: State 1 always reads "fighting", then the Sea
                // codes 1, 2 and 5, then State 2; otherwise the straight distance is shown, for
                // example offsets of 30 and 40 give "50 m to go".
                string st = e.State == 1 ? "fighting" : e.Sea == 1 ? "boarding the ship" : e.Sea == 2 ? (e.State == 2 ? "at sea, turning back" : "at sea") : e.Sea == 5 ? "sailing home" : e.State == 2 ? (e.Sea == 3 ? "back to the ship" : "marching home") : Mathf.RoundToInt(new Vector2(e.TX - e.X, e.TZ - e.Z).magnitude) + " m to go";
                var ids = Expeditions.Members(e).ToList();
                // Members who are heroes are counted apart from ordinary soldiers.
                int heroesOut = ids.Count(Heroes.Exists), men = ids.Count - heroesOut;
                UI.Text(new Rect(x, y, cw - 230, 22), "<color=#f5d07a>Your army</color>  " + men + " soldiers" + (heroesOut > 0 ? " + " + heroesOut + " heroes" : "") + "  ·  " + st, UI.Small);
                // Watching marks the expedition, moves the camera to it and closes the site window
                // (siteOpen 0), so nothing more is drawn this frame.
                if (UI.Button(new Rect(x + cw - 222, y - 4, 104, 28), "Watch", false, true)) { e.Watched = true; LookAt(new Vector3(e.X, 0, e.Z)); siteOpen = 0; return; }
                // Retreat is hidden once the expedition is already heading home (State 2).
                if (e.State != 2 && UI.Button(new Rect(x + cw - 110, y - 4, 110, 28), "Retreat", true, true)) Expeditions.Recall(e);
                y += RowH;
            }
            // Start a new operation.
            if (!canAttack)
            {
                UI.Text(new Rect(x, y, cw, 40), "<color=#ff7a62>" + why + "</color>", UI.Small);
                return;
            }
            Section(x, ref y, cw, "Choose squads");
            // Only barracks with Stored above 0 are offered as squads.
            var bks = Economy.Of(BType.Kaserne).Where(b => b.Stored > 0).ToList();
            var heroes = Heroes.MineAll();
            if (bks.Count == 0 && heroes.Count == 0)
            {
                UI.Text(new Rect(x, y, cw, 40), "<color=#b3b0a3>Build a Barracks and train Spearmen, or hire heroes in a Tavern first.</color>", UI.Small);
                return;
            }
            var freeH = Expeditions.FreeHeroes();
            // Chosen heroes who are no longer free are dropped from the selection before the list
            // is drawn.
            heroPick.RemoveWhere(id => !freeH.Any(fh => fh.Id == id));
            foreach (var h in heroes)
            {
                bool ok = freeH.Contains(h);
                var r = new Rect(x, y, cw, RowH);
                bool on = ok && heroPick.Contains(h.Id);
                UI.Nine(r, on ? UI.SlotOn : UI.Hover(r) ? UI.SlotHi : UI.Slot, 9);
                // Cls is clamped to 0–3 before it indexes the class icon and name arrays.
                UI.Icon(new Rect(r.x + 8, r.y + 5, 24, 24), Icons.Item(Heroes.ClassIcon[Mathf.Clamp(h.Cls, 0, 3)]), 1f);
                string note = ok ? null : Heroes.CampaignRefusal(h);
                // The colour tag is closed only when one was opened, that is when the hero is
                // selected or unavailable.
                UI.Text(new Rect(r.x + 40, r.y, cw - 50, RowH), (on ? "<color=#f5d07a>" : ok ? "" : "<color=#b3b0a3>") + "Hero  ·  " + h.Name + ", " + Heroes.ClassName[Mathf.Clamp(h.Cls, 0, 3)] + " lvl " + h.Level + (ok ? "" : "  ·  " + (note ?? "not nearby")) + (on || !ok ? "</color>" : ""), UI.Small);
                if (UI.Click(r) && ok) { if (on) heroPick.Remove(h.Id); else heroPick.Add(h.Id); }
                if (UI.Hover(r)) tip = "<b>" + h.Name + "</b>\nHeroes who guard the town can join the campaign. If the battle is lost or they fall, they are wounded and come back to the tavern later.";
                y += 40;
            }
            foreach (var b in bks)
            {
                int ready = Expeditions.FreeSoldiers(b.Bid).Count;
                var r = new Rect(x, y, cw, RowH);
                // A barracks stays in attackPick even when none of its soldiers are ready, but it
                // is then drawn unselected.
                bool on = attackPick.Contains(b.Bid) && ready > 0;
                UI.Nine(r, on ? UI.SlotOn : UI.Hover(r) ? UI.SlotHi : UI.Slot, 9);
                UI.Icon(new Rect(r.x + 8, r.y + 5, 24, 24), Icons.Item("SpearFlint"), 1f);
                UI.Text(new Rect(r.x + 40, r.y, cw - 50, RowH), (on ? "<color=#f5d07a>" : "") + "Squad  ·  " + ready + " of " + Roster.Soldiers(b.Bid) + " Spearmen ready" + (on ? "</color>" : ""), UI.Small);
                if (UI.Click(r) && ready > 0) { if (on) attackPick.Remove(b.Bid); else attackPick.Add(b.Bid); }
                y += 40;
            }
            float mine = Expeditions.PickPower(attackPick, heroPick), theirs = Sites.Strength(s);
            y += 6;
            UI.Text(new Rect(x, y, cw, 20), "Your army <color=#9ee377>" + Mathf.RoundToInt(mine) + "</color>   vs   their camp <color=#ff7a62>" + Mathf.RoundToInt(theirs) + "</color>", UI.Small);
            y += 24;
            // The bar shows the player's share of the combined strength, for example 60 against 40
            // fills 0.6; Max(1) keeps the divisor above zero when both sides are 0.
            UI.Bar(new Rect(x, y, cw, 12), mine / Mathf.Max(1, mine + theirs), mine >= theirs ? UI.FillGreen : UI.FillRed);
            y += 22;
            // With theirs at 100: above 160 is sure, 100 to 160 good, above 70 risky, and 70 or
            // less hopeless; zero power asks for a pick instead.
            string chance = mine <= 0 ? "Pick at least one squad or hero" : mine > theirs * 1.6f ? "A sure victory" : mine >= theirs ? "Good chances" : mine > theirs * 0.7f ? "Risky" : "Hopeless";
            UI.Text(new Rect(x, y, cw, 20), "<color=#b3b0a3>" + chance + (s.Kind == Sites.Boss ? "  ·  the boss can only be hurt once his guards are dead" : "") + (s.Kind == Sites.Clan && s.Status != Sites.StWar ? "  ·  this declares war" : "") + "</color>", UI.Tiny);
            y += 30;
            var mbtn = new Rect(x + cw - 200, y, 200, 36);
            var harbor = Expeditions.SeaShip(s, out _);
            // Measures how much water lies on the straight line from home to the site, which
            // decides which button is highlighted and what warnings appear.
            float water = Coast.WaterOnLine(AnnoWorld.Home, Sites.Pos(s));
            if (harbor != null)
            {
                var sbtn = new Rect(mbtn.x - 210, y, 200, 36);
                Name("btn:sail", sbtn);
                var sk = Ships.Kind(harbor.Kind);
                // Counts the free soldiers in the chosen squads plus the chosen heroes, so the
                // tooltip can say how many will not fit on the ship.
                int wish = bks.Where(b => attackPick.Contains(b.Bid)).Sum(b => Expeditions.FreeSoldiers(b.Bid).Count) + heroPick.Count;
                // Sailing is highlighted when more than 40 m of water lies in the way, and is
                // enabled only when some power is chosen.
                if (UI.Button(sbtn, "Sail!", water > 40, mine > 0))
                {
                    var r = Expeditions.StartAttack(s, attackPick.ToList(), true, heroPick.ToList());
                    // Selections are cleared only when StartAttack returns null; on failure they
                    // stay for another try.
                    if (r != null) Toast(r); else { Toast("Your army sails for " + s.Name + " on the " + sk.Name + " '" + harbor.Name + "'"); attackPick.Clear(); heroPick.Clear(); }
                }
                if (UI.Hover(sbtn)) tip = "<b>Sail</b>\nThe soldiers board the " + sk.Name + " '" + harbor.Name + "' at your harbor, land near " + s.Name + " and sail home after the battle.\n\nRoom for " + sk.Troops + " soldiers (heroes board first)" + (wish > sk.Troops ? "  ·  <color=#ff7a62>" + (wish - sk.Troops) + " stay home</color>" : "") + (water > 40 ? "\n<color=#f5d07a>The direct way crosses " + Mathf.RoundToInt(water) + " m of water – better go by ship.</color>" : "");
            }
            else if (water > 40)
                UI.Text(new Rect(x, y + 8, cw - 210, 20), "<color=#b3b0a3>" + Mathf.RoundToInt(water) + " m of water on the way" + (Ships.All.Any(z => Ships.Kind(z.Kind).Troops > 0) ? " – no war ship free right now" : " – a Karve or Longship could carry the army") + "</color>", UI.Tiny);
            // March loses its highlight only when a ship is available and the direct way has more
            // than 40 m of water.
            if (UI.Button(mbtn, "March!", harbor == null || water <= 40, mine > 0))
            {
                var r = Expeditions.StartAttack(s, attackPick.ToList(), false, heroPick.ToList());
                if (r != null) Toast(r); else { Toast("Your army marches on " + s.Name); attackPick.Clear(); heroPick.Clear(); }
            }
            if (UI.Hover(mbtn)) tip = "<b>March</b>\nThe soldiers walk there in formation. Watch the battle, or let it play out on its own while you look elsewhere." + (water > 40 ? "\n<color=#f5d07a>They have to swim " + Mathf.RoundToInt(water) + " m on the way.</color>" : "");
        }
        private int AutoRow()
        {
            // Returns the first open row that has a ready tech not yet researched; failing that
            // the highest open row; failing that row 1. For example, if rows 1 and 2 are open and
            // only row 2 has such a tech, the result is 2.
            int maxRow = Tech.MaxRow;
            for (int row = 1; row <= maxRow; row++)
                if (Tech.RowOpen(row) && Tech.All.Any(t => t.Row == row && t.Ready && !Tech.Has(t.Id))) return row;
            for (int row = maxRow; row >= 1; row--)
                if (Tech.RowOpen(row)) return row;
            return 1;
        }
    }
}
