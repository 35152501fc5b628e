/*
 * Keeps the shared state of every site consistent across players over routed RPCs. Every 2 s, Tick
 * serializes the non-Own fields of each site this session decides and broadcasts them when they
 * changed or grew stale. OnSite adopts such packets: it creates unknown sites with locally
 * initialized relation fields, or overwrites the shared fields of sites it doesn't decide. Event
 * applies a change locally and forwards it when another session decides, where OnEvent applies it
 * again. A non-keeper requests the full catalog until a site packet arrives, and OnRequest answers
 * it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

// Mehrspieler-Abgleich der Lager: wer ein Lager entscheidet (nah: der Zonenbesitzer, sonst der
// Verwalter), sendet dessen geteilten Stand per RPC. Eigene Werte (Befunde, Beziehungen …) bleiben
// lokal. Ereignisse (Bestände, Garnisonen, Pop …) laufen zum Entscheider. Wer noch keinen Katalog
// hat, fordert ihn beim Verwalter an.
namespace ValheimAnno {
    public static class Net {
        /// <summary>
        /// These fields are never synced, so each session keeps its own values; every other public
        /// instance field of SiteData is shared.
        /// </summary>
        static readonly HashSet<string> Own = new HashSet<string> { "Discovered", "Scouted", "Relation",
            "Status", "WarT", "RaidT", "PeaceT", "TributeT", "TradeValue", "PeaceOffered" };
        static FieldInfo[] shared;
        static FieldInfo[] Shared => shared ?? (shared = typeof(SiteData).GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Where(f => !Own.Contains(f.Name)).ToArray());
        const string RpcSite = "AnnoSite", RpcEv = "AnnoSiteEv", RpcReq = "AnnoSitesReq";
        /// <summary>
        /// Records the last site packet from another session: who sent it, when, and whether the
        /// site was near that sender.
        /// </summary>
        class Claim { public long Session; public float T; public bool Live; }
        static readonly Dictionary<int, Claim> claims = new Dictionary<int, Claim>();
        /// <summary>
        /// lastSent and sentT hold each site's last sent JSON and send time, so Tick resends only
        /// on change or after the heartbeat interval.
        /// </summary>
        static readonly Dictionary<int, string> lastSent = new Dictionary<int, string>();
        static readonly Dictionary<int, float> sentT = new Dictionary<int, float>();
        static float tickT, reqT;
        public static bool CatalogReceived;
        static FieldInfo fSpawnSystems;

        /// <summary>
        /// Zeroing both timers makes the next Tick request the catalog and sync sites at once.
        /// </summary>
        public static void Reset() { claims.Clear(); lastSent.Clear(); sentT.Clear(); tickT = reqT = 0f; CatalogReceived = false; }

        public static void Register(ZRoutedRpc r) {
            r.Register<ZPackage>(RpcSite, OnSite);
            r.Register<ZPackage>(RpcEv, OnEvent);
            r.Register<ZPackage>(RpcReq, OnRequest);
        }

        static long MySession { get { return ZDOMan.GetSessionID(); } }

        // Der Verwalter der Welt: bevorzugt der Host, sonst die kleinste Sitzungs-ID
        // unter den Online-Mitspielern.
        public static long KeeperSession {
            get {
                // The search starts with this session, counted as host if Col.Host is set. A
                // host-flagged peer replaces a non-host candidate, and among candidates of equal
                // host status the smaller id wins. For example, local 50 (not host) with online
                // peers 30 and host 70 gives 70 in either order.
                long host = MySession; bool hostSet = Col.Host;
                foreach (Peers.Info p in Peers.All.Values) {
                    if (!p.Online || p.Peer == 0) continue;
                    if (p.IsHost && !hostSet) { host = p.Peer; hostSet = true; }
                    else if (p.IsHost == hostSet && p.Peer < host) host = p.Peer;
                }
                return host;
            }
        }
        public static bool IsKeeper { get { return !Col.Multi || KeeperSession == MySession; } }

        // Besitzt diese Sitzung die Zone? (über den Besitz des SpawnSystems dort)
        public static bool ZoneOwner(Vector3 p) {
            if (!Col.Multi) return true;
            try {
                Vector2s z = ZoneSystem.GetZone(p);
                // The spawn-system list is read from a private static field, and the field lookup
                // is cached.
                if (fSpawnSystems == null) fSpawnSystems = AccessTools.Field(typeof(SpawnSystem), "m_instances");
                List<SpawnSystem> all = fSpawnSystems != null ? fSpawnSystems.GetValue(null) as List<SpawnSystem> : null;
                if (all == null) return false;
                foreach (SpawnSystem s in all) {
                    // The first spawn system in the same zone decides; if the zone has none, or
                    // anything throws, this session counts as not owning it.
                    if (s == null || ZoneSystem.GetZone(s.transform.position) != z) continue;
                    ZNetView v = s.GetComponent<ZNetView>();
                    return v != null && v.IsValid() && v.IsOwner();
                }
            } catch (Exception e) { Plugin.Quiet(e, "Net.cs:85"); }
            return false;
        }

        // Wer entscheidet dieses Lager? (Nahbereich: der Zonenbesitzer — weiter weg: der Verwalter)
        public static bool Authority(SiteData s) {
            if (!Col.Multi) return true;
            Vector3 p = Sites.Pos(s);
            // For a site near players the zone owner decides. Otherwise a live claim by another
            // session younger than 12 s blocks this one, and after that the keeper decides. For
            // example, a live packet from session 7 at t=100 holds the site until t=112.
            if (AnnoWorld.Live(p)) return ZoneOwner(p);
            Claim c; if (claims.TryGetValue(s.Id, out c) && c.Live && c.Session != MySession && Time.time - c.T < 12f) return false;
            return IsKeeper;
        }

        public static void Tick(float dt) {
            if (!Col.Multi || ZRoutedRpc.instance == null || !AnnoWorld.Loaded) return;
            if (!IsKeeper && !CatalogReceived) {
                // Target 0 reaches all peers, but only the keeper answers; the request repeats
                // every 6 s until a site packet sets CatalogReceived.
                reqT -= dt; if (reqT <= 0f) { reqT = 6f;
                    ZPackage rq = new ZPackage(); rq.Write(1);
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcReq, rq); }
            }
            tickT -= dt; if (tickT > 0f) return; tickT = 2f;
            if (!AnnoWorld.Data.SitesMade) return;
            foreach (SiteData s in Sites.All) {
                if (!Authority(s)) continue;
                bool live = AnnoWorld.Live(Sites.Pos(s));
                string js = SharedJson(s);
                string prev; lastSent.TryGetValue(s.Id, out prev);
                float at; sentT.TryGetValue(s.Id, out at);
                // Unchanged state is still resent after 5 s for near sites and 30 s for far ones;
                // 5 s stays below the 12 s claim window, so a live claim never lapses while it is
                // being held.
                if (js == prev && Time.time - at < (live ? 5f : 30f)) continue;
                Send(s, js, live, 0);
            }
        }

        static void Send(SiteData s, string js, bool live, long target) {
            ZPackage p = new ZPackage();
            // OnSite reads this layout in the same order: it skips the leading int and the keeper
            // flag, then reads the JSON from the compressed package.
            p.Write(1); p.Write(s.Id); p.Write(live); p.Write(IsKeeper);
            // komprimiert statt nacktem String — kleinere RPC-Pakete
            ZPackage cz = new ZPackage(); cz.Write(js); p.WriteCompressed(cz);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcSite, p);
            lastSent[s.Id] = js; sentT[s.Id] = Time.time;
        }

        static string SharedJson(SiteData s) {
            // Copying only the shared fields into a fresh object leaves the local-only fields at
            // their defaults, so no session's own values go out.
            SiteData tmp = new SiteData();
            foreach (FieldInfo f in Shared) f.SetValue(tmp, f.GetValue(s));
            return MiniJson.Write(tmp);
        }

        static void OnSite(long sender, ZPackage p) {
            if (sender == MySession) return;
            try {
                p.ReadInt();
                int id = p.ReadInt(); bool live = p.ReadBool(); p.ReadBool();
                string js = p.ReadCompressedPackage().ReadString();
                // The claim is recorded before parsing, so even a packet whose JSON yields null
                // marks the sender as deciding.
                claims[id] = new Claim { Session = sender, T = Time.time, Live = live };
                SiteData obj = MiniJson.Read<SiteData>(js);
                if (obj == null) return;
                SiteData mine = Sites.Get(id);
                if (mine == null) {
                    // An adopted site gets local starting values. Boss and Tribe start at war with
                    // relation -100, Trader at 20, Dvergr at 0, and others by personality (15, -15
                    // or 0). Tribes also get a first raid timer of 600 to 1500 s.
                    mine = obj; mine.Discovered = false; mine.Scouted = false;
                    mine.Relation = mine.Kind == Sites.Boss || mine.Kind == Sites.Tribe ? -100f : mine.Kind == Sites.Trader ? 20f : mine.Kind == Sites.Dvergr ? 0f : (mine.Personality == Sites.PTrader ? 15f : mine.Personality == Sites.PWarrior ? -15f : 0f);
                    mine.Status = mine.Kind == Sites.Boss || mine.Kind == Sites.Tribe ? Sites.StWar : Sites.StNeutral;
                    mine.RaidT = mine.Kind == Sites.Tribe ? 600f + UnityEngine.Random.Range(0f, 900f) : 0f;
                    Sites.All.Add(mine);
                    // Prevents locally made ids from colliding: receiving id 41 raises NextId to
                    // at least 42.
                    AnnoWorld.Data.NextId = Mathf.Max(AnnoWorld.Data.NextId, id + 1);
                } else if (!Authority(mine)) {
                    foreach (FieldInfo f in Shared) f.SetValue(mine, f.GetValue(obj));
                    // Forgetting the last sent JSON makes this session send the site on its next
                    // Tick if it becomes the decider.
                    lastSent.Remove(id);
                }
                // The first readable site packet counts as the catalog and stops Tick's requests.
                if (!AnnoWorld.Data.SitesMade || !CatalogReceived) {
                    CatalogReceived = true; AnnoWorld.Data.SitesMade = true;
                }
            } catch (Exception e) { Plugin.Warn("[MP] Lager-Stand lesen: " + e.Message); }
        }

        static void OnRequest(long sender, ZPackage p) {
            if (sender == MySession || !IsKeeper || !AnnoWorld.Loaded || !AnnoWorld.Data.SitesMade) return;
            try {
                // Only the requester gets this, and it receives every site, whoever decides it.
                foreach (SiteData s in Sites.All) Send(s, SharedJson(s), AnnoWorld.Live(Sites.Pos(s)), sender);
                Plugin.Log("[MP] Katalog (" + Sites.All.Count + " Lager) an Mitspieler geschickt");
            } catch (Exception e) { Plugin.Warn("[MP] Katalog senden: " + e.Message); }
        }

        // ---- Ereignisse: lokal anwenden; wer nicht entscheidet, sendet zum Verwalter ----
        public static void Event(SiteData s, int kind, string key, float value) {
            // The local change is provisional when another session decides; the deciding session
            // applies the broadcast and its next shared state replaces this one.
            Apply(s, kind, key, value);
            if (!Col.Multi || Authority(s) || ZRoutedRpc.instance == null) return;
            ZPackage p = new ZPackage();
            p.Write(1); p.Write(s.Id); p.Write(kind); p.Write(key ?? ""); p.Write(value);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcEv, p);
        }
        public const int EvStock = 1, EvGarrison = 2, EvGarrisonClear = 3, EvPop = 4,
                         EvDefeated = 5, EvGarrisonScale = 6, EvRespawn = 7;
        static void OnEvent(long sender, ZPackage p) {
            if (sender == MySession) return;
            try {
                p.ReadInt();
                SiteData s = Sites.Get(p.ReadInt());
                int kind = p.ReadInt(); string key = p.ReadString(); float value = p.ReadSingle();
                // Receivers that don't decide the site drop the event, so it takes effect once
                // beyond the sender's own copy.
                if (s == null || !Authority(s)) return;
                Apply(s, kind, key, value);
            } catch (Exception e) { Plugin.Warn("[MP] Ereignis: " + e.Message); }
        }
        static void Apply(SiteData s, int kind, string key, float value) {
            switch (kind) {
                case EvStock: AnnoWorld.Add(s.Stock, key, Mathf.RoundToInt(value)); break;
                case EvGarrison: AnnoWorld.Add(s.Garrison, key, Mathf.RoundToInt(value)); break;
                case EvGarrisonClear: s.Garrison.Clear(); break;
                // Removes the given share of each unit count, rounded and floored at 0, so 10
                // units with 0.3 lose 3 and keep 7. The loop runs over a copy so that Set can
                // change the garrison.
                case EvGarrisonScale: foreach (var kv in s.Garrison.ToList()) AnnoWorld.Set(s.Garrison, kv.K, Mathf.Max(0, kv.V - Mathf.RoundToInt(kv.V * value))); break;
                // Population stays at least 3, or 4 with key "min4"; for example, 5 with value -3
                // gives 3.
                case EvPop: s.Pop = Mathf.Max(key == "min4" ? 4 : 3, s.Pop + Mathf.RoundToInt(value)); break;
                // A value above 0.5 means defeated, which also clears the respawn timer.
                case EvDefeated: s.Defeated = value > 0.5f; if (s.Defeated) s.RespawnT = 0f; break;
                case EvRespawn: s.RespawnT = value; break;
            }
        }
        // Helfer: lokal anwenden + ggf. senden
        public static void Stock(SiteData s, string item, int delta) { if (delta != 0) Event(s, EvStock, item, delta); }
        /// <summary>
        /// A zero delta is dropped here, so no empty event is applied or sent.
        /// </summary>
        public static void Garrison(SiteData s, string unit, int delta) { if (delta != 0) Event(s, EvGarrison, unit, delta); }
    }
}
