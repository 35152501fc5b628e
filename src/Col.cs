/*
 * Tracks which colony the local machine plays for and marks networked objects with it. The id is 0
 * on the host or in single player and the player's profile id on a client. Ensure computes and
 * caches the host flag and the id the first time Me or Host is read, and Reset clears that cache.
 * The Of, Mine, Stamp and Foreign overloads all read or write one hashed ZDO key. ClaimLegacy
 * stamps unmarked colony objects near a point, strips their building and unit components, and a
 * coroutine re-adds them a frame later. ForeignUnit drives units of other colonies, and OwnKeeper
 * keeps ownership of this colony's units in multiplayer.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Mehrspieler-Kolonie. Im Einzelspieler und für den Gastgeber ist alles Null (= bisheriges
    /// Verhalten), für jeden Mitspieler die mitgelieferte Spieler-ID.</summary>
    public static class Col
    {
        public const string Key = "anno_col";
        /// <summary>
        /// Every stamp read and write goes through this stable hash of Key, so it must stay equal
        /// on all machines.
        /// </summary>
        public static readonly int H = Key.GetStableHashCode();
        /// <summary>
        /// Clears the cache, so the next Me or Host read queries ZNet and the player profile again.
        /// </summary>
        public static void Reset() { ready = false; }

        static bool ready;
        static long me;
        static bool host;
        static System.Reflection.FieldInfo fObjects;
        /// <summary>
        /// Without a ZNet instance it reports host with id 0 but leaves ready false, so it retries
        /// on every call. A client whose profile id is still 0 also stays unready and reads as
        /// colony 0 until the id appears.
        /// </summary>
        static void Ensure()
        {
            if (ready) return;
            if (ZNet.instance == null) { host = true; me = 0; return; }
            host = ZNet.instance.IsServer();
            me = host ? 0 : PlayerId();
            if (!host && me == 0) return; // Profil noch nicht gesetzt
            ready = true;
            Plugin.Log("[MP] " + (host ? "Gastgeber/Einzelspieler - Kolonie 0" : "Mitspieler - eigene Kolonie " + me));
        }
        /// <summary>
        /// Returns 0 when there is no game or profile, or when the lookup throws; Ensure treats 0
        /// as not known yet.
        /// </summary>
        public static long PlayerId()
        {
            try { var pr = Game.instance != null ? Game.instance.GetPlayerProfile() : null; return pr != null ? pr.GetPlayerID() : 0; }
            catch (Exception e) { Plugin.Quiet(e, "Col.cs:40"); return 0; }
        }
        public static long Me { get { Ensure(); return me; } }
        public static bool Host { get { Ensure(); return host; } }
        /// <summary>
        /// Every client counts as multiplayer, a server only while it has at least one peer, and no
        /// ZNet means single player.
        /// </summary>
        public static bool Multi
        {
            get
            {
                if (ZNet.instance == null) return false;
                if (!ZNet.instance.IsServer()) return true;
                try { return ZNet.instance.GetPeers().Count > 0; } catch (Exception e) { Plugin.Quiet(e, "Col.cs:54"); return false; }
            }
        }

        // ---------- Stempel ----------
        public static long Of(ZDO z) { return z == null ? 0 : z.GetLong(H, 0); }
        /// <summary>
        /// Null or invalid views read as 0. That is also the host's colony, so unstamped objects
        /// always count as the host's.
        /// </summary>
        public static long Of(ZNetView nv) { return nv != null && nv.IsValid() ? Of(nv.GetZDO()) : 0; }
        public static long Of(GameObject go) { return go == null ? 0 : Of(go.GetComponent<ZNetView>()); }
        /// <summary>
        /// On the host Me is 0, so every unstamped object counts as mine.
        /// </summary>
        public static bool Mine(ZDO z) { return z != null && Of(z) == Me; }
        public static bool Mine(ZNetView nv) { return nv != null && nv.IsValid() && Mine(nv.GetZDO()); }
        public static bool Mine(GameObject go) { return go != null && Mine(go.GetComponent<ZNetView>()); }
        /// <summary>
        /// Writes only for a nonzero Me, so the host leaves objects unstamped and they still read
        /// as 0.
        /// </summary>
        public static void Stamp(ZDO z) { if (z != null && Me != 0) z.Set(H, Me); }
        public static void Stamp(ZNetView nv) { if (nv != null && nv.IsValid()) Stamp(nv.GetZDO()); }
        public static void Stamp(GameObject go) { if (go != null) Stamp(go.GetComponent<ZNetView>()); }

        /// <summary>
        /// Marker keys that identify colony objects for IsColonyObject.
        /// </summary>
        static readonly int HGroup = "anno_grp".GetStableHashCode(), HRoad = "anno_road".GetStableHashCode(), HField = "anno_field".GetStableHashCode();
        static readonly int HBuilding = "anno_bld".GetStableHashCode(), HSettler = "anno_settler".GetStableHashCode(), HSoldier = "anno_soldier".GetStableHashCode();
        static readonly int HScout = "anno_scout".GetStableHashCode();
        static readonly int HSite = "anno_site".GetStableHashCode(), HHero = "anno_hero".GetStableHashCode();
        /// <summary>
        /// Anything carrying the site marker is excluded first. A building counts only with a
        /// positive value, while group and hero count with any nonzero value.
        /// </summary>
        public static bool IsColonyObject(ZDO z)
        {
            if (z == null || z.GetInt(HSite, 0) != 0) return false;
            return z.GetInt(HGroup, 0) != 0 || z.GetBool(HRoad, false) || z.GetBool(HField, false)
                || z.GetInt(HBuilding, 0) > 0 || z.GetBool(HSettler, false) || z.GetBool(HSoldier, false)
                || z.GetBool(HScout, false) || z.GetInt(HHero, 0) != 0;
        }
        /// <summary>
        /// Only colony objects can be foreign, so unmarked world pieces never count, whatever their
        /// stamp.
        /// </summary>
        public static bool Foreign(ZDO z) { return z != null && IsColonyObject(z) && !Mine(z); }
        public static bool Foreign(ZNetView nv) { return nv != null && nv.IsValid() && Foreign(nv.GetZDO()); }
        public static bool Foreign(GameObject go) { return go != null && Foreign(go.GetComponent<ZNetView>()); }

        /// <summary>Ist der Gastgeber online? Auf dem Gastgeber selbst immer wahr.</summary>
        public static bool HostOnline
        {
            // The host is always online for itself. A client scans the peer table for an entry
            // flagged both IsHost and Online.
            get
            {
                if (Host) return true;
                foreach (var kv in Peers.All)
                    if (kv.Value.IsHost && kv.Value.Online) return true;
                return false;
            }
        }

        /// <summary>Übernimmt ungestempelte Dorfobjekte im Umkreis für den eigenen Mitspieler und hängt
        /// Gebäude und Figuren danach neu an.</summary>
        public static int ClaimLegacy(Vector3 center, float radius)
        {
            // Only a client with a known id claims anything; the host and an unready client get 0.
            if (Host || Me == 0 || ZDOMan.instance == null) return 0;
            // Reads ZDOMan's private object table by reflection and caches the field after the
            // first lookup.
            if (fObjects == null) fObjects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            var objs = fObjects.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            if (objs == null) return 0;
            int claimed = 0;
            // Works on a copy of the values, so the table can change while the loop runs.
            foreach (var z in new List<ZDO>(objs.Values))
            {
                // Objects already stamped by anyone, this client included, are left alone.
                if (z == null || !z.IsValid() || !IsColonyObject(z) || Of(z) != 0) continue;
                var p = z.GetPosition();
                // Distance is horizontal only. With center (0,0,0) an object at (30,100,40) lies
                // 50 away, so it is inside a radius of 60 despite its height.
                if (new Vector2(p.x - center.x, p.z - center.z).magnitude > radius) continue;
                // Takes ownership for this session before writing the stamp.
                z.SetOwner(ZDOMan.GetSessionID());
                z.Set(H, Me);
                claimed++;
            }
            // The import and ledger rescan run after stamping, so they see the new owner.
            AnnoWorld.ImportLegacy();
            Ledger.Rescan();
            var detached = new List<GameObject>();
            // Buildings that now read as mine lose their AnnoBuilding component, and their
            // GameObjects are kept for reattaching.
            foreach (var b in new List<AnnoBuilding>(AnnoBuilding.Others))
                if (b != null && b.Valid && Mine(b.NV)) { detached.Add(b.gameObject); UnityEngine.Object.Destroy(b); }
            var units = new List<GameObject>();
            // Units that are now mine lose their ForeignUnit component the same way.
            foreach (var u in UnityEngine.Object.FindObjectsByType<ForeignUnit>(FindObjectsSortMode.None))
                if (u != null && Mine(u.GetComponent<ZNetView>())) { units.Add(u.gameObject); UnityEngine.Object.Destroy(u); }
            // Without an AnnoMode instance the coroutine never runs, and the stripped objects stay
            // without components.
            if (AnnoMode.Instance != null) AnnoMode.Instance.StartCoroutine(Reattach(detached, units));
            Plugin.Log("[MP] Siedlung uebernommen: " + claimed + " Objekte");
            return claimed;
        }
        static System.Collections.IEnumerator Reattach(List<GameObject> builds, List<GameObject> units)
        {
            // Unity destroys components only at the end of the frame, so waiting one frame keeps
            // the old and new components from coexisting.
            yield return null;
            foreach (var go in builds) if (go != null) AnnoBuilding.TryAttach(go);
            foreach (var go in units)
            {
                if (go == null) continue;
                var nv = go.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                var z = nv.GetZDO();
                // Every valid unit gets an OwnKeeper. It then gets one role by the first matching
                // flag, in the order settler, soldier, scout, and a unit with none keeps only the
                // OwnKeeper.
                if (go.GetComponent<OwnKeeper>() == null) go.AddComponent<OwnKeeper>();
                if (z.GetBool("anno_settler", false)) { if (go.GetComponent<Settler>() == null) go.AddComponent<Settler>(); }
                else if (z.GetBool("anno_soldier", false)) { if (go.GetComponent<Soldier>() == null) go.AddComponent<Soldier>(); }
                else if (z.GetBool("anno_scout", false)) { if (go.GetComponent<Scout>() == null) go.AddComponent<Scout>(); }
            }
        }

        /// <summary>Wessen Dorf ist dieser Spieler? Andere Spieler werden über ihre Spieler-ID zugeordnet.</summary>
        public static long OfPlayer(Player p)
        {
            // -1 marks no player, so it cannot be mistaken for the host's colony 0.
            if (p == null) return -1;
            if (p == Player.m_localPlayer) return Me;
            return Peers.ColonyOfPlayer(p.GetPlayerID());
        }
    }

    /// <summary>Figuren anderer Dörfer.</summary>
    public class ForeignUnit : MonoBehaviour
    {
        /// <summary>
        /// Colony and Civilian are filled in Awake from the ZDO and keep their defaults if the view
        /// is invalid at that time.
        /// </summary>
        public long Colony;
        public bool Civilian;
        ZNetView nv;
        Character settler;
        WearNTear siegeT; float scanT, hitT;
        float nameT;

        /// <summary>
        /// Static registries maintained by OnEnable and OnDisable. Settlers holds the Character of
        /// foreign settlers, and All holds every enabled instance.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<Character> Settlers = new System.Collections.Generic.HashSet<Character>();
        public static readonly List<ForeignUnit> All = new List<ForeignUnit>();
        /// <summary>
        /// Awake runs before the first OnEnable, so settler is already set when it is registered.
        /// </summary>
        void OnEnable()
        {
            if (settler != null) Settlers.Add(settler);
            if (!All.Contains(this)) All.Add(this);
        }
        void OnDisable()
        {
            if (settler != null) Settlers.Remove(settler);
            All.Remove(this);
        }
        /// <summary>Hütten-Gebot; 0 ohne.</summary>
        public int HutBid { get { return nv != null && nv.IsValid() ? nv.GetZDO().GetInt("anno_hbid", 0) : 0; } }
        public bool IsArcher { get { return nv != null && nv.IsValid() && nv.GetZDO().GetBool("anno_archer", false); } }

        /// <summary>Kämpfer, den dieser Rechner besitzt und dessen Kolonie uns angreifen darf.</summary>
        public bool Proxy { get { return !Civilian && nv != null && nv.IsValid() && nv.IsOwner() && Diplo.MayHurt(Colony, Col.Me); } }
        /// <summary>
        /// Returns true when it moved or attacked this frame and false when the unit is idle at its
        /// order point. It also returns false without a Humanoid or when dead.
        /// </summary>
        public bool ProxyIdle(BaseAI ai, float dt)
        {
            var h = GetComponent<Humanoid>();
            if (h == null || h.IsDead()) return false;
            var me = transform.position;
            var zdo = nv.GetZDO();
            // Without a stored order, the order point is the current position, so the unit does
            // not move.
            var ord = zdo.GetBool("anno_hasord", false) ? zdo.GetVec3("anno_ord", me) : me;
            scanT -= dt;
            // While anno_warret is set, no target is kept or searched, and the unit only heads for
            // its order point.
            if (zdo.GetBool("anno_warret", false)) siegeT = null;
            else if (scanT <= 0 || (siegeT != null && !siegeT.gameObject.activeInHierarchy))
            {
                // Rescans every 2 s or when the target goes inactive. It first searches 16 m
                // around the unit, then 30 m around the order point if the unit is within 20 m of
                // it.
                scanT = 2f; siegeT = Diplo.EnemyPiece(me, me, 16f, Colony);
                if (siegeT == null && Flat(ord - me) < 20f) siegeT = Diplo.EnemyPiece(ord, me, 30f, Colony);
            }
            if (siegeT != null)
            {
                var tp = siegeT.transform.position;
                float d = Flat(tp - me);
                // Past 2.8 m it walks to within 2 m of the target, and the last argument turns
                // true past 6 m.
                if (d > 2.8f) { Soldier.MoveAI(ai, dt, tp, 2f, d > 6f); return true; }
                var dir = tp - me; dir.y = 0;
                if (dir.sqrMagnitude > .01f) transform.rotation = Quaternion.LookRotation(dir);
                hitT -= dt;
                if (hitT <= 0f)
                {
                    // Strikes every 1.5 s. A failing swing animation is swallowed, and
                    // Diplo.HitPiece still runs.
                    hitT = 1.5f;
                    try { h.StartAttack(null, false); } catch (Exception ex) { Plugin.Quiet(ex, "Proxy.Swing"); }
                    Diplo.HitPiece(siegeT, h);
                }
                return true;
            }
            float dist = Flat(ord - me);
            // Without a target it walks back once more than 2 m from the order point, stopping
            // within 1.5 m.
            if (dist > 2f) { Soldier.MoveAI(ai, dt, ord, 1.5f, dist > 6f); return true; }
            return false;
        }
        /// <summary>
        /// Horizontal length; height is ignored.
        /// </summary>
        static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }

        void Awake()
        {
            nv = GetComponent<ZNetView>();
            var h = GetComponent<Humanoid>();
            if (nv == null || !nv.IsValid()) return;
            var z = nv.GetZDO();
            Colony = Col.Of(z);
            // Settlers and scouts are civilians, so they never act as proxies.
            Civilian = z.GetBool("anno_settler", false) || z.GetBool("anno_scout", false);
            if (z.GetBool("anno_settler", false)) settler = GetComponent<Character>();
            // The archer flag wins over the soldier flag, and otherwise the stored job is used,
            // Walker by default.
            var job = z.GetBool("anno_archer", false) ? Job.Archer : z.GetBool("anno_soldier", false) ? Job.Soldier : (Job)z.GetInt("anno_job", (int)Job.Walker);
            if (h != null)
            {
                // Tier is clamped to 1 to 3. TrimEnd then strips every trailing 's', so a plural
                // tier name becomes singular.
                var tier = Mathf.Clamp(z.GetInt("anno_tier", 1), 1, 3);
                h.m_name = Defs.TierNames[tier].TrimEnd('s') + " of " + Peers.NameOf(Colony);
                try { Vikings.Outfit(h, nv, job); } catch (Exception e) { Plugin.Quiet(e, "Col.cs:176"); }
            }
        }

        /// <summary>
        /// Every 5 s, a name still ending in the placeholder text gets the real colony name once
        /// Peers.Of returns an entry for that colony.
        /// </summary>
        void Update()
        {
            nameT -= Time.deltaTime;
            if (nameT > 0) return;
            nameT = 5f;
            var h = GetComponent<Humanoid>();
            if (h == null || h.m_name == null || !h.m_name.EndsWith("another player's town") || Peers.Of(Colony) == null) return;
            h.m_name = h.m_name.Replace("another player's town", Peers.NameOf(Colony));
        }
    }

    /// <summary>Holt den Besitz an eigenen Figuren auf diesen Rechner zurück, solange andere Spieler da sind.</summary>
    public class OwnKeeper : MonoBehaviour
    {
        ZNetView nv; float t;
        /// <summary>
        /// A random first delay of 0.5 to 2 s spreads the polls of many units across frames.
        /// </summary>
        void Awake() { nv = GetComponent<ZNetView>(); t = UnityEngine.Random.Range(0.5f, 2f); }
        void Update()
        {
            t -= Time.deltaTime;
            if (t > 0) return;
            t = 2f; // Besitz-Poll kostet nichts, zwei Sekunden reichen
            if (nv == null || !nv.IsValid() || nv.IsOwner()) return;
            if (!Col.Multi) return; // ohne anderen Spieler ist der Bauherr immer nahe
            // Disabling is permanent for a unit of another colony; it never polls again.
            if (!Col.Mine(nv.GetZDO())) { enabled = false; return; } // fremde Dörfer gehören ihrem Bauherrn, auch auf diesem Rechner
            nv.ClaimOwnership();
        }
    }
}
