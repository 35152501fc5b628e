/*
 * Holds the simulated save state of each world and stores it as JSON under the config folder.
 * Entering a world other than the menu first saves the old state. OnWorld then builds a file key
 * from world name and uid, plus the player id for non-hosts, loads that file or its leftover .tmp,
 * and resets the dependent subsystems. Save writes a .tmp first, rotates backups of the current
 * file, then moves the temp file into place, and Tick calls it every 30 s of passed time. Helpers
 * give the home position, ground height, whether a point is live, nearby object counts, and
 * counters in KV lists that drop zero entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>Eine Siedlung im simulierten Welt-Spielstand.</summary>
    [Serializable]
    public class SiteData
    {
        public int Id, Kind, Banner, Personality, Seed, BuiltCount; public bool Cleared; public int ClearV, Look, Style, VillageV, PlanV, Paved, PavedDone; public bool PlazaDone;
        public float X, Y, Z;
        public bool Discovered, Scouted, Defeated, Built;
        public float Relation;
        public int Status;
        public int Pop, Houses;
        public float Growth;
        public float WarT, RaidT, PeaceT, RespawnT, TributeT;
        /// <summary>
        /// −1 is the value before any chief is set.
        /// </summary>
        public int Boss = -1;             // Haeuptling (Hero-Id)
        public string Name = "", Loc = "", Biome = "", Leader = "";
        public List<string> PlotRole = new List<string>();
        public List<int> PlotWant = new List<int>(), PlotLv = new List<int>(), PlotGrp = new List<int>(), NoUp = new List<int>();
        public List<float> RoadA = new List<float>(), RoadB = new List<float>();
        public List<string> News = new List<string>();
        // Wirtschaft
        public int Tier = 1;
        public List<KV> Stock = new List<KV>();
        public List<string> Makes = new List<string>(), Wants = new List<string>();
        // Garnison
        public List<KV> Garrison = new List<KV>(), GarrisonMax = new List<KV>();
        public float TradeValue;
        public bool PeaceOffered;
    }

    /// <summary>Eine Lieferung unterwegs.</summary>
    [Serializable]
    public class DeliveryData
    {
        public string Item;
        public int Amount;
        public float Due;
        public int From;
        public bool Loss;
    }

    /// <summary>Eine Mannschaft unterwegs: Handel, Pluendern, Brandschatzen.</summary>
    [Serializable]
    public class ExpeditionData
    {
        public int Id, Site, Kind;       // Kind: 0 Handel, 1 Plunder, 2 Brand
        public float X, Z, TX, TZ;
        public int State;                // 0 auf dem Weg, 1 wartet, 2 kehrt heim
        public List<int> Units = new List<int>();
        public List<KV> Enemies = new List<KV>();
        public float T, Wait;
        public List<KV> Cargo = new List<KV>();
        public string Label = "";
        public bool Warned, Watched;
        public int Ship, Sea;
        public float LX, LZ;
        /// <summary>
        /// Flat list: even indices hold x, odd indices z.
        /// </summary>
        public List<float> Path = new List<float>();   // x,z-Paare
        /// <summary>
        /// What the expedition marches on: an attack goes to a site, a raid to the town.
        /// </summary>
        public string Target => Kind == Expeditions.Attack ? "site" : "town";
    }

    [Serializable]
    public class WorldSave
    {
        public int Version = 1;
        public List<KV> Store = new List<KV>();
        public float Knowledge, KnowledgeTotal;
        public List<string> Techs = new List<string>();
        /// <summary>
        /// Source for NewId; it starts at 1, so the first id handed out is 1.
        /// </summary>
        public int NextId = 1;
        public bool SitesMade, HomeSet;
        public float HomeX, HomeZ, Clock;
        public List<SiteData> Sites = new List<SiteData>();
        public List<DeliveryData> Deliveries = new List<DeliveryData>();
        public List<ExpeditionData> Expeditions = new List<ExpeditionData>();
        public List<string> Log = new List<string>();
        public float ShipProgress;
        public string ColonyName = "";
        public List<KV> Relations = new List<KV>();
        public List<ShipData> Ships = new List<ShipData>();
        public List<int> ShipQueue = new List<int>();
        public int NextShip = 1;
        public float EventNext;
        public string EventId = "", EventLast = "";
        public float EventEnd, EventX, EventZ;
        public bool EventAccepted;
        public int EventTarget;
        public List<KV> EventOffers = new List<KV>();
        public bool SeaClansDone;
        public float FeastEnd = 0f, FeastNext = 0f;
        public List<ZoneData> Zones = new List<ZoneData>();
        public List<DelveData> Delves = new List<DelveData>();
        public List<HeroData> Heroes = new List<HeroData>();
        public List<LevelJob> LevelJobs = new List<LevelJob>();
        public List<PlanData> Plans = new List<PlanData>();
        public List<MemberData> Members = new List<MemberData>();
        public List<string> Trophies = new List<string>();          // trophy items mounted in the town (Kingdom.Trophies)
        public List<LandSpot> TownLand = new List<LandSpot>();      // remembered building spots of our land (Territory)
        public int TownBuildings;                                   // buildings the town has; 0 = not known
    }

    /// <summary>Ein gezeichnetes Bauplan-Stueck.</summary>
    [Serializable]
    public class PlanData
    {
        public int G;
        public float X, Y, Z, Yaw;
        public string D = "";
    }

    /// <summary>
    /// Der simulierte Welt-Spielstand: je Welt eine Datei (Mitspieler ohne Host-Rolle
    /// zusaetzlich je Spieler) im Ordner world. Im Menue ('menu') wird nichts geladen.
    /// </summary>
    public static class AnnoWorld
    {
        /// <summary>
        /// Never null: the field starts with an empty save, and a failed or empty read also gives
        /// an empty save.
        /// </summary>
        public static WorldSave Data = new WorldSave();
        /// <summary>
        /// Null until OnWorld sets Key; callers append the file extension.
        /// </summary>
        public static string BasePath => Key == null ? null : Path.Combine(Dir, Key);
        public static string Key, Dir;
        /// <summary>
        /// Gates Save and Tick, so nothing is written before a successful load or after a failed
        /// one.
        /// </summary>
        public static bool Loaded;
        static float saveT;
        /// <summary>
        /// Reset on each world load, so the first Save in a world always rotates the backups.
        /// </summary>
        static bool backedUp;

        public static void OnWorld(World w)
        {
            if (w == null || w.m_name == "menu") return;     // SpielMenu loest nichts aus
            try
            {
                // Runs before Key changes, so the previous world's state is written under its own
                // key.
                SaveLast();
                Dir = Path.Combine(BepInEx.Paths.ConfigPath, Plugin.DataFolder, "world");
                Directory.CreateDirectory(Dir);
                string nm = w.m_name;
                // Characters that are invalid in file names become '_'.
                foreach (char bad in Path.GetInvalidFileNameChars()) nm = nm.Replace(bad, '_');
                Col.Reset();
                Peers.Reset();
                Flows.Reset();
                // E.g. world "MyWorld" with uid 12345 gives "MyWorld_12345", and a non-host peer
                // with player id 7 gets "MyWorld_12345_p7".
                Key = nm + "_" + w.m_uid;
                if (!Col.Host) Key += "_p" + Col.PlayerId();
                backedUp = false;
                string file = BasePath + ".json";
                // Save deletes the .json before it moves the .tmp in, so an interrupted save can
                // leave only the .tmp; that file is read instead.
                if (!File.Exists(file) && File.Exists(file + ".tmp")) file += ".tmp";
                WorldSave first;
                if (!File.Exists(file)) first = new WorldSave();
                else first = MiniJson.Read<WorldSave>(File.ReadAllText(file)) ?? new WorldSave();
                Data = first;
                // A save that says sites were made but holds none is treated as not made.
                if (Data.SitesMade && Data.Sites.Count == 0) Data.SitesMade = false;
                Loaded = true;
                Fog.Load(BasePath + ".fog");
                // These resets run after Data is replaced, so the subsystems start from the newly
                // loaded state.
                Sites.Reset(); Expeditions.Reset(); Delves.Reset();
                Recipes.Reset(); Heroes.Reset(); Leveling.Reset();   // hartes Reset je Welt
                Features.NewSession();
                Ships.Reset(); Events.Reset();
                VillageZones.Reset(); Territory.Reset();
                Plugin.Log("[Welt] Anno-Stand geladen: " + Key + " (" + Data.Sites.Count + " Siedlungen, " + Data.Techs.Count + " Techs, Wissen " + Mathf.FloorToInt(Data.Knowledge) + ")");
            }
            catch (Exception e) { Plugin.Warn("Welt laden: " + e); Data = new WorldSave(); Loaded = false; Features.NewSession(); }
        }

        /// <summary>Uebernimmt den alten gemeinsamen Welt-Stand (ohne Spieler-Kennung) in den
        /// eigenen: Waren, Wissen, Techs und Koloniename.</summary>
        public static void ImportLegacy()
        {
            try
            {
                // Only player-specific keys take an import. Cutting from the last "_p" gives the
                // shared file, e.g. "MyWorld_12345_p7" reads "MyWorld_12345.json".
                if (Key == null || !Key.Contains("_p")) return;
                string old = Path.Combine(Dir, Key.Substring(0, Key.LastIndexOf("_p")) + ".json");
                if (!File.Exists(old)) return;
                WorldSave o = MiniJson.Read<WorldSave>(File.ReadAllText(old));
                if (o == null) return;
                // Goods are added to the current counts, knowledge keeps the larger value, techs
                // are merged without duplicates, and the colony name is taken only when the own
                // one is empty.
                foreach (KV k in o.Store) Add(Data.Store, k.K, k.V);
                Data.Knowledge = Mathf.Max(Data.Knowledge, o.Knowledge);
                Data.KnowledgeTotal = Mathf.Max(Data.KnowledgeTotal, o.KnowledgeTotal);
                foreach (string t in o.Techs) if (!Data.Techs.Contains(t)) Data.Techs.Add(t);
                if (string.IsNullOrEmpty(Data.ColonyName)) Data.ColonyName = o.ColonyName;
                Plugin.Log("[MP] alter Spielstand uebernommen: " + o.Store.Count + " Waren, " + o.Techs.Count + " Techs");
                Save();
            }
            catch (Exception e) { Plugin.Warn("Alten Stand uebernehmen: " + e.Message); }
        }

        /// <summary>Rollende Sicherung .bak1, .bak2, .bak3. Die bak1 wird hoechstens im
        /// 10-Minuten-Takt umgewaelzt, die erste Sicherung je Welt sofort.</summary>
        static void Backup(string file)
        {
            try
            {
                string bak1 = file + ".bak1";
                Features.Use("safety.backups");
                // Skips rotating when a backup was already made in this world and bak1 is under 10
                // minutes old.
                if (backedUp && File.Exists(bak1) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(bak1)).TotalMinutes < 10d) return;
                backedUp = true;
                // Runs for i = 3 and 2: bak2 replaces bak3, then bak1 moves to bak2, freeing bak1
                // for the copy.
                for (int i = 3; i > 1; i--)
                {
                    string from = file + ".bak" + (i - 1), to = file + ".bak" + i;
                    if (File.Exists(from))
                    {
                        if (File.Exists(to)) File.Delete(to);
                        File.Move(from, to);
                    }
                }
                File.Copy(file, bak1, true);
                // Sets the time explicitly so the 10-minute check counts from this backup.
                File.SetLastWriteTimeUtc(bak1, DateTime.UtcNow);
            }
            catch (Exception e) { Plugin.Warn("Backup: " + e.Message); }
        }

        public static void SaveLast()
        {
            // Each call-off has its own try, so a failure in one still lets the other and the save
            // run.
            try { Diplo.CallOff(); } catch (Exception e) { Plugin.Quiet(e, "Diplo.CallOff"); }
            try { Town.CallOff(); } catch (Exception e) { Plugin.Quiet(e, "Town.CallOff"); }
            Save();
        }

        public static void Save()
        {
            if (!Loaded || Key == null) return;
            try
            {
                string tmp = BasePath + ".json.tmp";
                // Writing to a temp file first means a failed write leaves the existing .json
                // untouched.
                File.WriteAllText(tmp, MiniJson.Write(Data));
                if (File.Exists(BasePath + ".json"))
                {
                    // The current file is copied into the backups before it is deleted and
                    // replaced.
                    Backup(BasePath + ".json");
                    File.Delete(BasePath + ".json");
                }
                File.Move(tmp, BasePath + ".json");
                // The fog map is saved together with the world state.
                Fog.Save();
            }
            catch (Exception e) { Plugin.Warn("Welt speichern: " + e.Message); }
        }

        public static void Tick(float dt)
        {
            if (!Loaded) return;
            Data.Clock += dt;
            saveT += dt;
            // Uses the dt given by the caller, so the 30 s follow whatever time the caller passes.
            if (saveT > 30f) { saveT = 0f; Save(); }
        }

        /// <summary>
        /// Post-increment returns the current value and stores the next one.
        /// </summary>
        public static int NewId() => Data.NextId++;

        public static void Note(string s)
        {
            // Entries get a local HH:mm stamp; only the newest 60 are kept and the oldest go
            // first.
            Data.Log.Add(DateTime.Now.ToString("HH:mm") + "  " + s);
            while (Data.Log.Count > 60) Data.Log.RemoveAt(0);
        }

        /// <summary>
        /// Loaded network objects within 32 m of p; 0 when its zone is not loaded, so nothing can
        /// be told about the place.
        /// </summary>
        public static int NearObjects(Vector3 p)
        {
            try
            {
                // 0 also comes back when the zone is unloaded or a call throws, so 0 cannot tell
                // an empty place from an unknown one.
                if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(p)) return 0;
                var seen = new HashSet<ZNetView>();
                // Sphere at ground height over all layers, triggers included. One object with
                // several colliders counts once through the HashSet.
                foreach (Collider c in Physics.OverlapSphere(new Vector3(p.x, Height(p), p.z), 32f, ~0, QueryTriggerInteraction.Collide))
                {
                    ZNetView nv = c.GetComponentInParent<ZNetView>();
                    if (nv != null && nv.IsValid()) seen.Add(nv);
                }
                return seen.Count;
            }
            catch (Exception e) { Plugin.Quiet(e, "AnnoWorld.NearObjects"); return 0; }
        }

        public static Vector3 Home
        {
            get
            {
                // Home is the mean position of valid buildings. The stored home moves only when
                // that mean drifts over 30 m. Without buildings, the player's position is stored
                // once; otherwise the stored point is kept, which is (0, 0) if nothing was ever
                // set.
                List<AnnoBuilding> list = AnnoBuilding.All.Where(b => b != null && b.Valid).ToList();
                if (list.Count > 0)
                {
                    Vector3 sum = Vector3.zero;
                    foreach (AnnoBuilding b in list) sum += b.transform.position;
                    sum /= list.Count;
                    if (!Data.HomeSet || new Vector2(sum.x - Data.HomeX, sum.z - Data.HomeZ).magnitude > 30f)
                    { Data.HomeX = sum.x; Data.HomeZ = sum.z; Data.HomeSet = true; }
                }
                else if (!Data.HomeSet && Player.m_localPlayer != null)
                {
                    Vector3 p = Player.m_localPlayer.transform.position;
                    Data.HomeX = p.x; Data.HomeZ = p.z; Data.HomeSet = true;
                }
                Vector3 home = new Vector3(Data.HomeX, 0f, Data.HomeZ);
                // Only x and z are stored; y is looked up fresh each time.
                home.y = Height(home);
                return home;
            }
        }

        public static float Height(Vector3 p)
        {
            float h = 0f;
            try
            {
                // Prefers the actual ground height in a loaded zone, then the generator's terrain
                // height, and finally returns the given y.
                if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(p) && ZoneSystem.instance.GetGroundHeight(p, out h)) return h;
            }
            catch (Exception e) { Plugin.Quiet(e, "AnnoWorld.cs:247"); }
            try
            {
                if (WorldGenerator.instance != null) return WorldGenerator.instance.GetHeight(p.x, p.z);
            }
            catch (Exception e) { Plugin.Quiet(e, "AnnoWorld.cs:248"); }
            return p.y;
        }

        /// <summary>
        /// 30 is the fallback water level when no ZoneSystem exists.
        /// </summary>
        public static float Water => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        /// <summary>Nur wahr, wenn die Zone geladen ist und im aktiven Bereich liegt.</summary>
        public static bool Live(Vector3 p)
        {
            try
            {
                // Any missing system, an unloaded zone or an exception counts as not live.
                if (ZoneSystem.instance == null || ZNetScene.instance == null || ZNet.instance == null) return false;
                if (!ZoneSystem.instance.IsZoneLoaded(p)) return false;
                return !ZNetScene.instance.OutsideActiveArea(p);
            }
            catch (Exception e) { Plugin.Quiet(e, "AnnoWorld.cs:263"); return false; }
        }

        public static int Get(List<KV> l, string k)
        {
            KV e = l.FirstOrDefault(x => x.K == k);
            // A missing key reads as 0.
            return e == null ? 0 : e.V;
        }

        public static void Set(List<KV> l, string k, int v)
        {
            KV e = l.FirstOrDefault(x => x.K == k);
            if (e == null)
            {
                // Setting a missing key to 0 adds nothing, and setting an existing key to 0
                // removes it, so Set leaves no zero entries.
                if (v != 0) l.Add(new KV(k, v));
                return;
            }
            e.V = v;
            if (v == 0) l.Remove(e);
        }

        /// <summary>
        /// Clamps at zero, e.g. 3 + (−5) gives 0, and the entry is removed.
        /// </summary>
        public static void Add(List<KV> l, string k, int d) => Set(l, k, Mathf.Max(0, Get(l, k) + d));
    }
}
