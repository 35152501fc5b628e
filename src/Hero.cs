/*
 * Ties a soldier body to a hero record through the integer stored under "anno_hero" in its ZDO,
 * and keeps the body in line with that record. Only the owning peer acts, and only every half
 * second: a body whose record stays missing is destroyed after a few seconds, the kit is equipped
 * once, a body whose name differs from the record is respawned once, and otherwise the follow
 * target is set from the record's mode. Interaction and item use are forwarded to Heroes, which
 * also finds bodies through the shared All list. HeroData is the serializable record itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAnno
{
    // Held: sitzt auf einem Soldatenkoerper und ist ueber das ZDO mit seinem
    // Heldendatensatz verknuepft.
    public class Hero : MonoBehaviour, Interactable
    {
        /// <summary>
        /// Every enabled Hero, kept current by OnEnable and OnDisable; Heroes searches it to find
        /// the body of a record.
        /// </summary>
        public static readonly List<Hero> All = new List<Hero>();

        public Soldier S;
        ZNetView nv;
        float t;
        float unknownT;
        bool rebuilt;
        bool kitDone;

        /// <summary>
        /// Read from the ZDO on every access; 0 means no valid view or no hero key, and Heroes.Get
        /// returns null for 0.
        /// </summary>
        public int Id => nv != null && nv.IsValid() ? nv.GetZDO().GetInt("anno_hero", 0) : 0;
        public HeroData Data => Heroes.Get(Id);
        public bool Valid => S != null && S.Valid;

        void Awake()
        {
            nv = GetComponent<ZNetView>();
            S = GetComponent<Soldier>();
            // A random first delay of 0.1 to 0.5 s spreads the first ticks of many bodies over
            // several frames.
            t = UnityEngine.Random.Range(0.1f, 0.5f);
        }
        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        void Update()
        {
            // Only the owner of the ZDO runs the logic, so exactly one peer equips, respawns or
            // destroys a given body.
            if (nv == null || !nv.IsValid() || S == null || !S.Valid || !nv.IsOwner()) return;
            t -= Time.deltaTime;
            if (t > 0f) return;
            t = 0.5f;

            var d = Data;
            if (d == null)
            {
                if (AnnoWorld.Loaded && Roster.Ready && Col.Mine(nv.GetZDO()))
                {
                    // unknownT grows by 0.5 per tick only while the world is loaded, the roster is
                    // ready and the ZDO belongs to the local colony; after 13 missing ticks (6.5
                    // s) the body is destroyed, and any tick that finds the record resets it.
                    unknownT += 0.5f;
                    if (unknownT > 6f) { Plugin.Log("[Heroes] body without hero record leaves"); ZNetScene.instance.Destroy(gameObject); }
                }
                return;
            }
            unknownT = 0f;
            // The kit is applied once per component; a respawned body gets a new Hero and
            // therefore applies it again.
            if (!kitDone) { kitDone = true; ApplyKit(d); }
            // Koerper traegt noch nicht den Namen des Helden: einmal neu aufbauen.
            if (S.Hum != null && S.Hum.m_name != d.Name && !rebuilt)
            {
                // rebuilt stops a second respawn from this component; the new body is named by
                // Heroes.Setup and so passes this check.
                rebuilt = true;
                Heroes.Rebody(d, this);
                return;
            }
            Apply(d);
        }

        // Ausruestung aus dem Kit anlegen: was im selben Slot liegt, wird ersetzt;
        // eine Zweihandwaffe verdraengt auch den Schild.
        public void ApplyKit(HeroData data)
        {
            // An empty Kit string means the hero has been given nothing, so the body keeps its
            // spawned gear.
            if (S == null || S.Hum == null || string.IsNullOrEmpty(data.Kit)) return;
            var inv = S.Hum.GetInventory();
            foreach (var wanted in Heroes.LoadKit(data).GetAllItems())
            {
                var slot = Heroes.Slot(wanted);
                if (slot == null) continue;
                // The inventory is copied with ToList because matching items are removed inside
                // the loop. A wanted two-handed weapon also removes any shield, since both cannot
                // be held.
                foreach (var have in inv.GetAllItems().ToList())
                    if (Heroes.Slot(have) == slot
                        || (slot == "weapon" && wanted.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                            && Heroes.Slot(have) == "shield"))
                    {
                        if (S.Hum.IsItemEquiped(have)) S.Hum.UnequipItem(have, false);
                        inv.RemoveItem(have);
                    }
                // The kit's item is cloned so the body's inventory never shares an object with the
                // loaded kit, and it is marked unequipped so EquipItem starts from a clean state.
                var copy = wanted.Clone();
                copy.m_equipped = false;
                if (inv.AddItem(copy)) S.Hum.EquipItem(copy, false);
            }
        }

        // Im Folgemodus folgt der Held dem lokalen Spieler, sofern dieser sein Besitzer
        // ist und der Held nicht ausser Gefecht ist; sonst hat er kein Folgeziel.
        // Ein neues Ziel loescht Befehle und Patrouillenpunkt.
        public void Apply(HeroData data)
        {
            if (S == null || S.AI == null) return;
            var me = Player.m_localPlayer;
            // Only mode 1 gives a follow target, and only for the local player, who must own the
            // hero (or the hero has Owner 0); a downed hero never follows.
            var target = data.Mode == 1 && me != null && Heroes.Mine(data) && !data.Down
                ? me.gameObject : null;
            // The target is changed only when it differs, so orders and the patrol point are
            // cleared once per switch to following, not on every tick.
            if (S.AI.GetFollowTarget() != target)
            {
                S.AI.SetFollowTarget(target);
                if (target != null)
                {
                    S.ClearOrders();
                    S.AI.ResetPatrolPoint();
                }
            }
        }

        public string HoverText() { return Heroes.HoverText(Data, this); }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key and use by anyone but the local player are ignored; alt is passed on
            // and sends the hero back to town.
            if (hold || user == null || user != Player.m_localPlayer) return false;
            Heroes.Command(Data, alt);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Returns what Heroes.Give returns, which is true for every handled attempt, including
            // refusals.
            if (user == null || user != Player.m_localPlayer) return false;
            return Heroes.Give(Data, this, user as Player, item);
        }
    }

    [Serializable]
    public class HeroData
    {
        /// <summary>
        /// The last seen horizontal position, written by Heroes.Rejoin; HasLast tells whether it
        /// has been set yet.
        /// </summary>
        public float LastX, LastZ;
        public bool HasLast;
        public int Id;
        public string Name;
        public int Cls;
        public float Xp;
        public int Level = 1;
        public string Kit = "";
        public int Look;
        public int GearAge = 1;
        /// <summary>
        /// As used in Heroes: 0 guards the town, 1 follows, 2 waits where it was left.
        /// </summary>
        public int Mode;            // 1 = follows the owner
        public int Tavern;
        /// <summary>
        /// Player id of the hirer; 0 counts as owned by every player in Heroes.Mine.
        /// </summary>
        public long Owner;
        public int Wage;
        /// <summary>
        /// Count of wage rounds missed in a row; Heroes.PayWages dismisses the hero at 3.
        /// </summary>
        public int Unpaid;
        public bool Down;
        /// <summary>
        /// Time, in Heroes.Now seconds, from which a downed hero may return.
        /// </summary>
        public double Back;
    }
}
