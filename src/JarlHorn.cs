/*
 * Builds a craftable horn item by cloning the game's club prefab, and turns horn use by the local
 * player into commands for their own Soldier units. The middle mouse button goes through Use,
 * which aims with Aim and NearRay and then calls Focus, Order or Rally; the left button toggles a
 * wheel drawn by DrawWheel, which calls Rally, WaitHere, Dismiss, SetTactic or SetShape. All of
 * this shares static state: the ordered followers list, the leader, the focused foe, the waiting
 * map of ordered spots and the city-paused set. The AI hooks FollowTick, ControlAI and Hunts read
 * that state for every warrior, and Slot turns list order into formation positions. Tick must run
 * every frame to freeze and later restore the party around the city, and Forget clears all of it;
 * RegisterDb must run before RegisterScene, which calls it itself if the prefab is not built yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno
{
    /// <summary>
    /// The "Jarl's Horn" magic artefact.
    ///   left click = command wheel: follow, wait here, go home, how the warriors fight, which formation they keep
    ///   middle mouse = with an enemy on the cursor: all of them attack that one; on flat ground: they go there and hold
    /// Only warriors owned by the player obey.
    /// </summary>
    public static class JarlHorn
    {
        /// <summary>
        /// Used as the clone's GameObject name and, through GetStableHashCode, as the key in the
        /// ObjectDB and ZNetScene hash tables.
        /// </summary>
        public const string PrefabName = "AnnoJarlHorn";
        /// <summary>
        /// IsHorn matches on this display name in the shared data, so any item whose shared name
        /// equals it counts as a horn.
        /// </summary>
        public const string ItemName = "Jarl's Horn";

        /// <summary>
        /// Flat distance from the player within which Rally picks up warriors that have no standing
        /// order.
        /// </summary>
        private const float RallyRange = 60f;
        /// <summary>
        /// Flat distance from the player that caps both aimed ground points and targetable foes,
        /// and beyond which a focused foe is dropped.
        /// </summary>
        private const float OrderRange = 120f;
        /// <summary>
        /// Minimum flat distance for a ground order in Use.
        /// </summary>
        private const float NearOrder = 10f;
        private const float StuckSeconds = 8f;
        /// <summary>
        /// Reflection handle for Humanoid's non-public right-hand item; if the lookup fails it
        /// stays null and RightItem always returns null.
        /// </summary>
        private static readonly FieldInfo fRight = AccessTools.Field(typeof(Humanoid), "m_rightItem");

        /// <summary>
        /// A warrior's index in this list is its formation index in Slot, so removing anyone moves
        /// every warrior behind them to a new slot.
        /// </summary>
        private static readonly List<Soldier> followers = new List<Soldier>();
        /// <summary>
        /// The time after which FollowTick switches player collision back on for a warrior that is
        /// no longer following; Rally stores float.MaxValue here.
        /// </summary>
        private static readonly Dictionary<Soldier, float> noPushUntil = new Dictionary<Soldier, float>();
        // warriors that received an order: ZDO id -> where they were ordered
        private static readonly Dictionary<ZDOID, Vector3> waiting = new Dictionary<ZDOID, Vector3>();
        // warriors that were following when the player entered the city - the same set comes back outside
        private static readonly HashSet<ZDOID> cityPaused = new HashSet<ZDOID>();
        // followers stuck in liquid: when they have been immobile for a while they are moved above the water
        private static readonly Dictionary<Soldier, KeyValuePair<float, float>> stuck = new Dictionary<Soldier, KeyValuePair<float, float>>();
        /// <summary>
        /// The foe all followers were sent at. It is cleared when it dies or gets beyond OrderRange
        /// from the leader, on Passive, and by WaitHere, Dismiss and the city pause.
        /// </summary>
        private static Character focus;

        public static ItemDrop.ItemData RightItem(Humanoid h)
        {
            // Returns null when the humanoid or the field handle is missing, or when the field
            // holds something that is not ItemData.
            return h != null && fRight != null ? fRight.GetValue(h) as ItemDrop.ItemData : null;
        }

        public enum Tactic { Aggressive, Focus, Passive }
        public enum Formation { Block, Column, Line, Wedge, Circle }

        public static Tactic Mode
        {
            // The stored int is clamped to 0..2, so 7 reads as Passive and -1 as Aggressive; with
            // no config entry the mode is Aggressive.
            get { return Plugin.HornTactic == null ? Tactic.Aggressive : (Tactic)Mathf.Clamp(Plugin.HornTactic.Value, 0, 2); }
        }
        public static Formation Shape
        {
            // Clamped to 0..4 in the same way, so a stored 9 reads as Circle; with no config entry
            // the shape is Block.
            get { return Plugin.HornFormation == null ? Formation.Block : (Formation)Mathf.Clamp(Plugin.HornFormation.Value, 0, 4); }
        }

        private static ZDOID Id(Soldier s)
        {
            // Soldiers without a ZDO get ZDOID.None, the key used for them in waiting and
            // cityPaused.
            ZDO z = s != null ? s.ZdoRef : null;
            return z == null ? ZDOID.None : z.m_uid;
        }

        /// <summary>the number of followers, after dropping those that are gone</summary>
        public static int Followers
        {
            get
            {
                // Reading this property changes the list: it drops destroyed or invalid entries,
                // which also shifts the slot indices of the survivors.
                followers.RemoveAll(s => s == null || !s.Valid);
                return followers.Count;
            }
        }

        // ---------- prefab ----------

        private static GameObject holder;
        private static GameObject prefab;
        private static Mesh mesh;

        /// <summary>the built item prefab</summary>
        public static GameObject Prefab { get { return prefab; } }

        /// <summary>
        /// Safe to call again. It builds the prefab once, adds it to m_items and the hash lookup,
        /// and adds a recipe only while no recipe yields this prefab, so a reloaded ObjectDB gets
        /// no duplicates.
        /// </summary>
        public static void RegisterDb(ObjectDB db)
        {
            try
            {
                // An empty item list means the database is not filled yet, and Build needs the
                // Club prefab from it, so nothing happens until a later call.
                if (db == null || db.m_items == null || db.m_items.Count == 0) return;
                if (prefab == null) prefab = Build(db);
                if (prefab == null) return;
                if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
                // m_itemByHash is not public, so it is written through Traverse; that lets
                // GetItemPrefab find the horn by name without re-initialising the database.
                var byHash = Traverse.Create(db).Field("m_itemByHash").GetValue<Dictionary<int, GameObject>>();
                if (byHash != null) byHash[PrefabName.GetStableHashCode()] = prefab;
                if (!db.m_recipes.Any(r => r != null && r.m_item != null && r.m_item.gameObject == prefab))
                {
                    Recipe recipe = MakeRecipe(db);
                    if (recipe != null) db.m_recipes.Add(recipe);
                }
            }
            catch (Exception e) { Plugin.Warn("Jarl's Horn (ObjectDB): " + e); }
        }

        /// <summary>
        /// The network scene needs the prefab to spawn horns; m_prefabs and m_namedPrefabs are both
        /// updated, and only on the first successful call.
        /// </summary>
        public static void RegisterScene(ZNetScene zs)
        {
            try
            {
                if (prefab == null && ObjectDB.instance != null) RegisterDb(ObjectDB.instance);
                if (prefab == null) return;
                var byHash = Traverse.Create(zs).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
                int stable = PrefabName.GetStableHashCode();
                // Once the hash is present the method returns here, so m_prefabs never gets the
                // prefab twice.
                if (byHash == null || byHash.ContainsKey(stable)) return;
                zs.m_prefabs.Add(prefab);
                byHash[stable] = prefab;
                Plugin.Log("[Horn] Jarl's Horn registered");
            }
            catch (Exception e) { Plugin.Warn("Jarl's Horn (ZNetScene): " + e); }
        }

        /// <summary>
        /// Clones Club under a holder that is inactive and kept across scene loads, so the clone
        /// never acts in the world. It then gives the clone its own shared data, zeroes its combat
        /// stats and swaps its visuals for the horn mesh.
        /// </summary>
        private static GameObject Build(ObjectDB db)
        {
            GameObject club = db.GetItemPrefab("Club");
            if (club == null) { Plugin.Warn("Jarl's Horn: Club prefab missing"); return null; }
            holder = new GameObject("AnnoItemPrefabs");
            // The holder is deactivated before anything is instantiated under it, so the copy is
            // inactive in the hierarchy from the start.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            GameObject g = UnityEngine.Object.Instantiate(club, holder.transform, false);
            g.name = PrefabName;
            ItemDrop.ItemData data = g.GetComponent<ItemDrop>().m_itemData;
            // the shared data is shared between item instances - give the horn its own copy
            ItemDrop.ItemData.SharedData shared =
                (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(data.m_shared, null);
            // MemberwiseClone is protected, so it is called by reflection. The copy is shallow,
            // which is why the damage structs and the icon array are replaced below rather than
            // edited, so nothing reaches the club.
            data.m_shared = shared;
            shared.m_name = ItemName;
            shared.m_description = L.T("Left click opens the command wheel: follow, wait here, go home, how your warriors fight and their formation. Middle mouse blows it: your warriors nearby follow you, point it at an enemy to send them in, or at a place to send them there.");
            // With empty damage tables, zero attack force and a backstab factor of 1, a swing with
            // the horn deals no damage and no knockback.
            shared.m_damages = new HitData.DamageTypes();
            shared.m_damagesPerLevel = new HitData.DamageTypes();
            shared.m_attackForce = 0f;
            shared.m_backstabBonus = 1f;
            shared.m_useDurability = false;
            // A maximum quality of 1 means the horn cannot be upgraded, and with durability off it
            // never wears out.
            shared.m_maxQuality = 1;
            shared.m_weight = 1f;
            shared.m_value = 0;
            shared.m_teleportable = true;
            GameObject antler = db.GetItemPrefab("HardAntler");
            ItemDrop antThing = antler != null ? antler.GetComponent<ItemDrop>() : null;
            // The horn first takes the first icon of HardAntler; EnsureIcon later replaces it with
            // a rendered image.
            if (antThing != null && antThing.m_itemData.m_shared.m_icons != null && antThing.m_itemData.m_shared.m_icons.Length > 0)
                shared.m_icons = new[] { antThing.m_itemData.m_shared.m_icons[0] };

            // The drop prefab points at the clone itself, so a horn that is dropped spawns as a
            // horn and not as a club.
            data.m_dropPrefab = g;
            // Horn material: HardAntler's if it has one, else the club's. Band material: Iron's,
            // then Bronze's, then the horn material.
            Material hornMat = MaterialOf(antler) ?? MaterialOf(club);
            Material bandMat = MaterialOf(db.GetItemPrefab("Iron")) ?? MaterialOf(db.GetItemPrefab("Bronze")) ?? hornMat;
            if (mesh == null) mesh = HornMesh();
            // the attach prefab and its renderer are shared with the real club - switch the club's own
            // renderer off and add the horn model on its own child
            foreach (var r in g.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            Transform attach = g.transform.Find("attach");
            // One model sits under "attach" for the hand and one on the root for the item lying on
            // the ground; without an attach child only the ground model is added.
            if (attach != null) AddModel(attach, hornMat, bandMat, true);
            AddModel(g.transform, hornMat, bandMat, false);
            return g;
        }

        /// <summary>
        /// Takes the first MeshRenderer with a material, inactive children included, and returns
        /// null when there is none.
        /// </summary>
        private static Material MaterialOf(GameObject item)
        {
            if (item == null) return null;
            MeshRenderer r = item.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(x => x != null && x.sharedMaterial != null);
            return r != null ? r.sharedMaterial : null;
        }

        private static void AddModel(Transform parent, Material horn, Material band, bool inHand)
        {
            GameObject m = new GameObject("horn_model");
            m.transform.SetParent(parent, false);
            // The in-hand and ground copies get different offsets and rotations but share the one
            // mesh built by HornMesh.
            m.transform.localPosition = inHand ? new Vector3(0f, -0.184f, 0.077f) : new Vector3(0f, 0.05f, 0f);
            m.transform.localRotation = inHand ? Quaternion.Euler(-90f, 0f, 0f) : Quaternion.Euler(0f, 0f, 90f);
            MeshFilter mf = m.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            MeshRenderer mr = m.AddComponent<MeshRenderer>();
            // The material order matches the mesh's submeshes: slot 0 is the horn body, slot 1 the
            // bands and mouth lining.
            mr.sharedMaterials = new[] { horn, band };
        }

        /// <summary>
        /// The Jarl's horn: a curved cone that widens from the grip to a blunt mouth, three bands and
        /// a flared mouth at the far end.
        /// </summary>
        private static Mesh HornMesh()
        {
            // Vertex, normal and UV lists are shared by every tube; hornTris and bandTris collect
            // the triangles of submesh 0 and submesh 1.
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> hornTris = new List<int>();
            List<int> bandTris = new List<int>();
            const int Side = 16; // segments around a tube
            const float Curve = 1.75f;   // about 100 degrees - never a full circle
            const float Bend = 0.26f;
            // position along the (curved) horn, 0 = grip at the hand, 1 = blunt mouth
            Func<float, Vector3> C = t =>
            {
                // The centre line is an arc of radius Bend in the y-z plane. At t=0 it is the
                // origin; at t=1, a=1.75 gives y≈0.26·1.178≈0.306 and z≈0.26·0.984≈0.256.
                float a = t * Curve;
                return new Vector3(0f, Bend * (1f - Mathf.Cos(a)), Bend * Mathf.Sin(a));
            };
            // The radius grows from 0.011 at the grip to 0.095 at the mouth. At t=0.5 it is
            // 0.011+0.062·0.268≈0.028, and the extra 0.022 flare fades in only above t=0.88.
            Func<float, float> Rad = t => 0.011f + 0.062f * Mathf.Pow(t, 1.9f)
                                          + 0.022f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.88f, 1f, t));
            // a tube (or cone) along [t0..t1]; scale widens it
            Action<float, float, float, List<int>, bool> Add = (t0, t1, scale, tris, flip) =>
            {
                // About 30 rings per unit of t, at least one: the whole horn gets 30 rings, the
                // mouth lining round(8.4)=8, and each band round(1.05)=1.
                int rings = Mathf.Max(1, Mathf.RoundToInt((t1 - t0) * 30f));
                int start = v.Count;
                for (int ring = 0; ring <= rings; ring++)
                {
                    float t = Mathf.Lerp(t0, t1, ring / (float)rings);
                    Vector3 c = C(t);
                    // The tangent is a central difference, clamped to 0..1 so the end rings still
                    // get a direction.
                    Vector3 along = (C(Mathf.Min(1f, t + 0.01f)) - C(Mathf.Max(0f, t - 0.01f))).normalized;
                    // The centre line never leaves the y-z plane, so the tangent is always
                    // perpendicular to x; a fixed x axis and its cross product with the tangent
                    // therefore form a valid frame for every ring.
                    Vector3 p0 = Vector3.right;
                    Vector3 p1 = Vector3.Cross(along, p0).normalized;
                    float r = Rad(t) * scale;
                    // s runs up to Side inclusive, so each ring has 17 vertices: the seam vertex
                    // is duplicated, letting u run from 0 to 1 without wrapping.
                    for (int s = 0; s <= Side; s++)
                    {
                        float a = s / (float)Side * Mathf.PI * 2f;
                        Vector3 n0 = Mathf.Cos(a) * p0 + Mathf.Sin(a) * p1;
                        v.Add(c + n0 * r); n.Add(flip ? -n0 : n0); uv.Add(new Vector2(s / (float)Side, t));
                    }
                }
                for (int ring = 0; ring < rings; ring++)
                    for (int s = 0; s < Side; s++)
                    {
                        // a and b are neighbours on one ring, and d and e the same two positions
                        // on the next ring (stride Side+1). flip reverses the winding, just as the
                        // normals were inverted, so the surface faces inward.
                        int a = start + ring * (Side + 1) + s, b = a + 1, d = a + Side + 1, e = d + 1;
                        if (!flip) { tris.Add(a); tris.Add(d); tris.Add(b); tris.Add(b); tris.Add(d); tris.Add(e); }
                        else { tris.Add(a); tris.Add(b); tris.Add(d); tris.Add(b); tris.Add(e); tris.Add(d); }
                    }
            };
            Add(0f, 1f, 1f, hornTris, false);                          // the curved cone
            // The lining is 0.9 times the horn radius and flipped, so it is seen from inside the
            // mouth.
            Add(0.72f, 1f, 0.9f, bandTris, true);                      // the mouth - its own material from here
            foreach (float t in new[] { 0.06f, 0.42f, 0.78f })
                Add(t, t + 0.035f, 1.14f, bandTris, false);            // three bands
            Mesh m = new Mesh { name = "JarlHorn" };
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            // Normals are set explicitly and are not recalculated; RecalculateBounds is still
            // needed so the renderer's bounds, which culling and the icon framing use, fit the
            // mesh.
            m.subMeshCount = 2;
            m.SetTriangles(hornTris, 0);
            m.SetTriangles(bandTris, 1);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// The workbench is found by scanning existing recipes for a station named
        /// "$piece_workbench"; if no recipe uses one, the station stays null.
        /// </summary>
        private static Recipe MakeRecipe(ObjectDB db)
        {
            // crafted at the workbench
            CraftingStation bench = db.m_recipes.Select(r => r != null ? r.m_craftingStation : null)
                                      .FirstOrDefault(s => s != null && s.m_name == "$piece_workbench");
            GameObject scraps = db.GetItemPrefab("LeatherScraps");
            GameObject wood = db.GetItemPrefab("Wood");
            // Returning null here leaves no recipe with this prefab, so the Any check in
            // RegisterDb tries again on its next call.
            if (scraps == null || wood == null) return null;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_AnnoJarlHorn";
            recipe.m_item = prefab.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = bench;
            recipe.m_minStationLevel = 1;
            recipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = scraps.GetComponent<ItemDrop>(), m_amount = 2, m_recover = true },
                new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 2, m_recover = true },
            };
            return recipe;
        }

        /// <summary>
        /// Set before rendering is attempted, so a render that throws is not retried.
        /// </summary>
        private static bool iconDone;
        /// <summary>renders the horn model into the item icon, against a transparent background</summary>
        public static void EnsureIcon()
        {
            // Needs Build to have run, since both the prefab and the mesh come from it.
            if (iconDone || prefab == null || mesh == null) return;
            iconDone = true;
            try
            {
                GameObject stage = new GameObject("JarlHornIcon");
                // The stage is placed 5000 units up, away from the world's geometry.
                stage.transform.position = new Vector3(0f, 5000f, 0f);
                GameObject m = new GameObject("m");
                m.transform.SetParent(stage.transform, false);
                // The model, the camera and both lights all use layer 31 only, so the camera
                // renders just this mesh and the lights touch nothing else.
                m.layer = 31;
                MeshFilter mf = m.AddComponent<MeshFilter>();
                mf.sharedMesh = mesh;
                var model = prefab.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.gameObject.name == "horn_model");
                MeshRenderer mr = m.AddComponent<MeshRenderer>();
                mr.sharedMaterials = model != null ? model.sharedMaterials : new Material[0];
                m.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                // The bounds are read after the rotation, so the framing fits the turned model.
                Bounds b = mr.bounds;
                GameObject co = new GameObject("c");
                co.transform.SetParent(stage.transform, false);
                Camera cam = co.AddComponent<Camera>();
                cam.enabled = false;
                cam.cullingMask = 1 << 31;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.orthographic = true;
                // The orthographic size is the larger of the y and z half-extents plus 15%; the
                // camera stands 2 units from the centre, inside its 0.1–10 clip range.
                cam.orthographicSize = Mathf.Max(b.extents.y, b.extents.z) * 1.15f;
                cam.transform.position = b.center + new Vector3(-2f, 0f, 0f);
                cam.transform.LookAt(b.center);
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = 10f;
                GameObject light = new GameObject("l");
                light.transform.SetParent(stage.transform, false);
                Light l0 = light.AddComponent<Light>();
                l0.type = LightType.Directional;
                l0.intensity = 2.2f;
                l0.cullingMask = 1 << 31;
                GameObject fill = new GameObject("f");
                fill.transform.SetParent(stage.transform, false);
                Light l1 = fill.AddComponent<Light>();
                l1.type = LightType.Directional;
                l1.intensity = 1.1f;
                l1.cullingMask = 1 << 31;
                fill.transform.rotation = Quaternion.LookRotation(new Vector3(0.6f, 0.3f, -1f));

                // The ambient light and mode are replaced only for the one Render call and
                // restored right after it.
                Color saved = RenderSettings.ambientLight;
                var savedMode = RenderSettings.ambientMode;
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.75f, 0.72f, 0.68f);
                light.transform.rotation = Quaternion.LookRotation(new Vector3(1f, -0.6f, 0.4f));
                RenderTexture rt = RenderTexture.GetTemporary(128, 128, 16, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                cam.Render();
                RenderSettings.ambientLight = saved;
                RenderSettings.ambientMode = savedMode;
                // ReadPixels copies from the active render texture, so the active one is swapped
                // in and then put back.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(128, 128, TextureFormat.ARGB32, false);
                tex.ReadPixels(new Rect(0, 0, 128, 128), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rt);
                // Destroying the stage removes the camera, lights and model, while the texture and
                // the sprite made from it are kept.
                UnityEngine.Object.Destroy(stage);
                Sprite sp = Sprite.Create(tex, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f));
                // Writes the icon into the prefab's own shared data, which Build made separate
                // from the club's.
                prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { sp };
            }
            catch (Exception e) { Plugin.Warn("Jarl's Horn icon: " + e.Message); }
        }

        // ---------- using it ----------

        public static bool IsHorn(ItemDrop.ItemData it)
        {
            // Matches by the item's shared name, not by its prefab.
            return it != null && it.m_shared != null && it.m_shared.m_name == ItemName;
        }

        /// <param name="secondary">middle mouse</param>
        public static bool Use(Humanoid h, bool secondary)
        {
            // Returns false only when this is not the local player holding the horn; every other
            // path returns true.
            Player p = h as Player;
            if (p == null || p != Player.m_localPlayer || !IsHorn(JarlHorn.RightItem(h))) return false;
            // The 0.6 s cooldown is shared by both buttons, and a press during it still returns
            // true.
            if (Time.time < cooldown) return true;
            cooldown = Time.time + 0.6f;
            try
            {
                // The open time recorded here lets DrawWheel ignore the wheel's buttons for 0.3 s,
                // so the click that opened it does not also pick a command.
                if (!secondary) { WheelOpen = !WheelOpen; wheelT = Time.unscaledTime; return true; }

                Vector3 target;
                Character foe;
                bool aimed = Aim(p, out target, out foe);
                // Priority is: a foe under the cursor gets Focus, a ground point more than 10 m
                // away gets Order, anything else gets Rally. With no followers it is always Rally.
                if (Followers > 0 && foe != null) { Focus(p, foe, true); return true; }
                // Example: aiming at ground 6 m away fails the NearOrder test and falls through to
                // Rally.
                if (Followers > 0 && aimed && Flat(target - p.transform.position) > NearOrder) { Order(p, target, null); return true; }
                Rally(p);
            }
            catch (Exception e) { Plugin.Warn("Jarl's Horn: " + e.Message); }
            return true;
        }

        /// <summary>The point the player points at, and the enemy on it: every loaded creature the player could
        /// hit along the view ray, the nearest one of them wins - so an enemy is reachable whatever a tree or
        /// a pile of rubble stands in between. On ground: that point, capped at order range.</summary>
        private static bool Aim(Player p, out Vector3 point, out Character foe)
        {
            // Both out values start cleared, so a false result leaves the point at zero and no
            // foe.
            point = Vector3.zero;
            foe = null;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null) return false;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain",
                                         "character", "character_net", "character_ghost", "vehicle");
            var hits = Physics.RaycastAll(cam.position, cam.forward, 140f, mask,
                                          QueryTriggerInteraction.Ignore).OrderBy(x => x.distance);
            bool ground = false;
            float groundAt = 140f;
            // Hits are sorted nearest first. The player's own colliders are skipped, and
            // characters that are not hostile are passed over, so an ally cannot block the aim.
            foreach (RaycastHit h in hits)
            {
                Character c = h.collider != null ? h.collider.GetComponentInParent<Character>() : null;
                if (c == p) continue;
                // The first hostile hit within 120 m flat wins at once and returns that foe's
                // position.
                if (c != null && Military.Hostile(c) && Flat(h.point - p.transform.position) <= OrderRange) { foe = c; point = c.transform.position; return true; }
                // The first hit without a character ends the loop and sets how far the NearRay
                // search may reach. Its point counts as ground only within OrderRange; farther
                // ground is not used.
                if (c == null) { groundAt = h.distance; if (Flat(h.point - p.transform.position) <= OrderRange) { point = h.point; ground = true; } break; }
            }
            // NearRay searches up to 2 m beyond the blocking hit, or 142 m if nothing was hit, and
            // any foe it finds replaces the ground point.
            Character nearest = NearRay(p, cam.position, cam.forward, groundAt + 2f);
            if (nearest != null) { foe = nearest; point = nearest.transform.position; return true; }
            return ground;
        }

        /// <summary>The enemy closest to the view ray at its distance, within part of its own body.</summary>
        private static Character NearRay(Player p, Vector3 from, Vector3 dir, float maxAlong)
        {
            // The score ranks by how far a foe lies off the ray compared with its slack, with a
            // small penalty for distance; lower is better.
            Character best = null;
            float bestMiss = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || !Military.Hostile(c)) continue;
                Vector3 to = c.GetCenterPoint() - from;
                float along = Vector3.Dot(to, dir);
                // Foes closer than 2 m along the ray, or beyond the reach, are skipped.
                if (along < 2f || along > maxAlong) continue;
                float miss = (to - dir * along).magnitude;
                // Example: a foe 60 m out with radius 0.5 gets slack max(1.2, 3)+0.5=3.5; if it is
                // 2 m off the ray it scores 2/3.5+0.12≈0.69.
                float slack = Mathf.Max(1.2f, along * 0.05f) + c.GetRadius();
                if (miss > slack || Flat(c.transform.position - p.transform.position) > OrderRange) continue;
                // The 0.002-per-metre term only separates foes that lie about equally close to the
                // ray, in favour of the nearer one.
                float score = miss / slack + along * 0.002f;
                if (score < bestMiss) { bestMiss = score; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Sets the leader and adds the player's own warriors to the end of followers; archers,
        /// heroes, warriors on expedition and those already following are skipped.
        /// </summary>
        private static void Rally(Player p)
        {
            leader = p;
            int called = 0;
            foreach (Soldier s in Soldier.All)
            {
                if (s == null || !s.Valid || s.Archer || s.OnExpedition || s.IsHero || followers.Contains(s)) continue;
                ZNetView view = s.GetComponent<ZNetView>();
                Vector3 left;
                // A warrior joins if it is within 60 m, or if it still stands within 4 m of its
                // ordered spot and is within 300 m. One ordered away 200 m joins; one that has
                // walked off from that spot does not.
                if (view == null || !Col.Mine(view.GetZDO()) ||
                    (!(waiting.TryGetValue(Id(s), out left) && s.OrderedNear(left, 4f) &&
                       Flat(s.transform.position - p.transform.position) < 300f) &&
                     Flat(s.transform.position - p.transform.position) > RallyRange)) continue;
                // a warrior that was standing somewhere is coming along again
                waiting.Remove(Id(s));
                // Ownership is claimed so this client holds the network object whose movement the
                // commands change.
                if (!view.IsOwner()) view.ClaimOwnership();
                s.StopPatrol();
                followers.Add(s);
                // Collision with the player stays off for as long as the warrior follows.
                NoPush(s, p, true, float.MaxValue);
                called++;
            }
            Effects(p, "cheer");
            Features.Use("viking.horn");
            int total = Followers;
            // The count shown is the whole party after cleanup, not only the warriors just called.
            p.Message(MessageHud.MessageType.Center, total == 0 ? L.T("No warriors of yours within earshot")
                : called > 0 ? L.T("{0} warriors follow you", total) : L.T("{0} warriors are already following you", total));
        }

        /// <summary>
        /// Ordered warriors leave the party, so Rally has to call them again. Their collision with
        /// the player stays off for 20 s.
        /// </summary>
        private static void Order(Player p, Vector3 point, Character foe)
        {
            var were = followers.Where(s => s != null && s.Valid).ToList();
            // followers is cleared before Military.Order runs, so FollowTick and ControlAI stop
            // steering these warriors.
            followers.Clear();
            foreach (Soldier s in were) NoPush(s, p, true, Time.time + 20f);
            Military.Order(were, point, foe);
            // For a place order each warrior's own OrderPos is stored if it has one, otherwise the
            // shared point; Rally and Dismiss later compare against the stored spot.
            foreach (Soldier s in were) waiting[Id(s)] = s.OrderPos.HasValue && foe == null ? s.OrderPos.Value : point;
            Effects(p, "point");
            p.Message(MessageHud.MessageType.Center, foe != null
                ? L.T("{0} warriors attack {1}", were.Count, Military.NameOf(foe))
                : L.T("{0} warriors march there and hold", were.Count));
        }

        /// <summary>All warriors go for one chosen foe. Manually chosen (horn blown on it, point ordered at it,
        /// player hitting it) unless the tactic is not to fight at all.</summary>
        private static void Focus(Player p, Character foe, bool shown)
        {
            // Nothing happens for a missing or dead foe.
            if (foe == null || foe.IsDead()) return;
            // Passive blocks only automatic focus from PlayerHit; a horn-pointed foe (shown) is
            // attacked even in Passive.
            if (Mode == Tactic.Passive && !shown) return;
            focus = foe;
            foreach (Soldier s in followers) if (s != null && s.Valid) s.AttackTarget(foe);
            if (shown)
            {
                Effects(p, "point");
                p.Message(MessageHud.MessageType.Center, L.T("{0} warriors attack {1}", Followers, Military.NameOf(foe)));
            }
        }

        /// <summary>
        /// Reacts only when the local player hits a living hostile other than themselves while
        /// having followers and not in Passive mode; Aggressive and Focus both retarget.
        /// </summary>
        public static void PlayerHit(Character target, HitData hit)
        {
            Player p = Player.m_localPlayer;
            if (p == null || target == null || hit == null || followers.Count == 0) return;
            if (target == p || target.IsDead()) return;
            if (hit.GetAttacker() != p || !Military.Hostile(target)) return;
            if (Mode == Tactic.Passive) return;
            // Hitting the current focus again does not re-issue attack orders.
            if (focus == target) return;
            Focus(p, target, false);
            Features.Use("viking.horn_tactics");
        }

        /// <summary>
        /// The party stands where it is. Each spot goes into waiting, so Rally can recall them from
        /// up to 300 m and Dismiss sends them home.
        /// </summary>
        private static void WaitHere(Player p)
        {
            var were = followers.Where(s => s != null && s.Valid).ToList();
            followers.Clear();
            focus = null;
            foreach (Soldier s in were)
            {
                // Collision with the player comes back about 10 s later through FollowTick.
                NoPush(s, p, true, Time.time + 10f);
                Vector3 here = s.transform.position;
                s.MoveTo(here);
                waiting[Id(s)] = here;
            }
            Effects(p, "stop");
            p.Message(MessageHud.MessageType.Center, were.Count == 0
                ? L.T("Nobody is following you")
                : L.T("{0} warriors wait here – blow the horn to call them", were.Count));
        }

        /// <summary>
        /// Writes the tactic to the config entry, which Mode reads back on every access.
        /// </summary>
        private static void SetTactic(Player p, Tactic t)
        {
            if (Plugin.HornTactic != null) Plugin.HornTactic.Value = (int)t;
            // Passive also drops every follower's current target at once, not only future choices.
            if (t == Tactic.Passive)
            {
                focus = null;
                foreach (Soldier s in followers) if (s != null && s.Valid) s.ClearTarget();
            }
            Features.Use("viking.horn_tactics");
            p.Message(MessageHud.MessageType.Center, t == Tactic.Focus ? L.T("Your warriors only attack what you attack")
                : t == Tactic.Aggressive ? L.T("Your warriors attack every enemy they see") : L.T("Your warriors don't attack"));
        }

        private static void SetShape(Player p, Formation f)
        {
            if (Plugin.HornFormation != null) Plugin.HornFormation.Value = (int)f;
            Features.Use("viking.horn_tactics");
            p.Message(MessageHud.MessageType.Center, L.T("Formation: {0}", ShapeName(f)));
        }

        public static string ShapeName(Formation f)
        {
            switch (f) { case Formation.Wedge: return L.T("Wedge"); case Formation.Line: return L.T("Line"); case Formation.Column: return L.T("Column"); case Formation.Block: return L.T("Block"); default: return L.T("Circle"); }
        }

        public static string TacticName(Tactic t)
        {
            return t == Tactic.Focus ? L.T("Focus on my target") : t == Tactic.Aggressive ? L.T("Attack aggressively") : L.T("Don't attack");
        }

        /// <summary>whether a warrior should pick foes for themselves, for Soldier.AI</summary>
        public static bool Hunts(Soldier s)
        {
            // True for a null soldier, for any non-follower, and for followers in Aggressive mode.
            return s == null || !followers.Contains(s) || Mode == Tactic.Aggressive;
        }

        /// <summary>the player the warriors follow</summary>
        private static Player leader;

        /// <summary>replaces the warrior's own move decision on guard duty, so the formation holds</summary>
        public static bool ControlAI(Soldier s, float dt)
        {
            // Returning false leaves the warrior's own AI in charge: when it is not a follower, in
            // Aggressive mode, or in Focus mode while a living focus exists.
            if (leader == null || !followers.Contains(s)) return false;
            if (Mode == Tactic.Aggressive) return false;
            if (Mode == Tactic.Focus && focus != null && !focus.IsDead()) return false;
            s.ClearTarget();
            Vector3 at = Slot(s);
            float dist = Flat(at - s.transform.position);
            // Otherwise the warrior drops its target and approaches its slot to within 0.8; the
            // last argument is true while it is more than 4 m away.
            s.Approach(dt, at, 0.8f, dist > 4f);
            return true;
        }

        /// <summary>
        /// Sends home the party plus any loaded warrior still standing within 4 m of its ordered
        /// spot.
        /// </summary>
        private static void Dismiss(Player p)
        {
            var were = followers.Where(s => s != null && s.Valid).ToList();
            followers.Clear();
            focus = null;
            // warriors left standing somewhere go home as well
            foreach (Soldier s in Soldier.All)
                if (s != null && s.Valid && !were.Contains(s))
                {
                    Vector3 at;
                    if (waiting.TryGetValue(Id(s), out at) && s.OrderedNear(at, 4f)) { were.Add(s); waiting.Remove(Id(s)); }
                }
            // warriors that are not loaded right now come home through their ZDO when they load
            int away = HomeUnloaded();
            // HomeUnloaded reads waiting, so it has to run before this Clear; after it nobody
            // counts as waiting.
            waiting.Clear();
            foreach (Soldier s in were) NoPush(s, p, true, Time.time + 15f);
            foreach (Soldier s in were)
            {
                Vector3 home;
                // The destination is the home position plus a random offset up to 4 m; if HomePos
                // fails, the warrior walks to where it already stands.
                Vector3 at = s.HomePos(out home) ? home + UnityEngine.Random.insideUnitSphere * 4f : s.transform.position;
                float g;
                // Height comes from the heightmap when available, otherwise from home.y.
                at.y = Heightmap.GetHeight(at, out g) ? g : home.y;
                s.ClearTarget();
                s.MoveTo(at);
            }
            Effects(p, "nonono");
            // The count includes the unloaded warriors whose ZDO order was changed.
            int total = were.Count + away;
            p.Message(MessageHud.MessageType.Center, total == 0 ? L.T("Nobody is following you") : L.T("{0} warriors go back to their posts", total));
        }

        /// <summary>the horn's reactions: an emote, and a shout sound when calling the warriors</summary>
        private static void Effects(Player p, string emote)
        {
            // The emote method is looked up by reflection on every call; a missing method is
            // skipped through the null-conditional.
            try { AccessTools.Method(typeof(Player), "StartEmote")?.Invoke(p, new object[] { emote, true }); }
            catch (Exception e) { Plugin.Quiet(e, "Horn.Emote"); }
            try
            {
                // The sound prefab is looked up once only; if it is missing the first time, it is
                // never looked up again.
                if (!sfxLooked && ZNetScene.instance != null) { sfxLooked = true; sfx = ZNetScene.instance.GetPrefab("sfx_lox_shout"); }
                if (sfx != null && emote == "cheer")
                    UnityEngine.Object.Instantiate(sfx, p.transform.position + Vector3.up * 1.6f, Quaternion.identity);
            }
            catch (Exception e) { Plugin.Quiet(e, "Horn.Sfx"); }
        }
        private static GameObject sfx;
        private static bool sfxLooked;

        /// <summary>
        /// Time.time before which Use ignores horn presses.
        /// </summary>
        private static float cooldown;

        // the command wheel is open
        public static bool WheelOpen;
        /// <summary>
        /// Unscaled time at which the wheel opened; used for the opening animation and for the
        /// close and click delays.
        /// </summary>
        private static float wheelT;

        /// <summary>Warriors and the player don't collide, so the group does not push each other around.</summary>
        private static void NoPush(Soldier s, Player p, bool on, float until)
        {
            try
            {
                CapsuleCollider cap = p != null ? p.GetCollider() : null;
                if (cap == null || s == null) return;
                foreach (Collider c in s.GetComponentsInChildren<Collider>())
                    if (c != null && !c.isTrigger) Physics.IgnoreCollision(cap, c, on);
                if (on) noPushUntil[s] = until; else noPushUntil.Remove(s);
            }
            catch (Exception e) { Plugin.Quiet(e, "Horn.NoPush"); }
        }

        /// <summary>called from the AI hook while following - keeps the warrior in the follower formation</summary>
        public static bool FollowTick(Soldier s)
        {
            float until;
            // Runs before the follower check, so warriors that have left the party get their
            // collision back once their deadline passes.
            if (noPushUntil.TryGetValue(s, out until) && Time.time > until && !followers.Contains(s)) NoPush(s, Player.m_localPlayer, false, 0f);
            if (leader == null || !followers.Contains(s)) return false;
            // A dead leader or an expedition removes the warrior from the party, which shifts the
            // slots of those behind it.
            if (leader.IsDead() || s.OnExpedition) { followers.Remove(s); NoPush(s, Player.m_localPlayer, false, 0f); return false; }
            // the chosen foe is dropped once it died or is out of range
            if (focus != null && (focus.IsDead() || Flat(focus.transform.position - leader.transform.position) > OrderRange)) { focus = null; foreach (Soldier o in followers) if (o != null && o.Valid) o.ClearTarget(); }
            // stuck in liquid? get them out first: see CatchUp below
            if (!s.Fighting && CatchUp(s)) return true;
            // the other tactics are moved by ControlAI
            if (Mode != Tactic.Aggressive) return true;
            // In Aggressive mode a fighting warrior keeps its AI, and an idle one walks to its
            // slot. The method returns true for every follower and false otherwise.
            if (s.Fighting) return true; // still uses AI for the swings
            s.FollowTo(Slot(s));
            return true;
        }

        /// <summary>A follower that has been stuck in water, away from his slot, for a while is moved to his
        /// slot - or to the leader when the slot lies under water.</summary>
        private static bool CatchUp(Soldier s)
        {
            // Pulls a follower out of water when it stays wet and at least 5 m from its slot for 8
            // s without closing in by more than 1.5 m.
            Humanoid h = s.Hum;
            if (h == null || leader == null) return false;
            // while the leader swims, nobody is pulled out of the water
            try { if (leader.IsSwimming()) { stuck.Remove(s); return false; } }
            catch (Exception e) { Plugin.Quiet(e, "JarlHorn.CatchUp.leader"); }
            // If the liquid checks throw, the warrior counts as dry and any stuck record is
            // dropped.
            bool wet = false;
            try { wet = h.InLiquid() || h.IsSwimming(); } catch (Exception e) { Plugin.Quiet(e, "JarlHorn.CatchUp"); }
            Vector3 slot = Slot(s);
            float d = Flat(slot - s.transform.position);
            // Dry, or already within 5 m of its slot, means not stuck.
            if (!wet || d < 5f) { stuck.Remove(s); return false; }
            KeyValuePair<float, float> judged;
            // The record is (start time, distance). Example: wet at 20 m at t=100; 18.9 m at t=104
            // keeps the record; 18 m at t=105 restarts it as (105, 18).
            if (!stuck.TryGetValue(s, out judged) || d < judged.Value - 1.5f)
            {
                stuck[s] = new KeyValuePair<float, float>(Time.time, d);
                return false;
            }
            // After 8 s without such progress the record is removed and the warrior is moved.
            if (Time.time - judged.Key < StuckSeconds) return false;
            stuck.Remove(s);
            ZNetView view = s.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            if (!view.IsOwner()) view.ClaimOwnership();
            // If there is no zone system, the water level is taken as 30.
            float surface = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Vector3 better = slot;
            // A slot below the water level is replaced by the leader's position; the height is
            // then lifted to at least the ground plus 0.3.
            if (better.y < surface) better = leader.transform.position;
            better.y = Mathf.Max(Util.Ground(better), better.y) + 0.3f;
            // Both the transform and the rigidbody are moved, and the velocity is zeroed, so
            // physics does not carry the old motion on.
            s.transform.position = better;
            Rigidbody body = s.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = better;
                body.velocity = Vector3.zero;
            }
            s.FollowTo(Slot(s));
            Features.Use("fix.follower_unstuck");
            Plugin.Log("[Horn] " + Military.NameOf(h) + " steckte im Wasser fest (" + Mathf.RoundToInt(d) + " m) - holt auf");
            return true;
        }

        /// <summary>where in the horn's formation this warrior belongs, relative to the leader</summary>
        private static Vector3 Slot(Soldier s)
        {
            // A soldier not in the list gets index 0; the count is at least 1, which keeps
            // Circle's division safe.
            int i = Mathf.Max(0, followers.IndexOf(s));
            int n = Mathf.Max(1, followers.Count);
            // A near-vertical facing falls back to world forward.
            Vector3 forward = leader.transform.forward; forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();
            // right is forward turned 90° clockwise seen from above, so positive offsets go to the
            // leader's right.
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            Vector3 lp = leader.transform.position;
            Vector3 slot;
            switch (Shape)
            {
                case Formation.Column:
                    // Pairs 1.8 m apart, starting 3 m behind. Example: i=3 stands 4.8 m back and
                    // 0.9 m to the right.
                    slot = lp - forward * (3f + i / 2 * 1.8f) + right * ((i % 2 - 0.5f) * 1.8f);
                    break;
                case Formation.Line:
                    // One row 3 m behind, centred. Example: with n=5, i=0 stands 3.6 m to the
                    // left.
                    slot = lp - forward * 3f + right * ((i - (n - 1) / 2f) * 1.8f);
                    break;
                case Formation.Wedge:
                {
                    // Warriors alternate left and right on widening rings. Example: i=0 stands 2.9
                    // m back and 1.5 m left; i=3 stands 4.6 m back and 3 m right.
                    int ring = i / 2 + 1;
                    float side = i % 2 == 0 ? -1f : 1f;
                    slot = lp - forward * (1.2f + ring * 1.7f) + right * (side * ring * 1.5f);
                    break;
                }
                case Formation.Circle:
                {
                    // The radius is at least 3 m; with n=10 it is 10·1.9/2π≈3.02. Index 0 stands
                    // straight ahead of the leader.
                    float radius = Mathf.Max(3f, n * 1.9f / (Mathf.PI * 2f));
                    float a = i * Mathf.PI * 2f / n;
                    slot = lp + (forward * Mathf.Cos(a) + right * Mathf.Sin(a)) * radius;
                    break;
                }
                default: // block: rows of four behind the leader
                    // Example: i=5 is in row 1 (4.8 m back) and column 1, 0.9 m to the left.
                    slot = lp - forward * (3f + i / 4 * 1.8f) + right * ((i % 4 - 1.5f) * 1.8f);
                    break;
            }
            // The height is replaced by the ground height at the slot.
            slot.y = Util.Ground(slot);
            return slot;
        }

        /// <summary>Warriors that are not loaded cannot be walked to directly. Their ZDO order is moved
        /// to their home instead, so they walk there once they load.</summary>
        private static int HomeUnloaded()
        {
            // Returns how many waiting warriors outside the loaded area were given a home order.
            if (ZDOMan.instance == null) return 0;
            long mySession = ZDOMan.GetSessionID();
            int n = 0;
            foreach (var kv in waiting.ToList())
            {
                ZDO z = ZDOMan.instance.GetZDO(kv.Key);
                // Skips missing ZDOs, those not the player's, and warriors whose objects are
                // instantiated, which Dismiss handles directly.
                if (z == null || !z.IsValid() || !Col.Mine(z)) continue;
                if (ZNetScene.instance != null && ZNetScene.instance.FindInstance(z) != null) continue;
                // A ZDO qualifies only if it has an order within 4 m of the spot recorded in
                // waiting and a stored home x.
                if (!z.GetBool("anno_hasord", false)) continue;
                if (Flat(z.GetVec3("anno_ord", Vector3.zero) - kv.Value) > 4f) continue;
                float x = z.GetFloat("anno_hx", float.MaxValue);
                if (x == float.MaxValue) continue;
                long owner = z.GetOwner();
                // Another session's ownership is left alone; an unowned ZDO is claimed first.
                if (owner != 0 && owner != mySession) continue;
                if (owner == 0) z.SetOwner(mySession);
                // The home is moved by up to 4 m on x and z; the height comes from the world
                // generator, or else the ZDO's own height.
                Vector3 home = new Vector3(x, 0f, z.GetFloat("anno_hz", 0f))
                             + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, UnityEngine.Random.Range(-4f, 4f));
                home.y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(home.x, home.z) : z.GetPosition().y;
                z.Set("anno_hasord", true);
                z.Set("anno_ord", home);
                z.Set("anno_warret", false);
                n++;
            }
            return n;
        }

        public static void Tick()
        {
            // Runs every frame and may return early without reaching the wheel check.
            Player p = Player.m_localPlayer;
            // the city hides all of this: the horn does nothing there and the warriors stand where the player
            // walked into the ring, until the player walks out again
            if (AnnoMode.Active || VisitWalk.On)
            {
                WheelOpen = false;
                // While the city is active, the freeze happens once; later frames return here
                // because the list is already empty.
                if (followers.Count == 0) return;
                focus = null;
                foreach (Soldier s in followers.Where(x => x != null && x.Valid).ToList())
                {
                    s.ClearTarget();
                    Vector3 stand = s.transform.position;
                    s.MoveTo(stand);
                    waiting[Id(s)] = stand;
                    noPushUntil[s] = Time.time;
                    // Each frozen warrior stays in waiting and is marked in cityPaused, so it can
                    // rejoin without a horn call.
                    cityPaused.Add(Id(s));
                }
                followers.Clear();
                return;
            }
            // back outside: the same warriors that left with the player are his party again, without a new
            // horn call - as long as they still stand where they were left
            if (cityPaused.Count > 0)
            {
                foreach (Soldier s in Soldier.All.ToList())
                {
                    Vector3 at;
                    // Only warriors marked in cityPaused, still standing within 4 m of their spot
                    // and not already following rejoin.
                    if (s == null || !s.Valid || p == null || !cityPaused.Contains(Id(s))) continue;
                    if (!waiting.TryGetValue(Id(s), out at) || !s.OrderedNear(at, 4f) || followers.Contains(s)) continue;
                    waiting.Remove(Id(s));
                    followers.Add(s);
                    NoPush(s, p, true, float.MaxValue);
                }
                // The set is cleared even if some warriors were not loaded, so they do not rejoin
                // later.
                cityPaused.Clear();
                // The leader is only set when someone actually rejoined.
                if (followers.Count > 0) leader = p;
            }
            // the wheel goes when the horn is not in a hand any more
            if (WheelOpen
                && (p == null || p.IsDead() || !IsHorn(JarlHorn.RightItem(p))
                    || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen())) WheelOpen = false;
        }

        // ---------- the command wheel ----------

        public static void DrawWheel()
        {
            // Immediate-mode drawing: every button both draws itself and reports a click in the
            // same call.
            if (!WheelOpen) return;
            Player p = Player.m_localPlayer;
            if (p == null) { WheelOpen = false; return; }
            // Escape, right click and Tab close the wheel only after 0.2 s, so the opening input
            // does not close it again.
            if (Time.unscaledTime - wheelT > 0.2f && (In.Pressed(Key.Escape) || In.RightDown || In.Pressed(Key.Tab))) { WheelOpen = false; return; }

            float cx = UI.W / 2f, cy = UI.H / 2f - 30f, radius = 250f;
            // Clicks count only after 0.3 s; before that the buttons draw but do nothing.
            bool armed = Time.unscaledTime - wheelT > 0.3f;
            UI.Tex(new Rect(0f, 0f, UI.W, UI.H), UI.White, new Color(0f, 0f, 0f, 0.35f));
            // Eased open over 0.14 s with 1-(1-x)². Example: at 0.07 s, x=0.5 gives 0.75 and a
            // scale of 0.9625.
            float open = Mathf.Clamp01((Time.unscaledTime - wheelT) / 0.14f);
            open = 1f - (1f - open) * (1f - open);
            Matrix4x4 m = GUI.matrix;
            // Scales around the wheel centre; the finally block restores GUI.matrix on every
            // return path.
            GUI.matrix = m * Matrix4x4.TRS(new Vector3(cx, cy, 0f), Quaternion.identity, new Vector3(0.85f + 0.15f * open, 0.85f + 0.15f * open, 1f))
                       * Matrix4x4.Translate(new Vector3(-cx, -cy, 0f));
            try
            {
                // centre - also closes the wheel
                Rect mid = new Rect(cx - 110f, cy - 52f, 220f, 104f);
                UI.PlateBox(mid);
                UI.Text(new Rect(mid.x, mid.y + 8f, mid.width, 24f), "<color=#f5d07a>" + L.T(ItemName) + "</color>", UI.SmallC);
                UI.Text(new Rect(mid.x, mid.y + 34f, mid.width, 20f), L.T("{0} following", Followers)
                    + (waiting.Count > 0 ? "  ·  " + L.T("{0} waiting", waiting.Count) : ""), UI.TinyC);
                UI.Text(new Rect(mid.x, mid.y + 54f, mid.width, 20f), "<color=#b3b0a3>" + TacticName(Mode) + "</color>", UI.TinyC);
                UI.Text(new Rect(mid.x, mid.y + 72f, mid.width, 20f), "<color=#b3b0a3>" + ShapeName(Shape) + "</color>", UI.TinyC);
                // Each check returns at once, so at most one command runs per frame.
                if (UI.Click(mid) && armed) { WheelOpen = false; return; }

                // Angles are degrees on an ellipse squashed to 0.6 in height, with screen y
                // growing downward: 300 is upper right, 0 right, 60 lower right, 240 upper left,
                // 180 left, 120 lower left.
                if (WheelBtn(cx, cy, radius, 300f, L.T("Follow me"), false) && armed) { Rally(p); WheelOpen = false; return; }
                if (WheelBtn(cx, cy, radius, 0f, L.T("Wait here"), false) && armed) { WaitHere(p); WheelOpen = false; return; }
                // The angle 60 puts Go home at the lower right.
                if (WheelBtn(cx, cy, radius, 60f, L.T("Go home"), false) && armed) { Dismiss(p); WheelOpen = false; return; }
                if (WheelBtn(cx, cy, radius, 240f, L.T("Attack aggressively"), Mode == Tactic.Aggressive) && armed) { SetTactic(p, Tactic.Aggressive); WheelOpen = false; return; }
                if (WheelBtn(cx, cy, radius, 180f, L.T("Focus on my target"), Mode == Tactic.Focus) && armed) { SetTactic(p, Tactic.Focus); WheelOpen = false; return; }
                if (WheelBtn(cx, cy, radius, 120f, L.T("Don't attack"), Mode == Tactic.Passive) && armed) { SetTactic(p, Tactic.Passive); WheelOpen = false; return; }

                // formations
                float fW = 112f;
                // Five 112-wide buttons with 4 gaps span 576, so starting at cx-288 centres the
                // row.
                float fx = cx - fW * 2.5f - 8f;
                float fy = cy + radius * 0.6f + 92f;
                UI.Text(new Rect(cx - 200f, fy - 24f, 400f, 20f), "<color=#b3b0a3>" + L.T("Formation") + "</color>", UI.TinyC);
                // The loop index doubles as the enum value, so the order of buttons follows the
                // Formation declaration.
                for (int i = 0; i < 5; i++)
                    if (FlatBtn(new Rect(fx + i * (fW + 4f), fy, fW, 36f), ShapeName((Formation)i), (int)Shape == i) && armed)
                    { SetShape(p, (Formation)i); WheelOpen = false; return; }

                UI.Text(new Rect(cx - 250f, fy + 44f, 500f, 18f), "<color=#b3b0a3>" + L.T("Click a command  ·  right click or Esc closes  ·  middle mouse with the horn: point at an enemy or a place") + "</color>", UI.TinyC);
            }
            finally { GUI.matrix = m; }
        }

        private static bool WheelBtn(float cx, float cy, float rad, float deg, string label, bool on)
        {
            // Example: deg=0 gives a centre at (cx+250, cy); deg=300 gives (cx+125, cy-130).
            float a = deg * Mathf.Deg2Rad;
            Vector2 c = new Vector2(cx + Mathf.Cos(a) * rad, cy + Mathf.Sin(a) * rad * 0.6f);
            return FlatBtn(new Rect(c.x - 100f, c.y - 22f, 200f, 44f), label, on);
        }

        private static bool FlatBtn(Rect r, string label, bool on)
        {
            bool hover = UI.Hover(r);
            UI.PlateBox(r);
            // The current choice gets a stronger gold tint (0.32) than a hovered button (0.16).
            if (on || hover) UI.Tex(new Rect(r.x + 3f, r.y + 3f, r.width - 6f, r.height - 6f), UI.White, new Color(UI.Gold.r, UI.Gold.g, UI.Gold.b, on ? 0.32f : 0.16f));
            UI.Text(r, (on ? "<color=#f5d07a>" : "") + label + (on ? "</color>" : ""), UI.SmallC);
            return UI.Click(r);
        }


        /// <summary>
        /// Resets all command state; the prefab, mesh and icon stay.
        /// </summary>
        public static void Forget()
        {
            followers.Clear();
            leader = null;
            noPushUntil.Clear();
            stuck.Clear();
            waiting.Clear();
            cityPaused.Clear();
            focus = null;
            WheelOpen = false;
        }

        /// <summary>testing: puts the first follower at the given spot, just below the water level, so the
        /// stuck detection can be watched</summary>
        public static string TestDunk(Vector3 at)
        {
            Soldier s = followers.FirstOrDefault(x => x != null && x.Valid);
            if (s == null) return "no follower";
            ZNetView view = s.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
            float surface = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // The warrior is placed at the ground or 0.8 below the water level, whichever is
            // higher.
            at.y = Mathf.Max(Util.Ground(at), surface - 0.8f);
            s.transform.position = at;
            Rigidbody rb = s.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = at; rb.velocity = Vector3.zero; }
            // The stuck record is removed, so detection starts fresh from this spot.
            stuck.Remove(s);
            return "dunked " + Military.NameOf(s.Hum) + " at " + at;
        }

        public static string TestForceStuck()
        {
            Soldier s = followers.FirstOrDefault(x => x != null && x.Valid && x.Hum != null && (x.Hum.InLiquid() || x.Hum.IsSwimming()));
            if (s == null || leader == null) return "no wet follower";
            float d = Flat(Slot(s) - s.transform.position);
            // The record is backdated 9 s with a distance 0.5 below the current one, so the
            // progress reset does not fire and the next CatchUp moves the warrior if it is still
            // wet and 5 m or more from its slot.
            stuck[s] = new KeyValuePair<float, float>(Time.time - StuckSeconds - 1f, d - 0.5f);
            return "forced stuck " + Military.NameOf(s.Hum) + " at " + s.transform.position.ToString("F0") + " d " + d.ToString("F0");
        }

        public static string TestStuck()
        {
            return string.Join(", ", followers.Where(x => x != null && x.Valid)
                .Select(x => Military.NameOf(x.Hum) + " liquid=" + x.Hum.InLiquid() + " swim=" + x.Hum.IsSwimming() + " at " + x.transform.position.ToString("F0")).ToArray());
        }

        /// <summary>testing entry points that skip the player's key bindings and menus</summary>
        public static void TestRally() { Player p = Player.m_localPlayer; if (p != null) Rally(p); }
        /// <summary>
        /// These skip the horn check and the cooldown.
        /// </summary>
        public static void TestOrder(Vector3 at) { Player p = Player.m_localPlayer; if (p != null) Order(p, at, null); }
        public static void TestDismiss() { Player p = Player.m_localPlayer; if (p != null) Dismiss(p); }

        /// <summary>testing: the nearest hostile is either pointed out with the horn or hit by the player</summary>
        public static string TestHit(bool shown)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "no player";
            // Takes the nearest living hostile among all loaded characters, with no range limit.
            Character foe = Character.GetAllCharacters().Where(c => c != null && !c.IsDead() && Military.Hostile(c))
                .OrderBy(c => (c.transform.position - p.transform.position).sqrMagnitude).FirstOrDefault();
            if (foe == null) return "no enemy";
            // The hit path builds a HitData with the player as attacker, so PlayerHit's Passive
            // and same-focus rules still apply.
            if (shown) Focus(p, foe, true); else { HitData hit = new HitData(); hit.SetAttacker(p); PlayerHit(foe, hit); }
            return "focus " + FocusName + " (" + Military.NameOf(foe) + " " + Mathf.RoundToInt(Flat(foe.transform.position - p.transform.position)) + " m)";
        }

        /// <summary>
        /// The open time is set 1 s back, so the wheel is armed at once and skips its opening
        /// animation.
        /// </summary>
        public static void TestWheel(bool open) { WheelOpen = open; wheelT = Time.unscaledTime - 1f; }

        public static string FocusName
        {
            // Shows "-" when there is no focus or it has died.
            get { return focus != null && !focus.IsDead() ? Military.NameOf(focus) : "-"; }
        }

        public static string AimDebug(Player p)
        {
            Vector3 point;
            Character foe;
            bool ok = Aim(p, out point, out foe);
            return "aim " + (ok ? (foe != null ? "foe " + Military.NameOf(foe) : "ground") + " at " + Mathf.RoundToInt(point.x) + "," +
                Mathf.RoundToInt(point.y) + "," + Mathf.RoundToInt(point.z) + " flat " + Mathf.RoundToInt(Flat(point - p.transform.position))
                : "nothing");
        }

        /// <summary>
        /// Horizontal distance, ignoring height: (3, 50, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }


        public static string Debug()
        {
            Inventory inv = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            int inInventory = inv != null ? inv.GetAllItems().Count(IsHorn) : 0;
            var right = Player.m_localPlayer != null ? JarlHorn.RightItem(Player.m_localPlayer) : null;
            // Counts every active ItemDrop in the scene whose prefab name is the horn's.
            int onGround = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => d != null && Util.PrefabName(d.gameObject) == PrefabName);
            return "horn prefab=" + (prefab != null) + " db=" + (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(PrefabName) != null) +
                   " scene=" + (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(PrefabName) != null) +
                   " recipe=" + (ObjectDB.instance != null && ObjectDB.instance.m_recipes.Any(r => r != null && r.name == "Recipe_AnnoJarlHorn")) +
                   " inventory=" + inInventory + " equipped=" + IsHorn(right) + " onGround=" + onGround +
                   " followers=" + Followers;
        }
    }
}
