/*
 * Broadcasts this colony's state to other players over routed RPC and keeps a table of the
 * colonies heard from. It also merges the building pieces of each colony into static batches to
 * cut draw calls. Peers.Tick drives the networking. It registers handlers once per RPC instance,
 * offers to take over an ownerless nearby settlement, ticks diplomacy and town sync, and sends a
 * hello every 5 seconds in multiplayer. OnHello parses incoming hellos by protocol version into
 * Info entries keyed by colony. Perf.Tick runs Bake every 20 seconds, which groups WearNTear
 * pieces by colony tag before combining them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Jede Kolonie meldet sich im Mehrspieler regelmäßig mit einem kleinen
    // Hello bei den anderen: Name, Besitzer, Lage, Größe und Einwohner.
    public static class Peers
    {
        /// <summary>
        /// The same name is used to register the handler and to send, so every peer must use this
        /// exact string.
        /// </summary>
        public const string RpcHello = "AnnoColony";

        /// <summary>
        /// Snapshot of one received hello. A newer hello replaces the whole entry rather than
        /// updating fields.
        /// </summary>
        public class Info
        {
            public long Colony, Player;
            public string Name = "", Owner = "";
            public float X, Z, Radius;
            public int Buildings, Pop;
            public float Seen;
            public long Peer;            // NetID des Peers
            public bool IsHost;
            public Vector3 Home => new Vector3(X, 0, Z);
            // Feindschaften spiegeln - sonst sieht jede Seite nur ihre eigenen
            public Dictionary<long, Diplo.Rel> Stances = new Dictionary<long, Diplo.Rel>();
            public Dictionary<long, int> Members = new Dictionary<long, int>();     // Spieler → Rang
            public Dictionary<long, string> MemberNames = new Dictionary<long, string>();
            public bool Pvp;
            public Territory.Shape Land;     // the land this colony has sent, null = none yet
            /// <summary>
            /// Seen is the receive time. Hellos come every 5 seconds, so about four missed ones
            /// mark a colony offline. Example: Seen 100, now 119.9 is online; now 120 is offline.
            /// </summary>
            public bool Online => Time.time - Seen < 20f;
        }
        /// <summary>
        /// Keyed by colony id. This colony's own hello is never stored here.
        /// </summary>
        public static readonly Dictionary<long, Info> All = new Dictionary<long, Info>();

        /// <summary>
        /// The RPC instance the handlers were last registered on. When the game creates a new
        /// instance, Register sees the difference and registers again.
        /// </summary>
        static ZRoutedRpc registeredOn;
        static float sendT;

        // Beim Laden einer Welt frisch anfangen - sonst stehen im Kopf noch
        // Siedlungen aus der letzten Welt.
        public static void Reset()
        {
            // Setting sendT to 2 delays the first hello to about 2 seconds after the next tick.
            All.Clear(); registeredOn = null; sendT = 2f;
            Diplo.Reset();
            Town.Reset();
        }

        static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            // Registering only when the instance changes means each handler is added once per RPC
            // instance.
            if (rpc == null || rpc == registeredOn) return;
            registeredOn = rpc;
            try
            {
                rpc.Register<ZPackage>(RpcHello, OnHello);
                rpc.Register<ZPackage>("AnnoDiplo", Diplo.OnRpc);
                rpc.Register<ZPackage>("AnnoTown", Town.OnRpc);
                Net.Register(rpc);
                Ships.Register(rpc);
                Heroes.Register(rpc);
                Plugin.Log("[MP] Netzwerk-Nachrichten angemeldet");
            }
            catch (Exception e) { Plugin.Warn("[MP] Anmelden: " + e.Message); }
        }

        // Altweltkolonie ohne Besitzer? Anbieten.
        static float claimT = 20f;
        static void OfferClaim(float dt)
        {
            // Timing: the first check runs 20 seconds after load, then every 10 seconds while
            // nothing is found. After an offer, the next check waits 60 seconds.
            claimT -= dt;
            if (claimT > 0) return;
            claimT = 10f;                            // bis dahin oft genug suchen
            // The offer is made only when no host is present or online, this player has no own
            // buildings and the mode is active.
            if (Col.Host || Col.HostOnline || Ledger.Buildings.Count > 0 || !AnnoMode.Active) return;
            var free = AnnoBuilding.Others.FirstOrDefault(b =>
                b != null && b.Valid && b.Colony == 0 &&
                (b.transform.position - AnnoMode.Focus).magnitude < 120f);
            if (free == null) return;
            claimT = 60f;
            Plugin.Log("[MP] herrenlose Siedlung in der Naehe - Uebernahme angeboten");
            var pos = free.transform.position;
            AnnoMode.Notify("This settlement has no owner on this server. Take it over?",
                "Take over", () =>
                {
                    // The claim runs only when the player confirms. It covers a 400-unit radius
                    // around the found piece and returns how many pieces changed hands.
                    int n = Col.ClaimLegacy(pos, 400f);
                    AnnoMode.Toast(n > 0
                        ? "The settlement is yours now (" + n + " pieces)"
                        : "Nothing to take over");
                });
        }

        public static void Tick(float dt)
        {
            Register();
            try { OfferClaim(dt); } catch (Exception e) { Plugin.Warn("[MP] Uebernahme: " + e.Message); }
            // Diplo and Town each have their own try, so a failure in one does not stop the other
            // or the hello.
            try { if (Col.Multi) Diplo.Tick(); }
            catch (Exception e) { Plugin.Warn("[MP] Diplo: " + e.Message); }
            try { if (Col.Multi) Town.Tick(); }
            catch (Exception e) { Plugin.Warn("[MP] Town: " + e.Message); }
            // Nothing is sent until handlers are registered and a local player exists.
            if (registeredOn == null || Player.m_localPlayer == null) return;
            sendT -= dt;
            if (sendT > 0) return;
            // Solo play still resets the timer to 30 seconds, so it only rechecks occasionally
            // whether multiplayer started.
            sendT = Col.Multi ? 5f : 30f;
            if (!Col.Multi) return; // allein gibt es keinen Grund zu reden
            try { SendHello(); }
            catch (Exception e) { Plugin.Warn("[MP] Hello: " + e.Message); }
        }

        // Wie weit die eigene Siedlung trägt = größter Abstand vom Schwerpunkt
        static void SendHello()
        {
            // Radius is the largest horizontal distance of any own building from home. Example:
            // home (0,0) with buildings at (3,4) and (6,8) gives 10. With no buildings it stays 0.
            var home = AnnoWorld.Home;
            float rad = 0;
            foreach (var e in Ledger.Buildings)
                rad = Mathf.Max(rad, new Vector2(e.Pos.x - home.x, e.Pos.z - home.z).magnitude);
            var p = new ZPackage();
            // The write order must match OnHello. Fields after Pop are read only when the version
            // is high enough.
            p.Write(4);                           // Protokollversion
            p.Write(Col.Me);
            p.Write(Col.PlayerId());
            p.Write(ColonyName());
            p.Write(Player.m_localPlayer.GetPlayerName());
            p.Write(home.x); p.Write(home.z);
            p.Write(rad);
            p.Write(Ledger.Buildings.Count);
            int pop = 0;
            // Population is summed over tiers 1 to 3.
            for (int pr = 1; pr <= 3; pr++) pop += Economy.Population(pr);
            p.Write(pop);
            p.Write(Col.Host);
            // Stände mitsenden, sonst sieht jede Seite nur ihre eigenen
            Diplo.WriteHello(p);
            Town.WriteHello(p);
            // Target 0 sends the hello to everyone, so the sender's own copy is filtered out in
            // OnHello.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcHello, p);
        }

        public static string ColonyName()
        {
            var n = AnnoWorld.Data?.ColonyName;
            if (!string.IsNullOrEmpty(n)) return n;
            var me = Player.m_localPlayer;
            // Without a stored name or a player, the fallback name is "Viking's Town".
            return (me != null ? me.GetPlayerName() : "Viking") + "'s Town";
        }

        static void OnHello(long sender, ZPackage p)
        {
            try
            {
                // Version 1 carries only the base fields. Version 2 adds the host flag, 3 adds
                // diplomacy data and 4 adds town data.
                int version = p.ReadInt();
                var i = new Info
                {
                    Colony = p.ReadLong(),
                    Player = p.ReadLong(),
                    Name = p.ReadString(),
                    Owner = p.ReadString(),
                    X = p.ReadSingle(), Z = p.ReadSingle(), Radius = p.ReadSingle(),
                    Buildings = p.ReadInt(), Pop = p.ReadInt()
                };
                if (version >= 2) i.IsHost = p.ReadBool();
                if (version >= 3) Diplo.ReadHello(i, p);
                if (version >= 4) Town.ReadHello(i, p);
                i.Seen = Time.time; i.Peer = sender;
                // The package is read fully before this check. The hello from this session is then
                // dropped without being stored.
                if (sender == ZDOMan.GetSessionID()) return;   // eigenes Hallo zurück
                // The connection is logged only on first contact or when the previous entry had
                // gone offline, so steady hellos stay quiet.
                bool fresh = !All.TryGetValue(i.Colony, out var old) || !old.Online;
                All[i.Colony] = i;
                // Diplomacy reacts after the table already holds the new entry.
                Diplo.AfterHello(i);
                if (fresh) Plugin.Log("[MP] Siedlung " + i.Name + " (" + i.Owner + ", Kolonie " + i.Colony +
                    ") bei " + Mathf.RoundToInt(i.X) + "," + Mathf.RoundToInt(i.Z) +
                    ", " + i.Buildings + " Gebaeude");
            }
            catch (Exception e) { Plugin.Warn("[MP] Hello lesen: " + e.Message); }
        }

        public static long ColonyOfPlayer(long playerId)
        {
            foreach (var i in All.Values)
                if (i.Player == playerId) return i.Colony;
            // Returns -1 when no known colony belongs to the player. Colony 0 is the host's, so -1
            // marks "none".
            return -1;
        }

        public static Info Of(long colony)
        {
            All.TryGetValue(colony, out var i);
            return i;
        }

        public static string NameOf(long colony)
        {
            if (colony == Col.Me) return ColonyName();
            var i = Of(colony);
            // Unknown colonies get a generic name. Colony 0 is named as the host's town.
            return i != null ? i.Name : (colony == 0 ? "the host's town" : "another player's town");
        }
    }

    // ═══════════════════════════ Performance ════════════════════════════
    // Valheim rendert jedes Holzteil als eigenen Draw-Call. Eine große
    // Siedlung hat schnell ein paar tausend - das drückt die FPS, obwohl
    // kaum Geometrie dahintersteht. Unity kann Meshes mit gleichem Material
    // zu einem Batch vereinen. Dafür dürfen die Meshes nicht zur Laufzeit
    // geändert werden, sonst zerfällt der Batch wieder.
    public static class Perf
    {
        /// <summary>
        /// Baked and Skipped count readable and non-readable meshes handed to batching, whether or
        /// not Combine succeeds.
        /// </summary>
        public static bool BakeOn = true;
        public static int Baked, Skipped;

        /// <summary>
        /// Reads a private static list of WearNTear via reflection. If the field is not found, fAll
        /// is null and Bake returns 0.
        /// </summary>
        static readonly System.Reflection.FieldInfo fAll =
            AccessTools.Field(typeof(WearNTear), "s_allInstances");
        /// <summary>
        /// ZDO keys holding a colony tag. The building tag is checked first and the group tag is
        /// the fallback.
        /// </summary>
        static readonly int BuildingHash = "anno_bld".GetStableHashCode();
        static readonly int GroupHash = "anno_grp".GetStableHashCode();

        // Erledigte Stücke merken, sonst suchen wir sie alle paar Sekunden
        // quer durch die Welt
        static readonly HashSet<int> done = new HashSet<int>();
        /// <summary>
        /// The first time each piece was seen. The first sighting only records the time, so a piece
        /// is batched on a later pass.
        /// </summary>
        static readonly Dictionary<int, float> firstSeen = new Dictionary<int, float>();

        static float t;

        public static void Reset() { done.Clear(); firstSeen.Clear(); Baked = 0; Skipped = 0; }

        public static void Tick(float dt)
        {
            if (!BakeOn) return;
            t -= dt;
            if (t > 0) return;
            // With minAge 15 and a 20-second interval, a piece first seen in one pass is old
            // enough by the next. Example: seen at 100, next pass at 120, age 20 ≥ 15, so it is
            // baked.
            t = 20f;          // nachziehen für später gebaute
            try { Bake(15f); } catch (Exception e) { Plugin.Warn("Bake: " + e.Message); }
        }

        // Teile einer Siedlung zu einem Batch vereinen. minAge: so lange ein
        // Stück existieren muss, bevor es angefasst wird - sonst fasst Valheim
        // es noch an (Schwebe-Zittern, Tragen, Abreißen ...).
        public static int Bake(float minAge)
        {
            var all = fAll?.GetValue(null) as System.Collections.IEnumerable;
            if (all == null) return 0;
            var byCol = new Dictionary<int, List<GameObject>>();
            float now = Time.time;
            foreach (var o in all)
            {
                var w = o as WearNTear;
                if (w == null) continue;
                int id = w.GetInstanceID();
                if (done.Contains(id)) continue;
                var nv = w.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                var z = nv.GetZDO();
                int col = z.GetInt(BuildingHash, 0);
                // Colony ids are grouped as given. A value of 0 on both keys means the piece
                // belongs to no colony.
                if (col == 0) col = z.GetInt(GroupHash, 0);   // sonst über die Gruppe
                if (col == 0) continue;
                if (!firstSeen.TryGetValue(id, out var fs)) { firstSeen[id] = now; continue; }
                if (now - fs < minAge) continue;
                if (!byCol.TryGetValue(col, out var l)) { l = new List<GameObject>(); byCol[col] = l; }
                l.Add(w.gameObject);
                done.Add(id);
            }
            int n = 0;
            foreach (var kv in byCol)
            {
                var objs = kv.Value.Where(g => g != null).ToArray();
                // Combine needs at least two objects. Destroyed objects are filtered out first.
                if (objs.Length < 2) continue;
                foreach (var g in objs)
                    foreach (var mf in g.GetComponentsInChildren<MeshFilter>())
                        if (mf.sharedMesh != null) { if (mf.sharedMesh.isReadable) Baked++; else Skipped++; }
                // The first object is used as the batch root. n counts colonies combined without
                // an exception.
                try { StaticBatchingUtility.Combine(objs, objs[0]); n++; } catch (Exception e) { Plugin.Quiet(e,"Perf.cs:66"); }
            }
            return n;
        }
    }
}
