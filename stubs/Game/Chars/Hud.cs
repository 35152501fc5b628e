// Stand-in for the game (not the game): the HUD and UI side. The host adds Hud, Minimap,
// MessageHud, Chat, EnemyHud and InventoryGui to a GameObject. Messages are kept in a public
// list, the map keeps pins and an explored mask, and ZInput reads the engine's keyboard and mouse. What the game
// shows with its own UI, the text of the hovered thing and the inventory screen (Tab), is drawn
// with IMGUI boxes and labels, so the host's screen lists it; the pointer hovers inventory cells,
// and while a chest is shown a left click on a filled cell moves that stack into the other grid.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>The map: pins, a small/large mode and the explored area around the player.</summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large,
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4,
        Boss = 9,
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;
    public float m_exploreRadius = 100f;
    public float m_exploreInterval = 2f;

    List<PinData> m_pins = new List<PinData>();
    int m_textureSize = 256;
    float m_pixelSize = 84f;
    BitArray m_explored;
    Texture2D m_fogTexture;
    float m_exploreTimer;

    void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode) => m_mode = mode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        UpdateExplore(Time.deltaTime, player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateExplore(float dt, Player player)
    {
        m_exploreTimer += dt;
        if (m_exploreTimer < m_exploreInterval) return;
        m_exploreTimer = 0f;
        Explore(player.transform.position, m_exploreRadius);
    }

    void WorldToPixel(Vector3 p, out int x, out int y)
    {
        int half = m_textureSize / 2;
        x = Mathf.FloorToInt(p.x / m_pixelSize + 0.5f) + half;
        y = Mathf.FloorToInt(p.z / m_pixelSize + 0.5f) + half;
    }

    /// <summary>Marks the circle around p as explored; true when anything was new.</summary>
    public bool Explore(Vector3 p, float radius)
    {
        WorldToPixel(p, out int cx, out int cy);
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        bool changed = false;
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > r * r) continue;
                int i = y * m_textureSize + x;
                if (m_explored[i]) continue;
                m_explored[i] = true;
                m_fogTexture.SetPixel(x, y, new Color(0f, 0f, 0f, 0f));
                changed = true;
            }
        if (changed) m_fogTexture.Apply();
        return changed;
    }

    public bool IsExplored(Vector3 p)
    {
        WorldToPixel(p, out int x, out int y);
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) return false;
        return m_explored[y * m_textureSize + x];
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    /// <summary>Pins a discovered place once (a pin of that name near pos is not added again).</summary>
    public void DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        foreach (PinData p in m_pins)
            if (p.m_type == type && p.m_name == name && Vector3.Distance(p.m_pos, pos) < 1f) return;
        AddPin(pos, type, name, true, false);
        if (showMap) SetMapMode(MapMode.Large);
    }
}

/// <summary>Messages for the player. Every message shown is kept in m_messages ("[Center] text").</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    const int Keep = 200;

    public static MessageHud instance;

    public readonly List<string> m_messages = new List<string>();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        string shown = Localization.instance.Localize(text);
        if (amount > 1) shown += " x" + amount;
        m_messages.Add("[" + type + "] " + shown);
        if (m_messages.Count > Keep) m_messages.RemoveAt(0);
    }
}

/// <summary>The HUD root object.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject[] m_pieceCategoryTabs = new GameObject[0];

    GameObject m_rootObject;

    void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("HudRoot");
        m_rootObject.AddComponent<RectTransform>();
        m_rootObject.transform.SetParent(transform, false);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The text of the character or usable thing the local player hovers, beside the crosshair.</summary>
    void OnGUI()
    {
        GameObject hover = Player.m_localPlayer != null ? Player.m_localPlayer.GetHoverObject() : null;
        Character c = hover != null ? hover.GetComponentInParent<Character>() : null;
        Component use = hover != null ? hover.GetComponentInParent<Interactable>() as Component : null;
        if (c == null && use == null) return;
        GUI.Label(new Rect(Screen.width / 2f + 40f, Screen.height / 2f - 20f, 600f, 120f), c != null ? c.GetHoverText() : Utils.GetPrefabName(use.gameObject) + "\n[E] Use");
    }
}

