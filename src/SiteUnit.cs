/*
 * Tags a character as a member of a numbered site from values stored on its networked object, and
 * keeps a static Character-to-SiteUnit map that Of and AliveOf read. Awake loads the stored values
 * and registers the unit, and Start sets the group, AI ranges and starting hostility. After that,
 * UpdateInner runs once a second: it dresses and arms the unit, reapplies hostility, hands raiders
 * to Expeditions.RaiderTick, and pulls everyone else back toward Home.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using ValheimAnno;

namespace ValheimAnno;

public class SiteUnit : MonoBehaviour
{
    /// <summary>
    /// Awake reads all of these keys from the ZDO; MarkBoss writes BossKey.
    /// </summary>
    public const string SiteKey = "anno_site", UnitKey = "anno_unit", RaidKey = "anno_raid", VillagerKey = "anno_svil", BossKey = "anno_sboss", HomeXKey = "anno_shx", HomeZKey = "anno_shz";
    public string Unit = "";
    public int Site, Raid;
    public bool Villager, IsBoss;
    public Vector3 Home;
    Character ch;
    BaseAI ai;
    float t;
    bool outfitDone;
    int lastHostile = -1;
    /// <summary>
    /// These reflection handles are null if the member is not found, and every use checks for null
    /// first.
    /// </summary>
    static readonly System.Reflection.MethodInfo miPatrol = AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new Type[]{typeof(Vector3)});
    static readonly System.Reflection.FieldInfo fRight = AccessTools.Field(typeof(Humanoid), "m_rightItem");
    public static SiteUnit Of(Character c){ return c==null||!map.TryGetValue(c, out var s)?null:s; }
    /// <summary>
    /// Raiders (Raid != 0), dead characters and destroyed keys are left out, so only resident
    /// defenders are counted.
    /// </summary>
    public static List<Character> AliveOf(int site){ return map.Where(kv=>kv.Key!=null&&!kv.Key.IsDead()&&kv.Value!=null&&kv.Value.Site==site&&kv.Value.Raid==0).Select(kv=>kv.Key).ToList(); }
    /// <summary>
    /// Awake adds an entry and OnDestroy removes it.
    /// </summary>
    static readonly Dictionary<Character, SiteUnit> map = new Dictionary<Character, SiteUnit>();
    static readonly System.Reflection.FieldInfo fTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    static readonly System.Reflection.FieldInfo fTargetStatic = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
    static readonly System.Reflection.MethodInfo miStop = AccessTools.Method(typeof(BaseAI), "StopMoving");
    public void Idle()
    {
        if (ai==null) return;
        if (ai is MonsterAI m){ try{ fTarget?.SetValue(m,null); fTargetStatic?.SetValue(m,null);}catch(Exception e){ Plugin.Quiet(e, "Sites.cs:1036"); } }
        if (miStop!=null) try{ miStop.Invoke(ai,null); }catch(Exception e){ Plugin.Quiet(e, "Sites.cs:1037"); }
    }
    static readonly Dictionary<int, float> bossMsgAt = new Dictionary<int, float>();
    /// <summary>
    /// Both dictionaries are static and shared by all bosses. bossInside is keyed by Site, and
    /// bossMsgAt by Site*2 plus the shield state.
    /// </summary>
    static readonly Dictionary<int, bool> bossInside = new Dictionary<int, bool>();
    void BossHint()
    {
        var pl = Player.m_localPlayer;
        if (pl==null||AnnoMode.Active||ch==null||ch.IsDead()) return;
        var d = pl.transform.position - Home; d.y=0;
        bool inside = d.magnitude <= 45;
        bossInside.TryGetValue(Site, out var was);
        bossInside[Site] = inside;
        if (!inside) return;
        bool shielded = Sites.Shielded(ch);
        // Site 3 gives key 6 while shielded and 7 once unshielded, so each message has its own
        // cooldown.
        int key = Site*2 + (shielded? 0:1);
        // A player already inside hears a message again only after 180 s. On entering, the message
        // repeats once 30 s have passed.
        if (bossMsgAt.TryGetValue(key, out var at) && Time.time - at < (was? 180f : 30f)) return;
        bossMsgAt[key] = Time.time;
        string nm = Military.NameOf(ch);
        pl.Message(MessageHud.MessageType.Center, shielded? nm+" is guarded by his host. Kill his "+Sites.GuardsLeft(ch)+" guards first (or send your army), then you can fight him." : nm+"'s guards are dead – he can be fought now!");
    }
    void Awake()
    {
        ch = GetComponent<Character>(); ai = GetComponent<BaseAI>();
        if (ch!=null) map[ch]=this;
        var zn = GetComponent<ZNetView>();
        // Home falls back to the current position when no coordinates are stored, and its height
        // always comes from the ground.
        if (zn!=null && zn.IsValid()){ var z=zn.GetZDO(); Site=z.GetInt(SiteKey,0); Unit=z.GetString(UnitKey,""); Raid=z.GetInt(RaidKey,0); Villager=z.GetBool(VillagerKey,false); IsBoss=z.GetBool(BossKey,false); Home=new Vector3(z.GetFloat(HomeXKey,transform.position.x),0,z.GetFloat(HomeZKey,transform.position.z)); Home.y=Util.Ground(Home); }
    }
    /// <summary>
    /// This changes only the stored flag. IsBoss on a component that already exists stays as it is.
    /// </summary>
    public static void MarkBoss(Character c){ var z = c!=null? c.GetComponent<ZNetView>() : null; if (z!=null&&z.IsValid()) z.GetZDO().Set(BossKey, true); }
    void OnDestroy(){ if (ch!=null) map.Remove(ch); }
    void Start()
    {
        if (ch == null) return;
        // The group is shared by every unit of the same site.
        ch.m_group = "anno_site_"+Site;
        if (ai != null)
        {
            ai.m_randomMoveRange = Villager? 12f : 10f;
            ai.m_randomMoveInterval = 5f;
            // The boss limit of 25 replaces the raid (80) or resident (45) chase distance.
            if (ai is MonsterAI m){ m.m_enableHuntPlayer=false; m.m_maxChaseDistance = Raid!=0? 80f : 45f; if (Villager) m.m_fleeIfLowHealth = 0.9f; if (IsBoss) m.m_maxChaseDistance = 25f; }
            // Only residents patrol Home; raiders are steered by Expeditions.
            if (Raid==0 && miPatrol != null) try{ miPatrol.Invoke(ai, new object[]{Home}); }catch(Exception e){ Plugin.Quiet(e, "Sites.cs:1074"); }
        }
        try{ ch.SetLevel(1); }catch(Exception e){ Plugin.Quiet(e, "Sites.cs:1076"); }
        ApplyHostility();
    }
    public void ApplyHostility()
    {
        if (ai==null||ch==null) return;
        bool hostile = Raid!=0 || Sites.Hostile(Sites.Get(Site));
        if (Villager) hostile = false;
        if (ch.GetFaction() != Character.Faction.Dverger) return;
        int h = hostile?1:0;
        // lastHostile starts at -1, so the first call always applies. Later calls skip
        // SetAggravated unless the state flips. A non-Dverger returns before the cache is set.
        if (h==lastHostile) return;
        lastHostile=h;
        try{ ai.SetAggravated(hostile, BaseAI.AggravatedReason.Damage); }catch(Exception e){ Plugin.Quiet(e, "Sites.cs:1090"); }
    }
    void Update(){ var pp=Prof.T(); UpdateInner(); Prof.Add("m:SiteUnit.Update", pp); }
    void UpdateInner()
    {
        // t starts at 0, so the first frame runs. After that, the body runs once per second.
        t -= Time.deltaTime; if (t > 0 || ch == null) return; t = 1f;
        if (ch is Humanoid host && !outfitDone){ outfitDone=true; var zh=GetComponent<ZNetView>(); try{ Vikings.ApplyLook(host, zh); }catch(Exception e){ Plugin.Quiet(e, "Sites.cs:1101"); } }
        // A non-villager with an empty right hand equips the first weapon in its inventory.
        if (ch is Humanoid hmn && !Villager && fRight != null && fRight.GetValue(hmn) == null)
        {
            var weapon = hmn.GetInventory()?.GetAllItems().FirstOrDefault(i => i.IsWeapon());
            if (weapon != null) { try{ hmn.EquipItem(weapon, false); }catch(Exception e){ Plugin.Quiet(e, "Sites.cs:1105"); } }
        }
        ApplyHostility();
        if (Raid != 0) { Expeditions.RaiderTick(this, ch, ai); return; }
        if (IsBoss) { try{ BossHint(); }catch(Exception e){ Plugin.Quiet(e, "Sites.cs:1109"); } }
        var d = transform.position - Home; d.y = 0;
        // The leash is 20 m for a shielded boss, 35 m for an unshielded boss and 60 m otherwise.
        float leash = IsBoss ? (Sites.Shielded(ch)? 20f : 35f) : 60f;
        if (d.magnitude > leash && ai != null)
        {
            if (ai is MonsterAI m){ try{ fTarget?.SetValue(m,null); fTargetStatic?.SetValue(m,null);}catch(Exception e){ Plugin.Quiet(e, "Sites.cs:1117"); } }
            if (miPatrol!=null){ try{ miPatrol.Invoke(ai, new object[]{Home}); }catch(Exception e){ Plugin.Quiet(e, "Sites.cs:1118"); } }
            var zc = GetComponent<ZNetView>();
            // The unit is teleported past 100 m for others, 35 m for a shielded boss or 50 m for
            // an unshielded one. Only the owner moves it, to within ±3 m of Home and 0.3 m above
            // the ground.
            if (d.magnitude > leash + (IsBoss?15f:40f) && zc!=null && zc.IsValid() && zc.IsOwner())
            {
                Vector3 h = Home + new Vector3(UnityEngine.Random.Range(-3f,3f), 0, UnityEngine.Random.Range(-3f,3f));
                h.y = Util.Ground(h) + 0.3f;
                Expeditions.MoveBody(gameObject, h);
            }
        }
    }
}
