/*
 * Runs the copy/move placement mode: a translucent preview of the clipboard's buildings and road
 * cells follows the mouse (or an external pivot), is re-checked for free space, and on click the
 * total cost is charged and construction starts. The same file draws work-range rings and
 * influence hints, upgrade preview boxes, the copy/move panel, and saves or loads layouts.
 * BuildPasteGhost must run before UpdatePaste, because UpdatePaste and PlacePasteGhost index
 * pasteItemGhosts, pasteItemBlocked and pasteRoadGhosts in step with clip.Items and clip.Roads.
 * PlacePasteGhost writes pastePivot, pasteYaw and pasteBlocked, and DoPaste and PasteCost read
 * them. ShowRange sets ringWanted each frame, and EndFrameRange hides the ring on any frame where
 * nothing asked for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimAnno
{

    // ============================================================
    //  Bau-Modus: HUD, Auswahl, Vorschau, Platzieren, Abbruch
    // ============================================================
    public partial class AnnoMode : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the whole preview from clip: one child ghost per item and one flat quad per
        /// road cell, all under a single root, so destroying the root removes every child.
        /// </summary>
        private void BuildPasteGhost()
        {
            if (pasteGhost != null) Destroy(pasteGhost);
            // These lists must stay index-parallel to clip.Items and clip.Roads, because
            // PlacePasteGhost addresses them by the same index.
            pasteItemGhosts.Clear(); pasteItemBlocked.Clear(); pasteRoadGhosts.Clear();
            pasteGhost = new GameObject("AnnoPasteGhost");
            // mehr als 2500 Baustücke gelten als kostspielig
            bool costly = clip.Parts > 2500;
            foreach (var it in clip.Items)
            {
                var g = HouseGen.MakeGhost(it.Plan, costly);
                g.transform.SetParent(pasteGhost.transform, false);
                if (it.Def.Crop != null) AddFieldGhost(g, it.Plan, it.Def.FieldSize);
                pasteItemGhosts.Add(g);
                // Every ghost starts as not blocked, so Tint only runs later when PlacePasteGhost
                // finds a change.
                pasteItemBlocked.Add(false);
            }
            Material road = GhostMat(new Color(0.95f, 0.78f, 0.38f, 0.42f));
            foreach (var r in clip.Roads)
            {
                var m = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // Removing the collider means the road marker takes no part in physics or
                // raycasts.
                Destroy(m.GetComponent<Collider>());
                m.transform.SetParent(pasteGhost.transform, false);
                m.transform.localScale = new Vector3(1.88f, 1.88f, 1f);
                var rd = m.GetComponent<Renderer>();
                // GhostMat can return null; the quad then keeps its default material.
                if (road != null) rd.sharedMaterial = road;
                rd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pasteRoadGhosts.Add(m);
            }
            // An infinite pivot and a NaN yaw never compare equal to a real position or angle, so
            // the next UpdatePaste always places the preview at once, and DoPaste refuses to paste
            // before that has happened.
            pastePivot = Vector3.positiveInfinity; pasteLastYaw = float.NaN;
        }

        /// <summary>
        /// Recolours every material of every child renderer: red-tinted when bad, white otherwise,
        /// with alpha 0.55 in both cases. Reading rd.materials gives each renderer its own material
        /// instances in Unity.
        /// </summary>
        private static void Tint(GameObject g, bool bad)
        {
            foreach (var rd in g.GetComponentsInChildren<Renderer>(true))
                foreach (var m in rd.materials)
                    if (m.HasProperty("_Color")) m.color = bad ? new Color(1f, 0.35f, 0.3f, 0.55f) : new Color(1f, 1f, 1f, 0.55f);
        }

        // Kopie-/Verschiebe-Modus: die Auswahl hängt am Mauszeiger; Klicken setzt sie ab.
        // Drehen mit R, Umschalt+Klick platziert auch wenn Platz belegt ist.
        private void UpdatePaste()
        {
            // Without a clipboard there is nothing to place, so the mode is left.
            if (clip == null) { SetTool(Tool.None); return; }
            // Rechtsklick oder Escape bricht ab
            if ((In.RightDown || In.Pressed(Key.Escape))) { SetTool(Tool.None); return; }
            // R dreht die Kopie
            if (In.Pressed(Key.R)) pasteYaw = (pasteYaw + 90f) % 360f;
            // gesteuert: der Drehpunkt kommt von außen statt aus der Maus
            Vector3 p;
            // When the mouse misses the ground, the preview is hidden and nothing is placed or
            // checked this frame.
            if (remotePivot.HasValue) p = remotePivot.Value;
            else if (!MouseGround(out p)) { if (pasteGhost != null) pasteGhost.SetActive(false); return; }
            if (pasteGhost != null) pasteGhost.SetActive(true);
            // Copies that contain roads snap to the road grid so the road cells line up with
            // existing tiles; everything else uses the general snap.
            p = clip.OnRoadGrid ? Roads.Snap(p) : Snap(p);
            if (clip.OnRoadGrid) GridOverlay.Show(p, Roads.Tile);
            // Die Belegung wird alle 0,4 s erneut geprueft, auch wenn die Kopie still steht.
            pasteRecheck -= Time.unscaledDeltaTime;
            // A re-placement runs when the pivot moved more than 1 cm (squared distance 0.0001),
            // when the yaw changed, or when the 0.4 s timer has run out.
            if ((p - pastePivot).sqrMagnitude > 0.0001f || pasteYaw != pasteLastYaw || pasteRecheck <= 0f)
            { pasteRecheck = 0.4f; pastePivot = p; pasteLastYaw = pasteYaw; PlacePasteGhost(); }
            // Nur eine einzelne Arbeitsstätte zeigt ihren Wirkungskreis.
            if (clip.Items.Count == 1 && clip.Items[0].Def.Job != Job.None && clip.Items[0].Def.Job != Job.Station && clip.Items[0].Def.Job != Job.Farm)
            { var it = clip.Items[0]; ShowRange(PasteCenter(it), it.Def.Job, true); }
            // Clicks over UI elements are ignored, so pressing the panel buttons does not paste.
            if (In.LeftDown && !MouseOverUI())
            {
                string near = Diplo.TooClose(p, 10f);
                // The message shows MinGap while the check uses 10 m, so the distance shown can
                // differ from the one tested.
                if (near != null) { Toast("Too close to " + near + " – keep " + Mathf.RoundToInt(Diplo.MinGap) + " m away (or form an alliance)"); return; }
                // Holding Shift forces placement even where buildings are blocked.
                DoPaste(In.Shift);
            }
        }

        // Mittelpunkt einer einzelnen kopierten Arbeitsstätte am aktuellen Drehpunkt
        private Vector3 PasteCenter(ClipItem it)
        {
            // Rotates the item's offset from the pivot by the current yaw; for example, offset
            // (1,0,0) at yaw 90 becomes (0,0,-1). Height comes from the ground at that point.
            var p = pastePivot + Quaternion.Euler(0, pasteYaw, 0) * it.Off;
            p.y = Util.Ground(p);
            return p;
        }

        // Alle Einzelmodelle sowie die Straßen-Marker der Kopie am Drehpunkt ausrichten und einfärben (rot bei Platzkonflikt)
        private void PlacePasteGhost()
        {
            // Positions every building ghost and road marker for the current pivot and yaw, and
            // recounts pasteBlocked from scratch.
            var q = Quaternion.Euler(0, pasteYaw, 0);
            pasteBlocked = 0;
            for (int i = 0; i < clip.Items.Count; i++)
            {
                var it = clip.Items[i];
                var c = pastePivot + q * it.Off;
                var rot = q * Quaternion.Euler(0, it.Yaw, 0);
                // The building height comes from HouseGen.TargetHeight for the plan, not from the
                // plain ground height.
                c.y = HouseGen.TargetHeight(c, rot, it.Plan);
                pasteItemGhosts[i].transform.SetPositionAndRotation(c, rot);
                // In move mode the space test goes through HouseGen.BlockedExcept with moveGroups;
                // a plain copy uses the ordinary Blocked test.
                bool blocked = moveGroups != null ? HouseGen.BlockedExcept(it.Plan, c, rot, moveGroups)
                                                  : Blocked(it.Plan, c, rot);
                if (blocked) pasteBlocked++;
                // Tinting happens only when the blocked state changes, so materials are not
                // rewritten on every recheck.
                if (blocked != pasteItemBlocked[i])
                { pasteItemBlocked[i] = blocked; Tint(pasteItemGhosts[i], blocked); }
            }
            // Road cells are stored relative to the tile nearest the pivot; the pivot is rounded
            // to whole tile indices, so 2.6 tiles rounds to index 3.
            int pcx = Mathf.RoundToInt(pastePivot.x / Roads.Tile), pcz = Mathf.RoundToInt(pastePivot.z / Roads.Tile);
            for (int i = 0; i < clip.Roads.Count; i++)
            {
                var rc = RotCell(clip.Roads[i].Key, pasteYaw);
                var w = new Vector3((pcx + rc.x) * Roads.Tile, 0, (pcz + rc.y) * Roads.Tile);
                // Markers sit 0.14 m above the ground and are turned 90° about X so the quad lies
                // flat.
                w.y = Util.Ground(w) + 0.14f;
                pasteRoadGhosts[i].transform.SetPositionAndRotation(w, Quaternion.Euler(90, 0, 0));
            }
        }

        /// <summary>
        /// Rotates an integer cell offset about the origin and rounds back to whole cells; at 90°
        /// steps the rounding removes float error, so (1,0) at 90° gives (0,-1).
        /// </summary>
        private static Vector2Int RotCell(Vector2Int c, float ang)
        {
            var v = Quaternion.Euler(0, ang, 0) * new Vector3(c.x, 0, c.y);
            return new Vector2Int(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.z));
        }

        // Gesamtkosten der Kopie: Gebäude plus Straßen
        private Dictionary<string, int> PasteCost(out List<KeyValuePair<Vector2Int, int>> cells)
        {
            // Adds up each resource over all items; TryGetValue leaves v at 0 for a new key, so
            // the first item simply sets it.
            var sum = new Dictionary<string, int>();
            foreach (var it in clip.Items)
                foreach (var kv in it.Cost)
                {
                    sum.TryGetValue(kv.Key, out var v); sum[kv.Key] = v + kv.Value;
                }
            int pcx = Mathf.RoundToInt(pastePivot.x / Roads.Tile), pcz = Mathf.RoundToInt(pastePivot.z / Roads.Tile);
            // Uses the same pivot rounding and rotation as PlacePasteGhost, so the charged and
            // built cells match the markers. The cells are returned for DoPaste to build.
            cells = clip.Roads.Select(r => { var rc = RotCell(r.Key, pasteYaw); return new KeyValuePair<Vector2Int, int>(new Vector2Int(pcx + rc.x, pcz + rc.y), r.Value); }).ToList();
            foreach (var kv in Roads.CellCost(cells)) { sum.TryGetValue(kv.Key, out var v); sum[kv.Key] = v + kv.Value; }
            return sum;
        }

        private void DoPaste(bool force = false)
        {
            // A pivot that was never set is still infinite, so there is no valid spot yet.
            if (float.IsInfinity(pastePivot.x)) return;
            // Recomputes pasteBlocked at click time instead of trusting a value that can be up to
            // 0.4 s old.
            PlacePasteGhost();
            // Bereich muss geladen sein (gilt nur für's Kopieren)
            if (moveGroups == null)
            {
                // The loading and site checks run only for copies. An existing construction site
                // under any item aborts at once; an unloaded area needs the wait that Waited
                // tracks.
                var qq = Quaternion.Euler(0, pasteYaw, 0);
                bool unloaded = false;
                foreach (var it in clip.Items)
                {
                    var c = pastePivot + qq * it.Off;
                    var rot = qq * Quaternion.Euler(0, it.Yaw, 0);
                    if (!HouseGen.AreaLoaded(c, rot, it.Plan.HalfW, it.Plan.HalfD)) unloaded = true;
                    if (HouseGen.SiteAt(c, rot, it.Plan)) { Features.Use("fix.place_loading"); Toast("A construction site is already here"); return; }
                }
                // Once everything is loaded, the pending wait position is cleared so a later
                // unloaded spot starts a fresh wait.
                if (!unloaded) loadWaitAt = Vector3.positiveInfinity;
                else if (!Waited(pastePivot))
                {
                    Features.Use("fix.place_loading");
                    Toast("This area is still loading – wait a moment, then click again"); return;
                }
            }
            // The message uses the singular for one blocked building and the plural for more.
            if (pasteBlocked > 0 && !force)
            { Toast("Space occupied – " + pasteBlocked
                + (pasteBlocked == 1 ? " building doesn't" : " buildings don't") + " fit here.  Shift+click: place anyway"); return; }
            var cost = PasteCost(out var cells);
            if (!Economy.Has(cost))
            {
                // Lists each short resource with the missing amount; needing 10 of a resource and
                // having 6 shows "4 " followed by its display name.
                Toast("Missing: " + string.Join(", ", cost.Where(kv => Economy.Count(kv.Key) < kv.Value)
                    .Select(kv => (kv.Value - Economy.Count(kv.Key)) + " " + Defs.Nice(kv.Key)).ToArray()));
                return;
            }
            // Payment happens before anything is demolished or started, so a failed cost check
            // leaves the originals untouched.
            Economy.Spend(cost);
            if (pasteBlocked > 0 & force) Features.Use("build.force");   // trotz Platzkonflikt gesetzt
            var q = Quaternion.Euler(0, pasteYaw, 0);
            // Verschieben: erst alle Original-Lagerbestände sichern + raus, dann alle bauen
            // (so funktioniert auch das Tauschen: A→B und B→A im selben Zug)
            var stocks = new Dictionary<ClipItem, Dictionary<string, int>>();
            var todo = new List<ClipItem>();
            if (clip.Move)
            {
                foreach (var it in clip.Items)
                {
                    // Move entries whose source building is gone are skipped entirely, so they are
                    // neither rebuilt nor counted.
                    if (it.Source == null || !it.Source.Valid) continue;
                    // nur Lager haben Lagerbestände
                    if (it.Source.Type == BType.Lager) stocks[it] = HouseGen.TakeStock(it.Source);
                    // The original is removed before any new building starts, which frees its
                    // space for swaps within the same group.
                    HouseGen.Demolish(it.Source.gameObject, false, true);
                    if (it.Def.Crop != null)
                    {
                        var fr = Quaternion.Euler(0, it.SrcYaw, 0);
                        // The old field lies behind the source building along its own rotation;
                        // with HalfD 3 and FieldSize 10 its centre is 3 + 5 + 0.5 = 8.5 m back,
                        // and a square of ±6 m is re-grassed.
                        var fCenter = it.SrcCenter + fr * new Vector3(0, 0, -(it.Plan.HalfD + it.Def.FieldSize / 2f + 0.5f));
                        float h = it.Def.FieldSize / 2f + 1f;
                        // A terrain failure is only logged, so the move still goes ahead.
                        try { TerrainTools.GrassArea(-h, h, -h, h, fr, fCenter, true); } catch (Exception ex) { Plugin.Quiet(ex, "BuildTools.cs:547"); }
                    }
                    todo.Add(it);
                }
            }
            else todo.AddRange(clip.Items);
            int started = 0;
            foreach (var it in todo)
            {
                var c = pastePivot + q * it.Off;
                var rot = q * Quaternion.Euler(0, it.Yaw, 0);
                c.y = HouseGen.TargetHeight(c, rot, it.Plan);
                // stock stays null for copies and for non-storage buildings, so they start empty.
                stocks.TryGetValue(it, out var stock);
                StartCoroutine(HouseGen.Build(it.Plan, c, rot, it.Def.Name, it.Def, 0, stock, it.Free));
                started++;
            }
            // Roads are built only after every building coroutine has been started.
            if (cells.Count > 0) Roads.BuildCells(cells);
            // A move ends the mode; a copy stays active so the same group can be placed again.
            if (clip.Move) { Toast(started == 1 ? clip.Items[0].Def.Name + " is moving" : started + " buildings are moving"); SetTool(Tool.None); }
            else Toast(Describe(clip) + ": construction started");
        }


        // ---------- Upgrade ---------- //

        private static bool ReadyToUpgrade(AnnoBuilding b)
        {
            // A house is ready only when a next tier exists, that tier is unlocked, the colony's
            // needs for the current tier are met, and it is full; with capacity 6 and 5 residents
            // it is not ready.
            var n = HouseGen.NextTier(b.Def);
            return n != null && Defs.Unlocked(n) && Colony.Satisfied[b.Def.HouseTier] && b.Residents >= b.Def.Capacity;
        }

        // Upgrade all selected houses that are ready and whose next tier is unlocked.
        private void UpgradeAll(List<AnnoBuilding> houses)
        {
            // HouseGen.Upgrade returns null on success and a message otherwise; successes are
            // counted and only the last message is kept.
            int n = 0; string last = null;
            // ToList takes a snapshot before any upgrade runs, so changes made by upgrading do not
            // affect the loop.
            foreach (var h in houses.Where(h => h != null && h.Valid && ReadyToUpgrade(h)).ToList())
            {
                var r = HouseGen.Upgrade(h, this);
                if (r == null) n++; else last = r;
            }
            ClearSelection();
            // Reports the count, plus the last refusal if there was one; with no successes it
            // shows that refusal or a default text.
            Toast(n > 0 ? n + (n == 1 ? " house is" : " houses are") + " being upgraded" + (last != null ? "  ·  " + last : "") : (last ?? "No house is ready to upgrade"));
        }

        // ---------- Wirkungsbereich ---------- //

        private static float RangeOf(Job j) => Plugin.WorkRadius.Value * (j == Job.Jagd ? 1.8f : 1f);

        /// <summary>
        /// Draws the work radius of a job around c; hunting uses 1.8 times the configured radius.
        /// The ring object is created lazily and kept across scene loads. If the shader is missing
        /// it stays null and the next call tries again.
        /// </summary>
        private void ShowRange(Vector3 c, Job job, bool label = false)
        {
            // Marks the ring as wanted for this frame; EndFrameRange hides it on frames where this
            // is not set.
            ringWanted = true;
            float radius = RangeOf(job);
            if (ring == null)
            {
                var sh = Shader.Find("Sprites/Default");
                if (sh == null) return;
                var go = new GameObject("AnnoRange"); UnityEngine.Object.DontDestroyOnLoad(go);
                ring = go.AddComponent<LineRenderer>();
                ring.sharedMaterial = new Material(sh);
                ring.useWorldSpace = true; ring.loop = true; ring.widthMultiplier = 0.35f;
                ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ring.startColor = ring.endColor = new Color(0.98f, 0.84f, 0.5f, 0.75f);
            }
            ring.gameObject.SetActive(true);
            // The squared threshold 0.04 means the circle is rebuilt only after the centre moves
            // more than 0.2 m.
            if ((c - rangeAt).sqrMagnitude > 0.04f)            // Kreis nur neu ziehen, wenn der Punkt sich verschoben hat
            {
                rangeAt = c;
                // 96 points, one every 3.75°, each lifted 0.25 m above the local ground so the
                // loop follows the terrain.
                const int seg = 96;
                ring.positionCount = seg;
                for (int i = 0; i < seg; i++)
                {
                    float a = i * Mathf.PI * 2f / seg;
                    var p = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius;
                    p.y = Util.Ground(p) + 0.25f;
                    ring.SetPosition(i, p);
                }
            }
            // The count of nearby targets is refreshed at most every 0.35 s, and the cached value
            // is shown in between.
            rangeT -= Time.unscaledDeltaTime;
            if (rangeT <= 0)
            {
                rangeT = 0.35f;
                rangeCount = Regrowth.CountNear(job, c);
            }
            if (label) hoverText = rangeCount + " " + NearbyWord(job) + " in range";
        }

        /// <summary>
        /// Picks the subject: the placement ghost while placing, or the single selected valid
        /// building when no tool is active. Checks run in order (hunting, Skald's Fire, watchtower,
        /// meadery with the meadhall tech, then new houses), and the first match wins.
        /// </summary>
        private void ShowInfluence()
        {
            // Both hints are cleared first, so a stale note never outlives its subject.
            rangeNote = null; huntInfo = null;
            BDef def = null; Vector3 c = Vector3.zero; bool isNew = false;
            if (tool == Tool.Place && selected != null && ghost != null && ghost.activeSelf)
            { def = selected; c = placePoint; isNew = true; }
            else if (tool == Tool.None && selBuildings.Count == 1 && selBuildings[0] != null && selBuildings[0].Valid)
            { def = selBuildings[0].Def; c = selBuildings[0].transform.position; }
            if (def == null) return;

            if (def.Job == Job.Jagd)                 // Jagdgrund: eigene Auswertung
            {
                // A new hunting ground is previewed at the spot, while an existing one is
                // evaluated as a building; errors are only logged.
                try { huntInfo = isNew ? HuntGrounds.Preview(c) : HuntGrounds.Of(selBuildings[0]); }
                catch (Exception ex) { Plugin.Quiet(ex, "ShowInfluence.hunt"); }
                return;
            }
            if (def.Type == BType.Skaldenfeuer)      // Kreis = Wirkungsbereich des Skaldenfeuers
            {
                RangeRings.Show(c, RangeRings.SkaldRange, RangeRings.SkaldColor);
                if (isNew) rangeNote = "Skald's Fire: +" + Tech.SkaldRate(c).ToString("0.#") + " knowledge per minute here (homes within "
                    + Mathf.RoundToInt(RangeRings.SkaldRange) + " m count)";
                return;
            }
            if (def.Type == BType.Wachturm)          // Reichweite der Bogenschützen
            {
                RangeRings.Show(c, Towers.Range, RangeRings.TowerColor);
                if (isNew) rangeNote = "Watchtower: the archers shoot within " + Mathf.RoundToInt(Towers.Range) + " m";
                return;
            }
            if (def.Type == BType.Brauerei && Tech.Has("meadhall"))
            {
                RangeRings.Show(c, 40f, RangeRings.MeadColor);
                if (isNew) rangeNote = "Meadery (Mead Hall): Karl houses within 40 m pay 25% more taxes";
                return;
            }
            if (!def.IsHouse || !isNew) return;       // nachträglich gewählte Häuser bekommen keinen Hinweis

            // Nearby boosters are found by horizontal distance: rings are drawn for those within
            // 120 m, and the flags are set only inside the actual effect radius. A house 30 m from
            // a Meadery gets both a ring and nearMead.
            bool nearSkald = false, nearMead = false;
            foreach (var s in Ledger.Of(BType.Skaldenfeuer))
            {
                var d = s.Pos - c; d.y = 0; float dist = d.magnitude;
                if (dist < 120f) RangeRings.Show(s.Pos, RangeRings.SkaldRange, RangeRings.SkaldColor);
                nearSkald |= dist < RangeRings.SkaldRange;
            }
            if (Tech.Has("meadhall")) foreach (var b in Ledger.Of(BType.Brauerei))
            {
                var d = b.Pos - c; d.y = 0; float dist = d.magnitude;
                if (dist < 120f) RangeRings.Show(b.Pos, 40f, RangeRings.MeadColor);
                nearMead |= dist < 40f;
            }
            if (nearSkald && nearMead) rangeNote = "Near a Skald's Fire and a Meadery: more knowledge, Karls pay more taxes";
            else if (nearSkald) rangeNote = "Near a Skald's Fire: this home adds knowledge";
            else if (nearMead) rangeNote = "Near a Meadery: Karls here pay 25% more taxes";
        }

        /// <summary>
        /// Must run after the frame's range calls; hiding also resets rangeAt so the next ShowRange
        /// rebuilds the circle.
        /// </summary>
        private void EndFrameRange()
        {
            if (!ringWanted && ring != null && ring.gameObject.activeSelf)
            { ring.gameObject.SetActive(false); rangeAt = Vector3.positiveInfinity; }
            ringWanted = false;
        }

        // Boxes marking where the upgraded building or its annex would go, shown while the
        // building is selected.


        private void UpgradeGhost(AnnoBuilding b)
        {
            // upgradeGhostSeen is stamped on every call; the spot recomputation is throttled to
            // once per 0.5 s for the same building.
            Features.Use("build.upgrade_preview");
            upgradeGhostSeen = Time.unscaledTime;
            if (b == upgradeGhostFor && Time.unscaledTime < upgradeGhostT) return;
            upgradeGhostFor = b; upgradeGhostT = Time.unscaledTime + 0.5f;

            upgradeSpots = Levels.UpgradeSpots(b);
            // The cube pool only grows; cubes beyond the current spot count are hidden rather than
            // destroyed.
            while (upgradeGhosts.Count < upgradeSpots.Count)
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name = "AnnoUpgradeGhost";
                Destroy(g.GetComponent<Collider>());
                // Each cube gets its own GhostMat result, which ClearUpgradeGhost destroys along
                // with the cube.
                var r = g.GetComponent<Renderer>(); var m = GhostMat(Color.white);
                if (r != null && m != null) { r.sharedMaterial = m; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
                upgradeGhosts.Add(g);
            }
            bool anyFree = false;
            for (int i = 0; i < upgradeGhosts.Count; i++)
            {
                var g = upgradeGhosts[i];
                if (g == null) continue;
                if (i >= upgradeSpots.Count) { g.SetActive(false); continue; }
                var s = upgradeSpots[i];
                g.SetActive(true);
                g.transform.position = s.Center + Vector3.up * 1.5f;
                g.transform.rotation = s.Rot;
                g.transform.localScale = new Vector3(s.HalfW * 2f, 3f, s.HalfD * 2f);
                // anyFree is updated only after the colour is chosen, so the first free spot is
                // bright green and later free spots are muted; spots [occupied, free, free] become
                // red, bright, muted.
                Color c = !s.Free ? new Color(1, 0.3f, 0.25f, 0.3f)          // hier steht schon etwas
                    : anyFree ? new Color(0.6f, 0.85f, 0.6f, 0.12f)           // Alternative, gedämpft
                    : new Color(0.35f, 0.95f, 0.45f, 0.25f);                  // der Platz für den Anbau
                anyFree |= s.Free;
                var r = g.GetComponent<Renderer>();
                if (r != null && r.sharedMaterial != null) r.sharedMaterial.color = c;
            }
        }

        private void ClearUpgradeGhost()
        {
            foreach (var g in upgradeGhosts)
            {
                if (g == null) continue;
                var r = g.GetComponent<Renderer>(); if (r != null && r.sharedMaterial != null) Destroy(r.sharedMaterial);
                Destroy(g);
            }
            upgradeGhosts.Clear(); upgradeSpots.Clear(); upgradeGhostFor = null;
        }

        /// <summary>
        /// The text follows the first spot: Rebuild means the whole building is replaced; otherwise
        /// the spots are annex options.
        /// </summary>
        private string UpgradeRoomText()
        {
            if (upgradeSpots.Count == 0) return "";
            if (upgradeSpots[0].Rebuild)
                return upgradeSpots[0].Free
                    ? "\n\n<color=#9ee377>Green box: the new building fits.</color>"
                    : "\n\n<color=#ff7a62>Red box: not enough space for the new building. Clear the marked area first.</color>";
            return upgradeSpots.Any(s => s.Free)
                ? "\n\n<color=#9ee377>Bright green box: here the annex is built.</color>"
                : "\n\n<color=#ff7a62>No room for the annex on either side (red boxes): the building is upgraded without it.</color>";
        }

        // ---------- Layouts ---------- //

        public static string LayoutDir => Path.Combine(Imports.Dir, "layouts");

        /// <summary>
        /// Writes the clip as a text file: a header, then for each building a B line followed by
        /// one P line per part, then one R line per road cell. Fields are separated by ';'.
        /// </summary>
        private void SaveLayout(Clip c)
        {
            try
            {
                Directory.CreateDirectory(LayoutDir);
                int n = 1;
                while (File.Exists(Path.Combine(LayoutDir, "Layout " + n + ".annolayout"))) n++;
                string name = "Layout " + n + " – " + Describe(c);
                // Invariant culture keeps '.' as the decimal mark, so a comma-decimal locale
                // cannot clash with the ';' separators.
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("#AnnoLayout 1");
                sb.AppendLine("#Name:" + name);
                foreach (var it in c.Items)
                {
                    sb.AppendLine(string.Join(";", "B", ((int)it.Def.Type).ToString(), it.Free ? "1" : "0",
                        it.Off.x.ToString(inv), it.Off.z.ToString(inv), it.Yaw.ToString(inv),
                        it.Plan.HalfW.ToString(inv), it.Plan.HalfD.ToString(inv)));
                    foreach (var p in it.Plan.Parts)
                        sb.AppendLine(string.Join(";", "P", p.Prefab, p.Pos.x.ToString(inv), p.Pos.y.ToString(inv),
                            p.Pos.z.ToString(inv), p.Rot.x.ToString(inv), p.Rot.y.ToString(inv), p.Rot.z.ToString(inv),
                            p.Rot.w.ToString(inv), ((int)p.Tag).ToString()));
                }
                foreach (var r in c.Roads) sb.AppendLine("R;" + r.Key.x + ";" + r.Key.y + ";" + r.Value);
                File.WriteAllText(Path.Combine(LayoutDir, "Layout " + n + ".annolayout"), sb.ToString());
                // Reloading the list makes the new file show up under Blueprints straight away.
                Layouts.Reload();
                Toast("Saved as \"" + name + "\" – find it under Blueprints");
            }
            catch (Exception ex) { Toast("Could not save layout: " + ex.Message); }
        }

        private void LoadLayout(Layouts.Entry e)
        {
            var c = Layouts.Load(e);
            // A null result or a layout with neither buildings nor roads is rejected before paste
            // mode starts.
            if (c == null || c.Items.Count + c.Roads.Count == 0) { Toast("Layout is empty or broken"); return; }
            // Remembering the loaded clip lets it be reused later like any other copied group.
            lastClip = c;
            StartPaste(c);
            Toast(c.Name + "  ·  click to place, R rotate");
        }

        // ---------- Palette: Copy/Move panel ---------- //

        private void DrawPastePanel()
        {
            // The panel exists only in paste mode; a move offers only Cancel, and a copy offers
            // saving and Done.
            if (tool != Tool.Paste || clip == null) return;
            float pw = 470f, ph = 86f;
            var panel = Reg(new Rect((UI.W - pw) / 2f, 84f, pw, ph));
            UI.Frame(panel);
            UI.TextShadow(new Rect(panel.x, panel.y + 8f, pw, 26f), (clip.Move ? "Move  ·  " : "Copy  ·  ") + Describe(clip), UI.HeadC);
            if (clip.Move)
            {
                if (UI.Button(new Rect(panel.x + (pw - 140) / 2f, panel.y + 42f, 140f, SelRowH), "Cancel", false, true)) SetTool(Tool.None);
                return;
            }
            if (UI.Button(new Rect(panel.x + 24f, panel.y + 42f, 200f, SelRowH), "Save as layout", false, true)) SaveLayout(clip);
            // The tooltip checks the same rectangle as the Save button above.
            if (UI.Hover(new Rect(panel.x + 24f, panel.y + 42f, 200f, SelRowH))) tip = "<b>Save as layout</b>\nKeeps this group of buildings and roads under Blueprints, so you can place it again any time.";
            if (UI.Button(new Rect(panel.xMax - 164f, panel.y + 42f, 140f, SelRowH), "Done", false, true)) SetTool(Tool.None);
        }
    }
}