/// <summary>The chat (its text field never has focus here).</summary>
public class Chat : MonoBehaviour
{
    public static Chat instance;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => false;
}

/// <summary>Health bars over nearby enemies; m_hudRoot holds them.</summary>
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;

    public GameObject m_hudRoot;
    public float m_maxShowDistance = 30f;

    /// <summary>The characters that currently have a bar.</summary>
    public readonly List<Character> m_shown = new List<Character>();

    void Awake()
    {
        instance = this;
        m_hudRoot = new GameObject("EnemyHudRoot");
        m_hudRoot.transform.SetParent(transform, false);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        m_shown.Clear();
        Player p = Player.m_localPlayer;
        if (p == null || m_hudRoot == null || !m_hudRoot.activeSelf) return;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == p || c.IsDead()) continue;
            if (Vector3.Distance(c.transform.position, p.transform.position) <= m_maxShowDistance) m_shown.Add(c);
        }
    }
}

/// <summary>The inventory screen: the player's grid and, while a chest is open, the chest.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;

    Container m_currentContainer;
    float m_autoCloseDistance = 4f;
    bool m_visible;

    void Awake()
    {
        instance = this;
        m_playerGrid = NewGrid("PlayerGrid");
        m_containerGrid = NewGrid("ContainerGrid");
        m_playerGrid.m_origin = new Vector2(100f, 120f);
    }

    InventoryGrid NewGrid(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go.AddComponent<InventoryGrid>();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container)
    {
        m_currentContainer = container;
        m_visible = true;
        UpdateGrids();
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_visible = false;
    }

    void Update()
    {
        Player p = Player.m_localPlayer;
        if (!m_visible)
        {
            // Tab opens the player's own inventory, unless the player is busy elsewhere
            if (p != null && !p.IsDead() && ZInput.GetButtonDown("Inventory") && (Chat.instance == null || !Chat.instance.HasFocus())
                && !Menu.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen()) Show(null);
            return;
        }
        if (p == null || ZInput.GetButtonDown("Inventory")) { Hide(); return; }
        if (m_currentContainer != null
            && Vector3.Distance(m_currentContainer.transform.position, p.transform.position) > m_autoCloseDistance)
        {
            Hide();
            return;
        }
        UpdateGrids();
        if (m_currentContainer != null && Mouse.current.leftButton.wasPressedThisFrame
            && !MoveHovered(m_playerGrid, m_currentContainer.GetInventory())) MoveHovered(m_containerGrid, p.GetInventory());
    }

    /// <summary>Moves the stack in the hovered cell of a grid into another inventory, if it fits there; false when no filled cell is hovered.</summary>
    bool MoveHovered(InventoryGrid from, Inventory to)
    {
        InventoryGrid.Element e = from.GetHoveredElement();
        ItemDrop.ItemData item = e == null ? null : from.GetInventory().GetItemAt(e.m_pos.x, e.m_pos.y);
        if (item == null) return false;
        if (to.AddItem(item.Clone())) from.GetInventory().RemoveItem(item);
        return true;
    }

    void UpdateGrids()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        m_playerGrid.UpdateInventory(p.GetInventory(), p, null);
        if (m_currentContainer == null) return;
        // the chest's grid sits under the player's, below its name
        m_containerGrid.m_origin = m_playerGrid.m_origin + new Vector2(0f, p.GetInventory().GetHeight() * InventoryGrid.CellSize + 50f);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), p, null);
    }

    void OnGUI()
    {
        if (!m_visible || m_playerGrid.GetInventory() == null) return;
        m_playerGrid.Draw();
        if (m_currentContainer == null) return;
        GUI.Label(new Rect(m_containerGrid.m_origin.x, m_containerGrid.m_origin.y - 30f, 600f, 26f), m_currentContainer.GetInventory().GetName());
        m_containerGrid.Draw();
    }
}

