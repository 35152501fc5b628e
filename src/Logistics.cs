/*
 * Keeps the settlement's shared store and labour figures and manages clearing orders. Economy
 * reads population and workers from the Ledger, holds all goods in one key/value list inside the
 * world data, limits each item by a cap derived from warehouse levels, and reports movements to
 * Flows. AbsorbChests pulls warehouse chest contents into that list once a second, and
 * TakeToPlayer moves a stack back out. ClearOrders keeps a local set of marked objects and mirrors
 * each mark as the local player's ID in the object's ZDO, so Restore can rebuild the set when
 * objects load again.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno;

/// <summary>Versorgung: Bevoelkerung und Arbeiter je Wohnungsstufe und das gemeinsame Lager der Siedlung.</summary>
public static class Economy
{
    public const string Wood = "Wood";
    public const int CapPerWarehouse = 300;

    /// <summary>
    /// Prefab name to display name, holding null for items ObjectDB did not know.
    /// </summary>
    private static readonly Dictionary<string, string> shared = new();
    private static readonly Dictionary<string, bool> isItem = new();

    /// <summary>
    /// Every item used as a recipe input, built on first use and never refreshed.
    /// </summary>
    private static HashSet<string> inputs;
    private static float absorbT;

    public static IEnumerable<AnnoBuilding> Of(BType t) { return AnnoBuilding.All.Where(b => b != null && b.Valid && b.Type == t); }
    public static IEnumerable<AnnoBuilding> Houses(int tier) { return AnnoBuilding.All.Where(b => b != null && b.Valid && b.Def.HouseTier == tier); }
    /// <summary>
    /// These sum over Ledger entries, unlike Of and Houses, which read AnnoBuilding.All.
    /// </summary>
    public static int Population(int tier) { return Ledger.Houses(tier).Sum(e => e.Residents); }
    public static int Capacity(int tier) { return Ledger.Houses(tier).Sum(e => e.Def.Capacity); }
    /// <summary>Arbeiter im Dienst — Gebaeude mit Arbeitsplatz, deren Arbeiter unter Vertrag ist.</summary>
    public static int Workers(int tier) { return Ledger.Buildings.Count(e => e.Def.Job != Job.Keiner && e.Def.WorkerTier == tier && Roster.Count(e.Bid, false) > 0); }
    /// <summary>Freie Bewohner dieser Wohnungsstufe (Einwohner abzüglich Arbeiter).</summary>
    // Soldaten und Spaeher der ersten Stufe zaehlen als Arbeit.
    public static int FreeWorkers(int tier) { return Population(tier) - Workers(tier) - (tier == 1 ? Roster.SoldiersTotal + Military.QueuedTotal() + Roster.ScoutsTotal + Scouts.QueuedTotal() : 0); }

    public static bool HasWarehouse { get { return Ledger.Count(BType.Lager) > 0; } }

    /// <summary>Der Anzeigename des Items — Valheims eigener.</summary>
    public static string SharedName(string prefab)
    {
        string s;
        // While ObjectDB exists, a failed lookup is cached as null, so an unknown item is warned about only once.
        if (shared.TryGetValue(prefab, out s)) return s;
        GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
        s = d != null ? d.m_itemData.m_shared.m_name : null;
        // Without ObjectDB nothing is cached, so the lookup is repeated once it exists.
        if (ObjectDB.instance == null) return s;
        if (s == null) Plugin.Warn("Unbekanntes Item: " + prefab);
        shared[prefab] = s;
        return s;
    }

    private static List<KV> Store { get { return AnnoWorld.Data.Store; } }

    /// <summary>Lagergrenze einer Ware: 300 je Lagerstufe (mindestens eine), gerundet; Münzen unbegrenzt.</summary>
    public static int Cap(string prefab)
    {
        if (prefab == "Coins") return int.MaxValue;
        int lv = 0;
        // lv sums the levels of all warehouses in the Ledger; e.g. levels 1 and 2 with a storage
        // multiplier of 1.5 give 300 * 3 * 1.5 = 1350, and no warehouse still yields 300 *
        // multiplier.
        foreach (Ledger.Entry e in Ledger.Of(BType.Lager)) lv += Levels.Of(e.Z);
        return Mathf.RoundToInt(CapPerWarehouse * Mathf.Max(1, lv) * Tech.StorageMult);
    }

    /// <summary>
    /// Reads 0 before the world data is loaded or for a null prefab.
    /// </summary>
    public static int Count(string prefab) { return AnnoWorld.Loaded && prefab != null ? AnnoWorld.Get(Store, prefab) : 0; }
    public static int CountAny(string[] prefabs) { return prefabs.Sum(p => Count(p)); }

    public static bool Has(Dictionary<string, int> cost)
    {
        return cost.All(kv => Count(kv.Key) >= kv.Value);
    }

    public static bool Has(List<Need> needs, int mult = 1)
    {
        // Each need may be met by any mix of its alternative items, scaled by mult.
        return needs.All(n => CountAny(n.Items) >= n.Amount * mult);
    }

    /// <summary>Einzelne Ware ausgeben.</summary>
    public static void Spend(string prefab, int amount)
    {
        if (!AnnoWorld.Loaded || amount <= 0) return;
        // Spends at most what is stocked, so the store never goes negative, and reports the
        // outflow to Flows.
        int k = Mathf.Min(Count(prefab), amount);
        if (k <= 0) return;
        AnnoWorld.Add(Store, prefab, -k);
        Flows.Out(prefab, k);
    }

    public static void Spend(Dictionary<string, int> cost)
    {
        foreach (KeyValuePair<string, int> kv in cost) Spend(kv.Key, kv.Value);
    }

    public static bool IsInput(string item)
    {
        if (inputs == null)
            inputs = new HashSet<string>(Defs.All.SelectMany(d => Recipes.AllIn(d).SelectMany(n => n.Items)));
        return inputs.Contains(item);
    }

    public static IEnumerable<string> SpendOrder(string[] items)
    {
        // Items no recipe uses go first, then the most plentiful; e.g. for alternatives A, a
        // recipe input, and B, not one, B is spent before A.
        return items.OrderBy(i => IsInput(i) ? 1 : 0).ThenByDescending(i => Count(i));
    }

    public static void Spend(List<Need> needs, int mult = 1)
    {
        foreach (Need n in needs)
        {
            int left = n.Amount * mult;
            // The order is fixed with ToList because spending changes the counts it sorts by; if
            // stock falls short, the rest of the need is left unspent.
            foreach (string it in SpendOrder(n.Items).ToList())
            {
                int k = Mathf.Min(Count(it), left);
                if (k > 0) { Spend(it, k); left -= k; }
                if (left <= 0) break;
            }
        }
    }

    /// <summary>Nur Prefabs, die Valheim als Item fuehrt, kommen ins Lager.</summary>
    private static bool IsItem(string prefab)
    {
        bool b;
        if (isItem.TryGetValue(prefab, out b)) return b;
        GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        b = go != null && go.GetComponent<ItemDrop>() != null;
        // The answer is cached only once ObjectDB exists.
        if (ObjectDB.instance != null) isItem[prefab] = b;
        return b;
    }

    /// <summary>Nimmt bis zur Lagergrenze auf; gibt den Überschuss zurück.</summary>
    public static int Add(string prefab, int amount, Vector3 near) { return Add(prefab, amount); }

    public static int Add(string prefab, int amount)
    {
        // The whole amount comes back as surplus when the world is not loaded or the prefab is no
        // item.
        if (!AnnoWorld.Loaded || amount <= 0 || prefab == null || !IsItem(prefab)) return amount;
        // room is the free space clamped to amount; e.g. cap 300, stock 280, amount 50 gives room
        // 20 and returns 30, and a stock already above the cap gives room 0.
        int room = Mathf.Min(Mathf.Max(0, Cap(prefab) - Count(prefab)), amount);
        if (room > 0) { AnnoWorld.Add(Store, prefab, room); Flows.In(prefab, room); }
        return amount - room;
    }

    /// <summary>Nimmt alles auf, ohne Lagergrenze.</summary>
    public static void AddAll(string prefab, int amount)
    {
        if (!AnnoWorld.Loaded || amount <= 0 || prefab == null || !IsItem(prefab)) return;
        AnnoWorld.Add(Store, prefab, amount);
        Flows.In(prefab, amount);
    }

    /// <summary>Lagerkisten werden ins gemeinsame Lager geleert.</summary>
    public static void AbsorbChests(float dt)
    {
        absorbT -= dt;
        if (absorbT > 0f || !AnnoWorld.Loaded) return;
        // Runs at most once a second; only chests of own warehouses this client owns are emptied.
        absorbT = 1f;
        foreach (AnnoBuilding b in Of(BType.Lager).ToList())
        {
            Container c = b.Chest;
            if (c == null || !b.NV.IsOwner()) continue;
            if (WarehouseChest.IsOpen(c)) continue;                 // die offene Kiste zeigt gerade das Lager
            Inventory inv = c.GetInventory();
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            if (items.Count == 0) continue;
            int taken = 0;
            // Iterates a copy because RemoveItem changes the inventory's list.
            foreach (ItemDrop.ItemData it in items.ToList())
            {
                // Uses the drop prefab's name, or else a reverse lookup by display name; an item
                // found by neither stays in the chest.
                string prefab = it.m_dropPrefab != null ? Util.PrefabName(it.m_dropPrefab) : PrefabOf(it.m_shared.m_name);
                if (prefab == null) continue;
                // Chest contents bypass the cap and are not reported to Flows.
                AnnoWorld.Add(Store, prefab, it.m_stack);
                inv.RemoveItem(it);
                taken += it.m_stack;
            }
            if (taken > 0) Plugin.Log("[Lager] " + taken + " Waren aus einer Lagerkiste ins gemeinsame Lager uebernommen");
        }
    }

    private static readonly Dictionary<string, string> bySharedName = new();

    private static string PrefabOf(string sharedName)
    {
        string p;
        // Scans ObjectDB once per display name and caches the answer, null included, even when
        // ObjectDB was missing.
        if (bySharedName.TryGetValue(sharedName, out p)) return p;
        p = null;
        if (ObjectDB.instance != null)
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                if (d != null && d.m_itemData.m_shared.m_name == sharedName) { p = go.name; break; }
            }
        bySharedName[sharedName] = p;
        return p;
    }

    /// <summary>Legt bis zu einem Stapel einer Ware in den Rucksack; gibt bei Fehler oder vollem Rucksack eine Meldung zurück.</summary>
    public static string TakeToPlayer(string prefab, int max = int.MaxValue)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return "No viking";
        int have = Count(prefab);
        if (have <= 0) return "Nothing in storage";
        GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
        if (d == null) return "Unknown item";
        ItemDrop.ItemData it = d.m_itemData.Clone();
        it.m_dropPrefab = go;
        // Limited by stock, the item's max stack and max, each of the latter at least 1; e.g. 120
        // stored with a max stack of 50 gives 50.
        it.m_stack = Mathf.Min(have, Mathf.Max(1, it.m_shared.m_maxStackSize), Mathf.Max(1, max));
        int n = it.m_stack;
        bool ok = p.GetInventory().AddItem(it);
        // On failure, whatever is left in it.m_stack counts as not placed, so took is the part
        // that fit.
        int took = ok ? n : n - it.m_stack;
        if (took > 0)
        {
            // Entnahme durch den Spieler zaehlt nicht als Verbrauch.
            Flows.Ignore = true;
            // The finally resets the flag even if Spend throws.
            try { Spend(prefab, took); } finally { Flows.Ignore = false; }
            ItemRules.NoteTaken(prefab, took);
        }
        if (!ok) return took > 0 ? "Took " + took + ", your backpack is full" : "Your backpack is full";
        // null means the whole stack fit; every other return is a message for the player.
        return null;
    }

    public static Dictionary<string, int> CostOf(BDef d)
    {
        // Free-build mode, imports costing only wood, and the first warehouse each replace the
        // definition's cost.
        if (DevTools.FreeBuild) return new Dictionary<string, int>();
        if (d.Import != null) return new Dictionary<string, int> { [Wood] = d.Import.Cost };
        if (d.Type == BType.Lager && !HasWarehouse) return new Dictionary<string, int>(); // erstes Lager — Starthilfe
        return d.Cost;
    }

    /// <summary>Nächstes eigenes Lager.</summary>
    public static AnnoBuilding NearestLager(Vector3 p)
    {
        AnnoBuilding best = null;
        float bd = float.MaxValue;
        foreach (AnnoBuilding b in Of(BType.Lager))
        {
            // Compares squared distances; the result is null when there is no own warehouse.
            float d = (b.transform.position - p).sqrMagnitude;
            if (d < bd) { bd = d; best = b; }
        }
        return best;
    }
}

/// <summary>Rodungsauftraege: markierte Ziele werden im ZDO vermerkt und nach dem Laden wiederhergestellt.</summary>
public static class ClearOrders
{
    public const string OrderKey = "anno_clr";
    public const string VikingKey = "anno_vq";
    /// <summary>
    /// Hashed forms of the two keys, used for every ZDO read and write.
    /// </summary>
    private static readonly int HOrder = "anno_clr".GetStableHashCode();
    private static readonly int HViking = "anno_vq".GetStableHashCode();

    /// <summary>Vorgemerkte Ziele.</summary>
    public static readonly HashSet<GameObject> Pending = new HashSet<GameObject>();
    /// <summary>
    /// Reading Count first drops targets that are no longer alive.
    /// </summary>
    public static int Count { get { Prune(); return Pending.Count; } }

    public static int Add(IEnumerable<GameObject> gos)
    {
        int n = 0;
        foreach (GameObject go in gos)
            if (go != null && Pending.Add(go)) { Mark(go, false, true); n++; }
        if (n > 0) Features.Use("clear.settlers");
        return n;
    }

    public static int Remove(IEnumerable<GameObject> gos)
    {
        int n = 0;
        foreach (GameObject go in gos)
            if (go != null && Pending.Remove(go)) { Mark(go, false, false); n++; }
        return n;
    }

    public static bool Contains(GameObject go) { return go != null && Pending.Contains(go); }

    private static readonly List<GameObject> gone = new();
    public static void Prune()
    {
        gone.Clear();
        // Collected first because the set cannot change while it is enumerated; destroyed objects
        // compare as null and are not unmarked.
        foreach (GameObject go in Pending)
            if (!Settler.Alive(go)) gone.Add(go);
        foreach (GameObject go in gone) { Pending.Remove(go); if (go != null) Mark(go, false, false); }
    }

    /// <summary>Aufgabe der Arbeiter je Fallart.</summary>
    public static Job JobFor(GameObject go)
    {
        switch (PlayerWorker.Kind(go))
        {
            case "Rocks": case "Stones": return Job.Stein;
            case "Pickables": return Job.Sammeln;
            // Any other kind, unknown ones included, becomes wood work.
            default: return Job.Holz;
        }
    }

    public static void AddLeftovers(Vector3 at, bool stumps)
    {
        foreach (Collider c in Physics.OverlapSphere(at, 8f, Settler.NatureMask, QueryTriggerInteraction.Ignore))
        {
            GameObject go = PlayerWorker.Clearable(c);
            if (go == null) continue;
            string kind = PlayerWorker.Kind(go);
            Vector3 w = go.transform.position - at;
            w.y = 0f;
            // Logs anywhere in the 8 m sphere are taken; stumps only when requested and within 3.5
            // m horizontally, e.g. a stump 3 m away is taken, one 4 m away is not.
            bool take = kind == "Logs" || stumps && kind == "Stumps" && w.magnitude < 3.5f;
            if (take && Pending.Add(go)) { Mark(go, false, true); if (kind == "Stumps") Features.Use("clear.stumps"); }
        }
    }

    public static void Mark(GameObject go, bool viking, bool on, long forPlayer = 0L)
    {
        if (go == null) return;
        ZNetView z = go.GetComponent<ZNetView>() ?? go.GetComponentInParent<ZNetView>();
        if (z == null || !z.IsValid()) return;
        long cur = forPlayer != 0 ? forPlayer : Col.PlayerId();
        // Without a player ID nothing is written.
        if (cur == 0L) return;
        ZDO zdo = z.GetZDO();
        int key = viking ? HViking : HOrder;
        long have = zdo.GetLong(key, 0L);
        long want = on ? cur : 0L;
        // Skips writes that change nothing and never clears a mark set by another player.
        if (have == want || (!on && have != cur)) return;
        if (!z.IsOwner()) z.ClaimOwnership();
        zdo.Set(key, want);
    }

    /// <summary>Stellt die eigenen Auftraege eines geladenen Objekts wieder her.</summary>
    public static void Restore(Component c)
    {
        if (c == null) return;
        ZNetView z = c.GetComponent<ZNetView>();
        if (z == null || !z.IsValid()) return;
        ZDO zdo = z.GetZDO();
        long auf = zdo.GetLong(HOrder, 0L);
        long vik = zdo.GetLong(HViking, 0L);
        // Objects with neither mark return before the player ID is fetched.
        if (auf == 0L && vik == 0L) return;
        long me = Col.PlayerId();
        if (me == 0L) return;
        // Only this player's marks are restored; other players' marks stay in the ZDO untouched.
        if (auf == me) Pending.Add(c.gameObject);
        if (vik == me && !PlayerWorker.Queue.Contains(c.gameObject)) PlayerWorker.Queue.Add(c.gameObject);
        if (auf == me || vik == me) Features.Use("clear.saved_orders");
    }
}
