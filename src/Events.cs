/*
 * Runs a single timed world event at a time: the active event's id, deadline, target, location and
 * merchant offers live in the shared save data `D`, while spawned objects such as flames, the
 * merchant, the cart, the thief and the chest are held in static fields. `Tick` throttles to one
 * step per second, picks and starts an event once the clock passes the scheduled time, and
 * otherwise sends the step to the update routine for the running event. Each start routine sets
 * the deadline and posts a notice whose button calls a public action (`Extinguish`, `Celebrate`,
 * `Deal`). `End` is the only place that clears the event id, tears down the event's objects and
 * schedules the next event. The thief's behaviour component reports back through `ThiefStole`,
 * `ThiefCaught` and `ThiefEscaped`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno;

/// <summary>Small random events: a building starts to burn, a merchant arrives, a festival, a thief, a blood moon, treasure.</summary>
public static class Events
{
    /// <summary>
    /// Event ids are stored in the save as `EventId`/`EventLast`, so these strings must stay stable
    /// across saves.
    /// </summary>
    public const string Fire = "fire", Festival = "festival", Merchant = "merchant", ThiefEv = "thief", BloodMoon = "bloodmoon", Treasure = "treasure";
    public static readonly string[] AllIds = { Fire, Festival, Merchant, ThiefEv, BloodMoon, Treasure };

    /// <summary>
    /// Display name for an event id; an unrecognised id is returned unchanged.
    /// </summary>
    public static string Title(string id) => id switch
    {
        Fire => "Fire!",
        Festival => "Harvest Festival",
        Merchant => "Travelling Merchant",
        ThiefEv => "Thief",
        BloodMoon => "Blood Moon",
        Treasure => "Buried Treasure",
        _ => id
    };

    /// <summary>
    /// Countdown in seconds until the next one-second event step.
    /// </summary>
    static float t;
    static readonly List<GameObject> fireFx = new();
    static WorldSave D => AnnoWorld.Data;
    public static bool Active => !string.IsNullOrEmpty(D.EventId);
    /// <summary>
    /// Seconds until the current deadline, clamped at 0 once the clock has passed it.
    /// </summary>
    public static float Left => Mathf.Max(0, D.EventEnd - D.Clock);

    /// <summary>
    /// Taxes double only once a festival has been accepted; a festival that is offered but not yet
    /// celebrated keeps the multiplier at 1.
    /// </summary>
    public static float TaxMult => D.EventId == Festival && D.EventAccepted ? 2f : 1f;

    /// <summary>
    /// Clears the in-memory side of events for a fresh world: the step timer, the flame handle
    /// list, the merchant and cart, and the blood-moon flag. The saved event fields are left
    /// untouched.
    /// </summary>
    public static void Reset()
    {
        t = 0f;
        fireFx.Clear();
        DespawnMerchant();
        bloodEnv = false;
    }

    /// <summary>
    /// Decrements `t` by the frame time and runs an event step only when it reaches 0, then rearms
    /// it to 1 s. For example, at 60 fps about 60 calls pass between steps.
    /// </summary>
    public static void Tick(float dt)
    {
        if (!AnnoWorld.Loaded || Player.m_localPlayer == null) return;
        t -= dt;
        if (t > 0) return;
        t = 1f;
        try { if (Active) Update();
              else if (Ledger.Buildings.Count >= 6 && Plugin.EventsOn.Value)
              {
                  // An `EventNext` of 0 or less means no event is scheduled. The first event then
                  // falls 480–840 clock seconds ahead, the same window `End` uses.
                  if (D.EventNext <= 0) D.EventNext = D.Clock + 480f + UnityEngine.Random.Range(0f, 360f);
                  // New events need at least six buildings and the events setting switched on; an
                  // event that is already running keeps updating even if these later fail.
                  if (D.Clock >= D.EventNext) Start(Pick());
              } }
        catch (Exception e) { Plugin.Warn("[Ereignis] " + e); }
    }

    /// <summary>
    /// Builds a weighted pool of possible events and draws one uniformly; listing an id twice
    /// doubles its chance.
    /// </summary>
    static string Pick()
    {
        var pool = new List<string>();
        // Fire needs an intact building that can be ruined. Once the village well tech is known,
        // fire is offered only half the time.
        if (Ledger.Buildings.Any(e => Ruins.CanRuin(e.Def) && !Ruins.Is(e.Z))) { if (!Tech.Has("villagewell") || UnityEngine.Random.value < 0.5f) pool.Add(Fire); }
        // Festival qualifies with 5 mead or 15 tier-1 food and gets a second entry with the
        // feastdays tech.
        if (Economy.CountAny(Defs.Mead) >= 5 || Economy.CountAny(Defs.FoodT1) >= 15) { pool.Add(Festival); if (Tech.Has("feastdays")) pool.Add(Festival); }
        // Merchant and treasure are always added and are distinct ids. Removing the previous event
        // therefore still leaves at least one entry, so the draw below never sees an empty pool.
        pool.Add(Merchant);
        if (Economy.Count("Coins") >= 30) pool.Add(ThiefEv);
        if (Ledger.Buildings.Count >= 10 && !DevTools.NoRaids && Plugin.RaidsOn.Value) pool.Add(BloodMoon);
        pool.Add(Treasure);
        // Prevents the same event kind from occurring twice in a row.
        pool.RemoveAll(x => x == D.EventLast);
        return pool[UnityEngine.Random.Range(0, pool.Count)];
    }

    /// <summary>
    /// Returns null when the event started, or a short reason when it did not. A running event is
    /// ended first, so only one is ever active.
    /// </summary>
    public static string Start(string id)
    {
        if (Active) End(false);
        // `EventLast` is recorded before the kind-specific start, so even a start that fails still
        // blocks that kind for the next pick.
        D.EventId = id; D.EventLast = id; D.EventAccepted = false; D.EventTarget = 0; D.EventOffers.Clear();
        Plugin.Log("[Ereignis] " + id);
        switch (id)
        {
            case Fire: return StartFire();
            case Festival: return StartFestival();
            case Merchant: return StartMerchant();
            case ThiefEv: return StartThief();
            case BloodMoon: return StartBloodMoon();
            case Treasure: return StartTreasure();
        }
        End(false);
        return "unknown event";
    }

    /// <summary>
    /// Undoes only the side effects of the event that is currently set, then clears the id and
    /// reschedules the next event 480–840 s ahead.
    /// </summary>
    static void End(bool quiet)
    {
        if (D.EventId == Merchant) DespawnMerchant();
        if (D.EventId == Fire) StopFireFx();
        if (D.EventId == BloodMoon) SetBloodEnv(false);
        if (D.EventId == Treasure) RemoveChest();
        D.EventId = "";
        D.EventNext = D.Clock + 480f + UnityEngine.Random.Range(0f, 360f);
    }

    /// <summary>
    /// Festival has no update of its own and uses the default branch, which ends it at `EventEnd`.
    /// </summary>
    static void Update()
    {
        switch (D.EventId)
        {
            case Fire: UpdateFire(); break;
            case Merchant: UpdateMerchant(); break;
            case ThiefEv: UpdateThief(); break;
            case BloodMoon: UpdateBloodMoon(); break;
            case Treasure: UpdateTreasure(); break;
            default: if (D.Clock >= D.EventEnd) End(false); break;
        }
    }

    /// <summary>
    /// Finds the event's building by matching `EventTarget` against either the building id or its
    /// group id; fire stores the group.
    /// </summary>
    static Ledger.Entry Target() => Ledger.Buildings.FirstOrDefault(e => e.Bid == D.EventTarget || e.Group == D.EventTarget);

    static string StartFire()
    {
        // Only intact, ruinable buildings with a non-zero group can burn, so the stored target is
        // never 0.
        var c = Ledger.Buildings.Where(e => Ruins.CanRuin(e.Def) && !Ruins.Is(e.Z) && e.Group != 0).ToList();
        if (c.Count == 0) { End(true); return "nothing to burn"; }
        var pick = c[UnityEngine.Random.Range(0, c.Count)];
        // The player has 75 clock seconds to put the fire out.
        D.EventTarget = pick.Group; D.EventEnd = D.Clock + 75f;
        D.EventX = pick.Pos.x; D.EventZ = pick.Pos.z;
        AnnoMode.Notify("Fire! The " + pick.Def.Name + " is burning – put it out before it burns down (" + (FireCost > 0 ? FireCost + " coins" : "free with the Village Well") + ")", "Put out", () => Extinguish());
        return null;
    }
    /// <summary>Löschen: kostet Münzen – 0 wenn das Achievement „Dorfbrunnen" (Feuerwehrteich) freigeschaltet ist.</summary>
    public static int FireCost => Tech.FireCost;

    /// <summary>
    /// Called by the notice button. Returns null on success or a reason. In free-build mode the
    /// coin check and payment are both skipped.
    /// </summary>
    public static string Extinguish()
    {
        if (D.EventId != Fire) return "No fire";
        int cost = FireCost;
        if (!DevTools.FreeBuild && Economy.Count("Coins") < cost) { AnnoMode.Toast("Not enough coins to fight the fire"); return "no coins"; }
        if (!DevTools.FreeBuild && cost > 0) Economy.Spend("Coins", cost);
        var target = Target();
        AnnoMode.Toast("The fire is out" + (target != null ? " – the " + target.Def.Name + " is saved" : ""));
        End(false);
        return null;
    }

    /// <summary>
    /// Ends without loss if the building has disappeared or the weather is wet. Otherwise it keeps
    /// the flames shown and, once the deadline passes, ruins the building.
    /// </summary>
    static void UpdateFire()
    {
        var target = Target();
        if (target == null) { End(false); return; }
        try { if (EnvMan.instance != null && EnvMan.IsWet()) { AnnoMode.Toast("The rain put out the fire at the " + target.Def.Name); End(false); return; } }
        catch (Exception e) { Plugin.Quiet(e, "Events.cs:151"); }
        ShowFireFx(target);
        if (D.Clock < D.EventEnd) return;
        Ruins.Ruin(target.Z, Fire);
        AnnoMode.Notify("The " + target.Def.Name + " burned down – rebuild it", "Show", () => AnnoMode.LookAt(target.Pos));
        End(false);
    }

    /// <summary>
    /// Rebuilds the flames only when the list is empty or Unity has destroyed one of them, so
    /// calling this every step does not stack effects.
    /// </summary>
    static void ShowFireFx(Ledger.Entry b)
    {
        if (fireFx.Count > 0 && fireFx.All(f => f != null)) return;
        StopFireFx();
        if (b.Live == null) return;
        var z = b.Z;
        // Centres the flames on the building centre stored in its ZDO, falling back to the entry
        // position for any missing axis.
        var c = new Vector3(z.GetFloat("anno_cx", b.Pos.x), z.GetFloat("anno_cy", b.Pos.y), z.GetFloat("anno_cz", b.Pos.z));
        var fire = FirePrefab();
        if (fire == null) return;
        for (int i = 0; i < 4; i++)
        {
            // Each of the four flames is offset up to 2.5 m on each horizontal axis and 2.2–3.4 m
            // above the centre.
            var p = c + new Vector3(UnityEngine.Random.Range(-2.5f, 2.5f), 2.2f + UnityEngine.Random.Range(0f, 1.2f), UnityEngine.Random.Range(-2.5f, 2.5f));
            var fx = Visual(fire, p);
            if (fx != null) fireFx.Add(fx);
        }
    }

    static void StopFireFx()
    {
        foreach (var f in fireFx) if (f != null) UnityEngine.Object.Destroy(f);
        fireFx.Clear();
    }

    static GameObject firePrefab;
    /// <summary>
    /// Caches the first candidate prefab found. Inside it, it prefers a child particle system whose
    /// name contains "fire" or "flame", otherwise it uses the whole prefab. Null is returned and
    /// not cached while no scene is loaded, so the lookup is retried.
    /// </summary>
    static GameObject FirePrefab()
    {
        if (firePrefab != null) return firePrefab;
        foreach (var n in new[] { "fire_pit", "bonfire", "piece_groundtorch_wood" })
        {
            var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(n) : null;
            if (p == null) continue;
            var flame = p.GetComponentsInChildren<ParticleSystem>(true).Select(ps => ps.transform).FirstOrDefault(t => t.name.ToLowerInvariant().Contains("fire") || t.name.ToLowerInvariant().Contains("flame"));
            firePrefab = flame != null ? flame.gameObject : p;
            return firePrefab;
        }
        return null;
    }

    static FieldInfo fForce;
    /// <summary>
    /// Makes a purely visual copy of a prefab. The static `m_forceDisableInit` flag is raised only
    /// around `Instantiate` and lowered in `finally` even if instantiation throws.
    /// </summary>
    static GameObject Visual(GameObject prefab, Vector3 p)
    {
        if (fForce == null) fForce = AccessTools.Field(typeof(ZNetView), "m_forceDisableInit");
        if (fForce != null) fForce.SetValue(null, true);
        GameObject go;
        try { go = UnityEngine.Object.Instantiate(prefab, p, Quaternion.identity); }
        finally { if (fForce != null) fForce.SetValue(null, false); }
        // Turns off physics and every script except light flicker and light LOD, leaving only the
        // visuals and lights active.
        foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        foreach (var r in go.GetComponentsInChildren<Rigidbody>(true)) { r.isKinematic = true; r.detectCollisions = false; }
        foreach (var m in go.GetComponentsInChildren<MonoBehaviour>(true))
            if (m is not LightFlicker && m is not LightLod) m.enabled = false;
        // Copies are scaled up 2.2×; callers that need another size, such as the cart and the
        // chest, overwrite the scale afterwards.
        go.transform.localScale = Vector3.one * 2.2f;
        go.SetActive(true);
        return go;
    }

    static string StartFestival()
    {
        // The offer stands for 60 s; accepting it replaces the deadline with the festival
        // duration.
        D.EventEnd = D.Clock + 60f;
        var n = FestivalCost;
        // The duration is shown in minutes with at most one decimal, so 150 seconds reads "2.5".
        AnnoMode.Notify("Your people want to hold a harvest festival! (" + n.Amount + " " + n.Label + ") – taxes ×2 and faster growth for " + (Tech.FestivalSeconds / 60f).ToString("0.#") + " minutes", "Celebrate", () => Celebrate());
        return null;
    }

    /// <summary>
    /// Mead is used as the price whenever at least 5 are held, otherwise 15 tier-1 food. The price
    /// is worked out again at each call, so `Celebrate` charges whatever applies at that moment.
    /// </summary>
    public static Need FestivalCost => Economy.CountAny(Defs.Mead) >= 5 ? new Need("Mead", 5, Defs.Mead) : new Need("Food", 15, Defs.FoodT1);

    public static void Celebrate()
    {
        // Ignored outside a festival or after it has already been accepted, so a repeated click
        // cannot charge twice.
        if (D.EventId != Festival || D.EventAccepted) return;
        var n = FestivalCost;
        bool have = DevTools.FreeBuild || Economy.CountAny(n.Items) >= n.Amount;
        if (!have) { AnnoMode.Toast("Not enough " + n.Label.ToLowerInvariant() + " for a festival"); return; }
        if (!DevTools.FreeBuild) Economy.Spend(new List<Need> { n }, 1);
        D.EventAccepted = true; D.EventEnd = D.Clock + Tech.FestivalSeconds;
        Tech.AddKnowledge(10, "the harvest festival");
        AnnoMode.Toast("Skål! The festival begins");
    }

    static readonly string[] MerchantSells = { "Bronze", "Iron", "Coal", "MeadHealthMinor", "Bread", "TrollHide", "FineWood", "Amber", "QueenBee", "BarleySeeds" };
    static readonly string[] MerchantBuys = { "Honey", "CookedMeat", "DeerHide", "Wood", "Stone", "FishCooked", "Raspberry", "Flint", "Carrot" };

    static GameObject merchant;
    static GameObject cart;

    /// <summary>
    /// Offers two random goods to buy plus one sale and keeps the merchant for 240 s.
    /// </summary>
    static string StartMerchant()
    {
        D.EventEnd = D.Clock + 240f;
        var rnd = new System.Random();
        foreach (var id in MerchantSells.OrderBy(_ => rnd.Next()).Take(2))
        {
            // Bienenkönigin und Bernstein nur zu 2 Stück, sonst 10-Bündel.
            int amt = id == "QueenBee" || id == "Amber" ? 2 : 10;
            // Goods are sold at 80% of their worth. For example, a worth of 5 in a 10-bundle costs
            // round(5×10×0.8) = 40 coins.
            int price = Mathf.RoundToInt(Sites.Worth(id) * amt * 0.8f);
            // Offer keys have the form "kind:item:amount" and the value is the coin price; `Deal`
            // parses this format.
            D.EventOffers.Add(new KV("buy:" + id + ":" + amt, price));
        }
        // The merchant asks for 20 of whichever listed good the player holds most of, paying 140%
        // of its worth. A worth of 2 gives round(2×20×1.4) = 56 coins.
        var buy = MerchantBuys.OrderByDescending(x => Economy.Count(x)).First();
        int sellPrice = Mathf.RoundToInt(Sites.Worth(buy) * 20f * 1.4f);
        D.EventOffers.Add(new KV("sell:" + buy + ":20", sellPrice));
        AnnoMode.Notify("A travelling merchant arrived at your warehouse – he stays 4 minutes", "Trade", () => AnnoMode.OpenMerchant());
        return null;
    }

    /// <summary>
    /// Carries out offer `i`. Returns null on success or a reason. A completed offer is marked by
    /// prefixing "done:" to its key, so each offer can be used only once.
    /// </summary>
    public static string Deal(int i)
    {
        if (D.EventId != Merchant || i < 0 || i >= D.EventOffers.Count) return "The merchant is gone";
        var o = D.EventOffers[i];
        if (o.K.StartsWith("done:")) return "Already traded";
        var parts = o.K.Split(':');
        string item = parts[1];
        int amt = int.Parse(parts[2]);
        if (parts[0] == "buy")
        {
            if (!DevTools.FreeBuild && Economy.Count("Coins") < o.V) return "Not enough coins (" + o.V + ")";
            if (!DevTools.FreeBuild) Economy.Spend("Coins", o.V);
            // Bought goods that do not fit in storage are lost; the count reported by `Add` is
            // shown to the player.
            int lost = Economy.Add(item, amt);
            if (lost > 0) AnnoMode.Toast("Storage full – " + lost + " " + Defs.Nice(item) + " lost");
        }
        else
        {
            // In the sell branch, goods are checked and spent whether or not free-build mode is
            // on.
            if (Economy.Count(item) < amt) return "You need " + amt + " " + Defs.Nice(item);
            Economy.Spend(item, amt);
            Economy.Add("Coins", o.V);
        }
        o.K = "done:" + o.K;
        return null;
    }

    /// <summary>
    /// The merchant is spawned lazily and retried each step while it is missing, for example while
    /// the warehouse area is not loaded.
    /// </summary>
    static void UpdateMerchant()
    {
        if (D.Clock >= D.EventEnd) { AnnoMode.Toast("The merchant moves on"); End(false); return; }
        if (merchant == null) SpawnMerchant();
    }

    static void SpawnMerchant()
    {
        var near = Economy.NearestLager(AnnoWorld.Home);
        if (near == null || !AnnoWorld.Live(near.transform.position)) return;
        var tr = near.transform;
        // Places the merchant 6 m behind and 3 m to the right of the nearest warehouse, on the
        // ground.
        var p = tr.position + tr.forward * -6f + tr.right * 3f;
        p.y = Util.Ground(p);
        var prefab = ZNetScene.instance.GetPrefab("AnnoViking");
        if (prefab == null) return;
        merchant = Ephemeral(prefab, p + Vector3.up * 0.3f);
        if (merchant == null) return;
        if (cart != null) UnityEngine.Object.Destroy(cart);
        var cartPrefab = ZNetScene.instance.GetPrefab("Cart");
        if (cartPrefab != null) cart = Visual(cartPrefab, p + tr.right * 2.5f + Vector3.up * 0.4f);
        // The cart is reset to normal size after `Visual` scaled it up.
        if (cart != null) cart.transform.localScale = Vector3.one;
        var h = merchant.GetComponent<Humanoid>();
        if (h != null) h.m_name = "Travelling Merchant";
        merchant.AddComponent<Idler>();
    }

    /// <summary>
    /// A networked merchant is claimed and then removed through `ZNetScene`; otherwise the plain
    /// Unity object is destroyed. Both fields are nulled afterwards.
    /// </summary>
    static void DespawnMerchant()
    {
        if (merchant != null)
        {
            var zn = merchant.GetComponent<ZNetView>();
            if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(merchant); }
            else UnityEngine.Object.Destroy(merchant);
        }
        if (cart != null) UnityEngine.Object.Destroy(cart);
        merchant = null; cart = null;
    }

    /// <summary>Instantiate a prefab as a non-persistent object and outfit it as a walker.</summary>
    public static GameObject Ephemeral(GameObject prefab, Vector3 p)
    {
        // Persistence is switched off on the shared prefab's `ZNetView` only for the `Instantiate`
        // call and restored in `finally`, so only this copy is created as non-persistent.
        var zn = prefab.GetComponent<ZNetView>();
        bool was = zn != null && zn.m_persistent;
        GameObject go;
        try { if (zn != null) zn.m_persistent = false; go = UnityEngine.Object.Instantiate(prefab, p, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)); }
        finally { if (zn != null) zn.m_persistent = was; }

        var nz = go.GetComponent<ZNetView>();
        // Tags the copy as tier 2 with the walker job in its ZDO before outfitting it; an outfit
        // failure is logged quietly and the object is still returned.
        if (nz != null && nz.IsValid()) { nz.GetZDO().Set("anno_tier", 2); nz.GetZDO().Set("anno_job", (int)Job.Walker); try { Vikings.Outfit(go.GetComponent<Humanoid>(), nz, Job.Walker); } catch (Exception e) { Plugin.Quiet(e, "Events.cs:328"); } }
        return go;
    }

    // --- Thief ---
    static GameObject thief;

    static string StartThief()
    {
        // With the nightwatch tech the thief is caught on arrival and the event ends at once.
        if (Tech.Has("nightwatch")) { AnnoMode.Toast("The night watch caught a thief at the gate"); End(true); return null; }
        // `EventAccepted` means the thief has been caught; it stops any further spawning.
        D.EventEnd = D.Clock + 180f; D.EventAccepted = false;
        AnnoMode.Notify("A thief is sneaking towards your warehouse! Your archers and soldiers can stop him", null, null);
        return null;
    }

    static void DespawnThief()
    {
        if (thief == null) return;
        var zn = thief.GetComponent<ZNetView>();
        if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(thief); }
        else UnityEngine.Object.Destroy(thief);
        thief = null;
    }

    static void UpdateThief()
    {
        // Whenever no thief object exists, a new one is spawned 60 m from the nearest warehouse in
        // a random direction. If that point lies below water level plus 0.5 m, nothing spawns and
        // a new direction is tried on the next step.
        if (thief == null && !D.EventAccepted)
        {
            var near = Economy.NearestLager(AnnoWorld.Home);
            if (near != null && AnnoWorld.Live(near.transform.position))
            {
                var sp = near.transform.position;
                var dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                var p = sp + dir * 60f;
                p.y = Util.Ground(p) + 0.3f;
                if (p.y > AnnoWorld.Water + 0.5f)
                {
                    var prefab = ZNetScene.instance.GetPrefab("AnnoViking");
                    thief = prefab != null ? Ephemeral(prefab, p) : null;
                    if (thief != null)
                    {
                        var ti = thief.AddComponent<Thief>();
                        var ai = thief.GetComponent<BaseAI>();
                        if (ai != null) try { ai.SetAggravated(true, BaseAI.AggravatedReason.Damage); } catch (Exception e) { Plugin.Quiet(e, "Events.cs:369"); }
                        ti.Store = sp; ti.Escape = sp + dir * 110f;
                        AnnoMode.Notify("The thief was spotted at the " + Raids.Compass(p, sp) + " edge of town", "Show", () => AnnoMode.LookAt(thief != null ? thief.transform.position : p));
                    }
                }
            }
        }
        // At the 180 s deadline the thief is removed and the event ends whether or not he was
        // dealt with.
        if (D.Clock >= D.EventEnd) { DespawnThief(); End(false); }
    }

    /// <summary>
    /// Takes a sixth of the coins, at least 10, but never more than the player holds. With 120
    /// coins: max(10, 20) = 20; with 30: 10; with 5: 5.
    /// </summary>
    public static void ThiefStole(Thief th)
    {
        Plugin.Log("[Ereignis] Dieb am Lager");
        int take = Mathf.Min(Economy.Count("Coins"), Mathf.Max(10, Economy.Count("Coins") / 6));
        th.Loot = take;
        if (take > 0 && !DevTools.FreeBuild)
        {
            Economy.Spend("Coins", take);
        }
        AnnoMode.Notify("The thief grabbed " + take + " coins and runs! Stop him!", "Show", () => AnnoMode.LookAt(th.transform.position));
    }

    public static void ThiefCaught(Thief th)
    {
        Plugin.Log("[Ereignis] Dieb gefasst (Beute " + th.Loot + ")");
        if (D.EventId != ThiefEv) return;
        D.EventAccepted = true;
        // The refund is the loot plus 20 extra coins.
        int back = th.Loot + 20;
        Economy.Add("Coins", back);
        AnnoMode.Notify("The thief was caught! " + back + " coins back (with his own purse)", null, null);
        End(false);
    }

    /// <summary>
    /// Ends the event with no refund; the loot is only reported.
    /// </summary>
    public static void ThiefEscaped(Thief th)
    {
        Plugin.Log("[Ereignis] Dieb entkommen (Beute " + th.Loot + ")");
        if (D.EventId != ThiefEv) return;
        AnnoMode.Notify(th.Loot > 0 ? "The thief escaped with " + th.Loot + " coins" : "The thief gave up and ran", null, null);
        End(false);
    }

    // --- Blood Moon ---
    const string BloodName = "AnnoBloodMoon";

    static string StartBloodMoon()
    {
        D.EventEnd = D.Clock + 180f; D.EventAccepted = false;
        AnnoMode.Notify("The moon turns red... a horde is gathering in the wilds. Man the watchtowers!", null, null);
        return null;
    }

    static bool bloodEnv;
    /// <summary>
    /// Switches the forced environment only when the state changes, so calling it every step costs
    /// nothing. Turning it off restores the mod's clear-weather environment when that mode and
    /// setting are on, and otherwise clears the override.
    /// </summary>
    static void SetBloodEnv(bool on)
    {
        if (bloodEnv == on) return;
        bloodEnv = on;
        try { if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(on ? BloodEnv() : (AnnoMode.Active && Plugin.ClearWeather.Value ? AnnoLook.EnsureEnv() : "")); }
        catch (Exception e) { Plugin.Quiet(e, "Events.cs:422"); }
    }

    /// <summary>
    /// Clones the "Clear" environment once into a red-tinted copy named `BloodName` and registers
    /// it; later calls find it by name. It falls back to "Clear" when there is no manager or no
    /// base environment.
    /// </summary>
    static string BloodEnv()
    {
        var mgr = EnvMan.instance;
        if (mgr == null) return "Clear";
        if (mgr.m_environments.Any(e => e != null && e.m_name == BloodName)) return BloodName;
        var baseEnv = mgr.m_environments.FirstOrDefault(e => e != null && e.m_name == "Clear");
        if (baseEnv == null) return "Clear";
        var env = baseEnv.Clone();
        env.m_name = BloodName;
        Color red = new Color(0.42f, 0.07f, 0.05f), rim = new Color(1f, 0.32f, 0.22f), amb = new Color(0.55f, 0.22f, 0.19f);
        env.m_fogColorDay = env.m_fogColorMorning = env.m_fogColorEvening = env.m_fogColorNight = red;
        env.m_fogColorSunDay = env.m_fogColorSunMorning = env.m_fogColorSunEvening = env.m_fogColorSunNight = rim;
        env.m_sunColorDay = env.m_sunColorMorning = env.m_sunColorEvening = env.m_sunColorNight = rim;
        env.m_ambColorDay = env.m_ambColorNight = amb;
        // Fog is 1.6× the base day density with a floor of 0.004, so it is never thinner than
        // 0.0064.
        float density = Mathf.Max(0.004f, baseEnv.m_fogDensityDay) * 1.6f;
        env.m_fogDensityDay = env.m_fogDensityMorning = env.m_fogDensityEvening = env.m_fogDensityNight = density;
        env.m_lightIntensityDay = baseEnv.m_lightIntensityDay * 0.9f;
        mgr.AppendEnvironment(env);
        return BloodName;
    }

    /// <summary>
    /// About 15 s into the 180 s event the horde is launched once, with `EventAccepted` serving as
    /// the "horde sent" flag.
    /// </summary>
    static void UpdateBloodMoon()
    {
        SetBloodEnv(true);
        if (!D.EventAccepted && D.EventEnd - D.Clock < 165f)
        {
            D.EventAccepted = true;
            var home = AnnoWorld.Home;
            // The horde comes from the nearest undefeated tribe or boss site; with no such site,
            // only the red sky appears.
            var src = Sites.All.Where(s => (s.Kind == Sites.Tribe || s.Kind == Sites.Boss) && !s.Defeated).OrderBy(s => (Sites.Pos(s) - home).sqrMagnitude).FirstOrDefault();
            if (src != null)
            {
                // The horde size scales with the age multiplier; a multiplier of 1.5 gives
                // round(7.5) = 8.
                int n = Mathf.RoundToInt(5f * Raids.AgeMult);
                var wx = new ExpeditionData { Id = AnnoWorld.NewId(), Kind = Expeditions.Raid, Site = src.Id, State = Expeditions.March, TX = home.x, TZ = home.z, Label = "Blood moon horde" };
                var dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                // The horde starts 230 m from home in a random direction and marches on home.
                var hp = home + dir * 230f;
                wx.X = hp.x; wx.Z = hp.z;
                // The garrison is used without the site's boss kind; if nothing is left, 4
                // greydwarfs are used.
                var pool = src.GarrisonMax.Where(kv => kv.V > 0 && kv.K != Sites.BossPrefab[Mathf.Max(0, src.Boss)]).ToList();
                if (pool.Count == 0) pool.Add(new KV("Greydwarf", 4));
                int left = n;
                foreach (var kv in pool)
                {
                    // Each kind contributes up to its garrison count, at least 1, until the total
                    // is used up. With a total of 5 and kinds of 3 and 4, this gives 3 and 2.
                    int a = Mathf.Min(left, Mathf.Max(1, kv.V));
                    wx.Enemies.Add(new KV(kv.K, a)); left -= a; if (left <= 0) break;
                }
                Raids.AddAgeExtras(wx.Enemies, false);
                Expeditions.All.Add(wx);
                AnnoMode.Notify("Blood moon horde from the " + Raids.Compass(hp, home) + "! " + Raids.Count(wx) + " monsters", "Show", () => AnnoMode.LookAt(new Vector3(wx.X, 0f, wx.Z)));
            }
        }
        // Ends once the deadline has passed and no expedition labelled as the horde remains.
        bool hordeAlive = Expeditions.All.Any(x => x.Label == "Blood moon horde");
        if (D.Clock >= D.EventEnd && !hordeAlive) { AnnoMode.Toast("The blood moon fades"); End(false); }
        else if (D.Clock >= D.EventEnd + 240f) End(false); // fail-safe: even if the horde group broke up, never stuck
    }

    // --- Buried treasure ---
    static GameObject chest;

    /// <summary>
    /// Tries up to 40 random spots 110–260 m from home and rejects any within 1 m of the water
    /// line. The map lasts 900 s and uncovers fog within 25 m of the spot.
    /// </summary>
    static string StartTreasure()
    {
        var home = AnnoWorld.Home;
        for (int i = 0; i < 40; i++)
        {
            var dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            var p = home + dir * UnityEngine.Random.Range(110f, 260f);
            if (Coast.H(p.x, p.z) < AnnoWorld.Water + 1f) continue;
            D.EventX = p.x; D.EventZ = p.z; D.EventEnd = D.Clock + 900f;
            try { Fog.Reveal(p, 25f); } catch (Exception e) { Plugin.Quiet(e, "Events.cs:493"); }
            AnnoMode.Notify("An old map shows a buried treasure " + Mathf.RoundToInt((p - home).magnitude) + " m to the " + Raids.Compass(p, home) + " – walk your Viking there", "Show", () => AnnoMode.LookAt(new Vector3(D.EventX, 0f, D.EventZ)));
            return null;
        }
        // If every try lands too low, the event ends immediately with a reason.
        End(true); return "no spot";
    }

    /// <summary>
    /// The chest is only a visual marker, spawned once the spot is loaded. The reward is paid when
    /// the local player comes within 5 m of the spot on the horizontal plane.
    /// </summary>
    static void UpdateTreasure()
    {
        var p = new Vector3(D.EventX, 0, D.EventZ);
        if (D.Clock >= D.EventEnd) { AnnoMode.Toast("The treasure map crumbled to dust"); End(false); return; }
        if (chest == null && AnnoWorld.Live(p))
        {
            var prefab = ZNetScene.instance.GetPrefab("TreasureChest_meadows") ?? ZNetScene.instance.GetPrefab("piece_chest_wood");
            if (prefab != null)
            {
                p.y = Util.Ground(p);
                chest = Visual(prefab, p);
                if (chest != null) { chest.transform.localScale = Vector3.one * 1.3f; chest.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f); }
            }
        }
        var pl = Player.m_localPlayer;
        var d = (pl != null ? pl.transform.position : Vector3.zero) - p;
        d.y = 0;
        if (d.magnitude < 5f)
        {
            // The integer range excludes its upper bound, so coins are 60–139 plus 30 per age. At
            // age 2 with a roll of 10 this is 130.
            int coins = 60 + UnityEngine.Random.Range(0, 80) + 30 * Ages.Current;
            Economy.Add("Coins", coins);
            var gift = new[] { "Amber", "Ruby", "AmberPearl", "SilverNecklace" }[UnityEngine.Random.Range(0, 4)];
            // Grants 1–3 of one of the four gifts.
            Economy.Add(gift, 1 + UnityEngine.Random.Range(0, 3));
            AnnoMode.Notify("Treasure found! +" + coins + " coins and some " + Defs.Nice(gift), null, null);
            Tech.AddKnowledge(8, "the treasure");
            End(false);
        }
    }

    /// <summary>
    /// Destroys the chest marker, if one exists, and clears the field.
    /// </summary>
    static void RemoveChest()
    {
        if (chest != null) UnityEngine.Object.Destroy(chest);
        chest = null;
    }
}
