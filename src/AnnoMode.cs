/*
 * Runs a top-down city and Creator mode on top of a Valheim session as a single MonoBehaviour. Its
 * work is driven from Update, which returns early and switches the mode off whenever the local
 * player, scene or game camera is missing. Each frame, Update ticks the world, colony and editor
 * subsystems, reads the toggle and hotkeys, and then hands control to the update method of the
 * current tool. Camera state (Focus, yaw, dist) is kept in static fields, so static callers such
 * as RemoteCamera and RemoteTeleport can move the view without the instance. CityPhysics changes
 * Time.fixedDeltaTime and remembers the old value, so an "on" call must be followed by an "off"
 * call to restore it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        /// <summary>
        /// Update calls SetActive(false) on the first frame the game is no longer available, so
        /// this flag never stays set outside a running session.
        /// </summary>
        public static bool Active;
        /// <summary>
        /// RemoteCamera and RemoteTeleport always set this together with focusTarget to the same
        /// point.
        /// </summary>
        public static Vector3 Focus;
        private static Vector3 focusTarget;
        /// <summary>
        /// RemoteCamera sets dist and distTarget to the same clamped value, between 4 and MaxDist.
        /// </summary>
        private static float yaw, dist, distTarget;
        private static float baseFov = -1f;
        /// <summary>
        /// RemoteCamera clamps against 4, not against this value.
        /// </summary>
        private const float MinDist = 15f;
        /// <summary>
        /// In the Creator the zoom limit comes from the view-distance setting, otherwise it is
        /// 380.
        /// </summary>
        private static float MaxDist { get { return Creator ? CrView.MaxZoom : 380f; } }
        private AnnoBuilding hoverBuilding;
        private Tool tool = Tool.None;
        private BDef selected;
        private float placeYaw;
        private float rotHeld;
        private GameObject ghost;
        private Blueprint plan;
        private string planName;
        private int variant;
        private bool blocked, fogBlocked;
        private Vector3 placePoint;
        private List<Blockers.Hit> blockHits;
        private Roads.RDef road;
        private bool roadStarted;
        private List<Vector3> levelCells;
        private float levelY, levelMid, levelLo, levelHi;
        private int levelSkipped;
        private Vector3 roadStart;
        private bool patrolPick;
        private bool dragging;
        private Vector2 dragStart;
        private string hoverText;
        private bool initDone;
        /// <summary>
        /// Starts 12 px from the left and 100 px from the top, 224 px wide and 350 px tall.
        /// </summary>
        private Rect panelRect = new Rect(12f, 100f, 224f, 350f);

        /// <summary>
        /// Awake sets this, so it refers to the most recently awakened instance.
        /// </summary>
        public static AnnoMode Instance;
        public static float PitchOverride = float.NaN;
        /// <summary>
        /// Countdown in seconds, decreased by dt in WorldTick; when it reaches zero it is reset to
        /// 5 and Flat.CheckKey runs.
        /// </summary>
        private static float worldKeyT;
        /// <summary>
        /// VikingHome returns this point, and reports success only while the mode is Active and
        /// haveVikingHome is set.
        /// </summary>
        private static Vector3 vikingHome;
        private static Quaternion vikingRot;
        private static bool haveVikingHome;
        /// <summary>
        /// CityPhysics keeps the fixed step it replaced here, and the step it set in ourFixed; both
        /// are -1 or 0 when nothing is pending to restore.
        /// </summary>
        private static float savedFixed;
        private static float ourFixed;
        /// <summary>
        /// ResetFall does nothing while this is null.
        /// </summary>
        private static readonly FieldInfo fiMaxAir;
        public static float NoFallUntil;
        private const float HeldRange = 150f;
        private static float anchorT;
        private static bool anchorOk;
        private static Vector3 anchorPos = Vector3.positiveInfinity;
        private static bool flatTipShown;
        private float loadWaitT;
        private float freeMissingT;
        private bool selViking;
        private static string foreignHover;
        private static LineRenderer orderRing;
        private static float orderUntil;
        private static readonly List<Rect> uiRects = new List<Rect>();
        private static readonly List<Rect> uiNext = new List<Rect>();
        private string tab;
        private bool storageOpen;
        private Vector2 bpScroll;
        private string tip;
        private BDef tipDef;
        private Rect tipAnchor;
        private float trayTop;
        private static bool uiTyping;
        /// <summary>
        /// The eight category names, in display order.
        /// </summary>
        internal static readonly string[] Cats = { "Residences", "Raw Materials", "Production", "Roads", "Military", "Harbor", "Public", "Blueprints" };
        private static readonly string[] StorageGoods = { "Wood", "Stone", "Flint", "Coins", "Resin", "Raspberry", "Blueberries", "Mushroom", "Honey", "RawMeat", "DeerMeat", "CookedMeat", "CookedDeerMeat", "FishCooked", "Carrot", "Barley", "BarleyFlour", "Bread", "MeadHealthMinor", "Coal", "LeatherScraps", "DeerHide", "SpearFlint", "ShieldWood" };
        private static readonly List<Note> notes = new List<Note>();
        public static bool Hints = true;
        private static readonly List<int> uiLayerNext = new List<int>();
        private static readonly List<int> uiOrderNext = new List<int>();
        private static int terrainMask;
        public static readonly Dictionary<string, Rect> Named = new Dictionary<string, Rect>();
        public static float PortraitBarY;
        public static float PortraitTopY;
        private int storageTab;
        private int storagePage;
        private const int OtherPage = 25;
        private static GUIStyle wrapC;
        private static GUIStyle wrapL;
        private int dismissArm;
        private float dismissT;
        private const float SelRowH = 30f;
        private const int SelMaxRows = 8;
        private Vector2 selScroll;
        private Rect mapRect;
        private static Texture2D heartTex;
        private static Texture2D bubbleTex;
        private static readonly Dictionary<AnnoBuilding, LabelInfo> labelInfo = new Dictionary<AnnoBuilding, LabelInfo>();
        private static float labelPrune;
        private const float SquadBannerRange = 300f;
        private const float SquadBannerHeight = 3.4f;
        private static readonly Color SquadColor = new Color(0.45f, 0.7f, 1f);
        private static readonly Color HeroColor = new Color(1f, 0.55f, 0.25f);
        /// <summary>
        /// Parallel to CrBiomeNames: entry i of one names entry i of the other, nine each;
        /// Biome.None pairs with "Original".
        /// </summary>
        public static readonly Heightmap.Biome[] CrBiomes = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth, Heightmap.Biome.None };
        private static readonly string[] CrBiomeNames = { "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North", "Original" };
        private bool crBiomeDrag;
        private Vector3 crBiomeA;
        public static bool BpbOpen;
        public static string BpbTab = "mine";
        private string bpbSource;
        private Vector2 bpbScroll;
        private bool bpbTyping;
        private int bpbSize;
        private int bpbSort;
        private const int SmallPieces = 40;
        private static Color DarkFill = new Color(0.11f, 0.1f, 0.09f, 1f);
        /// <summary>
        /// Each entry is a pair: a key first, then the label shown for it.
        /// </summary>
        private static readonly string[][] VhOrders = { new[] { "order_downloads", "Most downloaded" } };
        private Clip clip;
        private Clip lastClip;
        private float pasteYaw;
        private GameObject pasteGhost;
        private float pasteRecheck;
        private int pasteBlocked;
        private HashSet<int> moveGroups;
        private Vector3? remotePivot;
        private bool areaStarted;
        private Vector3 areaStart;
        private bool zoneStarted;
        private Vector3 zoneStart;
        private Rect zoneRect;
        private bool zoneOk;
        private float zoneH;
        private string zoneWhy;
        private static Material ghostMat;
        private static LineRenderer ring;
        private bool ringWanted;
        private float rangeT;
        private int rangeCount;
        private string rangeNote;
        private HuntGrounds.Info huntInfo;
        private AnnoBuilding upgradeGhostFor;
        private float upgradeGhostSeen;
        private float upgradeGhostT;
        public const string CoRpc = "WorldEditPresence";
        private const int CoVer = 1;
        /// <summary>
        /// Keyed by a long peer id.
        /// </summary>
        public static readonly Dictionary<long, CoPeer> CoPeers = new Dictionary<long, CoPeer>();
        private static ZRoutedRpc coRegOn;
        private static float coSendT;
        private static float coBeatT;
        private static bool coSentOn;
        private static string coLastSig;
        private static string coAct;
        private static int coActN;
        /// <summary>
        /// Six colours.
        /// </summary>
        private static readonly Color[] CoPal = { new Color(0.4f, 0.8f, 1f), new Color(1f, 0.55f, 0.3f), new Color(0.6f, 1f, 0.45f), new Color(0.95f, 0.5f, 0.95f), new Color(1f, 0.9f, 0.35f), new Color(0.55f, 0.6f, 1f) };
        private const float AdGrade = 0.33f;
        private const float AdTunnel = 5.6f;
        private const float AdBridge = 2.2f;
        private const float AdTunH = 4f;
        public const string AutoKey = "cb_auto";
        public const string TunKey = "cb_tun";
        private bool crAdapting;
        private static string crAutoSig;
        private static bool crTunFlag;
        /// <summary>
        /// A fixed buffer of 64 colliders, shared by every user of this static field.
        /// </summary>
        private static readonly Collider[] tunHits = new Collider[64];
        public const string BpKey = "cb_bp";
        public const string BpYawKey = "cb_bpyaw";
        private CrUnit crHov;
        private LineRenderer crHovLR;
        private bool crMoving;
        private bool crBoxing;
        private bool crPressed;
        private float crRefreshT;
        private Vector2 crBoxA;
        private Vector2 crBoxAUi;
        private Vector3 crMoveFrom;
        private Vector3 crMovePivot;
        private float crMoveYaw;
        private float crMoveLift;
        private List<float> crFloors;
        private string crStamp;
        private GameObject crStampGhost;
        private float crStampYaw;
        private bool crStampNature;
        private static FieldInfo fCrInstances;
        private static int crSelMask;
        private static readonly Color CrSelColor = new Color(0.961f, 0.816f, 0.478f, 1f);
        private static readonly Color CrHovColor = new Color(1f, 1f, 1f, 0.7f);
        private static readonly Color CrPipColor = new Color(0.4f, 0.9f, 1f, 1f);
        private LineRenderer crAllLR;
        /// <summary>
        /// Parallel to SculptNames, seven entries each; the same seven names also open EdNames in
        /// the same order.
        /// </summary>
        private static readonly Ed[] SculptEds = { Ed.Raise, Ed.Lower, Ed.Smooth, Ed.Flatten, Ed.Roughen, Ed.Terrace, Ed.Peak };
        private static readonly string[] SculptNames = { "Raise", "Lower", "Smooth", "Flatten", "Roughen", "Terrace", "Peak" };
        /// <summary>
        /// Parallel to FormTips: FormTips[i] describes FormNames[i], eight each.
        /// </summary>
        private static readonly string[] FormNames = { "Hill", "Mountain", "Mesa", "Crater", "Lake", "Ridge", "Canyon", "Ramp" };
        private static readonly string[] FormTips = { "A round, soft hill (Amount = height).", "Grows a rocky mountain (Amount = height).", "A flat-topped plateau with steep sides (Amount = height).", "A crater with a rim (Amount = depth).", "Digs a lake below the water line.", "A raised wall or ridge between two points (Amount = height).", "A deep cut through the ground between two points (Amount = depth).", "A smooth slope from the first to the second point – paths up cliffs" };
        private Ed crLastSculpt;
        private string crSelFor;
        public static bool Creator;
        private bool crHist;
        private bool crTyping;
        private Ed crLastEd;
        private string crPrevTab;
        private Vector2 crInspScroll;
        private Vector2 crCatScroll;
        private const float CrTopH = 56f;
        private const float CrBottomH = 132f;
        private const float CrTopX = 254f;
        private const float CrLeftMin = 64f;
        private const float CrLeftMax = 380f;
        private const float CrRightMin = 300f;
        private const float CrRightMax = 640f;
        private const float CrCompactW = 150f;
        private static bool crHideAll;
        private static float crLW = -1f;
        private static float crRW = -1f;
        private static string crResize;
        /// <summary>
        /// Each entry has a category (Cat), a display name and an editor mode E; Eds lists
        /// sub-modes where a tool has several. The three "Lines" tools all use Ed.Fence and differ
        /// only by Group; the values "Paths" and "Plants" match the Group of entries in
        /// CrLineTypes.
        /// </summary>
        private static readonly CrTool[] CrPalette =
        {
            new CrTool { Cat = "Ground", Name = "Sculpt", E = Ed.Raise, Eds = SculptEds, Tip = "Raise, lower, smooth, flatten, roughen, terrace or grow peaks – pick the mode on the right." },
            new CrTool { Cat = "Ground", Name = "Forms", Group = "Forms", E = Ed.Line, Ic = Ed.Peak, Tip = "Whole shapes at once: hills, mountains, mesas, craters and lakes in an area, ridges, canyons and ramps between two points." },
            new CrTool { Cat = "Ground", Name = "Paint", E = Ed.Paint },
            new CrTool { Cat = "Ground", Name = "Biome", E = Ed.Biome },
            new CrTool { Cat = "Water", Name = "River", E = Ed.River },
            new CrTool { Cat = "Water", Name = "Lake", E = Ed.Lake },
            new CrTool { Cat = "Nature", Name = "Plants", E = Ed.Veg, Eds = new[] { Ed.Forest, Ed.Veg }, Tip = "Forests of one kind of tree, or mixes of trees, bushes, flowers and rocks." },
            new CrTool { Cat = "Nature", Name = "Rocks", E = Ed.Rocks },
            new CrTool { Cat = "Nature", Name = "Clear", E = Ed.Clear },
            new CrTool { Cat = "Lines", Name = "Fences & walls", Group = "Fences", E = Ed.Fence, Tip = "Click points along a line: wood fences, stone fences, stake walls or stone walls follow it. Enter or a click on the last point places them." },
            new CrTool { Cat = "Lines", Name = "Paths & roads", Group = "Paths", E = Ed.Fence, Ic = Ed.Road, Tip = "Click points along the way: dirt paths, paved roads, farm tracks and bridges. Paths adapt to the terrain with ramps, tunnels and bridges." },
            new CrTool { Cat = "Lines", Name = "Hedges & lights", Group = "Plants", E = Ed.Fence, Ic = Ed.Veg, Tip = "Click points along a line: hedges, tree avenues and torches follow it." },
            new CrTool { Cat = "Build", Name = "Houses", E = Ed.House },
            new CrTool { Cat = "Build", Name = "Pieces", E = Ed.Piece },
            new CrTool { Cat = "Edit", Name = "Select & move", E = Ed.Pick },
            new CrTool { Cat = "Edit", Name = "Pipette", E = Ed.Eyedrop },
            new CrTool { Cat = "Edit", Name = "Copy", Group = "Copy", E = Ed.Select, Tip = "Drag out an area, copy it – ground, plants, rocks and built pieces – and paste it somewhere else." },
        };
        public const string CrBlockKey = "cb_nocreator";
        private const string CrAdaptTip = "<b>Paths adapt to the terrain</b>\nUp a hill as far as it is walkable – the ramp is cut into the ground. Where it gets too steep: a stone tunnel through the hill. Over gaps, ravines and water: a bridge (wood, or stone for paved roads). Fences and torches along the path follow.\n\nAlso when you change the terrain on a path later (raise a hill on it, dig a river through it). Ctrl+Z undoes it together with your change.";
        private const string CrViewTip = "<b>View distance</b>  (click to switch)\nNormal: like the game.\nFar: much more land loaded, trees and rocks stay detailed far away, less haze.\nExtreme: even further – needs a strong PC.\n\n<color=#9a9a9a>Only while the Creator is open. Your Viking plays with the normal view distance.</color>";
        /// <summary>
        /// Kind is "veg", "post", "path" or "bridge", or unset for the four fence and wall entries,
        /// which have no Group. Only the bridge entries set DeckTop, Rail, Pillar and PillarLen,
        /// and only the path entries set Paint.
        /// </summary>
        private static readonly CrLineType[] CrLineTypes =
        {
            new CrLineType { Name = "Wood fence", Prefab = "wood_fence", Len = 2f, Tip = "A low wooden fence." },
            new CrLineType { Name = "Stone fence", Prefab = "stone_wall_2x1", Len = 2f, RowH = 1f, Tip = "A low fence of stone blocks, one metre per row." },
            new CrLineType { Name = "Stake wall", Prefab = "stake_wall", Len = 2f, Tip = "A tall wall of sharpened stakes." },
            new CrLineType { Name = "Stone wall", Prefab = "stone_wall_4x2", Len = 4f, RowH = 2f, Gate = "wood_gate", Tip = "A stone wall, two metres per row, with a wooden gate if you like." },
            new CrLineType { Name = "Hedge", Kind = "veg", Group = "Plants", Veg = new[] { "Bush01", "Bush01_heath", "Bush02_en" }, Fixed = true, Len = 1.2f, Tip = "A dense row of bushes." },
            new CrLineType { Name = "Wood torches", Kind = "post", Group = "Plants", Prefab = "piece_groundtorch_wood", Tip = "Wooden torches along the line." },
            new CrLineType { Name = "Iron torches", Kind = "post", Group = "Plants", Prefab = "piece_groundtorch", Tip = "Iron torches along the line." },
            new CrLineType { Name = "Tree avenue", Kind = "veg", Group = "Plants", Veg = new[] { "Beech1", "Oak1", "Birch1", "Birch2" }, Tip = "A row of trees." },
            new CrLineType { Name = "Dirt path", Kind = "path", Group = "Paths", Paint = "Dirt", Tip = "A path of trodden earth." },
            new CrLineType { Name = "Paved road", Kind = "path", Group = "Paths", Paint = "Paved", Tip = "A paved road; where it bridges a gap the bridge is of stone." },
            new CrLineType { Name = "Farm track", Kind = "path", Group = "Paths", Paint = "Cultivated", Tip = "A track of tilled farm ground." },
            new CrLineType { Name = "Stone bridge", Kind = "bridge", Group = "Paths", Prefab = "stone_floor_2x2", DeckTop = 0.5f, Rail = "stone_wall_2x1", Pillar = "stone_pillar", PillarLen = 2f, SagDefault = 1f, Tip = "A stone bridge from the first to the last point, arched a little, on pillars where it stands high." },
            new CrLineType { Name = "Wood bridge", Kind = "bridge", Group = "Paths", Prefab = "wood_floor", DeckTop = 0.25f, Rail = "wood_fence", Pillar = "wood_pole_log", PillarLen = 2f, Tip = "A wooden bridge from the first to the last point, on posts where it stands high." },
        };
        private static readonly LineRenderer[] crLR = new LineRenderer[3];
        private static readonly List<LineRenderer> crHandleLR = new List<LineRenderer>();
        public const string LineDefKey = "cb_linedef";
        private CrLineDef crSel;
        private bool crSelDirty;
        private int crNewHill;
        private static FieldInfo fInstances;
        public const string LinesKey = "cb_lines";
        private static string crBuildTag;
        private static string crBuildDef;
        private const int KVeg = 0;
        private const int KRock = 1;
        /// <summary>
        /// Two lists, indexed by KVeg (0) and KRock (1).
        /// </summary>
        private static readonly List<CrVegPreset>[] crPresetLists = new List<CrVegPreset>[2];
        private bool crAddOpen;
        /// <summary>
        /// Maps prefab names to display names. Birch1 and Birch2 both map to "Birch", so two
        /// different prefabs can show the same name.
        /// </summary>
        private static readonly Dictionary<string, string> CrNames = new Dictionary<string, string>
        {
            { "Beech1", "Beech" }, { "Oak1", "Oak" }, { "Birch1", "Birch" }, { "Birch2", "Birch" }, { "FirTree", "Fir" }, { "Pine_tree", "Pine" },
            { "SwampTree1", "Swamp tree" }, { "Bush01", "Bush" }, { "Bush01_heath", "Heath bush" }, { "Bush02_en", "Forest bush" },
            { "rock4_copper", "Copper ore rock" }, { "MineRock_Tin", "Tin ore rock" },
        };
        private static Dictionary<string, List<string>> crCatalog;
        private static readonly string[] RockWords = { "rock", "stone" };
        private int crPresetSave;
        private static readonly int[] crRej = new int[6];
        private bool crRiverFixed;
        private bool crLakeFixed;
        private static List<Piece> crPieceList;
        private string crPieceCat;
        private Vector2 crPieceScroll;
        private Piece crPiece;
        private GameObject crPieceGhost;
        private float crPieceYaw;
        private float crPieceGrid;
        private static int crPieceMask;
        public const string DecoKey = "cb_deco";
        private ImportedBP crBp;
        private GameObject crBpGhost;
        private float crBpYaw;
        private Vector2 crBpScroll;
        private bool merchantOpen;
        private long playerOpen;
        private bool playerOn;
        private int giveIdx;
        private static readonly string[] TradeExtras = { "Copper", "Tin", "Bronze", "Iron", "Silver", "FineWood", "Feathers", "Thistle", "TrollHide", "Amber" };
        private bool settingsOpen;
        private string sliderDrag;
        private bool pendingNature;
        private string migratePick;
        private string migrateDone;
        private static Texture2D gearTex;
        private const float RowH = 34f;
        private const float LabelW = 250f;
        private float settingsH;
        private int selShip;
        private float coastLen;
        private string coastWhy;
        private float coastYaw;
        private GameObject dockGhost;
        private int scrapAsk;
        private BrushMode brushMode;
        private bool stroking;
        private float strokeT;
        private float flatH;
        private Dictionary<long, float> strokeOrig;
        private static LineRenderer brushRing;
        public const float BrushMax = 60f;
        private long townOpen;
        private bool townOn;
        private bool binfoOn;
        private int townTab;
        private string townItem;
        private float townReqT;
        private Vector2 townScroll;
        private long binfoColony;
        private ZDOID binfoId;
        private float binfoReqT;
        private long fSquadColony;
        private int fSquadBid;
        /// <summary>
        /// Four tab names, in display order.
        /// </summary>
        private static readonly string[] TownTabs = { "Storage", "Deposit", "Members", "Research" };
        private const float MembershipH = 96f;
        private static readonly Color MemberSquadColor = new Color(0.949f, 0.749f, 1f);
        private const float MemberClearReach = 150f;
        private Walls.WDef wallDef;
        private bool wallStarted;
        private Vector3 wallStart;
        private LineRenderer wallLine;
        private Ed ed;
        private bool edStroking;
        private bool edSelHas;
        private bool edSelDrag;
        private bool edLineStarted;
        private bool edPasting;
        private float edStrokeT;
        private float edFlatH;
        private Vector3 edSelA;
        private Vector3 edLineA;
        private Rect edSel;
        private int edPasteRot;
        private EdStep edCur;
        private TerrainClip edClip;
        private static readonly Dictionary<ZDOID, ZDOID> edRemap = new Dictionary<ZDOID, ZDOID>();
        /// <summary>
        /// Forty steps.
        /// </summary>
        private const int EdUndoMax = 40;
        private static LineRenderer edLR;
        public const float EdMaxSel = 200f;
        public const string LineKey = "cb_line";
        /// <summary>
        /// Twenty-three display names.
        /// </summary>
        private static readonly string[] EdNames = { "Raise", "Lower", "Smooth", "Flatten", "Roughen", "Terrace", "Peak", "Clear", "Forest", "Rocks", "Paint", "Select", "Line", "Fence", "Vegetation", "River", "House", "Road", "Lake", "Piece", "Pick", "Pipette", "Biome" };
        public static readonly string[] TreeTypes = { "Biome", "Beech", "Oak", "Birch", "Fir", "Pine" };
        public static readonly string[] PaintTypes = { "Grass", "Dirt", "Paved", "Cultivated" };
        public static readonly string[] LineModes = { "Ramp", "Wall", "Canyon", "River" };
        private bool edRealLast;
        private static readonly string[] RockPrefabs = { "Rock_3", "Rock_4", "Rock_7", "Rock_7_meadows", "rock1_mountain", "rock2_heath", "rock2_mountain", "rock3_mountain", "rock4_coast", "rock4_forest", "rock4_heath" };
        private static readonly Dictionary<string, string[]> biomeVeg = new Dictionary<string, string[]>();
        private static FieldInfo fPMask;
        private static FieldInfo fPMod;
        private static FieldInfo fPOps;
        private static FieldInfo fPNview;
        private static MethodInfo mPSave;
        private static bool pInit;
        private bool mapOpen;
        private bool researchOpen;
        private int siteOpen;
        private int siteTab;
        private ZDO scoutTargeting;
        private bool mapDrag;
        private Vector2 mapDragFrom;
        private Vector2 mapDragCenter;
        private float zoomT0;
        private Vector2 centerFrom;
        private Vector2 centerTo;
        private bool centerMove;
        /// <summary>
        /// Four tab names, in display order.
        /// </summary>
        private static readonly string[] SiteTabs = { "Overview", "Trade", "Diplomacy", "Attack" };
        private int researchRow;

        /// <summary>
        /// Read-only view of the current camera distance, dist, not of distTarget.
        /// </summary>
        public static float CamDist { get { return dist; } }
        /// <summary>
        /// Registers the component as Instance. Turning off useGUILayout skips Unity's GUILayout
        /// layout pass for this component, so its OnGUI code must use fixed-rect GUI calls.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            base.useGUILayout = false;
        }
        /// <summary>
        /// Only acts in game and only when the requested state differs, so a repeated request does
        /// not run SetActive again.
        /// </summary>
        public void RemoteSetActive(bool on) { if (InGame && on != Active) SetActive(on); }
        /// <summary>
        /// Moves the camera at once. focusTarget and Focus are both set, a positive distance is
        /// clamped, and a NaN yaw keeps the current yaw. With MaxDist at 380: d = 500 gives 380, d
        /// = 2 gives 4, and d = 0 or less leaves the distance as it is.
        /// </summary>
        public static void RemoteCamera(Vector3 p, float d, float y)
        {
            focusTarget = p;
            Focus = p;
            if (d > 0f) distTarget = dist = Mathf.Clamp(d, 4f, MaxDist);
            if (!float.IsNaN(y)) yaw = y;
        }
        public static float CamYaw { get { return yaw; } }
        /// <summary>
        /// Teleports the local player to ground level at p, with the height taken from the world
        /// generator when one exists and from p.y otherwise. The height has a floor of 30 before
        /// 1.5 is added: ground at 12 gives y 31.5, and ground at 50 gives 51.5.
        /// </summary>
        public static void RemoteTeleport(Vector3 p)
        {
            Player pl = Player.m_localPlayer;
            if (pl == null) return;
            float g = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : p.y;
            Vector3 f = new Vector3(p.x, Mathf.Max(g, 30f) + 1.5f, p.z);
            // If TeleportTo throws, the exception is logged quietly and MovePlayer places the
            // player at the same point instead.
            try { pl.TeleportTo(f, pl.transform.rotation, true); }
            catch (Exception ex) { Plugin.Quiet(ex); MovePlayer(pl, f); }
            // The camera focus follows the player to the new point.
            focusTarget = Focus = f;
        }
        public void RemotePlaceYaw(float y) { placeYaw = y; }
        public float PlaceYawNow { get { return placeYaw; } }
        /// <summary>
        /// If Defs.Get has no definition for the type, nothing is selected.
        /// </summary>
        public void RemoteStartPlace(BType t) { BDef d = Defs.Get(t); if (d != null) Select(d); }
        /// <summary>
        /// Null, an empty string and "none" all close the tab.
        /// </summary>
        public void RemoteTab(string t) { tab = string.IsNullOrEmpty(t) || t == "none" ? null : t; }
        /// <summary>
        /// The selection is always cleared. A null building leaves it empty; otherwise Primary(b)
        /// is added rather than b itself.
        /// </summary>
        public void RemoteSelect(AnnoBuilding b) { ClearSelection(); if (b != null) selBuildings.Add(Primary(b)); }

        /// <summary>
        /// True only when the local player, the scene and the game camera all exist. Update and
        /// RemoteSetActive depend on this check.
        /// </summary>
        private bool InGame
        {
            get { return Player.m_localPlayer != null && ZNetScene.instance != null && GameCamera.instance != null; }
        }

        /// <summary>
        /// CrView.Tick runs every frame and gets true only while the Creator is open, the mode is
        /// Active and the game is running. It also runs with false, and an exception in it is
        /// logged without stopping the frame.
        /// </summary>
        private void LateUpdate()
        {
            try { CrView.Tick(Creator && Active && InGame); } catch (Exception ex) { Plugin.Quiet(ex, "CrView"); }
        }

        private void Update()
        {
            // Leaving the game forces the mode off before anything else runs.
            if (!InGame)
            {
                if (Active) SetActive(false);
                return;
            }
            // One-time setup on the first in-game frame. The flag is set before the calls, so a
            // throw in them is not retried on the next frame. StarterKit runs only when the city
            // mod is on.
            if (!initDone) { initDone = true; PieceInfo.Dump(); Imports.Reload(); if (Plugin.CityMod) StarterKit(); }

            // Prof.T gives a start stamp, and Prof.Add books the time since it under the given
            // label.
            Prof.Frame(Time.unscaledDeltaTime);
            long tt0 = Prof.T();
            AnnoLook.Tick();
            Prof.Add("m:AnnoLook", tt0);
            bool cityOn = Plugin.CityMod;
            // The colony update, the world tick and the later PlayerWorker, WalkerTrim,
            // WarehouseChest and MapFog ticks run only with the city mod on.
            if (cityOn) { tt0 = Prof.T(); Colony.Update(Time.deltaTime); Prof.Add("m:Colony", tt0); }
            if (cityOn) WorldTick(Time.deltaTime);
            // Each subsystem has its own try, so a failure in one is logged and the rest still run
            // this frame. BpThumbs ticks only while the mode is Active.
            try { Rivers.Tick(); } catch (Exception ex) { Plugin.Quiet(ex, "Rivers.Tick"); }
            try { TerrainHoles.Tick(); } catch (Exception ex) { Plugin.Quiet(ex, "TerrainHoles.Tick"); }
            try { BpOnline.Tick(); if (Active) BpThumbs.Tick(); } catch (Exception ex) { Plugin.Quiet(ex, "Blueprint.Tick"); }
            try { BiomePaint.Tick(); } catch (Exception ex) { Plugin.Quiet(ex, "Biome.Tick"); }
            try { CoTick(); } catch (Exception ex) { Plugin.Quiet(ex, "CoEdit.Tick"); }
            if (cityOn) { tt0 = Prof.T(); PlayerWorker.Tick(Time.deltaTime); Prof.Add("m:PlayerWorker", tt0); }
            // The upgrade ghost is removed once the mode is off, or once upgradeGhostSeen is more
            // than 0.2 s of unscaled time old.
            if (upgradeGhostFor != null && (!Active || Time.unscaledTime - upgradeGhostSeen > 0.2f))
                ClearUpgradeGhost();
            if (cityOn) { try { WalkerTrim.Tick(Time.deltaTime); } catch (Exception ex) { Plugin.Quiet(ex); } }
            if (cityOn) { try { WarehouseChest.Tick(); } catch (Exception ex) { Plugin.Quiet(ex, "WarehouseChest.Tick"); } }
            if (cityOn) { try { MapFog.Tick(); } catch (Exception ex) { Plugin.Quiet(ex, "MapFog.Tick"); } }
            // KeepDay runs before the typing check, so the time of day is still held while the
            // player types.
            KeepDay();
            // All key handling, camera control and tool updates below are skipped while the
            // console, chat or a text box has focus, or while uiTyping is set.
            if (TypingSomewhere() || uiTyping) return;
            if (cityOn)
            {
                try { ItemRules.InventoryKeys(); } catch (Exception ex) { Plugin.Warn("Item-Regel: " + ex.Message); }
            }
            // The Creator key is checked first; because of the else-if, the city toggle key is
            // ignored on any frame the Creator key is pressed.
            if (Plugin.CreatorOn.Value && In.Pressed(Plugin.CreatorKey.Value)) CrToggle();
            else if (cityOn && In.Pressed(Plugin.ToggleKey.Value))
            {
                string why;
                // With the city builder turned off in the settings, the toggle only shows a
                // message, and only outside the Creator. Inside the Creator it switches to the
                // city through CrToCity. CanEnter is checked only when entering, so leaving is
                // always possible.
                if (!Plugin.CityOn.Value)
                {
                    if (!Creator && Player.m_localPlayer != null)
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                            "The city builder is turned off in the settings" + (Plugin.CreatorOn.Value ? "  ·  " + Plugin.CreatorKey.Value + " opens the Creator" : ""), 0, null);
                }
                else if (Creator) CrToCity();
                else if (!Active && !CanEnter(out why)) { if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, why, 0, null); }
                else SetActive(!Active);
            }
            if (Active)
            {
                // The new miniature state is also saved to the config.
                if (In.Pressed(Key.F9)) { Miniature.Enabled = !Miniature.Enabled; Plugin.MiniOn.Value = Miniature.Enabled; Toast(Miniature.Enabled ? "Miniature look on" : "Miniature look off"); }
                if (In.Pressed(Key.G))
                {
                    Plugin.GridOn.Value = !Plugin.GridOn.Value;
                    // Turning the grid on snaps the placement yaw to the nearest multiple of 90:
                    // 130 gives 90, and 140 gives 180.
                    if (Plugin.GridOn.Value) placeYaw = Mathf.Round(placeYaw / 90f) * 90f;
                    // With the road tool, a road that was started is ended through Roads.FreeEnd,
                    // and the preview and ring are hidden. The message depends on the grid state
                    // and on whether the road definition has Ops.
                    if (tool == Tool.Road)
                    {
                        if (roadStarted) Roads.FreeEnd();
                        roadStarted = false;
                        Roads.HidePreview();
                        HideRing();
                        bool abriss = road != null && road.Ops != null;
                        Toast(Plugin.GridOn.Value ? "Grid on – click start and end" :
                              abriss ? "Grid off – paint freely, " + In.SizeKeys + " width" : "Grid off – stone and plank paths always use the grid");
                    }
                    else Toast(Plugin.GridOn.Value ? "Grid on" : "Grid off");
                }
                // Delete is ignored in the Editor tool and in the Creator. With buildings selected
                // it demolishes them; otherwise it switches the demolish tool on or off.
                if (In.Pressed(Key.Delete) && tool != Tool.Editor && !Creator)
                {
                    if (selBuildings.Count > 0) DemolishSelected(); else SetTool(tool == Tool.Demolish ? Tool.None : Tool.Demolish);
                }
                // While the setting is on, the HUD is hidden again on every active frame.
                if (Plugin.HideHud.Value) SetHud(false);
                if (!Creator) WorldHotkeys();
                SettingsKeys();
                UpdateCameraControls();
                AnnoMap.Tick(Focus, yaw);

                // Hover state is rebuilt every frame. A building is looked up only with no tool
                // and the mouse off the UI. foreignHover is shown only when no building is under
                // the mouse.
                hoverText = null;
                hoverBuilding = tool == Tool.None && !MouseOverUI() ? BuildingUnderMouse() : null;
                if (hoverBuilding == null && foreignHover != null && tool == Tool.None) hoverText = foreignHover;
                if (tool == Tool.None && !MouseOverUI()) ShipHover();
                EdTick();
                if (!Creator) BuildHotkeys();
                // In the Creator, the current editor mode is selected again every frame, except
                // while the Editor or Road tool is in use.
                if (Creator && tool != Tool.Editor && tool != Tool.Road) SelectEd(ed);

                // Exactly one tool update runs per frame. The default case covers Tool.None and
                // any tool not listed, and runs UpdateSelection.
                switch (tool)
                {
                    case Tool.Place: UpdatePlacement(); break;
                    case Tool.Road: UpdateRoad(); break;
                    case Tool.Demolish: UpdateDemolish(); break;
                    case Tool.Paste: UpdatePaste(); break;
                    case Tool.CopyArea: UpdateCopyArea(); break;
                    case Tool.Wall: UpdateWall(); break;
                    case Tool.Zone: UpdateZone(); break;
                    case Tool.Brush: UpdateBrush(); break;
                    case Tool.Editor: UpdateEditor(); break;
                    default: UpdateSelection(); break;
                }
                // A single selected gatherer building shows its work range.
                if (tool == Tool.None && selBuildings.Count == 1 && IsGatherer(selBuildings[0].Def))
                    ShowRange(selBuildings[0].transform.position, selBuildings[0].Def.Job, false);
                // The end-of-frame calls come after the tool update in the same frame.
                EndFrameRange();
                ShowInfluence();
                RangeRings.EndFrame();
                Leveling.Marks(true);
                try { TickPendingBuilds(); } catch (Exception ex) { Plugin.Quiet(ex, "AnnoMode.TickPendingBuilds"); }
                Blockers.EndFrame();
                Leveling.PlanEndFrame();

                // The order ring hides itself once Time.time, which is scaled time, passes
                // orderUntil.
                if (orderRing != null && orderRing.gameObject.activeSelf && Time.time > orderUntil)
                    orderRing.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Runs the city world subsystems in a fixed order, each timed by Prof. The whole sequence
        /// shares one try, so an exception skips the remaining subsystems for this tick and is
        /// logged with Plugin.Warn. Flat.CheckKey has its own try and runs every 5 s: at dt = 0.016
        /// that is after 313 ticks.
        /// </summary>
        private static void WorldTick(float dt)
        {
            try
            {
                long tt0 = Prof.T(); FogLayer.Ensure(); Prof.Add("m:FogLayer", tt0);
                tt0 = Prof.T(); Peers.Tick(dt); Prof.Add("m:Peers", tt0);
                worldKeyT -= dt;
                if (worldKeyT <= 0f)
                {
                    worldKeyT = 5f;
                    try { Flat.CheckKey(); } catch (Exception ex) { Plugin.Quiet(ex, "Flat.CheckKey"); }
                }
                tt0 = Prof.T(); AnnoWorld.Tick(dt); Prof.Add("m:AnnoWorld", tt0);
                tt0 = Prof.T(); Fog.Tick(dt); Prof.Add("m:Fog", tt0);
                tt0 = Prof.T(); Sites.Tick(dt); Sites.Deliveries(dt); Prof.Add("m:Sites", tt0);
                tt0 = Prof.T(); Expeditions.Tick(dt); Heroes.Tick(dt); Prof.Add("m:Expeditions", tt0);
                tt0 = Prof.T(); Ships.Tick(dt); ShipViews.Update(); Prof.Add("m:Ships", tt0);
                tt0 = Prof.T(); Events.Tick(dt); Prof.Add("m:Events", tt0);
                tt0 = Prof.T(); Scouts.Tick(dt); Prof.Add("m:Scouts", tt0);
                tt0 = Prof.T(); Perf.Tick(dt); Prof.Add("m:Perf", tt0);
                tt0 = Prof.T(); Tech.Tick(dt); Prof.Add("m:Tech", tt0);
                tt0 = Prof.T(); Plans.Tick(dt); Prof.Add("m:Plans", tt0);
            }
            catch (Exception ex) { Plugin.Warn("Welt-Takt: " + ex); }
        }

        /// <summary>
        /// False for a null definition. Otherwise true for the four jobs Holz, Stein, Sammeln and
        /// Jagd.
        /// </summary>
        private static bool IsGatherer(BDef d)
        {
            return d != null && (d.Job == Job.Holz || d.Job == Job.Stein || d.Job == Job.Sammeln || d.Job == Job.Jagd);
        }

        /// <summary>
        /// Throttles KeepDay to one run per second of unscaled time.
        /// </summary>
        private static float dayTimer;
        private static void KeepDay()
        {
            // The timer keeps counting down while EnvMan is missing, so the work runs on the first
            // frame it appears. The timer is reset before the AlwaysDay check, so the setting is
            // read once per second.
            if ((dayTimer -= Time.unscaledDeltaTime) > 0f || EnvMan.instance == null) return;
            dayTimer = 1f;
            if (!Plugin.AlwaysDay.Value) return;
            // Uses Harmony's Traverse to set the EnvMan fields m_debugTimeOfDay and m_debugTime by
            // name, holding the time at Plugin.DayTime.
            try { Traverse er = Traverse.Create(EnvMan.instance); er.Field("m_debugTimeOfDay").SetValue(true); er.Field("m_debugTime").SetValue(Plugin.DayTime.Value); }
            catch (Exception ex) { Plugin.Quiet(ex); }
        }

        // Ingame-Konsole, Chat, Texteingabe.
        internal static bool TypingSomewhere()
        {
            // If a check throws, the exception is logged and the method reports that the player is
            // not typing.
            try
            {
                if (Console.IsVisible()) return true;
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (TextInput.IsVisible()) return true;
            }
            catch (Exception ex) { Plugin.Quiet(ex); }
            return false;
        }

        /// <summary>
        /// Gives the local player each of four starting tools they do not yet carry, then equips an
        /// axe. Items whose shared name Economy.SharedName cannot resolve are skipped.
        /// </summary>
        private static void StarterKit()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ObjectDB.instance == null) return;
            Inventory inv = p.GetInventory();
            foreach (string pre in new string[] { "AxeStone", "Hammer", "Hoe", "Torch" })
            {
                string nm = Economy.SharedName(pre);
                if (nm == null || inv.CountItems(nm) > 0) continue;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(pre);
                // Each item is a clone of the prefab's item data with the drop prefab set, a stack
                // of 1 and full durability.
                ItemDrop.ItemData it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                it.m_dropPrefab = prefab;
                it.m_stack = 1; it.m_durability = it.GetMaxDurability();
                inv.AddItem(it);
            }
            try
            {
                // Equips the first item that uses the Axes skill, unless it is already the current
                // weapon.
                var axe = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_skillType == Skills.SkillType.Axes);
                if (axe != null && p.GetCurrentWeapon() != axe) p.EquipItem(axe);
            }
            catch (Exception ex) { Plugin.Quiet(ex); }
        }

        /// <summary>
        /// p is always assigned, even when the method returns false.
        /// </summary>
        public static bool VikingHome(out Vector3 p) { p = vikingHome; return Active && haveVikingHome; }
        /// <summary>
        /// Entry is allowed when there is no local player or DevTools.FreeBuild is set. It is
        /// refused while the player is sensed or an enemy is within 18 m, and why then holds the
        /// message. An exception in the check counts as no enemy near.
        /// </summary>
        private static bool CanEnter(out string why)
        {
            why = null;
            Player p = Player.m_localPlayer;
            if (p == null || DevTools.FreeBuild) return true;
            bool wild = false;
            try { wild = p.IsSensed() || EnemyNear(p, 18f); } catch (Exception ex) { Plugin.Quiet(ex); }
            if (wild) { why = "Enemies are nearby – you can't switch to the city view right now"; return false; }
            return true;
        }
        /// <summary>
        /// Skips the player itself, other players, dead or tamed characters and the AnimalsVeg
        /// faction. The distance test uses squares to avoid a square root: r = 18 compares against
        /// 324. The first character BaseAI.IsEnemy confirms decides the result.
        /// </summary>
        private static bool EnemyNear(Player pl, float r)
        {
            Vector3 c = pl.transform.position;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || ch == pl || ch.IsPlayer() || ch.IsDead() || ch.IsTamed() || ch.GetFaction() == Character.Faction.AnimalsVeg) continue;
                if ((ch.transform.position - c).sqrMagnitude > r * r) continue;
                if (BaseAI.IsEnemy(ch, pl)) return true;
            }
            return false;
        }

        /// <summary>
        /// Switching on only ever lengthens the physics step. The configured rate is clamped to
        /// 20..50 and step = 1 / rate; a value of 0 or less does nothing. Example: rate 30 gives a
        /// step of 0.0333, so a current step of 0.01 is saved and replaced, while a current step of
        /// 0.04 is left alone.
        /// </summary>
        private static void CityPhysics(bool on)
        {
            try
            {
                if (on)
                {
                    if (Plugin.CityPhysicsRate == null || Plugin.CityPhysicsRate.Value <= 0) return;
                    float step = 1f / Mathf.Clamp(Plugin.CityPhysicsRate.Value, 20, 50);
                    // Calling on a second time finds the step already equal to ours and returns,
                    // so savedFixed keeps the first saved value.
                    if (Time.fixedDeltaTime >= step - 0.0001f) return;
                    savedFixed = Time.fixedDeltaTime;
                    Time.fixedDeltaTime = ourFixed = step;
                }
                else if (savedFixed > 0f)
                {
                    // The saved step is restored only if the current step is still the one this
                    // code set, so a change made since then by other code is kept. Both values are
                    // then cleared to -1, so a second off call does nothing.
                    if (Mathf.Abs(Time.fixedDeltaTime - ourFixed) < 0.0001f) Time.fixedDeltaTime = savedFixed;
                    savedFixed = ourFixed = -1f;
                }
            }
            catch (Exception ex) { Plugin.Quiet(ex); }
        }

        /// <summary>
        /// Writes the player's current height into the field that fiMaxAir refers to. Nothing
        /// happens when there is no player or the field was not found; a failure is logged quietly.
        /// </summary>
        private static void ResetFall(Player pl)
        {
            if (pl == null || fiMaxAir == null) return;
            try { fiMaxAir.SetValue(pl, pl.transform.position.y); }
            catch (Exception ex) { Plugin.Quiet(ex, "AnnoMode.ResetFall"); }
        }
    }
}
