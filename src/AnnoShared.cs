/*
 * Checks a blueprint's planned footprint for existing building pieces in the way and tells the
 * player about them. Blockers turns each blocking piece into a Hit with a display name, a reason
 * it cannot be removed (if any) and its world bounds, then turns hits into short text, log lines
 * and pooled line markers in the world. The markers show only in frames where Show runs, so
 * EndFrame must be called each frame after any Show call. BossAltar works out the next unbeaten
 * boss from the global keys in Ages.Keys, writes hint text for it and puts that boss's altar on
 * the minimap through the game's own location discovery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    public static class Blockers
    {
        /// <summary>
        /// One blocking piece as described by Describe; Box is the union of its enabled,
        /// non-trigger collider bounds.
        /// </summary>
        public class Hit
        {
            public Piece Piece;
            public ZNetView NV;
            public string Name;
            public string Why;      // null = can be removed normally
            public bool Buried;
            public Bounds Box;
        }

        /// <summary>
        /// Cache of the last Find result, kept so the costly Describe and WhyNot work is not redone
        /// for an unchanged set of blockers.
        /// </summary>
        static readonly List<Hit> last = new List<Hit>();
        static int lastSig;

        /// <summary>
        /// The box hangs 1.7 above c with half height 1.4, so it spans 0.3 to 3.1 above the centre
        /// and misses the ground. Each horizontal half size is the blueprint half size less 1.3, at
        /// least 0.5: HalfW 4 gives 2.7, and HalfW 1.5 gives 0.2, which is raised to 0.5. It tests
        /// all layers and skips triggers.
        /// </summary>
        static Collider[] Overlap(Blueprint bp, Vector3 c, Quaternion rot)
        {
            var size = new Vector3(Mathf.Max(0.5f, bp.HalfW - 1.3f), 1.4f,
                                   Mathf.Max(0.5f, bp.HalfD - 1.3f));
            return Physics.OverlapBox(c + Vector3.up * 1.7f, size, rot, ~0,
                                      QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Returns the piece's ZNetView only if the collider belongs to a networked Piece whose
        /// "anno_grp" is not in exceptGroups and which is not a tree sapling; anything else does
        /// not count as blocking.
        /// </summary>
        static ZNetView Blocking(Collider c, HashSet<int> exceptGroups)
        {
            var piece = c.GetComponentInParent<Piece>();
            if (piece == null) return null;
            var nv = piece.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return null;
            if (exceptGroups != null && exceptGroups.Contains(nv.GetZDO().GetInt("anno_grp"))) return null;
            if (Util.IsTreeSapling(piece)) return null;
            return nv;
        }

        /// <summary>
        /// Stops at the first blocking collider and builds no Hit objects, unlike Find.
        /// </summary>
        public static bool Any(Blueprint bp, Vector3 c, Quaternion rot, HashSet<int> exceptGroups = null)
        {
            foreach (var col in Overlap(bp, c, rot))
                if (Blocking(col, exceptGroups) != null) return true;
            return false;
        }

        /// <summary>
        /// Several colliders of one piece give a single entry, since duplicates are dropped.
        /// </summary>
        public static List<Hit> Find(Blueprint bp, Vector3 c, Quaternion rot, HashSet<int> exceptGroups = null)
        {
            var nvs = new List<ZNetView>();
            foreach (var col in Overlap(bp, c, rot))
            {
                var nv = Blocking(col, exceptGroups);
                if (nv != null && !nvs.Contains(nv)) nvs.Add(nv);
            }
            // Order-sensitive hash of the count and instance IDs; int arithmetic wraps on
            // overflow, which only changes the value. The cache is rebuilt when it differs, when
            // the count differs or when any cached view has been destroyed.
            int sig = nvs.Count; foreach (var nv in nvs) sig = sig * 31 + nv.GetInstanceID();
            if (sig != lastSig || last.Count != nvs.Count || last.Any(h => h.NV == null))
            {
                lastSig = sig;
                last.Clear();
                foreach (var nv in nvs) last.Add(Describe(nv));
            }
            // Returns a copy, so callers can change the list without touching the cache.
            return new List<Hit>(last);
        }

        static Hit Describe(ZNetView nv)
        {
            var p = nv.GetComponent<Piece>();
            var h = new Hit { Piece = p, NV = nv };
            h.Name = NameOf(p);
            var cs = nv.GetComponentsInChildren<Collider>();
            // With no enabled solid collider the box stays 1 unit wide around the piece position.
            Bounds b = new Bounds(nv.transform.position, Vector3.one);
            bool first = true;
            foreach (var c in cs) if (c.enabled && !c.isTrigger) { if (first) { b = c.bounds; first = false; } else b.Encapsulate(c.bounds); }
            h.Box = b;
            // Buried when the top of the box is less than 0.05 above Util.Ground at its centre.
            h.Buried = b.max.y < Util.Ground(b.center) + 0.05f;
            h.Why = WhyNot(p);
            return h;
        }

        public static string NameOf(Piece p)
        {
            if (p == null) return "?";
            string n = null;
            try { n = Localization.instance != null ? Localization.instance.Localize(p.m_name) : p.m_name; } catch (Exception e) { Plugin.Quiet(e, "Blockers.NameOf"); }
            // A result that is empty or still starts with "$" counts as an unresolved token, and
            // the prefab name is used instead.
            if (string.IsNullOrEmpty(n) || n.StartsWith("$")) n = Util.PrefabName(p.gameObject);
            return n;
        }

        /// <summary>
        /// Reasons we can't take this down same as the game's own rules.
        /// </summary>
        public static string WhyNot(Piece p)
        {
            // Checks run in order and the first match is the reason shown; null means the piece
            // may be removed. A creator of 0 counts as nobody's, so only a nonzero ID other than
            // the local player's blocks.
            if (p == null) return "gone";
            var nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return "gone";
            var zdo = nv.GetZDO();
            if (Col.Foreign(zdo)) return "belongs to " + Peers.NameOf(Col.Of(zdo));
            long creator = 0; try { creator = p.GetCreator(); } catch (Exception e) { Plugin.Quiet(e, "Blockers.Creator"); }
            if (creator != 0 && creator != Col.PlayerId()) return "built by another player";
            if (zdo.GetInt("anno_site") != 0) return "belongs to a village";
            int grp = zdo.GetInt("anno_grp");
            // Pieces flagged "anno_wall" skip the building and construction-site checks even when
            // they carry a group.
            if (grp != 0 && !zdo.GetBool("anno_wall"))
            {
                var b = AnnoBuilding.All.FirstOrDefault(a => a != null && a.Valid && a.Group == grp);
                if (b != null) return "part of " + (b.Def != null ? b.Def.Name : "a building") + " – demolish the building instead";
                if (HouseGen.UnderConstruction(grp)) return "part of a construction site";
            }
            if (p.GetComponent<Ship>() != null) return "a ship – sail it away";
            if (p.GetComponent<Vagon>() != null) return "a cart – pull it away";
            if (p.GetComponent<Bed>() != null) return "a bed – your Viking leaves beds alone";
            if (p.GetComponent<PrivateArea>() != null) return "a ward – take it down yourself";
            if (p.GetComponent<TeleportWorld>() != null) return "a portal – take it down yourself";
            if (!p.m_canBeRemoved) return "can't be taken down";
            if (!p.CanBeRemoved()) return "a chest with items – empty it first";
            if (Location.IsInsideNoBuildLocation(p.transform.position))
                return "in a place where nothing can be built or removed";
            if (!PrivateArea.CheckAccess(p.transform.position, 0f, false, false))
                return "inside a ward you have no access to";
            return null;
        }

        public static string Summary(List<Hit> hits, int max = 3)
        {
            // Hits are grouped by name, with buried ones kept apart, and the largest group comes
            // first. Example: five groups with max 3 give "3× A, B, C +2 more", where the "+2
            // more" counts groups, not pieces.
            var names = hits.GroupBy(h => h.Name + (h.Buried ? " (under the ground)" : ""))
                            .OrderByDescending(g => g.Count())
                            .Select(g => (g.Count() > 1 ? g.Count().ToString() + "× " : "") + g.Key)
                            .ToList();
            var s = string.Join(", ", names.Take(max).ToArray());
            if (names.Count > max) s += " +" + (names.Count - max) + " more";
            return s;
        }

        public static string Reasons(List<Hit> hits, int max = 2)
        {
            // Only hits with a reason take part; the same name and reason appear once, and at most
            // max of them are joined with " · ".
            return string.Join(" · ", hits.Where(h => h.Why != null)
                                          .Select(h => h.Name + ": " + h.Why)
                                          .Distinct().Take(max).ToArray());
        }

        public static void Log(string what, List<Hit> hits)
        {
            // Hits whose view is already destroyed are left out of the list, but hits.Count still
            // counts them.
            Plugin.Log("[Platz] " + what + " blockiert von " + hits.Count + ": " +
                       string.Join("; ", hits.Where(h => h.NV != null)
                           .Select(h => Util.PrefabName(h.NV.gameObject) + " @" + h.NV.transform.position.ToString("F1") +
                                        (h.Buried ? " unter dem Boden" : "") +
                                        (h.Why != null ? " (" + h.Why + ")" : "")).ToArray()));
        }

        /// <summary>
        /// Pool of line markers reused across frames; Mark grows it and only enables or disables
        /// entries, never destroying them.
        /// </summary>
        static readonly List<LineRenderer> marks = new List<LineRenderer>();
        const int MaxMarks = 24;
        static Material mat;
        static float glowT;
        static int shownFrame = -10;

        public static void Show(List<Hit> hits)
        {
            // Frame stamp read by EndFrame; without it the markers would be hidden in the same
            // frame they were drawn.
            shownFrame = Time.frameCount;
            if (hits.Count > 0) Features.Use("build.blocked_info");
            // Game highlighting is refreshed at most every 0.15 s of unscaled time, while the
            // lines are redrawn on every call.
            bool glow = Time.unscaledTime >= glowT;
            if (glow) glowT = Time.unscaledTime + 0.15f;
            int used = 0;
            foreach (var h in hits)
            {
                // Each hit takes two markers, so with MaxMarks 24 at most 12 hits are drawn.
                if (used + 2 > MaxMarks) break;
                if (h.NV == null) continue;
                if (glow) try { var wnt = h.NV.GetComponent<WearNTear>(); if (wnt != null) wnt.Highlight(); } catch (Exception e) { Plugin.Quiet(e, "Blockers.Highlight"); }
                // Orange for a piece that could be removed, red for one with a reason in Why.
                var col = h.Why == null ? new Color(1f, 0.55f, 0.2f, 0.9f) : new Color(1f, 0.25f, 0.2f, 0.9f);
                var box = h.Box;
                // The rectangle sits 0.15 above the higher of the box top and the ground, so
                // buried pieces are still marked above the surface.
                float top = Mathf.Max(box.max.y, Util.Ground(box.center)) + 0.15f;
                // Half sizes of at least 0.4 keep small pieces visible.
                float r = Mathf.Max(0.4f, box.extents.x), z = Mathf.Max(0.4f, box.extents.z);
                var a = Mark(used++, true, col); if (a == null) break;
                a.positionCount = 4;
                a.SetPositions(new[]
                {
                    new Vector3(box.center.x - r, top, box.center.z - z),
                    new Vector3(box.center.x + r, top, box.center.z - z),
                    new Vector3(box.center.x + r, top, box.center.z + z),
                    new Vector3(box.center.x - r, top, box.center.z + z)
                });
                var b = Mark(used++, false, col); if (b == null) break;
                b.positionCount = 2;
                // Vertical line from the box bottom (never above the rectangle) up to 3 above the
                // rectangle.
                b.SetPositions(new[] { new Vector3(box.center.x, Mathf.Min(box.min.y, top), box.center.z), new Vector3(box.center.x, top + 3f, box.center.z) });
            }
            // Markers left over from a call with more hits are turned off.
            for (int i = used; i < marks.Count; i++)
                if (marks[i] != null && marks[i].gameObject.activeSelf) marks[i].gameObject.SetActive(false);
        }

        /// <summary>Marker disappear as soon as you stop aiming at them.</summary>
        public static void EndFrame()
        {
            // If Show did not run in this frame, all markers are hidden.
            if (shownFrame != Time.frameCount) Hide();
        }

        public static void Hide()
        {
            foreach (var m in marks) if (m != null && m.gameObject.activeSelf) m.gameObject.SetActive(false);
        }

        /// <summary>
        /// Grows the pool up to index i and sets up entry i. It returns null when the
        /// "Sprites/Default" shader is missing or the pooled object was destroyed, and Show then
        /// stops drawing.
        /// </summary>
        static LineRenderer Mark(int i, bool loop, Color c)
        {
            while (marks.Count <= i)
            {
                if (mat == null)
                {
                    var sh = Shader.Find("Sprites/Default"); if (sh == null) return null;
                    mat = new Material(sh);
                }
                var go = new GameObject("AnnoBlockMark");
                // Kept across scene loads so the pool stays valid.
                UnityEngine.Object.DontDestroyOnLoad(go);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = mat;
                lr.useWorldSpace = true;
                lr.widthMultiplier = 0.12f;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                marks.Add(lr);
            }
            var m = marks[i];
            if (m == null) return null;
            if (!m.gameObject.activeSelf) m.gameObject.SetActive(true);
            m.loop = loop;
            m.startColor = m.endColor = c;
            return m;
        }
    }

    public static class BossAltar
    {
        /// <summary>
        /// Names, Locations, Pins and Offering are parallel arrays of seven entries, read with the
        /// same boss index.
        /// </summary>
        public static readonly string[] Names = { "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader" };
        static readonly string[] Locations = { "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen",
                                               "GoblinKing", "Mistlands_DvergrBossEntrance1", "FaderLocation" };
        static readonly string[] Pins = { "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass", "$enemy_dragon",
                                          "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader" };
        public static readonly string[] Offering =
        {
            "2 Deer Trophies", "3 Ancient Seeds", "10 Withered Bones", "3 Dragon Eggs",
            "5 Fuling Totems", "the Sealbreaker", "3 Bells"
        };

        static float t;
        static int marked = -1;
        static System.Reflection.FieldInfo fiPins;

        /// <summary>
        /// Forces the next Update to mark a pin again, after a 3 second delay.
        /// </summary>
        public static void Reset() { marked = -1; t = 3f; }

        /// <summary>Index of the next boss still to be beaten.</summary>
        public static int Next
        {
            get
            {
                // Scans from index 1 and returns one less than the first key not yet set. Example:
                // Keys[1] set and Keys[2] not gives 1. If all are set it returns the last index,
                // which Hint and Update check against their arrays.
                for (int i = 1; i < Ages.Keys.Length; i++)
                    if (!Defs.GlobalKey(Ages.Keys[i]))
                        return i - 1;
                return Ages.Keys.Length - 1;
            }
        }

        /// <summary>One-line pointer at the next boss, surfaced wherever offerings are made.</summary>
        public static string Hint()
        {
            int i = Next;
            if (i < 0 || i >= Names.Length) return "";
            // With BossCamps on, the hint points at the boss's camp site and the altar is not
            // mentioned.
            if (Plugin.BossCamps.Value)
            {
                var camp = Sites.All.FirstOrDefault(x => x.Kind == (int)SiteKind.BossCamp && x.Boss == i);
                if (camp != null && camp.Discovered)
                    return "Next boss: <b>" + Names[i] + "</b> in " + camp.Name + ". Open it on the world map (M) and send your army.";
                return "Next boss: <b>" + Names[i] + "</b>. Send scouts into the fog to find his camp.";
            }
            return "Next boss: <b>" + Names[i] + "</b> – the altar is marked on your map (M). Offer " +
                   Offering[i] + " there to summon it.";
        }

        /// <summary>Keep the next boss' altar on the map from the start of the Vikings' age.</summary>
        public static void Update(float dt)
        {
            // Runs at most every 5 seconds once the first countdown ends.
            t -= dt;
            if (t > 0f) return;
            t = 5f;
            var p = Player.m_localPlayer;
            if (p == null || Game.instance == null || Minimap.instance == null || ZoneSystem.instance == null) return;
            // With BossCamps on no altar is marked, matching the camp-based Hint.
            if (Plugin.BossCamps.Value) return;
            int next = Next;
            if (next == marked || next < 0 || next >= Locations.Length) return;
            // Set before the discovery call, so if it throws, the same boss is not tried again
            // until Next changes or Reset is called.
            marked = next;
            // Taken before discovery so the toast only appears when the pin is new, not when it
            // was already on the map.
            bool had = HasPin(Pins[next]);
            try
            {
                Game.instance.DiscoverClosestLocation(Locations[next], p.transform.position, Pins[next], 9,
                                                      false, false);
            }
            catch (Exception e)
            {
                Plugin.Warn("Boss-Markierung: " + e.Message);
                return;
            }
            Plugin.Log("[Boss] " + Names[next] + " auf der Karte markiert (" + Locations[next] + ")");
            if (!had)
                AnnoMode.Toast(Names[next] + "'s altar is now marked on your map (M). Offer " +
                               Offering[next] + " there to summon it.");
        }

        /// <summary>For the chat: where the next boss altar pin sits.</summary>
        public static string Where()
        {
            try
            {
                // m_pins is read by reflection; the FieldInfo is looked up once and shared with
                // HasPin.
                if (fiPins == null) fiPins = AccessTools.Field(typeof(Minimap), "m_pins");
                var pins = fiPins.GetValue(Minimap.instance) as System.Collections.IEnumerable;
                int next = Next;
                // Looks for the next boss's pin, or any boss pin when the index is out of range.
                var pin = pins?.Cast<Minimap.PinData>()
                               .FirstOrDefault(p => p != null && p.m_type == (Minimap.PinType)9 &&
                                               (next >= 0 && next < Pins.Length ? p.m_name == Pins[next] : Pins.Contains(p.m_name)));
                if (pin == null) return "no boss pin";
                var me = Player.m_localPlayer;
                // Distance on the ground plane, ignoring height; -1 when there is no local player.
                float d = me != null ? Vector3.Distance(new Vector3(pin.m_pos.x, 0, pin.m_pos.z),
                                                        new Vector3(me.transform.position.x, 0, me.transform.position.z)) : -1f;
                return pin.m_name + " at " + pin.m_pos.x.ToString("F0") + " " + pin.m_pos.z.ToString("F0") + " dist " + d.ToString("F0");
            }
            catch (Exception e) { return "error " + e.Message; }
        }

        static bool HasPin(string name)
        {
            try
            {
                if (fiPins == null) fiPins = AccessTools.Field(typeof(Minimap), "m_pins");
                var pins = fiPins.GetValue(Minimap.instance) as System.Collections.IEnumerable;
                if (pins == null) return false;
                // Any failure to read the pins counts as no pin, so Update will show the toast.
                return pins.Cast<Minimap.PinData>().Any(p => p != null && p.m_type == (Minimap.PinType)9 && p.m_name == name);
            }
            catch (Exception e) { Plugin.Quiet(e, "BossAltar.cs:72"); return false; }
        }
    }
}
