/*
 * Plugin entry point and the shared settings store for the mod. Awake publishes the instance in I.
 * Start then picks a ConfigFile: the attached city builder's when AttachCity has set one,
 * otherwise this plugin's own. It binds the settings into static ConfigEntry fields that other
 * classes read directly, copies the miniature look values into Miniature, applies the Harmony
 * patches and adds the AnnoMode and DevTools components. On quit the last pending world save is
 * written, and on destroy the patches are removed. Log, Warn and Quiet send text to this plugin's
 * logger, Quiet with a throttle per call site.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno
{
    /// <summary>
    /// BepInEx loads the class under the Guid, DisplayName and Version constants. Attribute
    /// arguments must be compile-time constants, which is why all three are const. The same Guid is
    /// the Harmony id in Start, so UnpatchSelf in OnDestroy removes exactly the patches made there.
    /// </summary>
    [BepInPlugin(Guid, DisplayName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "modmaker.worldedit";
        /// <summary>
        /// Also shown in the startup log line together with Version.
        /// </summary>
        public const string DisplayName = "World Edit";
        public const string CityGuid = "modmaker.valheimcitybuilder";

        // Config and resource folder name: our own when standalone, the city builder's when it is with us
        public static string DataFolder => CityMod ? "ValheimCityBuilder" : "WorldEdit";
        /// <summary>
        /// Starts false, and only AttachCity sets it true; nothing here sets it back. DataFolder
        /// and CityActive read it, and Start uses its value at bind time as the default for MiniOn.
        /// </summary>
        public static bool CityMod { get; private set; }
        /// <summary>
        /// Set only through AttachCity. When it holds a plugin other than this one, Start binds
        /// into that plugin's Config, and ContentDir resolves from that plugin's file location
        /// instead of this assembly's.
        /// </summary>
        public static BepInEx.BaseUnityPlugin CityPlugin { get; private set; }  // the loaded city builder plugin

        // City-builder options read its bundles and plans live when up, otherwise our own folder
        public static bool CityActive => CityMod && CityOn != null && CityOn.Value;
        /// <summary>
        /// Folder of the assembly that holds the content: the city builder's when one is attached,
        /// otherwise this plugin's own.
        /// </summary>
        public static string ContentDir
        {
            get
            {
                // Info.Location and Assembly.Location are file paths, so GetDirectoryName yields
                // the folder the file sits in. Any exception while reading them falls back to the
                // BepInEx plugin folder, so callers always get a path.
                try { return Path.GetDirectoryName(CityPlugin != null ? CityPlugin.Info.Location : typeof(Plugin).Assembly.Location); }
                catch { return Paths.PluginPath; }
            }
        }
        /// <summary>
        /// This must run before Start for Start to bind into the city builder's config file and to
        /// default MiniOn to on. A later call still switches DataFolder, ContentDir and CityActive,
        /// but the bindings stay in the file Start already chose.
        /// </summary>
        public static void AttachCity(BepInEx.BaseUnityPlugin city) { CityPlugin = city; CityMod = true; }
        /// <summary>
        /// Kept const because the BepInPlugin attribute takes it; it also appears in the startup
        /// log.
        /// </summary>
        public const string Version = "1.8.0";
        /// <summary>
        /// Section name shared by the nature-scale, tree height, grass, light and settler look
        /// entries, so they sit together in whichever config file is in use.
        /// </summary>
        public const string LookSection = "City Look";     // config section for the city look
        /// <summary>
        /// Shared as the bind default of FlatWorlds, OnlinePacks and WorldTerrain.
        /// </summary>
        public const string FlatDefault = "";

        /// <summary>
        /// Set in Awake. Log and Warn reach the logger through it with a null check, so their
        /// messages are dropped until Awake has run.
        /// </summary>
        public static Plugin I;
        /// <summary>
        /// Keys come from the Input System's Key enum, not the legacy KeyCode values, so code
        /// reading them has to query the Input System.
        /// </summary>
        public static ConfigEntry<Key> ToggleKey, ItemRuleKey, HeroKey;
        public static ConfigEntry<string> SettlerPrefab;
        public static ConfigEntry<float> ChopDamage;
        public static ConfigEntry<float> WorkRadius;
        public static ConfigEntry<int> CarryMax;
        public static ConfigEntry<int> ActiveArea;
        public static ConfigEntry<bool> SwingAnimation;
        public static ConfigEntry<bool> MiniOn;
        public static ConfigEntry<bool> AlwaysDay;
        public static ConfigEntry<float> DayTime;
        public static ConfigEntry<float> AnnoFov;
        public static ConfigEntry<bool> ClearWeather;
        public static ConfigEntry<bool> HideHud;
        public static ConfigEntry<bool> SupportLink;
        public const string KofiUrl = "https://ko-fi.com/modmaker";
        public const string DiscordUrl = "https://discord.gg/INVITE_CODE";
        public static ConfigEntry<string> FlatWorlds;   // extra world names with flat terrain
        public static ConfigEntry<bool> FlatAll;        // every world flat
        public static ConfigEntry<bool> FlatNewWorlds;  // worlds created with the mod are flat automatically
        public static ConfigEntry<float> FlatFactor;
        public static ConfigEntry<float> FlatRange;
        public static ConfigEntry<float> FieldGrow;
        public static ConfigEntry<bool> RegrowOn;
        public static ConfigEntry<bool> FogOn;
        public static ConfigEntry<bool> RaidsOn;
        public static ConfigEntry<bool> BossCamps;
        public static ConfigEntry<bool> EventsOn;
        public static ConfigEntry<float> UiScale;
        public static ConfigEntry<float> RegrowTime;
        public static ConfigEntry<bool> RoadsRequired;
        public static ConfigEntry<bool> Walkers;
        public static ConfigEntry<float> ResidentWork;
        public static ConfigEntry<bool> ClearStumps;
        public static ConfigEntry<int> MaxWalkers;
        public static ConfigEntry<int> CityPhysicsRate;
        public static ConfigEntry<bool> BuildingShadows;
        public static ConfigEntry<bool> FireSmoke;
        public static ConfigEntry<bool> GridOn;
        public static ConfigEntry<float> GridSize;
        public static ConfigEntry<float> MiniStrength;
        public static ConfigEntry<bool> SmallNature;
        public static ConfigEntry<NatureScale> NatureMode;
        public static ConfigEntry<TerrainStyle> NewWorldTerrain;   // style for worlds created with the mod
        public const bool TerrainUpdate = true;      // apply changed terrain again
        public static ConfigEntry<float> RoadWidth;
        public static ConfigEntry<float> BrushSize, BrushStrength;
        public static ConfigEntry<bool> BrushSquare;
        public static ConfigEntry<float> BrushAngle;
        public static ConfigEntry<bool> PlayerWar;
        public static ConfigEntry<bool> SquadBanners;
        public static ConfigEntry<float> EdAmount, EdStepH, EdDensity;
        public static ConfigEntry<string> EdTree, EdPaint, EdLine;
        public static ConfigEntry<bool> EdClearTrees, EdClearBushes, EdClearRocks, EdClearItems, EdClearPieces;
        public static ConfigEntry<bool> EdRealSize;
        // Read only by classes nothing in the running program starts (EdLog, EdSfx, ViewFlight,
        // LoadBudget); left unbound, so their readers take the default.
        public static ConfigEntry<bool> EdRecordLog, EdSounds, ViewTransition, SmoothFlight;
        public static ConfigEntry<float> EdSoundVol;
        public static ConfigEntry<bool> CreatorOn;            // the Creator mode (full world editor with own GUI)
        public static ConfigEntry<bool> CityOn;               // the city builder module of this plugin
        public static ConfigEntry<bool> CrLeftHidden, CrRightHidden;  // panel states persisted
        public static ConfigEntry<bool> DevToolsOn;           // the F8 dev tools module of this plugin
        public static ConfigEntry<int> CrViewDist;            // view distance slider in the Creator
        public static ConfigEntry<bool> CrPathAdapt;          // paths adapt to terrain
        public static ConfigEntry<float> CrLeftWidth, CrRightWidth;   // panel widths (drag the edge)
        public static ConfigEntry<Key> CrPanelsKey;           // hide all panels at once
        public static ConfigEntry<Key> CreatorKey;
        public static ConfigEntry<string> CrFence;
        public static ConfigEntry<string> CrFenceSides;  // "Line" or "Both" sides
        public static ConfigEntry<string> CrVegPreset, CrRockPreset;
        public static ConfigEntry<string> OnlinePacks;   // extra Thunderstore packages with blueprints
        public static ConfigEntry<bool> CrFenceCurve;
        public static ConfigEntry<int> CrFenceRows, CrFenceGap;
        public static ConfigEntry<float> CrFenceWidth, CrFenceSpacing;
        public static ConfigEntry<string> WorldTerrain;   // world name -> terrain style (Gentle/Valheim/Flat)
        public static ConfigEntry<float> GentleFactor;
        public static ConfigEntry<float> TerrainMaxChange;
        public static ConfigEntry<float> TreeHeightMin, TreeHeightMax;
        public static ConfigEntry<float> GrassScale;
        public static ConfigEntry<bool> AnnoLight;
        public static ConfigEntry<bool> HumanSettlers;
        public static ConfigEntry<bool> AutoDefense;

        // the whole city and creator UI is hidden (for screenshots)
        public static bool UiHidden;

        /// <summary>
        /// Created only in Start. It stays null if the plugin is destroyed before Start has run,
        /// which is why OnDestroy uses a null check.
        /// </summary>
        Harmony harmony;
        /// <summary>
        /// The file every entry was bound into, stored so code outside Start can reach the same
        /// file. It is null until Start runs.
        /// </summary>
        public static ConfigFile Cfg;

        void Awake()
        {
            I = this;
        }

        void Start()
        {
            // the city builder keeps its settings in its own file, so every city option keeps its
            // value there; standalone we use our own file
            var cfg = CityPlugin != null && CityPlugin != this ? CityPlugin.Config : Config;
            Cfg = cfg;

            // BepInEx matches stored values by section and key. Renaming a section or key here
            // makes the stored value unreachable, and the default applies again; this holds for
            // every Bind in this method.
            ToggleKey = cfg.Bind("Steuerung", "AnnoAnsicht", Key.F7,
                "Key that switches between the top-down city view and the Viking view");
            ItemRuleKey = cfg.Bind("Steuerung", "ItemRule", Key.L,
                "In the inventory: hover an item and press this key to choose whether it stays with your Viking or goes to the warehouse in the city view");
            HeroKey = cfg.Bind("Steuerung", "Helden", Key.H,
                "In the normal game: all your heroes nearby follow you, press again and they wait");
            SettlerPrefab = cfg.Bind("Siedler", "Prefab", "Dverger", "Vanilla-Prefab, das als Siedler-Modell benutzt wird");
            ChopDamage = cfg.Bind("Siedler", "HackSchaden", 25f, "Hack-Schaden pro Schlag eines Holzfaellers");
            WorkRadius = cfg.Bind("Siedler", "Arbeitsradius", 35f, "Radius um die Huette, in dem gearbeitet wird (Meter)");
            CarryMax = cfg.Bind("Siedler", "Traglast", 20, "Wie viel Holz ein Arbeiter traegt, bevor er ins Lager geht");
            ActiveArea = cfg.Bind("Welt", "AktiverBereich", 2,
                "How many 64 m zones around your Viking are fully simulated (Valheim: 1). 2 = soldiers, scouts and creatures up to ~160 m from your Viking keep moving. Higher costs performance.");
            SwingAnimation = cfg.Bind("Siedler", "SchlagAnimation", true, "Siedler spielen beim Hacken ihre Angriffsanimation");
            // The default is CityMod at the moment of binding, so the tilt-shift look starts on by
            // default only when a city builder was attached before Start. A value already stored
            // in the file wins either way.
            MiniOn = cfg.Bind("Optik", "Miniatur", CityMod, "Tilt-Shift-Miniatur-Look in der Stadtansicht (F9)");
            MiniStrength = cfg.Bind("Optik", "MiniaturStaerke", 1f, "Staerke des Miniatur-Looks (0.2 - 1.5)");
            AlwaysDay = cfg.Bind("Welt", "ImmerTag", true, "Haelt die Tageszeit auf Mittag");
            DayTime = cfg.Bind("Welt", "Tageszeit", 0.42f, "Feste Tageszeit fuer ImmerTag (0.5 = Mittag, 0.42 = Vormittag mit schoenen Schatten)");
            AnnoFov = cfg.Bind("Optik", "Sichtfeld", 32f, "Kamera-Sichtfeld in der Stadtansicht (klein = Teleobjektiv-Look)");
            ClearWeather = cfg.Bind("Optik", "KlaresWetter", true, "In der Stadtansicht immer klares Wetter");
            HideHud = cfg.Bind("Optik", "ValheimHudAus", true, "Valheims HUD in der Stadtansicht ausblenden");
            SupportLink = cfg.Bind("UI", "ShowSupportLink", true,
                "Show the Ko-fi and Discord buttons at the bottom left of the city view");
            FlatWorlds = cfg.Bind("Welt", "FlacheWelten", FlatDefault, "Extra world names with flat terrain (comma separated). Names containing flat or flach are flat automatically. Only for NEW worlds!");
            FlatAll = cfg.Bind("Welt", "AlleWeltenFlach", false, "Jede Welt flach machen (Vorsicht bei bestehenden Welten)");
            FlatNewWorlds = cfg.Bind("Welt", "NeueWeltenFlach", true,
                "Worlds you create while this mod is installed get flat terrain automatically (their names are added to FlacheWelten). Existing worlds stay untouched.");
            NewWorldTerrain = cfg.Bind("Welt", "NewWorldTerrainStyle", TerrainStyle.Gentle,
                "Terrain for worlds you create with the mod: Gentle = rolling hills, easy to build on (default, see GentleFactor). Valheim = natural Valheim terrain, your Vikings level village zones for your town. Flat = easy building, mountains stay");
            RoadWidth = cfg.Bind("Bauen", "RoadWidth", 0f,
                "Width of freehand roads in meters (0 = Valheim's normal width). Freehand = grid off (G). In the city view: [ and ] or the buttons in the Roads bar");
            BrushSize = cfg.Bind("Welt", "TerrainBrushSize", 6f, "Terrain tools: brush radius in meters (2 - 60)");
            BrushStrength = cfg.Bind("Welt", "TerrainBrushStrength", 0.5f, "Terrain tools: brush strength (0.1 - 4)");
            BrushSquare = cfg.Bind("Welt", "TerrainBrushSquare", false, "Terrain tools: square brush instead of round (B)");
            BrushAngle = cfg.Bind("Welt", "TerrainBrushAngle", 0f,
                "World editor: angle of the square brush in degrees (R / Shift+R). 0 and 45 run straight along the terrain grid");
            PlayerWar = cfg.Bind("Multiplayer", "AllowWarBetweenPlayers", true,
                "Other players can declare war on you (and you on them). Off: nobody can declare war on you, your town stays protected");
            EdAmount = cfg.Bind("Welt", "EditorAmount", 15f, "World editor: height/depth in meters for raise, lower, mountain, hill, mesa, crater, wall, canyon (1 - 100)");
            EdStepH = cfg.Bind("Welt", "EditorTerraceStep", 4f, "World editor: terrace step height in meters (1 - 20)");
            EdDensity = cfg.Bind("Welt", "EditorDensity", 0.6f, "World editor: forest/rock density (0.1 - 2)");
            EdTree = cfg.Bind("Welt", "EditorTreeType", "Biome", "World editor: tree type for the forest brush (Biome, Beech, Oak, Birch, Fir, Pine)");
            EdPaint = cfg.Bind("Welt", "EditorPaint", "Grass", "World editor: paint type (Grass, Dirt, Paved, Cultivated)");
            EdLine = cfg.Bind("Welt", "EditorLineMode", "Ramp", "World editor: line tool mode (Ramp, Wall, Canyon, River)");
            EdClearTrees = cfg.Bind("Welt", "EditorClearTrees", true, "World editor: the clear brush removes trees, logs and stumps");
            EdClearBushes = cfg.Bind("Welt", "EditorClearBushes", true, "World editor: the clear brush removes bushes and plants");
            EdClearRocks = cfg.Bind("Welt", "EditorClearRocks", true, "World editor: the clear brush removes rocks");
            EdClearItems = cfg.Bind("Welt", "EditorClearItems", true, "World editor: the clear brush removes items lying on the ground (wood, stone, drops)");
            EdClearPieces = cfg.Bind("Welt", "EditorClearPieces", false, "World editor: the clear brush also removes built pieces (fences, walls, single pieces). City buildings stay - demolish them in the city view");
            EdRealSize = cfg.Bind("Welt", "EditorRealSize", true, "World editor: show trees and rocks at their real size while the editor is open");
            CreatorOn = cfg.Bind("Creator", "Enabled", true,
                "Creator mode: the full world editor with its own interface (for building whole maps). Off = the key does nothing");
            CreatorKey = cfg.Bind("Creator", "Key", Key.F6, "Key that opens and closes the Creator mode");
            CityOn = cfg.Bind("Modules", "CityBuilder", true,
                "City builder (city view with economy, settlers, buildings). Off = the city key does nothing, e.g. if you only build maps with World Edit. Towns you already have keep running");
            DevToolsOn = cfg.Bind("Modules", "DevTools", false,
                "Dev tools window on F8 (test helpers like free building). Off = F8 does nothing");
            CrPanelsKey = cfg.Bind("Creator", "PanelsKey", Key.H, "Key that hides and shows all Creator panels at once (free view)");
            CrLeftWidth = cfg.Bind("Creator", "LeftPanelWidth", 238f, "Width of the tool palette on the left (64 = icons only). Drag its edge in the game");
            CrRightWidth = cfg.Bind("Creator", "RightPanelWidth", 380f, "Width of the settings panel on the right. Drag its edge in the game");
            CrLeftHidden = cfg.Bind("Creator", "LeftPanelHidden", false, "Tool palette hidden");
            CrRightHidden = cfg.Bind("Creator", "RightPanelHidden", false, "Settings panel hidden");
            CrPathAdapt = cfg.Bind("Creator", "PathsAdaptToTerrain", true,
                "Creator: paths adapt to the terrain - ramps cut into hills, a stone tunnel where it gets too steep, bridges over gaps and water. Also after you change the terrain on a path");
            CrViewDist = cfg.Bind("Creator", "ViewDistance", 1, "Creator view distance: 0 = normal (like the game), 1 = far, 2 = extreme (needs a strong PC). Only while the Creator is open");
            CrFence = cfg.Bind("Creator", "LineType", "Wood fence", "Creator line tool: what is placed along the line");
            CrFenceCurve = cfg.Bind("Creator", "LineCurved", true, "Creator line tool: smooth curves through the points (true) or straight pieces with corners (false)");
            CrFenceSides = cfg.Bind("Creator", "LineSides", "Line", "Creator line tool: on the line itself (Line) or on both sides of it (Both), e.g. along a path");
            CrFenceWidth = cfg.Bind("Creator", "LineSideDistance", 3f, "Creator line tool: distance of each side from the line when both sides are used, in meters");
            CrFenceRows = cfg.Bind("Creator", "LineRows", 1, "Creator line tool: how many rows high walls are stacked");
            CrFenceGap = cfg.Bind("Creator", "LineGapEvery", 0, "Creator line tool: leave a gap (or a gate) every N pieces, 0 = closed");
            CrFenceSpacing = cfg.Bind("Creator", "LineSpacing", 6f, "Creator line tool: distance between torches, lanterns and posts in meters");
            CrVegPreset = cfg.Bind("Creator", "VegetationPreset", "Meadow mix", "Creator vegetation brush: name of the preset in use");
            CrRockPreset = cfg.Bind("Creator", "RockPreset", "Boulders", "Creator rock brush: preset in use");
            OnlinePacks = cfg.Bind("Creator", "OnlineThunderstorePacks", FlatDefault,
                "Extra Thunderstore packages with blueprint files for the blueprint gallery, as Author/Package, comma separated (OverDrive/BiomeBlueprints is always there)");
            WorldTerrain = cfg.Bind("Welt", "WorldTerrain", FlatDefault,
                "Terrain style per world (filled in automatically when you create a world, e.g. MyWorld=Gentle). Only change this for worlds you have not built in yet!");
            TerrainMaxChange = cfg.Bind("Welt", "TerrainMaxHeightChange", 100f,
                "How far the terrain tools can raise or lower the ground from its original height, in meters (Valheim itself allows only 8). Everyone on a server needs the mod; without it the ground shows at most 8 m of change");
            GentleFactor = cfg.Bind("Welt", "GentleFactor", 0.35f,
                "Gentle terrain: how much of the hills stays (0.35 = 35% of the normal height)");
            FlatFactor = cfg.Bind("Welt", "FlachFaktor", 0.01f, "Wie stark Huegel im Flachland bleiben (0.2 = auf 20% gestaucht)");
            FlatRange = cfg.Bind("Welt", "FlachBis", 70f, "Bis zu dieser Hoehe ueber dem Meer wird gestaucht, darueber bleiben Berge hoch");
            FieldGrow = cfg.Bind("Felder", "Wachstumszeit", 150f, "Sekunden bis eine Feldpflanze reif ist");
            UiScale = cfg.Bind("Interface", "UiScale", 1f, "Size of the city-builder interface (1 = automatic for your resolution)");
            FogOn = cfg.Bind("Welt", "Nebel", true, "Unexplored land is covered by clouds in the city view (scouts uncover it)");
            RaidsOn = cfg.Bind("Welt", "Ueberfaelle", true, "Clans at war and hostile tribes raid your settlement");
            EventsOn = cfg.Bind("Welt", "Ereignisse", true, "Random events: fire, harvest festival, travelling merchant, thief, blood moon, treasure");
            BossCamps = cfg.Bind("Welt", "BossLager", true, "Bosses live in guarded camps and are defeated with your army (summoning at the altar is off)");
            RegrowOn = cfg.Bind("Wirtschaft", "Nachwachsen", true, "Baeume, Steine, Beeren und Wild kommen rund um die Huetten nach");
            RegrowTime = cfg.Bind("Wirtschaft", "BaumWachstum", 240f, "Sekunden bis ein nachgewachsener Setzling ein Baum ist");
            RoadsRequired = cfg.Bind("Wirtschaft", "Strassenpflicht", true, "Gebaeude brauchen einen Weg zum Lager");
            Walkers = cfg.Bind("Wirtschaft", "BewohnerLaufen", true, "Bewohner spazieren durch die Siedlung");
            ResidentWork = cfg.Bind("Wirtschaft", "BewohnerRaeumTempo", 0.5f,
                "How fast free residents clear marked areas compared to trained workers (0.5 = half speed)");
            ClearStumps = cfg.Bind("Bauen", "StuempfeEntfernen", true,
                "Clearing an area also removes the stumps of felled trees (lumberjacks regrow trees on stumps)");
            MaxWalkers = cfg.Bind("Performance", "MaxStrollingResidents", 15,
                "How many residents stroll through town at most (they are only decoration, fewer = more FPS)");
            CityPhysicsRate = cfg.Bind("Performance", "CityViewPhysicsRate", 30,
                "Physics steps per second in the city view (Valheim uses 50). Lower = more FPS in big towns. 0 = don't change");
            SquadBanners = cfg.Bind("Militaer", "SquadBanners", true,
                "City view: a clickable banner above each of your squads. Click selects the whole squad, Shift+click adds it");
            AutoDefense = cfg.Bind("Militaer", "AutoVerteidigung", true,
                "Idle soldiers attack raiders and monsters that come close to your buildings on their own");
            BuildingShadows = cfg.Bind("Performance", "BuildingShadows", true,
                "The mod's building pieces cast shadows. Off saves a lot in big towns (the sun's shadow map draws every piece a second time)");
            FireSmoke = cfg.Bind("Performance", "FireSmoke", true,
                "Fires and torches in the mod's buildings make smoke. Off saves physics objects");
            // Only these two entries get a change handler in this method, so changing shadows or
            // smoke while the game runs re-applies RenderTweaks at once. The other entries have no
            // handler attached here.
            BuildingShadows.SettingChanged += (s, e) => RenderTweaks.ApplyAll();
            FireSmoke.SettingChanged += (s, e) => RenderTweaks.ApplyAll();
            GridOn = cfg.Bind("Bauen", "Raster", true, "Gebaeude am Raster ausrichten (G)");
            GridSize = cfg.Bind("Bauen", "RasterGroesse", 2f, "Rastergroesse in Metern");
            SmallNature = cfg.Bind(LookSection, "SmallNature", true,
                "City-builder scale: small trees, smaller rocks and bushes, short grass");
            NatureMode = cfg.Bind(LookSection, "SmallNatureWhen", NatureScale.CityViewOnly,
                "When trees, rocks and grass are small: CityViewOnly = small in the city view, full Valheim size when you play your Viking. Always = small everywhere. Off = never");
            TreeHeightMin = cfg.Bind(LookSection, "TreeHeightMin", 9f, "Smallest tree height in meters");
            TreeHeightMax = cfg.Bind(LookSection, "TreeHeightMax", 14f, "Tallest tree height in meters");
            GrassScale = cfg.Bind(LookSection, "GrassScale", 0.5f, "Grass height factor (1 = Valheim default)");
            AnnoLight = cfg.Bind(LookSection, "AnnoLight", true,
                "Warm sunlight, less fog and saturated colors in the city view");
            // A stored pair of exactly 5.5 and 9 is moved to 9 and 14, the defaults bound just
            // above. Any other pair, for example 5.5 with 10, is left alone. Approximately keeps
            // float rounding from missing the match, and the check must follow both binds so that
            // Value holds the stored numbers.
            if (Mathf.Approximately(TreeHeightMin.Value, 5.5f) && Mathf.Approximately(TreeHeightMax.Value, 9f))
            {
                TreeHeightMin.Value = 9f;
                TreeHeightMax.Value = 14f;
            }
            HumanSettlers = cfg.Bind(LookSection, "HumanVikings", true, "Settlers and residents are human Vikings (clothes by tier) instead of Dvergr");
            // Both values are copied once, at start; nothing in this method pushes later changes
            // of MiniOn or MiniStrength into Miniature.
            Miniature.Enabled = MiniOn.Value;
            Miniature.Strength = MiniStrength.Value;

            // Patches go on only after every Bind above, so patched code that reads these static
            // entries does not meet a null field.
            harmony = new Harmony(Guid);
            Patches.Apply(harmony);

            // Both components are added to the plugin's own GameObject, so they are created only
            // after the settings exist and are destroyed together with it.
            gameObject.AddComponent<AnnoMode>();   // our own tiny updater
            gameObject.AddComponent<DevTools>();   // F8 dev tools window

            // The last step, so this line appears only when binding, patching and component setup
            // all ran without throwing.
            Logger.LogInfo($"{DisplayName} {Version} geladen");
        }

        // Write the last pending save when the game quits
        void OnApplicationQuit()
        {
            // A failure is routed through Quiet, so quitting goes on. The location string gives
            // this spot its own throttle entry.
            try { AnnoWorld.SaveLast(); }
            catch (Exception e) { Quiet(e, "Plugin.cs:153"); }
        }

        /// <summary>
        /// Unity calls this when the plugin's GameObject is destroyed, including at shutdown.
        /// </summary>
        void OnDestroy()
        {
            // Removes every patch made under this plugin's Harmony id; other plugins' patches on
            // the same methods stay.
            harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Null-conditional on I, so a call made before Awake is dropped silently instead of
        /// throwing.
        /// </summary>
        public static void Log(string s) => I?.Logger.LogInfo(s);

        // Per-spot throttle: every call site writes once now, then at most once a minute
        static readonly System.Collections.Generic.Dictionary<string, int> quietNext =
            new System.Collections.Generic.Dictionary<string, int>();

        // Failure that the game carries on without - logged so it is findable, but throttled per
        // call site so a failure in a per-frame loop cannot flood the log (the spot is part of
        // the message)
        public static void Quiet(Exception e, string where = "AnnoMode")
        {
            // The outer catch swallows anything, even a failing logger, so reporting one failure
            // can never raise another in the caller.
            try
            {
                // Milliseconds since system start. The value wraps around, so the check below
                // compares a difference instead of comparing the two values directly.
                int now = Environment.TickCount;
                // The dictionary itself is not thread-safe; the lock lets Quiet be called from
                // worker threads as well as the main thread.
                lock (quietNext)
                {
                    // next is the earliest tick at which this spot may log again. For example, a
                    // first failure at now 1000 logs and stores 61000. One at 30000 gives 30000 -
                    // 61000 = -31000, so it returns. One at 61000 gives 0, logs again and stores
                    // 121000. A spot never seen before has no entry and always logs. Subtracting
                    // in the default unchecked context keeps the test right across the TickCount
                    // wrap.
                    if (quietNext.TryGetValue(where, out int next) && now - next < 0) return;
                    // Written inside the same lock as the check, so two threads failing at the
                    // same spot at once cannot both pass.
                    quietNext[where] = now + 60000;
                }
                // Logged after the lock is released, so the logger never runs while holding it.
                // Only the exception type and message are kept, not the stack trace.
                Warn("[caught] " + where + ": " + e.GetType().Name + ": " + e.Message);
            }
            catch { }
        }
        public static void Warn(string s) => I?.Logger.LogWarning(s);
    }

}
