/*
 * Installs Harmony prefixes and postfixes on Valheim game methods and holds the patch bodies they
 * point to. Apply runs first and stores the Harmony instance that Do patches through. It always
 * installs the editor, camera and terrain hooks. The colony, combat, AI and world-shape hooks are
 * added only when Plugin.CityMod is set. Most bodies read flags from the ZDO of a networked
 * object, such as settler, soldier, hero, site or colony markers. They then rewrite the game
 * method's result, skip it by returning false from a prefix, or hand off to other mod classes, and
 * most catch and log their own exceptions so one failing hook does not break the game method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Alle Harmony-Eingriffe.
    public static class Patches
    {
        /// <summary>
        /// The marker keys are hashed once, so the ZDO lookups in AnnoSupported and IsAnnoPiece use
        /// int keys instead of hashing strings on every call.
        /// </summary>
        readonly static int GroupHash = "anno_grp".GetStableHashCode();
        readonly static int BuildingHash = "anno_bld".GetStableHashCode();
        readonly static int LineHash = "cb_line".GetStableHashCode();
        readonly static int DecoHash = "cb_deco".GetStableHashCode();
        /// <summary>
        /// When false, SkipAnnoSupport and SkipAnnoCover let every piece run the game's own support
        /// and cover updates.
        /// </summary>
        public static bool PerfOpt = true;
        /// <summary>
        /// Caches, per Unity instance ID, whether a WearNTear counts as a city piece. IsAnnoPiece
        /// fills it, and the whole cache is emptied once it grows past 200000 entries.
        /// </summary>
        static readonly Dictionary<int, bool> annoPiece = new Dictionary<int, bool>();
        /// <summary>
        /// Gives direct write access to the private m_support field, which SkipAnnoSupport sets
        /// instead of letting the game compute it.
        /// </summary>
        readonly static AccessTools.FieldRef<WearNTear, float> fSupport =
            AccessTools.FieldRefAccess<WearNTear, float>("m_support");
        /// <summary>
        /// Assigned at the start of Apply, before any Post or Pre call, because Do patches through
        /// it.
        /// </summary>
        static Harmony h;
        /// <summary>
        /// Time.time before which SiteDamage suppresses a repeat of the shield message.
        /// </summary>
        static float shieldMsgT;

        public static void Apply(Harmony harmony)
        {
            h = harmony;
            // TerrainHoles gets its own try block, so a failure there still lets every later hook
            // install.
            try { TerrainHoles.Apply(harmony); } catch (Exception e) { Plugin.Warn("TerrainHoles: " + e.Message); }
            Post(typeof(GameCamera), "LateUpdate", "CameraLateUpdate");
            // While city mode or dev tools are open, this prefix skips the camera's mouse capture,
            // and the two TakeInput postfixes below report no input.
            Pre(typeof(GameCamera), "UpdateMouseCapture", "SkipWhenAnno");
            Post(typeof(PlayerController), "TakeInput", "NoInputWhenAnno");
            Post(typeof(Player), "TakeInput", "NoInputWhenAnno");
            Post(typeof(PlayerController), "FixedUpdate", "PlayerControl");
            Post(typeof(Piece), "Awake", "PieceAwake");
            Post(typeof(WorldGenerator), "Initialize", "WorldInit");
            Pre(typeof(EnemyHud), "LateUpdate", "EnemyHudLate");
            // Character.RPC_Damage also gets HeroDamage, SiteDamage and ColonyUnitDamage prefixes
            // after the CityMod check. The hit is dropped when any prefix returns false.
            Pre(typeof(Character), "RPC_Damage", "NoDamageInAnno");
            Post(typeof(WearNTear), "HaveSupport", "AnnoSupported");
            TerrainLimit.Patch(h);
            TerrainHeal.Patch(h);
            BiomePaint.Patch(h);
            HammerAlign.Patch(h);
            Post(typeof(Minimap), "Update", "NoBigMapInAnno");
            Pre(typeof(Minimap), "UpdateExplore", "NoExploreInAnno");
            Pre(typeof(PlayerProfile), "SetLogoutPoint", "LogoutWhereViking");
            Post(typeof(EffectList), "Create", "EffectCreated");
            Post(typeof(TreeBase), "Awake", "TreeAwake");
            Post(typeof(MineRock5), "Awake", "Rock5Awake");
            Post(typeof(MineRock), "Start", "RockAwake");
            Post(typeof(Destructible), "Awake", "DestructibleAwake");
            Post(typeof(TreeLog), "Awake", "LogAwake");
            Post(typeof(Pickable), "Awake", "PickableAwake");
            // Without CityMod, Apply stops here and keeps only the editor and terrain hooks
            // installed above.
            if (!Plugin.CityMod) { Plugin.Log("World Edit ohne City Builder: nur der Editor, die Welt bleibt Valheim"); return; }
            Post(typeof(Character), "Awake", "CharacterAwake");
            Post(typeof(Plant), "Awake", "PlantAwake");
            Post(typeof(ZoneSystem), "RPC_GlobalKeys", "GlobalKeysIn");
            Post(typeof(ZNetScene), "Awake", "SceneAwake");
            // FinishBuilds runs before both Logout and Shutdown, so pending builds finish and the
            // world is saved on either exit path.
            Pre(typeof(Game), "Logout", "FinishBuilds");
            Pre(typeof(Game), "Shutdown", "FinishBuilds");
            Pre(typeof(WearNTear), "UpdateSupport", "SkipAnnoSupport");
            Pre(typeof(WearNTear), "UpdateCover", "SkipAnnoCover");
            Pre(typeof(BaseAI), "IdleMovement", "SoldierIdle");
            Pre(typeof(Character), "OnDeath", "UnitDeath");
            Post(typeof(Player), "TeleportTo", "HeroTeleport");
            Post(typeof(Character), "GetHoverText", "HeroHover");
            Pre(typeof(Character), "RPC_Damage", "HeroDamage");
            Pre(typeof(Character), "RPC_Damage", "SiteDamage");
            Pre(typeof(OfferingBowl), "Interact", "AltarInteract");
            Pre(typeof(WearNTear), "RPC_Damage", "SitePieceDamage");
            Pre(typeof(WearNTear), "RPC_Damage", "ColonyPieceDamage");
            Pre(typeof(Character), "RPC_Damage", "ColonyUnitDamage");
            Pre(typeof(Player), "CheckCanRemovePiece", "ColonyPieceRemove");
            Pre(typeof(Attack), "SpawnOnHitTerrain", "NoWorkDigging");
            // This response is handed to LocQuery.OnResponse as a prefix. It gets its own try
            // block so a failure is logged under its own label.
            try { h.Patch(AccessTools.Method(typeof(Game), "RPC_DiscoverLocationResponse"),
                new HarmonyMethod(typeof(LocQuery), "OnResponse")); }
            catch (Exception e) { Plugin.Warn("Ortsantwort-Patch: " + e.Message); }
            Post(typeof(Piece), "Awake", "SitePieceAwake");
            Pre(typeof(OfferingBowl), "UseItem", "AltarUse");
            Post(typeof(InventoryGrid), "UpdateInventory", "InventoryMarks");
            Post(typeof(ZoneSystem), "Start", "ZoneStart");
            Pre(typeof(FejdStartup), "OnNewWorldDone", "NewWorldDone");
            // The same AnyToolHit prefix goes onto Damage of all five resource types, so tool
            // damage is unified on each of them.
            foreach (Type dmg in new[] { typeof(MineRock), typeof(MineRock5), typeof(Destructible), typeof(TreeBase), typeof(TreeLog) })
                Pre(dmg, "Damage", "AnyToolHit");
            try
            {
                // IsEnemy is resolved by its two-Character signature. If it is not found, soldiers
                // and settlers keep the game's own hostility rules.
                MethodInfo isEnemy = AccessTools.Method(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) });
                if (isEnemy != null)
                    h.Patch(isEnemy, postfix: new HarmonyMethod(typeof(Patches), "SoldierEnemies"));
            }
            catch (Exception e) { Plugin.Warn("IsEnemy patch: " + e.Message); }

            try
            {
                // Destroy is resolved by its (HitData, bool) signature. If it is missing,
                // PieceBroken never runs and Damage.Destroying is never told about broken pieces.
                MethodInfo dest = AccessTools.Method(typeof(WearNTear), "Destroy", new Type[] { typeof(HitData), typeof(bool) });
                if (dest != null)
                    h.Patch(dest, prefix: new HarmonyMethod(typeof(Patches), "PieceBroken"));
                else
                    Plugin.Warn("WearNTear.Destroy nicht gefunden - kaputte Teile werden nicht gezaehlt");
            }
            catch (Exception e) { Plugin.Warn("Destroy patch: " + e.Message); }
            // WorldGenerator.GetBiomeHeight hat mehrere Ueberladungen, alle patchen.
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(WorldGenerator))
                .Where(m => m.Name == "GetBiomeHeight" && m.ReturnType == typeof(float)))
                try { h.Patch(m, postfix: new HarmonyMethod(typeof(Patches), "FlatHeight")); }
                catch (Exception e) { Plugin.Warn("Hoehen-Patch: " + e.Message); }
            // A missing UpdateAI ends Apply here, after every other hook is already installed.
            MethodInfo ai = AccessTools.Method(typeof(MonsterAI), "UpdateAI", new Type[] { typeof(float) });
            if (ai == null) { Plugin.Warn("MonsterAI.UpdateAI nicht gefunden - Siedler laufen nicht"); return; }
            // The prefix is chosen by UpdateAI's return type, because only a bool-returning target
            // has a __result that SettlerAIBool can write.
            string patch = ai.ReturnType == typeof(bool) ? "SettlerAIBool" : "SettlerAIVoid";
            h.Patch(ai, prefix: new HarmonyMethod(typeof(Patches), patch));
            Plugin.Log("Siedler-KI gepatcht (" + patch + ")");
        }

        // Partikel mit bereits entferntem Corpse/Trail-Material loggen Unity-Fehler in jedem Frame der Leiche.
        static void EffectCreated(GameObject[] __result)
        {
            if (__result == null) return;
            foreach (GameObject go in __result)
            {
                // Only objects whose name contains corpse_destruction, in any letter case, are
                // changed.
                if (go == null || go.name.IndexOf("corpse_destruction", StringComparison.OrdinalIgnoreCase) < 0) continue;
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var trails = ps.trails;
                    // Systems whose trails are already off are left alone.
                    if (!trails.enabled) continue;
                    trails.enabled = false;
                    var r = ps.GetComponent<ParticleSystemRenderer>();
                    // With trails off, a renderer in mode None has nothing left to draw, so it is
                    // disabled as well.
                    if (r && r.renderMode == ParticleSystemRenderMode.None) r.enabled = false;
                }
            }
        }

        // Simulationsbereich erst im laufenden Spiel sichern.
        static void ZoneStart(ZoneSystem __instance)
        {
            // A failure here is only logged, so ZoneSystem.Start still finishes.
            try { SimDist.Ensure(); } catch (Exception e) { Plugin.Warn("Simulationsbereich: " + e.Message); }
        }

        // Gelaendeart der neuen Welt merken: flach oder normal.
        static void NewWorldDone(FejdStartup __instance)
        {
            try
            {
                // The name is read by reflection: first the field m_newWorldName, then a text
                // property on whatever object it holds. A missing field or property leaves the
                // name empty.
                var f = AccessTools.Field(typeof(FejdStartup), "m_newWorldName");
                object nw = f != null ? f.GetValue(__instance) : null;
                var pt = nw != null ? nw.GetType().GetProperty("text") : null;
                string nm = pt != null ? (pt.GetValue(nw, null) as string ?? "").Trim() : "";
                // An empty or whitespace-only name records nothing.
                if (nm.Length == 0) return;
                // If FlatNewWorlds is off, the world is recorded as TerrainStyle.Valheim whatever
                // NewWorldTerrain holds. If it is on, NewWorldTerrain's value is recorded.
                TerrainStyle st = Plugin.FlatNewWorlds.Value
                    ? Plugin.NewWorldTerrain.Value : TerrainStyle.Valheim;
                Flat.Record(nm, st);
                Plugin.Log("Neue Welt '" + nm + "': Gelaende " + st);
            }
            catch (Exception e) { Plugin.Warn("Neue Welt flach: " + e.Message); }
        }

        static void Post(Type t, string method, string patch) { Do(t, method, patch, false); }
        static void Pre(Type t, string method, string patch) { Do(t, method, patch, true); }
        /// <summary>
        /// Resolves the target by name only. A missing method, or an exception while patching, is
        /// logged with the type and method name and not thrown, so Apply goes on to the next hook.
        /// </summary>
        static void Do(Type t, string method, string patch, bool prefix)
        {
            try
            {
                var m = AccessTools.Method(t, method);
                if (m == null) { Plugin.Warn("Nicht gefunden: " + t.Name + "." + method); return; }
                var hm = new HarmonyMethod(typeof(Patches), patch);
                if (prefix) h.Patch(m, prefix: hm);
                else h.Patch(m, postfix: hm);
            }
            catch (Exception e) { Plugin.Warn("Patch fehlgeschlagen " + t.Name + "." + method + ": " + e.Message); }
        }

        /// <summary>
        /// Runs after the game camera has updated each frame, so the city and cinematic overrides
        /// below get the final say on the transform.
        /// </summary>
        static void CameraLateUpdate(GameCamera __instance)
        {
            if (DevTools.Open) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            // The effect distance is the gap between the cinematic camera's last position and look
            // point while Cine is active, otherwise the city camera distance.
            float dist = Cine.Active ? Vector3.Distance(Cine.LastPos, Cine.LastLook) : AnnoMode.CamDist;
            // Strength is swapped for Cine.Dof only around the Tick call and restored right after
            // it, so the cinematic depth of field never persists. A negative Dof keeps the normal
            // strength.
            float savedStrength = Miniature.Strength;
            if (Cine.Active && Cine.Dof >= 0f) Miniature.Strength = Cine.Dof;
            // Im Vorlauf blenden Nebel/Tiefe gleitend, im Lauf am fertigen Rahmen.
            float miniBlend = AnnoMode.Active ? 1f : Cine.LookBlend();
            try { Miniature.Tick(__instance.GetComponent<Camera>(), miniBlend > 0.001f, dist, miniBlend); }
            catch (Exception e) { Plugin.Quiet(e, "Patches.cs:146"); }
            Miniature.Strength = savedStrength;
            AnnoLook.Fog(miniBlend > 0.001f, Cine.Active ? dist : AnnoMode.CamDist, miniBlend);
            if (AnnoMode.Active)
            {
                // The city camera is applied and the cursor is unlocked and shown on every frame
                // while city mode is active.
                AnnoMode.ApplyCamera(__instance.transform);
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            // The order is city camera, then cinematic camera, then Rigs and Rot, so each later
            // step works on the transform the earlier ones left.
            if (Cine.Active) Cine.Apply(__instance.transform);
            try { Rigs.Sync(__instance.transform); } catch (Exception e) { Plugin.Quiet(e, "Patches.cs:158"); }
            Rot.Apply(__instance.transform);
        }

        /// <summary>
        /// Returning false skips the game's mouse capture while city mode or dev tools are open.
        /// </summary>
        static bool SkipWhenAnno() { return !AnnoMode.Active && !DevTools.Open; }
        static void NoInputWhenAnno(ref bool __result) { if (AnnoMode.Active || DevTools.Open) __result = false; }
        /// <summary>
        /// Exceptions from PlayerWorker are logged, so PlayerController.FixedUpdate is not
        /// interrupted.
        /// </summary>
        static void PlayerControl() { try { PlayerWorker.ApplyControls(); } catch (Exception e) { Plugin.Warn("Spielersteuerung: " + e.Message); } }

        static void ReferencePosition(ref Vector3 __result)
        {
            if (AnnoMode.Active) __result = AnnoMode.Focus;
        }

        /// <summary>
        /// Adds the mod's behaviour components from ZDO flags when a character spawns. The hero
        /// flag is checked first, then the site flag, then the settler, soldier and scout flags.
        /// Foreign units only get ForeignUnit. Own settlers, soldiers and scouts get OwnKeeper,
        /// plus the first missing role component in the order Settler, Soldier, Scout. For example,
        /// a ZDO of our own with both anno_settler and anno_soldier gets OwnKeeper and Settler,
        /// then returns before Soldier.
        /// </summary>
        static void CharacterAwake(Character __instance)
        {
            ZNetView nv = __instance.GetComponent<ZNetView>();
            // Characters without a valid network view get nothing.
            if (nv == null || !nv.IsValid()) return;
            var zdo = nv.GetZDO();
            if (zdo.GetInt("anno_hero", 0) != 0)
            {
                // A hero from another colony only gets ForeignUnit. Our own hero gets OwnKeeper,
                // Soldier and Hero together.
                if (!Col.Mine(zdo))
                {
                    if (__instance.GetComponent<ForeignUnit>() == null) __instance.gameObject.AddComponent<ForeignUnit>();
                    return;
                }
                if (__instance.GetComponent<OwnKeeper>() == null) __instance.gameObject.AddComponent<OwnKeeper>();
                if (__instance.GetComponent<Soldier>() == null) __instance.gameObject.AddComponent<Soldier>();
                if (__instance.GetComponent<Hero>() == null) __instance.gameObject.AddComponent<Hero>();
                return;
            }
            // A site unit gets SiteUnit and returns. If it already has one, it falls through to
            // the flag checks below.
            if (zdo.GetInt("anno_site", 0) != 0 && __instance.GetComponent<SiteUnit>() == null)
            {
                __instance.gameObject.AddComponent<SiteUnit>();
                return;
            }
            if (zdo.GetBool("anno_settler", false) || zdo.GetBool("anno_soldier", false) || zdo.GetBool("anno_scout", false))
            {
                if (!Col.Mine(zdo))
                {
                    if (__instance.GetComponent<ForeignUnit>() == null) __instance.gameObject.AddComponent<ForeignUnit>();
                    return;
                }
            }
            if (zdo.GetBool("anno_settler", false) || zdo.GetBool("anno_soldier", false) || zdo.GetBool("anno_scout", false))
            {
                if (__instance.GetComponent<OwnKeeper>() == null) __instance.gameObject.AddComponent<OwnKeeper>();
            }
            if (nv.GetZDO().GetBool("anno_settler", false) && __instance.GetComponent<Settler>() == null)
            {
                __instance.gameObject.AddComponent<Settler>();
                return;
            }
            if (nv.GetZDO().GetBool("anno_soldier", false) && __instance.GetComponent<Soldier>() == null)
            {
                __instance.gameObject.AddComponent<Soldier>();
                return;
            }
            if (nv.GetZDO().GetBool("anno_scout", false) && __instance.GetComponent<Scout>() == null)
            {
                __instance.gameObject.AddComponent<Scout>();
            }
        }

        static bool NoExploreInAnno() { return !AnnoMode.Active; }

        /// <summary>
        /// The logout point argument is replaced with the position from VikingHome when that call
        /// succeeds, otherwise it is kept.
        /// </summary>
        static void LogoutWhereViking(ref Vector3 __0)
        {
            Vector3 hall;
            if (AnnoMode.VikingHome(out hall)) __0 = hall;
        }

        static void InventoryMarks(InventoryGrid __instance, Inventory __0)
        {
            try { ItemRules.MarkGrid(__instance, __0); }
            catch (Exception e) { Plugin.Warn("Inventar-Zeichen: " + e.Message); }
        }

        // Arbeitsschlaege von Siedlern und vom gesteuerten Spieler graben kein Terrain um.
        static bool NoWorkDigging(Character character)
        {
            // Returning false skips SpawnOnHitTerrain. A missing character lets it run.
            if (!character) return true;
            if (character == Player.m_localPlayer) return !PlayerWorker.Controlling;
            return character.GetComponent<Settler>() == null;
        }

        // Im Stadtmodus nimmt der Spieler keinen Schaden; kurz nach F7 wird Fallschaden verworfen.
        static bool NoDamageInAnno(Character __instance, HitData hit)
        {
            // Only the local player is affected; every other character takes damage as usual.
            if (!__instance || __instance != Player.m_localPlayer) return true;
            if (AnnoMode.Active) return false;
            // For example, a fall hit while Time.time is still below the NoFallUntil value set by
            // F7 is dropped, and its total damage is logged rounded to a whole number.
            if (hit != null && hit.m_hitType == HitData.HitType.Fall && Time.time < AnnoMode.NoFallUntil)
            {
                Plugin.Log("[Stadtansicht] Fallschaden nach F7 verhindert: " + hit.GetTotalDamage().ToString("F0"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Postfix on BaseAI.IsEnemy with two stages. First, a true result is cleared when either
        /// side is a settler (own or foreign), unless the other side is a raiding site unit that is
        /// not a villager. Then, if a soldier is involved, a false result becomes true for its
        /// order target or a Diplo foe. A true result becomes false for AnimalsVeg and
        /// TrainingDummy characters that are not the order target.
        /// </summary>
        static void SoldierEnemies(Character a, Character b, ref bool __result)
        {
            if (!a || !b) return;
            if (__result)
            {
                // The count check skips the Contains lookups entirely when no settlers exist.
                if (Settler.Bodies.Count > 0 || ForeignUnit.Settlers.Count > 0)
                {
                    bool aS = Settler.Bodies.Contains(a) || ForeignUnit.Settlers.Contains(a);
                    bool bS = Settler.Bodies.Contains(b) || ForeignUnit.Settlers.Contains(b);
                    if (aS || bS)
                    {
                        var siteUnit = SiteUnit.Of(aS ? b : a);
                        if (siteUnit == null || siteUnit.Villager || siteUnit.Raid == 0)
                        {
                            Features.Use("fix.settler_wildlife");
                            __result = false;
                            return;
                        }
                    }
                }
            }
            if (Soldier.Bodies.Count == 0) return;
            bool aSol = Soldier.Bodies.Contains(a);
            bool bSol = Soldier.Bodies.Contains(b);
            if (!aSol && !bSol) return;

            // If both characters are soldiers, a is treated as the soldier and b as the other
            // side.
            Character other = aSol ? b : a;
            var mine = (aSol ? a : b).GetComponent<Soldier>();
            bool isOrderTarget = mine != null && mine.OrderTarget == other;

            if (!__result)
            {
                if (isOrderTarget || Diplo.Foe(other)) __result = true;
                return;
            }
            switch (other.GetFaction())
            {
                case Character.Faction.AnimalsVeg:
                case Character.Faction.TrainingDummy:
                    if (!isOrderTarget) __result = false;
                    return;
            }
        }

        /// <summary>
        /// The bool from Soldier.Idle decides whether the game's IdleMovement runs.
        /// </summary>
        static bool SoldierIdle(BaseAI __instance, float __0) { return Soldier.Idle(__instance, __0); }

        static void AnnoSupported(ZNetView ___m_nview, ref bool __result)
        {
            // This only ever turns false into true; pieces the game already finds supported are
            // untouched.
            if (__result || ___m_nview == null || !___m_nview.IsValid()) return;
            var z = ___m_nview.GetZDO();
            // Unlike IsAnnoPiece, this test also accepts pieces carrying only a deco marker.
            if (z.GetInt(GroupHash, 0) != 0 || z.GetInt(BuildingHash, 0) != 0
                || z.GetString(LineHash, "").Length > 0 || z.GetString(DecoHash, "").Length > 0)
                __result = true;
        }

        // Nur markierte Stadtteile; andere Teile behalten Vanilla-Physik.
        static bool IsAnnoPiece(WearNTear w, ZNetView nv)
        {
            // The Unity instance ID is the cache key, and both true and false answers are cached.
            int key = w.GetInstanceID();
            if (annoPiece.TryGetValue(key, out bool cached)) return cached;
            // An invalid view returns false without caching, so the piece is checked again on the
            // next call.
            if (nv == null || !nv.IsValid()) return false;
            var z = nv.GetZDO();
            bool anno = z.GetInt(GroupHash, 0) != 0 || z.GetInt(BuildingHash, 0) != 0
                || z.GetString(LineHash, "").Length > 0;
            // For example, once the cache holds 200001 entries, the next new lookup empties it
            // completely before storing its own result; later lookups then refill it.
            if (annoPiece.Count > 200000) annoPiece.Clear();
            annoPiece[key] = anno;
            return anno;
        }

        static bool SkipAnnoSupport(WearNTear __instance, ZNetView ___m_nview)
        {
            // Non-city pieces, or any piece while PerfOpt is off, run the game's support
            // calculation.
            if (!PerfOpt || !IsAnnoPiece(__instance, ___m_nview)) return true;
            // City pieces get a fixed support value and skip the calculation, so their stability
            // never changes.
            fSupport(__instance) = 1500f;
            return false;
        }

        /// <summary>
        /// Same test as SkipAnnoSupport; city pieces skip the cover update entirely.
        /// </summary>
        static bool SkipAnnoCover(WearNTear __instance, ZNetView ___m_nview)
            => !PerfOpt || !IsAnnoPiece(__instance, ___m_nview);

        /// <summary>
        /// Only hits from players are changed. For example, an axe hit with chop 40 and pickaxe 0
        /// leaves with both at 40, so the same tool works on trees and rocks alike.
        /// </summary>
        static void AnyToolHit(HitData hit)
        {
            if (hit == null) return;
            Character attacker = null;
            // An exception from GetAttacker is treated as having no attacker, and the hit is left
            // as it is.
            try { attacker = hit.GetAttacker(); } catch (Exception e) { Plugin.Quiet(e, "Patches.cs:282"); }
            if (attacker == null || !attacker.IsPlayer()) return;
            float chop = Mathf.Max(hit.m_damage.m_chop, hit.m_damage.m_pickaxe);
            // Hits that carry neither chop nor pickaxe damage are unchanged.
            if (chop <= 0f) return;
            hit.m_damage.m_chop = chop;
            hit.m_damage.m_pickaxe = chop;
        }

        // Offene Bau-Coroutinen vor dem Trennen abschliessen und die Welt sichern.
        static void FinishBuilds()
        {
            // Separate try blocks let the save run even when finishing the builds fails.
            try { HouseGen.FinishAll(); } catch (Exception e) { Plugin.Warn("FinishAll: " + e.Message); }
            try { AnnoWorld.SaveLast(); } catch (Exception e) { Plugin.Quiet(e, "Patches.cs:290"); }
        }

        static void UnitDeath(Character __instance)
        {
            // Sites is told first, then Heroes.OnKill, and Heroes.Fallen only when the dead
            // character carries a Hero component.
            try
            {
                Sites.OnUnitDeath(__instance);
                Heroes.OnKill(__instance);
                if (__instance != null && __instance.GetComponent<Hero>() != null) Heroes.Fallen(__instance);
            }
            catch (Exception e) { Plugin.Warn("UnitDeath: " + e.Message); }
        }

        static void HeroTeleport(Player __instance, Vector3 pos, bool __result)
        {
            // Only teleports that TeleportTo reports as successful reach Heroes.
            if (!__result) return;
            try { Heroes.OnTeleport(__instance, pos); }
            catch (Exception e) { Plugin.Warn("HeroTeleport: " + e.Message); }
        }

        static void HeroHover(Character __instance, ref string __result)
        {
            Hero h = __instance != null ? __instance.GetComponent<Hero>() : null;
            // A hero's own text replaces the game's hover text; other characters keep theirs.
            if (h != null) __result = h.HoverText();
        }

        static void HeroDamage(HitData hit)
        {
            try { Heroes.ScaleDamage(hit); }
            catch (Exception e) { Plugin.Quiet(e, "HeroDamage"); }
        }

        /// <summary>
        /// Rules apply in order. A peaceful site unit ignores hits that have no attacker. A
        /// shielded unit ignores every hit and shows a message. Otherwise the damage multipliers
        /// stack. For example, an undead target hit with DamageMult 1.2 and the silver perk takes
        /// 1.2 × 1.3 = 1.56 times the damage.
        /// </summary>
        static void SiteDamage(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null) return;
            try
            {
                var su = SiteUnit.Of(__instance);
                if (su != null && su.Raid == 0 && hit.GetAttacker() == null)
                {
                    hit.ApplyModifier(0f);
                    return;
                }
                if (Sites.Shielded(__instance))
                {
                    hit.ApplyModifier(0f);
                    // The shield message repeats at most every 6 seconds. It is always shown as a
                    // toast, and also as a centre message when the local player is the attacker.
                    if (Time.time > shieldMsgT)
                    {
                        shieldMsgT = Time.time + 6f;
                        int left = Sites.GuardsLeft(__instance);
                        string msg = Military.NameOf(__instance) + " is protected while his guards live ("
                            + left + " left). Kill them first or send your army.";
                        AnnoMode.Toast(msg);
                        var lp = Player.m_localPlayer;
                        if (lp != null && hit.GetAttacker() == lp) lp.Message(MessageHud.MessageType.Center, msg);
                    }
                    return;
                }
                float dm = Military.DamageMult(hit);
                // Multipliers of 1 or less are ignored, so DamageMult can only raise damage here.
                if (dm > 1f) hit.ApplyModifier(dm);
                var fac = __instance.GetFaction();
                if (fac == Character.Faction.Undead || fac == Character.Faction.MountainMonsters)
                {
                    if (Military.HasPerk(hit, Military.PerkSilver)) hit.ApplyModifier(1.3f);
                }
                // Our own soldiers take half poison with poisonmead, and three quarters of all
                // damage with staffofshielding. With both, poison ends at 0.5 × 0.75 = 0.375 of
                // its value.
                if (Soldier.Bodies.Contains(__instance))
                {
                    if (Tech.Has("poisonmead")) hit.m_damage.m_poison *= 0.5f;
                    if (Tech.Has("staffofshielding")) hit.ApplyModifier(0.75f);
                }
            }
            catch (Exception e) { Plugin.Quiet(e, "Patches.cs:323"); }
        }

        // Lagerteile nehmen nur Schaden von Spielern; Perk 1 verstaerkt den Treffer.
        static bool SitePieceDamage(WearNTear __instance, HitData __1)
        {
            try
            {
                // Pieces that are not site pieces take damage as usual.
                if (!BossCamp.IsSitePiece(__instance.GetComponent<ZNetView>()))
                    return true;
                // The siege perk raises the hit 1.5 times and lets it through whatever the
                // attacker is.
                if (Military.HasPerk(__1, Military.PerkSiege))
                {
                    __1.ApplyModifier(1.5f);
                    return true;
                }
                var attacker = __1 != null ? __1.GetAttacker() : null;
                // Otherwise only a player attacker gets through; hits with no attacker are
                // skipped. Any exception lets the damage through.
                return attacker != null && attacker.IsPlayer();
            }
            catch (Exception e) { Plugin.Quiet(e, "Patches.cs:336"); return true; }
        }

        // Kolonie des Angreifers, -2 wenn keine zuzuordnen ist.
        static long AttackerColony(HitData hit)
        {
            // -2 means no colony can be assigned. A hit without an attacker ID returns it at once.
            if (hit == null || hit.m_attacker.IsNone()) return -2;
            Character attacker = hit.GetAttacker();
            ZDO src = null;
            if (attacker != null)
            {
                // Players map straight to their colony through Col.OfPlayer.
                if (attacker is Player p) return Col.OfPlayer(p);
                var nv = attacker.GetComponent<ZNetView>();
                src = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            }
            else if (ZDOMan.instance != null) src = ZDOMan.instance.GetZDO(hit.m_attacker);
            if (src == null) return -2;
            // A ZDO with a player ID maps to Col.Me if it is the local player's ID, otherwise to
            // that player's colony through Peers.
            long owner = src.GetLong(HPlayerId, 0L);
            if (owner != 0L) return owner == Col.PlayerId() ? Col.Me : Peers.ColonyOfPlayer(owner);
            // Without a player ID, only units flagged settler, soldier, scout or hero map to a
            // colony; anything else returns -2.
            if (src.GetBool("anno_settler", false) || src.GetBool("anno_soldier", false)
                || src.GetBool("anno_scout", false) || src.GetInt("anno_hero", 0) != 0)
                return Col.Of(src);
            return -2;
        }

        static bool ColonyPieceDamage(WearNTear __instance, HitData __1)
        {
            try
            {
                var nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !Col.IsColonyObject(nv.GetZDO())) return true;
                var attacker = __1 != null ? __1.GetAttacker() : null;
                // Settlers never damage colony pieces, whatever their colony.
                if (attacker != null && attacker.GetComponent<Settler>() != null) return false;
                long attackerColony = AttackerColony(__1);
                // Attackers without a colony, such as wild monsters, damage colony pieces as
                // usual.
                if (attackerColony == -2) return true;
                return Diplo.MayHurt(attackerColony, Col.Of(nv.GetZDO()));
            }
            catch (Exception e) { Plugin.Quiet(e, "Patches.cs:372"); return true; }
        }

        static bool ColonyUnitDamage(Character __instance, HitData __1)
        {
            try
            {
                // Players are never protected by this rule; only colony units are.
                if (__instance == null || __instance.IsPlayer()) return true;
                var nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !Col.IsColonyObject(nv.GetZDO())) return true;
                long attackerColony = AttackerColony(__1);
                if (attackerColony == -2) return true;
                return Diplo.MayHurt(attackerColony, Col.Of(nv.GetZDO()));
            }
            catch (Exception e) { Plugin.Quiet(e, "Patches.cs:386"); return true; }
        }

        // Fremde Kolonieteile lassen sich nicht abreissen.
        static bool ColonyPieceRemove(Piece piece, ref bool __result)
        {
            try
            {
                var nv = piece != null ? piece.GetComponent<ZNetView>() : null;
                // Only foreign colony pieces are blocked. In that case CheckCanRemovePiece reports
                // false without running, and the local player is told which colony owns the piece.
                if (nv == null || !nv.IsValid() || !Col.Foreign(nv.GetZDO())) return true;
                __result = false;
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        "This belongs to " + Peers.NameOf(Col.Of(nv.GetZDO())));
                return false;
            }
            catch (Exception e) { Plugin.Quiet(e, "Patches.cs:400"); return true; }
        }

        static void SitePieceAwake(Piece __instance)
        {
            try
            {
                if (BossCamp.IsSitePiece(__instance.GetComponent<ZNetView>()))
                    BossCamp.Prepare(__instance.gameObject);
            }
            catch (Exception e) { Plugin.Quiet(e, "Patches.cs:405"); }
        }

        static bool AltarInteract(OfferingBowl __instance, Humanoid user, ref bool __result)
        {
            // A blocked altar reports the interaction as failed and skips it.
            if (!Sites.AltarBlocked(__instance, user)) return true;
            __result = false;
            return false;
        }

        static bool AltarUse(OfferingBowl __instance, Humanoid user, ref bool __result)
        {
            // A blocked offering skips UseItem but reports true, marking the item use as handled.
            if (!Sites.AltarBlocked(__instance, user)) return true;
            __result = true;
            return false;
        }

        static void NoBigMapInAnno(Minimap __instance)
        {
            // While city mode is active, a large map is switched back to the small one on every
            // Minimap update.
            if (AnnoMode.Active && __instance.m_mode == Minimap.MapMode.Large)
            {
                try { __instance.SetMapMode(Minimap.MapMode.Small); }
                catch (Exception e) { Plugin.Quiet(e, "Patches.cs:425"); }
            }
        }

        static void PlantAwake(Plant __instance) { try { Fields.Tune(__instance); } catch (Exception e) { Plugin.Quiet(e, "Patches.cs:428"); } }

        static void WorldInit(object[] __args)
        {
            // The world comes from Initialize's first argument. Flat only sees a real World, while
            // AnnoWorld.OnWorld is called even with null.
            World w = __args != null && __args.Length > 0 ? __args[0] as World : null;
            if (w != null) Flat.OnWorld(w.m_name, w);
            try { AnnoWorld.OnWorld(w); } catch (Exception e) { Plugin.Warn("AnnoWorld: " + e.Message); }
            try { AnnoLook.Tick(); } catch (Exception e) { Plugin.Quiet(e, "Patches.cs:435"); }
        }

        static void GlobalKeysIn()
        {
            try { Flat.CheckKey(); } catch (Exception e) { Plugin.Quiet(e, "GlobalKeysIn"); }
        }

        static void FlatHeight(ref float __result, float __1, float __2)
        {
            // Flat.Apply gets the height the game computed plus GetBiomeHeight's second and third
            // arguments, and its return value replaces the height.
            __result = Flat.Apply(__result, __1, __2);
        }

        static void SceneAwake(ZNetScene __instance)
        {
            Vikings.Register(__instance);
        }

        static bool EnemyHudLate(EnemyHud __instance)
        {
            var root = __instance.m_hudRoot;
            // Without a HUD root the game's LateUpdate runs untouched.
            if (root == null) return true;
            if (AnnoMode.Active)
            {
                // In city mode the enemy HUD is hidden and its LateUpdate is skipped; outside it,
                // the HUD is shown again if it was hidden.
                if (root.activeSelf) root.SetActive(false);
                return false;
            }
            if (!root.activeSelf) root.SetActive(true);
            return true;
        }

        /// <summary>
        /// Trees pass 0 to AnnoScaler, both rock types pass 1 and destructibles pass 2. Every
        /// resource type, logs and pickables included, then gets its clearing order restored.
        /// </summary>
        static void TreeAwake(TreeBase __instance) { AnnoScaler.Attach(__instance, 0); ClearOrders.Restore(__instance); }
        static void Rock5Awake(MineRock5 __instance) { AnnoScaler.Attach(__instance, 1); ClearOrders.Restore(__instance); }
        static void RockAwake(MineRock __instance) { AnnoScaler.Attach(__instance, 1); ClearOrders.Restore(__instance); }
        static void DestructibleAwake(Destructible __instance) { AnnoScaler.Attach(__instance, 2); ClearOrders.Restore(__instance); }
        static void LogAwake(TreeLog __instance) { try { ClearOrders.Restore(__instance); } catch (Exception e) { Plugin.Quiet(e, "Patches.LogAwake"); } }
        static void PickableAwake(Pickable __instance) { try { ClearOrders.Restore(__instance); } catch (Exception e) { Plugin.Quiet(e, "Patches.PickableAwake"); } }

        static void PieceBroken(WearNTear __instance, HitData __0)
        {
            // As a prefix, this reports the hit before the game's Destroy runs.
            try { Damage.Destroying(__instance, __0); }
            catch (Exception e) { Plugin.Quiet(e, "PieceBroken"); }
        }

        static void PieceAwake(Piece __instance)
        {
            AnnoBuilding.TryAttach(__instance.gameObject);
            RoadTile.Attach(__instance.gameObject);
            try
            {
                var nv = __instance.GetComponent<ZNetView>();
                // Pieces flagged as city group or road have their terrain paint removed.
                if (nv != null && nv.IsValid() && (nv.GetZDO().GetInt("anno_grp", 0) != 0 || nv.GetZDO().GetBool("anno_road", false)))
                    TerrainTools.StripPaint(__instance.gameObject);
                RenderTweaks.ApplyIfNeeded(__instance.gameObject);
            }
            catch (Exception e) { Plugin.Quiet(e, "Patches.cs:468"); }
        }

        /// <summary>
        /// When the mod drives the unit, UpdateAI is skipped and reports true; __args[0] is the
        /// frame time.
        /// </summary>
        static bool SettlerAIBool(MonsterAI __instance, object[] __args, ref bool __result)
        {
            if (!OwnAI(__instance, (float)__args[0])) return true;
            __result = true;
            return false;
        }

        static bool SettlerAIVoid(MonsterAI __instance, object[] __args)
        {
            return !OwnAI(__instance, (float)__args[0]);
        }

        /// <summary>
        /// Returns true when the mod handles the unit and the game's UpdateAI must be skipped.
        /// Foreign units are skipped unless they are proxies, idlers are always skipped, and
        /// thieves, settlers and scouts run their own Tick first. A shielded boss with no raid
        /// idles, and archers skip it with nothing run. For other soldiers, the first of Heroes,
        /// Expeditions, Delves and ControlOrder that returns true takes over; if none does, or on
        /// an exception, the game AI runs.
        /// </summary>
        static bool OwnAI(MonsterAI ai, float dt)
        {
            if (ai == null) return true;
            var fu = ai.GetComponent<ForeignUnit>();
            if (fu != null) return !fu.Proxy;
            if (ai.GetComponent<Idler>() != null) return true;
            var th = ai.GetComponent<Thief>();
            if (th != null)
            {
                th.Tick(ai, dt);
                return true;
            }
            var s = ai.GetComponent<Settler>();
            // Settler and Scout ticks are timed through Prof under their own labels.
            if (s != null) { long t0 = Prof.T(); s.Tick(dt); Prof.Add("m:Settler.Tick", t0); return true; }
            var sc = ai.GetComponent<Scout>();
            if (sc != null) { long t0 = Prof.T(); sc.Tick(dt); Prof.Add("m:Scout.Tick", t0); return true; }
            var bu = ai.GetComponent<SiteUnit>();
            if (bu != null && bu.IsBoss && bu.Raid == 0 && Sites.Shielded(ai.GetComponent<Character>())) { bu.Idle(); return true; }
            var so = ai.GetComponent<Soldier>();
            if (so != null && so.Archer) return true;
            if (so == null) return false;
            try
            {
                return Heroes.Control(so, dt) || Expeditions.Control(so, dt) || Delves.Control(so, dt) || so.ControlOrder(dt);
            }
            catch (Exception e) { Plugin.Quiet(e, "Patches.cs:499"); return false; }
        }

        /// <summary>
        /// Hash of the playerID ZDO key, read by AttackerColony.
        /// </summary>
        static readonly int HPlayerId = "playerID".GetStableHashCode();
    }
}
