/*
 * Attaches a building component to networked objects whose ZDO carries a positive building type,
 * files own and foreign instances in two static lists, and runs each owned building's periodic
 * work. TryAttach fills the fields, and OnEnable and OnDisable keep list membership current.
 * Update hands barracks, scout lodges and towers to their own tick code, while other buildings
 * spawn walkers or workers every three seconds. WalkerTrim runs on its own, removing walkers that
 * stall outside the simulated area or exceed the cap.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno;

/// <summary>Jedes auf einem Anno-Baustueck errichtete Gebaeude.</summary>
public class AnnoBuilding : MonoBehaviour
{
    /// <summary>
    /// Buildings of this player's colony in enable order; Primary depends on that order.
    /// </summary>
    public static readonly List<AnnoBuilding> All = new();
    /// <summary>
    /// Buildings of other colonies, kept apart so queries over All never see them.
    /// </summary>
    public static readonly List<AnnoBuilding> Others = new();
    public BType Type;

    public bool Foreign;
    public BDef Def;
    public ZNetView NV;
    public float ProdTimer;
    public string Status = "";
    /// <summary>
    /// True while OnEnable has filed this instance into one of the lists.
    /// </summary>
    private bool listed;
    /// <summary>Wann es aktiviert wurde.</summary>
    public float Since;
    /// <summary>
    /// Starting at 3 s delays the first spawn attempt after creation.
    /// </summary>
    private float spawnTimer = 3f;

    public static void TryAttach(GameObject go)
    {
        if (go == null || go.GetComponent<AnnoBuilding>() != null) return;
        ZNetView zn = go.GetComponent<ZNetView>();
        if (zn == null || !zn.IsValid()) return;
        int t = zn.GetZDO().GetInt("anno_bld", 0);
        if (t <= 0) return;
        // On an active object Unity runs OnEnable inside AddComponent while Foreign is still
        // false, so the instance lands in All first and All_Swap moves it if it turns out foreign.
        AnnoBuilding b = go.AddComponent<AnnoBuilding>();
        b.Type = (BType)t;
        b.Def = Defs.Get(b.Type);
        b.NV = zn;
        b.Foreign = !Col.Mine(zn.GetZDO());
        if (b.Foreign) { b.All_Swap(); return; }
        if (go.GetComponent<OwnKeeper>() == null) go.AddComponent<OwnKeeper>();
        Ledger.Note(zn.GetZDO());
    }

    private void OnEnable()
    {
        (Foreign ? Others : All).Add(this);
        listed = true;
        Since = Time.time;
    }

    private void OnDisable()
    {
        All.Remove(this);
        Others.Remove(this);
        listed = false;
    }

    private void All_Swap()
    {
        // If the object was inactive, OnEnable has not run yet and will later file it by the
        // already correct Foreign flag.
        if (!listed) return;
        All.Remove(this); Others.Remove(this);
        (Foreign ? Others : All).Add(this);
    }

    public long Colony { get { return Col.Of(NV); } }
    public bool Valid { get { return NV != null && NV.IsValid() && Def != null; } }
    public ZDOID Id { get { return NV.GetZDO().m_uid; } }

    /// <summary>Die Bau-Nr. dieses Hauses; der Besitzer vergibt sie beim ersten Abruf.</summary>
    public int Bid { get {
        if (!Valid) return 0;
        ZDO z = NV.GetZDO();
        int b = z.GetInt("anno_bid", 0);
        // Only the owner writes the number, so other clients read 0 until it arrives; Random.Range
        // on ints excludes the maximum, giving 1 to int.MaxValue - 1.
        if (b == 0 && NV.IsOwner()) { b = UnityEngine.Random.Range(1, int.MaxValue); z.Set("anno_bid", b); }
        return b;
    } }

    /// <summary>Die Lagerkiste — sie gehört zum Gebäude.</summary>
    public Container Chest { get { return GetComponent<Container>(); } }

    /// <summary>Baugruppe — 0 für Einzelbau.</summary>
    public int Group { get {
        if (!Valid) return 0;
        return NV.GetZDO().GetInt("anno_grp", 0);
    } }

    /// <summary>Wie viele Bewohner zur Zeit dieses Haus bewohnen.</summary>
    public int Residents
    {
        // An unset value reads as 1; writes from non-owners are dropped and values are clamped to
        // 0..Def.Capacity, e.g. 7 on a capacity-4 house stores 4.
        get { return Valid ? NV.GetZDO().GetInt("anno_res", 1) : 0; }
        set { if (Valid && NV.IsOwner()) NV.GetZDO().Set("anno_res", Mathf.Clamp(value, 0, Def.Capacity)); }
    }

    /// <summary>Ist hier jemand unter Vertrag?</summary>
    public bool HasWorker { get { return Valid && Roster.Count(Bid, false) > 0; } }
    // soldiers stationed here; only a barracks has any
    public int Stored { get { return Valid ? Roster.Soldiers(Bid) : 0; } }

    private void Update()
    {
        long t0 = Prof.T();
        UpdateInner();
        Prof.Add("m:Building.Update", t0);
    }

    private void UpdateInner()
    {
        // Only the owning client simulates an own, valid building, and only once the Roster is
        // ready.
        if (Foreign || !Valid || !NV.IsOwner() || !Roster.Ready) return;
        if (Ruins.Is(NV.GetZDO()))
        {
            Status = "Ruined";
            Ruins.Apply(this);
            return;
        }
        // Kaserne, Spaeherhuette und Wachturm takten selbst.
        if (Type == BType.Kaserne) { if (Primary()) Military.TickBarracks(this, Time.deltaTime); return; }
        if (Type == BType.Spaeherhuette) { if (Primary()) Scouts.TickLodge(this, Time.deltaTime); return; }
        if (Type == BType.Wachturm) { if (Primary()) Towers.Tick(this, Time.deltaTime); return; }
        // Military buildings tick every frame; all others act at most every three seconds.
        spawnTimer -= Time.deltaTime;
        if (spawnTimer > 0f) return;
        spawnTimer = 3f;
        if (Def.IsHouse) { SpawnWalker(); return; }
        if (Def.Job == Job.Keiner || HasWorker) return;
        // Status records the first unmet condition: a road to a warehouse, then a free resident of
        // the required tier.
        if (!RoadNet.Connected(this)) { Status = "No road to a warehouse"; return; }
        if (Economy.FreeWorkers(Def.WorkerTier) <= 0) { Status = "No workforce – need " + Defs.TierNames[Def.WorkerTier]; return; }
        Status = "Worker on the way...";
        try { Settler.Spawn(this, Def.Job); }
        catch (System.Exception e) { Plugin.Warn("Spawn-Fehler: " + e); }
    }

    /// <summary>Nur das erste Gebaeude einer Baugruppe taktet fuer die Gruppe; Einzelbauten immer.</summary>
    public bool Primary()
    {
        int g = Group;
        // A building outside any group ticks alone; otherwise the first valid group member found
        // in All wins, and true is returned if none is found.
        if (g == 0) return true;
        foreach (AnnoBuilding o in All)
            if (o != null && o.Valid && o.Group == g) return o == this;
        return true;
    }

    /// <summary>Bewohnte Haeuser schicken einen Spaziergaenger los — einen je Baugruppe, bis zur Obergrenze.</summary>
    private void SpawnWalker()
    {
        if (Residents < 1 || Roster.Count(Bid, true) > 0) return;
        // The cap is 0 when walkers are switched off, otherwise the configured maximum clamped to
        // 0..60.
        int cap = Plugin.Walkers.Value ? Mathf.Clamp(Plugin.MaxWalkers.Value, 0, 60) : 0;
        if (Settler.All.Count(s => s != null && s.Job == Job.Walker) >= cap) return;
        // Within a group only the member with the lowest instance ID spawns, so the group shares
        // one walker.
        if (Group != 0 && All.Any(o => o != this && o != null && o.Valid && o.Group == Group && o.GetInstanceID() < GetInstanceID())) return;
        try { Settler.Spawn(this, Job.Walker); }
        catch (System.Exception e) { Plugin.Warn("Bewohner-Fehler: " + e.Message); }
    }

}

/// <summary>Entfernt Spaziergaenger, die zu lange ausserhalb des Simulationsbereichs stehen oder ueber der Obergrenze liegen.</summary>
public static class WalkerTrim
{
    private static float t;

    public static void Tick(float dt)
    {
        t -= dt;
        if (t > 0f) return;
        t = 2f;
        int cap = Plugin.Walkers.Value ? Mathf.Clamp(Plugin.MaxWalkers.Value, 0, 60) : 0;
        List<Settler> all = Settler.All.Where(s => s != null && s.Job == Job.Walker).ToList();
        // Surplus above the cap, negative when below it.
        int over = all.Count - cap;
        int dead = 0;
        HashSet<Settler> handled = new HashSet<Settler>();
        foreach (Settler s in all)
        {
            if (Settler.Simulated(s.transform.position)) { s.OutsideT = 0f; continue; }
            s.OutsideT += 2f;
            // After ten passes (20 s) outside, an idle walker carrying nothing is removed, at most
            // three per pass.
            if (s.OutsideT < 20f || s.OnOrder || s.Carrying > 0 || dead >= 3) continue;
            ZNetView nv = s.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !Col.Mine(nv.GetZDO())) continue;
            if (!Util.OwnIfOrphan(nv)) continue;
            ZNetScene.instance.Destroy(nv.gameObject);
            handled.Add(s);
            dead++;
            over--;
        }
        if (dead > 0) Plugin.Log("[Bewohner] " + dead + " erstarrte Spaziergaenger ausserhalb des Simulationsbereichs entfernt");
        for (int i = 0; i < all.Count && over > 0; i++)
        {
            if (handled.Contains(all[i]) || all[i].OnOrder || all[i].Carrying > 0) continue;
            ZNetView nv = all[i].GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !Col.Mine(nv.GetZDO()) || !Util.OwnIfOrphan(nv)) continue;
            ZNetScene.instance.Destroy(nv.gameObject);
            // all.Count - cap - over equals the walkers removed this pass by both loops, so at
            // most five go per pass; e.g. 12 walkers, cap 4: five are removed and over is left at
            // 3.
            if (--over <= 0 || all.Count - cap - over >= 5)
                break; // rest next cycle
        }
    }
}
