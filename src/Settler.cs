/*
 * Drives one village worker. Spawn writes the home id, position, job and tier into the network
 * object, and Awake reads them back. Tick resolves the home building and then splits by job:
 * station workers shuttle between hut and warehouse, residents take clearing orders, level ground
 * or stroll the roads, and farmers harvest and plant their field. The other jobs run a state
 * machine that goes from Idle to a target, works it, collects drops and hauls them to the
 * warehouse. The static All and Claimed sets are shared, so settlers skip targets another settler
 * holds. Movement goes by reflection through BaseAI, with stuck detection that pushes and then
 * teleports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace ValheimAnno;

/// <summary>
/// Ein Dorfbewohner: läuft vom Haus aus und arbeitet seinen Beruf.
/// </summary>
public class Settler : MonoBehaviour
{
    /// <summary>Settlers teleported to get them unstuck. One per incident.</summary>
    public static int Teleports;

    /// <summary>
    /// Cached in Awake. hum is fetched again in OnEnable if it was missing; every use checks for
    /// null.
    /// </summary>
    private BaseAI ai; private Humanoid hum; private ZNetView nv;
    /// <summary>
    /// Stable id of the home building. Zero means no home: HutBuilding returns null, and Tick
    /// removes the settler as an orphan after 12 seconds.
    /// </summary>
    public int HutBid;

    /// <summary>Home position, set at spawn and read back from the ZDO.</summary>
    private Vector3 hutPos;
    /// <summary>
    /// Last building resolved for HutBid, reused while it is still Valid and carries the same id.
    /// </summary>
    private AnnoBuilding hutCache;

    /// <summary>
    /// Overwritten in Awake from the stored job, which defaults to 1 when the key is missing.
    /// </summary>
    public Job Job = Job.Holz;
    /// <summary>
    /// Current step of the state machine. TickStation and TickWalker set it to Wander every tick.
    /// </summary>
    private S state;
    /// <summary>
    /// Object being walked to or worked. It is set only through Go and Release, so Claimed stays in
    /// step with it.
    /// </summary>
    private GameObject target;
    /// <summary>
    /// Seconds since the last Go or state switch, which every timeout reads. TickWalker sets it
    /// negative to add a random pause.
    /// </summary>
    private float timer;
    /// <summary>
    /// Cooldown between world scans, so Idle searches at most about once per second.
    /// </summary>
    private float searchCd;
    private float hitCd;
    /// <summary>
    /// Total item count. Pick and TripLoot raise it together with carry, and Deliver rebuilds it
    /// from what did not fit.
    /// </summary>
    private int carried;
    /// <summary>
    /// Item prefab name mapped to the number carried.
    /// </summary>
    private readonly Dictionary<string, int> carry = new Dictionary<string, int>();
    /// <summary>
    /// Target mapped to the Time.time until which it is skipped. Avoid reads it, and GiveUp prunes
    /// expired entries once there are more than 64.
    /// </summary>
    private readonly Dictionary<GameObject, float> unreachable = new Dictionary<GameObject, float>();

    /// <summary>
    /// Station workers flip this on each arrival to alternate between hut and warehouse.
    /// </summary>
    private bool wanderToStore;

    /// <summary>
    /// True while working a clearing order. Idle then searches around clearSpot instead of home,
    /// and ToTarget and Collect give up on stalls.
    /// </summary>
    private bool onOrder;
    /// <summary>
    /// Set by Go when the target is a pending clearing order. DoWork then deals both tool damages,
    /// and TargetGone adds the leftovers.
    /// </summary>
    private bool ordered;
    /// <summary>
    /// Position of the last ordered target, used as the search centre while onOrder.
    /// </summary>
    private Vector3 clearSpot;
    /// <summary>
    /// Job a resident borrows from an order; Job.None otherwise. WorkJob and Speed read it.
    /// </summary>
    private Job clearJob;
    /// <summary>No progress toward the target for this long means it cannot be reached.</summary>
    private const float StallSeconds = 6f;
    /// <summary>How long a target that could not be reached stays off the list.</summary>
    private const float AvoidSeconds = 90f;
    /// <summary>A walker never carries an order further out than this, whatever the work radius is.</summary>
    private const float WalkerReach = 60f;
    /// <summary>
    /// For 120 seconds after a tree or log is targeted, a Holz worker also looks for logs and wood
    /// drops within 16 m of this spot.
    /// </summary>
    private Vector3 fellSpot;
    private float fellUntil;

    /// <summary>
    /// progT is the stall timer used by Stalled. targetExt is the largest horizontal collider
    /// extent of an ordered target. orderFails counts give-ups in a row, and the third ends the
    /// order.
    /// </summary>
    private float progT; private float targetExt; private int orderFails;
    /// <summary>
    /// Closest distance reached so far. Go resets it to the maximum, so the first Stalled call
    /// always counts as progress.
    /// </summary>
    private float progBest = float.MaxValue;
    /// <summary>
    /// Solid colliders of this settler, gathered in SetupBody and set to ignore other settlers and
    /// the local player.
    /// </summary>
    private Collider[] body;
    /// <summary>
    /// Player whose colliders were last ignored. Tick repeats IgnorePlayer when the local player
    /// differs from this one.
    /// </summary>
    private Player bodyPlayer;
    private Vector3 jitter;
    /// <summary>How far walkers keep to the side of a road's centre line.</summary>
    private const float LaneOffset = 0.55f;
    /// <summary>
    /// hurtT is the last time damage was seen. A lastHp of -1 means health has not been sampled
    /// yet.
    /// </summary>
    private float hurtT; private float lastHp = -1f;
    /// <summary>
    /// Counts down to the next tool and speed refresh, every 3 seconds.
    /// </summary>
    private float toolCd;
    /// <summary>
    /// Seconds the home building has failed to resolve.
    /// </summary>
    private float orphanT;
    /// <summary>
    /// Ensures the look is applied only on the first Tick.
    /// </summary>
    private bool lookDone;
    /// <summary>
    /// A baseSpeed of -1 means the speeds are not captured yet. The originals are captured once, so
    /// each multiplier applies to them and never compounds.
    /// </summary>
    private float baseSpeed = -1f; private float baseRun; private float baseWalk; private float speedMult = 1f;
    public float OutsideT;
    /// <summary>
    /// Raised by one on each idle search that finds nothing. Above 12 the hunter starts a trip.
    /// </summary>
    private float noPreyT;
    /// <summary>
    /// Length of a trip's hunting phase in seconds, after arrival.
    /// </summary>
    private float tripTime;
    /// <summary>
    /// False while walking out to tripPoint; true while stalking around it.
    /// </summary>
    private bool tripArrived;
    private Vector3 tripPoint;
    /// <summary>
    /// Random offset of up to 7 m from tripPoint for the stalking walk.
    /// </summary>
    private Vector3 stalk;
    /// <summary>
    /// Final point of a stroll, near the end of the road path.
    /// </summary>
    private Vector3 walkGoal;
    private bool walking;
    /// <summary>
    /// Road path shifted into a lane by Lane; walkIdx is the next waypoint.
    /// </summary>
    private List<Vector3> walkPath;
    private int walkIdx;
    /// <summary>
    /// Free field spot chosen in Idle. planting marks that the Work state is planting and not
    /// harvesting.
    /// </summary>
    private Vector3 plantSpot;
    private bool planting;
    /// <summary>
    /// lastPos, stuckT and lastMoveCall serve MoveTo's stuck detection.
    /// </summary>
    private Vector3 lastPos;
    private float stuckT;
    private float lastMoveCall;
    /// <summary>
    /// Counts MoveTo calls where the AI reported done while still far off. It counts ticks, not
    /// incidents.
    /// </summary>
    public static int PathFails;
    /// <summary>
    /// Time spent in that no-path condition before MoveTo pushes straight at the goal.
    /// </summary>
    private float noPathT;
    /// <summary>
    /// Ground spot claimed from Leveling. levelT is the scaled work time spent on it, and levelCd
    /// is the delay before the next claim attempt.
    /// </summary>
    private Leveling.Spot levelSpot;
    private float levelT;
    private float levelCd;
    /// <summary>Last end of a walk, for debugging.</summary>
    public string LastEnd = "";

    /// <summary>
    /// Enabled settlers, maintained by OnEnable and OnDisable.
    /// </summary>
    public static readonly List<Settler> All = new List<Settler>();
    /// <summary>Bounded so a stuck settler cannot grow the log without end.</summary>
    public static readonly List<string> StuckLog = new List<string>();
    /// <summary>
    /// Targets currently held by some settler through Go. Closest and NextOrder skip them, so two
    /// settlers never work the same object.
    /// </summary>
    private static readonly HashSet<GameObject> Claimed = new HashSet<GameObject>();
    /// <summary>
    /// Private BaseAI members found by reflection. Each can be null if not found, and every use
    /// checks for it.
    /// </summary>
    private static readonly MethodInfo miMoveTo =
        AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
    private static readonly MethodInfo miStop = AccessTools.Method(typeof(BaseAI), "StopMoving");
    private static readonly MethodInfo miTowards = AccessTools.Method(typeof(BaseAI), "MoveTowards", new[] { typeof(Vector3), typeof(bool) });
    private static readonly MethodInfo miLookAt = AccessTools.Method(typeof(BaseAI), "LookAt", new[] { typeof(Vector3) });
    /// <summary>
    /// The pickable's private picked flag. When the field is not found, pickables count as
    /// unpicked.
    /// </summary>
    private static readonly FieldInfo fiPicked = AccessTools.Field(typeof(Pickable), "m_picked");
    /// <summary>
    /// These sets are matched against drop prefab names. Several names appear in more than one set.
    /// </summary>
    private static readonly HashSet<string> WoodItems = new HashSet<string> { "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood" };
    private static readonly HashSet<string> StoneItems = new HashSet<string> { "Stone", "Flint" };
    private static readonly HashSet<string> GatherItems = new HashSet<string> { "Raspberry", "Blueberries", "Mushroom", "MushroomYellow", "Thistle", "Dandelion", "Flint", "Stone", "Wood", "Carrot", "CarrotSeeds" };
    private static readonly HashSet<string> HuntItems = new HashSet<string> { "RawMeat", "DeerMeat", "DeerHide", "LeatherScraps", "NeckTail", "TrophyDeer", "TrophyBoar" };
    /// <summary>Wild game a settler will stalk. Tamed animals are left alone.</summary>
    public static readonly HashSet<string> Prey = new HashSet<string> { "$enemy_deer", "$enemy_boar", "$enemy_neck" };
    /// <summary>Characters of all enabled settlers.</summary>
    public static readonly HashSet<Character> Bodies = new HashSet<Character>();
    /// <summary>Layers searched for trees and rocks: everything but pieces, characters, hitboxes, vehicles, water and terrain.</summary>
    public static readonly int NatureMask = ~LayerMask.GetMask("piece", "piece_nonsolid", "character", "character_net", "character_ghost", "character_noenv", "hitbox", "vehicle", "Water", "WaterVolume", "terrain");
    /// <summary>Layers searched for pickables: like NatureMask, but non-solid pieces are included.</summary>
    public static readonly int PickMask = ~LayerMask.GetMask("piece", "character", "character_net", "character_ghost", "character_noenv", "hitbox", "vehicle", "Water", "WaterVolume", "terrain");
    /// <summary>
    /// The item layer, or every layer if no layer of that name exists.
    /// </summary>
    public static readonly int ItemMask = LayerMask.GetMask("item") != 0 ? LayerMask.GetMask("item") : ~0;

    private enum S { Idle, ToTarget, Work, Collect, ToStore, Wander, Trip }

    /// <summary>
    /// Job actually performed: the borrowed order job while one is set, otherwise the settler's
    /// own.
    /// </summary>
    private Job WorkJob => clearJob == Job.None ? Job : clearJob;
    public bool OnOrder => onOrder;
    public int Carrying => carried;

    public string StateText
    {
        get
        {
            // Leveling takes precedence over every state in the readout.
            if (levelSpot != null) return "leveling the ground";
            switch (state)
            {
                case S.ToTarget: return Job == Job.Jagd ? "stalking prey" : onOrder ? "walking to a marked spot" : "walking to work";
                case S.Work: return WorkJob == Job.Farm ? "planting" : WorkJob == Job.Holz ? "chopping" : WorkJob == Job.Stein ? "mining stone" : WorkJob == Job.Jagd ? "hunting" : WorkJob == Job.Sammeln ? "gathering" : "working";
                case S.Collect: return "picking up";
                case S.ToStore: return "hauling " + carried + " goods to the warehouse";
                case S.Wander: return Job == Job.Walker ? "strolling" : "working";
                case S.Trip: return "hunting in the wild";
                default: return "idle";
            }
        }
    }

    public static string JobName(Job j)
    {
        switch (j)
        {
            case Job.Holz: return "Lumberjack"; case Job.Stein: return "Stonecutter"; case Job.Sammeln: return "Forager";
            case Job.Jagd: return "Hunter"; case Job.Farm: return "Farmer"; case Job.Walker: return "Resident"; default: return "Worker";
        }
    }

    /// <summary>
    /// Reads home id, home x/z and job from the network object; hutPos.y stays 0, which is harmless
    /// because distances to it go through Flat. Then names and dresses the body.
    /// </summary>
    private void Awake()
    {
        ai = GetComponent<BaseAI>();
        hum = GetComponent<Humanoid>();
        nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsValid())
        {
            var zdo = nv.GetZDO();
            HutBid = zdo.GetInt("anno_hbid", 0);
            hutPos = new Vector3(zdo.GetFloat("anno_hx", 0f), 0f, zdo.GetFloat("anno_hz", 0f));
            Job = (Job)zdo.GetInt("anno_job", 1);
        }
        if (hum != null)
        {
            // Tier is clamped to 1..3 before indexing TierNames; with no valid view it is 1.
            int tier = nv != null && nv.IsValid() ? Mathf.Clamp(nv.GetZDO().GetInt("anno_tier", 1), 1, 3) : 1;
            // Label is the tier name with trailing 's' removed plus the job title in brackets.
            hum.m_name = Defs.TierNames[tier].TrimEnd('s') + " (" + JobName(Job) + ")";
            Vikings.Outfit(hum, nv, Job);
        }
    }

    private void Start()
    {
        // A settler of the old prefab is dropped once the viking skin is on.
        if (Vikings.Enabled && nv != null && nv.IsValid() && nv.IsOwner() && Util.PrefabName(gameObject) != "AnnoViking")
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        // OnEnable has already added this settler to All. SetupBody ignores collisions with every
        // settler already listed, and later settlers do the same toward this one, so every pair is
        // covered.
        SetupBody();
        uint h = unchecked((uint)GetInstanceID() * 2654435761u);
        float ang = (h % 360u) * Mathf.Deg2Rad;
        float r = 0.6f + ((h >> 9) % 100u) / 100f;
        jitter = new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
    }

    private void SetupBody()
    {
        body = GetComponentsInChildren<Collider>()
            .Where(c => c != null && c.enabled && !c.isTrigger).ToArray();
        // Workers stand shoulder to shoulder otherwise.
        foreach (var other in All)
            if (other != null && other != this && other.body != null) Ignore(body, other.body);
        IgnorePlayer();
    }
    /// <summary>Local player too, so settlers do not block the player.</summary>
    private void IgnorePlayer()
    {
        // bodyPlayer is stored even when null, so Tick retries only when the local player actually
        // changes.
        var p = Player.m_localPlayer;
        bodyPlayer = p;
        if (p == null || body == null) return;
        Ignore(body, p.GetComponentsInChildren<Collider>()
            .Where(c => c != null && c.enabled && !c.isTrigger).ToArray());
    }
    private static void Ignore(Collider[] a, Collider[] b)
    {
        // Each pair is ignored separately, and a failure is logged quietly so the remaining pairs
        // still get done.
        foreach (var x in a) foreach (var y in b)
            if (x != null && y != null && x != y) try { Physics.IgnoreCollision(x, y, true); } catch (Exception e) { Plugin.Quiet(e, "Settler.cs:134"); }
    }

    /// <summary>
    /// Horizontal unit vector 90° clockwise seen from above. For example, d=(0,0,1) gives (1,0,0).
    /// </summary>
    private static Vector3 RightOf(Vector3 d) { d.y = 0f; d.Normalize(); return new Vector3(d.z, 0f, -d.x); }
    /// <summary>Shifts a path sideways by off, so walkers do not all tread the road's centre line.
    /// Corners are widened so the offset stays the same along both legs.</summary>
    private static List<Vector3> Lane(List<Vector3> pts, float off)
    {
        if (pts == null || pts.Count < 2) return pts;
        var list = new List<Vector3>(pts.Count);
        for (int i = 0; i < pts.Count; i++)
        {
            // a is the incoming leg and b the outgoing one. The first and last points reuse their
            // single neighbouring segment.
            Vector3 a = i > 0 ? pts[i] - pts[i - 1] : pts[1] - pts[0];
            Vector3 b = i < pts.Count - 1 ? pts[i + 1] - pts[i] : a;
            Vector3 inA = RightOf(a), inB = RightOf(b);
            // The sum of the two right-hand normals points along the corner's bisector.
            Vector3 blend = inA + inB;
            if (blend.sqrMagnitude < 1e-4f) blend = inA; // doubling back on itself
            blend.Normalize();
            // Dividing by the cosine of half the turn keeps the offset perpendicular to each leg.
            // At a 90° corner the dot is 0.707, so a 0.55 m lane moves 0.78 m along the bisector.
            // The 0.5 floor caps sharp turns at twice the offset.
            float keep = 1f / Mathf.Max(0.5f, Vector3.Dot(blend, inA));
            Vector3 p = pts[i] + blend * off * keep;
            // The shifted point is set back onto the ground, since it may lie on a slope.
            p.y = Util.Ground(p); list.Add(p);
        }
        return list;
    }

    private void OnEnable()
    {
        All.Add(this);
        if (hum == null) hum = GetComponent<Humanoid>();
        if (hum != null) Bodies.Add(hum);
    }
    private void OnDisable()
    {
        All.Remove(this);
        if (hum != null) Bodies.Remove(hum);
        // Frees the claimed target and any leveling spot, so other settlers can take them.
        Release();
        if (levelSpot != null) { Leveling.Release(levelSpot); levelSpot = null; levelT = 0f; }
    }

    /// <summary>Sets the health to a fraction of the maximum, for testing the regeneration.</summary>
    public void TestHurt(float f)
    {
        if (hum == null || nv == null || !nv.IsOwner()) return;
        hum.SetHealth(hum.GetMaxHealth() * f);
        // Recording the new health keeps Regen from reading this drop as fresh damage. Setting
        // hurtT still delays healing by six seconds.
        lastHp = hum.GetHealth();
        hurtT = Time.time;
    }

    /// <summary>Heals 2.5 % of max health per second once six seconds have passed without damage.</summary>
    private void Regen(float dt)
    {
        if (hum == null || hum.IsDead() || nv == null || !nv.IsOwner()) return;
        float hp = hum.GetHealth(), max = hum.GetMaxHealth();
        // Any drop of more than 0.01 since the last tick counts as damage and restarts the
        // six-second wait.
        if (lastHp >= 0f && hp < lastHp - 0.01f) hurtT = Time.time;
        // The heal is capped at the missing health. With max 100 and dt 0.1, each tick heals 0.25.
        if (hp < max && Time.time - hurtT > 6f) { hum.Heal(Mathf.Min(max - hp, max * 0.025f * dt), false); Features.Use("fix.settler_heal"); }
        lastHp = hum.GetHealth();
    }

    /// <summary>Setzt einen Bewohner in ein Haus.</summary>
    public static void Spawn(AnnoBuilding hut)
    {
        Spawn(hut, hut.Def.Job);
    }

    /// <summary>
    /// Instantiates the settler prefab beside the hut, writes home, job and tier into its network
    /// object, and sets the fields directly. Awake already ran inside Instantiate, before these
    /// keys existed.
    /// </summary>
    public static void Spawn(AnnoBuilding hut, Job job)
    {
        string pfx = Vikings.Enabled ? "AnnoViking" : Plugin.SettlerPrefab.Value;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(pfx) : null;
        if (prefab == null) { Plugin.Warn("Settler prefab not found: " + pfx); return; }
        // By default the settler appears 2.5 m to the hut's right.
        Vector3 pos = hut.transform.position + hut.transform.right * 2.5f;
        // Where the lot anchors outside the building, spawn on the side facing away from the lot's centre.
        try
        {
            if (hut.Def != null && hut.Def.AnchorOutside && hut.NV != null && hut.NV.IsValid())
            {
                var hz = hut.NV.GetZDO();
                Vector3 c = hut.transform.position;
                Vector3 cen = new Vector3(hz.GetFloat("anno_cx", c.x), c.y, hz.GetFloat("anno_cz", c.z));
                Vector3 outd = c - cen; outd.y = 0f;
                // The centre must be more than 0.5 m away; the squared distance is compared to
                // 0.25. Otherwise the default side is kept.
                if (outd.sqrMagnitude > 0.25f) pos = c + outd.normalized * 2f;
            }
        }
        catch (Exception e) { Plugin.Quiet(e, "Settler.Spawn"); }
        // Placed 0.3 m above the ground so it does not start inside the terrain.
        pos.y = Util.Ground(pos) + 0.3f;
        var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        var nv = go.GetComponent<ZNetView>();
        // Without a valid network view, nothing is stored and the body stays unconfigured.
        if (nv == null || !nv.IsValid()) return;
        var zdo = nv.GetZDO();
        zdo.Set("anno_settler", true);
        Col.Stamp(zdo);
        zdo.Set("anno_hbid", hut.Bid);
        zdo.Set("anno_hx", hut.transform.position.x);
        zdo.Set("anno_hz", hut.transform.position.z);
        zdo.Set("anno_job", (int)job);
        // Residents take the house tier, at least 1. Workers take the building's worker tier.
        int tier = job == Job.Walker ? Mathf.Max(1, hut.Def.HouseTier) : hut.Def.WorkerTier;
        zdo.Set("anno_tier", tier);
        Roster.Note(hut.Bid, job == Job.Walker);
        // The prefab may already carry the component; otherwise it is added.
        var s = go.GetComponent<Settler>() ?? go.AddComponent<Settler>();
        s.HutBid = hut.Bid;
        s.hutPos = hut.transform.position;
        s.Job = job;
        s.hum = go.GetComponent<Humanoid>();
        Vikings.Outfit(s.hum, nv, job);
        if (s.hum != null) s.hum.m_name = Defs.TierNames[tier].TrimEnd('s') + " (" + JobName(s.Job) + ")";
    }

    /// <summary>The hut this settler calls home, by stable id. Re-resolved if the building came back.</summary>
    public AnnoBuilding HutBuilding()
    {
        // A zero id never resolves.
        if (HutBid == 0) return null;
        if (hutCache != null && hutCache.Valid && hutCache.Bid == HutBid) return hutCache;
        hutCache = null;
        // On a cache miss, scans every building for the id. A null result means the home is gone
        // or not loaded.
        foreach (var b in AnnoBuilding.All)
            if (b != null && b.Valid && b.Bid == HutBid) { hutCache = b; break; }
        return hutCache;
    }

    /// <summary>Readout: where this settler thinks home is, and whether that building still resolves.</summary>
    public string Debug()
    {
        AnnoBuilding hut = HutBuilding();
        bool zl = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(hutPos);
        // NO-ID means no home id. MISSING means the home's zone is loaded but the building is
        // absent. far means the zone is not loaded.
        return JobName(Job) + " hut=" + (hut != null ? hut.Def.Name : HutBid == 0 ? "NO-ID" : zl ? "MISSING" : "far")
            + " state=" + state + " t=" + timer.ToString("F1")
            + " walking=" + walking + " goal=" + walkGoal.ToString("F0") + " pathFails=" + PathFails
            + (onOrder ? " order=" + WorkJob + " fails=" + orderFails + " stall=" + progT.ToString("F1") : "")
            + (unreachable.Count > 0 ? " avoid=" + unreachable.Count(kv => kv.Key != null && kv.Value > Time.time) : "")
            + (carried > 0 ? " carry=" + carried : "")
            + " last[" + LastEnd + "]"
            + (hum != null ? " hp=" + hum.GetHealth().ToString("F0") + "/" + hum.GetMaxHealth().ToString("F0") : "");
    }

    private void ApplyWalkSpeed()
    {
        if (hum == null) return;
        // Original speeds are captured on the first call.
        if (baseSpeed < 0f) { baseSpeed = hum.m_speed; baseRun = hum.m_runSpeed; baseWalk = hum.m_walkSpeed; }
        float mult = Tech.WalkMult;
        // Nothing changes while the multiplier stays the same.
        if (Mathf.Approximately(mult, speedMult)) return;
        speedMult = mult;
        hum.m_speed = baseSpeed * mult;
        hum.m_runSpeed = baseRun * mult;
        hum.m_walkSpeed = baseWalk * mult;
    }

    /// <summary>One step of the settler's behaviour.</summary>
    public void Tick(float dt)
    {
        // Healing runs before anything else, even for orphans.
        Regen(dt);
        timer += dt;
        toolCd -= dt;
        // Every 3 seconds the tool is re-equipped and the speed multiplier rechecked. Leveling
        // uses the Stein tool.
        if (toolCd <= 0f)
        {
            toolCd = 3f;
            Vikings.EquipTool(hum, levelSpot != null ? Job.Stein : WorkJob);
            ApplyWalkSpeed();
        }
        if (!lookDone)
        {
            lookDone = true;
            try { Vikings.ApplyLook(hum, nv); }
            catch (Exception ex) { Plugin.Warn("Look: " + ex.Message); }
        }
        if (body != null && Player.m_localPlayer != bodyPlayer) IgnorePlayer();
        searchCd -= dt;
        hitCd -= dt;

        // Without a home the settler stands still. A bid still pending in HouseGen keeps it
        // waiting with the orphan timer reset.
        AnnoBuilding hut = HutBuilding();
        if (hut == null)
        {
            Stop();
            if (HouseGen.PendingBids.Contains(HutBid)) { orphanT = 0f; return; }
            orphanT += dt;
            bool loaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(hutPos);
            // Removal happens only on the owner, after 12 seconds, and only when there is no id,
            // or when the home zone is loaded and the ledger no longer lists the bid. An unloaded
            // zone keeps the settler alive.
            if (orphanT > 12f && nv != null && nv.IsOwner() && (HutBid == 0 || loaded && !Ledger.HasBid(HutBid)))
            {
                Plugin.Log("[Settler] removing orphan " + JobName(Job));
                ZNetScene.instance.Destroy(gameObject);
            }
            return;
        }
        orphanT = 0f;
        Vector3 home = hut.transform.position;
        if (Job == Job.Station) { TickStation(dt, hut); return; }
        if (Job == Job.Walker)
        {
            // An empty-handed resident keeps at a claimed leveling spot first. Otherwise it takes
            // a clearing order. With none, it tries leveling and then strolls.
            if (carried == 0 && levelSpot != null && TickLevel(dt)) return;
            if (!onOrder && carried == 0 && !TakeOrder(home))
            {
                if (TickLevel(dt)) return;
                TickWalker(dt, hut);
                return;
            }
            // On an order, the stroll is dropped so a fresh one starts later, and the resident
            // falls through into the worker state machine.
            walking = false;
        }
        if (Job == Job.Farm) { TickFarm(dt, hut); return; }
        // Searches centre on the order spot while on an order, otherwise on the home.
        Vector3 spot = onOrder ? clearSpot : home;

        switch (state)
        {
            case S.Idle:
            {
                // A full load, CarryMax plus the tech bonus, goes straight to the warehouse.
                if (carried >= Plugin.CarryMax.Value + Tech.CarryBonus) { Go(S.ToStore, null); return; }
                // Between scans the settler drifts back to within 4 m of its search centre.
                if (searchCd > 0f) { MoveTo(dt, spot, 4f); return; }
                searchCd = 1f;
                GameObject found = null;
                // Hunters search for drops in 1.8 times the work radius. Everyone else passes 0,
                // which Near turns into the work radius.
                var drop = FindDrop(spot, CollectSet(), Job == Job.Jagd ? Plugin.WorkRadius.Value * 1.8f : 0f);
                bool felling = WorkJob == Job.Holz && Time.time < fellUntil;
                if (drop == null && felling && (drop = FindDrop(fellSpot, CollectSet(), 16f)) != null) Features.Use("fix.lumberjacks");
                // Priority order is logs near the spot or the recent fell spot, then drops, then
                // clearing orders, then own work (not while on an order), then delivery, then
                // ending the order, and then a hunting trip.
                if (WorkJob == Job.Holz && ((found = Find<TreeLog>(spot)) != null || felling && (found = Find<TreeLog>(fellSpot, 16f)) != null))
                {
                    Go(S.ToTarget, found);
                    return;
                }
                if (drop != null) { Go(S.Collect, drop); return; }
                if ((found = NextOrder(home)) != null) { StartOrder(found); return; }
                if (!onOrder && (found = FindWork(home)) != null) { noPreyT = 0f; Go(S.ToTarget, found); return; }
                if (carried > 0) { Go(S.ToStore, null); return; }
                if (onOrder) { EndOrder(); return; }
                // noPreyT rises once per search, so roughly 13 empty searches send a hunter out.
                if (Job == Job.Jagd && (noPreyT += 1f) > 12f) { StartTrip(hut); return; }
                MoveTo(dt, home, 4f);
                return;
            }
            case S.Trip:
            {
                if (!tripArrived)
                {
                    // Arrival counts within 3 m, or after 30 seconds wherever the hunter stands.
                    if (MoveTo(dt, tripPoint, 3f) || timer > 30f) { tripArrived = true; timer = 0f; }
                    return;
                }
                if (timer < tripTime)
                {
                    // Each time a stalk point is reached, a new one is picked within 7 m of
                    // tripPoint.
                    if (MoveTo(dt, tripPoint + stalk, 1.5f))
                    {
                        Vector2 r = UnityEngine.Random.insideUnitCircle * 7f;
                        stalk = new Vector3(r.x, 0f, r.y);
                    }
                    return;
                }
                // When the hunting time runs out, loot is granted and hauled home; no animal is
                // actually hit.
                TripLoot();
                noPreyT = 0f;
                Go(S.ToStore, null);
                return;
            }
            case S.ToTarget:
            {
                if (!Alive(target)) { TargetGone(); Go(S.Idle, null); return; }
                // Hunters stop 14 m away and run. Logs allow 3.2 m, and everything else 2.4 m.
                float reach = Job == Job.Jagd ? 14f : target.GetComponent<TreeLog>() != null ? 3.2f : 2.4f;
                bool there = MoveTo(dt, target.transform.position, reach, Job == Job.Jagd);
                float d = Flat(target.transform.position - transform.position);
                // On an order, once 1.5 seconds pass without progress, being within the target's
                // extent (capped at 8 m) plus 2 m counts as arrival. A rock with extent 5 is
                // reached at 7 m.
                bool atEdge = onOrder && progT > 1.5f && d < Mathf.Min(targetExt, 8f) + 2f;
                // Also counts as arrived after 8 seconds within 5 m.
                if (there || d <= reach || timer > 8f && d < 5f || atEdge)
                {
                    Stop();
                    state = S.Work;
                    timer = 0f;
                    hitCd = 0.5f;
                    orderFails = 0;
                    return;
                }
                // Order targets are abandoned after 6 seconds without progress or 25 seconds in
                // total.
                if (onOrder && (Stalled(target.transform.position, dt, StallSeconds) || timer > 25f)) { GiveUp(target); return; }
                // Other targets are banned for 90 seconds after 25 seconds, or 40 for hunters.
                if (timer > (Job == Job.Jagd ? 40f : 25f))
                {
                    if (target != null) unreachable[target] = Time.time + AvoidSeconds;
                    Go(S.Idle, null);
                }
                return;
            }
            case S.Work:
            {
                if (!Alive(target)) { TargetGone(); Go(S.Idle, null); return; }
                // Prey that ran more than 18 m off sends the hunter back to chasing.
                if (Job == Job.Jagd && Flat(target.transform.position - transform.position) > 18f) { state = S.ToTarget; timer = 0f; return; }
                Stop();
                LookAt(target.transform.position);
                if (hitCd <= 0f)
                {
                    // The swing interval is divided by Speed. At Speed 2, hunters swing every 0.9
                    // s and others every 0.7 s.
                    hitCd = (Job == Job.Jagd ? 1.8f : 1.4f) / Speed;
                    DoWork(target);
                }
                // Work is capped at 40 seconds per target.
                if (timer > 40f)
                {
                    if (onOrder) { GiveUp(target); return; }
                    if (target != null) unreachable[target] = Time.time + AvoidSeconds;
                    Go(S.Idle, null);
                }
                return;
            }
            case S.Collect:
            {
                if (target == null) { Go(S.Idle, null); return; }
                // Picked up within 1.3 m, or after 6 seconds within 2.5 m.
                if (MoveTo(dt, target.transform.position, 1.3f) || timer > 6f && Flat(target.transform.position - transform.position) < 2.5f)
                {
                    Pick(target.GetComponent<ItemDrop>());
                    orderFails = 0;
                    Go(S.Idle, null);
                    return;
                }
                // While on an order, a drop that cannot be reached counts as a give-up.
                if (onOrder && (Stalled(target.transform.position, dt, StallSeconds) || timer > 20f)) { GiveUp(target); return; }
                if (timer > 20f) Go(S.Idle, null);
                return;
            }
            case S.ToStore:
            {
                var store = Economy.NearestLager(transform.position);
                if (store == null)
                {
                    // A resident with no warehouse drops its load and ends its order. Other jobs
                    // keep the load and wait at home.
                    if (Job == Job.Walker)
                    {
                        carry.Clear();
                        carried = 0;
                        EndOrder();
                        Go(S.Idle, null);
                    }
                    else MoveTo(dt, home, 4f);
                    return;
                }
                bool arrived = MoveTo(dt, store.transform.position, 2.5f) || timer > 30f && Flat(store.transform.position - transform.position) < 5f;
                // A resident stuck for 15 seconds, or walking for 90, delivers from where it
                // stands.
                if (!arrived && Job == Job.Walker && (Stalled(store.transform.position, dt, 15f) || timer > 90f)) arrived = true;
                if (arrived)
                {
                    Stop();
                    Deliver(store);
                    // Whatever did not fit is discarded by residents, and kept by other jobs.
                    if (Job == Job.Walker && carried > 0) { carry.Clear(); carried = 0; }
                    Go(S.Idle, null);
                }
                return;
            }
            default:
                return;
        }
    }

    private bool Stalled(Vector3 goal, float dt, float secs)
    {
        float d = Flat(goal - transform.position);
        // Progress means at least 0.5 m closer than the best so far. From best 10, a distance of
        // 9.6 only adds time.
        if (d < progBest - 0.5f) { progBest = d; progT = 0f; return false; }
        progT += dt;
        return progT > secs;
    }

    private void GiveUp(GameObject t)
    {
        if (t != null) unreachable[t] = Time.time + AvoidSeconds;
        // Expired or destroyed entries are removed only once the list exceeds 64.
        if (unreachable.Count > 64)
            foreach (var stale in unreachable.Where(kv => kv.Key == null || kv.Value < Time.time).Select(kv => kv.Key).ToList())
                unreachable.Remove(stale);
        Stop();
        Go(S.Idle, null);
        // The next search comes after half a second. The third give-up in a row ends the order;
        // reaching a target or picking an item resets the count.
        searchCd = 0.5f;
        if (++orderFails >= 3) EndOrder();
    }

    private void EndOrder()
    {
        // Clearing the borrowed job returns WorkJob and Speed to the settler's own job.
        onOrder = false;
        clearJob = Job.None;
        orderFails = 0;
    }

    public string ClearDebug()
    {
        GameObject nearest = null;
        float best = float.MaxValue;
        foreach (GameObject g in ClearOrders.Pending)
        {
            if (g == null) continue;
            float d = Flat(g.transform.position - transform.position);
            if (d < best) { best = d; nearest = g; }
        }
        // Readout for the nearest pending order: distance, whether it is simulated, claimed or
        // avoided, its distance from home, and whether a closer resident would take it.
        return Job + " at " + transform.position.ToString("F0") + " hut " + hutPos.ToString("F0")
            + " onOrder=" + onOrder + " state=" + state + " searchCd=" + searchCd.ToString("F1") + " carried=" + carried
            + " sim=" + Simulated(transform.position)
            + " nearest=" + (nearest != null
                ? best.ToString("F0") + "m sim=" + Simulated(nearest.transform.position) + " claimed=" + Claimed.Contains(nearest)
                  + " avoid=" + Avoid(nearest) + " home=" + Flat(nearest.transform.position - hutPos).ToString("F0")
                : "-")
            + " closer=" + (nearest != null && CloserWalker(nearest, best));
    }

    private bool Avoid(GameObject g)
    {
        return g != null && unreachable.TryGetValue(g, out float until) && until > Time.time;
    }

    public static bool Simulated(Vector3 p)
    {
        // Counts as simulated when there is no scene or on an exception.
        try { return ZNetScene.instance == null || !ZNetScene.instance.OutsideActiveArea(p); }
        catch (Exception e) { Plugin.Quiet(e, "Settler.Simulated"); return true; }
    }

    /// <summary>
    /// Own work scales tech speed by the home building's level. Order work for a borrowed job
    /// scales it by ResidentWork, clamped to 0.1..2.
    /// </summary>
    private float Speed => clearJob == Job.None ? Tech.GatherSpeed(Job) * Levels.Mult(HutBuilding()) : Tech.GatherSpeed(clearJob) * Mathf.Clamp(Plugin.ResidentWork.Value, 0.1f, 2f);

    /// <summary>A hunter with no prey nearby walks out into the wild and comes back with meat and hides.</summary>
    private void StartTrip(AnnoBuilding hut)
    {
        Vector3 home = hut.transform.position;
        float rich = Regrowth.Richness(hut);
        Vector3 point = home;
        // Tries 12 random points on a ring of 0.8 to 1.1 times the work radius. It skips points
        // less than 0.5 m above water and road cells, and stays at home if all 12 fail.
        for (int i = 0; i < 12; i++)
        {
            Vector2 r = UnityEngine.Random.insideUnitCircle.normalized * Plugin.WorkRadius.Value * UnityEngine.Random.Range(0.8f, 1.1f);
            Vector3 p = home + new Vector3(r.x, 0f, r.y);
            p.y = Util.Ground(p);
            if (p.y < AnnoWorld.Water + 0.5f || Roads.IsRoadCell(p)) continue;
            point = p;
            break;
        }
        Go(S.Trip, null);
        tripPoint = point;
        stalk = Vector3.zero;
        tripArrived = false;
        // Trip length grows or shrinks with the area's richness and free hunting ground, varies by
        // ±20 %, and is divided by Speed.
        tripTime = Regrowth.HuntTrip(rich) * HuntGrounds.TripMult(HuntGrounds.Of(hut).Free) * UnityEngine.Random.Range(0.8f, 1.2f) / Speed;
    }

    private void TripLoot()
    {
        Action<string, int> add = (item, n) =>
        {
            if (n <= 0) return;
            carry.TryGetValue(item, out int have);
            carry[item] = have + n;
            carried += n;
        };
        // With 60 % chance the trip yields 1–2 DeerMeat and one hide (two 30 % of the time).
        // Otherwise it yields 1–2 RawMeat and 1–2 LeatherScraps, since Random.Range's integer
        // upper bound is exclusive.
        if (UnityEngine.Random.value < 0.6f)
        {
            add("DeerMeat", UnityEngine.Random.Range(1, 3));
            add("DeerHide", UnityEngine.Random.value < 0.7f ? 1 : 2);
            return;
        }
        add("RawMeat", UnityEngine.Random.Range(1, 3));
        add("LeatherScraps", UnityEngine.Random.Range(1, 3));
    }

    /// <summary>Station workers walk between their hut and the nearest warehouse.</summary>
    private void TickStation(float dt, AnnoBuilding hut)
    {
        state = S.Wander;
        Vector3 goal = hut.transform.position;
        if (wanderToStore)
        {
            var store = Economy.NearestLager(transform.position);
            if (store != null) goal = store.transform.position;
        }
        if (MoveTo(dt, goal, 2.5f) || timer > 25f)
        {
            Stop();
            // The goal flips only once 12 seconds have passed since the last flip. A worker that
            // arrives after 5 seconds stands for 7 more.
            if (timer > 12f) { wanderToStore = !wanderToStore; timer = 0f; }
        }
    }

    /// <summary>Residents stroll along the roads to a random building nearby.</summary>
    private void TickWalker(float dt, AnnoBuilding home)
    {
        state = S.Wander;
        if (!walking)
        {
            // Pauses 4 seconds between strolls. After a finished walk the timer starts between -5
            // and 0, so the pause is 4 to 9 seconds.
            if (timer < 4f) { Stop(); return; }
            // Destinations are other valid buildings within 150 m in the active area; with none,
            // it walks home.
            var others = AnnoBuilding.All.Where(b => b != null && b.Valid && b != home
                && Flat(b.transform.position - transform.position) < 150f && Simulated(b.transform.position)).ToList();
            Vector3 dest = others.Count > 0 ? others[UnityEngine.Random.Range(0, others.Count)].transform.position : home.transform.position;
            // The road path is shifted into a lane. When no path is returned, the walker heads
            // straight for the destination.
            walkPath = Lane(Roads.FindPath(transform.position, dest), LaneOffset);
            walkIdx = 0;
            Vector2 r = UnityEngine.Random.insideUnitCircle * 2.5f;
            // The goal is scattered 2.5 m around the path end, or 3.75 m around the destination
            // when there is no path.
            walkGoal = walkPath != null && walkPath.Count > 0
                ? walkPath[walkPath.Count - 1] + new Vector3(r.x, 0f, r.y)
                : dest + new Vector3(r.x * 1.5f, 0f, r.y * 1.5f);
            walking = true;
            timer = 0f;
        }
        bool onPath = walkPath != null && walkIdx < walkPath.Count;
        Vector3 next = onPath ? walkPath[walkIdx] : walkGoal;
        // Waypoints count as reached within 1.3 m, and the final goal within 1.8 m.
        if (MoveTo(dt, next, onPath ? 1.3f : 1.8f))
        {
            if (onPath) { walkIdx++; return; }
            LastEnd = "end t=" + timer.ToString("F2") + " d=" + Flat(next - transform.position).ToString("F1") + " dt=" + dt.ToString("F3")
                + " path=" + (walkPath != null ? walkPath.Count : -1) + " ai=" + DebugAI();
            Stop();
            walking = false;
            timer = UnityEngine.Random.Range(-5f, 0f);
            return;
        }
        // A stroll is abandoned after 120 seconds.
        if (timer > 120f) { Stop(); walking = false; timer = 0f; }
    }

    private void TickFarm(float dt, AnnoBuilding hut)
    {
        ZDO zdo = hut.NV.GetZDO();
        // A size of 0 means no field is stored, and the farmer stays home.
        float size = zdo.GetFloat("anno_fs", 0f);
        Vector3 home = hut.transform.position;
        if (size <= 0f) { MoveTo(dt, home, 4f); return; }
        // Field centre and yaw are read from the hut's stored values; the centre defaults to the
        // hut itself.
        Vector3 field = new Vector3(zdo.GetFloat("anno_fx", home.x), 0f, zdo.GetFloat("anno_fz", home.z));
        field.y = Util.Ground(field);
        Quaternion rot = Quaternion.Euler(0f, zdo.GetFloat("anno_fyaw", 0f), 0f);
        var crop = new HashSet<string> { hut.Def.CropItem };
        switch (state)
        {
            case S.Idle:
            {
                planting = false;
                if (carried >= Plugin.CarryMax.Value + Tech.CarryBonus) { Go(S.ToStore, null); return; }
                // Unlike other jobs, a farmer stands still during the search cooldown.
                if (searchCd > 0f) { Stop(); return; }
                searchCd = 1f;
                // In order: drops of the crop, then ripe plants, then the first free planting
                // spot, then delivery or home.
                var drop = FindDrop(field, crop);
                if (drop != null) { Go(S.Collect, drop); return; }
                var ripe = FindRipe(field, rot, size);
                if (ripe != null) { Go(S.ToTarget, ripe); return; }
                foreach (var spot in Fields.Spots(field, rot, size))
                {
                    if (!Fields.Free(spot)) continue;
                    plantSpot = spot;
                    planting = true;
                    state = S.Work;
                    timer = 0f;
                    break;
                }
                if (!planting)
                {
                    if (carried > 0) { Go(S.ToStore, null); return; }
                    MoveTo(dt, home, 4f);
                }
                return;
            }
            case S.ToTarget:
            {
                if (!Alive(target)) { Go(S.Idle, null); return; }
                // Harvests within 1.6 m, or after 8 seconds within 3 m, by interacting with the
                // plant.
                if (MoveTo(dt, target.transform.position, 1.6f) || timer > 8f && Flat(target.transform.position - transform.position) < 3f)
                {
                    var pick = target.GetComponent<Pickable>();
                    if (Plugin.SwingAnimation.Value && hum != null)
                        try { hum.StartAttack(null, false); } catch (Exception e) { Plugin.Quiet(e, "Settler.cs:469"); }
                    if (pick != null)
                        try { pick.Interact(hum, false, false); } catch (Exception e) { Plugin.Quiet(e, "Settler.cs:470"); }
                    Go(S.Idle, null);
                    searchCd = 0.5f;
                    return;
                }
                if (timer > 20f) Go(S.Idle, null);
                return;
            }
            case S.Work:
            {
                if (!planting) { Go(S.Idle, null); return; }
                if (MoveTo(dt, plantSpot, 1.2f) || timer > 10f)
                {
                    Stop();
                    // The spot is planted only if it is still free on arrival; either way the
                    // farmer returns to Idle.
                    if (Fields.Free(plantSpot)) Fields.Plant(hut.Def.Crop, plantSpot, hut.Group);
                    planting = false;
                    Go(S.Idle, null);
                    searchCd = 0.4f;
                }
                return;
            }
            case S.Collect:
            {
                if (target == null) { Go(S.Idle, null); return; }
                if (MoveTo(dt, target.transform.position, 1.3f) || timer > 6f && Flat(target.transform.position - transform.position) < 2.5f)
                {
                    Pick(target.GetComponent<ItemDrop>());
                    Go(S.Idle, null);
                    return;
                }
                if (timer > 20f) Go(S.Idle, null);
                return;
            }
            case S.ToStore:
            {
                var store = Economy.NearestLager(transform.position);
                if (store == null) { MoveTo(dt, home, 4f); return; }
                if (MoveTo(dt, store.transform.position, 2.5f) || timer > 30f && Flat(store.transform.position - transform.position) < 5f)
                {
                    Stop();
                    Deliver(store);
                    Go(S.Idle, null);
                }
                return;
            }
            default:
                Go(S.Idle, null);
                return;
        }
    }

    private GameObject FindRipe(Vector3 center, Quaternion rot, float size)
    {
        var list = new List<GameObject>();
        // The box follows the field's rotation, extends half the size plus 0.5 m on each side and
        // 3 m up and down around a point 1 m above the centre, and hits every layer including
        // triggers.
        foreach (var c in Physics.OverlapBox(center + Vector3.up, new Vector3(size / 2f + 0.5f, 3f, size / 2f + 0.5f), rot, ~0, QueryTriggerInteraction.Collide))
        {
            var p = c.GetComponentInParent<Pickable>();
            if (p == null) continue;
            if (fiPicked == null || !(bool)fiPicked.GetValue(p)) list.Add(p.gameObject);
        }
        return Closest(list.Distinct());
    }

    private HashSet<string> CollectSet()
    {
        switch (WorkJob)
        {
            case Job.Holz: return WoodItems; case Job.Stein: return StoneItems;
            case Job.Sammeln: return GatherItems; case Job.Jagd: return HuntItems;
            // Other jobs get an empty set, so FindDrop returns null at once.
            default: return new HashSet<string>();
        }
    }

    private GameObject FindWork(Vector3 home)
    {
        switch (Job)
        {
            case Job.Holz: return FindTree(home); case Job.Stein: return FindRock(home);
            case Job.Sammeln: return FindPickable(home); case Job.Jagd: return FindPrey(home);
            default: return null;
        }
    }

    /// <summary>The nearest clearing order this settler may take. A walker leaves it to a closer free walker.</summary>
    private GameObject NextOrder(Vector3 home)
    {
        // Only residents and the Holz, Stein and Sammeln jobs take orders, and only while their
        // own position is simulated.
        if (ClearOrders.Pending.Count == 0 || Job != Job.Walker && Job != Job.Holz && Job != Job.Stein && Job != Job.Sammeln) return null;
        if (!Simulated(transform.position)) return null;
        ClearOrders.Prune();
        // Residents accept orders within 150 m of home and 60 m of themselves. Others use 2.5
        // times the work radius for both, but at least 60 m of reach; with radius 30 that is 75 m
        // each.
        float fromHome = Job == Job.Walker ? 150f : Plugin.WorkRadius.Value * 2.5f;
        float reach = Job == Job.Walker ? WalkerReach : Mathf.Max(WalkerReach, Plugin.WorkRadius.Value * 2.5f);
        GameObject best = null;
        float bestD = float.MaxValue;
        foreach (GameObject g in ClearOrders.Pending)
        {
            if (g == null || Claimed.Contains(g) || PlayerWorker.Queue.Contains(g) || Avoid(g)) continue;
            // Workers only take orders whose job matches their own.
            if (Job != Job.Walker && ClearOrders.JobFor(g) != Job) continue;
            if (Flat(g.transform.position - home) > fromHome) continue;
            float d = Flat(g.transform.position - transform.position);
            if (d > reach || d >= bestD || !Simulated(g.transform.position)) continue;
            bestD = d;
            best = g;
        }
        // A resident leaves the nearest order to a free resident that is much closer.
        if (best != null && Job == Job.Walker && CloserWalker(best, bestD)) return null;
        return best;
    }

    private bool CloserWalker(GameObject t, float myD)
    {
        Vector3 p = t.transform.position;
        foreach (var s in All)
        {
            if (s == null || s == this || s.Job != Job.Walker || s.onOrder || s.carried > 0 || s.Avoid(t)) continue;
            // The other resident must live within 150 m of the target, stand at least 10 m closer
            // and be simulated. Against 40 m, one at 29 m wins and one at 31 m does not.
            if (Flat(p - s.hutPos) > 150f || Flat(p - s.transform.position) >= myD - 10f || !Simulated(s.transform.position)) continue;
            return true;
        }
        return false;
    }

    private bool TakeOrder(Vector3 home)
    {
        // Throttled by searchCd like the idle search.
        if (searchCd > 0f || ClearOrders.Pending.Count == 0) return false;
        searchCd = 1f;
        var t = NextOrder(home);
        if (t == null) return false;
        StartOrder(t);
        return true;
    }

    private void StartOrder(GameObject t)
    {
        onOrder = true;
        // Only residents borrow the order's job; workers already match it.
        if (Job == Job.Walker) clearJob = ClearOrders.JobFor(t);
        noPreyT = 0f;
        Go(S.ToTarget, t);
    }

    /// <summary>A felled ordered tree leaves its stump and logs as new orders.</summary>
    private void TargetGone()
    {
        // Applies only when the vanished target was an ordered tree; its stumps and logs are
        // queued as new orders.
        if (ordered && WorkJob == Job.Holz) ClearOrders.AddLeftovers(clearSpot, Plugin.ClearStumps.Value);
    }

    public static bool Alive(GameObject t)
    {
        // Destroyed objects, dead characters and picked pickables all count as gone.
        if (t == null) return false;
        var ch = t.GetComponent<Character>();
        if (ch != null && ch.IsDead()) return false;
        var p = t.GetComponent<Pickable>();
        if (p != null && fiPicked != null && (bool)fiPicked.GetValue(p)) return false;
        return true;
    }

    private void Go(S s, GameObject t)
    {
        // The old target is released before the new one is claimed, so a settler holds at most
        // one.
        Release();
        state = s;
        target = t;
        ordered = ClearOrders.Contains(t);
        if (t != null)
        {
            Claimed.Add(t);
            if (ordered) clearSpot = t.transform.position;
            // Targeting a tree or log opens the 120-second window for collecting around it.
            if (t.GetComponent<TreeBase>() != null || t.GetComponent<TreeLog>() != null)
            {
                fellSpot = t.transform.position;
                fellUntil = Time.time + 120f;
            }
        }
        timer = 0f;
        progBest = float.MaxValue;
        progT = 0f;
        targetExt = 0f;
        // Extent is measured only while on an order, for the at-edge arrival check.
        if (t != null && onOrder)
            foreach (var c in t.GetComponentsInChildren<Collider>())
                if (c != null && !c.isTrigger) targetExt = Mathf.Max(targetExt, Mathf.Max(c.bounds.extents.x, c.bounds.extents.z));
    }

    private void Release()
    {
        if (target != null) Claimed.Remove(target);
        target = null;
    }

    private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

    private Collider[] Near(Vector3 center, int mask, bool triggers = false, float radius = 0f)
    {
        // A radius of 0 means the configured work radius.
        return Physics.OverlapSphere(center, radius > 0f ? radius : Plugin.WorkRadius.Value, mask,
            triggers ? QueryTriggerInteraction.Collide : QueryTriggerInteraction.Ignore);
    }

    private GameObject Closest(IEnumerable<GameObject> gos)
    {
        GameObject best = null;
        float bestD = float.MaxValue;
        foreach (var g in gos)
        {
            if (g == null || Claimed.Contains(g) || Avoid(g)) continue;
            // Uses squared 3D distance, so height counts here, unlike Flat.
            float d = (g.transform.position - transform.position).sqrMagnitude;
            if (d < bestD) { bestD = d; best = g; }
        }
        return best;
    }

    private GameObject Find<T>(Vector3 center, float radius = 0f) where T : Component
    {
        return Closest(Near(center, NatureMask, false, radius)
            .Select(c => c.GetComponentInParent<T>()).Where(t => t != null).Select(t => t.gameObject).Distinct());
    }

    /// <summary>Prefers trees at least 11 m from home, as long as there are three of them.</summary>
    private GameObject FindTree(Vector3 home)
    {
        var all = Near(home, NatureMask)
            .Select(c => c.GetComponentInParent<TreeBase>()).Where(t => t != null).Select(t => t.gameObject).Distinct().ToList();
        // Trees at least 11 m from home are preferred when there are at least three; otherwise any
        // tree will do.
        var far = all.Where(g => Flat(g.transform.position - home) >= 11f).ToList();
        return Closest(far.Count >= 3 ? far : all);
    }

    private static bool IsOre(GameObject g)
    {
        // A rock counts as ore by substring match on the lowercased prefab name; ore rocks are
        // skipped.
        string n = Util.PrefabName(g).ToLowerInvariant();
        bool ore = n.Contains("copper") || n.Contains("tin") || n.Contains("silver") || n.Contains("iron") || n.Contains("obsidian")
            || n.Contains("meteor") || n.Contains("blackmetal") || n.Contains("flametal") || n.Contains("vein");
        if (ore) Features.Use("fix.quarry_ore");
        return ore;
    }

    private GameObject FindRock(Vector3 center)
    {
        var list = new List<GameObject>();
        foreach (var c in Near(center, NatureMask))
        {
            // Only the first matching rock component on a collider is used. A plain Destructible
            // qualifies only when its name contains "rock".
            var m5 = c.GetComponentInParent<MineRock5>();
            if (m5 != null) { if (!IsOre(m5.gameObject)) list.Add(m5.gameObject); continue; }
            var m = c.GetComponentInParent<MineRock>();
            if (m != null) { if (!IsOre(m.gameObject)) list.Add(m.gameObject); continue; }
            var d = c.GetComponentInParent<Destructible>();
            if (d != null && d.name.ToLowerInvariant().Contains("rock")) list.Add(d.gameObject);
        }
        return Closest(list.Distinct());
    }

    private GameObject FindPickable(Vector3 center)
    {
        var list = new List<GameObject>();
        foreach (var c in Near(center, PickMask, true))
        {
            var p = c.GetComponentInParent<Pickable>();
            if (p == null) continue;
            if (fiPicked == null || !(bool)fiPicked.GetValue(p)) list.Add(p.gameObject);
        }
        return Closest(list.Distinct());
    }

    private GameObject FindPrey(Vector3 center)
    {
        var list = new List<GameObject>();
        // Scans every character, not colliders. Prey must be alive, untamed, on the Prey list and
        // within 1.8 times the work radius of the centre.
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || c.IsTamed() || !Prey.Contains(c.m_name)) continue;
            if (Flat(c.transform.position - center) > Plugin.WorkRadius.Value * 1.8f) continue;
            list.Add(c.gameObject);
        }
        return Closest(list);
    }

    private GameObject FindDrop(Vector3 center, HashSet<string> items, float radius = 0f)
    {
        // An empty set skips the physics query.
        if (items.Count == 0) return null;
        var list = new List<GameObject>();
        foreach (var c in Near(center, ItemMask, true, radius))
        {
            var d = c.GetComponentInParent<ItemDrop>();
            if (d != null && d.m_itemData != null && items.Contains(Util.PrefabName(d.gameObject))) list.Add(d.gameObject);
        }
        return Closest(list.Distinct());
    }

    private void DoWork(GameObject t)
    {
        if (Plugin.SwingAnimation.Value && hum != null)
            try { hum.StartAttack(null, false); } catch (Exception e) { Plugin.Quiet(e, "Settler.cs:669"); }
        // Gathering is a single interaction, after which the next search comes in 0.6/Speed
        // seconds.
        if (WorkJob == Job.Sammeln)
        {
            var pick = t.GetComponent<Pickable>();
            if (pick != null)
                try { pick.Interact(hum, false, false); } catch (Exception e) { Plugin.Quiet(e, "Settler.cs:674"); }
            Go(S.Idle, null);
            searchCd = 0.6f / Speed;
            return;
        }
        var hit = new HitData();
        // Tool tier 10 lets the hit damage objects that require a tier.
        hit.m_toolTier = 10;
        hit.m_point = t.transform.position + Vector3.up * 1f;
        hit.m_dir = (t.transform.position - transform.position).normalized;
        if (WorkJob == Job.Stein) PlayerWorker.AimHit(hit, t, transform.position + Vector3.up);
        switch (WorkJob)
        {
            case Job.Holz: hit.m_damage.m_chop = Plugin.ChopDamage.Value; break;
            case Job.Stein: hit.m_damage.m_pickaxe = Plugin.ChopDamage.Value * 1.5f; break;
            case Job.Jagd: hit.m_damage.m_pierce = 30f; break;
        }
        // Ordered spots take either tool, whatever they are.
        if (ordered)
        {
            float dmg = Mathf.Max(hit.m_damage.m_chop, hit.m_damage.m_pickaxe);
            hit.m_damage.m_chop = dmg;
            hit.m_damage.m_pickaxe = dmg;
        }
        // Animals take the hit directly and stay targeted until Alive fails.
        var ch = t.GetComponent<Character>();
        if (ch != null)
        {
            try { ch.Damage(hit); } catch (Exception e) { Plugin.Quiet(e, "Settler.cs:693"); }
            return;
        }
        // The damage receiver may sit on the target or a parent; if neither has one, the settler
        // returns to Idle.
        var dest = t.GetComponent<IDestructible>() ?? t.GetComponentInParent<IDestructible>();
        if (dest == null) { Go(S.Idle, null); return; }
        try { dest.Damage(hit); }
        catch (Exception e) { Plugin.Warn("Arbeit fehlgeschlagen: " + e.Message); Go(S.Idle, null); }
    }

    private void Pick(ItemDrop drop)
    {
        if (drop == null || drop.m_itemData == null) return;
        string name = Util.PrefabName(drop.gameObject);
        // The whole stack is counted.
        int n = drop.m_itemData.m_stack;
        var znv = drop.GetComponent<ZNetView>();
        // Ownership is claimed before the networked removal. An object without a valid view is
        // destroyed locally.
        if (znv != null && znv.IsValid())
        {
            znv.ClaimOwnership();
            ZNetScene.instance.Destroy(drop.gameObject);
        }
        else UnityEngine.Object.Destroy(drop.gameObject);
        carry.TryGetValue(name, out int have);
        carry[name] = have + n;
        carried += n;
    }

    /// <summary>Hands the load to the warehouse. Whatever does not fit stays carried.</summary>
    private void Deliver(AnnoBuilding store)
    {
        var left = new Dictionary<string, int>();
        if (Job == Job.Stein && Tech.Has("silverprospecting"))
        {
            carry.TryGetValue("Stone", out int stone);
            // One SilverOre per 25 Stone, plus a chance for the remainder. 60 stone gives 2 ore
            // and a 40 % chance of a third; the stone itself is still delivered.
            int silver = stone / 25 + (UnityEngine.Random.value < stone % 25 / 25f ? 1 : 0);
            if (silver > 0)
            {
                carry.TryGetValue("SilverOre", out int had);
                carry["SilverOre"] = had + silver;
            }
        }
        var goods = carry.ToList();
        carry.Clear();
        carried = 0;
        foreach (var kv in goods)
        {
            // Economy.Add returns the amount that did not fit, which is put back into the load.
            int rest = Economy.Add(kv.Key, kv.Value, store.transform.position);
            if (rest > 0) left[kv.Key] = rest;
        }
        foreach (var kv in left)
        {
            carry[kv.Key] = kv.Value;
            carried += kv.Value;
        }
        if (carried > 0) AnnoMode.Toast("Warehouse full!");
    }

    /// <summary>Claims a spot of ground to level and works it. True while busy with it.</summary>
    private bool TickLevel(float dt)
    {
        if (levelSpot == null)
        {
            levelCd -= dt;
            // A new claim needs no active order, an expired cooldown and pending leveling work;
            // retries come every 2 seconds.
            if (onOrder || levelCd > 0f || !Leveling.HasWork(false)) return false;
            levelCd = 2f;
            levelSpot = Leveling.Claim(transform.position, hutPos, Leveling.ResidentRange, false);
            if (levelSpot == null) return false;
            levelT = 0f;
            timer = 0f;
            walking = false;
            // A zero tool cooldown equips the pickaxe on the next Tick.
            toolCd = 0f;
        }
        // A spot that is no longer valid is dropped without being released.
        if (!Leveling.Valid(levelSpot)) { levelSpot = null; return false; }
        Vector3 p = levelSpot.Pos;
        // The settler walks only until work has started. After 40 seconds it gives the spot back
        // and waits 5 seconds.
        if (levelT <= 0f && Flat(p - transform.position) > 1.4f)
        {
            if (!MoveTo(dt, p, 1.2f) && timer > 40f)
            {
                Leveling.Release(levelSpot);
                levelSpot = null;
                levelCd = 5f;
                return false;
            }
            // It keeps walking unless within 1.4 m, or within 3 m after 10 seconds.
            if (Flat(p - transform.position) > 1.4f && !(timer > 10f && Flat(p - transform.position) < 3f)) return true;
        }
        Stop();
        LookAt(p);
        if (hitCd <= 0f)
        {
            hitCd = 1.4f;
            if (Plugin.SwingAnimation.Value) Leveling.Swing(gameObject, "swing_pickaxe");
        }
        // Progress is scaled by ResidentWork, clamped to 0.1..2, and the spot finishes at
        // Leveling.SpotSeconds.
        levelT += dt * Mathf.Clamp(Plugin.ResidentWork.Value, 0.1f, 2f);
        if (levelT >= Leveling.SpotSeconds)
        {
            Leveling.Finish(levelSpot);
            levelSpot = null;
            levelT = 0f;
        }
        return true;
    }

    private string DebugAI()
    {
        try
        {
            // Reads private path fields of BaseAI for the stroll log; any failure returns the
            // exception message.
            var tr = Traverse.Create(ai);
            var path = tr.Field("m_path").GetValue() as List<Vector3>;
            return "res=" + tr.Field("m_lastFindPathResult").GetValue()
                + " lastT=" + ((float)tr.Field("m_lastFindPathTime").GetValue()).ToString("F2")
                + " now=" + Time.time.ToString("F2") + " n=" + (path != null ? path.Count : -1);
        }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>Walks toward p through the game's AI. A settler that makes no headway is pushed straight at
    /// the goal, and teleported a few metres on if that does not help either.</summary>
    private bool MoveTo(float dt, Vector3 p, float dist, bool run = false)
    {
        float d = Flat(p - transform.position);
        // A gap of more than half a second between calls means older stuck data is stale, so it is
        // reset.
        if (Time.time - lastMoveCall > 0.5f) { stuckT = 0f; lastPos = transform.position; }
        lastMoveCall = Time.time;
        bool active = true;
        try { active = ZNetScene.instance == null || !ZNetScene.instance.OutsideActiveArea(transform.position); }
        catch (Exception e) { Plugin.Quiet(e, "Settler.cs:755"); }
        // Stuck time builds only while far from the goal and in the active area. Moving 0.25 m
        // resets it.
        if (d > dist && active)
        {
            if (Flat(transform.position - lastPos) > 0.25f) { lastPos = transform.position; stuckT = 0f; }
            else stuckT += dt;
        }
        else stuckT = 0f;

        if (stuckT > 2.5f && ai != null)
        {
            Vector3 dir = p - transform.position;
            dir.y = 0f;
            // After 9 seconds stuck, the settler jumps onto the goal if it is within 6 m,
            // otherwise 3 m toward it, and logs the jump. Between 2.5 and 9 seconds it is pushed
            // straight at the goal.
            if (stuckT > 9f)
            {
                Teleports++;
                StuckLog.Add(DateTime.Now.ToString("HH:mm:ss") + " " + JobName(Job) + " " + state + " at " + transform.position.ToString("F0")
                    + " -> " + p.ToString("F0") + " d=" + d.ToString("F1"));
                // The log keeps the last 30 entries.
                if (StuckLog.Count > 30) StuckLog.RemoveAt(0);
                Vector3 to = d < 6f ? p : transform.position + dir.normalized * 3f;
                to.y = Util.Ground(to) + 0.1f;
                var rb = GetComponent<Rigidbody>();
                // The rigidbody is moved as well and stopped, so physics does not pull the body
                // back.
                if (rb != null) { rb.position = to; rb.linearVelocity = Vector3.zero; }
                transform.position = to;
                stuckT = 0f;
                lastPos = to;
                return Flat(p - to) <= dist;
            }
            if (miTowards != null)
            {
                try { miTowards.Invoke(ai, new object[] { dir.normalized, run }); return false; }
                catch (Exception e) { Plugin.Quiet(e, "Settler.cs:780"); }
            }
        }

        if (ai != null && miMoveTo != null)
        {
            try
            {
                object res = miMoveTo.Invoke(ai, new object[] { dt, p, dist, run });
                if (res is bool done)
                {
                    // The AI reports done while still far away when it found no path.
                    if (done && d > dist + 1f && d >= 6f && Job != Job.Station)
                    {
                        PathFails++;
                        noPathT += dt;
                        // noPathT is reset only when the AI result looks normal.
                        if (noPathT < 1.5f) return false;
                        Vector3 dir = p - transform.position;
                        dir.y = 0f;
                        if (miTowards != null)
                        {
                            try { miTowards.Invoke(ai, new object[] { dir.normalized, run }); return false; }
                            catch (Exception e) { Plugin.Quiet(e, "Settler.cs:799"); }
                        }
                    }
                    else noPathT = 0f;
                    return done;
                }
            }
            catch (Exception e) { Plugin.Quiet(e, "Settler.cs:805"); }
        }
        // If reflection is missing or fails, arrival is judged by flat distance alone.
        return Flat(p - transform.position) <= dist;
    }

    private void Stop()
    {
        if (ai != null && miStop != null)
            try { miStop.Invoke(ai, null); } catch (Exception e) { Plugin.Quiet(e, "Settler.cs:812"); }
    }

    private void LookAt(Vector3 p)
    {
        if (ai != null && miLookAt != null)
            try { miLookAt.Invoke(ai, new object[] { p }); } catch (Exception e) { Plugin.Quiet(e, "Settler.cs:817"); }
    }
}