/// <summary>One grid of the inventory screen; an element per cell, laid out from m_origin (screen pixels from the top left).</summary>
public class InventoryGrid : MonoBehaviour
{
    internal const float CellSize = 64f;

    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
    }

    internal Vector2 m_origin;
    Inventory m_inventory;
    readonly List<Element> m_elements = new List<Element>();

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int need = inventory.GetWidth() * inventory.GetHeight();
        if (m_elements.Count == need) return;
        foreach (Element e in m_elements) Destroy(e.m_go);
        m_elements.Clear();
        for (int y = 0; y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                var go = new GameObject("Slot " + x + "," + y);
                go.transform.SetParent(transform, false);
                m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = go });
            }
    }

    Rect CellRect(Vector2i pos) => new Rect(m_origin.x + pos.x * CellSize, m_origin.y + pos.y * CellSize, CellSize - 4f, CellSize - 4f);

    /// <summary>Points the mouse at a cell.</summary>
    public void SetHovered(int x, int y)
    {
        Vector2 c = CellRect(new Vector2i(x, y)).center;
        Mouse.current.SetPosition(new Vector2(c.x, Screen.height - c.y));
    }

    /// <summary>The cell under the mouse.</summary>
    internal Element GetHoveredElement()
    {
        Vector2 m = Mouse.current.position.ReadValue();
        var at = new Vector2(m.x, Screen.height - m.y);
        return m_elements.Find(e => CellRect(e.m_pos).Contains(at));
    }

    /// <summary>A box per cell: its item and stack, and the names of the marks shown over it.</summary>
    internal void Draw()
    {
        foreach (Element e in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            string text = item == null ? "" : Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack : "");
            foreach (Transform mark in e.m_go.transform)
                if (mark.gameObject.activeSelf) text += " [" + mark.name + "]";
            GUI.Box(CellRect(e.m_pos), text);
        }
    }
}

/// <summary>Text shown when looking at an object.</summary>
public class HoverText : MonoBehaviour
{
    public string m_text = "";
}

/// <summary>Something the player can use.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>
/// Turns $tokens into words: known words from m_words, other tokens lose their $ (for example
/// "$item_wood" becomes "item_wood").
/// </summary>
public class Localization : UnityEngine.Object
{
    static Localization s_instance;

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text ?? "";
        var sb = new System.Text.StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c != '$') { sb.Append(c); i++; continue; }
            int j = i + 1;
            while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
            string token = text.Substring(i + 1, j - i - 1);
            sb.Append(m_words.TryGetValue(token, out string word) ? word : token);
            i = j;
        }
        return sb.ToString();
    }
}

/// <summary>The pause menu: the stand-in has none.</summary>
public static class Menu
{
    public static bool IsVisible() => false;
}

/// <summary>
/// The in-game console: the stand-in has none. (Being a global type, this name hides
/// System.Console for code that imports System: write System.Console there.)
/// </summary>
public static class Console
{
    public static bool IsVisible() => false;
}

/// <summary>The text entry dialog: the stand-in has none.</summary>
public static class TextInput
{
    public static bool IsVisible() => false;
}

/// <summary>Mouse handlers of a UI element.</summary>
public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown;
}

/// <summary>Named buttons on the engine's keyboard and mouse.</summary>
public static class ZInput
{
    static ButtonControl Control(string name)
    {
        Keyboard kb = Keyboard.current;
        Mouse mouse = Mouse.current;
        switch (name)
        {
            case "Forward": return kb[Key.W];
            case "Backward": return kb[Key.S];
            case "Left": return kb[Key.A];
            case "Right": return kb[Key.D];
            case "Run": return kb[Key.LeftShift];
            case "RotateLeft": return kb[Key.Q];
            case "RotateRight": return kb[Key.R];
            case "Map": return kb[Key.M];
            case "Inventory": return kb[Key.Tab];
            case "Use": return kb[Key.E];
            case "AltPlace": return kb[Key.LeftShift];
            case "Attack": return mouse.leftButton;
            case "SecondaryAttack": return mouse.rightButton;
            default:
                return name.StartsWith("Hotbar") && int.TryParse(name.Substring(6), out int n) && n >= 1 && n <= 8 ? kb[Key.Digit1 + n - 1] : null;
        }
    }

    public static bool GetButton(string name) => Control(name)?.isPressed ?? false;

    public static bool GetButtonDown(string name) => Control(name)?.wasPressedThisFrame ?? false;
}
