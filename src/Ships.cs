using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// The colony's own fleet. Ships are ordered at the Shipyard, built one after the other and
    /// launched at a Harbor, which becomes their home. From there they sail trade routes to port
    /// sites, explore unknown coasts with scouts aboard, or carry an army for an expedition. The
    /// ships are plain records (<see cref="ShipData"/> in <see cref="WorldSave.Ships"/>); ShipViews
    /// draws them from <see cref="Pose"/>.
    ///
    /// Phases (ShipData.Phase; T counts up in ship seconds, Dur is the length of the phase):
    /// 0 in the harbor; trade route: 1 loading, 2 sailing out, 3 trading, 4 sailing home,
    /// 5 unloading; 7 charting a course (the sea path is searched in the background);
    /// army (driven by Expeditions): 8 waiting at the dock, 9 sailing out, 10 off the target
    /// coast, 11 sailing home; exploring: 12 sailing to a coast, 13 scouts ashore, 14 sailing home.
    /// The path (ShipData.Path, x,z pairs) always starts at the ship's dock for routes and army
    /// trips; phases 4 and 11 run it backwards. Exploring paths run from where the ship is.
    /// </summary>
    public static class Ships
    {
        /// <summary>A Harbor building of the colony and the spot where its ships lie.</summary>
        public class Harbor
        {
            public Ledger.Entry E;
            public Vector3 Berth;
            public float Yaw;
        }

        /// <summary>A ship of another player, as last reported; T counts from Recv.</summary>
        public class RemoteShip
        {
            public int Phase, Kind;
            public float T, Recv, Dur, DockYaw;
            public List<Vector2> Path = new List<Vector2>();
            public Vector3 Dock;
        }

        public static readonly ShipKind[] Kinds =
        {
            new ShipKind { Prefab = "Raft", Name = "Raft", Desc = "A few logs lashed together. Slow, but it carries goods along the coast.",
                Age = 0, Cap = 20, Troops = 0, Speed = 4f, Build = 45f, YOff = 0f,
                Cost = new Dictionary<string, int> { { "Wood", 30 }, { "Resin", 10 }, { "LeatherScraps", 6 } } },
            new ShipKind { Prefab = "Karve", Name = "Karve", Desc = "A small sailing ship for trade and for a squad of soldiers.",
                Age = 1, Cap = 45, Troops = 8, Speed = 6f, Build = 120f, YOff = 0f,
                Cost = new Dictionary<string, int> { { "FineWood", 30 }, { "DeerHide", 10 }, { "Resin", 20 }, { "BronzeNails", 80 } } },
            new ShipKind { Prefab = "VikingShip", Name = "Longship", Desc = "The great ship of the north: a big hold, fast, and room for two squads.",
                Age = 2, Cap = 90, Troops = 16, Speed = 8f, Build = 240f, YOff = 0f,
                Cost = new Dictionary<string, int> { { "FineWood", 40 }, { "ElderBark", 40 }, { "DeerHide", 10 }, { "IronNails", 100 } } },
        };

        /// <summary>Ships and orders together never exceed this.</summary>
        public const int MaxFleet = 8;
        /// <summary>Seconds a ship spends loading, trading and unloading on a route.</summary>
        const float LoadSeconds = 10f, TradeSeconds = 15f, UnloadSeconds = 10f;
        /// <summary>Seconds in the harbor between two jobs.</summary>
        const float HarborPause = 3f;
        /// <summary>Time an exploring ship waits at a coast: at least, and at most for its scouts.</summary>
        const float MinAshore = 8f, MaxAshore = 600f;
        /// <summary>Longer sea paths are refused.</summary>
        const float MaxSea = 6000f;
        const string Rpc = "AnnoShips";

        /// <summary>Speed of every ship clock (own ships and raiders' longships); 1 = real time.</summary>
        public static float TimeScale = 1f;

        public static List<ShipData> All { get { return AnnoWorld.Data.Ships; } }
        public static readonly Dictionary<string, RemoteShip> Remote = new Dictionary<string, RemoteShip>();

        /// <summary>Running course searches: ship id → search number (a newer search wins).</summary>
        static readonly Dictionary<int, int> jobs = new Dictionary<int, int>();
        static int jobSeq;
        /// <summary>Coast cells already chosen by an exploring ship in this session.</summary>
        static readonly HashSet<long> visited = new HashSet<long>();
        static float step, revealT, coastT, sendT = 3f;

        static readonly string[] Names = { "Sea Wolf", "Wave Rider", "Storm Raven", "Fjord Hawk", "Salt Runner", "Whale Road",
            "Grey Gull", "Iron Keel", "Mist Serpent", "North Star", "Sea Eagle", "Foam Steed" };

        public static ShipData Get(int id) { return All.FirstOrDefault(s => s.Id == id); }

        public static ShipKind Kind(int k) { return Kinds[Mathf.Clamp(k, 0, Kinds.Length - 1)]; }

        public static bool KindUnlocked(int k) { return DevTools.AllTiers || Ages.Current >= Kind(k).Age; }

        public static int CapOf(ShipData s) { return Mathf.RoundToInt(Kind(s.Kind).Cap * Tech.CargoMult); }

        /// <summary>Scouts a ship of this kind takes along when exploring.</summary>
        public static int ScoutSeats(int kind) { return Mathf.Max(1, Kind(kind).Troops / 4); }

        public static bool Moving(int phase) { return phase == 2 || phase == 4 || phase == 9 || phase == 11 || phase == 12 || phase == 14; }

        /// <summary>Phases in which the ship's place is taken from its path (when it has one).</summary>
        public static bool HasPath(int phase) { return phase >= 2 && phase <= 4 || phase >= 7 && phase != 8; }

        // ---------- harbors ----------

        /// <summary>The colony's Harbors that have a dock; the first one is where the sea is charted from.</summary>
        public static List<Harbor> Harbors()
        {
            var list = new List<Harbor>();
            foreach (Ledger.Entry e in Ledger.Of(BType.Hafen))
            {
                if (e == null || e.Z == null) continue;
                Vector3 berth; float yaw;
                if (Coast.GetBerth(e.Z, out berth, out yaw)) list.Add(new Harbor { E = e, Berth = berth, Yaw = yaw });
            }
            return list;
        }

        /// <summary>The ship's home harbor; when it is gone the nearest other one takes its place. Null without any harbor.</summary>
        public static Harbor HomeOf(ShipData s)
        {
            List<Harbor> hs = Harbors();
            if (s == null || hs.Count == 0) return null;
            foreach (Harbor h in hs) if (h.E.Bid == s.Home) return h;
            Vector3 at = new Vector3(s.X, 0f, s.Z);
            Harbor near = hs.OrderBy(h => Flat(h.Berth - at)).First();
            s.Home = near.E.Bid;
            s.PathSite = 0;      // the charted route started at the old dock
            return near;
        }

        /// <summary>Where the ship lies in its harbor: ships of one harbor lie side by side, 10 m apart, seawards.</summary>
        public static void DockOf(ShipData s, out Vector3 dock, out float yaw)
        {
            dock = Vector3.zero; yaw = 0f;
            Harbor h = HomeOf(s);
            if (h == null) return;
            int k = All.Count(o => o != s && o.Home == s.Home && o.Id < s.Id);
            yaw = h.Yaw;
            dock = h.Berth + Quaternion.Euler(0f, h.Yaw - 90f, 0f) * Vector3.forward * (k * 10f);
        }

        /// <summary>Known sites a ship can trade with: clans, traders and outposts with a port in the harbor's sea.</summary>
        public static IEnumerable<SiteData> PortSites()
        {
            if (Harbors().Count == 0) return Enumerable.Empty<SiteData>();
            return Sites.All.Where(s => s.Discovered && (s.Kind == Sites.Clan || s.Kind == Sites.Trader || s.Kind == Sites.Dvergr)
                                        && Coast.Port(s, out _)).ToList();
        }

        /// <summary>What keeps a site from getting a new trade route, or null: no trade with them, or another ship already serves them.</summary>
        public static string Partners(SiteData site)
        {
            if (site == null) return null;
            string why;
            if (!Sites.CanTrade(site, out why)) return why;
            List<string> names = All.Where(o => o.Active && o.Site == site.Id).Select(o => "'" + o.Name + "'").ToList();
            return names.Count == 0 ? null : L.T("{0} already trades with {1}", string.Join(", ", names.ToArray()), site.Name);
        }

        /// <summary>A ship that can carry an army now: room for soldiers, no other duty, in the harbor.</summary>
        public static ShipData TroopShip()
        {
            if (Harbors().Count == 0) return null;
            return All.Where(s => Kind(s.Kind).Troops > 0 && s.Troops == 0 && !s.Explore && (s.Phase == 0 || s.Phase == 1 || s.Phase == 5))
                      .OrderBy(s => s.Active ? 1 : 0).ThenByDescending(s => Kind(s.Kind).Troops).FirstOrDefault();
        }

        // ---------- shipyard ----------

        public static string Order(int kind)
        {
            if (kind < 0 || kind >= Kinds.Length) return L.T("Unknown ship");
            ShipKind k = Kinds[kind];
            if (!KindUnlocked(kind)) return L.T("The {0} needs {1}", k.Name, Ages.Name(k.Age));
            if (Ledger.Count(BType.Werft) == 0) return L.T("Build a Shipyard first");
            if (All.Count + AnnoWorld.Data.ShipQueue.Count >= MaxFleet) return L.T("Your fleet is full ({0} ships)", MaxFleet);
            if (!DevTools.FreeBuild && k.Cost != null)
            {
                if (!Economy.Has(k.Cost))
                    return L.T("Missing: {0}", string.Join(", ", k.Cost.Where(kv => Economy.Count(kv.Key) < kv.Value)
                        .Select(kv => (kv.Value - Economy.Count(kv.Key)) + " " + Defs.Nice(kv.Key)).ToArray()));
                Economy.Spend(k.Cost);
            }
            AnnoWorld.Data.ShipQueue.Add(kind);
            Features.Use("ship.order");
            AnnoWorld.Save();
            return null;
        }

        /// <summary>Build progress of the first ship in the queue, 0..1.</summary>
        public static float QueueProgress
        {
            get
            {
                List<int> q = AnnoWorld.Data.ShipQueue;
                return q.Count == 0 ? 0f : Mathf.Clamp01(AnnoWorld.Data.ShipProgress / Mathf.Max(1f, Kind(q[0]).Build));
            }
        }

        public static string YardStatus
        {
            get
            {
                List<int> q = AnnoWorld.Data.ShipQueue;
                if (q.Count == 0) return L.T("Nothing ordered");
                string name = Kind(q[0]).Name;
                if (Ledger.Count(BType.Werft) == 0) return L.T("{0}: no Shipyard", name);
                if (!YardManned) return L.T("{0}: waiting for a shipwright", name);
                if (QueueProgress >= 1f) return L.T("{0} is finished – build a Harbor to launch it", name);
                return L.T("Building the {0}  {1}%", name, Mathf.FloorToInt(QueueProgress * 100f));
            }
        }

        static bool YardManned { get { return Ledger.Of(BType.Werft).Any(e => e.HasWorker); } }

        static void Yard(float dt)
        {
            List<int> q = AnnoWorld.Data.ShipQueue;
            if (q.Count == 0) { AnnoWorld.Data.ShipProgress = 0f; return; }
            if (Ledger.Count(BType.Werft) == 0 || !YardManned) return;
            ShipKind k = Kind(q[0]);
            AnnoWorld.Data.ShipProgress = Mathf.Min(k.Build, AnnoWorld.Data.ShipProgress + dt * TimeScale);
            if (AnnoWorld.Data.ShipProgress < k.Build) return;
            // A finished ship waits in the yard until there is a harbor to launch it to.
            List<Harbor> hs = Harbors();
            if (hs.Count == 0) return;
            int kind = q[0];
            q.RemoveAt(0);
            AnnoWorld.Data.ShipProgress = 0f;
            ShipData s = new ShipData { Id = AnnoWorld.Data.NextShip++, Kind = kind, Name = NewName(), Home = hs[0].E.Bid,
                                        X = hs[0].Berth.x, Z = hs[0].Berth.z, Yaw = hs[0].Yaw };
            All.Add(s);
            Features.Use("ship.built");
            AnnoWorld.Note(L.T("Launched the {0} '{1}'", k.Name, s.Name));
            int id = s.Id;
            AnnoMode.Notify(L.T("The shipyard launched the {0} '{1}'", k.Name, s.Name), L.T("Open"), () => AnnoMode.OpenShip(id));
            AnnoWorld.Save();
        }

        static string NewName()
        {
            foreach (string n in Names) if (!All.Any(s => s.Name == n)) return n;
            return Names[All.Count % Names.Length] + " " + (All.Count + 1);
        }

        // ---------- orders ----------

        public static string StartRoute(ShipData s, int site)
        {
            if (s == null) return L.T("No ship");
            if (s.Troops != 0) return L.T("The ship is on war duty");
            SiteData d = Sites.Get(site);
            Vector3 port;
            string why = RouteProblem(s, d, out port) ?? Partners(d);
            if (why != null) return why;
            Cancel(s);
            s.Site = site;
            s.Active = true;
            s.Explore = false;
            s.Last = "";
            Features.Use("ship.route");
            return null;
        }

        /// <summary>The ship finishes the trip it is on and stays in the harbor.</summary>
        public static void StopRoute(ShipData s)
        {
            if (s == null) return;
            s.Active = false;
            Cancel(s);
            if (s.Phase == 1) { Unload(s); s.Phase = 0; s.T = 0f; }
        }

        public static string StartExplore(ShipData s)
        {
            if (s == null) return L.T("No ship");
            if (s.Troops != 0) return L.T("The ship is on war duty");
            if (Harbors().Count == 0) return L.T("Build a Harbor first");
            if (!Coast.BasinReady) return L.T("The sea around the harbor is still being charted – try again in a moment");
            Cancel(s);
            s.Explore = true;
            s.Active = false;
            if (s.Phase == 1 || s.Phase == 5) { Unload(s); s.Phase = 0; s.T = 0f; }
            Features.Use("ship.explore");
            return null;
        }

        /// <summary>An exploring ship lands its scouts at the coast it is heading for and then comes home.</summary>
        public static void StopExplore(ShipData s)
        {
            if (s == null) return;
            s.Explore = false;
            Cancel(s);
        }

        public static string ScrapRefusal(ShipData s)
        {
            if (s == null) return L.T("No ship");
            if (s.Troops != 0) return L.T("The ship is on war duty");
            if (!InHarbor(s)) return L.T("Only a ship in the harbor can be scrapped");
            return null;
        }

        /// <summary>Takes the ship apart: cargo and half the building cost go to the warehouse.</summary>
        public static string Scrap(ShipData s)
        {
            string why = ScrapRefusal(s);
            if (why != null) return why;
            Cancel(s);
            DisembarkCrew(s);
            foreach (KV kv in s.Cargo) if (kv.V > 0) Economy.AddAll(kv.K, kv.V);
            ShipKind k = Kind(s.Kind);
            if (k.Cost != null) foreach (KeyValuePair<string, int> kv in k.Cost) Economy.AddAll(kv.Key, kv.Value / 2);
            All.Remove(s);
            jobs.Remove(s.Id);
            Features.Use("ship.scrap");
            AnnoWorld.Note(L.T("Scrapped the {0} '{1}'", k.Name, s.Name));
            AnnoWorld.Save();
            return null;
        }

        /// <summary>
        /// Takes the ship for an army: it charts the course from its dock to the port off the target
        /// (phase 7) and then waits at the dock (phase 8); Expeditions boards the army and moves it
        /// on through phases 9–11. When no course can be charted the ship is released and fail is
        /// told why. A trade route is resumed after the army is home.
        /// </summary>
        public static void StartTroops(ShipData s, ExpeditionData e, SiteData site, Vector3 port, Action<string> fail)
        {
            if (s == null || e == null || site == null) { if (fail != null) fail(L.T("the ship is gone")); return; }
            if (!InHarbor(s)) { if (fail != null) fail(L.T("the ship is at sea")); return; }
            if (HomeOf(s) == null) { if (fail != null) fail(L.T("there is no harbor")); return; }
            Cancel(s);
            if (s.Troops != e.Id)
            {
                s.Resume = s.Active;
                s.Active = false;
                s.Troops = e.Id;
                Features.Use("ship.troops");
            }
            s.Explore = false;
            Unload(s);
            DisembarkCrew(s);
            int siteId = site.Id, exp = e.Id;
            if (s.PathSite == siteId && s.Path.Count >= 4) { s.Phase = 8; s.T = 0f; s.Dur = 0f; return; }
            s.Path.Clear();
            Vector3 dock; float yaw; DockOf(s, out dock, out yaw);
            Chart(s, dock, port, (sh, path) =>
            {
                if (sh.Troops != exp) { sh.Phase = 0; return; }
                if (path == null)
                {
                    ReleaseTroops(sh);
                    if (fail != null) fail(L.T("no sea route to {0}", site.Name));
                    return;
                }
                SetPath(sh, path);
                sh.PathSite = siteId;
                sh.Phase = 8; sh.T = 0f; sh.Dur = 0f;
            });
        }

        /// <summary>Frees the ship from its army. At sea it turns for home; a paused trade route goes on.</summary>
        public static void ReleaseTroops(ShipData s)
        {
            if (s == null) return;
            s.Troops = 0;
            if (s.Resume) { s.Resume = false; s.Active = true; }
            if (s.Phase == 7 || s.Phase == 8) { jobs.Remove(s.Id); s.Phase = 0; s.T = 0f; }
            else if (s.Phase == 9 || s.Phase == 10)
            {
                // Phase 11 runs the path backwards, so the ship turns where it is.
                float dur = SailSeconds(s);
                s.T = s.Phase == 9 && s.Dur > 0f ? dur * (1f - Mathf.Clamp01(s.T / s.Dur)) : 0f;
                s.Phase = 11; s.Dur = dur;
            }
        }

        // ---------- queries ----------

        public static string StatusText(ShipData s)
        {
            if (s == null) return "";
            SiteData site = Sites.Get(s.Site);
            string there = site != null ? site.Name : L.T("the partner");
            ExpeditionData e = s.Troops != 0 ? Expeditions.Get(s.Troops) : null;
            SiteData target = e != null ? Sites.Get(e.Site) : null;
            string foe = target != null ? target.Name : L.T("the enemy");
            switch (s.Phase)
            {
                case 0:
                    if (Harbors().Count == 0) return L.T("No harbor to lie in");
                    if (s.Troops != 0) return L.T("Waiting for the army");
                    if (s.Explore) return L.T("Getting ready to explore");
                    return s.Active ? L.T("In the harbor") : L.T("Idle in the harbor");
                case 1: return L.T("Loading for {0}", there);
                case 2: return L.T("Sailing to {0}", there);
                case 3: return L.T("Trading at {0}", there);
                case 4: return L.T("Sailing home from {0}", there);
                case 5: return L.T("Unloading in the harbor");
                case 7: return L.T("Charting a course");
                case 8: return L.T("Waiting at the dock for the army");
                case 9: return L.T("Carrying the army to {0}", foe);
                case 10: return L.T("Off the coast near {0}", foe);
                case 11: return L.T("Bringing the army home");
                case 12: return L.T("Sailing to an unknown coast");
                case 13:
                    int ashore = Scouts.Crew(s.Id).Count(z => !Scouts.IsAboard(z));
                    return ashore > 0 ? L.T("Waiting at the coast for {0} scouts", ashore) : L.T("At an unknown coast");
                case 14: return L.T("Sailing home");
            }
            return "";
        }

        /// <summary>Seconds for one round trip on the charted route, or 0 when the course is not charted yet.</summary>
        public static float TripSeconds(ShipData s)
        {
            if (s == null || s.PathSite != s.Site || s.Path.Count < 4) return 0f;
            return (2f * SailSeconds(s) + LoadSeconds + TradeSeconds + UnloadSeconds) / Mathf.Max(0.01f, TimeScale);
        }

        /// <summary>Ship seconds to sail the ship's path once.</summary>
        public static float SailSeconds(ShipData s)
        {
            return Mathf.Max(1f, Coast.Length(PathOf(s.Path)) / Mathf.Max(0.5f, Kind(s.Kind).Speed));
        }

        public static List<Vector2> PathOf(List<float> flat)
        {
            var path = new List<Vector2>();
            if (flat == null) return path;
            for (int i = 0; i + 1 < flat.Count; i += 2) path.Add(new Vector2(flat[i], flat[i + 1]));
            return path;
        }

        /// <summary>The point dist metres along the path (clamped to its ends).</summary>
        public static Vector2 Sample(List<Vector2> path, float dist)
        {
            if (path == null || path.Count == 0) return Vector2.zero;
            if (dist <= 0f) return path[0];
            for (int i = 1; i < path.Count; i++)
            {
                float l = (path[i] - path[i - 1]).magnitude;
                if (dist <= l) return l > 0f ? Vector2.Lerp(path[i - 1], path[i], dist / l) : path[i];
                dist -= l;
            }
            return path[path.Count - 1];
        }

        /// <summary>
        /// Where a ship is and which way it faces: at the dock when the phase has no path (or the
        /// path is empty), otherwise along the path by t/dur — backwards in phases 4 and 11, at the
        /// far end while it waits there. Vector3.zero when there is neither path nor dock.
        /// </summary>
        public static void Pose(int phase, float t, float dur, List<Vector2> path, Vector3 dock, float dockYaw, out Vector3 pos, out float yaw)
        {
            pos = dock; yaw = dockYaw;
            if (!HasPath(phase) || path == null || path.Count < 2) return;
            float len = Coast.Length(path);
            float f = dur > 0f ? Mathf.Clamp01(t / dur) : 1f;
            float d, dir = 1f;
            if (phase == 4 || phase == 11) { d = (1f - f) * len; dir = -1f; }
            else if (Moving(phase)) d = f * len;
            else d = len;
            Vector2 a = Sample(path, d);
            Vector2 h = Sample(path, d + 4f * dir) - a;
            // At the end of the way the heading is that of the last stretch.
            if (h.sqrMagnitude < 0.01f) h = a - Sample(path, d - 4f * dir);
            pos = new Vector3(a.x, AnnoWorld.Water, a.y);
            yaw = Mathf.Atan2(h.x, h.y) * Mathf.Rad2Deg;
        }

        /// <summary>Where the ship is now (on the water; its last known place when it has neither path nor harbor).</summary>
        public static Vector3 PoseOf(ShipData s)
        {
            Vector3 dock, pos; float dockYaw, yaw;
            DockOf(s, out dock, out dockYaw);
            Pose(s.Phase, s.T, s.Dur, PathOf(s.Path), dock, dockYaw, out pos, out yaw);
            if (pos == Vector3.zero) pos = s.X != 0f || s.Z != 0f ? new Vector3(s.X, 0f, s.Z) : AnnoWorld.Home;
            pos.y = AnnoWorld.Water;
            return pos;
        }

        // ---------- ticking ----------

        public static void Reset()
        {
            jobs.Clear();
            Remote.Clear();
            visited.Clear();
            step = revealT = coastT = 0f;
            sendT = 3f;
            Coast.ResetPorts();
            ShipViews.Clear();
        }

        public static void Tick(float dt)
        {
            if (!AnnoWorld.Loaded) return;
            // The clocks run every frame so the ships glide; the decisions are made four times a second.
            float sdt = dt * TimeScale;
            foreach (ShipData s in All) s.T += sdt;
            step += dt;
            if (step < 0.25f) return;
            float st = step;
            step = 0f;
            try { Coastline(st); } catch (Exception e) { Plugin.Warn("[Schiffe] Kueste: " + e.Message); }
            try { Yard(st); } catch (Exception e) { Plugin.Warn("[Schiffe] Werft: " + e.Message); }
            revealT -= st;
            bool reveal = revealT <= 0f;
            if (reveal) revealT = 1f;
            foreach (ShipData s in All.ToList())
            {
                try { Step(s, reveal); }
                catch (Exception e) { Plugin.Warn("[Schiffe] " + s.Name + ": " + e.Message); }
            }
            try { Share(st); } catch (Exception e) { Plugin.Quiet(e, "Ships.Share"); }
        }

        /// <summary>
        /// Every 2 s: the sea around the first harbor is flooded (again when the harbor moved), and
        /// once it is known seafaring clans settle on the coast near home.
        /// </summary>
        static void Coastline(float dt)
        {
            coastT -= dt;
            if (coastT > 0f) return;
            coastT = 2f;
            List<Harbor> hs = Harbors();
            if (hs.Count == 0) return;
            Coast.EnsureBasin(hs[0].Berth);
            WorldSave w = AnnoWorld.Data;
            if (Coast.BasinReady && w.SitesMade && !w.SeaClansDone && Net.IsKeeper)
            {
                w.SeaClansDone = true;
                Sites.SeaClans(AnnoWorld.Home);
            }
        }

        static void Step(ShipData s, bool reveal)
        {
            Vector3 pos = PoseOf(s);
            s.X = pos.x; s.Z = pos.z;
            if (reveal && Moving(s.Phase)) Reveal(s, pos);
            bool done = s.T >= s.Dur;
            switch (s.Phase)
            {
                case 0: AtHome(s); break;
                case 1: if (done) { Load(s); Sail(s, 2); } break;
                case 2: if (done) { s.Phase = 3; s.T = 0f; s.Dur = TradeSeconds; } break;
                case 3: if (done) { Trade(s); Sail(s, 4); } break;
                case 4: if (done) { s.Phase = 5; s.T = 0f; s.Dur = UnloadSeconds; } break;
                case 5: if (done) { Unload(s); s.Trips++; s.Phase = 0; s.T = 0f; } break;
                case 7: if (!jobs.ContainsKey(s.Id)) Unstick(s); break;
                case 8: case 10: if (ArmyGone(s)) ReleaseTroops(s); break;
                case 9: if (ArmyGone(s)) ReleaseTroops(s); else if (done) { s.Phase = 10; s.T = 0f; s.Dur = 0f; } break;
                case 11: if (done) { s.Phase = 0; s.T = 0f; } break;
                case 12: if (done) ArriveCoast(s); break;
                case 13: AtCoast(s); break;
                case 14: if (done) { s.Phase = 0; s.T = 0f; } break;
                default: s.Phase = 0; s.T = 0f; break;
            }
        }

        static void AtHome(ShipData s)
        {
            if (s.Troops != 0) { if (ArmyGone(s)) ReleaseTroops(s); return; }
            if (!s.Explore && Scouts.Crew(s.Id).Count > 0) DisembarkCrew(s);
            if (s.T < HarborPause) return;
            if (s.Explore) BeginExplore(s);
            else if (s.Active) BeginRoute(s);
        }

        static bool ArmyGone(ShipData s)
        {
            ExpeditionData e = s.Troops != 0 ? Expeditions.Get(s.Troops) : null;
            return e == null || e.Ship != s.Id;
        }

        /// <summary>A ship found charting without a running search (after loading): it starts over.</summary>
        static void Unstick(ShipData s)
        {
            if (s.Troops != 0 || s.Path.Count < 4) { s.Path.Clear(); s.Phase = 0; s.T = 0f; return; }
            // Away at a coast: decide there again.
            s.Phase = 13; s.T = MinAshore;
        }

        /// <summary>Stops a course search that started from the harbor; the ship is back in phase 0.</summary>
        static void Cancel(ShipData s)
        {
            if (s.Phase != 7 || s.Path.Count >= 4 || s.Troops != 0) return;
            jobs.Remove(s.Id);
            s.Phase = 0; s.T = 0f;
        }

        static bool InHarbor(ShipData s)
        {
            return s.Phase == 0 || s.Phase == 1 || s.Phase == 5 || s.Phase == 8 || s.Phase == 7 && s.Path.Count < 4;
        }

        static void Sail(ShipData s, int phase) { s.Phase = phase; s.T = 0f; s.Dur = SailSeconds(s); }

        static void SetPath(ShipData s, List<Vector2> path)
        {
            s.Path.Clear();
            foreach (Vector2 p in path) { s.Path.Add(p.x); s.Path.Add(p.y); }
        }

        /// <summary>
        /// Phase 7 while the sea path from..to is searched; done gets the ship (when it still
        /// charts this course) and the path, or null when there is no way or it is too long.
        /// </summary>
        static void Chart(ShipData s, Vector3 from, Vector3 to, Action<ShipData, List<Vector2>> done)
        {
            s.Phase = 7; s.T = 0f; s.Dur = 0f;
            int id = s.Id, job = ++jobSeq;
            jobs[id] = job;
            if (AnnoMode.Instance == null) { jobs.Remove(id); done(s, null); return; }
            WorldSave world = AnnoWorld.Data;
            AnnoMode.Instance.StartCoroutine(Coast.FindPath(from, to, path =>
            {
                if (!ReferenceEquals(world, AnnoWorld.Data)) return;
                int j;
                if (!jobs.TryGetValue(id, out j) || j != job) return;
                jobs.Remove(id);
                ShipData sh = Get(id);
                if (sh == null || sh.Phase != 7) return;
                if (path != null && (path.Count < 2 || Coast.Length(path) > MaxSea)) path = null;
                done(sh, path);
            }));
        }

        static void Reveal(ShipData s, Vector3 pos)
        {
            bool exploring = s.Phase == 12 || s.Phase == 14;
            try { Fog.Reveal(pos, exploring ? 90f : 50f); } catch (Exception e) { Plugin.Quiet(e, "Ships.Reveal"); }
            if (exploring) Sites.CheckDiscover(pos, 150f);
        }

        // ---------- trade ----------

        static string RouteProblem(ShipData s, SiteData site, out Vector3 port)
        {
            port = Vector3.zero;
            if (site == null) return L.T("Choose a trading partner first");
            string why;
            if (!Sites.CanTrade(site, out why)) return why;
            if (HomeOf(s) == null) return L.T("Build a Harbor first");
            if (!Coast.Port(site, out port)) return L.T("{0} can't be reached by sea", site.Name);
            return null;
        }

        static void BeginRoute(ShipData s)
        {
            SiteData site = Sites.Get(s.Site);
            Vector3 port;
            string why = RouteProblem(s, site, out port);
            if (why != null)
            {
                s.Active = false;
                s.Last = why;
                AnnoMode.Notify(L.T("'{0}' ends its trade route: {1}", s.Name, why), null, null);
                return;
            }
            if (s.PathSite == site.Id && s.Path.Count >= 4) { s.Phase = 1; s.T = 0f; s.Dur = LoadSeconds; return; }
            s.Path.Clear();
            Vector3 dock; float yaw; DockOf(s, out dock, out yaw);
            int siteId = site.Id;
            string name = site.Name;
            Chart(s, dock, port, (sh, path) =>
            {
                if (path == null)
                {
                    sh.Phase = 0; sh.T = 0f;
                    sh.Active = false;
                    sh.Last = L.T("No sea route to {0}", name);
                    AnnoMode.Notify(L.T("'{0}' found no sea route to {1}", sh.Name, name), null, null);
                    return;
                }
                SetPath(sh, path);
                sh.PathSite = siteId;
                sh.Phase = 1; sh.T = 0f; sh.Dur = LoadSeconds;
            });
        }

        static int Hold(List<KV> cargo) { return cargo.Where(kv => kv.K != "Coins").Sum(kv => kv.V); }

        /// <summary>End of loading: the goods to sell go from the warehouse into the hold.</summary>
        static void Load(ShipData s)
        {
            int room = CapOf(s) - Hold(s.Cargo);
            foreach (KV ex in s.Export)
            {
                if (string.IsNullOrEmpty(ex.K) || ex.V <= 0 || ex.K == "Coins") continue;
                int n = Mathf.Min(ex.V, Mathf.Min(Economy.Count(ex.K), room));
                if (n <= 0) continue;
                Economy.Spend(ex.K, n);
                AnnoWorld.Add(s.Cargo, ex.K, n);
                room -= n;
            }
        }

        /// <summary>At the partner: sells the hold's goods for their coins, then buys the import with the coins aboard and from the warehouse.</summary>
        static void Trade(ShipData s)
        {
            SiteData site = Sites.Get(s.Site);
            if (site == null) { s.Last = L.T("The partner is gone"); return; }
            string why;
            if (!Sites.CanTrade(site, out why)) { s.Last = L.T("No trade at {0}: {1}", site.Name, why); return; }
            var done = new List<string>();
            foreach (KV ex in s.Export)
            {
                if (string.IsNullOrEmpty(ex.K)) continue;
                int n = AnnoWorld.Get(s.Cargo, ex.K);
                if (n <= 0) continue;
                int price = Sites.SellPrice(site, ex.K);
                // Traders always pay; others only with the coins they have.
                if (site.Kind != Sites.Trader) n = Mathf.Min(n, Sites.Stock(site, "Coins") / price);
                if (n <= 0) continue;
                int total = price * n;
                Net.Stock(site, ex.K, n);
                if (site.Kind != Sites.Trader) Net.Stock(site, "Coins", -total);
                AnnoWorld.Add(s.Cargo, ex.K, -n);
                AnnoWorld.Add(s.Cargo, "Coins", total);
                s.Profit += total;
                Sites.TradeDone(site, total);
                done.Add(L.T("sold {0} {1} for {2} coins", n, Defs.Nice(ex.K), total));
            }
            int room = CapOf(s) - Hold(s.Cargo);
            foreach (KV im in s.Import)
            {
                if (string.IsNullOrEmpty(im.K) || im.V <= 0 || im.K == "Coins") continue;
                int price = Sites.BuyPrice(site, im.K);
                int purse = AnnoWorld.Get(s.Cargo, "Coins") + (DevTools.FreeBuild ? int.MaxValue / 2 : Economy.Count("Coins"));
                int n = Mathf.Min(Mathf.Min(im.V, room), Mathf.Min(Sites.Stock(site, im.K), purse / price));
                if (n <= 0) continue;
                int total = price * n;
                int fromHold = Mathf.Min(total, AnnoWorld.Get(s.Cargo, "Coins"));
                AnnoWorld.Add(s.Cargo, "Coins", -fromHold);
                if (!DevTools.FreeBuild) Economy.Spend("Coins", total - fromHold);
                Net.Stock(site, im.K, -n);
                Net.Stock(site, "Coins", total);
                AnnoWorld.Add(s.Cargo, im.K, n);
                room -= n;
                Sites.TradeDone(site, total);
                done.Add(L.T("bought {0} {1} for {2} coins", n, Defs.Nice(im.K), total));
            }
            s.Cargo.RemoveAll(kv => kv.V <= 0);
            s.Last = done.Count > 0 ? L.T("At {0}: {1}", site.Name, string.Join(", ", done.ToArray())) : L.T("Nothing to trade at {0}", site.Name);
        }

        /// <summary>The hold goes to the warehouse; what does not fit stays aboard.</summary>
        static void Unload(ShipData s)
        {
            foreach (KV kv in s.Cargo) if (kv.V > 0) kv.V = Economy.Add(kv.K, kv.V);
            s.Cargo.RemoveAll(kv => kv.V <= 0);
        }

        // ---------- exploring ----------

        static void BeginExplore(ShipData s)
        {
            s.T = 0f;     // when nothing can start now, the next try comes after the harbor pause
            Vector3 dock; float yaw; DockOf(s, out dock, out yaw);
            if (dock == Vector3.zero) return;
            int seats = ScoutSeats(s.Kind) - Scouts.Crew(s.Id).Count;
            if (seats > 0) foreach (ZDO z in Scouts.FreeForShip(seats)) Scouts.Board(z, s.Id);
            ExploreNext(s, dock, true);
        }

        /// <summary>Charts a course from here to the nearest unexplored coast; home (or staying home) when none is left.</summary>
        static void ExploreNext(ShipData s, Vector3 from, bool atHome)
        {
            if (!Coast.BasinReady) { if (!atHome) { s.Phase = 13; s.T = 0f; } return; }
            Vector3 port, land;
            if (!Coast.ExploreSpot(from, visited, out port, out land))
            {
                s.Explore = false;
                s.Last = L.T("No unexplored coast left in reach");
                AnnoMode.Notify(L.T("'{0}' found no unexplored coast in reach", s.Name), null, null);
                if (!atHome) ChartHome(s, from);
                return;
            }
            visited.Add(Coast.CellKey(port));
            s.LX = land.x; s.LZ = land.z;
            s.PathSite = 0;
            if (atHome) s.Path.Clear();
            Chart(s, from, port, (sh, path) =>
            {
                // No way there: the next coast is tried after a pause (this one is skipped now).
                if (path == null) { sh.Phase = atHome ? 0 : 13; sh.T = 0f; return; }
                SetPath(sh, path);
                Sail(sh, 12);
            });
        }

        static void ArriveCoast(ShipData s)
        {
            s.Phase = 13; s.T = 0f; s.Dur = 0f;
            Vector3 land = new Vector3(s.LX, 0f, s.LZ);
            List<ZDO> crew = Scouts.Crew(s.Id);
            for (int i = 0; i < crew.Count; i++) Scouts.Land(crew[i], land + Spread(i));
            try { Fog.Reveal(land, 90f); } catch (Exception e) { Plugin.Quiet(e, "Ships.ArriveCoast"); }
            Sites.CheckDiscover(land, 150f);
            s.Last = crew.Count > 0 ? L.T("{0} scouts went ashore on a new coast", crew.Count) : L.T("Charted a new coast");
        }

        /// <summary>Waits for the scouts to be back at the landing spot (or too long), takes them aboard and sails on or home.</summary>
        static void AtCoast(ShipData s)
        {
            if (s.T < MinAshore) return;
            List<ZDO> crew = Scouts.Crew(s.Id);
            bool ready = crew.All(z => Scouts.IsAboard(z) || Scouts.AtBase(z, Scouts.PosOf(z)));
            if (!ready && s.T < MaxAshore) return;
            foreach (ZDO z in crew) if (!Scouts.IsAboard(z)) Scouts.Board(z, s.Id);
            Vector3 here = PoseOf(s);
            if (s.Explore) ExploreNext(s, here, false);
            else ChartHome(s, here);
        }

        static void ChartHome(ShipData s, Vector3 from)
        {
            Vector3 dock; float yaw; DockOf(s, out dock, out yaw);
            if (dock == Vector3.zero) { s.Phase = 13; s.T = 0f; s.Last = L.T("No harbor to return to"); return; }
            Chart(s, from, dock, (sh, path) =>
            {
                // Without a charted way home it sails straight.
                if (path == null) path = new List<Vector2> { new Vector2(from.x, from.z), new Vector2(dock.x, dock.z) };
                SetPath(sh, path);
                sh.PathSite = 0;
                Sail(sh, 14);
            });
        }

        /// <summary>The scouts aboard step ashore at the harbor (or the nearest land) and walk back to their lodge.</summary>
        static void DisembarkCrew(ShipData s)
        {
            List<ZDO> crew = Scouts.Crew(s.Id);
            if (crew.Count == 0) return;
            Harbor h = HomeOf(s);
            Vector3 at = h != null ? Coast.DockStart(h.E.Z) : Coast.Landing(PoseOf(s), AnnoWorld.Home);
            for (int i = 0; i < crew.Count; i++) Scouts.Disembark(crew[i], at + Spread(i));
        }

        static Vector3 Spread(int i)
        {
            float a = i * 2.39996f, r = 1.5f * Mathf.Sqrt(i);
            return new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
        }

        static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        // ---------- multiplayer ----------

        public static void Register(ZRoutedRpc r) { r.Register<ZPackage>(Rpc, OnShips); }

        /// <summary>Every 3 s the own ships go out to the other players; silent ones are dropped after 15 s.</summary>
        static void Share(float dt)
        {
            sendT -= dt;
            if (sendT > 0f) return;
            sendT = 3f;
            foreach (string k in Remote.Where(kv => Time.time - kv.Value.Recv > 15f).Select(kv => kv.Key).ToList()) Remote.Remove(k);
            if (!Col.Multi || ZRoutedRpc.instance == null) return;
            var p = new ZPackage();
            p.Write(1);
            p.Write(All.Count);
            foreach (ShipData s in All)
            {
                Vector3 dock; float yaw; DockOf(s, out dock, out yaw);
                p.Write(s.Id); p.Write(s.Kind); p.Write(s.Phase);
                p.Write(s.T); p.Write(s.Dur);
                p.Write(dock.x); p.Write(dock.y); p.Write(dock.z); p.Write(yaw);
                int n = HasPath(s.Phase) ? s.Path.Count / 2 : 0;
                p.Write(n);
                for (int i = 0; i < n * 2; i++) p.Write(s.Path[i]);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, p);
        }

        static void OnShips(long sender, ZPackage p)
        {
            if (sender == ZDOMan.GetSessionID() || !AnnoWorld.Loaded) return;
            try
            {
                if (p.ReadInt() != 1) return;
                string pre = sender + ":";
                var seen = new HashSet<string>();
                int count = p.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string key = pre + p.ReadInt();
                    RemoteShip r = new RemoteShip { Kind = p.ReadInt(), Phase = p.ReadInt(), T = p.ReadSingle(), Dur = p.ReadSingle() };
                    float x = p.ReadSingle(), y = p.ReadSingle(), z = p.ReadSingle();
                    r.Dock = new Vector3(x, y, z);
                    r.DockYaw = p.ReadSingle();
                    int n = p.ReadInt();
                    for (int j = 0; j < n; j++) { float px = p.ReadSingle(); r.Path.Add(new Vector2(px, p.ReadSingle())); }
                    r.Recv = Time.time;
                    Remote[key] = r;
                    seen.Add(key);
                }
                foreach (string k in Remote.Keys.Where(k => k.StartsWith(pre) && !seen.Contains(k)).ToList()) Remote.Remove(k);
            }
            catch (Exception e) { Plugin.Quiet(e, "Ships.OnShips"); }
        }
    }
}
