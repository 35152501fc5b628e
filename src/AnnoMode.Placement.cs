/*
 * Switches the city view on and off, drives its orbit camera, and lets the player pick, preview
 * and place buildings. SetActive stores the player's pose on entry and restores it on exit through
 * ReturnViking, and it toggles the HUD, ghost mode, weather and the ghosts of queued builds. Each
 * frame, UpdateCameraControls moves the focus and zoom targets and keeps the player character near
 * a settlement anchor. ApplyCamera then turns Focus, yaw and dist into a camera pose. Select and
 * NewPlan produce a plan and its ghost; UpdatePlacement snaps, checks fog and blockers, and on
 * click calls Place → StartBuild, or ClearForBuild, which queues a PendingBuild until the Viking
 * has cleared the site.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ValheimAnno
{
    public partial class AnnoMode : MonoBehaviour
    {
        void SetActive(bool on)
        {
            // The home pose is stored only on an off→on transition while a local player exists, so
            // a second "on" call keeps the first stored position.
            if (on && !Active && Player.m_localPlayer != null)
            {
                Player pViking = Player.m_localPlayer;
                vikingHome = pViking.transform.position;
                vikingRot = pViking.transform.rotation;
                haveVikingHome = true;
                ItemRules.Snapshot(pViking); Features.Use("fix.viking_inventory");
            }
            // ReturnViking runs only on a real on→off transition and before Active is cleared.
            if (!on && Active) ReturnViking();
            if (!on) Creator = false;   // Modus aus = normales (Viking-)Spiel
            // This is computed before Active is overwritten, so CityPhysics and AnnoScaler run
            // only when the mode actually changes, not on repeated calls with the same value.
            bool changed = on != Active;
            Active = on;
            // On exit, the blocker highlights, range rings and leveling marks and plan are hidden.
            if (!on) { Blockers.Hide(); RangeRings.EndFrame(); Leveling.Marks(false); Leveling.HidePlan(); }
            // Ghosts of builds queued by ClearForBuild are visible only while the mode is on; the
            // queue itself is kept when the mode is switched off.
            foreach (PendingBuild pb in pendingBuilds)
                if (pb.Ghost != null) pb.Ghost.SetActive(on);
            if (changed) CityPhysics(on);
            // If AnnoScaler.Refresh fails, the error is logged as a warning and the rest of the
            // toggle still runs.
            if (changed) { try { AnnoScaler.Refresh(); } catch (Exception ex) { Plugin.Warn("Natur-Groesse: " + ex.Message); } }
            try { if (Player.m_localPlayer != null) Player.m_localPlayer.SetGhostMode(on); } catch (Exception ex) { Plugin.Quiet(ex, "AnnoMode.cs:313"); }
            // The HUD is visible whenever the mode is off, and while it is on only if HideHud is
            // false.
            SetHud(!on || !Plugin.HideHud.Value);
            // The forced environment is set only when ClearWeather is enabled:
            // AnnoLook.EnsureEnv() on entry, an empty name on exit. Errors are logged quietly.
            try { if (EnvMan.instance != null && Plugin.ClearWeather.Value) EnvMan.instance.SetForceEnvironment(on ? AnnoLook.EnsureEnv() : ""); } catch (Exception ex) { Plugin.Quiet(ex, "AnnoMode.cs:315"); }
            if (on)
            {
                // Current and target values start equal (focus on the player, distance 90), so the
                // view does not animate in on entry; yaw is taken from the game camera.
                Focus = focusTarget = Player.m_localPlayer.transform.position;
                yaw = GameCamera.instance.transform.eulerAngles.y;
                dist = distTarget = 90f;
                Toast((Plugin.CityMod ? "City view" : "World Edit") + "  ·  WASD move, Q/E rotate, wheel zoom");
                // The terrain tip is shown only in the city mod, only when Flat is inactive, and
                // only while flatTipShown is still unset.
                if (Plugin.CityMod && !Flat.Active && !flatTipShown)
                {
                    flatTipShown = true;
                    Toast("Tip: this world has natural Valheim terrain. Shape it with the terrain tools (hoe button) or let your Vikings level a village zone. Buildings keep the ground as it is.");
                }
            }
            else
            {
                // Going through SetTool(None) runs the cleanup of whichever tool was active.
                // baseFov stays negative until ApplyCamera has recorded it, so before that no FOV
                // is restored.
                SetTool(Tool.None);
                ClearSelection();
                Camera cam = Cam();
                if (cam != null && baseFov > 0f) cam.fieldOfView = baseFov;
            }
        }

        /// <summary>
        /// Brings the player back to the pose saved by SetActive; this is called when the mode is
        /// left.
        /// </summary>
        static void ReturnViking()
        {
            Player pl = Player.m_localPlayer;
            if (pl == null || !haveVikingHome) return;
            // The flag is cleared first, so any later call returns early until SetActive stores a
            // new home.
            haveVikingHome = false;                  // nur einmal
            // NoFallUntil is set six seconds ahead, and the fall state is reset before any move
            // happens.
            NoFallUntil = Time.time + 6f;
            ResetFall(pl);
            // If PlayerWorker holds the player, releasing it is the whole return and the player is
            // not moved.
            if (PlayerWorker.Held)
            {
                PlayerWorker.Release();
                return;
            }
            // Horizontal distance only. Example: 20 m → nothing happens; 50 m → direct placement;
            // 200 m → TeleportTo.
            float d = FlatDist(pl.transform.position - vikingHome);
            if (d < 30f) return;                     // steht schon da (z. B. gestorben & respawnt)
            if (d < 120f)
            {
                // Both the transform and the rigidbody are set, with velocity zeroed, so physics
                // does not carry old motion to the new spot.
                pl.transform.SetPositionAndRotation(vikingHome, vikingRot);
                Rigidbody b = pl.GetComponent<Rigidbody>();
                if (b != null) { b.position = vikingHome; b.velocity = Vector3.zero; }
                ResetFall(pl);
                return;
            }
            // If TeleportTo throws, MovePlayer places the player directly, lifted onto the ground
            // or the water level.
            try { pl.TeleportTo(vikingHome, vikingRot, true); }
            catch (Exception ex) { Plugin.Quiet(ex, "AnnoMode.cs:293"); MovePlayer(pl, vikingHome); }
        }

        static void SetHud(bool visible)
        {
            try
            {
                if (Hud.instance == null) return;
                // The HUD root is a private field, read here through Harmony's Traverse. A missing
                // Hud returns silently, and any error is logged quietly.
                GameObject root = Traverse.Create(Hud.instance).Field("m_rootObject").GetValue<GameObject>();
                if (root != null) root.SetActive(visible);
            }
            catch (Exception ex) { Plugin.Quiet(ex, "AnnoMode.cs:343"); }
        }

        /// <summary>
        /// Each cleanup check reads the old tool before it is reassigned. Road, CopyArea, Zone and
        /// Brush clean up even when the same tool is picked again; Place, Wall, Paste and Editor
        /// clean up only when the tool actually changes.
        /// </summary>
        void SetTool(Tool t)
        {
            if (tool == Tool.Place && t != Tool.Place) CancelPlacement();
            if (tool == Tool.Road) { Roads.HidePreview(); if (roadStarted) Roads.FreeEnd(); roadStarted = false; HideRing(); levelCells = null; }
            if (tool == Tool.Wall && t != Tool.Wall) { HideWallLine(); wallStarted = false; }
            if (tool == Tool.CopyArea) { Roads.HidePreview(); areaStarted = false; areaHits.Clear(); }
            if (tool == Tool.Zone) { Roads.HidePreview(); zoneStarted = false; }
            if (tool == Tool.Paste && t != Tool.Paste) EndPaste();
            if (tool == Tool.Brush) { EndStroke(); HideRing(); }
            if (tool == Tool.Editor && t != Tool.Editor) EdLeave();
            // Picking any real tool other than Editor closes the "World Editor" tab; switching to
            // None leaves the tab alone.
            if (t != Tool.Editor && t != Tool.None) { if (tab == "World Editor") tab = null; }
            GridOverlay.Hide();
            tool = t;
            if (t == Tool.Demolish) Toast("Demolish: click a building (right click to stop)");
            // EnterCopyArea runs after tool is assigned, so it already sees CopyArea as the
            // current tool.
            if (t == Tool.CopyArea) EnterCopyArea();
            if (t == Tool.Zone) Toast("Village zone: click two corners – your Vikings level the land in between (right click to stop)");
            if (t == Tool.Zone) ClearSelection();
        }

        /// <summary>
        /// Alt held in the city view: loading nearby objects gets half its frame budget, for a
        /// long camera flight (LoadBudget).
        /// </summary>
        public static bool LoadHeld => Active && (In.Held(Key.LeftAlt) || In.Held(Key.RightAlt));

        void UpdateCameraControls()
        {
            // Unscaled time keeps the camera responsive even when the game's time scale is slowed
            // or zero.
            float dt = Time.unscaledDeltaTime;
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            Vector3 move = Vector3.zero;
            if (In.Held(Key.W)) move += rot * Vector3.forward;
            if (In.Held(Key.S)) move += rot * Vector3.back;
            if (In.Held(Key.A)) move += rot * Vector3.left;
            if (In.Held(Key.D)) move += rot * Vector3.right;
            // Speed rises from 16 at MinDist to 160 at distance 380, then grows in proportion
            // beyond that: at 760 it is 160 × 2 = 320. Shift multiplies the result by 2.5.
            float speed = Mathf.Lerp(16f, 160f, Mathf.InverseLerp(MinDist, 380f, dist)) * Mathf.Max(1f, dist / 380f);
            // The zoom target is pulled back under MaxDist every frame, even when there is no zoom
            // input.
            if (distTarget > MaxDist) distTarget = MaxDist;
            if (In.Held(Key.LeftShift)) speed *= 2.5f;
            // Normalizing keeps diagonal movement as fast as straight movement; opposite keys
            // cancel to a zero vector, which normalizes to zero.
            focusTarget += move.normalized * speed * dt;

            if (In.Held(Key.Q)) yaw -= 100f * dt;
            if (In.Held(Key.E)) yaw += 100f * dt;
            // A middle-button drag turns the view by 0.25° per unit of horizontal mouse movement.
            if (In.MiddleHeld) yaw += In.MouseDelta.x * 0.25f;
            float scroll = In.Scroll;
            if (Mathf.Abs(scroll) > 0.01f && !MouseOverUI())
                distTarget = Mathf.Clamp(distTarget * Mathf.Pow(0.72f, scroll), MinDist, MaxDist);
            if (In.Held(Key.PageUp) || In.Held(Key.NumpadPlus))
                distTarget = Mathf.Max(MinDist, distTarget * (1f - 2.5f * dt));
            if (In.Held(Key.PageDown) || In.Held(Key.NumpadMinus))
                distTarget = Mathf.Min(MaxDist, distTarget * (1f + 2.5f * dt));

            Player pl = Player.m_localPlayer;
            Vector3 d = focusTarget - pl.transform.position; d.y = 0f;
            // While the worker is busy, the focus cannot move more than 90 m horizontally away
            // from the player.
            if (PlayerWorker.Busy)
            {
                if (d.magnitude > 90f) focusTarget = pl.transform.position + d.normalized * 90f;
            }
            else if (!PlayerWorker.Held || d.magnitude > HeldRange)
            {
                // When the player is not held, or the focus has gone past HeldRange, the player is
                // released and repositioned around an anchor instead.
                PlayerWorker.Release();
                // Der Viking bleibt in deiner Welt: statt auf dem Blick zu kleben, geht er
                // zum Anker – dem Mittelpunkt deiner Anlage.
                Vector3 loc; Vector3 anchor; float maxD;
                // Example: settlement point 200 m from the focus → anchor is the focus, tolerance
                // 60 m; 40 m → the settlement point, tolerance 6 m; 80 m → the midpoint, tolerance
                // 20 m. With no buildings, the focus is used.
                if (!SettlementAnchor(out loc) || FlatDist(focusTarget - loc) >= 130f)
                { anchor = focusTarget; maxD = 60f; }
                else if (FlatDist(focusTarget - loc) < 50f)
                { anchor = loc; maxD = 6f; }              // steht schon in deiner Anlage
                else { anchor = Vector3.Lerp(loc, focusTarget, 0.5f); maxD = 20f; }
                // The player is moved only when outside the tolerance, which avoids snapping every
                // frame.
                if (FlatDist(pl.transform.position - anchor) > maxD) MovePlayer(pl, anchor);
            }
            // Exponential smoothing with 1 − e^(−k·dt) is independent of frame rate; zoom (k = 18)
            // settles faster than focus (k = 12).
            focusTarget.y = Util.Ground(focusTarget);
            Focus = Vector3.Lerp(Focus, focusTarget, 1f - Mathf.Exp(-12f * dt));
            dist = Mathf.Lerp(dist, distTarget, 1f - Mathf.Exp(-18f * dt));
        }

        static float FlatDist(Vector3 v) { v.y = 0f; return v.magnitude; }
        /// <summary>Dein Siedlungs-Mittelpunkt: Schwerpunkt deiner Bauten, der noch an Wegen
        /// liegt – sonst der Schwerpunkt selbst.</summary>
        static bool SettlementAnchor(out Vector3 p)
        {
            // Recomputed at most every 5 s of unscaled time; between recomputes, the cached
            // anchorOk and anchorPos are returned.
            anchorT -= Time.unscaledDeltaTime;
            if (anchorT <= 0f)
            {
                anchorT = 5f;
                // Only non-null, valid buildings count. With none, anchorOk is false and anchorPos
                // keeps its old value.
                List<AnnoBuilding> live = AnnoBuilding.All.Where(b => b != null && b.Valid).ToList();
                anchorOk = live.Count > 0;
                if (anchorOk)
                {
                    Vector3 c = Vector3.zero;
                    foreach (AnnoBuilding b in live) c += b.transform.position;
                    c /= live.Count;
                    Vector3 at = c; float dd = float.MaxValue;
                    // Road cells are Vector2 values whose y is the world z, so they are compared
                    // with c.x and c.z.
                    foreach (Vector2 q in Roads.AllCells())
                    {
                        float dq = (q.x - c.x) * (q.x - c.x) + (q.y - c.z) * (q.y - c.z);
                        if (dq < dd) { dd = dq; at = new Vector3(q.x, 0f, q.y); }
                    }
                    if (dd > 900f) at = c;                 // > 30 m: kein Weg in der Nähe
                    // A new anchor within 12 m of the previous one keeps the old one, so small
                    // shifts in the settlement do not move the player. An infinite x means no
                    // anchor has been set yet.
                    if (!float.IsInfinity(anchorPos.x) && FlatDist(at - anchorPos) < 12f) at = anchorPos;
                    anchorPos = at;
                }
            }
            p = anchorPos;
            return anchorOk;
        }

        /// <summary>
        /// Places the player 0.4 m above the higher of ground and water level (30 when there is no
        /// ZoneSystem), with rigidbody velocity zeroed.
        /// </summary>
        static void MovePlayer(Player pl, Vector3 p)
        {
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            p.y = Mathf.Max(Util.Ground(p), water) + 0.4f;
            pl.transform.position = p;
            Rigidbody rb = pl.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = p; rb.velocity = Vector3.zero; }
            ResetFall(pl);
        }

        public static void ApplyCamera(Transform cam)
        {
            // In der Höhe steiler, nah am Boden flacher.
            float pitch = Mathf.Lerp(34f, 62f, Mathf.InverseLerp(MinDist, 266f, dist));
            // Pitch goes from 34° at MinDist to 62° from distance 266 upward. A non-NaN
            // PitchOverride replaces it.
            if (!float.IsNaN(PitchOverride)) pitch = PitchOverride;
            Quaternion rot = Quaternion.Euler(pitch, yaw, 0f);
            // The camera sits dist metres back from Focus along its view direction.
            Vector3 pos = Focus - rot * Vector3.forward * dist;
            float floor = Util.Ground(pos) + 2f;
            // The camera is lifted to at least 2 m above the ground directly under it, so zooming
            // in over hills does not clip into terrain.
            if (pos.y < floor) pos.y = floor;
            cam.SetPositionAndRotation(pos, rot);
            Camera c = cam.GetComponent<Camera>();
            if (c != null)
            {
                // The game's own FOV is recorded on the first call, so SetActive can restore it
                // when the mode ends.
                if (baseFov < 0f) baseFov = c.fieldOfView;
                c.fieldOfView = Plugin.AnnoFov.Value;
                // The far clip plane is only ever raised, to at least dist + 600, so distant
                // ground stays visible when zoomed out.
                if (c.farClipPlane < dist + 600f) c.farClipPlane = dist + 600f;
            }
        }

        void Select(BDef def)
        {
            SetTool(Tool.None); ClearSelection();
            // A locked definition leaves the tool at None and only shows which unlock it needs.
            if (!Defs.Unlocked(def)) { Toast(def.Name + " unlocks " + Defs.UnlockNames[def.Tier]); return; }
            // variant = −1 makes NewPlan pick a random layout rather than cycling to the next one.
            selected = def; variant = -1;
            tool = Tool.Place;
            NewPlan(false);
        }

        /// <summary>
        /// Variant stems with no matching import are dropped from the list.
        /// </summary>
        List<ImportedBP> Variants(BDef def) =>
            def.Variants.Select(Imports.ByStem).Where(v => v != null).ToList();

        /// <summary>
        /// next = true cycles to the following layout (key T); false picks a fresh one. Either way
        /// the old ghost is replaced.
        /// </summary>
        void NewPlan(bool next)
        {
            if (selected == null) return;
            if (ghost != null) Destroy(ghost);
            // Imported plans adapt to the current age; other definitions use the age that
            // Ages.ForBuilding assigns to them.
            int age = selected.Import != null ? Ages.Current : Ages.ForBuilding(selected);

            // Imported plan: swap in building blocks of the current age
            if (selected.Import != null)
            {
                Ages.Result ar = Ages.Adapt(Imports.FreePlan(selected.Import), age);
                // A null plan means the import cannot be built with this age's materials, so the
                // selection and tool are cleared.
                if (ar.Plan == null) { Toast(selected.Import.Name + " needs " + Ages.Name(Ages.MinAge(Imports.FreePlan(selected.Import))) + " materials"); selected = null; tool = Tool.None; return; }
                plan = ar.Plan;
                planName = selected.Import.Name + (ar.Swapped + ar.Dropped > 0 ? "  ·  simplified to Age " + Ages.Roman[age] + " materials" : "");
            }
            else
            {
                List<Imports.Choice> options = Imports.Choices(selected, age);
                if (options.Count > 0)
                {
                    int layouts = Mathf.Max(1, options.Count(c => !c.Simplified));
                    // A fresh pick is a random index below the count of non-simplified options (at
                    // least 1); T wraps through all options, e.g. with 3 options, 2 → 0.
                    variant = next ? (variant + 1) % options.Count : UnityEngine.Random.Range(0, layouts);
                    plan = options[variant].Plan; planName = options[variant].Label + "  (" + (variant + 1) + "/" + options.Count + ")";
                }
                else
                {
                    // Without any import choices, a generated house with a random seed is used
                    // instead.
                    plan = HouseGen.Make(selected, UnityEngine.Random.Range(1, int.MaxValue));
                    planName = "simple " + Ages.Roman[age] + " style";
                }
            }
            ghost = HouseGen.MakeGhost(plan);
            if (selected.Crop != null) AddFieldGhost(ghost, plan, selected.FieldSize);
        }

        /// <summary>
        /// Adds a flat, translucent square behind the building, in local −z. Example: size 10 and
        /// HalfD 4 give a centre at −9.5, so the field's near edge lies 0.5 m past the building's
        /// back.
        /// </summary>
        static void AddFieldGhost(GameObject root, Blueprint bp, float size)
        {
            GameObject field = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so the preview has no physics presence.
            UnityEngine.Object.Destroy(field.GetComponent<Collider>());
            field.transform.SetParent(root.transform, false);
            field.transform.localScale = new Vector3(size, 0.08f, size);
            field.transform.localPosition = new Vector3(0f, 0.1f, -(bp.HalfD + size / 2f + 0.5f));
            Shader s = Shader.Find("Sprites/Default");
            Renderer r = field.GetComponent<Renderer>();
            if (s != null && r != null) { r.material = new Material(s); r.material.color = new Color(0.95f, 0.78f, 0.3f, 0.35f); }
        }

        void CancelPlacement()
        {
            GridOverlay.Hide();
            selected = null; plan = null;
            if (ghost != null) Destroy(ghost);
            ghost = null;
            if (tool == Tool.Place) tool = Tool.None;
        }

        /// <summary>
        /// ZNetView's static m_forceDisableInit is set only during Instantiate and restored in
        /// finally, even if instantiation throws. The copy then loses colliders, rigidbodies and
        /// active scripts, and is tinted to 55% opacity.
        /// </summary>
        public static GameObject MakeGhost(GameObject prefab)
        {
            FieldInfo fi = AccessTools.Field(typeof(ZNetView), "m_forceDisableInit");
            if (fi != null) fi.SetValue(null, true);
            GameObject g;
            try { g = UnityEngine.Object.Instantiate(prefab); }
            finally { if (fi != null) fi.SetValue(null, false); }
            g.name = "AnnoGhost";
            foreach (Collider c in g.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (Rigidbody rb in g.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(rb);
            foreach (MonoBehaviour b in g.GetComponentsInChildren<MonoBehaviour>(true)) b.enabled = false;
            // Renderer.materials returns per-renderer material instances, so tinting the ghost
            // does not change the prefab's shared materials.
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.materials)
                    if (m.HasProperty("_Color"))
                    {
                        Color c = m.color; c.a = 0.55f; m.color = c;
                    }
            return g;
        }

        Vector3 Snap(Vector3 p)
        {
            if (!Plugin.GridOn.Value) return p;
            // Cells are at least 0.5 m. Example: cell 2, x = 3.4 → Round(1.7) = 2 → 4. Mathf.Round
            // rounds .5 to even, so x = 5 → 2.5 → 2 → 4. Height is snapped to the ground only when
            // the grid is on.
            float cell = Mathf.Max(0.5f, Plugin.GridSize.Value);
            p.x = Mathf.Round(p.x / cell) * cell; p.z = Mathf.Round(p.z / cell) * cell;
            p.y = Util.Ground(p);
            return p;
        }

        void UpdatePlacement()
        {
            if (selected == null) { tool = Tool.None; return; }
            if (In.RightDown || In.Pressed(Key.Escape)) { CancelPlacement(); return; }
            if (Plugin.GridOn.Value)
            {
                // With the grid on, R turns in 90° steps; with it off, a tap turns 5° and holding
                // R for more than 0.3 s turns 60°/s. Shift reverses the direction.
                if (In.Pressed(Key.R)) placeYaw += In.Shift ? -90f : 90f;
            }
            else if (In.Pressed(Key.R))
            {
                placeYaw += In.Shift ? -5f : 5f; rotHeld = 0f; Features.Use("build.free_rotate");
            }
            else if (In.Held(Key.R))
            {
                rotHeld += Time.unscaledDeltaTime;
                if (rotHeld > 0.3f) placeYaw += (In.Shift ? -1f : 1f) * 60f * Time.unscaledDeltaTime;
            }
            placeYaw = Mathf.Repeat(placeYaw, 360f);
            if (In.Pressed(Key.T)) NewPlan(true);

            // When there is no ground under the cursor, the ghost and grid are hidden and nothing
            // can be placed.
            if (!MouseGround(out Vector3 raw))
            {
                if (ghost != null) ghost.SetActive(false);
                GridOverlay.Hide();
                return;
            }
            Vector3 p = Snap(raw);
            if (Plugin.GridOn.Value) GridOverlay.Show(p, Mathf.Max(0.5f, Plugin.GridSize.Value));
            else GridOverlay.Hide();
            Quaternion rot = CoastPlacement(p, Quaternion.Euler(0f, placeYaw, 0f));
            placePoint = p;
            // Fog is checked over the larger half-extent of the plan around the snapped point.
            fogBlocked = !Fog.AreaExplored(p, Mathf.Max(plan.HalfW, plan.HalfD));
            // blockHits stays null when fog blocks. Otherwise blockers are searched at the height
            // the build would actually use: the coast height for coastal buildings, the target
            // ground height for all others.
            blockHits = fogBlocked ? null : Blockers.Find(plan, new Vector3(p.x, selected.Coastal ? Coast.Height(p, rot, plan) : HouseGen.TargetHeight(p, rot, plan), p.z), rot);
            blocked = fogBlocked || blockHits.Count > 0;
            if (blockHits != null && blockHits.Count > 0) Blockers.Show(blockHits);
            if (selected.Coastal) hoverText = coastWhy ?? (selected.Name + ": back to the sea, a jetty is built out to deep water");
            if (ghost != null)
            {
                ghost.SetActive(true);
                ghost.transform.SetPositionAndRotation(p, rot);
            }
            if (IsGatherer(selected)) ShowRange(p, selected.Job);
            // Click order: fog leads to Place, which reports it; an unloaded area or an existing
            // site gives a toast; a blocked site with Ctrl held clears it; anything else goes to
            // Place, with Shift forcing the build.
            if (In.LeftDown && !MouseOverUI())
            {
                // Kurz nach dem Heranfliegen lädt das Gelände am neuen Ort noch – nicht hier
                string unready = fogBlocked ? null
                    : !LoadedOrWaited(p, rot, plan) ? "This area is still loading – wait a moment, then click again"
                    : HouseGen.SiteAt(p, rot, plan) ? "A construction site is already here" : null;
                if (unready != null) { Features.Use("fix.place_loading"); Toast(unready); }
                else if (blocked && !fogBlocked && Ctrl) ClearForBuild(selected, p, rot);
                else { Place(selected, p, rot, In.Shift); Features.Use("fix.place_ground"); }
            }
        }

        /// <summary>
        /// Once the area has loaded, any pending wait is cleared, so a later slow area starts a new
        /// wait.
        /// </summary>
        bool LoadedOrWaited(Vector3 p, Quaternion rot, Blueprint bp)
        {
            if (HouseGen.AreaLoaded(p, rot, bp.HalfW, bp.HalfD)) { loadWaitAt = Vector3.positiveInfinity; return true; }
            return Waited(p);
        }

        bool Waited(Vector3 p)
        {
            // Repeated clicks within 8 m of the first one succeed after 4 s: a click at 10 s
            // fails, at 12 s fails, at 15 s passes. A click farther away restarts the wait.
            if (!float.IsInfinity(loadWaitAt.x) && FlatDist(loadWaitAt - p) <= 8f) return Time.unscaledTime - loadWaitT > 4f;
            loadWaitAt = p; loadWaitT = Time.unscaledTime;
            return false;
        }
        static bool Blocked(Blueprint bp, Vector3 c, Quaternion rot) => Blockers.Any(bp, c, rot);

        void Place(BDef def, Vector3 pos, Quaternion rot, bool force = false)
        {
            if (plan == null) return;
            if (fogBlocked) { Toast("Unexplored land – you can't build in the fog. Send scouts first."); return; }
            if (blocked)
            {
                // The Ctrl hint appears only when some hit has no Why, because ClearForBuild takes
                // down only those.
                List<Blockers.Hit> took = blockHits ?? new List<Blockers.Hit>();
                Blockers.Log(def.Name + (force ? " (trotzdem gebaut)" : ""), took);
                if (!force) Toast("Space occupied – " + (took.Count > 0 ? Blockers.Summary(took) : "something is already here") + ".  Shift+click: build anyway" + (took.Any(h => h.Why == null) ? "  ·  Ctrl+click: your Viking clears it" : ""));
            }
            if (!blocked || force)
            {
                // A new plan is drawn only after the site has actually started, so a failed start
                // keeps the current layout.
                if (StartBuild(def, plan, pos, rot, coastLen))
                {
                    if (blocked && force) Features.Use("build.force");
                    NewPlan(false);
                }
            }
        }

        /// <summary>
        /// Returns the first reason a build cannot start, checking coast, then neighbour distance,
        /// then cost; null means it can start. Example: cost 10 of an item with 4 held → "Missing:
        /// 6 …".
        /// </summary>
        string CantStart(BDef def, Blueprint bp, Vector3 pos, float coast)
        {
            if (def.Coastal && coast <= 0f) return coastWhy ?? (def.Name + " must be built at the coast");
            string clash = Diplo.TooClose(pos, Mathf.Max(bp.HalfW, bp.HalfD));
            if (clash != null) return "Too close to " + clash + " – keep " + Diplo.MinGap.ToString("0") + " m away (or form an alliance)";
            Dictionary<string, int> cost = Economy.CostOf(def);
            if (!Economy.Has(cost))
                return "Missing: " + string.Join(", ", cost.Where(kv => Economy.Count(kv.Key) < kv.Value)
                    .Select(kv => (kv.Value - Economy.Count(kv.Key)) + " " + Defs.Nice(kv.Key)).ToArray());
            return null;
        }

        bool StartBuild(BDef def, Blueprint bp, Vector3 pos, Quaternion rot, float coast)
        {
            string why = CantStart(def, bp, pos, coast);
            if (why != null) { Toast(why); return false; }
            // Resources are spent before the build coroutine starts.
            Economy.Spend(Economy.CostOf(def));
            Vector3 c = new Vector3(pos.x, def.Coastal ? Coast.Height(pos, rot, bp) : HouseGen.TargetHeight(pos, rot, bp), pos.z);
            Blueprint put = def.Coastal ? Coast.WithDock(bp, def, coast) : bp;
            // The first warehouse defines village land out to its larger half-extent plus 9 m.
            if (def.Type == BType.Lager && !Economy.HasWarehouse) // erstes Stadtzentrum: alles Bauland drumherum
                VillageZones.AroundFirstWarehouse(c, Mathf.Max(bp.HalfW, bp.HalfD) + 9f);
            // Builds that come from an import are passed free: true.
            StartCoroutine(HouseGen.Build(put, c, rot, def.Name, def, 0, null, free: def.Import != null));
            Toast(def.Name + ": construction site set up");
            return true;
        }

        /// <summary>
        /// Hits with no Why and a net view are ordered taken down. If any hit has a reason to stay,
        /// the takedown still happens but no build is queued.
        /// </summary>
        void ClearForBuild(BDef def, Vector3 pos, Quaternion rot)
        {
            if (plan == null || blockHits == null) return;
            string why = CantStart(def, plan, pos, coastLen);
            if (why != null) { Toast(why); return; }
            Blockers.Log(def.Name + " (Wikinger raeumt)", blockHits);
            List<GameObject> clear = blockHits.Where(h => h.Why == null && h.NV != null).Select(h => h.NV.gameObject).ToList();
            List<Blockers.Hit> keep = blockHits.Where(h => h.Why != null).ToList();
            if (clear.Count == 0) { Toast("Your Viking can't clear this – " + Blockers.Reasons(keep)); return; }
            PlayerWorker.OrderTakeDown(clear);
            if (keep.Count > 0) { Toast("Your Viking takes down " + clear.Count + ", but this stays – " + Blockers.Reasons(keep) + ". Shift+click builds anyway."); return; }
            GameObject vGhost = HouseGen.MakeGhost(plan);
            if (vGhost != null) vGhost.transform.SetPositionAndRotation(pos, rot);
            // The build is queued with the ZDO ids of the objects being cleared, its ghost and the
            // current world data.
            pendingBuilds.Add(new PendingBuild
            {
                Def = def, Plan = plan, Pos = pos, Rot = rot, Coast = coastLen, World = AnnoWorld.Data,
                Ghost = vGhost,
                Ids = clear.Select(o => o.GetComponent<ZNetView>()).Where(v => v != null && v.IsValid()).Select(v => v.GetZDO().m_uid).ToList()
            });
            Toast("Your Viking clears the space (" + clear.Count + (clear.Count == 1 ? " piece" : " pieces") + "), then the construction site of " + def.Name + " is set up");
            NewPlan(false);
        }
    }
}
