// Stand-in for the game (not the game): built things. Piece (name, cost, creator), the build table
// of a tool (PieceTable), wear and support of a building part (WearNTear), chests (Container) and
// the small building kinds the plugin tells apart (wards, beds, portals, altars, ships, fires).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture,
        Max,
        All = 100,
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_targetNonPlayerBuilt = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    ZNetView m_nview;

    internal static List<Piece> GetAllPieces() => s_allPieces;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", 0L) : 0L;

    public void SetCreator(long uid)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("creator", uid);
    }

    public void SetCreator(long uid, Splatform.PlatformUserID author)
    {
        SetCreator(uid);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("creatorName", author.ToString());
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    /// <summary>A chest with items in it cannot be taken down.</summary>
    public bool CanBeRemoved()
    {
        Container c = GetComponent<Container>();
        return c == null || c.CanBeRemoved();
    }

    /// <summary>Gives back the recoverable build costs as drops where the piece stands.</summary>
    public void DropResources()
    {
        Vector3 at = transform.position + Vector3.up * 0.5f;
        foreach (Requirement r in m_resources)
        {
            if (r == null || r.m_resItem == null || !r.m_recover || r.m_amount <= 0) continue;
            ItemDrop.ItemData data = r.m_resItem.m_itemData.Clone();
            data.m_dropPrefab = r.m_resItem.gameObject;
            int left = r.m_amount, max = Mathf.Max(1, data.m_shared.m_maxStackSize);
            while (left > 0)
            {
                int take = Mathf.Min(left, max);
                ItemDrop.DropItem(data, take, at, Quaternion.identity);
                left -= take;
            }
        }
    }
}

/// <summary>What a build tool can place, by category, and which piece is selected.</summary>
public class PieceTable : MonoBehaviour
{
    const int Columns = 15;

    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();

    List<Piece> m_availablePieces = new List<Piece>();
    List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    Piece.PieceCategory m_selectedCategory;
    readonly Dictionary<Piece.PieceCategory, Vector2Int> m_selectedPiece = new Dictionary<Piece.PieceCategory, Vector2Int>();

    /// <summary>Refills the available lists from m_pieces (every enabled piece is available).</summary>
    public void UpdateAvailable(Player player)
    {
        // The player argument is never read here. The game fills these lists only with the pieces
        // that player knows how to build.
        m_availablePieces.Clear();
        m_availablePiecesByCategory.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePiecesByCategory.Add(new List<Piece>());
        foreach (GameObject go in m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p == null || !p.m_enabled) continue;
            m_availablePieces.Add(p);
            int cat = (int)p.m_category;
            if (cat >= 0 && cat < m_availablePiecesByCategory.Count) m_availablePiecesByCategory[cat].Add(p);
        }
        // a table without a category list shows the categories its pieces are in
        if (m_categories.Count == 0)
            for (int c = 0; c < m_availablePiecesByCategory.Count; c++)
                if (m_availablePiecesByCategory[c].Count > 0)
                {
                    m_categories.Add((Piece.PieceCategory)c);
                    m_categoryLabels.Add(((Piece.PieceCategory)c).ToString());
                }
        if (m_categories.Count > 0 && !m_categories.Contains(m_selectedCategory)) m_selectedCategory = m_categories[0];
    }

    public void SetCategory(int index)
    {
        if (index < 0 || index >= m_categories.Count) return;
        m_selectedCategory = m_categories[index];
    }

    public void SetSelected(Vector2Int p)
    {
        m_selectedPiece[m_selectedCategory] = p;
    }

    internal bool SetSelected(Piece piece)
    {
        for (int c = 0; c < m_availablePiecesByCategory.Count; c++)
        {
            int i = m_availablePiecesByCategory[c].IndexOf(piece);
            if (i < 0) continue;
            m_selectedCategory = (Piece.PieceCategory)c;
            m_selectedPiece[m_selectedCategory] = new Vector2Int(i % Columns, i / Columns);
            return true;
        }
        return false;
    }

    public Piece GetSelectedPiece()
    {
        int cat = (int)m_selectedCategory;
        if (cat < 0 || cat >= m_availablePiecesByCategory.Count) return null;
        List<Piece> list = m_availablePiecesByCategory[cat];
        m_selectedPiece.TryGetValue(m_selectedCategory, out Vector2Int sel);
        int index = sel.y * Columns + sel.x;
        return index >= 0 && index < list.Count ? list[index] : null;
    }
}

