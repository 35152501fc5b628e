// Stand-in for the game's content (not the game's content): builds the placeholder prefabs listed in
// prefabs.txt (next to the assembly) and registers them with ZNetScene, ObjectDB and ZoneSystem.
// A prefab is a blank engine asset with a ZNetView and the components of its kind; no art.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public static class GameContent
{
    public const string FileName = "prefabs.txt";

    class Entry
    {
        public string Name, Kind;
        public readonly Dictionary<string, string> Keys = new Dictionary<string, string>();
        public string Get(string k, string d = null) => Keys.TryGetValue(k, out string v) ? v : d;
        public bool Has(string k) => Keys.ContainsKey(k);
    }

    static List<Entry> s_entries;
    static readonly Dictionary<string, GameObject> s_built = new Dictionary<string, GameObject>();
    static readonly Dictionary<string, PieceTable> s_tables = new Dictionary<string, PieceTable>();
    static readonly List<ZoneSystem.ZoneVegetation> s_vegetation = new List<ZoneSystem.ZoneVegetation>();
    static readonly List<ZoneSystem.ZoneLocation> s_locations = new List<ZoneSystem.ZoneLocation>();

    /// <summary>
    /// The game's layers (its project settings): named in the engine's free slots when the game
    /// assembly loads, before anything asks for a mask. Slot 31 stays free for the plugin.
    /// </summary>
    static readonly string[] s_layers =
    {
        "piece", "piece_nonsolid", "terrain", "static_solid", "vehicle", "Default_small", "item", "hitbox",
        "character", "character_net", "character_ghost", "character_noenv", "WaterVolume", "viewblock", "smoke", "effect",
    };

#pragma warning disable CA2255 // the layers must exist before any code asks for a mask
    [System.Runtime.CompilerServices.ModuleInitializer]
#pragma warning restore CA2255
    internal static void DefineLayers()
    {
        int slot = 8;
        foreach (string name in s_layers)
            if (LayerMask.NameToLayer(name) < 0) LayerMask.SetLayerName(slot++, name);
    }

    /// <summary>Path of the content list (next to the Game assembly).</summary>
    public static string ListPath => Path.Combine(Path.GetDirectoryName(typeof(GameContent).Assembly.Location) ?? ".", FileName);

    /// <summary>Fills the scene's prefab lists (builds the placeholders once per process).</summary>
    public static void Load(ZNetScene scene)
    {
        Build();
        foreach (KeyValuePair<string, GameObject> kv in s_built)
        {
            if (kv.Value.GetComponent<ZNetView>() != null) scene.m_prefabs.Add(kv.Value);
            else scene.m_nonNetViewPrefabs.Add(kv.Value);
        }
    }

    /// <summary>Adds the item prefabs to ObjectDB.</summary>
    public static void Load(ObjectDB db)
    {
        Build();
        foreach (GameObject go in s_built.Values)
            if (go.GetComponent<ItemDrop>() != null && !db.m_items.Contains(go)) db.m_items.Add(go);
        db.UpdateRegisters();
    }

    /// <summary>Gives the zone system its vegetation and location lists.</summary>
    public static void Load(ZoneSystem zs)
    {
        Build();
        zs.m_vegetation.AddRange(s_vegetation);
        zs.m_locations.AddRange(s_locations);
    }

    public static GameObject Get(string name) => s_built.TryGetValue(name, out GameObject go) ? go : null;

    // ------------------------------------------------------------------ parsing
    static List<Entry> Read()
    {
        var list = new List<Entry>();
        string path = ListPath;
        if (!File.Exists(path)) { Debug.LogError("Game content list missing: " + path); return list; }
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            var e = new Entry { Name = parts[0], Kind = parts[1] };
            for (int i = 2; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('=');
                if (eq < 0) e.Keys[parts[i]] = "";
                else e.Keys[parts[i].Substring(0, eq)] = parts[i].Substring(eq + 1);
            }
            list.Add(e);
        }
        return list;
    }

    static float F(string s, float d) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : d;

    static Vector3 Size(Entry e, Vector3 d)
    {
        string s = e.Get("size");
        if (s == null) return d;
        string[] p = s.Split(',');
        return p.Length == 3 ? new Vector3(F(p[0], d.x), F(p[1], d.y), F(p[2], d.z)) : d;
    }

    static Heightmap.Biome Biomes(string s)
    {
        Heightmap.Biome b = Heightmap.Biome.None;
        foreach (string n in s.Split('|'))
            if (Enum.TryParse(n, true, out Heightmap.Biome one)) b |= one;
        return b;
    }

    // ------------------------------------------------------------------ building
    static void Build()
    {
        if (s_entries != null) return;
        s_entries = Read();
        // pass 1: every prefab exists (so references between them resolve in pass 2)
        foreach (Entry e in s_entries)
            if (e.Kind != "location" && !s_built.ContainsKey(e.Name))
                s_built[e.Name] = EngineLoop.CreatePrefab(e.Name);
        foreach (Entry e in s_entries)
        {
            if (e.Kind == "location") { AddLocation(e); continue; }
            try { Make(e, s_built[e.Name]); }
            catch (Exception ex) { Debug.LogError("Game content " + e.Name + ": " + ex.Message); }
            if (e.Has("veg")) AddVegetation(e);
        }
    }

    static T Add<T>(GameObject go) where T : Component => go.GetComponent<T>() ?? go.AddComponent<T>();

    static ZNetView NetView(GameObject go, ZDO.ObjectType type = ZDO.ObjectType.Default, bool persistent = true)
    {
        ZNetView nv = Add<ZNetView>(go);
        nv.m_type = type;
        nv.m_persistent = persistent;
        return nv;
    }

    static BoxCollider Box(GameObject go, Vector3 size, string layer)
    {
        go.layer = LayerMask.NameToLayer(layer);
        BoxCollider box = Add<BoxCollider>(go);
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        return box;
    }

    /// <summary>What is seen of it: a renderer whose blank mesh fills the box (bounds, no art).</summary>
    static void Shape(GameObject go, BoxCollider box)
    {
        Add<MeshFilter>(go).sharedMesh = new Mesh { name = go.name, bounds = new Bounds(box.center, box.size) };
        Add<MeshRenderer>(go);
    }

    /// <summary>Snap points at the eight corners of the piece's box (children tagged "snappoint").</summary>
    static void SnapPoints(GameObject go, Vector3 size)
    {
        for (int i = 0; i < 8; i++)
        {
            var sp = new GameObject("_snappoint");
            sp.tag = "snappoint";
            sp.transform.SetParent(go.transform, false);
            sp.transform.localPosition = new Vector3(((i & 1) == 0 ? -0.5f : 0.5f) * size.x, (i & 2) == 0 ? 0f : size.y, ((i & 4) == 0 ? -0.5f : 0.5f) * size.z);
        }
    }

    static DropTable Drops(Entry e)
    {
        var t = new DropTable();
        string d = e.Get("drop");
        if (d == null) return t;
        string[] p = d.Split(':');
        GameObject item = Get(p[0]);
        if (item == null) return t;
        int min = p.Length > 1 ? (int)F(p[1], 1) : 1, max = p.Length > 2 ? (int)F(p[2], min) : min;
        t.m_drops.Add(new DropTable.DropData { m_item = item, m_stackMin = min, m_stackMax = max });
        return t;
    }

    static PieceTable Table(string name)
    {
        if (s_tables.TryGetValue(name, out PieceTable t)) return t;
        GameObject go = EngineLoop.CreatePrefab("_" + name + "PieceTable");
        t = go.AddComponent<PieceTable>();
        s_tables[name] = t;
        return t;
    }

    static void Make(Entry e, GameObject go)
    {
        switch (e.Kind)
        {
            case "piece":
            case "station":
            case "chest":
            case "fire":
            case "door":
            case "bed":
                MakePiece(e, go);
                break;
            case "terrainop":
            {
                Piece piece = Add<Piece>(go);
                piece.m_name = e.Name;
                var op = Add<TerrainOp>(go);
                op.m_settings = new TerrainOp.Settings();
                float r = F(e.Get("radius"), 2f);
                op.m_settings.m_level = e.Has("level");
                op.m_settings.m_levelRadius = r;
                op.m_settings.m_smooth = e.Has("level");
                op.m_settings.m_smoothRadius = r + 1f;
                string paint = e.Get("paint");
                op.m_settings.m_paintCleared = paint != null;
                op.m_settings.m_paintRadius = r;
                if (paint != null && Enum.TryParse(paint, out TerrainModifier.PaintType pt)) op.m_settings.m_paintType = pt;
                op.m_settings.m_paintCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
                Table(e.Get("table", "hoe")).m_pieces.Add(go);
                break;
            }
            case "terraincomp":
                NetView(go, ZDO.ObjectType.Terrain);
                Add<TerrainComp>(go);
                break;
            case "tree":
            {
                NetView(go);
                Shape(go, Box(go, Size(e, new Vector3(0.8f, 16f, 0.8f)), "static_solid"));
                TreeBase t = Add<TreeBase>(go);
                t.m_dropWhenDestroyed = Drops(e);
                break;
            }
            case "log":
            {
                NetView(go);
                Box(go, Size(e, new Vector3(0.8f, 0.8f, 6f)), "Default");
                Add<TreeLog>(go).m_dropWhenDestroyed = Drops(e);
                Add<ZSyncTransform>(go);
                break;
            }
            case "sapling":
            case "plant":
            {
                NetView(go);
                Box(go, Size(e, new Vector3(0.5f, 1f, 0.5f)), "piece_nonsolid");
                Plant p = Add<Plant>(go);
                p.m_name = e.Name;
                GameObject grown = Get(e.Get("grown", ""));
                if (grown != null) p.m_grownPrefabs = new[] { grown };
                break;
            }
            case "rock":
            {
                NetView(go);
                Shape(go, Box(go, Size(e, new Vector3(2f, 1.5f, 2f)), "static_solid"));
                MineRock r = Add<MineRock>(go);
                r.m_name = e.Name;
                r.m_dropItems = Drops(e);
                break;
            }
            case "minerock":
            {
                NetView(go);
                Shape(go, Box(go, Size(e, new Vector3(4f, 3f, 4f)), "static_solid"));
                MineRock5 r = Add<MineRock5>(go);
                r.m_name = e.Name;
                r.m_dropItems = Drops(e);
                break;
            }
            case "bush":
            {
                NetView(go);
                Box(go, Size(e, new Vector3(1.5f, 1f, 1.5f)), "Default_small");
                Add<Destructible>(go).m_dropWhenDestroyed = Drops(e);
                break;
            }
            case "pickable":
            {
                NetView(go);
                Box(go, Size(e, new Vector3(0.5f, 0.5f, 0.5f)), "item");
                Pickable p = Add<Pickable>(go);
                p.m_itemPrefab = Get(e.Get("item", ""));
                break;
            }
            case "item":
            case "tool":
                MakeItem(e, go);
                break;
            case "player":
                MakeCreature(e, go, true);
                break;
            case "creature":
                MakeCreature(e, go, false);
                break;
            case "ship":
            {
                NetView(go);
                Box(go, Size(e, new Vector3(3f, 2f, 8f)), "vehicle");
                Add<Rigidbody>(go);
                Add<ZSyncTransform>(go);
                Add<Ship>(go);
                break;
            }
            case "cart":
            {
                NetView(go);
                Box(go, Size(e, new Vector3(1.5f, 1f, 2f)), "vehicle");
                Add<Rigidbody>(go);
                Add<ZSyncTransform>(go);
                Add<Vagon>(go);
                break;
            }
            case "container":
            {
                NetView(go);
                Box(go, Size(e, new Vector3(1f, 1f, 1f)), "piece");
                Add<Container>(go);
                break;
            }
            case "projectile":
            {
                NetView(go, ZDO.ObjectType.Default, false);
                Add<ZSyncTransform>(go);
                Add<Projectile>(go);
                break;
            }
            case "zonectrl":
                NetView(go);
                Add<SpawnSystem>(go);
                break;
            case "effect":
                break;
            default:
                Debug.LogWarning("Game content: unknown kind '" + e.Kind + "' for " + e.Name);
                break;
        }
    }

    static void MakePiece(Entry e, GameObject go)
    {
        NetView(go);
        Vector3 size = Size(e, new Vector3(2f, 2f, 2f));
        Box(go, size, "piece");
        SnapPoints(go, size);
        Piece piece = Add<Piece>(go);
        piece.m_name = e.Name;
        piece.m_icon = BlankIcon(e.Name);
        Add<WearNTear>(go);
        switch (e.Kind)
        {
            case "station":
                Add<CraftingStation>(go).m_name = e.Name;
                piece.m_category = Piece.PieceCategory.Crafting;
                break;
            case "chest": Add<Container>(go).m_name = e.Name; piece.m_category = Piece.PieceCategory.Furniture; break;
            case "fire": Add<Fireplace>(go); piece.m_category = Piece.PieceCategory.Furniture; break;
            case "door": Add<Door>(go); piece.m_category = Piece.PieceCategory.BuildingWorkbench; break;
            case "bed": Add<Bed>(go); piece.m_category = Piece.PieceCategory.Furniture; break;
            default: piece.m_category = e.Name.Contains("stone") || e.Name.Contains("grausten") || e.Name.Contains("marble") ? Piece.PieceCategory.BuildingStonecutter : Piece.PieceCategory.BuildingWorkbench; break;
        }
        GameObject wood = Get("Wood");
        // Every piece here costs one Wood, and only when a Wood prefab exists; in the game, each
        // piece has its own list of materials and amounts.
        if (wood != null) piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 1 } };
        string table = e.Get("table", "hammer");
        if (table != "none") Table(table).m_pieces.Add(go);
    }

    /// <summary>No art: a piece's icon is a blank sprite named after it.</summary>
    static Sprite BlankIcon(string name)
    {
        blank ??= new Texture2D(2, 2) { name = "blank" };
        Sprite icon = Sprite.Create(blank, new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f));
        icon.name = name;
        return icon;
    }
    static Texture2D blank;

    static void MakeItem(Entry e, GameObject go)
    {
        NetView(go);
        Box(go, new Vector3(0.4f, 0.4f, 0.4f), "item");
        Add<Rigidbody>(go);
        Add<ZSyncTransform>(go);
        ItemDrop item = Add<ItemDrop>(go);
        ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
        shared.m_name = e.Name;
        if (Enum.TryParse(e.Get("type", "Material"), out ItemDrop.ItemData.ItemType type)) shared.m_itemType = type;
        bool stacks = type == ItemDrop.ItemData.ItemType.Material || type == ItemDrop.ItemData.ItemType.Consumable
            || type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.Misc;
        if (Enum.TryParse(e.Get("skill", "None"), out Skills.SkillType skill)) shared.m_skillType = skill;
        shared.m_damages = new HitData.DamageTypes { m_blunt = F(e.Get("blunt"), 0f), m_slash = F(e.Get("slash"), 0f), m_pierce = F(e.Get("pierce"), 0f) };
        // Stack size and weight are fixed by item type here: 999 for Coins, 50 for the other
        // stackable types, 1 otherwise, and a weight of 0.5 or 2. In the game, each item has its
        // own values.
        shared.m_maxStackSize = stacks ? (e.Name == "Coins" ? 999 : 50) : 1;
        shared.m_weight = stacks ? 0.5f : 2f;
        string pieces = e.Get("pieces");
        if (pieces != null) shared.m_buildPieces = Table(pieces);
    }

    static void MakeCreature(Entry e, GameObject go, bool player)
    {
        NetView(go);
        go.layer = LayerMask.NameToLayer("character");
        // Every creature and the player share one capsule here, 1.8 high with a 0.4 radius, while
        // the game's creatures each have their own collider.
        CapsuleCollider cap = Add<CapsuleCollider>(go);
        cap.height = 1.8f;
        cap.radius = 0.4f;
        cap.center = new Vector3(0f, 0.9f, 0f);
        Add<Rigidbody>(go);
        Add<ZSyncTransform>(go);
        Add<ZSyncAnimation>(go);
        if (player)
        {
            Player p = Add<Player>(go);
            p.m_name = "Player";
            Add<PlayerController>(go);
            Add<Skills>(go);
            return;
        }
        Humanoid h = Add<Humanoid>(go);
        h.m_name = e.Name;
        h.m_health = F(e.Get("health"), 50f);
        h.m_boss = e.Has("boss");
        if (Enum.TryParse(e.Get("faction", "AnimalsVeg"), out Character.Faction f)) h.m_faction = f;
        Add<MonsterAI>(go);
        Add<CharacterDrop>(go);
        // Here every creature of the AnimalsVeg faction gets Tameable. In the game, only some
        // animals of that faction can be tamed.
        if (f == Character.Faction.AnimalsVeg) Add<Tameable>(go);
    }

    static void AddVegetation(Entry e)
    {
        string[] p = e.Get("veg").Split(':');
        // Only the biome and the min and max counts come from the list. Altitude, tilt and scale
        // ranges are the same fixed numbers for every entry, while the game's vegetation entries
        // each set their own.
        s_vegetation.Add(new ZoneSystem.ZoneVegetation
        {
            m_name = e.Name,
            m_prefab = s_built[e.Name],
            m_biome = Biomes(p[0]),
            m_min = p.Length > 1 ? F(p[1], 0f) : 0f,
            m_max = p.Length > 2 ? F(p[2], 1f) : 1f,
            m_minAltitude = 0.5f,
            m_maxAltitude = 1000f,
            m_maxTilt = e.Kind == "tree" ? 35f : 45f,
            m_scaleMin = 0.9f,
            m_scaleMax = 1.1f,
        });
    }

    static void AddLocation(Entry e)
    {
        string[] dist = e.Get("dist", "0-10000").Split('-');
        s_locations.Add(new ZoneSystem.ZoneLocation
        {
            m_name = e.Name,
            m_prefabName = e.Name,
            m_biome = Biomes(e.Get("biome", "None")),
            m_quantity = (int)F(e.Get("n"), 1f),
            m_minDistance = F(dist[0], 0f),
            m_maxDistance = dist.Length > 1 ? F(dist[1], 10000f) : 10000f,
            m_exteriorRadius = 20f,
        });
    }
}
