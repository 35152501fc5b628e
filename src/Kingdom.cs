/*
 * Adds an extra tab to the build menu by reflecting on the menu component's private lists and
 * cloning its last tab button, and supplies the piece list that tab shows. Add must run first,
 * because ShowFor and TestClick work only through the static button and index it sets. If wiring
 * the tab fails, the half-built clone is destroyed and a usage tag is added to the first existing
 * piece list instead. TownPieceList groups available pieces into category ids taken from
 * AnnoMode.Cats. Trophies maps six boss trophies to ages: Mount moves one from storage into saved
 * world data, and the multiplier properties read that saved set on every call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimAnno
{
    public static class TownTab
    {
        /// <summary>
        /// The cloned tab object; null means no Town tab exists, which Present, Visible, ShowFor
        /// and TestClick all check before doing anything.
        /// </summary>
        private static GameObject button;
        /// <summary>
        /// Stays -1 while there is no tab; otherwise it holds the position of the Town list, which
        /// is the list count before the tab was appended.
        /// </summary>
        private static int index = -1;

        public static bool Present { get { return button != null; } }
        public static bool Visible { get { return button != null && button.activeSelf; } }
        public static int Index { get { return index; } }

        public static void Add(Component bu)
        {
            // Reset first, so that a disabled mode or a failed attempt never leaves a button or
            // index from an earlier menu behind.
            button = null;
            index = -1;
            if (!VikingBuild.On) return;
            try { AddTab(bu); }
            catch (Exception e)
            {
                Plugin.Warn("[Viking] Town tab not possible (" + e.Message + ") - using the Town entry in the categories tab");
                if (button != null) UnityEngine.Object.Destroy(button);
                button = null; index = -1;
                // Uses ?. because this path runs exactly when reflection may have failed; a
                // missing field or an empty list skips the tag.
                var lists = AccessTools.Field(bu.GetType(), "m_pieceLists")?.GetValue(bu) as System.Collections.IList;
                if (lists != null && lists.Count > 0) VikingBuild.AddUsageTag(lists[0]);
            }
        }

        private static void AddTab(Component bu)
        {
            var t = bu.GetType();
            var lists = AccessTools.Field(t, "m_pieceLists").GetValue(bu) as System.Collections.IList;
            var tabs = AccessTools.Field(t, "m_tabButtons").GetValue(bu) as System.Collections.IList;
            var cont = AccessTools.Field(t, "m_tabContainer").GetValue(bu);
            var contT = cont as Transform ?? (cont as Component)?.transform ?? (cont as GameObject)?.transform;
            var handler = AccessTools.Field(t, "m_tabHandler").GetValue(bu);
            var handlerTabs = handler != null ? AccessTools.Field(handler.GetType(), "m_tabs")?.GetValue(handler) as System.Collections.IList : null;
            var select = AccessTools.Method(t, "SelectPieceList"); // (int) on some builds, (int,bool) on others
            // Any missing member throws before anything is changed, so Add's catch falls back
            // without undoing partial work.
            if (lists == null || tabs == null || contT == null || handlerTabs == null || select == null) throw new Exception("fields missing");
            int n = lists.Count;
            // Container children, tab buttons, handler tabs and piece lists must line up one to
            // one; with 5 lists but 6 children this throws "unexpected tabs 6/5/5/5" and the menu
            // is left untouched.
            if (contT.childCount != n || tabs.Count != n || handlerTabs.Count != n)
                throw new Exception("unexpected tabs " + contT.childCount + "/" + tabs.Count + "/" + handlerTabs.Count + "/" + n);

            // an ordinary tab, cloned from the last one so it looks exactly like the others
            var src = contT.GetChild(contT.childCount - 1).gameObject;
            var go = UnityEngine.Object.Instantiate(src, contT);
            go.name = "AnnoTownTab";
            go.transform.SetAsLastSibling();
            // Components whose type is named Localize are destroyed immediately rather than at
            // frame end, so they are already gone when the texts below are set.
            foreach (var m in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (m != null && m.GetType().Name == "Localize") UnityEngine.Object.DestroyImmediate(m);
            foreach (var tx in go.GetComponentsInChildren<TMPro.TMP_Text>(true)) tx.text = L.T("Town");
            var btn = go.GetComponent<Button>();
            // The clone is destroyed before throwing, so Add's catch finds button still null and
            // destroys nothing twice.
            if (btn == null) { UnityEngine.Object.Destroy(go); throw new Exception("tab has no button"); }
            btn.onClick.RemoveAllListeners();
            // The captured index equals n, which is where the TownPieceList lands when it is
            // appended to the lists below.
            int idx = n;
            // The parameter count decides the argument array at invoke time: two parameters get a
            // trailing false.
            int pars = select.GetParameters().Length;
            var fCur = AccessTools.Field(t, "m_currentPieceList");
            btn.onClick.AddListener(() =>
            {
                try {
                    // clicking the Town tab again switches back to the build pieces without detaching the piece in hand
                    int want = idx;
                    // When the Town list is already the current list, the click selects list 0
                    // instead of Town. Example with n=5: if the current list is 5, it selects 0;
                    // from any other list it selects 5. A missing current-list field selects Town.
                    if (fCur != null && (int)fCur.GetValue(bu) == idx) want = 0;
                    select.Invoke(bu, pars == 2 ? new object[] { want, false } : new object[] { want });
                } catch (Exception ex) { Plugin.Quiet(ex, "TownTab.click"); }
            });
            // The list, button and handler tab are appended in the same order, so index n means
            // Town in all three, and the equal-count check still holds on the next Add.
            var tab = new TabHandler.Tab();
            tab.m_button = btn; tab.m_default = false;
            lists.Add(new TownPieceList());
            tabs.Add(btn);
            handlerTabs.Add(tab);
            // State is published only after every append has succeeded.
            button = go;
            index = idx;
            Plugin.Log("[Viking] build menu: Town tab added (" + (idx + 1) + " tabs)");
        }

        // called from the piece-set update, same place the vanilla tabs are shown/hidden
        public static void ShowFor(Component bu)
        {
            if (button == null) return;
            var p = Player.m_localPlayer;
            // The tab shows only while the mode is on, a local player exists and that player's
            // current table passes IsHammer.
            bool on = VikingBuild.On && p != null && VikingBuild.IsHammer(VikingBuild.TableOf(p));
            // SetActive is called only when the state actually changes.
            if (button.activeSelf != on) button.SetActive(on);
            if (!on)
            {
                // leave the Town page so the next toolbelt still has the build pieces up
                var fCur = AccessTools.Field(bu.GetType(), "m_currentPieceList");
                // When hidden while Town is the current list, the current list is reset to 0.
                if (fCur != null && (int)fCur.GetValue(bu) == index) fCur.SetValue(bu, 0);
            }
        }

        // front-face check: simulate a click on the Town tab (returns the result)
        public static string TestClick(Component bu)
        {
            if (button == null) return "no Town tab";
            // Runs the real listeners, so the switch back from an already shown Town list applies
            // here too.
            button.GetComponent<Button>().onClick.Invoke();
            return "clicked Town tab " + index;
        }
    }

    // what the Town tab shows: everything the player may place in the town - settlers, trade, caravans, snaps and rings
    public class TownPieceList : IPieceList
    {
        public string DisplayName { get { return L.T("Town"); } }
        public bool ShowTags { get { return true; } }
        public bool CanCustomizeTags { get { return false; } }

        /// <summary>
        /// Category ids without duplicates, sorted ascending by UpdateAvailableTags; the tag index
        /// is the position in this list.
        /// </summary>
        private readonly List<int> tags = new List<int>();
        public int TagCount { get { return tags.Count; } }
        public int TagSeparatorIndex { get { return -1; } }

        /// <summary>
        /// Indexes outside the list give "" here and -1 from GetTagIdByIndex.
        /// </summary>
        public string GetTagDisplayName(int i) { return i >= 0 && i < tags.Count ? Name(tags[i]) : ""; }
        public int GetTagIdByIndex(int i) { return i >= 0 && i < tags.Count ? tags[i] : -1; }

        private static string Name(int id)
        {
            // Any id at or past the end of Cats, including the overflow id that Id returns, is
            // shown as "Other".
            return id >= 0 && id < AnnoMode.Cats.Length ? L.T(AnnoMode.Cats[id]) : L.T("Other");
        }
        private static int Id(string cat)
        {
            // Every category not found in Cats maps to the single id Cats.Length, so all unknown
            // categories share one "Other" tag.
            int i = Array.IndexOf(AnnoMode.Cats, cat);
            return i < 0 ? AnnoMode.Cats.Length : i;
        }

        public void UpdateAvailableTags(PieceTable t)
        {
            tags.Clear();
            foreach (var p in VikingBuild.Available(t))
            {
                var d = VikingBuild.DefOf(p);
                // A piece with a definition uses its category; a road piece without one uses
                // "Roads"; anything else gets -1 and adds no tag.
                int id = d != null ? Id(d.Category) : VikingBuild.RoadOf(p) != null ? Id("Roads") : -1;
                if (id >= 0 && !tags.Contains(id)) tags.Add(id);
            }
            // Sorting makes tag order follow the order of Cats, whatever order the pieces arrive
            // in.
            tags.Sort();
        }

        /// <summary>
        /// Appends to result without clearing it; id -1 selects every piece that has a category.
        /// </summary>
        public void GetAvailablePiecesWithTag(int id, PieceTable t, IList<Piece> result)
        {
            foreach (var p in VikingBuild.Available(t))
            {
                if (p == null) continue;
                // Repair and remove pieces are added for every tag id, even though they have no
                // definition.
                if (p.m_repairPiece || p.m_removePiece) { result.Add(p); continue; } // hammer actions stay on the tab
                var d = VikingBuild.DefOf(p);
                // Uses -2 rather than -1, so an uncategorised piece can never match the id -1 that
                // means all pieces.
                int c = d != null ? Id(d.Category) : VikingBuild.RoadOf(p) != null ? Id("Roads") : -2;
                if (c == -2) continue;
                if (id == -1 || c == id) result.Add(p);
            }
        }
    }

    // =========================================================================================================
    // Chronicle: the bosses you have beaten hang in the tavern. Each trophy is a small buff, and it can only
    // be hung once the town has reached that boss's age.
    // =========================================================================================================

    public static class Trophies
    {
        public class Def
        {
            public int Age;
            public string Item;   // the vanilla trophy item
            public string Boss;   // who it comes from
            public string Perk;
        }

        /// <summary>
        /// Up finds entries by Age with Array.Find, so each age must appear once; with a duplicate,
        /// only the first entry would count.
        /// </summary>
        public static readonly Def[] All = new Def[]
        {
            new Def { Age=1, Item="TrophyEikthyr", Boss=L.N("Eikthyr"), Perk=L.N("Your settlers walk 15% faster") },
            new Def { Age=2, Item="TrophyTheElder", Boss=L.N("The Elder"), Perk=L.N("Woodcutters work 15% faster") },
            new Def { Age=3, Item="TrophyBonemass", Boss=L.N("Bonemass"), Perk=L.N("Your soldiers have 10% more health") },
            new Def { Age=4, Item="TrophyDragonQueen", Boss=L.N("Moder"), Perk=L.N("Trade and caravans travel 20% faster") },
            new Def { Age=5, Item="TrophyGoblinKing", Boss=L.N("Yagluth"), Perk=L.N("Soldiers cost 10% less upkeep") },
            new Def { Age=6, Item="TrophySeekerQueen", Boss=L.N("The Queen"), Perk=L.N("Workshops produce 10% faster") },
        };

        public static bool Up(int age)
        {
            // Returns false without a loaded world and for ages that have no entry.
            if (!AnnoWorld.Loaded) return false;
            var d = Array.Find(All, x => x.Age == age);
            return d != null && AnnoWorld.Data.Trophies.Contains(d.Item);
        }

        // Hang a trophy from storage in the tavern.
        public static string Mount(Def d)
        {
            // Returns null on success, otherwise a translated reason. Checks run in order: town
            // loaded, not already hung, age reached, item in stock.
            if (d == null || !AnnoWorld.Loaded) return L.T("No town");
            if (Up(d.Age)) return L.T("Already hanging in the tavern");
            if (Ages.Current < d.Age) return L.T("{0} is still alive", L.T(d.Boss));
            // Free build skips both the stock check and the spend.
            if (!DevTools.FreeBuild)
            {
                if (Economy.Count(d.Item) < 1) return L.T("No {0} in your storage", Defs.Nice(d.Item));
                Economy.Spend(d.Item, 1);
            }
            // The item goes into world data first, then the world is saved, so the perk holds from
            // the next property read on.
            AnnoWorld.Data.Trophies.Add(d.Item);
            AnnoWorld.Save();
            AnnoWorld.Note(d.Boss + "'s trophy hangs in the tavern");
            Features.Use("hero.trophies");
            return null;
        }

        // multipliers the rest of the mod asks for
        public static float Walk { get { return Up(1) ? 1.15f : 1f; } }
        public static float Wood { get { return Up(2) ? 1.15f : 1f; } }
        public static float SoldierHealth { get { return Up(3) ? 1.10f : 1f; } }
        public static float Travel { get { return Up(4) ? 0.80f : 1f; } }
        public static float Upkeep { get { return Up(5) ? 0.90f : 1f; } }
        public static float Production { get { return Up(6) ? 1.10f : 1f; } }
        public static int Count { get { return AnnoWorld.Loaded ? AnnoWorld.Data.Trophies.Count : 0; } }
    }
}