/// <summary>A page of the build menu.</summary>
public interface IPieceList
{
    string DisplayName { get; }
    bool ShowTags { get; }
    bool CanCustomizeTags { get; }
    int TagCount { get; }
    int TagSeparatorIndex { get; }
    string GetTagDisplayName(int index);
    int GetTagIdByIndex(int index);
    void UpdateAvailableTags(PieceTable table);
    void GetAvailablePiecesWithTag(int tagId, PieceTable table, IList<Piece> result);
}

/// <summary>A row of tab buttons.</summary>
public class TabHandler : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Button m_button;
        public bool m_default;
    }

    public List<Tab> m_tabs = new List<Tab>();
}

/// <summary>
/// Health and support of a building part. Parts near the ground carry full support; others get the
/// best support of a part within reach, a little less; parts whose support runs out collapse.
/// </summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public float m_health = 100f;
    public float m_maxSupport = 1500f;
    public float m_minSupport = 20f;
    public float m_supportLoss = 50f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    ZNetView m_nview;
    Piece m_piece;
    float m_support;
    float m_updateTimer;

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    void Awake()
    {
        s_allInstances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_support = m_maxSupport;
        m_updateTimer = UnityEngine.Random.Range(0.5f, 2f);
    }

    void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    void Update()
    {
        m_updateTimer -= Time.deltaTime;
        if (m_updateTimer > 0f) return;
        m_updateTimer = 2f;
        UpdateWear(Time.time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateCover(2f);
        UpdateSupport();
        if (!HaveSupport()) Destroy(null, false);
    }

    /// <summary>
    /// The body is empty here. In the game this works out how much of the part is under cover,
    /// which affects how it weathers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCover(float dt)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateSupport()
    {
        Vector3 p = transform.position;
        if (p.y - Character.GroundHeight(p) < 1f) { m_support = m_maxSupport; return; }
        float best = 0f;
        foreach (WearNTear other in s_allInstances)
        {
            // placed parts only (a placement ghost has no network view)
            if (other == this || other.m_support <= best || other.m_nview == null || !other.m_nview.IsValid()) continue;
            // Here any placed part within 4 units (16 is that distance squared) counts as a
            // neighbour, while the game takes support only from parts this one touches. For
            // example, ground parts hold 1500, a part beside them gets 1450, the next 1400, and a
            // part falls once it would drop below m_minSupport.
            if ((other.transform.position - p).sqrMagnitude > 16f) continue;
            best = other.m_support;
        }
        m_support = Mathf.Min(m_maxSupport, best - m_supportLoss);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool HaveSupport() => m_support >= m_minSupport;

    /// <summary>Shows that this part is the one meant; the stand-in draws nothing.</summary>
    public void Highlight()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_nview == null || !m_nview.IsValid()) return;
        // The handler is called directly rather than sent to the part's owner over the network as
        // the game does. RPC_Damage then returns at once unless this client owns the part, so hits
        // from other clients do nothing.
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dmg = hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (dmg <= 0f) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        float health = ResourceUtil.GetHealth(m_nview, "health", m_health) - dmg;
        ResourceUtil.SetHealth(m_nview, "health", health);
        if (health <= 0f) Destroy(hit, false);
    }

    /// <summary>Taken down on purpose: the build costs come back.</summary>
    public void Remove()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        if (m_piece != null) m_piece.DropResources();
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Broken: drops the build costs unless blockDrop, then goes away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Destroy(HitData hitData, bool blockDrop)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        if (!blockDrop && m_piece != null) m_piece.DropResources();
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>A chest: an inventory kept in the object's ZDO.</summary>
public class Container : MonoBehaviour, Interactable
{
    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    public Sprite m_bkg;

    ZNetView m_nview;
    Inventory m_inventory;
    bool m_loading;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += Save;
        Load();
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    public bool CanBeRemoved() => m_inventory.GetAllItems().Count == 0;

    /// <summary>Opens the chest in the inventory screen.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // The chest opens with no ward, lock or in-use check. The game checks ward access and asks
        // the owner over the network before it opens.
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (!IsOwner()) m_nview.ClaimOwnership();
        Player player = character as Player;
        if (player == null || player != Player.m_localPlayer || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    void Save()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", Convert.ToBase64String(pkg.GetArray()));
    }

