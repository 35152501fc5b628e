/*
 * Lets the local player walk on foot through a loaded copy of a friend's town and keeps them
 * inside it. Start finds a free stand near the focus and places the player there. Each frame, Tick
 * holds the player inside a square around SocialVisit.Spot, lifts them back if they sink far below
 * ground, and streams vegetation patches around them. Blocked returns true while walking so
 * callers can refuse actions. All of this state is static and is torn down by Stop. TerrainPre
 * uses a Harmony prefix to copy each heightmap's heights before TerrainComp applies edits, and
 * Stored rebuilds a height from that copy plus the level and smooth deltas.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// Laufmodus im kopierten Dorf.
    /// Der Besucher betritt den begehbaren Ausschnitt, läuft darauf zu Fuss umher
    /// und kann dort nichts verändern.
    /// </summary>
    public static class VisitWalk
    {
        /// <summary>
        /// on is the requested mode, while walker is the player it was started for; both are
        /// cleared together in Stop.
        /// </summary>
        static bool on;
        static Player walker;
        /// <summary>
        /// Unscaled-time deadlines: the edge or block message is not shown again until that moment
        /// has passed.
        /// </summary>
        static float edgeHintT, blockHintT;

        /// <summary>
        /// True only while the walker is still the current local player, so a destroyed or replaced
        /// player counts as not walking.
        /// </summary>
        public static bool On => on && walker != null && walker == Player.m_localPlayer;

        /// <summary>
        /// Returns null on success, or a localized message saying why walking cannot start.
        /// </summary>
        public static string Start(Player pl)
        {
            var q = SocialVisit.Snap;
            if (pl == null || pl.IsDead() || !SocialVisit.Active || q == null)
                return L.T("Open a friend's town first");
            if (!SocialVisit.GroundReady)
                return L.T("The town is still loading – try again in a moment");
            SocialVisit.Solidify(true);
            // Pushes pending transform changes into the physics engine so FindStand's capsule
            // checks see the current colliders.
            Physics.SyncTransforms();
            Vector3 start = FindStand(AnnoMode.Focus);
            SocialVisit.OpenDoors();
            on = true; walker = pl;
            Place(pl, start);
            // Zeroed deadlines let the first edge and block messages appear at once.
            edgeHintT = blockHintT = 0f;
            Features.Use("social.walk");
            return null;
        }

        public static void Stop()
        {
            on = false; walker = null;
            ClearGrass();
            SocialVisit.Solidify(false);
        }

        /// <summary>Ein Stand im begehbaren Ausschnitt, zum Fokus gebeugt, frei, nicht im Meer.</summary>
        static Vector3 FindStand(Vector3 focus)
        {
            var q = SocialVisit.Snap;
            Vector3 c = SocialVisit.Spot;
            // Four metres tighter than the wall Tick enforces, so the stand is well inside; since
            // Limit is at least 20, lim is at least 16.
            float lim = Limit(q) - 4f;
            float sea = q.Water;
            // fx and fz are offsets from Spot, the coordinate frame that GroundAt expects.
            float fx = Mathf.Clamp(focus.x - c.x, -lim, lim), fz = Mathf.Clamp(focus.z - c.z, -lim, lim);
            Vector3 fallback = Vector3.zero; bool hasFall = false;
            // Rings search outward from the focus: ring 0 is the focus itself, and ring r has 8r
            // points at 3r metres, so ring 2 tests 16 points 22.5° apart at 6 m, out to 48 m at
            // ring 16.
            for (int ring = 0; ring <= 16; ring++)
            {
                int n = ring == 0 ? 1 : ring * 8;
                for (int k = 0; k < n; k++)
                {
                    float a = k * Mathf.PI * 2f / n;
                    float rd = ring * 3f;
                    float x = Mathf.Clamp(fx + Mathf.Cos(a) * rd, -lim, lim);
                    float z = Mathf.Clamp(fz + Mathf.Sin(a) * rd, -lim, lim);
                    float gy = SocialVisit.GroundAt(x, z);
                    Vector3 p = new Vector3(c.x + x, gy + 0.15f, c.z + z);
                    // A capsule from 0.6 to 1.7 m above the point, radius 0.45, on all layers and
                    // ignoring triggers; any hit means the spot is occupied.
                    if (Physics.CheckCapsule(p + Vector3.up * 0.6f, p + Vector3.up * 1.7f, 0.45f, -1, QueryTriggerInteraction.Ignore))
                        continue;
                    if (gy >= sea + 0.3f) return p;                 // trocken – so nah wie möglich
                    if (!hasFall) { fallback = p; hasFall = true; } // Strand erst, wenn nichts Trockenes frei ist
                }
            }
            // If every candidate was blocked, falls back to the clamped focus itself, 0.5 m above
            // the ground.
            return hasFall ? fallback : new Vector3(c.x + fx, SocialVisit.GroundAt(fx, fz) + 0.5f, c.z + fz);
        }

        /// <summary>
        /// Half-extent of the walkable square around Spot: Half minus 38, but never below 20, so
        /// Half 100 gives 62 and Half 50 gives 20.
        /// </summary>
        static float Limit(SocialSnap.Snap s) => Mathf.Max(20f, s.Half - 38f);

        /// <summary>Auch der Rigidbody folgt – sonst kehrt der Spieler am nächsten Frame an seine alte Stelle zurück.</summary>
        static void Place(Player pl, Vector3 p)
        {
            pl.transform.position = p;
            Rigidbody rb = pl.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = p; rb.linearVelocity = Vector3.zero; }
            // Sets a no-fall deadline six seconds ahead and resets the player's fall state, so the
            // teleport is not treated as a fall.
            AnnoMode.NoFallUntil = Time.time + 6f;
            AnnoMode.ResetFallOf(pl);
        }

        /// <summary>Jeden Frame: Bewegung an die Kopie »kleben« – sie läuft ihre Geometrie, nicht das leere Land.</summary>
        public static void Tick()
        {
            // If the mode is still flagged but the walker is gone or no longer local, the walk is
            // ended here.
            if (!On) { if (on) Stop(); return; }
            Player pl = walker;
            var q = SocialVisit.Snap;
            if (q == null) return;
            Vector3 c = SocialVisit.Spot;
            Vector3 p = pl.transform.position;
            float lim = Limit(q);
            float dx = p.x - c.x, dz = p.z - c.z;
            // Outside the square on either axis, the player is pushed back 0.3 m inside; with lim
            // 62 and dx 63.5, px becomes 61.7. Otherwise, a player more than 3 m below the ground
            // and 2 m below the water is lifted back onto the ground.
            if (Mathf.Abs(dx) > lim || Mathf.Abs(dz) > lim)
            {
                float px = Mathf.Clamp(dx, -lim + 0.3f, lim - 0.3f);
                float pz = Mathf.Clamp(dz, -lim + 0.3f, lim - 0.3f);
                // Keeps the current height if it is above the ground, so a jump at the wall is not
                // cut short, but never leaves the player under the surface.
                Vector3 to = new Vector3(c.x + px, Mathf.Max(p.y, SocialVisit.GroundAt(px, pz) + 0.1f), c.z + pz);
                // Bewegung abfangen, nicht hinterherrutschen – die Wand ist hart
                pl.transform.position = to;
                Rigidbody rb = pl.GetComponent<Rigidbody>();
                // Horizontal velocity and any downward velocity are dropped; upward velocity is
                // kept.
                if (rb != null) { rb.position = to; Vector3 v = rb.linearVelocity; rb.linearVelocity = new Vector3(0f, Mathf.Max(0f, v.y), 0f); }
                if (Time.unscaledTime > edgeHintT)
                { edgeHintT = Time.unscaledTime + 6f; pl.Message(MessageHud.MessageType.Center, L.T("The copy of the town ends here")); }
            }
            else if (p.y < SocialVisit.GroundAt(dx, dz) - 3f && p.y < q.Water - 2f)
                Place(pl, new Vector3(p.x, SocialVisit.GroundAt(dx, dz) + 0.3f, p.z));

            // Any grass failure turns vegetation off for good: grassOff is never reset by Stop or
            // ClearGrass.
            try { GrassTick(pl.transform.position); } catch (Exception e) { Plugin.Quiet(e, "VisitWalk.Grass"); ClearGrass(); grassOff = true; }
        }

        /// <summary>Jede Einwirkung auf fremden Besitz abfangen. Meldung nach Abstand, nicht pro Frame.</summary>
        public static bool Blocked()
        {
            if (!On) return false;
            if (Time.unscaledTime > blockHintT)
            {
                // Limits the message to one every 3 seconds, but the call still returns true each
                // time.
                blockHintT = Time.unscaledTime + 3f;
                var pl = Player.m_localPlayer;
                if (pl != null) pl.Message(MessageHud.MessageType.Center,
                    L.T("This is only a copy of the town – nothing here can be changed"));
            }
            return true;
        }

        // ---------------- echte Vegetation auf der Kopie ----------------

        static readonly Dictionary<Vector2Int, GameObject> patches = new Dictionary<Vector2Int, GameObject>();
        /// <summary>
        /// Parent of all patch objects, so one Destroy in ClearGrass removes every patch.
        /// </summary>
        static GameObject grassRoot;
        /// <summary>
        /// Built lazily by GrassTick; the list index seeds each kind's random sequence, so its
        /// order fixes the layout.
        /// </summary>
        static List<ClutterSystem.Clutter> kinds;
        static bool grassOff;
        /// <summary>
        /// Running total, added in MakePatch and subtracted through Count when patches are dropped.
        /// </summary>
        public static int GrassInstances;
        public static int GrassPatches => patches.Count;

        /// <summary>Der Slider Vegetationsdichte steht auf 0 % – sofort alles weg.</summary>
        static bool GrassSettingOff(ClutterSystem cs)
        {
            // The cached answer is reused for one second before reflection is used again.
            if (Time.unscaledTime < qualityT) return qualityOff;
            qualityT = Time.unscaledTime + 1f;   // sekundenweise reicht
            // Reads the private m_quality field. A missing field or a failed read counts as not
            // off.
            try { qualityOff = fQuality != null && Convert.ToInt32(fQuality.GetValue(cs)) == 0; }
            catch (Exception e) { Plugin.Quiet(e, "VisitWalk.Quality"); qualityOff = false; }
            return qualityOff;
        }
        static readonly FieldInfo fQuality = AccessTools.Field(typeof(ClutterSystem), "m_quality");
        static float qualityT; static bool qualityOff;

        static void ClearGrass()
        {
            if (grassRoot != null) UnityEngine.Object.Destroy(grassRoot);
            // kinds is reset as well, so the next GrassTick rebuilds the list from the current
            // ClutterSystem.
            grassRoot = null; patches.Clear(); GrassInstances = 0; kinds = null;
        }

        /// <summary>Begehbare Stellen mit derselben Vegetation wie im echten Dorf – am Fussboden, nicht in der Luft.
        /// Je Patch und Art ein InstanceRenderer der Prefab des Originals; Dichte je Quadratmeter so gross wie im Original.</summary>
        static void GrassTick(Vector3 at)
        {
            ClutterSystem cs = ClutterSystem.instance;
            if (cs == null || grassOff) return;
            // Switching the setting off removes existing grass at once; patches are only rebuilt
            // once it is on again.
            if (GrassSettingOff(cs)) { if (grassRoot != null) ClearGrass(); return; }

            // Arten einmal: nur die Vegetationsflächen ohne Meerestiefen-Bereich – was im Meer liegt,
            // gehört nicht in die Kopie.
            if (kinds == null)
            {
                kinds = new List<ClutterSystem.Clutter>();
                // Equal minimum and maximum ocean depth marks a kind with no ocean-depth range;
                // only those kinds are used.
                foreach (var c in cs.m_clutter)
                    if (c != null && c.m_enabled && c.m_instanced && c.m_prefab != null && c.m_amount > 0
                        && c.m_prefab.GetComponent<InstanceRenderer>() != null
                        && c.m_minOceanDepth == c.m_maxOceanDepth)
                        kinds.Add(c);
            }
            if (grassRoot == null) grassRoot = new GameObject("VisitGrass");

            // Patch edge of at least 4 m and a reach of at least 20 m keep the loops bounded even
            // with odd settings.
            float size = Mathf.Max(4f, cs.m_grassPatchSize);
            float reach = Mathf.Max(20f, cs.m_distance);
            // FloorToInt keeps negative coordinates in the right cell: x = -1 with size 10 gives
            // index -1, not 0.
            Vector2Int centre = new Vector2Int(Mathf.FloorToInt(at.x / size), Mathf.FloorToInt(at.z / size));
            // Ring radius in patches; reach 80 and size 10 give 8.
            int ring = Mathf.CeilToInt(reach / size);

            // Patches im Bereich nachziehen, weiter weg wieder abgeben – sonst wächst der Speicher mit der Wegstrecke
            List<Vector2Int> drop = null;
            // Patches more than ring + 1 away on either axis are dropped. The one-patch margin
            // stops cells at the boundary from being rebuilt and dropped over and over. Keys are
            // collected first because the dictionary cannot change during enumeration.
            foreach (var kv in patches)
                if (Mathf.Abs(kv.Key.x - centre.x) > ring + 1 || Mathf.Abs(kv.Key.y - centre.y) > ring + 1)
                    (drop ?? (drop = new List<Vector2Int>())).Add(kv.Key);
            if (drop != null) foreach (var d in drop)
            {
                GameObject old = patches[d]; patches.Remove(d);
                // Null entries mark cells found empty before and are simply removed.
                if (old != null) { GrassInstances -= Count(old); UnityEngine.Object.Destroy(old); }
            }

            // das Nötige zuerst: von innen nach aussen, wenige Patches je Frame
            int made = 0;
            // At most three new patches per frame, visited in growing square rings so the nearest
            // cells come first.
            for (int radius = 0; radius <= ring && made < 3; radius++)
                for (int ix = -radius; ix <= radius && made < 3; ix++)
                    for (int iy = -radius; iy <= radius && made < 3; iy++)
                    {
                        // Only the border cells of each square ring count; inner cells belonged to
                        // smaller radii.
                        if (Mathf.Max(Mathf.Abs(ix), Mathf.Abs(iy)) != radius) continue;
                        var id = new Vector2Int(centre.x + ix, centre.y + iy);
                        if (patches.ContainsKey(id)) continue;
                        Vector2 patchCentre = new Vector2((id.x + 0.5f) * size, (id.y + 0.5f) * size);
                        // Corner cells beyond the circular reach are stored as null so they are
                        // not checked again every frame.
                        if ((patchCentre - new Vector2(at.x, at.z)).magnitude > reach + size) { patches[id] = null; continue; }
                        // MakePatch returns null outside the copy, and such a call still uses up
                        // one of the three builds.
                        patches[id] = MakePatch(cs, id, size);
                        made++;
                    }
        }

        static int Count(GameObject go)
        {
            int n = 0;
            // Each renderer holder is named after its instance count by MakePatch; names that are
            // not numbers count as 0.
            foreach (Transform t in go.transform) if (int.TryParse(t.name, out int c)) n += c;
            return n;
        }

        /// <summary>Alle Gewächse einer Art, die in diesem Quadrat im Original stehen – deterministisch nach Lage und Art,
        /// also immer dieselben Halme an derselben Stelle.</summary>
        static GameObject MakePatch(ClutterSystem cs, Vector2Int id, float size)
        {
            SocialSnap.Snap q = SocialVisit.Snap;
            Vector3 c = SocialVisit.Spot;
            float x0 = id.x * size, z0 = id.y * size;
            // Two metres inside Half; candidates outside this square are skipped.
            float half = q.Half - 2f, sea = q.Water;
            // A patch that lies entirely outside the square gets no object at all.
            if (x0 + size < c.x - half || x0 > c.x + half || z0 + size < c.z - half || z0 > c.z + half)
                return null;   // ausserhalb der begehbaren Mitte
            var root = new GameObject("p" + id.x + "_" + id.y);
            root.transform.SetParent(grassRoot.transform, false);
            float cx = x0 + size * 0.5f, cz = z0 + size * 0.5f;

            for (int ki = 0; ki < kinds.Count; ki++)
            {
                ClutterSystem.Clutter cl = kinds[ki];
                // Instances tried per patch and kind: m_amount scaled by m_amountScale, then
                // rounded; zero or less skips the kind.
                int n = Mathf.RoundToInt(cl.m_amount * cs.m_amountScale);
                if (n <= 0) continue;
                // The seed mixes patch index, kind index and SocialVisit.Version, so the same
                // inputs always give the same positions.
                System.Random rnd = new System.Random(id.x * 73856093 ^ id.y * 19349663 ^ ki * 83492791 ^ SocialVisit.Version);
                InstanceRenderer ir = null;
                int added = 0;
                for (int i = 0; i < n; i++)
                {
                    // Five numbers are drawn for each candidate before any test can reject it, so
                    // candidate i always gets the same values whatever happened to earlier ones.
                    float x = x0 + (float)rnd.NextDouble() * size;
                    float z = z0 + (float)rnd.NextDouble() * size;
                    float yaw = (float)rnd.NextDouble() * 360f;
                    float scale = Mathf.Lerp(cl.m_scaleMin, cl.m_scaleMax, (float)rnd.NextDouble());
                    float r = (float)rnd.NextDouble();      // immer gezogen, damit die Folge je Halm gleich bleibt
                    // Offsets from Spot, the frame used by Cell, BiomeAt, GroundAt and the noise
                    // lookups below.
                    float wx = x - c.x, wz = z - c.z;
                    if (Mathf.Abs(wx) > half || Mathf.Abs(wz) > half) continue;
                    int ci = SocialVisit.Cell(wx, wz);
                    // The kind's biome flags must share at least one bit with the cell's biome.
                    if (((int)cl.m_biome & (int)SocialVisit.BiomeAt(ci)) == 0) continue;
                    // Cleared cells need m_onCleared; other cells need m_onUncleared.
                    if (SocialVisit.ClearedAt(ci) ? !cl.m_onCleared : !cl.m_onUncleared) continue;
                    float gy = SocialVisit.GroundAt(wx, wz);
                    // Height above the copy's water level, tested against the kind's altitude
                    // range.
                    float alt = gy - sea;
                    if (alt < cl.m_minAlt || alt > cl.m_maxAlt) continue;
                    float hx1 = SocialVisit.GroundAt(wx + 1, wz), hx0 = SocialVisit.GroundAt(wx - 1, wz);
                    float hz1 = SocialVisit.GroundAt(wx, wz + 1), hz0 = SocialVisit.GroundAt(wx, wz - 1);
                    // Central differences over 2 m: if hx1 - hx0 is 2, the x slope is 1, the
                    // normal is (-1, 1, 0) normalized and the tilt is 45°.
                    Vector3 normal = new Vector3(-(hx1 - hx0) * 0.5f, 1f, -(hz1 - hz0) * 0.5f).normalized;
                    float tiltDeg = Mathf.Acos(Mathf.Clamp01(normal.y)) * Mathf.Rad2Deg;
                    if (tiltDeg > cl.m_maxTilt || tiltDeg < cl.m_minTilt) continue;
                    if (cl.m_inForest)
                    {
                        float forest = WorldGenerator.GetForestFactor(new Vector3(wx, 0f, wz));
                        if (forest < cl.m_forestTresholdMin || forest > cl.m_forestTresholdMax) continue;
                    }
                    if (cl.m_fractalScale > 0f)
                    {
                        // Perlin noise at offset coordinates, shifted by 1000 plus the kind's
                        // offset; out-of-band values are rejected.
                        float fr = Mathf.PerlinNoise(wx * cl.m_fractalScale + cl.m_fractalOffset + 1000f,
                                                     wz * cl.m_fractalScale + cl.m_fractalOffset + 1000f);
                        if (fr < cl.m_fractalTresholdMin || fr > cl.m_fractalTresholdMax) continue;
                    }
                    if (cl.m_minVegetation != cl.m_maxVegetation)
                    {
                        // Mittelfrequente Flecken, hier deterministisch
                        float v = Mathf.PerlinNoise(wx * 0.02f + 31.7f, wz * 0.02f + 17.3f);
                        if (v < cl.m_minVegetation || v > cl.m_maxVegetation) continue;
                    }
                    if (cl.m_snapToWater) gy = sea;
                    // Sinks the instance by up to m_randomOffset, using the value drawn earlier.
                    gy -= cl.m_randomOffset * r;

                    Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
                    // Tilting kinds are turned from straight up onto the ground normal after their
                    // yaw.
                    if (cl.m_terrainTilt) rot = Quaternion.FromToRotation(Vector3.up, normal) * rot;

                    // The holder is made only when the first instance passes every test, so kinds
                    // with nothing in this patch add no object. It sits at the patch centre on the
                    // ground.
                    if (ir == null)
                    {
                        Vector3 pc = new Vector3(cx, SocialVisit.GroundAt(cx - c.x, cz - c.z), cz);
                        var holder = UnityEngine.Object.Instantiate(cl.m_prefab, pc, Quaternion.identity, root.transform);
                        ir = holder.GetComponent<InstanceRenderer>();
                        // Without an InstanceRenderer the holder is destroyed and the rest of this
                        // kind is skipped.
                        if (ir == null) { UnityEngine.Object.Destroy(holder); break; }
                    }
                    ir.AddInstance(new Vector3(x, gy, z), rot, scale);
                    added++;
                }
                // The instance count goes into the holder's name so Count can subtract it when the
                // patch is dropped.
                if (ir != null) { ir.gameObject.name = added.ToString(); GrassInstances += added; }
            }
            return root;
        }
    }

    /// <summary>Höhen jeder Heightmap, bevor TerrainComp seine Änderungen aufträgt.</summary>
    public static class TerrainPre
    {
        /// <summary>
        /// Pre is a copy of the heights before the edit, Base is the base-height array kept as
        /// given, and Frame is the frame of the capture.
        /// </summary>
        public class P { public float[] Pre; public float[] Base; public int Frame; }
        static readonly Dictionary<Heightmap, P> map = new Dictionary<Heightmap, P>();
        /// <summary>
        /// Set only once the prefix is in place; otherwise stays false and the Patch warnings
        /// report it.
        /// </summary>
        public static bool Active;
        public static int Captures;

        public static void Patch(Harmony h)
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(TerrainComp), "ApplyToHeightmap");
                if (m == null) { Plugin.Warn("[Terrain] ApplyToHeightmap nicht gefunden - Ausgangshoehen werden zurueckgerechnet"); return; }
                ParameterInfo[] ps = m.GetParameters();
                // Checks the argument positions Capture depends on: index 1 List<float>, index 2
                // float[], index 4 Heightmap.
                if (ps.Length < 5 || ps[1].ParameterType != typeof(System.Collections.Generic.List<float>)
                    || ps[2].ParameterType != typeof(float[]) || ps[4].ParameterType != typeof(Heightmap))
                { Plugin.Warn("[Terrain] ApplyToHeightmap hat andere Parameter - Ausgangshoehen werden zurueckgerechnet"); return; }
                h.Patch(m, prefix: new HarmonyMethod(typeof(TerrainPre), nameof(Capture)));
                Active = true;
            }
            catch (Exception e) { Plugin.Warn("[Terrain] Ausgangshoehen: " + e.Message); }
        }

        /// <summary>
        /// Harmony binds __1, __2 and __4 to the method's arguments by position, which is why Patch
        /// checks those types.
        /// </summary>
        static void Capture(System.Collections.Generic.List<float> __1, float[] __2, Heightmap __4)
        {
            try
            {
                if (__1 == null || __4 == null) return;
                if (!map.TryGetValue(__4, out P p))
                {
                    // Over 400 entries, Prune drops only destroyed heightmaps, so live entries can
                    // still grow the map past that count.
                    if (map.Count > 400) Prune();
                    p = new P { Pre = new float[__1.Count] }; map[__4] = p;
                }
                // The existing array is reused when the size matches; otherwise a new one is made.
                if (p.Pre == null || p.Pre.Length != __1.Count) p.Pre = new float[__1.Count];
                // The prefix runs before the edit is applied, so copying here keeps the heights as
                // they were.
                __1.CopyTo(p.Pre);
                p.Base = __2; p.Frame = Time.frameCount;
                Captures++;
            }
            catch (Exception e) { Plugin.Quiet(e, "TerrainPre.Capture"); }
        }

        static void Prune()
        {
            System.Collections.Generic.List<Heightmap> gone = new System.Collections.Generic.List<Heightmap>();
            // Unity's == treats a destroyed Heightmap as null, which is how stale keys are found.
            foreach (var k in map.Keys) if (k == null) gone.Add(k);
            foreach (var k in gone) map.Remove(k);
        }

        public static P Get(Heightmap hm) => hm != null && map.TryGetValue(hm, out P p) ? p : null;

        /// <summary>Ausgangshöhe plus Änderung, auf die Grenzen um die Basishöhe geklemmt.</summary>
        public static float Stored(P p, System.Collections.Generic.List<float> shown, float[] level, float[] smooth, int i)
        {
            // Uses the captured height when the index is in range, otherwise the height currently
            // shown.
            float pre = p != null && i < p.Pre.Length ? p.Pre[i] : shown[i];
            if (level == null || smooth == null || i >= level.Length || i >= smooth.Length) return pre;
            float d = level[i] + smooth[i];
            // With no level or smooth change, the height is returned as is, without clamping.
            if (d == 0f) return pre;
            float sum = pre + d;
            if (p != null && p.Base != null && i < p.Base.Length)
                sum = Mathf.Clamp(sum, p.Base[i] + TerrainLimit.Min, p.Base[i] + TerrainLimit.Max);
            return sum;
        }
    }
}
