/*
 * Shows another player's town snapshot as a temporary scene out at sea, with every part hung under
 * one root object. Enter reads the snapshot and picks a far ocean patch with FindSpot. It then
 * builds a terrain mesh with its paint texture, moves the camera and starts the Spawn coroutine,
 * which places the snapshot's objects as inert copies a few milliseconds per frame. All state sits
 * in static fields shared by Enter, Tick and Leave; Tick must run every frame to switch the
 * terrain collider on once nearby zones load and to refresh the terrain's property block. Leave
 * tears everything down in a fixed order, and the other methods answer height, coverage, cell and
 * debug queries about the shown town.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Visiting other people's towns: the town is read from its snapshot, built from the same pieces the city view
    // uses and held up out at sea.
    public static class SocialVisit
    {
        /// <summary>
        /// Fraction of the snapshot's objects handled so far, from 0 to 1; Spawn writes it only
        /// when it yields a frame, and sets it to 1 at the end.
        /// </summary>
        public static float LoadProgress;
        /// <summary>
        /// Compared by reference in the boost callback, so an answer that arrives after a different
        /// town was entered is dropped.
        /// </summary>
        public static Social.Card Owner;
        public static Social.WorldCard World;
        /// <summary>
        /// Null whenever no visit is shown; most queries test it first.
        /// </summary>
        public static SocialSnap.Snap Snap;
        /// <summary>
        /// World origin of the snapshot's local coordinates, with y kept at 0; object positions and
        /// terrain vertices are both offsets from it.
        /// </summary>
        public static Vector3 Spot;
        /// <summary>
        /// Number of objects actually placed by Spawn; reset on every Enter.
        /// </summary>
        public static int Shown;
        public static int Version;          // bumped on every enter / leave so the UI can rebuild
        // The visited buildings the boost answer lists.
        public static readonly System.Collections.Generic.HashSet<int> Boosted = new System.Collections.Generic.HashSet<int>();
        public static int BoostsLeft = -1;              // -1 when there is nothing to show

        /// <summary>
        /// Parent of the terrain and every copied object; destroying it in Leave removes the whole
        /// town at once, and IsPart tests membership against it.
        /// </summary>
        private static GameObject root;
        /// <summary>
        /// Created switched off; Tick switches it on once the zones around the focus are loaded,
        /// and the zone-spawn pair switches it off and back on.
        /// </summary>
        private static MeshCollider coll;
        private static MeshRenderer terrainR;
        /// <summary>
        /// Unscaled time of the next property-block refresh in Tick; 0 makes the next Tick refresh
        /// at once.
        /// </summary>
        private static float blockT;
        /// <summary>
        /// The Spawn coroutine runs on AnnoMode.Instance, so Leave must stop it there.
        /// </summary>
        private static Coroutine co;
        /// <summary>
        /// Camera focus from before the first of a chain of visits; Leave returns the camera to it.
        /// </summary>
        private static Vector3 backFocus;
        /// <summary>
        /// Colliders that were enabled and not triggers in the prefab, collected by Ghost and
        /// switched by Solidify.
        /// </summary>
        private static readonly List<Collider> solid = new List<Collider>();
        /// <summary>
        /// The first Animator of each copied door, opened by OpenDoors.
        /// </summary>
        private static readonly List<Animator> doors = new List<Animator>();
        /// <summary>
        /// Cache of the last spot FindSpot chose, valid for the same world key and for any
        /// requested half no larger than spotHalf.
        /// </summary>
        private static string spotWorld;
        private static Vector3 spotCache;
        private static float spotHalf;
        /// <summary>
        /// True between ZoneSpawnBegin and ZoneSpawnEnd; Tick ends it on the next frame so the
        /// collider is never left off.
        /// </summary>
        private static bool zoneSpawning;
        private static bool collWasOn;
        /// <summary>
        /// Grid heights after the edge sinking in BuildTerrain, row-major N by N; HeightAt reads
        /// it.
        /// </summary>
        private static float[] shaped;
        /// <summary>
        /// Owned here: created in TerrainMaterial and destroyed in Leave.
        /// </summary>
        private static Texture2D paintTex;
        private static Mesh terrainMesh;
        private static Material terrainMat;
        /// <summary>
        /// Reflection handles to Heightmap's renderer and paint-mask fields, looked up lazily by
        /// whichever of DebugHeightmap, ApplyBlock or TerrainMaterial runs first.
        /// </summary>
        private static System.Reflection.FieldInfo fRenderer;
        private static System.Reflection.FieldInfo fPaint;
        /// <summary>
        /// Reused by every ApplyBlock call and cleared each time before it is filled.
        /// </summary>
        private static MaterialPropertyBlock block;
        /// <summary>
        /// Size in metres of the grid that groups ungrouped pieces; it is also the smallest clamp
        /// radius in ClampFocus and the inner end of the fade in CloudAt.
        /// </summary>
        private const float MergeCell = 20f;
        /// <summary>
        /// Static ZNetView flag that Ghost sets around Instantiate.
        /// </summary>
        private static System.Reflection.FieldInfo fForce;

        /// <summary>
        /// True from a successful Enter until Leave.
        /// </summary>
        public static bool Active { get; private set; }
        /// <summary>
        /// True while Spawn is still placing objects.
        /// </summary>
        public static bool Loading { get; private set; }

        // Shows the town of a snapshot out at sea; returns null on success, an error text otherwise.
        public static string Enter(Social.Card owner, Social.WorldCard w, byte[] data, bool local = false)
        {
            // Refuses to run outside the normal city view; Leave(false) clears any earlier visit
            // without moving the camera.
            if (!AnnoMode.Active || AnnoMode.Creator || AnnoMode.Instance == null) { Leave(false); return L.T("Open the city view first"); }
            string err;
            // Read gives null and puts the reason in err, and that text becomes Enter's result.
            var s = SocialSnap.Read(data, out err); if (s == null) return err;

            // The town is shown where there is open sea; the buildings' extent decides how much of it must be sea.
            float size = 40f; for (int i2 = 0; i2 < s.Builds.Count; i2++) size = Mathf.Max(size, Mathf.Abs(s.Builds[i2].X) + 30f, Mathf.Abs(s.Builds[i2].Z) + 30f);
            Vector3 pick;
            // The whole patch is the snapshot's half plus 60; the core that must be sea under the
            // buildings is the extent capped at that same size, so it never exceeds the patch.
            if (!FindSpot(s.Half + 60f, Mathf.Min(size, s.Half + 60f), out pick)) return L.T("There is no open sea in your world to show the town");
            bool keepHome = Active; Vector3 saved = backFocus;   // entering one town from another must not lose the camera home spot
            // Leave resets backFocus-related state, which is why Active and backFocus were
            // captured first.
            if (Active) Leave(false);

            Owner = owner;
            World = w;
            Snap = s;
            Spot = new Vector3(pick.x, 0f, pick.z); // y follows the terrain
            Active = true;
            Loading = true;
            LoadProgress = 0f;
            Shown = 0;
            Version++;
            // Only the first visit of a chain records the city focus; later visits keep the saved
            // one.
            backFocus = keepHome ? saved : AnnoMode.Focus;
            root = new GameObject("SocialVisit");
            // Placing the root at Spot lets the terrain child sit at local origin with vertices
            // from -Half to +Half.
            root.transform.position = Spot;

            // A failed terrain is only logged; the visit goes on without ground mesh or collider.
            try { BuildTerrain(s); } catch (Exception e) { Plugin.Warn("Social: terrain of the visit failed: " + e); }
            AnnoMode.Instance.PrepareVisit();
            // Aims at the ground under the town centre; the distance is Half × 1.2 clamped to
            // 90..260, so Half 100 gives 120 and Half 300 gives 260.
            AnnoMode.RemoteCamera(new Vector3(Spot.x, HeightAt(0f, 0f), Spot.z), Mathf.Clamp(s.Half * 1.2f, 90f, 260f), float.NaN);
            // Spawn spreads instantiation over many frames; Loading stays true until it ends.
            co = AnnoMode.Instance.StartCoroutine(Spawn(s));
            Boosted.Clear(); BoostsLeft = -1;
            // Boost info is asked only for a town from the network, with buildings, that is not
            // the player's own.
            if (!local && s.Builds.Count > 0 && (Social.Mine == null || owner.id != Social.Mine.id))
            {
                Social.BoostInfo(owner, w, delegate (System.Collections.Generic.List<int> mine, int left)
                { if (Owner != owner) return; Boosted.Clear(); foreach (int gi in mine) Boosted.Add(gi); BoostsLeft = left; });
            }
            Features.Use("social.visit");
            return null;
        }

        public static void Leave(bool cameraHome = true)
        {
            // The walk state is read before Stop so the walker can be brought back even when no
            // town is shown.
            bool wasWalk = VisitWalk.On;
            VisitWalk.Stop();
            if (!Active && root == null) { if (wasWalk) AnnoMode.BackFromVisitWalk(); return; }
            Active = false;
            Loading = false;
            Version++;
            // Stopped before the root is destroyed; Spawn also checks Active and root on each
            // object.
            if (co != null && AnnoMode.Instance != null) { try { AnnoMode.Instance.StopCoroutine(co); } catch (Exception e) { Plugin.Quiet(e, "SocialVisit.Stop"); } }
            co = null;
            if (coll != null) coll.enabled = false;     // before the destroys, so a character letting go of it has nothing there
            // Clears the merged pieces that MergeGhost registered with CityMesh.
            CityMesh.GhostClear();
            // Destroy takes effect at the end of the frame, so the fields are nulled now and every
            // query sees no visit at once.
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null; coll = null; terrainR = null;
            Snap = null;
            // The listed colliders and animators go with the root, so the lists are emptied rather
            // than walked.
            solid.Clear(); doors.Clear();
            if (paintTex != null) { UnityEngine.Object.Destroy(paintTex); paintTex = null; }
            if (terrainMesh != null) { UnityEngine.Object.Destroy(terrainMesh); terrainMesh = null; }
            if (terrainMat != null) { UnityEngine.Object.Destroy(terrainMat); terrainMat = null; }
            // A walking visitor is returned by BackFromVisitWalk instead of a camera move.
            if (wasWalk) { AnnoMode.BackFromVisitWalk(); return; }
            if (cameraHome && AnnoMode.Active)
            {
                // back where the city view was, unless that is far from the host's own city
                Vector3 home = AnnoWorld.Home;
                // Returns to the saved focus only when it lies within 400 m of home on the ground
                // plane; a focus 650 m away sends the camera home.
                AnnoMode.RemoteCamera(FlatDist(backFocus, home) < 400f ? backFocus : home, 0f, float.NaN);
            }
        }

        private static float FlatDist(Vector3 a, Vector3 b)
        {
            // Distance on the ground plane; heights are ignored.
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        // Called every frame while a visit is shown.
        public static void Tick()
        {
            if (!Active) return;
            if ((!AnnoMode.Active && !VisitWalk.On) || AnnoMode.Creator || root == null) { Leave(false); return; }   // creator/level/city view took over
            if (zoneSpawning) ZoneSpawnEnd();   // safety: never leave the collider off
            // ApplyBlock reads the host terrain's property block, which can change as zones load,
            // so it is copied again every two seconds.
            if (terrainR != null && Time.unscaledTime > blockT) { blockT = Time.unscaledTime + 2f; ApplyBlock(); }   // refreshed every two seconds
            // the terrain collider waits until the zones around the focus are loaded
            if (coll != null && !coll.enabled && !zoneSpawning && ZoneSystem.instance != null)
            {
                // Zones are probed around the city-view focus, else the local player, else the
                // town centre.
                Vector3 probe = AnnoMode.Active ? AnnoMode.Focus : (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Spot);
                bool loaded = true;
                // Tests a 3 by 3 pattern of points 32 m apart around the probe; the loops stop at
                // the first unloaded zone and the collider stays off.
                for (int dx = -1; dx <= 1 && loaded; dx++) for (int dz = -1; dz <= 1 && loaded; dz++)
                    loaded = ZoneSystem.instance.IsZoneLoaded(probe + new Vector3(dx * 32f, 0f, dz * 32f));
                if (loaded) coll.enabled = true;
            }
            VisitWalk.Tick();
        }

        // Keeps a pan or pick inside the town (it has a border).
        public static Vector3 ClampFocus(Vector3 f)
        {
            if (!Active || Snap == null) return f;
            // Keeps focus 30 m inside the border, but never closer than 20 m to the centre; Half
            // 100 gives r 70, so focus stays within Spot ± 70 on both axes.
            float r = Mathf.Max(20f, Snap.Half - 30f);
            f.x = Mathf.Clamp(f.x, Spot.x - r, Spot.x + r);
            f.z = Mathf.Clamp(f.z, Spot.z - r, Spot.z + r);
            return f;
        }

        // World (x,z) -> ground height of the shown town (and whether that (x,z) is on it).
        public static bool Height(float x, float z, out float h)
        {
            h = 0f;
            // Outside a visit the answer is false with h 0.
            if (!Active || Snap == null) return false;
            float lx = x - Spot.x, lz = z - Spot.z;
            // The footprint is a square of ±Half around Spot in local x and z.
            if (Mathf.Abs(lx) > Snap.Half || Mathf.Abs(lz) > Snap.Half) return false;
            h = HeightAt(lx, lz);
            return true;
        }

        // Ground under a local point.
        public static float GroundAt(float lx, float lz)
        {
            // No bounds test here; HeightAt clamps its grid indices, so points outside the square
            // get the height of the nearest edge cells.
            return HeightAt(lx, lz);
        }

        // While the host's zones spawn, the visit's terrain collider is switched off.
        public static void ZoneSpawnBegin()
        {
            // A second Begin before End is ignored, so the first recorded state is kept.
            if (zoneSpawning) return;
            zoneSpawning = true;
            // Remembers whether the collider was on, so End switches back on only what Begin
            // switched off.
            collWasOn = coll != null && coll.enabled;
            if (collWasOn) coll.enabled = false;
        }

        public static void ZoneSpawnEnd()
        {
            if (!zoneSpawning) return;
            zoneSpawning = false;
            // A collider that Tick had not yet switched on stays off; Tick switches it on later
            // once zones are loaded.
            if (collWasOn && coll != null) coll.enabled = true;
            collWasOn = false;
        }

        // The drawn terrain has collision again (a visit that has only just arrived has not).
        public static bool GroundReady => coll != null && coll.enabled;

        public static bool Covers(Vector3 p)
        {
            var s = Snap;
            // Snap is read once into a local; the square test allows 2 m beyond the footprint.
            return Active && s != null && Mathf.Abs(p.x - Spot.x) <= s.Half + 2f && Mathf.Abs(p.z - Spot.z) <= s.Half + 2f;
        }

        // Part of the drawn town (pieces, terrain)?
        public static bool IsPart(GameObject go)
        { return go != null && root != null && go.transform.IsChildOf(root.transform); }

        // How many of the visited town's colliders and doors there are.
        public static int SolidCount => solid.Count;
        public static int DoorCount => doors.Count;

        // Turns the visited town's own pieces walkable or back.
        public static void Solidify(bool on)
        {
            // Skips destroyed colliders and writes only those whose state differs.
            for (int i = 0; i < solid.Count; i++) if (solid[i] != null && solid[i].enabled != on) solid[i].enabled = on;
        }
        public static void OpenDoors() { for (int i = 0; i < doors.Count; i++) OpenDoor(doors[i]); }   // the visited town's own doors, open
        /// <summary>
        /// Sets the integer parameter "state" to 1 only when the animator has one of that name and
        /// type; any error is logged quietly.
        /// </summary>
        private static void OpenDoor(Animator a)
        {
            if (a == null) return;
            try
            {
                foreach (var par in a.parameters)
                    if (par.name == "state" && par.type == AnimatorControllerParameterType.Int) { a.SetInteger("state", 1); break; }
            }
            catch (Exception e) { Plugin.Quiet(e, "SocialVisit.Door"); }
        }

        // Snaps a point inside the footprint to its grid cell (assumes Covers).
        public static int Cell(float lx, float lz)
        { var s = Snap; int cx = Mathf.Clamp(Mathf.RoundToInt((lx + s.Half) / SocialSnap.Step), 0, s.N - 1), cz = Mathf.Clamp(Mathf.RoundToInt((lz + s.Half) / SocialSnap.Step), 0, s.N - 1); return cz * s.N + cx; }
        /// <summary>
        /// The snapshot's biome byte is clamped into the Biomes table, so an out-of-range value
        /// takes the last entry.
        /// </summary>
        public static Heightmap.Biome BiomeAt(int cell)
        { var s = Snap; return SocialSnap.Biomes[Mathf.Clamp(s.B[cell], 0, SocialSnap.Biomes.Length - 1)]; }
        /// <summary>
        /// Paint holds three bytes per cell; a cell counts as cleared when any of them is above
        /// 127.
        /// </summary>
        public static bool ClearedAt(int cell)
        { var p = Snap.Paint; int o = cell * 3; return p[o] > 127 || p[o + 1] > 127 || p[o + 2] > 127; }

        // How much of the town shows: the ground inside the footprint, dissolving into the sea at the edge.
        public static float CloudAt(float x, float z)
        {
            // Without a snapshot the answer is 1.
            var s = Snap; if (s == null) return 1f;
            // Square distance: the larger of the x and z offsets from the centre.
            float d = Mathf.Max(Mathf.Abs(x - Spot.x), Mathf.Abs(z - Spot.z));
            // Rises smoothly from 0 to 1 between Half-70 and Half-20; with Half 100 it is 0 up to
            // 30 m, 0.5 at 55 m and 1 from 80 m.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(s.Half - 70f, s.Half - 20f, d));
        }

        // Where a softening piece settles: the ground inside, and never below the sea outside.
        public static float CloudGround(float x, float z)
        {
            // Off the footprint, the answer is the host's water level.
            float ground; if (!Height(x, z, out ground)) return AnnoWorld.Water;
            return Mathf.Max(ground, AnnoWorld.Water);
        }

        private static float HeightAt(float lx, float lz)
        {
            var s = Snap;
            // 30 is returned when there is no snapshot or no shaped terrain.
            if (s == null || shaped == null) return 30f;
            // Grid points are 2 m apart from -Half; with Half 100 and lx = 3 the grid x is 51.5,
            // so x0 = 51 and fx = 0.5.
            float gx = (lx + s.Half) / SocialSnap.Step, gz = (lz + s.Half) / SocialSnap.Step;
            // Clamping x0 and z0 to N-2 keeps x0+1 and z0+1 inside the grid; with the fractions
            // clamped to 0..1, points past an edge take the edge heights.
            int x0 = Mathf.Clamp(Mathf.FloorToInt(gx), 0, s.N - 2), z0 = Mathf.Clamp(Mathf.FloorToInt(gz), 0, s.N - 2);
            float fx = Mathf.Clamp01(gx - x0), fz = Mathf.Clamp01(gz - z0);
            float h00 = shaped[z0 * s.N + x0], h10 = shaped[z0 * s.N + x0 + 1], h01 = shaped[(z0 + 1) * s.N + x0], h11 = shaped[(z0 + 1) * s.N + x0 + 1];
            // Bilinear blend of the four corner heights, first along x, then along z.
            return Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fz);
        }

        // The visiting terrain, read from the scene: its shader, textures and keywords.
        public static string Debug()
        {
            // Summarises the visit terrain's material: shader name, collider state, every texture
            // slot with its size, and the keywords.
            if (root == null) return "no visit";
            var tr = root.transform.Find("Terrain");
            var mr = tr != null ? tr.GetComponent<MeshRenderer>() : null;
            if (mr == null || mr.sharedMaterial == null) return "no terrain";
            var m = mr.sharedMaterial;
            var sb = new System.Text.StringBuilder("shader=" + (m.shader != null ? m.shader.name : "-") + " collider=" + (coll != null && coll.enabled));
            foreach (string prop in m.GetTexturePropertyNames())
            {
                var t = m.GetTexture(prop);
                sb.Append(" " + prop + "=" + (t != null ? t.name + "(" + t.width + "x" + t.height + ")" : "-"));
            }
            sb.Append(" kw=" + string.Join(",", m.shaderKeywords));
            return sb.ToString();
        }
        /// <summary>
        /// Debug probe: "n.on" or "n.off" toggles the terrain renderer, "n.name=value" sets one
        /// float on its property block, and the other modes act before the common summary is
        /// returned.
        /// </summary>
        public static string DebugTerrain(string mode, Vector3 realAt)
        {
            if (root == null) return "no visit";
            var tr = root.transform.Find("Terrain");
            var mr = tr != null ? tr.GetComponent<MeshRenderer>() : null;
            var mf = tr != null ? tr.GetComponent<MeshFilter>() : null;
            if (mr == null || mf == null) return "no terrain";
            if (mode.Length > 2 && mode[0] == 'n' && mode[1] == '.')
            {
                string prop = mode.Substring(2);
                if (prop == "off" || prop == "on") { mr.enabled = prop == "on"; return "renderer " + prop; }
                int split = prop.IndexOf('=');
                if (split <= 0) return "use n.prop=value";
                float v;
                // Parsed with the invariant culture, so "0.5" works under any locale.
                if (!float.TryParse(prop.Substring(split + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v))
                    return "bad value";
                var raw = new MaterialPropertyBlock();
                mr.GetPropertyBlock(raw);
                raw.SetFloat(prop.Substring(0, split), v);
                mr.SetPropertyBlock(raw);
                return "set " + prop.Substring(0, split) + " visible=" + mr.isVisible;
            }
            if (mode == "block")
            {
                ApplyBlock();
            }
            else if (mode == "tan")
            {
                // Recomputes tangents on the shared terrain mesh.
                mf.sharedMesh.RecalculateTangents();
            }
            else if (mode == "alpha")
            {
                if (paintTex != null)
                {
                    var px = paintTex.GetPixels32();
                    // TerrainMaterial writes the paint texture with alpha 0; this mode sets every
                    // texel's alpha to 255.
                    for (int i = 0; i < px.Length; i++) px[i].a = 255;
                    paintTex.SetPixels32(px);
                    paintTex.Apply();
                }
            }
            else if (mode == "copy")
            {
                // Copies the property block of the host heightmap found at realAt onto the visit
                // terrain, keeping the visit's own paint mask.
                var real = Heightmap.FindHeightmap(realAt);
                var rr = real != null && fRenderer != null ? fRenderer.GetValue(real) as MeshRenderer : null;
                if (rr == null) return "no real heightmap at " + realAt;
                var raw = new MaterialPropertyBlock();
                rr.GetPropertyBlock(raw);
                if (paintTex != null) raw.SetTexture("_ClearedMaskTex", paintTex);
                mr.SetPropertyBlock(raw);
            }
            else if (mode == "real")
            {
                var real = Heightmap.FindHeightmap(realAt);
                var rr = real != null && fRenderer != null ? fRenderer.GetValue(real) as MeshRenderer : null;
                if (rr == null) return "no real heightmap at " + realAt;
                // Replaces the visit terrain's material with the host heightmap's shared one.
                mr.sharedMaterial = rr.sharedMaterial;
            }
            var mesh = mf.sharedMesh;
            return "terrain " + mode +
                " bounds=" + mr.bounds + " visible=" + mr.isVisible + " enabled=" + mr.enabled + " active=" + tr.gameObject.activeInHierarchy +
                " layer=" + LayerMask.LayerToName(tr.gameObject.layer) + " verts=" + mesh.vertexCount +
                " shader=" + mr.sharedMaterial.shader.name + " pb=" + mr.HasPropertyBlock();
        }
        /// <summary>
        /// Dumps a host heightmap at a point: renderer, mesh data, property-block textures, every
        /// shader property, the visit terrain, and the biome colours; it also fills fRenderer and
        /// fPaint if empty.
        /// </summary>
        public static string DebugHeightmap(Vector3 at)
        {
            var hm = Heightmap.FindHeightmap(at);
            if (hm == null) return "no heightmap at " + at;
            if (fRenderer == null)
            {
                fRenderer = AccessTools.Field(typeof(Heightmap), "m_meshRenderer");
                fPaint = AccessTools.Field(typeof(Heightmap), "m_paintMask");
            }
            var hmr = fRenderer != null ? fRenderer.GetValue(hm) as MeshRenderer : null;
            var sb = new System.Text.StringBuilder("hm " + hm.name + " pos=" + hm.transform.position +
                " renderer=" + (hmr != null ? hmr.name + " go=" + hmr.gameObject.name +
                    " layer=" + LayerMask.LayerToName(hmr.gameObject.layer) + " pos=" + hmr.transform.position +
                    " scale=" + hmr.transform.lossyScale + " bounds=" + hmr.bounds + " pb=" + hmr.HasPropertyBlock()
                    : "-"));
            var mf = hmr != null ? hmr.GetComponent<MeshFilter>() : null;
            var hmMesh = mf != null ? mf.sharedMesh : null;
            if (hmMesh != null)
            {
                var verts = hmMesh.vertices;
                var cols = hmMesh.colors32;
                var uv = new System.Collections.Generic.List<UnityEngine.Vector2>();
                hmMesh.GetUVs(0, uv);
                var uv1 = new System.Collections.Generic.List<UnityEngine.Vector4>();
                hmMesh.GetUVs(1, uv1);
                var uv2 = new System.Collections.Generic.List<UnityEngine.Vector4>();
                hmMesh.GetUVs(2, uv2);
                // Min and Max are computed only when there are vertices, since Enumerable.Min and
                // Max throw on an empty sequence.
                float minY = verts.Length == 0 ? 0f : System.Linq.Enumerable.Min(verts, x => x.y), maxY = verts.Length == 0 ? 0f : System.Linq.Enumerable.Max(verts, x => x.y);
                sb.Append(" | mesh v=" + verts.Length + " y=" + minY.ToString("F1") + ".." + maxY.ToString("F1")
                    + " v0=" + (verts.Length != 0 ? verts[0].ToString() : "")
                    + " v1=" + (verts.Length > 1 ? verts[1].ToString() : "")
                    + " colors=" + cols.Length + " c0=" + (cols.Length != 0 ? cols[0].ToString() : "")
                    + " c-mid=" + (cols.Length != 0 ? cols[cols.Length / 2].ToString() : "")
                    + " uv0=" + uv.Count + " " + (uv.Count > 1 ? uv[0] + " " + uv[1] + " last " + uv[uv.Count - 1] : "")
                    + " uv1=" + uv1.Count
                    + " uv2=" + uv2.Count + " tangents=" + hmMesh.tangents.Length + " sub=" + hmMesh.subMeshCount);
            }
            var block = new MaterialPropertyBlock();
            if (hmr != null && hmr.HasPropertyBlock())
            {
                hmr.GetPropertyBlock(block);
                // Only this fixed list of texture names is looked up in the property block.
                foreach (string prop in new[] { "_ClearedMaskTex", "_HeightTex", "_Heights", "_MainTex", "_TerrainHeights", "_HeightmapTex" })
                {
                    var t = block.GetTexture(prop);
                    if (t != null) sb.Append(" mpb." + prop + "=" + t.name + "(" + t.width + "x" + t.height + ")");
                }
            }
            if (hmr != null && hmr.sharedMaterial != null)
            {
                var mat = hmr.sharedMaterial;
                sb.Append(" | mat " + mat.name + " queue=" + mat.renderQueue);
                int n = mat.shader.GetPropertyCount();
                for (int i = 0; i < n; i++)
                {
                    string pn = mat.shader.GetPropertyName(i);
                    var pt = mat.shader.GetPropertyType(i);
                    // Texture properties print their name, colours and vectors print the vector,
                    // everything else prints as a float.
                    string val = pt == UnityEngine.Rendering.ShaderPropertyType.Texture ? (mat.GetTexture(pn) != null ? mat.GetTexture(pn).name : "-")
                        : pt == UnityEngine.Rendering.ShaderPropertyType.Color || pt == UnityEngine.Rendering.ShaderPropertyType.Vector ? mat.GetVector(pn).ToString()
                        : mat.GetFloat(pn).ToString("0.###");
                    sb.Append(" " + pn + "=" + val);
                }
            }
            if (root != null)
            {
                var tr = root.transform.Find("Terrain");
                var mr2 = tr != null ? tr.GetComponent<MeshRenderer>() : null;
                if (mr2 != null) sb.Append(" | visit terrain bounds=" + mr2.bounds + " visible=" + mr2.isVisible + " layer=" + LayerMask.LayerToName(mr2.gameObject.layer));
            }
            sb.Append(" | biome colors " + string.Join(" ",
                System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(BiomeColors(), x => x.ToString()))) +
                " via=" + (AccessTools.Method(typeof(Heightmap), "GetBiomeColor", new[] { typeof(Heightmap.Biome) }) != null));
            return sb.ToString();
        }

        // Read-only probe for the distant Heightmap LOD branch. It never changes render state.
        public static string DebugLod()
        {
            // Errors are caught and appended to the text rather than thrown.
            var sb = new System.Text.StringBuilder();
            try
            {
                // Lists Heightmap fields whose names mention lod, hide, dist or fade; only static
                // ones have their values printed.
                foreach (var f in typeof(Heightmap).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    string n = f.Name.ToLowerInvariant();
                    if (n.Contains("lod") || n.Contains("hide") || n.Contains("dist") || n.Contains("fade"))
                    {
                        object v = f.IsStatic ? f.GetValue(null) : null;
                        sb.Append(" HM." + f.Name + (f.IsStatic ? "=" + v : "") + ";");
                    }
                }
                Heightmap far = null;
                // FindObjectsOfTypeAll also returns prefabs and assets, so the scene-validity test
                // keeps only a distant heightmap that lives in a loaded scene.
                foreach (var h in Resources.FindObjectsOfTypeAll<Heightmap>())
                    if (h != null && h.IsDistantLod && h.gameObject.scene.IsValid()) { far = h; break; }
                if (far != null)
                {
                    sb.Append(" | distant " + far.name + " pos=" + far.transform.position + " active=" + far.isActiveAndEnabled);
                    foreach (var f in typeof(Heightmap).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                    {
                        var v = f.GetValue(far);
                        // Skips nulls, Unity objects and collections, so only plain values are
                        // printed.
                        if (v == null || v is UnityEngine.Object || v is System.Collections.ICollection) continue;
                        sb.Append(" " + f.Name + "=" + v + ";");
                    }
                    var mr = fRenderer != null ? fRenderer.GetValue(far) as MeshRenderer : null;
                    if (mr != null)
                    {
                        sb.Append(" mat=" + (mr.sharedMaterial != null ? mr.sharedMaterial.name : "-") +
                            " pb=" + mr.HasPropertyBlock() + " layer=" + LayerMask.LayerToName(mr.gameObject.layer));
                        if (mr.HasPropertyBlock())
                        {
                            var raw = new MaterialPropertyBlock();
                            mr.GetPropertyBlock(raw);
                            sb.Append(" pb.lod=" + raw.GetFloat("_IsDistantLod") + " pb.hide=" + raw.GetFloat("_LodHideModifier"));
                        }
                        if (mr.sharedMaterial != null)
                            sb.Append(" m.lod=" + mr.sharedMaterial.GetFloat("_IsDistantLod") + " m.hide=" + mr.sharedMaterial.GetFloat("_LodHideModifier") +
                                " kw=" + string.Join(",", mr.sharedMaterial.shaderKeywords));
                    }
                }
                else sb.Append(" | no distant heightmap");
                // TerrainLod is looked up by name; without an instance in the scene its instance
                // fields print empty.
                var type = AccessTools.TypeByName("TerrainLod");
                if (type != null)
                {
                    sb.Append(" | TerrainLod");
                    var comp = UnityEngine.Object.FindObjectOfType(type);
                    foreach (var f in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                    {
                        object v = f.IsStatic ? f.GetValue(null) : comp != null ? f.GetValue(comp) : null;
                        sb.Append(" " + f.Name + "=" + (v is UnityEngine.Object o ? o.name : v) + ";");
                    }
                }
                // Reads a fixed list of global shader floats and prints only those that are not
                // zero.
                foreach (string p in new[] { "_LodHideDistance", "_TerrainLodDistance", "_LodDistance", "_HeightmapLodDistance", "_LodHideRange", "_DistantLodDistance", "_TerrainLodHideDistance", "_LodFadeDistance", "_LodHideStart", "_LodHideEnd", "_TerrainHideDistance", "_HideDistance" })
                {
                    float g = Shader.GetGlobalFloat(p);
                    if (g != 0f) sb.Append(" G." + p + "=" + g);
                }
            }
            catch (Exception e) { sb.Append(" error " + e.Message); }
            return sb.ToString();
        }

        // A patch of sea with nothing of the host's in it, far out from home.
        private static bool FindSpot(float half, float core, out Vector3 spot)
        {
            spot = Vector3.zero;
            var wg = WorldGenerator.instance; if (wg == null) return false;
            string worldKey = AnnoWorld.Key ?? "";
            // Reuses the cached spot for the same world when it was found for a patch at least as
            // large.
            if (spotWorld == worldKey && spotHalf >= half) { spot = spotCache; return true; }
            Vector3 home = AnnoWorld.Home; float water = AnnoWorld.Water;
            // rings around home, far out
            var cand = new List<Vector3>();
            // Candidates lie on rings 2,500 to 9,000 m from home, 250 m apart: 27 rings.
            for (float radius = 2500f; radius <= 9000f; radius += 250f)
            {
                // About one point per 250 m of circumference, kept within 24..240; radius 2,500
                // gives 63 points and 9,000 gives 226.
                int steps = Mathf.Clamp(Mathf.RoundToInt(2f * Mathf.PI * radius / 250f), 24, 240);
                for (int i = 0; i < steps; i++)
                {
                    // Each ring is turned by radius × 0.013 degrees (32.5° at 2,500 m), so points
                    // on neighbouring rings do not line up.
                    float ang = ((360f * i / steps) + radius * 0.013f) * Mathf.Deg2Rad;
                    var c = new Vector3(home.x + Mathf.Cos(ang) * radius, 0f, home.z + Mathf.Sin(ang) * radius);
                    var pos = new Vector2(c.x, c.z);
                    // Points too near the world's edge are dropped; the margin is the smaller of
                    // half and core + 100.
                    if (pos.magnitude > WorldModel.WorldRadius - Mathf.Min(half, core + 100f)) continue;
                    if (NearMine(c, half)) continue;
                    cand.Add(c);
                }
            }
            // a patch that is deep sea everywhere, deeper first
            foreach (float depth in new[] { 18f, 10f })
                foreach (var c in cand)
                    if (OpenSea(wg, c, half, water, depth)) { spotWorld = worldKey; spotCache = c; spotHalf = half; spot = c; return true; }
            // otherwise the patch with the most sea under the buildings and around them
            float best = -1f; float bestCoreSea = 0f; Vector3 pick = Vector3.zero;
            foreach (var c in cand)
            {
                // Fallback: the centre must be at least 4 m under water; coreSea is the sea share
                // over the buildings' core on a 5 by 5 grid.
                if (!DeepSea(wg, c.x, c.z, water, 4f)) continue;
                float coreSea = SeaShare(wg, c, core, water, 5);
                // Cover adds at most 0.25, so a candidate whose coreSea share is already 0.25
                // below the best score cannot win and skips the costlier 9 by 9 sampling.
                if (coreSea + 0.25f < best) continue;
                float cover = SeaShare(wg, c, half, water, 9);
                // Sea under the buildings counts four times as much as sea over the whole patch;
                // coreSea 0.8 and cover 0.6 score 0.95.
                float score = coreSea + 0.25f * cover;
                if (score <= best) continue;
                best = score; bestCoreSea = coreSea; pick = c;
                // Full sea under the core and at least 97% over the patch ends the search early.
                if (coreSea >= 1f && cover >= 0.97f) break;
            }
            // Any candidate with a deep centre scores at least 0, so this fails only when none has
            // one; a failure is not cached.
            if (best >= 0f)
            {
                Plugin.Log("[Social] visit spot for a town of " + (2f * half).ToString("0") + " m: " + Mathf.RoundToInt(bestCoreSea * 100f) + "% sea under the buildings, score " + best.ToString("0.00"));
                spotWorld = worldKey; spotCache = pick; spotHalf = half; spot = pick; return true;
            }
            Plugin.Log("[Social] no open sea for a visit: town " + (2f * half).ToString("0") + " m (buildings " + (2f * core).ToString("0") + " m), home " + home.x.ToString("0") + "," + home.z.ToString("0"));
            return false;
        }

        // All sampled points deep in open sea, at least `depth` below the water level.
        private static bool OpenSea(WorldGenerator wg, Vector3 c, float half, float water, float depth)
        {
            // The centre is tested first, then a 7 by 7 grid over the square including edges and
            // corners, spaced 2·half/6 apart (53.3 m for half 160).
            if (!DeepSea(wg, c.x, c.z, water, depth)) return false;
            for (int i = 0; i < 7; i++) for (int j = 0; j < 7; j++)
            {
                float x = c.x - half + (2f * half) * i / 6f, z = c.z - half + (2f * half) * j / 6f;
                if (!DeepSea(wg, x, z, water, depth)) return false;
            }
            return true;
        }
        // Share of an n by n grid of sample points over the patch that is deep sea.
        private static float SeaShare(WorldGenerator wg, Vector3 c, float h, float water, int n)
        {
            // Samples an n by n grid from c-h to c+h, spaced 2h/(n-1), each needing 4 m of depth;
            // with n = 5, 20 sea points give 0.8.
            int sea = 0;
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
                if (DeepSea(wg, c.x - h + (2f * h) * i / (n - 1), c.z - h + (2f * h) * j / (n - 1), water, 4f)) sea++;
            return (float)sea / (n * n);
        }
        private static bool NearMine(Vector3 c, float half)
        {
            // A candidate is too near when any of the player's buildings that has Z set lies
            // within half + 100 m on the ground plane.
            for (int i = 0; i < Ledger.Buildings.Count; i++) { var b = Ledger.Buildings[i]; if (b.Z == null) continue; if (FlatDist(b.Pos, c) < half + 100f) return true; }
            return false;
        }

        private static bool DeepSea(WorldGenerator wg, float x, float z, float water, float depth)
        {
            // Deep sea means the Ocean biome and terrain at least `depth` below the water level.
            return wg.GetBiome(x, z, 0.02f, false) == Heightmap.Biome.Ocean && wg.GetHeight(x, z) <= water - depth;
        }

        // ------------------------------------------------------------- terrain

        // One terrain mesh from the snapshot's heights and biomes, sinking below the sea towards its edge.
        private static void BuildTerrain(SocialSnap.Snap s)
        {
            // Grid spacing is 2 m, matching Cell, HeightAt and the 2 m step in the snapshot's
            // sampling.
            int n = s.N; float half = s.Half, st = SocialSnap.Step, water = s.Water;

            shaped = new float[n * n];
            for (int z = 0; z < n; z++) for (int x = 0; x < n; x++)
            {
                // Distance in metres from this grid point to the nearest border of the square.
                float fromEdge = Mathf.Min(Mathf.Min(x, n - 1 - x), Mathf.Min(z, n - 1 - z)) * st;
                float h = s.H[z * n + x];
                // Within 34 m of the border the height is blended towards 28 m below the water:
                // exactly that at the edge, halfway at 17 m, the snapshot height from 34 m in.
                if (fromEdge < 34f) h = Mathf.Lerp(water - 28f, h, Mathf.SmoothStep(0f, 1f, fromEdge / 34f));
                shaped[z * n + x] = h;
            }

            var verts = new Vector3[n * n]; var colors = new Color32[n * n]; var uv = new Vector2[n * n];
            var cols = BiomeColors();
            for (int z = 0; z < n; z++) for (int x = 0; x < n; x++)
            {
                int i = z * n + x;
                // Vertices are local to the Terrain object, spanning -Half to -Half + 2(N-1) on x
                // and z.
                verts[i] = new Vector3(-half + x * st, shaped[i], -half + z * st);
                // The biome is carried in the vertex colour through the same clamp as BiomeAt.
                colors[i] = cols[Mathf.Clamp(s.B[i], 0, cols.Length - 1)];
                // UVs run 0..1 across the grid, so one paint texel matches one grid point.
                uv[i] = new Vector2((float)x / (n - 1), (float)z / (n - 1));
            }
            var tris = new int[(n - 1) * (n - 1) * 6]; int t = 0;
            for (int z = 0; z < n - 1; z++) for (int x = 0; x < n - 1; x++)
            {
                int i = z * n + x, iR = i + 1, iUp = i + n, iUR = iUp + 1;
                // Two triangles per grid square, wound i, up, right and right, up, up-right.
                tris[t++] = i; tris[t++] = iUp; tris[t++] = iR;
                tris[t++] = iR; tris[t++] = iUp; tris[t++] = iUR;
            }
            var mesh = new Mesh { name = "SocialVisitTerrain" };
            terrainMesh = mesh;
            // Over 65,000 vertices the 16-bit index range is not enough; N = 256 gives 65,536 and
            // switches to 32-bit indices.
            if (n * n > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts; mesh.colors32 = colors; mesh.uv = uv; mesh.triangles = tris;
            mesh.RecalculateNormals(); mesh.RecalculateBounds();

            var go = new GameObject("Terrain");
            go.transform.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // The material can be null when neither a host heightmap nor the fallback shader is
            // found.
            mr.sharedMaterial = TerrainMaterial(s);
            terrainMat = mr.sharedMaterial;
            terrainR = mr;
            // With blockT at 0, Tick also refreshes the block on its next run.
            blockT = 0f;
            ApplyBlock();
            // Uses the "terrain" layer only when that layer exists.
            int layer = LayerMask.NameToLayer("terrain");
            if (layer >= 0) go.layer = layer;
            coll = go.AddComponent<MeshCollider>();         // walk on the visited town's own terrain (off while its zone loads)
            coll.sharedMesh = mesh;
            coll.enabled = false;
        }

        private static void ApplyBlock()
        {
            if (terrainR == null) return;
            try
            {
                // the host's own terrain at the spot first (its near mesh, not the distant LOD one), failing
                // that any of them that already carries a property block
                if (fRenderer == null) { fRenderer = AccessTools.Field(typeof(Heightmap), "m_meshRenderer"); fPaint = AccessTools.Field(typeof(Heightmap), "m_paintMask"); }
                MeshRenderer host = null;
                var near = Heightmap.FindHeightmap(Spot);
                // Prefers the near, non-LOD heightmap at the spot.
                if (near != null && !near.IsDistantLod) host = fRenderer != null ? fRenderer.GetValue(near) as MeshRenderer : null;
                if (host == null || !host.HasPropertyBlock())
                {
                    // Otherwise the first non-LOD heightmap whose renderer already has a property
                    // block.
                    foreach (var hm in Heightmap.GetAllHeightmaps())
                    {
                        if (hm == null || hm.IsDistantLod) continue;
                        var r = fRenderer != null ? fRenderer.GetValue(hm) as MeshRenderer : null;
                        if (r != null && r.HasPropertyBlock()) { host = r; break; }
                    }
                }
                if (block == null) block = new MaterialPropertyBlock();
                // Cleared first so values from an earlier host do not linger.
                block.Clear();
                // The host's per-renderer values are copied first, then the visit's paint mask is
                // laid over them.
                if (host != null && host.HasPropertyBlock()) host.GetPropertyBlock(block);
                if (paintTex != null) block.SetTexture("_ClearedMaskTex", paintTex);
                block.SetFloat("_LodHideDistance", 100000f); // keep Valheim's distant Heightmap LOD logic on its side
                terrainR.SetPropertyBlock(block);
            }
            catch (Exception e) { Plugin.Quiet(e, "SocialVisit.Block"); }
        }

        // A copy of the host's terrain material with the snapshot's own paint mask.
        private static Material TerrainMaterial(SocialSnap.Snap s)
        {
            int n = s.N;
            // One texel per grid point, clamped at the borders and filtered bilinearly.
            paintTex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "SocialVisitPaint" };
            var px = new Color32[n * n];
            // Three paint bytes per cell go to red, green and blue; alpha is 0.
            for (int i = 0; i < n * n; i++) px[i] = new Color32(s.Paint[i * 3], s.Paint[i * 3 + 1], s.Paint[i * 3 + 2], 0);
            paintTex.SetPixels32(px);
            paintTex.Apply(false, false);

            Material donor = null; Texture srcTex = null;
            try
            {
                if (fRenderer == null) { fRenderer = AccessTools.Field(typeof(Heightmap), "m_meshRenderer"); fPaint = AccessTools.Field(typeof(Heightmap), "m_paintMask"); }
                // The first non-LOD heightmap with a material is the donor, and its paint-mask
                // texture is noted so the copy can swap it out.
                foreach (var hm in Heightmap.GetAllHeightmaps())
                {
                    if (hm == null || hm.IsDistantLod) continue;
                    var r = fRenderer != null ? fRenderer.GetValue(hm) as Renderer : hm.GetComponent<Renderer>();
                    if (r == null || r.sharedMaterial == null) continue;
                    donor = r.sharedMaterial;
                    srcTex = fPaint != null ? fPaint.GetValue(hm) as Texture : null;
                    break;
                }
            }
            catch (Exception e) { Plugin.Quiet(e, "SocialVisit.Material"); }

            if (donor == null)
            {
                // Without a donor a bare material on the heightmap shader is built; if that shader
                // is missing too, the result is null.
                var sh = Shader.Find("Custom/Heightmap");
                if (sh == null) { Plugin.Warn("Social: no terrain material found"); return null; }
                return new Material(sh) { name = "SocialVisitTerrain" };
            }
            // A copy, so the host's own material is never changed.
            var m = new Material(donor) { name = "SocialVisitTerrain" };
            bool swapped = false;
            // Every slot holding the host's mask texture gets the visit's paint texture; otherwise
            // the _ClearedMaskTex slot is set when present.
            if (srcTex != null)
                foreach (string prop in m.GetTexturePropertyNames())
                    if (m.GetTexture(prop) == srcTex) { m.SetTexture(prop, paintTex); swapped = true; }
            if (!swapped && m.HasProperty("_ClearedMaskTex")) m.SetTexture("_ClearedMaskTex", paintTex);
            return m;
        }

        // Colours from the game itself when it will say, its own table otherwise.
        private static Color32[] BiomeColors()
        {
            var r = new Color32[SocialSnap.Biomes.Length];
            // Looks up a static GetBiomeColor(Biome) on Heightmap; Invoke with a null target
            // relies on it being static.
            System.Reflection.MethodInfo miColor = null;
            try { miColor = AccessTools.Method(typeof(Heightmap), "GetBiomeColor", new[] { typeof(Heightmap.Biome) }); } catch (Exception e) { Plugin.Quiet(e, "SocialVisit.BiomeColor"); }
            for (int i = 0; i < r.Length; i++)
            {
                var b = SocialSnap.Biomes[i];
                // Each entry starts from the fixed table and is replaced only when the game's
                // method returns a Color32 or a Color.
                Color32 c = Fallback(b);
                try
                {
                    if (miColor != null)
                    {
                        var v = miColor.Invoke(null, new object[] { b });
                        if (v is Color32) c = (Color32)v;
                        else if (v is Color) c = (Color32)(Color)v;
                    }
                }
                catch (Exception e) { Plugin.Quiet(e, "SocialVisit.BiomeColor"); }
                r[i] = c;
            }
            return r;
        }

        private static Color32 Fallback(Heightmap.Biome b)
        {
            // Fixed channel pattern per biome; biomes not listed get all zeros.
            switch (b)
            {
                case Heightmap.Biome.Swamp: return new Color32(255, 0, 0, 0);
                case Heightmap.Biome.Mountain: return new Color32(0, 255, 0, 0);
                case Heightmap.Biome.BlackForest: return new Color32(0, 0, 255, 0);
                case Heightmap.Biome.Plains: return new Color32(0, 0, 0, 255);
                case Heightmap.Biome.AshLands: return new Color32(255, 0, 0, 255);
                case Heightmap.Biome.DeepNorth: return new Color32(0, 255, 0, 255);
                case Heightmap.Biome.Mistlands: return new Color32(0, 0, 255, 255);
                default: return new Color32(0, 0, 0, 0);
            }
        }

        // ------------------------------------------------------------- objects

        private static System.Collections.IEnumerator Spawn(SocialSnap.Snap s)
        {
            var zns = ZNetScene.instance;
            // Prefab names are resolved through ZNetScene; those SocialSnap.Kind rates 0 stay null
            // and their objects are skipped.
            var prefabs = new GameObject[s.Prefabs.Count];
            for (int i = 0; i < prefabs.Length; i++)
            {
                var p = zns != null ? zns.GetPrefab(s.Prefabs[i]) : null;
                prefabs[i] = SocialSnap.Kind(p) != 0 ? p : null;
            }
            // Kind 1 objects come first, then each group from lowest to highest y; both sorts are
            // stable, so ties keep snapshot order.
            var objs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(s.Objs, o => SocialSnap.Kind(prefabs[o.P]) == 1 ? 0 : 1), o => o.Pos.y));
            int total = objs.Count, done = 0;
            var sw = new System.Diagnostics.Stopwatch(); sw.Start();
            foreach (var o in objs)
            {
                // Stops as soon as the visit has been left.
                if (!Active || root == null) yield break;
                var prefab = prefabs[o.P];
                if (prefab != null)
                {
                    try
                    {
                        // Placed in world space at Spot plus the snapshot offset, parented to the
                        // root.
                        var go = Ghost(prefab, root.transform, Spot + o.Pos, o.Rot);
                        // Scale is written only when it differs from one.
                        if (o.Scale != Vector3.one) go.transform.localScale = o.Scale;
                        var scaler = go.GetComponent<AnnoScaler>(); if (scaler != null) scaler.InitNow();
                        Shown++;
                        // Kind 1 copies are also handed to MergeGhost for the merged neighbourhood
                        // meshes.
                        if (SocialSnap.Kind(prefab) == 1) MergeGhost(go, o, s);
                    }
                    catch (Exception e) { Plugin.Quiet(e, "SocialVisit.Spawn"); }
                }
                done++;
                // A time budget of about 6 ms per frame; progress is published only when the
                // coroutine yields.
                if (sw.ElapsedMilliseconds > 6)
                {
                    LoadProgress = (float)done / Mathf.Max(1, total);
                    yield return null;
                    sw.Reset(); sw.Start();
                }
            }
            LoadProgress = 1f;
            // Loading ends only when every object has been handled; an early break leaves it to
            // Leave.
            Loading = false;
            Plugin.Log("Social: visiting " + s.Town + " – " + Shown + " of " + total + " objects shown");
        }

        // One visited neighbourhood piece per source group, or per grid cell when the piece has no group.
        private static void MergeGhost(GameObject g, SocialSnap.Obj o, SocialSnap.Snap s)
        {
            try
            {
                // FxLod sees every Kind 1 copy, whether or not it gets merged.
                FxLod.SeenGhost(g);
                var w = g.GetComponent<WearNTear>();
                // Only pieces with a WearNTear are merged.
                if (w == null) return;
                // G is 1-based; 0 or a value past the group list means no group.
                var grp = o.G > 0 && o.G <= s.Groups.Count ? s.Groups[o.G - 1] : null;
                // Grouped pieces are keyed by the group number and placed at the group's position
                // and yaw.
                if (grp != null) { CityMesh.GhostAdd(o.G, w, Spot + grp.Pos, Quaternion.Euler(0f, grp.Yaw, 0f)); return; }
                // Ungrouped pieces fall into 20 m cells; x = -5 gives cx = -1, whose centre is at
                // -10.
                int cx = Mathf.FloorToInt(o.Pos.x / MergeCell), cz = Mathf.FloorToInt(o.Pos.z / MergeCell);
                // Cell key is 100000 + (cx+128)·512 + (cz+128); cx -1 and cz 2 give 165154. Keys
                // stay distinct while cz+128 stays within 0..511 and stay apart from group numbers
                // below 100000.
                CityMesh.GhostAdd(100000 + (cx + 128) * 512 + (cz + 128), w,
                    Spot + new Vector3((cx + 0.5f) * MergeCell, o.Pos.y, (cz + 0.5f) * MergeCell), Quaternion.identity);
            }
            catch (Exception e) { Plugin.Quiet(e, "SocialVisit.Merge"); }
        }

        // True when the component's type or one of its base types is named SlowUpdate.
        private static bool IsSlowUpdate(MonoBehaviour mb)
        {
            // Walks the type and its base types up to MonoBehaviour, comparing only the type's
            // name.
            for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                if (t.Name == "SlowUpdate") return true;
            return false;
        }

        // A full, inert instance: its network view is never initialised.
        private static GameObject Ghost(GameObject prefab, Transform parent, Vector3 pos, Quaternion rot)
        {
            // The static flag is set just for this Instantiate and reset in finally, even if it
            // throws, so later objects initialise normally.
            if (fForce == null) fForce = AccessTools.Field(typeof(ZNetView), "m_forceDisableInit");
            if (fForce != null) fForce.SetValue(null, true);
            GameObject go;
            try { go = UnityEngine.Object.Instantiate(prefab, pos, rot, parent); }
            finally { if (fForce != null) fForce.SetValue(null, false); }
            bool walk = VisitWalk.On;
            // Includes inactive children.
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                // Only colliders enabled and not triggers are recorded; triggers stay off for
                // good.
                bool solid0 = c.enabled && !c.isTrigger;
                if (solid0) solid.Add(c);
                c.enabled = solid0 && walk;             // inert until Walk puts them back
            }
            // doors are kept so a walking visitor finds them open
            if (go.GetComponent<Door>() != null)
            {
                // Only the first Animator under a door is kept, and it is opened at once when the
                // visitor is already walking.
                var anim = go.GetComponentInChildren<Animator>(true);
                if (anim != null) { doors.Add(anim); if (walk) OpenDoor(anim); }
            }
            // Removing the Rigidbodies takes the copies out of physics simulation.
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(rb);
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // AnnoScaler stays enabled; every other script is switched off.
                if (mb is AnnoScaler) continue;
                mb.enabled = false;
                // static physics and slow-update components are destroyed outright, not just disabled
                if (mb is StaticPhysics || IsSlowUpdate(mb)) UnityEngine.Object.Destroy(mb);
            }
            // Audio sources are switched off as well.
            foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
            return go;
        }
    }
}