    void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        string items = m_nview.GetZDO().GetString("items", "");
        if (items.Length == 0) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(Convert.FromBase64String(items))); }
        finally { m_loading = false; }
    }
}

/// <summary>A workbench or forge; pieces name the station they need.</summary>
public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>A ward: inside its radius only its builder (and those it permits) may build.</summary>
public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;

    ZNetView m_nview;
    Piece m_piece;

    void Awake()
    {
        s_allAreas.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", true);

    /// <summary>
    /// Only the builder gets in here. The game also lets in the players on the ward's permitted
    /// list.
    /// </summary>
    bool HaveAccess(long playerID) => m_piece == null || m_piece.GetCreator() == 0L || m_piece.GetCreator() == playerID;

    /// <summary>False when an active ward that does not let the local player in covers the point.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // flash and wardCheck are ignored. The game flashes the ward's shield when it refuses
        // access.
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea a in s_allAreas)
        {
            if (!a.IsEnabled()) continue;
            if (Vector3.Distance(a.transform.position, point) > a.m_radius + radius) continue;
            if (!a.HaveAccess(me)) return false;
        }
        return true;
    }
}

/// <summary>Marks a door.</summary>
public class Door : MonoBehaviour
{
}

/// <summary>Marks a bed.</summary>
public class Bed : MonoBehaviour
{
}

/// <summary>Marks a portal.</summary>
public class TeleportWorld : MonoBehaviour
{
}

/// <summary>Marks a cart.</summary>
public class Vagon : MonoBehaviour
{
}

/// <summary>A boss altar: offering enough of its item summons the boss.</summary>
public class OfferingBowl : MonoBehaviour, Interactable
{
    public string m_name = "";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public float m_spawnOffset = 6f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null) return false;
        if (m_bossItem == null) return false;
        string item = m_bossItem.m_itemData.m_shared.m_name;
        if (user.GetInventory().CountItems(item) < m_bossItems) return false;
        return Offer(user, item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || item == null || m_bossItem == null) return false;
        if (item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name) return false;
        if (user.GetInventory().CountItems(item.m_shared.m_name) < m_bossItems) return false;
        return Offer(user, item.m_shared.m_name);
    }

    bool Offer(Humanoid user, string item)
    {
        if (m_bossPrefab == null) return false;
        user.GetInventory().RemoveItem(item, m_bossItems);
        Vector3 at = transform.position + transform.forward * m_spawnOffset;
        at.y = Character.GroundHeight(at);
        Instantiate(m_bossPrefab, at, Quaternion.identity);
        return true;
    }
}

/// <summary>A ship; the stand-in's ships do not sail.</summary>
public class Ship : MonoBehaviour
{
    public GameObject m_sailObject;
    public BoxCollider m_floatCollider;
    public EffectList m_waterImpactEffect = new EffectList();

    Component m_sailCloth;

    /// <summary>The ship the local player stands on: none in the stand-in.</summary>
    public static Ship GetLocalShip() => null;
}

/// <summary>A fire that burns fuel; its fire object shows while there is fuel.</summary>
public class Fireplace : MonoBehaviour
{
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3000f;
    public GameObject m_enabledObject;

    ZNetView m_nview;
    float m_timer;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat("fuel", -1f) < 0f)
            m_nview.GetZDO().Set("fuel", m_startFuel);
    }

    void Update()
    {
        m_timer -= Time.deltaTime;
        if (m_timer > 0f) return;
        m_timer = 2f;
        UpdateFireplace();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        float fuel = zdo.GetFloat("fuel", 0f);
        if (m_nview.IsOwner() && fuel > 0f)
        {
            // Each tick removes a fixed amount based on the 2-second timer, whether or not the
            // owner was away. The game works out the burn from the time since the last update
            // stored in the ZDO, so time spent away is counted there.
            fuel = Mathf.Max(0f, fuel - 2f / m_secPerFuel);
            zdo.Set("fuel", fuel);
        }
        if (m_enabledObject != null && m_enabledObject.activeSelf != fuel > 0f) m_enabledObject.SetActive(fuel > 0f);
    }
}
