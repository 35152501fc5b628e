/*
 * Runs the raid and war rules, both on a timer and through player choices. Won advances a raid's
 * hold at a village hall until it lands, and Offer opens the spare-or-burn choice. Tribute or Raze
 * settles that choice, and TickSpoils falls back to Tribute when the time runs out; a tribute
 * feeds the refugee queue that TickRefugees drains into free houses. Between colonies, TickDefense
 * counts enemy soldiers on our own keep and reports the fall, the winner answers with MakeVassal
 * or RuinTown, and TickVassal frees a vassal left unwatched. Static timers and per-colony
 * dictionaries carry this state from tick to tick, and Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno;

/// <summary>Taking villages and temples, and the war between colonies: capture the hall,
/// spare or burn, vassals and their overseers.</summary>
public static class Conquest
{
    /// <summary>
    /// Radius around the hall. A raid must come within 60% of it (9.6 m) before its hold counts,
    /// and enemy colonies count within the full 16 m of our keep.
    /// </summary>
    public const float HoldRadius = 16f;
    public const float HoldSeconds = 20f;          // this long on the hall = captured
    public const float SpoilsSecs = 300f;          // the victor gets 5 min to spare or raze
    /// <summary>
    /// Applied per second of dt, so with dt 0.5 the file moves at most 3 m in one tick.
    /// </summary>
    public const float SiegeStep = 6f;             // metres per second the file walks toward the hall

    /// <summary>
    /// ZDO keys stamped on each spawned overseer: the vassal's colony id and a marker bool.
    /// SendOverseers counts live soldiers by both to cap them at Overseers.
    /// </summary>
    public const string OverseerKey = "anno_overseer";
    public const string OverseerFlag = "anno_overseer_on";
    public const int Overseers = 3;

    /// <summary>
    /// Site id to the Time.time when its hall first read zero pieces. Removed whenever a non-zero
    /// or out-of-range read comes in.
    /// </summary>
    private static readonly Dictionary<int, float> keyZero = new Dictionary<int, float>();
    /// <summary>
    /// Site ids whose razing is finished, so TickRaze skips them.
    /// </summary>
    private static readonly HashSet<int> razed = new HashSet<int>();
    /// <summary>
    /// Seconds each enemy colony has held our keep, reset to zero whenever its soldiers leave.
    /// </summary>
    private static readonly Dictionary<long, float> holdBy = new Dictionary<long, float>();
    /// <summary>
    /// Colony id to the Time.time deadline for deciding about a town we took.
    /// </summary>
    private static readonly Dictionary<long, float> tookT = new Dictionary<long, float>();
    /// <summary>
    /// Countdowns for the TickRaze (3 s) and TickDefense (2 s) intervals.
    /// </summary>
    private static float razeT, defT;
    public static long FellTo;                     // whose soldiers took our hall
    private static bool told;                      // we told the whole colony once
    private static bool keySeen;                   // the hall was demonstrably standing once
    private static Vector3 keyPos;                 // where it stood – ruins are gone from the ledger
    private static float immuneUntil;              // no counter-capture while we settle
    /// <summary>
    /// TickVassal interval countdown (5 s). noOverseer sums the seconds with no overlord soldier
    /// near home.
    /// </summary>
    private static float freeT;
    private static float noOverseer;

    /// <summary>A village with a hall to take.</summary>
    public static bool HasKey(SiteData s) => s != null && s.Kind == Sites.Clan && Villages.HallPlot(s) >= 0;

    /// <summary>
    /// Falls back to the site's own position when there is no hall plot or the plot position
    /// throws, so callers always get a point.
    /// </summary>
    public static Vector3 KeyPos(SiteData s)
    {
        int p = Villages.HallPlot(s);
        if (p < 0) return Sites.Pos(s);
        try { return Villages.PlotPos(s, Villages.PlanOf(s), p); }
        catch (Exception e) { Plugin.Quiet(e, "Conquest.KeyPos"); return Sites.Pos(s); }
    }

    /// <summary>The hall's name by its level, or "the camp".</summary>
    public static string KeyName(SiteData s)
    {
        int p = Villages.HallPlot(s);
        // The hall's level picks its name. The level counts as at least 1, even when the plot
        // reads flat or is out of range.
        return p < 0 ? L.T("the camp") : Villages.RoleName("hall", p < s.PlotLv.Count ? Mathf.Max(1, s.PlotLv[p]) : 1);
    }

    /// <summary>Pieces the hall still has; -1 while that cannot be known.</summary>
    public static int KeyPieces(SiteData s)
    {
        int p = Villages.HallPlot(s);
        if (p < 0) return -1;
        // A recorded level of 0 or less answers at once, without loading anything.
        if (p < s.PlotLv.Count && s.PlotLv[p] <= 0) return 0;           // said flat: there is nothing to take
        if (!AnnoWorld.Live(KeyPos(s))) { keyZero.Remove(s.Id); return -1; }   // too far away to know
        int n;
        try { n = Villages.PiecesOfPlot(s, p); }
        catch (Exception e) { Plugin.Quiet(e, "Conquest.KeyPieces"); return -1; }
        if (n != 0) { keyZero.Remove(s.Id); return n; }
        // Zero is only trusted once it has held for eight seconds: while the pieces are still
        // loading it can read zero for a moment.
        if (!keyZero.TryGetValue(s.Id, out float t)) { keyZero[s.Id] = Time.time; return -1; }
        // Example: a first zero at t=100 returns -1 and stores 100; at t=105 it is still -1. At
        // t=108.5 the gap of 8.5 passes 8, so 0 is returned and KeyDown turns true.
        return Time.time - t > 8f ? 0 : -1;
    }

    /// <summary>The hall is down: every piece gone.</summary>
    public static bool KeyDown(SiteData s) => KeyPieces(s) == 0;

    /// <summary>0–100 for the panel and the HUD.</summary>
    public static int HoldPercent(ExpeditionData e) => e == null ? 0 : Mathf.Clamp(Mathf.RoundToInt(e.Hold / HoldSeconds * 100f), 0, 100);

    /// <summary>Our own hold. Returns true, and the station offers the choice, when this one lands. Host-side, per expedition.</summary>
    public static bool Won(ExpeditionData e, SiteData s, int guards, float dt)
    {
        if (s == null) return false;
        // Any living guard wipes the hold, so the 20 seconds must run unbroken on a cleared site.
        if (guards > 0) { e.Hold = 0f; return false; }
        // Kind 0 sites are judged by Sites.Beaten alone, before any hall check.
        if (s.Kind == Sites.Boss) return Sites.Beaten(s);
        // Without a hall, or with the hall down, the raid is won.
        if (!HasKey(s)) return true;
        if (KeyDown(s)) return true;
        Vector3 key = KeyPos(s);
        Vector3 me = new Vector3(e.X, 0f, e.Z);
        // Only the flat distance counts. y is dropped so that terrain height does not push the
        // file out of range.
        Vector3 d = key - me; d.y = 0f;
        // Too far from the hall: walk toward it, the hold starts over.
        if (d.magnitude > HoldRadius * 0.6f)
        {
            // Steps at most SiegeStep*dt and never past the hall: at 30 m with dt 0.5 it moves 3
            // m, and with 2 m left it moves 2 m. TX/TZ point the expedition at the hall.
            Vector3 walk = d.normalized * Mathf.Min(d.magnitude, SiegeStep * dt);
            e.X += walk.x; e.Z += walk.z; e.TX = key.x; e.TZ = key.z;
            e.Hold = 0f;
            return false;
        }
        // Hold grows by real seconds only while the file is in range and unguarded. With Hold at
        // 10, HoldPercent shows 50.
        e.Hold += dt;
        if (e.Hold < HoldSeconds) return false;
        Features.Use("war.capture_hall");
        return true;
    }

    /// <summary>A won raid on a village or a temple: choose.</summary>
    public static void Offer(SiteData s)
    {
        if (s == null) return;               // nothing left to decide about
        // Spoils 1 marks the decision open. Pending then stays true until Tribute or Raze clears
        // it, or until TickSpoils runs SpoilsT down to zero and picks Tribute.
        s.Spoils = 1;
        s.SpoilsT = SpoilsSecs;
        // Keeps any longer raid cooldown already set; otherwise raises it to 420.
        s.RaidT = Mathf.Max(s.RaidT, 420f);              // they are still beaten, and not ready next week
        Features.Use("war.spoils_choice");
        AnnoMode.Notify(s.Kind == Sites.Clan ? L.T("{0} has fallen! Spare them for tribute or burn it down?", s.Name) : L.T("{0} is beaten! Leave it or burn it down?", s.Name), L.T("Decide"), () => AnnoMode.OpenSite(s.Id));
    }

    /// <summary>
    /// A razed site is never pending, even with Spoils still at 1.
    /// </summary>
    public static bool Pending(SiteData s) => s != null && s.Spoils == 1 && !s.Razed;

    /// <summary>Spare them: they stay, and pay. Runs on the host that owns the site.</summary>
    public static string Tribute(SiteData s)
    {
        // Like the other commands here, returns null on success and a translated message on
        // failure.
        if (s == null) return L.T("No such village");
        s.Spoils = 0; s.SpoilsT = 0f;
        if (s.Kind == Sites.Clan)
        {
            s.Status = Sites.StTributary;               // tribute
            // Relation drops by 25 but not below -90: 10 becomes -15, and -80 becomes -90.
            s.Relation = Mathf.Max(-90f, s.Relation - 25f);
            Net.Event(s, Net.EvPop, "min4", -2f);
            Sites.SetHostile(s, false);
            AnnoWorld.Note(s.Name + " pays tribute", Sites.Pos(s));
            AnnoMode.Toast(L.T("{0} pays tribute from now on", s.Name));
            // Only villages (Kind 1) send refugees; other kinds are just left beaten.
            Refugees(s);
        }
        else
        {
            Net.Event(s, Net.EvDefeated, "", 1f);
            AnnoMode.Toast(L.T("{0} is beaten – they will come back in time", s.Name));
        }
        Features.Use("war.tribute");
        AnnoWorld.Save();
        return null;
    }

    // The refugees of a village that pays tribute move in one family at a time, each into a
    // finished house of your own that still has room.
    /// <summary>Seconds between two families moving in.</summary>
    public const float RefugeeEvery = 120f;

    public static void Refugees(SiteData s)
    {
        if (s == null || !AnnoWorld.Loaded) return;
        // A quarter of the population, kept within 1 to 5: Pop 10 gives 2, Pop 2 gives 1, and Pop
        // 40 gives 5.
        int n = Mathf.Clamp(s.Pop / 4, 1, 5);
        var d = AnnoWorld.Data;
        d.Refugees += n;
        // Only the latest village is remembered, so families still queued from an earlier one are
        // named after this one.
        d.RefugeeFrom = s.Id;
        // Moves the next arrival time only when it is already due, so a second tribute does not
        // delay an earlier schedule.
        if (d.RefugeeNext <= d.Clock) d.RefugeeNext = d.Clock + RefugeeEvery;
        AnnoMode.Toast(n == 1 ? L.T("Someone from {0} wants to move in", s.Name) : L.T("{0} families from {1} want to move in", n, s.Name));
    }

    private static void TickRefugees(float dt)
    {
        var d = AnnoWorld.Data;
        if (AnnoWorld.Loaded == false || d == null || d.Refugees <= 0) return;
        // Held back until the ledger can answer: counting "how many are waiting" needs a world.
        if (!Ledger.Scanned || d.Clock < d.RefugeeNext) return;
        // The timer restarts before a house is sought. When no house has room, the family waits a
        // full interval before the next try.
        d.RefugeeNext = d.Clock + RefugeeEvery;
        // Only into houses that are really finished: one still being raised has no roof, and
        // people cannot live there yet.
        var house = Ledger.Buildings.FirstOrDefault(e => e.Alive && e.Def.IsHouse && !Ruins.Is(e.Z) && e.Residents < e.Def.Capacity);
        if (house == null) return;
        // One family per interval, into the first matching house in ledger order.
        house.Residents++;
        d.Refugees--;
        var src = Sites.Get(d.RefugeeFrom);
        // A site that no longer exists is named as a beaten village.
        string from = src != null ? src.Name : "a beaten village";
        AnnoWorld.Note("A family from " + from + " moved into your " + house.Def.Name, house.Pos);
        string where = src != null ? src.Name : L.T("a beaten village");
        AnnoMode.Toast(d.Refugees > 0 ? L.T("A family from {0} moved in – {1} more on the way", where, d.Refugees) : L.T("A family from {0} moved in", where));
        Features.Use("war.refugees");
        AnnoWorld.Save();
    }

    /// <summary>Burn it down: all its loot is taken and its people die.</summary>
    public static string Raze(SiteData s)
    {
        if (s == null) return L.T("No such village");
        // Kinds 0 and 2 cannot be razed; villages and any other kind can.
        if (s.Kind == Sites.Boss || s.Kind == Sites.Trader) return L.T("You cannot raze that");
        s.Spoils = 0; s.SpoilsT = 0f;
        s.Status = Sites.StNeutral;
        // Loot with a factor of 1 takes everything. Raids still heading there are then cancelled.
        Sites.Loot(s, 1f);
        Net.Event(s, 8, "", 1f);
        Expeditions.CancelRaids(s.Id, false);
        foreach (var u in Sites.Units(s.Id).ToList())
        {
            // A huge damage value kills each living unit in one hit. The loop walks a copy of the
            // unit list.
            if (u != null && !u.IsDead()) u.Damage(new HitData { m_damage = { m_damage = 1e10f } });
        }
        AnnoWorld.Note(s.Name + " burned down");
        AnnoMode.Toast(L.T("{0} is burned down for good", s.Name));
        Features.Use("war.raze");
        AnnoWorld.Save();
        return null;
    }

    /// <summary>The wreck from the inside: tear the settlement down where it stands, once.</summary>
    private static void TickRaze(float dt)
    {
        // Runs every 3 seconds, whatever dt is.
        razeT -= dt;
        if (razeT > 0f) return;
        razeT = 3f;
        foreach (SiteData s in Sites.All)
        {
            // Only razed villages that are not yet finished are handled.
            if (s == null || !s.Razed || s.Kind != Sites.Clan || razed.Contains(s.Id)) continue;
            // Nothing left standing: done, and remembering.
            if (s.PlotLv.All(l => l <= 0)) { razed.Add(s.Id); continue; }
            // Not the host, or not here: nothing to do. Re-checked every time; this is idempotent.
            if (!AnnoWorld.Live(Sites.Pos(s)) || !Net.Authority(s)) continue;
            int n = 0;
            try { n = Villages.Raze(s); }
            catch (Exception e) { Plugin.Warn("Raze: " + e.Message); continue; }   // retried next time
            // Their inhabitants, so there is not a village of empty people
            foreach (var u in Sites.Units(s.Id).ToList())
            {
                // Each unit with a valid network view is claimed by this peer and then destroyed
                // through ZNetScene; units without one are left alone.
                var nview = u != null ? u.GetComponent<ZNetView>() : null;
                if (nview != null && nview.IsValid()) { nview.ClaimOwnership(); ZNetScene.instance.Destroy(u.gameObject); }
            }
            razed.Add(s.Id);                     // only once the walls are down — a destroy that threw is retried
            Plugin.Log("[Eroberung] " + s.Name + " niedergebrannt: " + n + " Bauteile");
            AnnoWorld.Save();
        }
    }

    private static void TickSpoils(float dt)
    {
        // Walks a copy of the site list. When a choice times out, the village is spared by
        // default.
        foreach (SiteData s in Sites.All.ToList())
        {
            if (!Pending(s)) continue;
            s.SpoilsT -= dt;
            if (s.SpoilsT <= 0f) Tribute(s);
        }
    }

    // ── The village you hold, and the villages you own ──

    /// <summary>The building that stands for your town: the Jarl's Hall if there is one, else
    /// the warehouse nearest home.</summary>
    public static Ledger.Entry OwnKey()
    {
        // The first living Jarl's Hall wins, wherever it stands.
        var halle = Ledger.Buildings.FirstOrDefault(b => b != null && b.Alive && b.Type == BType.JarlHalle);
        if (halle != null) return halle;
        var home = AnnoWorld.Home;
        // Otherwise takes the living warehouse closest to home on the ground plane. Returns null
        // when there is none, which callers treat as no keep.
        return Ledger.Buildings
            .Where(b => b != null && b.Alive && b.Type == BType.Lager)
            .OrderBy(b => new Vector2(b.Pos.x - home.x, b.Pos.z - home.z).sqrMagnitude)
            .FirstOrDefault();
    }

    public static string OwnKeyName()
    {
        var k = OwnKey();
        return k == null ? L.T("your town") : k.Type == BType.JarlHalle ? L.T("your Jarl's Hall") : L.T("your main warehouse");
    }

    /// <summary>Defending our own town: another colony's soldiers holding our keep while none of
    /// ours are near. The time is kept per colony.</summary>
    private static void TickDefense(float dt)
    {
        defT -= dt;
        if (defT > 0f) return;
        // step is the real time since the last check. With defT at 2 and ticks of 0.7, the third
        // tick leaves -0.1, so step is 2.1 and the next wait is 2 again.
        float step = 2f - defT; defT = 2f;
        // Outside war, in single-colony play or during immunity, all holds are dropped. told
        // resets only once immunity is over, so a later fall can be announced.
        if (!Col.Multi || !Diplo.AnyWar || Time.time < immuneUntil) { holdBy.Clear(); if (Time.time >= immuneUntil) told = false; return; }
        if (!Ledger.Scanned) return;                     // the keep has no position yet
        var key = OwnKey();
        // The last keep position is remembered, so when the keep disappears the capture is still
        // measured at that spot.
        if (key != null) { keySeen = true; keyPos = key.Pos; }
        Vector3 at = key != null ? key.Pos : (keySeen ? keyPos : AnnoWorld.Home);
        bool gone = key == null && keySeen;              // the keep stood and is no longer there: captured
        if (key == null && !keySeen) { holdBy.Clear(); return; }
        // Any of our soldiers within 45 m blocks a hold on a standing keep, but not on a vanished
        // one.
        bool mine = Soldier.All.Any(s => s != null && s.Valid && Col.Mine(s.gameObject) && Flat(s.transform.position - at) < 45f);
        foreach (var i in Peers.All.Values.ToList())
        {
            // Our own colony, and peers we may not hurt, lose any hold they had.
            if (i == null || i.Colony == Col.Me || !Diplo.MayHurt(i.Colony, Col.Me)) { holdBy.Remove(i != null ? i.Colony : 0); continue; }
            holdBy.TryGetValue(i.Colony, out float h);
            bool theirs = ForeignUnit.All.Any(f => f != null && !f.Civilian && f.Colony == i.Colony && f.transform != null && Flat(f.transform.position - at) < 45f);
            bool stands = !mine && ForeignUnit.All.Any(f => f != null && !f.Civilian && f.Colony == i.Colony && f.transform != null && Flat(f.transform.position - at) < HoldRadius);
            // With the keep standing, a colony needs fighters within 16 m and none of ours within
            // 45 m. With the keep gone, any of their fighters within 45 m count, even if ours are
            // near.
            if (gone ? (theirs || stands) : stands) h += step; else h = 0f;
            holdBy[i.Colony] = h;
            // A keep that is gone only counts where its ground is loaded.
            if (gone && !AnnoWorld.Live(at)) continue;
            // The threshold is HoldSeconds (20) on a standing keep but only 2 on a vanished one.
            // The method returns at the first colony to reach it, so only one fall is reported per
            // check.
            if (h >= (gone ? 2f : HoldSeconds)) { holdBy[i.Colony] = 0f; Fallen(i); return; }
        }
    }

    private static void Fallen(Peers.Info i)
    {
        // told makes the fall announced and sent only once. Ruined and Subjugated also set it, and
        // TickDefense clears it only after the war and the immunity have ended.
        if (told) return;
        told = true;
        FellTo = i.Colony;
        Diplo.SendFallen(i);
        AnnoMode.Notify(L.T("{0} has taken {1}! They decide now: tribute or ruin.", i.Name, OwnKeyName()), null, null);
        Features.Use("war.town_fell");
    }

    /// <summary>
    /// True until the deadline set by TownFell passes or Settled removes it.
    /// </summary>
    public static bool Took(long c) => tookT.TryGetValue(c, out float t) && Time.time < t;
    public static void Settled(long c) => tookT.Remove(c);

    /// <summary>We have taken another colony's town. Five minutes to decide.</summary>
    public static void TownFell(long colony)
    {
        var i = Peers.Of(colony);
        if (i == null) return;
        tookT[colony] = Time.time + SpoilsSecs;
        AnnoMode.Notify(L.T("You have taken {0}! Make them your vassal, or let your soldiers ruin the town?", i.Name), L.T("Open"), () => AnnoMode.OpenPlayer(colony));
        Features.Use("war.town_fell");
    }

    // ── Vassalage ──

    /// <summary>Your overlord's share of what you earn, in percent. Tuneable per world.</summary>
    public static float TaxShare => Mathf.Clamp(Plugin.VassalTax != null ? Plugin.VassalTax.Value : 25, 0, 50) / 100f;

    public static bool TryOverlord(out long colony)
    {
        // Returns the first peer, in peer order, toward whom our stance is Vassal.
        colony = 0;
        foreach (var i in Peers.All.Values)
            if (i != null && Diplo.StanceOf(Col.Me, i.Colony) == Diplo.Stance.Vassal) { colony = i.Colony; return true; }
        return false;
    }

    /// <summary>
    /// -1 when there is no overlord.
    /// </summary>
    public static long Overlord { get { return TryOverlord(out long c) ? c : -1L; } }
    public static bool IsVassal => TryOverlord(out _);

    public static List<long> Vassals() => Peers.All.Values
        .Where(i => i != null && Diplo.StanceOf(Col.Me, i.Colony) == Diplo.Stance.Overlord)
        .Select(i => i.Colony).ToList();

    /// <summary>Your cut of a year you just closed: sent over, not invented — so it shows on
    /// their books as cash that really moves.</summary>
    public static int PayOverlord(int coins)
    {
        // Nothing is paid when there is no overlord, the overlord is offline, the cut rounds to
        // zero, or too few coins are on hand.
        if (coins <= 0 || !TryOverlord(out long c)) return 0;
        var i = Peers.Of(c);
        if (i == null || !i.Online) return 0;
        // With the default 25 percent, 200 coins give a cut of 50. The setting is clamped to 0–50.
        int cut = Mathf.RoundToInt(coins * TaxShare);
        if (cut <= 0 || Economy.Count("Coins") < cut) return 0;
        // Coins leave our stock before the tax message goes out, so the overlord receives money we
        // actually spent.
        Economy.Spend("Coins", cut);
        Diplo.SendTax(i, cut);
        Features.Use("war.vassal_tax");
        return cut;
    }

    /// <summary>Real, fully equipped soldiers from your barracks sent as overseers to your
    /// vassal's town. They are gone from your field.</summary>
    public static string SendOverseers(long vassal)
    {
        var v = Peers.Of(vassal);
        if (v == null || !v.Online) return L.T("They have to be online");
        if (Diplo.StanceOf(Col.Me, vassal) != Diplo.Stance.Overlord) return L.T("They are not your vassal");
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("AnnoViking") : null;
        if (prefab == null) return L.T("Cannot send anyone right now");
        // Overseers still alive in their town count toward the number.
        int have = Roster.SoldierZdos.Count(z => z != null && z.IsValid() && z.GetBool(OverseerFlag, false) && z.GetLong(OverseerKey, -1) == vassal);
        // With all 3 still alive there, nobody new is sent; with one left, only 2 more are picked.
        if (have >= Overseers) return L.T("Your {0} overseers are still in {1}", have, v.Name);
        var chosen = PickOverseers(Overseers - have);
        // Fails before anyone leaves when the barracks cannot fill the gap.
        if (chosen.Count < Overseers - have) return L.T("You need {0} free soldiers in your barracks to send as overseers (you have {1})", Overseers - have, chosen.Count);

        // Leave before spawning, so the recall sees them gone from the field.
        var kinds = new List<KeyValuePair<int, int>>();
        foreach (var z in chosen)
        {
            // Each chosen soldier's kind and tier (at least 1) are copied, so the spawned overseer
            // matches it.
            kinds.Add(new KeyValuePair<int, int>(Military.KindOf(z), Mathf.Max(1, z.GetInt("anno_tier", 1))));
            Military.Leave(z);
        }

        int n = 0;
        var spot = v.Home;
        for (int i = 0; i < kinds.Count; i++)
        {
            // Spreads them around the vassal's home, alternating sides and stepping outward per
            // soldier: i=0 at (-2, 2), i=1 at (3, 3), i=2 at (-4, 4), lifted 0.3 m above the
            // ground.
            Vector3 p = spot + new Vector3((i % 2 == 0 ? -1f : 1f) * (2f + i), 0f, 2f + i);
            p.y = AnnoWorld.Height(p) + 0.3f;
            var go = UnityEngine.Object.Instantiate(prefab, p, Quaternion.identity);
            var view = go.GetComponent<ZNetView>();
            // A spawn without a valid network view is skipped and not counted in n.
            if (view == null || !view.IsValid()) continue;
            var zdo = view.GetZDO();
            zdo.Set("anno_soldier", true); Col.Stamp(zdo);
            zdo.Set("anno_tier", kinds[i].Value);
            zdo.Set("anno_kind", kinds[i].Key);
            // SendOverseers and PickOverseers check these two keys to count overseers and keep
            // them out of the free pool.
            zdo.Set(OverseerKey, vassal);
            zdo.Set(OverseerFlag, true);
            zdo.Set("anno_hasord", true);                // home, not a line a squad gave them
            // The spawn point becomes the overseer's standing order.
            zdo.Set("anno_ord", p);
            var s = go.GetComponent<Soldier>() ?? go.AddComponent<Soldier>();
            // Reread runs after the ZDO is filled, so the Soldier takes on the values just set.
            s.Reread();
            Vikings.Outfit(s.Hum, view, Job.Soldier);
            n++;
        }
        if (n == 0) return L.T("Cannot send anyone right now");
        Diplo.SendOverseers(v, n);
        AnnoMode.Toast(L.T("{0} overseers are on their way to {1}", n, v.Name));
        Features.Use("war.overseers");
        return null;
    }

    /// <summary>Free soldiers from the attack barracks: no archers, heroes, overseers, soldiers
    /// aboard or mounted kinds. The strongest are taken first.</summary>
    private static List<ZDO> PickOverseers(int n)
    {
        var chosen = new List<ZDO>();
        // An n of zero or less returns an empty list without scanning the barracks.
        if (n <= 0) return chosen;
        var pool = new List<ZDO>();
        foreach (var b in Military.AttackBarracks())
            foreach (var z in Expeditions.FreeSoldiers(b))
                if (z != null && z.IsValid() && !z.GetBool("anno_archer", false) && !Heroes.IsHero(z)
                    && !z.GetBool(OverseerFlag, false) && z.GetInt("anno_aboard", 0) == 0)
                {
                    int k = Military.KindOf(z);
                    // Kinds 6 and 7 are left out of the pool.
                    if (k != 6 && k != 7) pool.Add(z);
                }
        // Highest tier first, then highest kind number. Take returns fewer than n when the pool is
        // short, and SendOverseers reports that.
        chosen.AddRange(pool.OrderByDescending(z => z.GetInt("anno_tier", 1)).ThenByDescending(z => Military.KindOf(z)).Take(n));
        return chosen;
    }

    /// <summary>A vassal goes free once no overseer of its overlord has been near home for a while.</summary>
    private static void TickVassal(float dt)
    {
        // With no overlord, the unwatched time is dropped.
        if (!TryOverlord(out long over)) { noOverseer = 0f; return; }
        freeT -= dt;
        if (freeT > 0f) return;
        // Same interval scheme as TickDefense: step is the time since the last check, 5 s plus any
        // overshoot.
        float step = 5f - freeT; freeT = 5f;
        Vector3 home = AnnoWorld.Home;
        // Any non-civilian unit of the overlord within 220 m of home counts as an overseer.
        bool here = ForeignUnit.All.Any(f => f != null && f.Colony == over && !f.Civilian && f.transform != null && Flat(f.transform.position - home) < 220f);
        if (!AnnoWorld.Live(home)) return;               // away: not being ignored, just not watched
        if (here) { noOverseer = 0f; return; }
        // After 120 seconds of unwatched time with home loaded, the bond is broken from our side.
        noOverseer += step;
        if (noOverseer < 120f) return;
        noOverseer = 0f;
        Free(over, true);
    }

    /// <summary>The bond ends.</summary>
    public static void Free(long other, bool bySelf)
    {
        var i = Peers.Of(other);
        // Our stance toward the other is set to None before they are told. When the peer is
        // unknown, the local bond still ends and only the message is skipped.
        Diplo.SetVassal(other, Diplo.Stance.None);
        if (i != null) Diplo.SendFree(i);
        AnnoMode.Notify(bySelf ? L.T("No overseer of {0} is left – you are free again!", i != null ? i.Name : L.T("your overlord")) : L.T("{0} is no longer bound to you.", i != null ? i.Name : L.T("A town")), null, null);
        Features.Use("war.vassal_free");
        AnnoWorld.Save();
    }

    public static string RuinTown(long colony)
    {
        var i = Peers.Of(colony);
        if (i == null || !i.Online) return L.T("They have to be online");
        Diplo.SendRuin(i);
        // Settled drops the deadline, so Took turns false at once.
        Settled(colony);
        // Taking it down ends the war.
        Diplo.EndWar(colony);
        // Our soldiers ride home now.
        Diplo.RecallFrom(colony);
        AnnoMode.Toast(L.T("Your soldiers wreck {0} and march home", i.Name));
        Features.Use("war.ruin_town");
        return null;
    }

    /// <summary>Our town was wrecked by theirs: some of our buildings around the keep become ruins.</summary>
    public static void Ruined(Peers.Info i)
    {
        var key = OwnKey();
        int n = 0;
        // Ruins are centred on the keep, or on home when the keep is gone. If this throws, n stays
        // 0 and the rest still runs.
        try { n = Ruins.AfterRaid(key != null ? key.Pos : AnnoWorld.Home, 3, i != null ? i.Owner : L.T("the enemy")); }
        catch (Exception e) { Plugin.Quiet(e, "Conquest.Ruined"); }
        if (i != null) Diplo.EndWar(i.Colony);       // the war is decided
        // Fifteen minutes before the keep can be taken again.
        immuneUntil = Time.time + 900f;
        // told set with FellTo 0 keeps TickDefense from announcing a new fall until the immunity
        // ends.
        told = true; FellTo = 0;
        AnnoMode.Notify(L.T("{0} wrecked your town: {1} buildings are ruins. Rebuild them.", i != null ? i.Name : L.T("The enemy"), n), null, null);
        Features.Use("war.ruin_town");
    }

    /// <summary>We became another colony's vassal: no capture of our town is counted for a while.</summary>
    public static void Subjugated()
    {
        immuneUntil = Time.time + 900f;     // we are the defeated one: hold off the immunity clock
        told = true;
        FellTo = 0L;
        // Holds gathered before the bond are dropped.
        holdBy.Clear();
    }

    /// <summary>Make a taken town our vassal: the war ends and our soldiers come home.</summary>
    public static string MakeVassal(long colony)
    {
        var i = Peers.Of(colony);
        if (i == null || !i.Online) return L.T("They have to be online");
        Settled(colony);
        Diplo.EndWar(colony);
        // Our stance toward them becomes Overlord, which is what Vassals() and SendOverseers look
        // for.
        Diplo.SetVassal(colony, Diplo.Stance.Overlord);
        Diplo.SendVassal(i);
        Diplo.RecallFrom(colony);
        AnnoMode.Toast(L.T("{0} is your vassal now – send overseers to keep them", i.Name));
        Features.Use("war.vassal");
        AnnoWorld.Save();
        return null;
    }

    public static void Tick(float dt)
    {
        // Each part is caught on its own, so one failure does not stop the others. Spoils, razing
        // and refugees run in any game; defense and vassalage run only with several colonies.
        try { TickSpoils(dt); } catch (Exception e) { Plugin.Quiet(e, "Conquest.Spoils"); }
        try { TickRaze(dt); } catch (Exception e) { Plugin.Quiet(e, "Conquest.Raze"); }
        try { TickRefugees(dt); } catch (Exception e) { Plugin.Quiet(e, "Conquest.Refugees"); }
        if (!Col.Multi) return;
        try { TickDefense(dt); } catch (Exception e) { Plugin.Quiet(e, "Conquest.Defense"); }
        try { TickVassal(dt); } catch (Exception e) { Plugin.Quiet(e, "Conquest.Vassal"); }
    }

    public static void Reset()
    {
        // Drops the per-world memory: finished razes, holds, taken towns, the told flag and the
        // fall, the keep memory, the unwatched time and the immunity.
        razed.Clear(); keyZero.Clear(); holdBy.Clear(); tookT.Clear(); told = false; FellTo = 0; noOverseer = 0f; keySeen = false; immuneUntil = 0f;
    }

    /// <summary>
    /// Length on the ground plane, ignoring height.
    /// </summary>
    private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }
}
