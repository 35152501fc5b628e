// Stand-in for the game (not the game): the player's character and its keyboard controller. The
// host spawns the body and calls SetLocalPlayer/SetPlayerID; PlayerController turns keys and mouse
// into SetControls each physics step; with a build tool in hand the player places and removes pieces.
// Otherwise the player hovers what the camera looks at within reach: E interacts with it and the
// hotbar keys 1-8 use the items of the inventory's first row on it. Item drops within
// m_autoPickupRange of the player go into the inventory, where they fit, and leave the world.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        PrivateZone,
    }

    public static Player m_localPlayer;

    static readonly FieldInfo s_forceDisableInit =
        typeof(ZNetView).GetField("m_forceDisableInit", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_placeDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public float m_autoPickupRange = 2f;

    Quaternion m_lookYaw = Quaternion.identity;
    Quaternion m_appliedYaw = Quaternion.identity;
    float m_placeRotationDegrees = 22.5f;
    int m_placeRotation;
    GameObject m_placementGhost;
    PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    PieceTable m_buildPieces;
    GameObject m_hovering;
    bool m_ghostMode;
    bool m_godMode;
    long m_playerID;
    string m_playerName = "";
    float m_teleportUntil;

    // the controls of the current physics step
    Vector3 m_moveDir;
    bool m_run;
    bool m_attack;
    bool m_secondaryAttack;

    protected override void Awake()
    {
        m_faction = Faction.Players;
        base.Awake();
    }

    protected override void OnDestroy()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    /// <summary>Makes this body the one the keyboard controls and the camera follows.</summary>
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("playerID", playerID);
            m_nview.GetZDO().Set("playerName", m_playerName);
        }
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", m_playerID) : m_playerID;

    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", m_playerName) : m_playerName;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    internal void SetControls(Vector3 movedir, bool attack, bool secondaryAttack, bool run)
    {
        m_moveDir = movedir;
        m_attack = attack;
        m_secondaryAttack = secondaryAttack;
        m_run = run;
    }

    /// <summary>Turns the look direction by degrees around the vertical.</summary>
    internal void Turn(float degrees) => m_lookYaw = Quaternion.Euler(0f, m_lookYaw.eulerAngles.y + degrees, 0f);

    void SetGodMode(bool on) => m_godMode = on;

    public void SetGhostMode(bool on) => m_ghostMode = on;

    /// <summary>In ghost mode no creature picks the player as its target.</summary>
    internal bool InGhostMode() => m_ghostMode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TakeInput()
    {
        return this == m_localPlayer && !IsDead() && !IsTeleporting()
            && (Chat.instance == null || !Chat.instance.HasFocus()) && !Menu.IsVisible()
            && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (this != m_localPlayer || m_nview == null || !m_nview.IsValid()) return;
        UpdateBuildTable();
        UpdateHover();
        if (!IsDead()) AutoPickup();
        if (m_hovering != null && TakeInput())
        {
            if (ZInput.GetButtonDown("Use")) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
            for (int i = 1; i <= 8; i++)
                if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
        }
        if (InPlaceMode())
        {
            UpdatePlacementGhost(false);
            if (TakeInput())
            {
                if (ZInput.GetButtonDown("RotateLeft")) m_placeRotation--;
                if (ZInput.GetButtonDown("RotateRight")) m_placeRotation++;
            }
        }
        else if (m_placementGhost != null)
        {
            Destroy(m_placementGhost);
            m_placementGhost = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsDead()) return;
        float dt = Time.fixedDeltaTime;
        // the body turns to where the player looks and walks relative to that
        if (m_lookYaw != m_appliedYaw) { transform.rotation = m_lookYaw; m_appliedYaw = m_lookYaw; }
        if (m_moveDir.sqrMagnitude > 0.0001f) Move(m_lookYaw * m_moveDir, m_run, dt, false);
        if (m_attack)
        {
            if (InPlaceMode()) PlacePiece();
            else StartAttack(null, false);
        }
        if (m_secondaryAttack && InPlaceMode()) RemovePiece();
        m_attack = m_secondaryAttack = false;
    }

    public bool IsTeleporting() => Time.time < m_teleportUntil;

    /// <summary>Moves the player at once; a distant teleport counts as "teleporting" for a moment.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        transform.position = pos;
        transform.rotation = rot;
        if (m_body != null) m_body.position = pos;
        m_lookYaw = Quaternion.Euler(0f, rot.eulerAngles.y, 0f);
        if (distantTeleport) m_teleportUntil = Time.time + 0.5f;
        return true;
    }

    /// <summary>True while a hostile creature has this player as its target.</summary>
    public bool IsSensed()
    {
        foreach (Character c in GetAllCharacters())
        {
            MonsterAI ai = c.GetBaseAI() as MonsterAI;
            if (ai != null && ai.GetTargetCreature() == this) return true;
        }
        return false;
    }

    /// <summary>
    /// This stub always returns null, unlike the game, where this gives the ship the player is
    /// standing on.
    /// </summary>
    public Ship GetStandingOnShip() => null;
    /// <summary>
    /// This stub always returns false, unlike the game, where this is true while the player is
    /// attached to a ship.
    /// </summary>
    public bool IsAttachedToShip() => false;

    protected override void OnDeath()
    {
        if (m_godMode) { SetHealth(GetMaxHealth()); return; }
        Message(MessageHud.MessageType.Center, "You died");
        // the stand-in keeps the body: it stands up again with full health
        Revive();
    }

    // ---- hover and use ------------------------------------------------------------------------

    public GameObject GetHoverObject() => m_hovering;

    /// <summary>The first thing a ray from the camera meets (the player's own body aside), if within reach of the eye.</summary>
    void UpdateHover()
    {
        m_hovering = null;
        GameCamera cam = GameCamera.instance;
        if (cam == null || InPlaceMode() || !TakeInput()) return;
        int mask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small",
            "character", "character_net", "terrain", "vehicle");
        RaycastHit[] hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 50f, mask);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        Vector3 eye = transform.position + Vector3.up * GetHeight();
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.GetComponentInParent<Player>() == this) continue;
            if (Vector3.Distance(eye, hit.point) < m_maxInteractDistance) m_hovering = hit.collider.gameObject;
            return;
        }
    }

    void AutoPickup()
    {
        foreach (Collider c in Physics.OverlapSphere(transform.position, m_autoPickupRange, LayerMask.GetMask("item"), QueryTriggerInteraction.Collide))
        {
            ItemDrop drop = c.GetComponentInParent<ItemDrop>();
            if (drop != null && m_inventory.AddItem(drop.m_itemData.Clone())) ZNetScene.instance.Destroy(drop.gameObject);
        }
    }

    void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go.GetComponentInParent<Interactable>();
        if (target != null) target.Interact(this, hold, alt);
    }

    /// <summary>Uses the item in slot index (1-8) of the inventory's first row on the hovered thing.</summary>
    void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        Interactable target = m_hovering.GetComponentInParent<Interactable>();
        if (item != null && target != null) target.UseItem(this, item);
    }

    // ---- building ----------------------------------------------------------------------------

    public bool InPlaceMode() => m_buildPieces != null;

    void UpdateBuildTable()
    {
        PieceTable table = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        if (table == m_buildPieces) return;
        m_buildPieces = table;
        if (table != null) table.UpdateAvailable(this);
        SetupPlacementGhost();
    }

    public void SetSelectedPiece(Piece p)
    {
        if (m_buildPieces == null || p == null) return;
        if (m_buildPieces.SetSelected(p)) SetupPlacementGhost();
    }

    void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        Piece selected = m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
        if (selected == null) return;
        // the ghost is a local copy: its ZNetView must not create a ZDO
        object was = s_forceDisableInit?.GetValue(null);
        s_forceDisableInit?.SetValue(null, true);
        try { m_placementGhost = Instantiate(selected.gameObject); }
        finally { s_forceDisableInit?.SetValue(null, was ?? false); }
        m_placementGhost.name = selected.gameObject.name;
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
    }

    /// <summary>Puts the ghost on the ground in front of the player, turned by the rotation steps.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) { m_placementStatus = PlacementStatus.Invalid; return; }
        Vector3 at = transform.position + m_lookYaw * Vector3.forward * m_placeDistance;
        at.y = GroundHeight(at);
        Quaternion rot = Quaternion.Euler(0f, m_lookYaw.eulerAngles.y + m_placeRotationDegrees * m_placeRotation, 0f);
        m_placementGhost.transform.position = at;
        m_placementGhost.transform.rotation = rot;
        // A ghost here counts as Valid anywhere outside a private area it may not build in;
        // overlap, support and ground rules are not checked, unlike the game. So while a ghost
        // exists the status is never Invalid.
        m_placementStatus = !PrivateArea.CheckAccess(at, 0f, flashGuardStone, false) ? PlacementStatus.PrivateZone : PlacementStatus.Valid;
    }

    void PlacePiece()
    {
        Piece selected = m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
        if (selected == null || m_placementGhost == null || m_placementStatus != PlacementStatus.Valid) return;
        if (selected.m_repairPiece || selected.m_removePiece) return;
        if (!m_godMode && !HaveRequirements(selected)) { Message(MessageHud.MessageType.Center, "Missing requirements"); return; }
        GameObject go = Instantiate(selected.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        if (!m_godMode) ConsumeResources(selected);
        selected.m_placeEffect.Create(go.transform.position, go.transform.rotation, go.transform);
    }

    bool HaveRequirements(Piece piece)
    {
        foreach (Piece.Requirement r in piece.m_resources)
            if (r != null && r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount) return false;
        return true;
    }

    void ConsumeResources(Piece piece)
    {
        foreach (Piece.Requirement r in piece.m_resources)
            if (r != null && r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
    }

    void RemovePiece()
    {
        Vector3 at = m_placementGhost != null ? m_placementGhost.transform.position : transform.position + m_lookYaw * Vector3.forward * m_placeDistance;
        Piece best = null;
        float bestD = 2f;
        foreach (Piece p in Piece.GetAllPieces())
        {
            if (p.gameObject == m_placementGhost) continue;
            float d = Vector3.Distance(p.transform.position, at);
            if (d < bestD) { bestD = d; best = p; }
        }
        if (best == null || !CheckCanRemovePiece(best)) return;
        WearNTear wnt = best.GetComponent<WearNTear>();
        if (wnt != null) wnt.Remove();
        else
        {
            best.DropResources();
            ZNetScene.instance.Destroy(best.gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool CheckCanRemovePiece(Piece piece)
    {
        if (piece == null || !piece.m_canBeRemoved) return false;
        if (!m_godMode && !PrivateArea.CheckAccess(piece.transform.position, 0f, true, false)) return false;
        return true;
    }
}

/// <summary>Reads the keyboard for the local player: WASD to walk, Shift to run, mouse to swing.</summary>
public class PlayerController : MonoBehaviour
{
    const float MouseSensitivity = 0.2f;

    Player m_character;
    int m_lastClickFrame = -1;

    void Awake()
    {
        m_character = GetComponent<Player>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TakeInput()
    {
        return m_character != null && m_character == Player.m_localPlayer
            && (Chat.instance == null || !Chat.instance.HasFocus()) && !Menu.IsVisible()
            && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (m_character == null) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        m_character.Turn(Mouse.current.delta.x * MouseSensitivity);
        // a click counts in one physics step only, however many steps the frame has
        bool click = m_lastClickFrame != Time.frameCount;
        bool attack = click && ZInput.GetButtonDown("Attack");
        bool secondary = click && ZInput.GetButtonDown("SecondaryAttack");
        if (attack || secondary) m_lastClickFrame = Time.frameCount;
        m_character.SetControls(move, attack, secondary, ZInput.GetButton("Run"));
    }
}
