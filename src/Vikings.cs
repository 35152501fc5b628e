/*
 * Builds and registers a networked human NPC prefab by cloning the Player prefab, stripping its
 * player-only components, and adding a Humanoid and a MonsterAI whose settings are copied from the
 * Dverger prefab. Register calls Build once and keeps the result in a static field, under an
 * inactive holder that survives scene loads. Outfit and ApplyLook seed System.Random with the
 * "anno_look" value stored in the ZDO, so the same seed always yields the same body, skin, hair
 * and beard. Outfit then fills the default item list from the stored tier and the job, and
 * EquipTool later puts that job's tool in the right hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using static System.Text.RegularExpressions.Regex;

namespace ValheimAnno
{
    public static class Vikings
    {
        public const string PrefabName = "AnnoViking";
        static GameObject holder, prefab;
        /// <summary>
        /// True only when the setting is on and Build has succeeded, so a failed build switches the
        /// feature off.
        /// </summary>
        public static bool Enabled => Plugin.HumanSettlers.Value && prefab != null;

        public static void Register(ZNetScene zs)
        {
            try
            {
                // The name-hash lookup is a private dictionary, so it is read through Traverse;
                // both it and m_prefabs must hold the prefab for spawning by name to work.
                var named = Traverse.Create(zs).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
                int hash = PrefabName.GetStableHashCode();
                // A hash that is already present means this scene already has the prefab, so
                // adding it again is skipped.
                if (named == null || named.ContainsKey(hash)) return;
                // The built prefab is reused across scenes; if Build fails, prefab stays null and
                // the next Register call tries again.
                if (prefab == null) prefab = Build(zs);
                if (prefab == null) return;
                zs.m_prefabs.Add(prefab);
                named[hash] = prefab;
                Plugin.Log("[Vikings] Prefab registered");
            }
            catch (Exception ex) { Plugin.Warn("Vikings: " + ex); }
        }

        static GameObject Build(ZNetScene zs)
        {
            var player = zs.m_prefabs.FirstOrDefault(p => p != null && p.name == "Player");
            var dverger = zs.m_prefabs.FirstOrDefault(p => p != null && p.name == "Dverger");
            if (player == null || dverger == null) { Plugin.Warn("Vikings: Player or Dverger prefab missing"); return null; }

            // The holder is inactive, so the cloned Player never runs Awake as a live object, and
            // DontDestroyOnLoad keeps the template across scene loads.
            holder = new GameObject("AnnoPrefabs");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var go = UnityEngine.Object.Instantiate(player, holder.transform, false);
            go.name = PrefabName;
            Plugin.Log("[Vikings] Player parts: " + string.Join(", ", go.GetComponents<Component>().Select(c => c.GetType().Name).ToArray()));

            var pHum = go.GetComponent<Player>();
            var dHum = dverger.GetComponent<Humanoid>();
            var daiSrc = dverger.GetComponent<MonsterAI>();
            // Every early exit destroys the holder and clears it, so a later retry starts from
            // nothing.
            if (pHum == null || dHum == null || daiSrc == null) { Plugin.Warn("Vikings: components missing"); UnityEngine.Object.Destroy(holder); holder = null; return null; }
            // Snapshots every field that Character and Humanoid declare on the Player component
            // before it is destroyed, so the new Humanoid inherits the same model, effects and
            // settings; a field that cannot be read is skipped.
            var savedH = new List<KeyValuePair<FieldInfo, object>>();
            foreach (var t in new[] { typeof(Character), typeof(Humanoid) })
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                { try { savedH.Add(new KeyValuePair<FieldInfo, object>(f, f.GetValue(pHum))); } catch (Exception e) { Plugin.Quiet(e, "Vikings.cs:65"); } }
            var remove = new HashSet<string> { "PlayerController", "Talker", "Skills", "Player", "PlayerCustomizaton", "PlayerProfile" };
            // Runs up to four sweeps, so a component that another one still depends on can go in a
            // later sweep, after its dependant is gone.
            for (int pass = 0; pass < 4; pass++)
                foreach (var c in go.GetComponents<Component>().ToArray())
                    if (c != null && remove.Contains(c.GetType().Name)) UnityEngine.Object.DestroyImmediate(c);
            if (go.GetComponent<Player>() != null)
            {
                Plugin.Warn("Vikings: could not remove Player component");
                UnityEngine.Object.Destroy(holder); holder = null;
                return null;
            }
            var hum = go.AddComponent<Humanoid>();
            if (hum == null)
            {
                Plugin.Warn("Vikings: could not add Humanoid");
                UnityEngine.Object.Destroy(holder); holder = null;
                return null;
            }
            // Restores the snapshot onto the fresh Humanoid, field by field; any field that fails
            // is skipped, not fatal.
            foreach (var kv in savedH) { try { kv.Key.SetValue(hum, kv.Value); } catch (Exception e) { Plugin.Quiet(e, "Vikings.cs:76"); } }
            hum.m_name = "Viking";
            hum.m_faction = dHum.m_faction;
            // Health has a floor of 100; a source value of 60 becomes 100, and 250 stays 250.
            hum.m_health = Mathf.Max(100f, dHum.m_health);
            hum.m_speed = dHum.m_speed; hum.m_walkSpeed = dHum.m_walkSpeed; hum.m_runSpeed = dHum.m_runSpeed; hum.m_turnSpeed = dHum.m_turnSpeed;
            // Empty arrays stop any random or default gear on spawn; Outfit supplies
            // m_defaultItems later.
            hum.m_defaultItems = new GameObject[0];
            hum.m_randomWeapon = new GameObject[0]; hum.m_randomArmor = new GameObject[0];
            hum.m_randomShield = new GameObject[0]; hum.m_randomSets = new Humanoid.ItemSet[0];

            var monster = go.AddComponent<MonsterAI>();
            // DeclaredOnly leaves out inherited fields, so each declaring type is copied in its
            // own call.
            CopyDeclared(daiSrc, monster, typeof(BaseAI));
            CopyDeclared(daiSrc, monster, typeof(MonsterAI));

            var nv = go.GetComponent<ZNetView>();
            var dnv = dverger.GetComponent<ZNetView>();
            // Network settings come from the Dverger so the NPC persists and syncs like a
            // creature, not like a player.
            if (nv != null && dnv != null) { nv.m_persistent = dnv.m_persistent; nv.m_distant = dnv.m_distant; nv.m_type = dnv.m_type; }
            var vE = go.GetComponent<VisEquipment>();
            // Model choice is turned off as random here, so the SetModel calls in Outfit and
            // ApplyLook set the body.
            if (vE != null) { vE.m_isPlayer = true; vE.m_randomModelIndex = false; }

            Plugin.Log("[Vikings] Built: " + string.Join(", ", go.GetComponents<Component>().Select(c => c.GetType().Name).ToArray()));
            return go;
        }

        /// <summary>
        /// Copies each instance field that t declares itself from one object to the other; a field
        /// that fails is skipped and the rest still copy.
        /// </summary>
        static void CopyDeclared(object from, object to, Type t)
        {
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                { try { f.SetValue(to, f.GetValue(from)); } catch (Exception e) { Plugin.Quiet(e, "Vikings.cs:114"); } }
        }

        /// <summary>
        /// Handles to Humanoid's private hair, beard and right-hand item fields, resolved once.
        /// </summary>
        static readonly FieldInfo fHair = AccessTools.Field(typeof(Humanoid), "m_hairItem");
        static readonly FieldInfo fBeard = AccessTools.Field(typeof(Humanoid), "m_beardItem");
        static readonly FieldInfo fRight = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        /// <summary>
        /// Filled lazily by LoadStyles; null means not loaded yet.
        /// </summary>
        static List<string> hairs, beards;
        /// <summary>
        /// Six base hair colours; each pick is scaled by a random factor from 0.85 to 1.1.
        /// </summary>
        static readonly Vector3[] HairColors = { new Vector3(.95f, .80f, .52f), new Vector3(.72f, .54f, .33f), new Vector3(.45f, .30f, .17f),
            new Vector3(.16f, .12f, .10f), new Vector3(.78f, .36f, .16f), new Vector3(.62f, .60f, .57f) };

        static void LoadStyles()
        {
            // Loads at most once; while ObjectDB is not ready both lists stay null, and a later
            // call tries again.
            if (hairs != null || ObjectDB.instance == null) return;
            var all = ObjectDB.instance.m_items.Where(i => i != null).Select(i => i.name).ToList();
            // The anchored patterns accept only names such as "Hair12" or "Beard3", with nothing
            // before or after the digits.
            hairs = all.Where(n => IsMatch(n, @"^Hair\d+$")).ToList();
            beards = all.Where(n => IsMatch(n, @"^Beard\d+$")).ToList();
            Plugin.Log("[Vikings] " + hairs.Count + " hair styles, " + beards.Count + " beards");
        }

        // Tools per job
        public static string Tool(Job j)
        {
            switch (j)
            {
                case Job.Holz: return "AxeStone";
                case Job.Stein: return "PickaxeAntler";
                case Job.Jagd: return "SpearFlint";
                case Job.Farm: return "Hoe";
                case Job.Soldier: return "SpearFlint";
                // Prefers draugr_bow when ObjectDB has it; Outfit adds arrows only when the
                // fallback "Bow" is chosen.
                case Job.Archer: return ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab("draugr_bow") != null ? "draugr_bow" : "Bow";
            }
            // Any other job gets no tool, and callers treat null as nothing to add or equip.
            return null;
        }

        /// <summary>
        /// Tier 1 gives rags, tier 2 leather plus a deer-hide cape, and any other value bronze plus
        /// a troll-hide cape.
        /// </summary>
        static string[] Clothes(int tier)
        {
            switch (tier)
            {
                case 1: return new[] { "ArmorRagsChest", "ArmorRagsLegs" };
                case 2: return new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide" };
                default: return new[] { "ArmorBronzeChest", "ArmorBronzeLegs", "CapeTrollHide" };
            }
        }

        public static void Outfit(Humanoid hum, ZNetView nv, Job job)
        {
            if (hum == null || nv == null || !nv.IsValid() || ObjectDB.instance == null) return;
            if (Util.PrefabName(hum.gameObject) != PrefabName) return;
            LoadStyles();
            var zdo = nv.GetZDO();
            // Out-of-range tiers are clamped: a stored 0 gives 1, and a stored 5 gives 3.
            int tier = Mathf.Clamp(zdo.GetInt("anno_tier", 1), 1, 3);

            int look = zdo.GetInt("anno_look", 0);
            // Only the owner writes a new seed; any other client still seeing 0 uses seed 0 for
            // this call.
            if (look == 0 && nv.IsOwner()) { look = UnityEngine.Random.Range(1, int.MaxValue); zdo.Set("anno_look", look); }
            // Draws happen in the same order as in ApplyLook (sex, skin, hair colour, scale, hair,
            // beard), so the same seed gives the same look in both.
            var rnd = new System.Random(look);
            bool female = rnd.NextDouble() < 0.45;
            float paleness = Mathf.Lerp(0.55f, 1f, (float)rnd.NextDouble());
            var tint = HairColors[rnd.Next(HairColors.Length)] * Mathf.Lerp(0.85f, 1.1f, (float)rnd.NextDouble());
            var vE = hum.GetComponent<VisEquipment>();
            // Visual setters run only on the owner, while the hair and beard fields below are set
            // on every client.
            if (vE != null && nv.IsOwner())
            {
                vE.SetModel(female ? 1 : 0);
                vE.SetSkinColor(new Vector3(paleness, paleness * 0.94f, paleness * 0.88f));
                vE.SetHairColor(tint);
            }
            fHair.SetValue(hum, hairs != null && hairs.Count > 0 ? hairs[rnd.Next(hairs.Count)] : "");
            // Women get no beard; for men, NextDouble below 0.8 picks a beard, so about four in
            // five have one when any are loaded.
            fBeard.SetValue(hum, female || beards == null || beards.Count == 0 || rnd.NextDouble() >= 0.8 ? "" : beards[rnd.Next(beards.Count)]);
            var gear = new List<string>(Clothes(tier));
            var tool = Tool(job);
            if (tool != null) gear.Add(tool);
            if (job == Job.Soldier)
            {
                // Soldier kinds: 1 is mace, 2 is bow, 3 is iron kit, 4 is silver kit, and any
                // other value keeps the spear.
                int kind = zdo.GetInt("anno_kind");
                bool bronze = zdo.GetBool("anno_bronze");
                if (kind == 1) { gear.Remove(tool); gear.Add("MaceBronze"); }
                else if (kind == 2)
                {
                    gear.Remove(tool);
                    var bow = Tool(Job.Archer);
                    gear.Add(bow);
                    if (bow == "Bow") gear.Add("ArrowWood");
                }
                if (kind == 3 || kind == 4)
                {
                    // Only leather pieces are removed, so a tier 1 or tier 3 soldier of kind 3 or
                    // 4 keeps rags or bronze as well as the new armour.
                    gear.Remove(tool); gear.Remove("ArmorLeatherChest"); gear.Remove("ArmorLeatherLegs");
                    gear.AddRange(kind == 3 ? new[] { "SwordIron", "ShieldBanded", "ArmorIronChest", "ArmorIronLegs", "HelmetIron" }
                        : new[] { "SwordSilver", "ShieldSilver", "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf" });
                }
                else
                {
                    // Every non-bow soldier gets a shield; "anno_bronze" upgrades it, and also
                    // swaps leather armour for bronze.
                    if (kind != 2) gear.Add(bronze ? "ShieldBronzeBuckler" : "ShieldWood");
                    if (bronze && kind != 2) { gear.Remove("ArmorLeatherChest"); gear.Remove("ArmorLeatherLegs"); gear.Add("ArmorBronzeChest"); gear.Add("ArmorBronzeLegs"); }
                    gear.Add("HelmetLeather");
                }
                // Soldiers never keep the deer-hide cape; kind 4 wears CapeWolf instead.
                gear.Remove("CapeDeerHide");
            }
            if (job == Job.Archer) { gear.Add("HelmetLeather"); if (tool == "Bow") gear.Add("ArrowWood"); }
            // Names that ObjectDB does not know are dropped without notice.
            hum.m_defaultItems = gear.Select(n => ObjectDB.instance.GetItemPrefab(n)).Where(p => p != null).ToArray();
        }

        public static void ApplyLook(Humanoid hum, ZNetView nv)
        {
            // Owner only, since it writes the seed and the VisEquipment state that other clients
            // read.
            if (hum == null || nv == null || !nv.IsValid() || !nv.IsOwner() || Util.PrefabName(hum.gameObject) != PrefabName) return;
            LoadStyles();
            var zdo = nv.GetZDO();
            int look = zdo.GetInt("anno_look", 0);
            if (look == 0) { look = UnityEngine.Random.Range(1, int.MaxValue); zdo.Set("anno_look", look); }
            var rnd = new System.Random(look);
            bool female = rnd.NextDouble() < 0.45;
            float paleness = Mathf.Lerp(0.55f, 1f, (float)rnd.NextDouble());
            var tint = HairColors[rnd.Next(HairColors.Length)] * Mathf.Lerp(0.85f, 1.1f, (float)rnd.NextDouble());
            string hair = hairs != null && hairs.Count > 0 ? hairs[rnd.Next(hairs.Count)] : "";
            string beard = female || beards == null || beards.Count == 0 || rnd.NextDouble() >= 0.8 ? "" : beards[rnd.Next(beards.Count)];
            fHair.SetValue(hum, hair);
            fBeard.SetValue(hum, beard);
            var vE = hum.GetComponent<VisEquipment>();
            if (vE == null) return;
            vE.SetModel(female ? 1 : 0);
            vE.SetSkinColor(new Vector3(paleness, paleness * 0.94f, paleness * 0.88f));
            vE.SetHairColor(tint);
            // An empty hair or beard name is sent as 0, meaning no item.
            vE.SetHairItem(hair.Length > 0 ? hair.GetStableHashCode() : 0);
            vE.SetBeardItem(beard.Length > 0 ? beard.GetStableHashCode() : 0);
        }

        public static void EquipTool(Humanoid hum, Job job)
        {
            var tool = Tool(job);
            // Does nothing when the job has no tool or the right hand already holds something, so
            // repeated calls keep the current weapon.
            if (hum == null || tool == null || fRight.GetValue(hum) != null) return;
            // Matches an inventory item by the name of its drop prefab against the tool name.
            var item = hum.GetInventory()?.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == tool);
            if (item != null) { try { hum.EquipItem(item); } catch (Exception e) { Plugin.Quiet(e, "Vikings.cs:224"); } }
        }
    }
}
