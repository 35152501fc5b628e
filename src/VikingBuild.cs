/*
 * Registers town buildings and roads as hidden template pieces and injects them into the hammer's
 * build table under an extra category, so the stock build menu lists them next to the normal
 * pieces. Each definition gets one template, cached in two-way dictionaries; DefOf, RoadOf and
 * IsTown use these to map a selected piece back to its definition. AddTown has to run on a table
 * before the selection helpers can find anything, and each call also grows the HUD tab row and
 * refreshes the cost text. While a town piece is selected, the placement hooks destroy the normal
 * ghost and reset the placement status. The Test and Debug methods drive the same menu paths by
 * reflection and return a one-line report.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;


namespace ValheimAnno {

    public static class VikingBuild {

        /// <summary>
        /// AddTown does nothing while this is false, but the lookups below still answer for
        /// templates that were already made.
        /// </summary>
        public static bool On => Plugin.CityMod && Plugin.CityOn.Value;

        /// <summary>
        /// Reflection handles to private game fields are resolved once and may be null if a field
        /// is absent, so every user checks them before reading or writing.
        /// </summary>
        private static readonly FieldInfo fUsage = AccessTools.Field(typeof(Piece), "m_usage");
        /// <summary>
        /// byType keeps exactly one template per BType, and byPiece maps that template back to its
        /// definition for DefOf.
        /// </summary>
        private static readonly Dictionary<Piece, BDef> byPiece = new Dictionary<Piece, BDef>();
        private static readonly Dictionary<BType, Piece> byType = new Dictionary<BType, Piece>();
        private static readonly FieldInfo fAvail = AccessTools.Field(typeof(PieceTable), "m_availablePieces");
        private static readonly FieldInfo fByCat = AccessTools.Field(typeof(PieceTable), "m_availablePiecesByCategory");
        private static readonly FieldInfo fBuildPieces = AccessTools.Field(typeof(Player), "m_buildPieces");
        private static readonly FieldInfo fGhost = AccessTools.Field(typeof(Player), "m_placementGhost");
        /// <summary>
        /// Road templates are tracked both ways in the same manner; RoadOf reads byRoad and
        /// RoadTemplate reads roadPieces.
        /// </summary>
        private static readonly Dictionary<Piece, Roads.RDef> byRoad = new Dictionary<Piece, Roads.RDef>();
        private static readonly Dictionary<Roads.RDef, Piece> roadPieces = new Dictionary<Roads.RDef, Piece>();

        public static BDef DefOf(Piece p) => p != null && byPiece.TryGetValue(p, out var d) ? d : null;
        public static Roads.RDef RoadOf(Piece p) => p != null && byRoad.TryGetValue(p, out var r) ? r : null;
        public static bool IsTown(Piece p) => DefOf(p) != null || RoadOf(p) != null;

        public static PieceTable TableOf(Player p) =>
            p != null && fBuildPieces != null ? fBuildPieces.GetValue(p) as PieceTable : null;

        /// <summary>
        /// Only hammer tables report a selection, and an exception from GetSelectedPiece counts as
        /// nothing selected, so callers only ever see a piece or null.
        /// </summary>
        public static Piece Selected(Player p) {
            var t = TableOf(p);
            if (t == null || !IsHammer(t)) return null;
            try { return t.GetSelectedPiece(); } catch { return null; }
        }

        /// <summary>
        /// Returns true when the selection is not a town piece, so the normal ghost goes ahead;
        /// otherwise it destroys any existing ghost and clears the field so the player holds no
        /// destroyed object, then returns false.
        /// </summary>
        public static bool NoVanillaGhost(Player p) {
            if (!IsTown(Selected(p))) return true;
            var ghost = fGhost != null ? fGhost.GetValue(p) as GameObject : null;
            if (ghost != null) {
                UnityEngine.Object.Destroy(ghost);
                fGhost.SetValue(p, null);
            }
            return false;
        }

        // Raising the hammer puts the placement camera up for free; with roads you
        // mean the ground, not the sky.
        public static void KeepCameraStill(Player p) {
            if (p == null || fStatus == null) return;
            try {
                // The status is read through Convert so the enum type doesn't matter; only the
                // PlaceMode value is replaced with PlaceNormal, converted back to the field's own
                // enum type, and any reflection failure leaves the status untouched.
                if (Convert.ToInt32(fStatus.GetValue(p)) == PlaceMode) fStatus.SetValue(p, Enum.ToObject(fStatus.FieldType, PlaceNormal));
            } catch { }
        }
        static readonly FieldInfo fStatus = AccessTools.Field(typeof(Player), "m_placementStatus");
        const int PlaceMode = 12, PlaceNormal = 1;

        /// <summary>
        /// Falls back to an empty sequence so callers can enumerate without checking for null.
        /// </summary>
        internal static IEnumerable<Piece> Available(PieceTable t) =>
            (fAvail != null && t != null ? fAvail.GetValue(t) as IEnumerable<Piece> : null)
            ?? Enumerable.Empty<Piece>();

        /// <summary>
        /// The table is identified by its object's name prefix, which also matches names carrying a
        /// suffix after that prefix.
        /// </summary>
        internal static bool IsHammer(PieceTable t) =>
            t != null && t.gameObject != null && t.gameObject.name.StartsWith("_HammerPieceTable");

        /// <summary>
        /// Returns the cached template for d.Type unless it is missing or destroyed (Unity's ==
        /// null is true for destroyed objects). A second definition with the same Type gets the
        /// first one's piece, and byPiece still maps that piece to the first definition.
        /// </summary>
        private static Piece Template(BDef d) {
            if (byType.TryGetValue(d.Type, out var made) && made != null) return made;
            // The shared holder is inactive and survives scene loads, so every template parented
            // to it stays inactive in the hierarchy and is never rebuilt per scene.
            if (holder == null) {
                holder = new GameObject("AnnoTownPieces");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            var go = new GameObject("AnnoTown_" + d.Type);
            go.transform.SetParent(holder.transform, false);
            var pc = go.AddComponent<Piece>();
            pc.m_name = L.T(d.Name);
            pc.m_icon = d.Icon;
            pc.m_category = TownCat;
            // Templates carry no resource requirements; the warehouse price appears only in the
            // description that Describe writes.
            pc.m_resources = new Piece.Requirement[0];
            pc.m_enabled = true;
            // Usage is set only when the field exists and is an enum; TownUsage is converted to
            // that enum as a raw value, and a failure keeps the default usage.
            if (fUsage != null && fUsage.FieldType.IsEnum) {
                try { fUsage.SetValue(pc, Enum.ToObject(fUsage.FieldType, TownUsage)); }
                catch { }
            }
            byType[d.Type] = pc;
            byPiece[pc] = d;
            return pc;
        }
        /// <summary>
        /// The index i only names the GameObject, while the cache is keyed by the RDef. The
        /// description is built once when the template is created, so unlike building text it is
        /// not refreshed on later AddTown calls.
        /// </summary>
        private static Piece RoadTemplate(Roads.RDef r, int i) {
            if (roadPieces.TryGetValue(r, out var made) && made != null) return made;
            if (holder == null) {
                holder = new GameObject("AnnoTownPieces");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            var go = new GameObject("AnnoRoad_" + i);
            go.transform.SetParent(holder.transform, false);
            var pc = go.AddComponent<Piece>();
            pc.m_name = L.T(r.Name);
            pc.m_icon = Icons.Item(r.Icon);
            pc.m_category = TownCat;
            pc.m_resources = new Piece.Requirement[0];
            pc.m_enabled = true;
            if (fUsage != null && fUsage.FieldType.IsEnum) {
                try { fUsage.SetValue(pc, Enum.ToObject(fUsage.FieldType, TownUsage)); }
                catch { }
            }
            // The description has three lines: the definition's own text or nothing, the cost per
            // 2 m or "Free", and a usage hint where Ops takes precedence over Area.
            pc.m_description = (r.Desc != null ? L.T(r.Desc) : "") + "\n"
                + (r.CostItem != null ? L.T("Cost (warehouse): {0} {1} per 2 m", r.CostPerTile, Defs.Nice(r.CostItem)) : L.T("Free"))
                + "\n"
                + (r.Ops != null ? L.T("Grid: click start and end. Without the grid: hold the mouse button and walk, the mouse wheel changes the width.")
                  : r.Area ? L.T("Click two corners.") : L.T("Click start and end."));
            roadPieces[r] = pc;
            byRoad[pc] = r;
            return pc;
        }

        /// <summary>
        /// Each cost entry reads "amount name" and is wrapped in colour markup when Economy.Count
        /// holds less than the amount. For example, a cost of 10 with 4 in stock is coloured, 12 in
        /// stock is plain, and an empty cost gives "free".
        /// </summary>
        private static void Describe(Piece pc, BDef d) {
            var cost = Economy.CostOf(d);
            string c = cost.Count == 0 ? L.T("free")
                  : string.Join(", ", cost.Select(kv => (Economy.Count(kv.Key) >= kv.Value ? "" : "<color=#ff7060>")
                      + kv.Value + " " + Defs.Nice(kv.Key) + (Economy.Count(kv.Key) >= kv.Value ? "" : "</color>")).ToArray());
            pc.m_description = (d.Desc != null ? L.T(d.Desc) : "") + "\n" + L.T("Cost (warehouse): {0}", c);
        }


        // The Town entry goes on every hammer build table.
        public static void AddTown(PieceTable table) {
            // Skips non-hammer tables and tables whose private lists couldn't be found.
            if (!On || !IsHammer(table) || fAvail == null || fByCat == null) return;
            // The category and its label are added together and only once, so the two lists stay
            // parallel across repeated calls.
            if (!table.m_categories.Contains(TownCat)) {
                table.m_categories.Add(TownCat);
                table.m_categoryLabels.Add(L.T(TownLabel));
            }
            // Requests one HUD tab per category, so the tab row grows to cover the new one.
            EnsureTabs(table.m_categories.Count);
            if (!(fAvail.GetValue(table) is ICollection<Piece> avail)) return;
            if (!(fByCat.GetValue(table) is List<List<Piece>> byCat)) return;
            // The per-category lists are indexed by the enum value TownCat, not by its position in
            // m_categories, so a table with too few lists gets nothing added.
            if (byCat.Count <= (int)TownCat) return;
            var list = byCat[(int)TownCat];
            // The Town list is cleared and refilled on every call, so newly unlocked buildings
            // appear and cost colours follow the current stock.
            list.Clear();
            foreach (var d in Defs.All) {
                // Skips null definitions, those with Import set and those Defs.Unlocked rejects.
                if (d == null || d.Import != null || !Defs.Unlocked(d)) continue;
                var pc = Template(d);
                Describe(pc, d);
                list.Add(pc);
                avail.Add(pc);
            }
            for (int i = 0; i < Roads.All.Length; i++) {   // ladders and piers live in the Level tab
                var r = Roads.All[i];
                if (r == null || r.Level) continue;
                var pc = RoadTemplate(r, i);
                list.Add(pc);
                avail.Add(pc);
            }
        }
        /// <summary>
        /// TownCat serves both as the m_category stored on every template and as the index into the
        /// per-category piece lists.
        /// </summary>
        public const Piece.PieceCategory TownCat = (Piece.PieceCategory)8;
        public const string TownLabel = "Town";
        /// <summary>
        /// TownUsage is written to every template and becomes the first usage tag; AddUsageTag
        /// looks for it to avoid adding it twice.
        /// </summary>
        public const int TownUsage = 1 << 24;
        private static GameObject holder;

        /// <summary>
        /// Works on any object that has parallel m_usageTags and m_usageTagDisplayNames arrays, and
        /// returns unchanged if either field is missing, mistyped or the lengths differ. With tags
        /// [A,B] and names [a,b] the result is [TownUsage,A,B] and [Town,a,b]; a later call finds
        /// TownUsage and stops.
        /// </summary>
        public static void AddUsageTag(object list) {
            if (list == null) return;
            var t = list.GetType();
            var fTags = AccessTools.Field(t, "m_usageTags");
            var fNames = AccessTools.Field(t, "m_usageTagDisplayNames");
            if (fTags == null || fNames == null) return;
            if (fTags.GetValue(list) is not Array tags || fNames.GetValue(list) is not string[] names
                || tags.Length != names.Length) return;
            var et = tags.GetType().GetElementType();
            if (et == null || !et.IsEnum) return;
            foreach (var x in tags) if (Convert.ToInt32(x) == TownUsage) return;
            // The new array is created with the exact enum element type, so assigning it back to
            // the field matches the field's array type.
            var nt = Array.CreateInstance(et, tags.Length + 1);
            nt.SetValue(Enum.ToObject(et, TownUsage), 0);
            Array.Copy(tags, 0, nt, 1, tags.Length);
            var nn = new string[names.Length + 1];
            nn[0] = L.T(TownLabel);
            Array.Copy(names, 0, nn, 1, names.Length);
            fTags.SetValue(list, nt);
            fNames.SetValue(list, nn);
            Plugin.Log("[Viking] build menu: Town entry added");
        }

        // Missing tabs are copied from the last one, one step further along.
        private static void EnsureTabs(int need) {
            var hud = Hud.instance;
            if (hud == null || hud.m_pieceCategoryTabs == null || hud.m_pieceCategoryTabs.Length >= need) return;
            if (hud.m_pieceCategoryTabs.Length < 2) return;
            var tabs = hud.m_pieceCategoryTabs.ToList();
            while (tabs.Count < need) {
                var last = tabs[tabs.Count - 1];
                var prev = tabs[tabs.Count - 2];
                var copy = UnityEngine.Object.Instantiate(last, last.transform.parent);
                copy.name = "AnnoTownTab";
                var a = last.transform as RectTransform;
                var pr = prev.transform as RectTransform;
                var cr = copy.transform as RectTransform;
                if (a != null && pr != null && cr != null)
                    cr.anchoredPosition = a.anchoredPosition + (a.anchoredPosition - pr.anchoredPosition);
                var uih = copy.GetComponent<UIInputHandler>();
                if (uih != null) {
                    // The copied click handlers are cleared so that only the new one runs, and it
                    // forwards the clicked object to the Hud's private OnLeftClickCategory on each
                    // click.
                    uih.m_onLeftDown = null;
                    uih.m_onLeftDown += x =>
                        HarmonyLib.AccessTools.Method(typeof(Hud), "OnLeftClickCategory")
                              .Invoke(Hud.instance, new object[] { x });
                }
                tabs.Add(copy);
            }
            // The HUD array is replaced as a whole, so it holds the old tabs followed by the
            // copies.
            hud.m_pieceCategoryTabs = tabs.ToArray();
            Plugin.Log("[Viking] build menu tabs: " + tabs.Count);
        }

        /// <summary>
        /// Builds a one-line snapshot from the lookups above; the placement status is read through
        /// a fresh field lookup instead of fStatus.
        /// </summary>
        public static string Debug(Player p) {
            var t = TableOf(p); var s = Selected(p); var hud = Hud.instance;
            return "viking build on=" + On
                + " table=" + (t != null ? t.gameObject.name : "-")
                + " cats=" + (t != null ? string.Join("/", t.m_categoryLabels.ToArray()) : "-")
                + " tabs=" + (hud != null && hud.m_pieceCategoryTabs != null ? hud.m_pieceCategoryTabs.Length : -1)
                + " templates=" + byPiece.Count
                + " selected=" + (s != null ? s.m_name : "-")
                + " town=" + IsTown(s)
                + " road=" + (RoadOf(s) != null ? RoadOf(s).Name : "-")
                + " placeMode=" + (p != null && p.InPlaceMode())
                + " vanillaStatus=" + (p != null ? AccessTools.Field(typeof(Player), "m_placementStatus")?.GetValue(p) : "-")
                + " grid=" + Plugin.GridOn.Value;
        }

        // The same list operations the build menu runs, logged end to end.
        public static string TestMenu(Player p, bool pick, string name) {
            var hud = Hud.instance;
            var t = TableOf(p);
            if (hud == null || t == null) return "no hud / no build table (equip the hammer)";
            var bui = AccessTools.Field(typeof(Hud), "m_buildUi")?.GetValue(hud) as Component;
            if (bui == null) return "no BuildUi (old Valheim)";
            if (!bui.gameObject.activeSelf)
                AccessTools.Method(typeof(Hud), "TogglePieceSelection").Invoke(hud, null);
            var lists = AccessTools.Field(bui.GetType(), "m_pieceLists").GetValue(bui) as System.Collections.IList;
            bool town = TownTab.Present && IsHammer(t);
            if (town) TownTab.TestClick(bui);
            int idx = (int)AccessTools.Field(bui.GetType(), "m_currentPieceList").GetValue(bui);
            var piecelist = lists[idx];
            var pt = piecelist.GetType();
            AccessTools.Method(pt, "UpdateAvailableTags").Invoke(piecelist, new object[] { t });
            int n = (int)AccessTools.Property(pt, "TagCount").GetValue(piecelist, null);
            var tags = new List<string>();
            // -99 means no tag named Town was found.
            int town_id = -99;
            for (int i = 0; i < n; i++) {
                var tag = (string)AccessTools.Method(pt, "GetTagDisplayName").Invoke(piecelist, new object[] { i });
                int tid = (int)AccessTools.Method(pt, "GetTagIdByIndex").Invoke(piecelist, new object[] { i });
                if (town) {
                    var probe = new List<Piece>();
                    AccessTools.Method(pt, "GetAvailablePiecesWithTag")
                               .Invoke(piecelist, new object[] { tid, t, probe });
                    tag += "(" + probe.Count(x => !x.m_repairPiece && !x.m_removePiece) + ")";
                }
                tags.Add(tag + "#" + tid);
                if (tag == L.T(TownLabel)) town_id = tid;
            }
            var r = "townTabVisible=" + TownTab.Visible
                + " tabs=" + lists.Count + " current=" + idx
                + " list=" + pt.Name + " tags=" + string.Join(",", tags.ToArray());
            // With the Town tab present, the tag name isn't needed: the piece listing below uses
            // id -1 instead.
            if (town) town_id = -1;
            if (town_id == -99) return r + " | NO Town tag";
            if (!town) {   // our icon already selected the tag above
                var set = AccessTools.Method(bui.GetType(), "SetCurrentTag");
                // SetCurrentTag is called with one or two arguments depending on how many
                // parameters it declares, passing true as the second.
                var ps = set.GetParameters();
                if (ps.Length == 2) set.Invoke(bui, new object[] { town_id, true });
                else set.Invoke(bui, new object[] { town_id });
                AccessTools.Method(bui.GetType(), "UpdatePieceButtons").Invoke(bui, null);
            }
            var list = new List<Piece>();
            AccessTools.Method(pt, "GetAvailablePiecesWithTag").Invoke(piecelist, new object[] { town_id, t, list });
            // At most six names are listed, and an ellipsis marks the rest.
            r += " | Town pieces=" + list.Count + " (" + string.Join(", ", list.Take(6).Select(x => x.m_name).ToArray())
                 + (list.Count > 6 ? ", ..." : "") + ")";
            if (pick) {
                // A null name takes the first piece; otherwise the first name containing it,
                // ignoring case, wins.
                var pc = list.FirstOrDefault(x => name == null || x.m_name.ToLowerInvariant().Contains(name.ToLowerInvariant()));
                if (pc == null) return r + " | nothing matches " + name;
                AccessTools.Method(bui.GetType(), "OnSelectPiece").Invoke(bui, new object[] { pc });
                r += " | picked " + pc.m_name + " selected=" + (Selected(p) != null ? Selected(p).m_name : "-")
                     + " town=" + IsTown(Selected(p));
            }
            return r;
        }

        // Selects an available vanilla piece by prefab name (for comparison).
        public static string TestVanilla(Player p, string prefab) {
            var t = TableOf(p);
            if (t == null) return "no build table";
            var avail = fAvail.GetValue(t) as ICollection<Piece>;
            var pc = avail?.FirstOrDefault(x => x != null && x.gameObject.name.Equals(prefab, StringComparison.OrdinalIgnoreCase))
                  ?? avail?.FirstOrDefault(x => x != null && x.gameObject.name.ToLowerInvariant().Contains(prefab.ToLowerInvariant()));
            if (pc == null) return "no available piece like " + prefab;
            p.SetSelectedPiece(pc);
            // Only building definitions count here, so a selected road reports town=False.
            return "selected " + pc.gameObject.name + " town=" + (DefOf(Selected(p)) != null);
        }

        // Picks a Town piece by name straight from the build table.
        public static string TestSelect(Player p, string name) {
            var t = TableOf(p);
            if (t == null) return "no build table (equip the hammer)";
            t.SetCategory(t.m_categories.IndexOf(TownCat));
            var byCat = fByCat.GetValue(t) as List<List<Piece>>;
            var list = byCat != null && byCat.Count > (int)TownCat ? byCat[(int)TownCat] : new List<Piece>();
            for (int i = 0; i < list.Count; i++) {
                if (list[i] == null) continue;
                if (name != null && !list[i].m_name.ToLowerInvariant().Contains(name.ToLowerInvariant())) continue;
                // The list index becomes a grid cell with 15 columns: index 17 becomes (2,1). The
                // ghost is then rebuilt through the private SetupPlacementGhost.
                t.SetSelected(new Vector2Int(i % 15, i / 15));
                AccessTools.Method(typeof(Player), "SetupPlacementGhost").Invoke(p, null);
                return "selected " + list[i].m_name;
            }
            return "nothing matches " + name + " (" + list.Count + " in Town)";
        }
    }
}
