// Stand-in for the game (not the game): items. ItemDrop is an item lying in the world (its stack is
// kept in its ZDO), ItemData one stack of an item, Inventory a grid of stacks, ObjectDB the list of
// item prefabs looked up by name or name hash.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            TwoHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Legs,
            Shoulder,
            Ammo,
            Tool,
            Torch,
            Trophy,
            Misc,
        }

        /// <summary>What all stacks of one item have in common.</summary>
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public int m_toolTier;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 1f;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
            public GameObject m_spawnOnHitTerrain;
            public EffectList m_buildEffect = new EffectList();
            public EffectList m_destroyEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetMaxDurability() => m_shared.m_maxDurability;

        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0
            ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes d = m_shared.m_damages;
            if (m_quality > 1) d.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            return d;
        }

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Tool || m_shared.m_itemType == ItemType.Torch;

        internal bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow;
    }

    public ItemData m_itemData = new ItemData();

    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // the world copy keeps a link to its prefab and its own shared data reference
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(PrefabName(gameObject.name));
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
            m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
            m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
            m_itemData.m_variant = zdo.GetInt("variant", m_itemData.m_variant);
        }
    }

    static string PrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }

    void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("variant", m_itemData.m_variant);
    }

    /// <summary>Puts amount of item into the world as its own drop object.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

/// <summary>A grid of item stacks. Items are counted and removed by their shared name.</summary>
public class Inventory
{
    string m_name;
    Sprite m_bkg;
    int m_width;
    int m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData it in m_inventory)
            if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (name == null || it.m_shared.m_name == name) n += it.m_stack;
        return n;
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    /// <summary>Stacks onto stacks of the same item first, then into free cells; all or nothing.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (Same(it, item)) room += Mathf.Max(0, max - it.m_stack);
        room += GetEmptySlots() * max;
        if (room < item.m_stack) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (left <= 0) break;
            if (!Same(it, item)) continue;
            int put = Mathf.Min(left, max - it.m_stack);
            if (put <= 0) continue;
            it.m_stack += put;
            left -= put;
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData stack = first ? item : item.Clone();
            first = false;
            stack.m_stack = Mathf.Min(left, max);
            stack.m_gridPos = FreeCell();
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        Changed();
        return true;
    }

    static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_variant == b.m_variant;

    Vector2i FreeCell()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(0, 0);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Takes amount of the item with this shared name from the smallest stacks first.</summary>
    public void RemoveItem(string name, int amount)
    {
        var stacks = m_inventory.FindAll(it => it.m_shared.m_name == name);
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData it in stacks)
        {
            if (amount <= 0) break;
            int take = Mathf.Min(amount, it.m_stack);
            it.m_stack -= take;
            amount -= take;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    void Changed()
    {
        m_onChanged?.Invoke();
    }

    const int Version = 1;

    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            pkg.Write(it.m_dropPrefab != null ? it.m_dropPrefab.name : "");
            pkg.Write(it.m_stack);
            pkg.Write(it.m_durability);
            pkg.Write(it.m_gridPos.x);
            pkg.Write(it.m_gridPos.y);
            pkg.Write(it.m_equipped);
            pkg.Write(it.m_quality);
            pkg.Write(it.m_variant);
            pkg.Write(it.m_crafterID);
            pkg.Write(it.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in it.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }
    }

    /// <summary>Reads what Save wrote; items whose prefab is unknown are skipped.</summary>
    public void Load(ZPackage pkg)
    {
        // The version number is read and dropped, so every package is read in this one layout,
        // while the game's Inventory.Load checks the version and reads older layouts differently;
        // a package saved by the game's own Save will not read correctly here.
        pkg.ReadInt();
        int n = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < n; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int x = pkg.ReadInt(), y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafter = pkg.ReadLong();
            var custom = new Dictionary<string, string>();
            int nc = pkg.ReadInt();
            for (int c = 0; c < nc; c++)
            {
                string k = pkg.ReadString();
                custom[k] = pkg.ReadString();
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData it = drop.m_itemData.Clone();
            it.m_dropPrefab = prefab;
            it.m_stack = stack;
            it.m_durability = durability;
            it.m_gridPos = new Vector2i(x, y);
            it.m_equipped = equipped;
            it.m_quality = quality;
            it.m_variant = variant;
            it.m_crafterID = crafter;
            it.m_customData = custom;
            m_inventory.Add(it);
        }
        Changed();
    }
}

/// <summary>All item prefabs, by name and by name hash; also the terrain tool prefabs.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    int m_hashedCount = -1;

    void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Rebuilds the name-hash tables from m_items (also done lazily when m_items grew).</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items)
            if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
        foreach (TerrainOp op in m_terrainOps)
            if (op != null) m_terrainOpsByHash[op.gameObject.name.GetStableHashCode()] = op;
        m_hashedCount = m_items.Count;
    }

    public GameObject GetItemPrefab(string name) => name == null ? null : GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        // The tables are rebuilt whenever the number of entries in m_items differs from the count
        // at the last build. The game's ObjectDB rebuilds them only when UpdateRegisters is
        // called. Swapping one prefab for another keeps the count the same, so that change goes
        // unseen until UpdateRegisters is called again.
        if (m_hashedCount != m_items.Count) UpdateRegisters();
        m_itemByHash.TryGetValue(hash, out GameObject go);
        return go;
    }
}
