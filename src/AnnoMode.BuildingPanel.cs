/*
 * Draws the information panel for one selected building with Unity's immediate-mode GUI, rebuilt
 * on every GUI pass. ObjectMenu sizes a centred frame from the building type and the number of
 * side buttons. It fills a left column with the icon, a status plate and a stack of action
 * buttons, and a right column through one type-specific info method. It ends with a bottom row of
 * Demolish, Move, Duplicate and one type-specific action. The info methods share x, a running y
 * passed by ref, and the width cw, and each one moves y down past what it drew. Most clicks that
 * change the building clear selBuildings and return at once, so nothing else is drawn from the old
 * state; hovers write their text into tip.
 */
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        void ObjectMenu(AnnoBuilding b)
        {
            var d = b.Def;
            // The tavern gets a wider panel (780) than every other type (660).
            var w = b.Type == BType.Taverne ? 780f : 660f;
            // Base height by type; the tavern grows by one 36-pixel row per hero, counting at
            // least one row, so 3 heroes give 430 + 108 = 538.
            var h = d.IsHouse ? 410f : b.Type == BType.Hafen ? 460f :
                b.Type == BType.Werft ? 450f : b.Type == BType.Lager ? 400f :
                b.Type == BType.Kaserne ? 420f : b.Type == BType.Spaeherhuette ? 400f :
                b.Type == BType.Expeditionshalle ? 580f :
                b.Type == BType.Taverne ? 430f + 36f * Mathf.Max(1, Heroes.MineAll().Count) :
                d.Seconds > 0 ? 400f : 370f;
            bool canUpg = Levels.Upgradeable(d);
            int age = AgeCached(b);
            int built = Ages.ForBuilding(b.Def);
            // Counts the extra buttons stacked under the status plate: one for Restyle when the
            // measured age is above the building's own age, one for Upgrade when the type has
            // levels.
            int extra = (age > built ? 1 : 0) + (canUpg ? 1 : 0);
            // A ruin's Rebuild button takes the first slot, so the restyle and upgrade slots
            // move down by one.
            float rb = Ruins.Is(b) ? 36f : 0f;
            // With a Fix button and both extra buttons, four slots are needed, so the panel is at
            // least 412 high.
            if (ShowFix(b) && extra >= 2)
                h = Mathf.Max(h, 412f);
            // Ruins get no Fix ground button.
            bool showGround = !Ruins.Is(b);
            // Slot index of the Fix ground button: after the extra buttons, and after the Fix
            // button when that is shown.
            int below = extra + (ShowFix(b) ? 1 : 0);
            // Keeps the button stack inside the frame; for example extra = 2 with a Fix button
            // gives below = 3 and h of at least 340 + 108 = 448.
            h = Mathf.Max(h, 340f + 36f * below);
            // Centres the frame on the UI area given by UI.W and UI.H.
            var r = Reg(new Rect((UI.W - w) / 2f, (UI.H - h) / 2f, w, h));
            panelRect = r;
            UI.Frame(r);
            UI.TextShadow(new Rect(r.x, r.y + 12f, w, 32f), d.Name, UI.Title);
            // Types without levels are treated as level 1.
            int lvl = canUpg ? Levels.Of(b) : 1;
            int sty = Styles.Of(b);
            // The subtitle adds "Level n / max" only for upgradeable types, and a style name only
            // when Styles.Of returns an index above 0.
            UI.Text(new Rect(r.x, r.y + 44f, w, 18f),
                Subtitle(d) + (canUpg ? "  ·  Level " + lvl + " / " + Levels.Max : "") +
                (sty > 0 ? "  ·  " + Ages.Lands[sty] + " style" : ""), UI.TinyC);
            UI.Divider(r.x + 40f, r.y + 70f, w - 80f);
            // Closing clears the selection and returns, so the rest of the panel is not drawn on
            // this pass.
            if (UI.CloseButton(new Rect(r.xMax - 46f, r.y + 14f, 30f, 30f)))
                { selBuildings.Clear(); return; }
            // The back button is offered only while a stashed selection of buildings or other
            // stashed items exists.
            if ((selStashB.Count + selStashT.Count > 0) &&
                UI.Button(new Rect(r.x + 16f, r.y + 16f, 112f, 26f), "‹ Selection", false))
                { BackToSelection(); return; }
            var face = new Rect(r.x + 28f, r.y + 92f, 112f, 112f);
            if (UI.Repaint) GUI.DrawTexture(face, UI.Round);
            UI.Icon(new Rect(face.x + 23f, face.y + 23f, 66f, 66f), Icons.Piece(d.Anchor));
            // A null problem means the building is fine; it picks the green or red dot here and
            // decides whether the warning box is drawn further down.
            var prob = Problem(b);
            var crow = new Rect(r.x + 18f, face.yMax + 12f, 132f, 28f);
            UI.PlateBox(crow);
            UI.Tex(new Rect(crow.x + 10f, crow.y + 8f, 12f, 12f), UI.Dot,
                prob == null ? UI.Green : UI.Red);
            UI.Text(new Rect(crow.x + 28f, crow.y, crow.width - 30f, crow.height),
                prob == null ? StatusShort(b) : "Attention", UI.Small);
            // Start of the right column; y is handed by ref to the info method picked further
            // down.
            float x = r.x + 172f, y = r.y + 88f, cw = w - 196f;
            if (Ruins.Is(b))
            {
                var br = new Rect(crow.x, crow.yMax + 8f, crow.width, 28f);
                Name("btn:rebuild", br);
                var cost = Ruins.RebuildCost(d);
                var pl = Plans.State(b);
                // With a rebuild plan, the button stays disabled until the plan is sure of which
                // parts burned, even when the cost can be paid.
                bool costOk = DevTools.FreeBuild || Economy.Has(cost);
                bool rok = costOk && (!pl.Plan || pl.Sure);
                if (UI.Button(br, "Rebuild", false, rok))
                {
                    // Ruins.Rebuild returns an error message, or null on success.
                    string err = Ruins.Rebuild(b, this);
                    if (err != null) Toast(err);
                    else { selBuildings.Clear(); Features.Use("build.rebuild"); Toast(d.Name + " is being rebuilt"); }
                    return;
                }
                if (UI.Hover(br))
                    tip = "<b>Rebuild</b>\n" + (pl.Plan
                        ? (pl.Sure ? "The " + pl.Missing + " burned parts are built again exactly as they were."
                                   : "Checking which parts burned – part of the building isn't loaded yet.")
                        : "The ruin is cleared and the " + d.Name + " is built again on the same spot.") + "\n\n" +
                        Req(costOk, "Cost: " + Defs.CostText(cost));
            }
            // Coastal buildings never get the Restyle button.
            if (age > built && !d.Coastal)
            {
                var res = new Rect(crow.x, crow.yMax + 8f + rb, crow.width, 28f);
                if (UI.Button(res, "Restyle"))
                {
                    string err = HouseGen.Rebuild(b, this);
                    if (err != null) Toast(err); else { selBuildings.Clear(); Toast(d.Name + " is rebuilt in " + Ages.Name(built) + " style"); }
                    return;
                }
                if (UI.Hover(res))
                    tip = "<b>Restyle (free)</b>\nThis building uses parts from " + Ages.Name(age) +
                        ". Rebuild it with materials of " + Ages.Name(built) + ". Residents and workers stay.";
            }
            if (canUpg)
            {
                // The upgrade button goes in the second slot (44 = 8 + 36) when the restyle button
                // above it is counted, otherwise in the first, below a ruin's Rebuild button if any.
                var ub = new Rect(crow.x, crow.yMax + rb + (age > built ? 44f : 8f), crow.width, 28f);
                // At max level a disabled "Max level" button holds the slot so the layout does not
                // shift.
                if (lvl >= Levels.Max)
                    UI.Button(ub, "Max level", false, false);
                else
                {
                    string blk = Levels.Blocker(b);
                    UpgradeGhost(b);
                    Name("btn:upgrade", ub);
                    // Enabled only when Levels.Blocker returns null.
                    if (UI.Button(ub, "Upgrade to Lv " + (lvl + 1), false, blk == null))
                    {
                        string err = Levels.Upgrade(b, this);
                        if (err != null) Toast(err);
                        else Toast(d.Name + " is being upgraded to level " + (lvl + 1));
                        return;
                    }
                    if (UI.Hover(ub))
                    {
                        // The tooltip checks the age and cost requirements for the next level; the
                        // developer flags AllTiers and FreeBuild bypass each check.
                        int need = Levels.AgeNeeded(d, lvl + 1);
                        var cost = Levels.Cost(d, lvl + 1);
                        bool okA = DevTools.AllTiers || Ages.Current >= need;
                        bool okC = DevTools.FreeBuild || Economy.Has(cost);
                        string palette = Styles.Describe(Ages.Current);
                        // From level 3 on, when the age is reached and Levels.AgeDesign finds a
                        // design, the text describes a full rebuild in the land of sage. Otherwise
                        // it describes an annex, plus the current age's palette when
                        // Styles.Describe returns one.
                        int sage; string across = lvl + 1 >= 3 && okA && Levels.AgeDesign(d, out sage) != null
                            ? "The building is torn down and rebuilt as a new " + Ages.Lands[sage] + " building on the same plot. Workers, fields and goods stay."
                            : "A small annex is built on the side if there is room" +
                              (palette != null
                                ? ", and the building is renovated with " + Ages.Lands[Ages.Current] +
                                  " materials: " + palette
                                : "") +
                              ". The building keeps working, workers stay.";
                        tip = "<b>Upgrade to level " + (lvl + 1) + "</b>\n" + Levels.Effect(d, lvl + 1) + "\n\n" +
                              Req(okA, "Reached " + Ages.Name(need)) + "\n" +
                              Req(okC, "Cost: " + Defs.CostText(cost)) + "\n\n<color=#b3b0a3>" + across + "</color>" + UpgradeRoomText();
                    }
                }
                // A separate tooltip for the disabled max-level button.
                if (lvl >= Levels.Max && UI.Hover(ub))
                    tip = "<b>Fully upgraded</b>\n" + Levels.Effect(d, Levels.Max);
            }
            // The Fix button takes the slot right after the extra buttons; a click returns true,
            // and the panel stops drawing for this pass.
            if (ShowFix(b) && FixButton(b, new Rect(crow.x, crow.yMax + 8f + 36f * extra, crow.width, 28f))) return;
            if (showGround)
            {
                // For example extra = 1 with a Fix button gives below = 2, so this button sits at
                // crow.yMax + 8 + 72.
                var gr = new Rect(crow.x, crow.yMax + 8f + 36f * below, crow.width, 28f);
                // Disabled while HouseGen.Building reports true for the building's group.
                if (UI.Button(gr, "Fix ground", false, !HouseGen.Building(b.Group)))
                {
                    HouseGen.FixGround(b);
                    Toast(d.Name + ": the ground is leveled again");
                }
                if (UI.Hover(gr))
                    tip = "<b>Fix ground</b>\nLevels the ground under the building to its floor and lets it run out softly around it – for buildings on uneven ground. Free; the ground next to other buildings stays as it is.";
            }
            // Exactly one info method fills the right column; any type not listed falls through to
            // WorkInfo.
            if (d.IsHouse)
                HouseInfo(b, x, ref y, cw);
            else if (b.Type == BType.Lager)
                WarehouseInfo(b, x, ref y, cw);
            else if (b.Type == BType.Kaserne)
                BarracksInfo(b, x, ref y, cw);
            else if (b.Type == BType.Taverne)
                TavernInfo(b, x, ref y, cw);
            else if (b.Type == BType.Spaeherhuette)
                ScoutLodgeInfo(b, x, ref y, cw);
            else if (b.Type == BType.Skaldenfeuer)
                SkaldInfo(b, x, ref y, cw);
            else if (b.Type == BType.Hafen)
                HarborInfo(b, x, ref y, cw);
            else if (b.Type == BType.Wachturm)
                TowerInfo(b, x, ref y, cw);
            else if (b.Type == BType.Werft)
                ShipyardInfo(b, x, ref y, cw);
            else if (b.Type == BType.Expeditionshalle)
                HallInfo(b, x, ref y, cw);
            else
                WorkInfo(b, x, ref y, cw);
            if (prob != null)
            {
                // The problem box is anchored 94 pixels above the bottom edge, just over the
                // bottom button row.
                var pb = new Rect(x, r.yMax - 94f, cw, 30f);
                UI.PlateBox(pb);
                if (UI.Repaint) GUI.DrawTexture(new Rect(pb.x + 6f, pb.y + 4f, 22f, 22f), UI.Badge);
                UI.Text(new Rect(pb.x + 6f, pb.y + 4f, 22f, 22f), "<b>!</b>", UI.SmallC);
                UI.Text(new Rect(pb.x + 36f, pb.y, cw - 40f, pb.height), "<color=#ff7a62>" + prob + "</color>", UI.Small);
            }
            if (UI.Hover(face)) tip = "Click to focus the camera";
            // Clicking the icon sets focusTarget to the building's position.
            if (UI.Click(face)) focusTarget = b.transform.position;
            var btn = r.yMax - 52f;
            // Demolish sits at the right end of the bottom row and returns after clearing the
            // selection, since the building object is gone.
            if (UI.Button(new Rect(r.xMax - 164f, btn, 140f, 34f), "Demolish", true))
            {
                HouseGen.Demolish(b.gameObject, true);
                selBuildings.Clear();
                Toast(d.Name + " demolished – half the cost refunded");
                return;
            }
            var mv = new Rect(r.xMax - 282f, btn, 108f, 34f);
            // CopyBuildings is called with true as its third argument for Move and false for
            // Duplicate; both buttons are disabled for coastal buildings.
            if (UI.Button(mv, "Move", false, d.Coastal == false)) { CopyBuildings(new System.Collections.Generic.List<AnnoBuilding> { b }, false, true); return; }
            if (UI.Hover(mv))
                tip = "<b>Move</b>   <color=#b3b0a3>(V)</color>\nPick the building up and place it somewhere else. Free – residents, workers and goods move along.";
            var dp = new Rect(r.xMax - 420f, btn, 128f, 34f);
            if (UI.Button(dp, "Duplicate", false, d.Coastal == false)) { CopyBuildings(new System.Collections.Generic.List<AnnoBuilding> { b }, false, false); return; }
            if (UI.Hover(dp))
                tip = "<b>Duplicate</b>   <color=#b3b0a3>(C)</color>\nBuild another one exactly like this, same look and rotation.";
            if (d.IsHouse)
            {
                // NextTier returning null means the house has no higher tier, so no button is
                // drawn.
                var next = HouseGen.NextTier(d);
                if (next != null)
                {
                    int tier = d.HouseTier;
                    bool unlocked = Defs.Unlocked(next);
                    // Needs are checked for the house's current tier, not the next one.
                    bool sat = Colony.Satisfied[tier];
                    bool full = b.Residents >= d.Capacity;
                    var cost = HouseGen.UpgradeCost(next);
                    bool ok = DevTools.FreeBuild || Economy.Has(cost);
                    // The upgrade needs all four conditions; the tooltip lists each one separately
                    // in green or red.
                    bool can = unlocked && sat && full && ok;
                    // The house upgrade, Select squad and Replace worker buttons all use this same
                    // bottom-left rect.
                    var ub = new Rect(r.x + 24f, btn, 206f, 34f);
                    Name("btn:upgrade", ub);
                    if (UI.Button(ub, "Upgrade to " + next.Name, false, can))
                    {
                        string err = HouseGen.Upgrade(b, this);
                        if (err != null) Toast(err);
                        else { selBuildings.Clear(); Toast(d.Name + " is being upgraded to " + next.Name); }
                        return;
                    }
                    if (UI.Hover(ub))
                        tip = "<b>Upgrade to " + next.Name + "</b>\n" +
                            Req(unlocked, "Unlocked " + Defs.UnlockNames[next.Tier]) + "\n" +
                            Req(full, "House is full (" + b.Residents + " / " + d.Capacity + ")") + "\n" +
                            Req(sat, "All needs of your " + Defs.TierNames[tier] + " are met") + "\n" +
                            Req(ok, "Cost: " + Defs.CostText(cost)) + "\n\n<color=#b3b0a3>The house is rebuilt in place as a " +
                            next.Name + " for " + next.Capacity + " " + Defs.TierNames[next.HouseTier] + ". Residents move along." +
                            (Styles.Describe(Ages.Current) != null ? " Built with " + Ages.Lands[Ages.Current] + " materials: " + Styles.Describe(Ages.Current) + "." : "") + "</color>";
                }
            }
            if (b.Type == BType.Kaserne)
            {
                var sq = new Rect(r.x + 24f, btn, 206f, 34f);
                // Enabled only while the barracks has at least one soldier.
                if (UI.Button(sq, "Select squad", false, Roster.Soldiers(b.Bid) > 0))
                    { SelectSquad(b.Bid); return; }
                if (UI.Hover(sq))
                    tip = "<b>Select squad</b>\nThen right click on the ground to march, or on an enemy to attack.";
            }
            if (d.Job != Job.None)
            {
                var worker = WorkerGo(b);
                var rw = new Rect(r.x + 24f, btn, 206f, 34f);
                // The button is enabled only when a worker object exists, so worker is not null
                // inside this branch.
                if (UI.Button(rw, "Replace worker", false, worker != null))
                {
                    // Ownership is claimed before ZNetScene.Destroy so this client may remove the
                    // networked worker object. The toast is shown even when the object has no
                    // ZNetView.
                    var zn = worker.GetComponent<ZNetView>();
                    if (zn != null) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(worker); }
                    Toast("A new worker is on the way");
                }
            }
        }

        int AgeCached(AnnoBuilding b)
        {
            // Caches the building's age per Unity instance ID for 5 seconds, keyed by the time of
            // the lookup. A value computed at t = 10 is reused at t = 14 and worked out again at t
            // = 15.1.
            int id = b.GetInstanceID();
            if (ageCache.TryGetValue(id, out var e) && Time.time - e.Key < 5f) return e.Value;
            // If the lookup throws, the exception is passed to Plugin.Quiet and age 0 is cached
            // like any other result.
            int a = 0; try { a = Ages.BuildingAge(b); } catch (System.Exception ex) { Plugin.Quiet(ex, "AnnoUI.cs:882"); }
            ageCache[id] = new(Time.time, a);
            return a;
        }

        /// <summary>
        /// Formats one requirement line as a bullet, green when it is met and red when it is not.
        /// </summary>
        static string Req(bool ok, string s) =>
            "<color=" + (ok ? "#9ee377" : "#ff7a62") + ">•  " + s + "</color>";

        static bool ShowFix(AnnoBuilding b)
        {
            // Ruins never show Fix; they have their own Rebuild button.
            if (Ruins.Is(b)) return false;
            var p = Plans.State(b);
            // With a plan, Fix needs missing parts, and either a sure plan or at least one broken
            // part. Without a plan, it needs broken parts.
            return p.Plan ? (p.Missing > 0 && (p.Sure || p.Broken > 0)) : p.Broken > 0;
        }

        /// <summary>
        /// Returns true only when the button was clicked, which tells ObjectMenu to stop drawing.
        /// With a plan it offers Repair of the missing parts; otherwise a full rebuild at the ruin
        /// rebuild cost.
        /// </summary>
        bool FixButton(AnnoBuilding b, Rect rr)
        {
            var d = b.Def;
            var p = Plans.State(b);
            Name("btn:repair", rr);
            if (p.Plan)
            {
                var cost = Plans.Cost(d, p.Missing, p.Total);
                bool ok = DevTools.FreeBuild || Economy.Has(cost);
                // An unsure plan shows "Repair" without a count, and the button stays disabled.
                if (UI.Button(rr, p.Sure ? "Repair (" + p.Missing + ")" : "Repair", false, p.Sure && ok))
                {
                    string err = Plans.Repair(b, this);
                    if (err != null) Toast(err);
                    else { selBuildings.Clear(); Features.Use("build.repair"); Toast(d.Name + " is being repaired"); }
                    return true;
                }
                if (UI.Hover(rr))
                    tip = p.Sure
                        ? "<b>Repair</b>\n" + p.Missing + " of " + p.Total + " parts are missing. Only these are built again, exactly as they were. Residents, workers and level stay.\n\n" +
                          Req(ok, "Cost: " + Defs.CostText(cost))
                        : "<b>Repair</b>\nChecking which parts are missing – part of the building isn't loaded yet. Keep your Viking close by.";
                // Returning here keeps the plan-based Repair from also drawing the Rebuild
                // fallback in the same rect.
                return false;
            }
            int broken = p.Broken;
            var rebuildCost = Ruins.RebuildCost(d);
            bool ok2 = DevTools.FreeBuild || Economy.Has(rebuildCost);
            if (UI.Button(rr, "Rebuild (" + broken + ")", false, ok2))
            {
                string err = Ruins.Rebuild(b, this);
                if (err != null) Toast(err);
                else { selBuildings.Clear(); Features.Use("build.rebuild"); Toast(d.Name + " is being rebuilt"); }
                return true;
            }
            if (UI.Hover(rr))
                tip = "<b>Rebuild</b>\nRaiders or monsters broke " + broken + " parts of this building. " +
                    "It is torn down and built again on the same plot. Residents and level stay; the design can change.\n\n" +
                    Req(ok2, "Cost: " + Defs.CostText(rebuildCost));
            return false;
        }

        string StatusShort(AnnoBuilding b)
        {
            // The order matters: ruins first, then houses, then the special types, then producers,
            // then gatherers.
            if (Ruins.Is(b)) return "Ruined";
            var d = b.Def;
            if (d.IsHouse)
            {
                // For example 6 of 8 residents gives "Growing"; only a full house can show "Ready
                // to upgrade".
                if (b.Residents < d.Capacity) return "Growing";
                var n = HouseGen.NextTier(d);
                // A full house reads "Full" when there is no next tier or its current tier's needs
                // are not met.
                if (n == null || !Colony.Satisfied[d.HouseTier]) return "Full";
                return "Ready to upgrade";
            }
            if (b.Type == BType.Lager) return "Operating";
            if (b.Type == BType.Kaserne) return Military.Queue(b) > 0 ? "Training" : "Ready";
            if (b.Type == BType.Taverne) return Heroes.MineAll().Count + " heroes";
            if (b.Type == BType.Spaeherhuette) return Scouts.Queue(b) > 0 ? "Training" : "Ready";
            if (b.Type == BType.Skaldenfeuer) return "Telling sagas";
            if (b.Type == BType.Hafen) return Ships.All.Count + " ships";
            if (b.Type == BType.Wachturm) return Roster.Soldiers(b.Bid) >= Towers.Archers ? "On watch" : "Recruiting";
            if (b.Type == BType.Werft) return AnnoWorld.Data.ShipQueue.Count > 0 ? "Building" : "Ready";
            if (b.Type == BType.Expeditionshalle) return Delves.OfHall(b.Bid) != null ? "Party out" : "Ready";
            // A producer counts as producing only when its Status text starts with "Producing".
            if (d.Seconds > 0) return b.Status.StartsWith("Producing") ? "Producing" : "Waiting";
            // Without an assigned worker, it reports "No worker" when the cached free count for
            // the worker tier is zero or less.
            if (!b.HasWorker) return Colony.FreeWorkersCached(d.WorkerTier) <= 0 ? "No worker" : "Worker coming";
            return "Working";
        }

        void Section(float x, ref float y, float cw, string label)
        {
            // Draws a gold label and moves y down 22 pixels for the content below it.
            UI.Text(new Rect(x, y, cw, 18f), "<color=#f5d07a>" + label + "</color>", UI.Small);
            y += 22f;
        }

        void HouseInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            var d = b.Def; int tier = d.HouseTier;
            Section(x, ref y, cw, "Residents");
            UI.Icon(new Rect(x, y, 34f, 34f), Icons.Item(TierItem(tier)));
            UI.Text(new Rect(x + 42f, y - 2f, 200f, 22f), b.Residents + " <size=13><color=#b3b0a3>/ " + d.Capacity + " " + Defs.TierNames[tier] + "</color></size>", UI.Num);
            // Max(1, capacity) guards the fill ratio against a capacity of 0.
            UI.Bar(new Rect(x + 42f, y + 22f, 220f, 11f), b.Residents / (float)Mathf.Max(1, d.Capacity), UI.FillGreen);
            // Taxes are shown only when the tier's needs are met and the house is connected to the
            // road network. For example 8 residents with Tax[tier] = 2 show +16 per minute.
            bool taxing = Colony.Satisfied[tier] && RoadNet.Connected(b);
            UI.Icon(new Rect(x + 290f, y + 2f, 28f, 28f), Icons.Item("Coins"));
            UI.Text(new Rect(x + 324f, y, 160f, 32f), taxing ? "<color=#9ee377>+" + (b.Residents * Defs.Tax[tier]) + "</color> per minute" : "<color=#b3b0a3>no taxes</color>", UI.Small);
            y += 48f;
            Section(x, ref y, cw, "Needs");
            // ex moves right 72 pixels per need slot; units scales every need's amount for this
            // tier.
            float ex = x; int units = Colony.Units(tier);
            foreach (var n in Defs.Needs[tier])
            {
                int have = Economy.CountAny(n.Items);
                // The demand per minute is the need's amount times the units that Colony.NeedUnits
                // derives from the tier's total.
                int per = n.Amount * Colony.NeedUnits(n, units);
                var slotr = new Rect(ex, y, 52f, 52f);
                // The slot state is 1 when storage covers the demand, otherwise -1.
                UI.GoodSlot(slotr, Icons.Item(BestItem(n.Items)), UI.Fmt(have) + "/" + per, have >= per ? 1 : -1);
                UI.Text(new Rect(ex - 10f, y + 54f, 72f, 18f), n.Label, UI.TinyC);
                if (UI.Hover(slotr))
                {
                    tip = "<b>" + n.Label + "</b>  <color=#b3b0a3>" + have + " in storage</color>\n" +
                        Breakdown(n.Items) + "\nNeeded every minute: " + per +
                        " <color=#b3b0a3>(1 per 2 " + Defs.TierNames[tier] + ")</color>" +
                        (n.Items.Any(Economy.IsInput)
                            ? "\n<color=#b3b0a3>Goods that workshops need (honey, berries) are eaten last.</color>"
                            : "");
                }
                ex += 72f;
            }
            // Reserves the slot height plus the label below the slots.
            y += 80f;
        }

        int NearCached(AnnoBuilding b)
        {
            int id = b.GetInstanceID();
            // Same scheme as AgeCached, but the nearby count is refreshed after 1 second.
            if (nearCache.TryGetValue(id, out var e) && Time.time - e.Key < 1f) return e.Value;
            int n = Regrowth.CountNear(b.Def.Job, b.transform.position);
            nearCache[id] = new(Time.time, n);
            return n;
        }

        void WorkInfo(AnnoBuilding b, float x, ref float y, float cw)
        {
            var d = b.Def;
            // Buildings with a production time show productivity and their chain; the others are
            // gatherers and show resources in range.
            if (d.Seconds > 0)
            {
                bool prod = b.Status.StartsWith("Producing");
                Section(x, ref y, cw, "Productivity");
                // Productivity is shown as either 100% or 0%, taken from the Status prefix, with
                // no values in between.
                UI.Text(new Rect(x, y - 2f, 70f, 24f), prod ? "<color=#9ee377>100%</color>" : "<color=#ff7a62>0%</color>", UI.Num);
                // The bar shows progress through the current cycle, for example a ProdTimer of 15
                // with Seconds 60 fills a quarter.
                UI.Bar(new Rect(x + 72f, y + 4f, cw - 80f, 14f), b.ProdTimer / d.Seconds, prod ? UI.FillGreen : UI.FillRed);
                y += 34f;
                var act = Recipes.Active(b.Id, b.NV.GetZDO(), d);
                if (d.Recipes != null)
                {
                    int ch = Recipes.Choice(b.NV.GetZDO(), d);
                    var nr = new Rect(x + cw - 170f, y - 3f, 170f, 22f);
                    // Each click steps the choice to Recipes.NextChoice and stores it on the
                    // building.
                    if (UI.Button(nr, "Makes: " + Recipes.ChoiceName(d, ch) + "  ›"))
                        Recipes.SetChoice(b, Recipes.NextChoice(d, ch));
                    if (UI.Hover(nr))
                        tip = "<b>What to make</b>\nAuto takes turns between " +
                            string.Join(" and ", d.Recipes.Select(r => r.Name + (Recipes.Open(r) ? "" : " (" + Ages.Name(r.Age) + ")")).ToArray()) +
                            ", whichever has its goods in storage. Click to always make one of them.";
                }
                Section(x, ref y, cw, "Production chain");
                ChainRow(d, x, y, 52f, true, act);
                y += 84f;
            }
            else
            {
                Section(x, ref y, cw, "Gathers");
                ChainRow(d, x, y, 52f, false, null);
                // Farms skip the nearby-resource count and the spot richness text.
                if (d.Job != Job.Farm)
                {
                    int near = NearCached(b);
                    float rich = Regrowth.Richness(b);
                    // Only hunting lodges have a hunt-grounds pack; without one the regrowth rate
                    // uses a factor of 1.
                    var pack = d.Job == Job.Jagd ? HuntGrounds.Of(b) : null;
                    UI.Text(new Rect(x + 200f, y + 4f, cw - 200f, 22f), near + " " + NearbyWord(d.Job) + " in range", UI.Small);
                    UI.Text(new Rect(x + 200f, y + 26f, cw - 200f, 18f), RichWord(rich) + " spot  ·  " + Regrowth.RateText(d.Job, rich, pack != null ? pack.Free : 1f), UI.Tiny);
                    if (UI.Hover(new Rect(x + 200f, y + 4f, cw - 200f, 40f)))
                        tip = "<b>" + RichWord(rich) + " spot</b>\nHow much was around when the building was placed decides how fast things regrow here." +
                            (d.Job == Job.Sammeln ? "\nBerries, mushrooms and flint always come back." : d.Job == Job.Jagd ? "\nWithout game nearby the hunter goes on hunting trips into the wild." : "");
                    if (pack != null)
                    {
                        var hg=new Rect(x+200f,y+44f,cw-200f,18f);
                        UI.Text(hg,HuntGrounds.Line(pack,false),UI.Tiny);
                        if(UI.Hover(hg))tip=HuntGrounds.Tip(pack);
                    }
                }
                // The gatherer block takes a fixed 70 pixels whether or not the range and richness
                // lines were drawn.
                y += 70f;
            }
            Section(x, ref y, cw, "Workforce");
            var worker = WorkerGo(b);
            var s = worker != null ? worker.GetComponent<Settler>() : null;
            UI.Icon(new Rect(x, y, 30f, 30f), Icons.Item(TierItem(d.WorkerTier)));
            string prob = Problem(b);
            string t;
            // Text priority: the live settler's job and state, then an assigned worker whose
            // object is not found, then the building's problem, then the generic waiting text.
            if (s != null) t = "<color=#f5d07a>" + Settler.JobName(s.Job) + "</color>  " + s.StateText;
            else if (b.HasWorker) t = "on the way";
            else if (prob != null) t = "<color=#ff7a62>" + prob + "</color>";
            else t = "<color=#b3b0a3>a worker is on the way…</color>";
            UI.Text(new Rect(x + 38f, y, cw - 40f, 30f), t, UI.Small);
            y += 40f;
        }
    }
}
