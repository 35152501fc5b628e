/*
 * Turns the player's own warehouse chest into a temporary view of the shared stock. Tick watches
 * the game's inventory screen. When it shows an own warehouse chest, Fill enlarges the grid
 * through reflection, moves goods out of the economy into the chest, and records the original size
 * and name. When the screen switches or closes, Close sends goods back to stock, restores the
 * grid, and rehomes any leftovers. The static fields hold one session's state, so only one chest
 * is filled at a time. Reach and ReachReset widen the GUI auto-close distance and then put it
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Das Lager ist das zentrale Warenlager. Beim Oeffnen wird seine Kiste fuer diese Sitzung
    // aufs ganze Vorrats-Sortiment aufgefuellt (beschraenkt auf 40 Zeilen); beim Schliessen
    // kommt die Ware zurueck ins Lager.
    public static class WarehouseChest
    {
        /// <summary>
        /// Reflected handles to private game members; any may be null. Fill returns early without
        /// fW and fH, and Close uses them unchecked, which works because open is only set after
        /// that check passed.
        /// </summary>
        private static readonly System.Reflection.FieldInfo fW = AccessTools.Field(typeof(Inventory), "m_width");
        private static readonly System.Reflection.FieldInfo fH = AccessTools.Field(typeof(Inventory), "m_height");
        private static readonly System.Reflection.FieldInfo fName = AccessTools.Field(typeof(Inventory), "m_name");
        private static readonly System.Reflection.FieldInfo fCur = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly System.Reflection.MethodInfo mChanged = AccessTools.Method(typeof(Inventory), "Changed", null, null);
        private static readonly System.Reflection.FieldInfo fAuto = AccessTools.Field(typeof(InventoryGui), "m_autoCloseDistance");

        private const int Cols = 8;
        private const int MaxRows = 40;

        private static Container open;                                // gerade aufgefuellte Kiste
        /// <summary>
        /// Chest width, height and name from before Fill enlarged it; Close restores them and
        /// FreeSlot searches only within this original area.
        /// </summary>
        private static int origW, origH;
        private static string origName;
        /// <summary>
        /// Game time until which the widened reach is kept for a chest opened from the map, before
        /// the GUI has shown it.
        /// </summary>
        private static float autoUntil;
        /// <summary>
        /// Auto-close distance saved by the first Reach call; -1 means nothing is saved, so
        /// ReachReset knows whether to restore it.
        /// </summary>
        private static float autoOrig = -1f;
        /// <summary>
        /// Last container seen in the GUI, so ForeignHint fires once per opening instead of on
        /// every tick.
        /// </summary>
        private static Container foreignSeen;

        // AutoClose der Spielkiste schliesst ab einem Abstand.
        // Reichweite fuer die Sitzung verlaengern und danach wiederherstellen.
        private static void Reach(float d)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || fAuto == null) return;
            // Only the first call saves the original, so a second widening never records an
            // already widened value as the original.
            if (autoOrig < 0f) autoOrig = (float)fAuto.GetValue(gui);
            // Max never shrinks below the game's own distance; a player 20 m away gets 23 m if the
            // original is smaller.
            fAuto.SetValue(gui, Mathf.Max(autoOrig, d));
        }
        private static void ReachReset()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && fAuto != null && autoOrig >= 0f) fAuto.SetValue(gui, autoOrig);
            autoOrig = -1f;
        }

        /// <summary>
        /// Casting to object compares references and bypasses Unity's overloaded equality operator.
        /// </summary>
        public static bool IsOpen(Container c) { return c != null && (object)c == (object)open; }
        public static bool Showing { get { return open != null; } }

        // Eigenes Oeffnen aus der Karte (Lager auswaehlen -> Kiste).
        public static bool Open(AnnoBuilding b, Player pl)
        {
            // Only a valid, non-foreign warehouse building that has a chest can be opened this
            // way.
            Container cont = b != null && b.Valid && !b.Foreign && b.Type == BType.Lager ? b.Chest : null;
            if (cont == null || pl == null) return false;
            Reach(Vector3.Distance(pl.transform.position, cont.transform.position) + 3f);
            // Without this grace window, Tick would see no container yet and call ReachReset
            // before the chest appears.
            autoUntil = Time.time + 6f;   // Reichweite haelt, bis die Kiste offen ist
            // Opens through the game's normal path; Tick then notices the container in the GUI and
            // fills it.
            cont.Interact(pl, false, false);
            Features.Use("viking.warehouse");
            return true;
        }

        // Der Spieler macht die Kiste selber auf oder zu: anzeigen/einsortieren und wieder abraeumen.
        public static void Tick()
        {
            InventoryGui gui = InventoryGui.instance;
            // cur is the container the inventory GUI is showing, or null when the GUI is hidden or
            // shows none.
            Container cur = gui != null && fCur != null && InventoryGui.IsVisible() ? fCur.GetValue(gui) as Container : null;
            // Any switch or hide ends the session. Close runs first, so a different warehouse
            // chest shown in the same tick can still be filled below.
            if (open != null && (object)cur != (object)open) Close();                           // Spieler hat sie geschlossen
            // Reach is restored only when no session is active, no container is shown, and the
            // grace window from Open has passed.
            if (open == null && autoOrig >= 0f && cur == null && Time.time > autoUntil) ReachReset(); // Heim-Kiste: Sitzung vorbei
            if ((object)cur != (object)foreignSeen) { foreignSeen = cur; if (cur != null) ForeignHint(cur); }   // genau einmal je Oeffnung
            if (cur == null || open != null || !AnnoWorld.Loaded) return;
            AnnoBuilding b = cur.GetComponent<AnnoBuilding>();
            // Fills only an own, valid warehouse chest for which cur.IsOwner() holds; foreign
            // warehouses only get the hint.
            if (b == null || !b.Valid || b.Foreign || b.Type != BType.Lager || !cur.IsOwner()) return;
            Fill(cur);
        }

        // Das Lager zeigt sein eigenes Sortiment; ein fremdes Lager ist eine andere Kasse.
        private static void ForeignHint(Container c)
        {
            AnnoBuilding b = c.GetComponent<AnnoBuilding>();
            Player pl = Player.m_localPlayer;
            if (b == null || !b.Valid || !b.Foreign || b.Type != BType.Lager || pl == null) return;
            long col = b.Colony;
            string who = Peers.NameOf(col);
            // Multiplayer members with a rank in that colony are told how to reach its storage;
            // everyone else gets a plain ownership note.
            bool mine = Col.Multi && Town.MyRankIn(col) > 0;
            pl.Message(MessageHud.MessageType.Center,
                mine ? L.T("The goods of {0} are not in this chest. In the city view ({1}), stand in that town and click Storage.", who, Plugin.ToggleKey.Value)
                     : L.T("This warehouse belongs to {0}. Its goods are kept in their storage, not in this chest.", who));
            Features.Use("fix.foreign_warehouse");
        }

        // Breite zuerst, Zeilen nach Bedarf nachlegen, mindestens bis zur Hoehe der Original-Kiste.
        private static void Fill(Container c)
        {
            Inventory inv = c.GetInventory();
            if (inv == null || fW == null || fH == null) return;
            List<KeyValuePair<ItemDrop, int>> goods = new List<KeyValuePair<ItemDrop, int>>();   // Prefab -> Menge
            // need counts grid cells: items already in the chest plus one cell per stack of each
            // stored good.
            int need = inv.GetAllItems().Count;                                // schon belegte Plaetze
            foreach (KV kv in AnnoWorld.Data.Store.ToList())
                if (kv.V > 0)
                {
                    GameObject pfb = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kv.K) : null;
                    ItemDrop dd = pfb != null ? pfb.GetComponent<ItemDrop>() : null;
                    if (dd == null) continue;
                    goods.Add(new KeyValuePair<ItemDrop, int>(dd, kv.V));
                    // Example: 250 of a good with stack size 50 adds 5 cells; Max(1) guards a zero
                    // stack size.
                    need += Mathf.CeilToInt((float)kv.V / Mathf.Max(1, dd.m_itemData.m_shared.m_maxStackSize));
                }
            // Sorts by item type, then by localized name, so that goods of the same kind sit next
            // to each other.
            goods = goods.OrderBy(p => (int)p.Key.m_itemData.m_shared.m_itemType)           // gleiche Warenart nebeneinander
                         .ThenBy(p => Localization.instance != null
                                      ? Localization.instance.Localize(p.Key.m_itemData.m_shared.m_name)
                                      : p.Key.name).ToList();

            origW = inv.GetWidth(); origH = inv.GetHeight();
            origName = fName != null ? fName.GetValue(inv) as string : null;
            int cols = Mathf.Max(origW, Cols);
            // Example: need 30 with 8 columns gives ceil(3.75)+2 = 6 rows, clamped between
            // max(origH, 4) and 40.
            int rows = Mathf.Clamp(Mathf.CeilToInt((float)need / cols) + 2, Mathf.Max(origH, 4), MaxRows);
            fW.SetValue(inv, cols);
            fH.SetValue(inv, rows);
            if (fName != null) fName.SetValue(inv, L.T("Warehouse  (shared stock)"));
            // Marks the session before goods move, so that Close can always return whatever Fill
            // put in.
            open = c;
            Player pl = Player.m_localPlayer;
            if (pl != null) Reach(Vector3.Distance(pl.transform.position, c.transform.position) + 3f);

            // Room is every cell minus existing items, minus one row at the 40-row cap; for
            // example, 8x40 with 10 items gives 320-10-8 = 302.
            List<int> show = Budget(goods.Select(p => Mathf.CeilToInt((float)p.Value / Mathf.Max(1, p.Key.m_itemData.m_shared.m_maxStackSize))).ToList(),
                                    Mathf.Max(0, cols * rows - inv.GetAllItems().Count - (rows < MaxRows ? 0 : cols)));  // bei voller Hoehe bleibt eine Zeile frei
            int shown = 0, left = 0;
            Flows.Ignore = true;
            try
            {
                for (int i = 0; i < goods.Count; i++)
                {
                    KeyValuePair<ItemDrop, int> gd = goods[i];
                    string name = gd.Key.gameObject.name;
                    // Re-reads the current stock from Economy rather than using the snapshot value
                    // held in goods.
                    int count = Economy.Count(name);                                // live, nach dem vorigen Einlegen
                    int mx = Mathf.Max(1, gd.Key.m_itemData.m_shared.m_maxStackSize);
                    int budget = show[i];
                    while (count > 0 && budget-- > 0)
                    {
                        // A clone of the prefab's item data at full durability, with its drop
                        // prefab set so that Close can find the prefab name again.
                        ItemDrop.ItemData d = gd.Key.m_itemData.Clone();
                        d.m_dropPrefab = gd.Key.gameObject;
                        d.m_stack = Mathf.Min(count, mx);
                        d.m_durability = d.GetMaxDurability();
                        int want = d.m_stack;
                        bool placed = inv.AddItem(d);
                        // AddItem lowers d.m_stack on a partial placement. For example, want 50
                        // with 20 left means 30 are gone, and only those 30 are spent from stock.
                        int gone = placed ? want : want - d.m_stack;                 // AddItem ändert d.m_stack bei Teilablage
                        if (gone > 0) { Economy.Spend(name, gone); count -= gone; shown += gone; }
                        // A failed or empty placement means the grid is full, so this good gets no
                        // more stacks.
                        if (!placed || gone <= 0) break;                             // Ablage voll
                    }
                    // left totals what stays in stock and is shown in the chest title and the
                    // message.
                    left += count;
                }
            }
            finally { Flows.Ignore = false; }
            Plugin.Log("[Lager] Kiste geoeffnet: " + shown + " Waren hineingelegt, "
                       + cols + "x" + rows + (left > 0 ? ", " + left + " passen nicht (bleiben im Lager)" : ""));
            if (left > 0)
            {
                if (fName != null) fName.SetValue(inv, L.T("Warehouse  ·  {0} more in storage", left));
                Player pl2 = Player.m_localPlayer;
                // all is true when every good got at least one stack, so the shortfall is only in
                // quantity.
                bool all = show.All(x => x > 0);
                if (pl2 != null)
                    pl2.Message(MessageHud.MessageType.TopLeft,
                                all ? L.T("Every good is shown, {0} more stay in the warehouse. Open the chest again after taking some.", left)
                                    : L.T("{0} more items stay in the warehouse (no room to show them)", left));
            }
        }

        // Platz verteilen: passt alles, bekommt jede Ware ihren Bedarf; sonst reihum je ein Stapel.
        private static List<int> Budget(List<int> need, int room)
        {
            List<int> got = need.Select(_ => 0).ToList();
            // If everything fits, each good gets its full need, and an empty list returns empty.
            if (need.Sum() <= room) return need.ToList();
            bool more = true;
            // Otherwise the room is dealt round-robin, one stack per good per pass; need [3,1,2]
            // with room 4 gives [2,1,1].
            while (room > 0 && more)
            {
                more = false;
                for (int i = 0; i < need.Count && room > 0; i++)
                    if (got[i] < need[i]) { got[i]++; room--; more = true; }
            }
            return got;
        }

        // Schliessen: Ware geht zurueck ins Lager, Ausruestung und Unbekanntes bleibt in der Kiste.
        private static void Close()
        {
            // Restores reach first, so that even an early return below leaves the GUI distance
            // reset.
            ReachReset();
            Container c = open;
            // open is cleared before any work, so the session ends even if the inventory is gone.
            open = null;
            if (c == null) return;
            Inventory inv = c.GetInventory();
            if (inv == null) return;
            int joined = 0;
            List<ItemDrop.ItemData> stay = new List<ItemDrop.ItemData>();       // Geraet und Unbekanntes bleibt in der Kiste
            Flows.Ignore = true;
            try
            {
                // Iterates over a copy because RemoveItem changes the item list during the loop.
                foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList())
                {
                    // Items without a drop prefab get no prefab name and always stay in the chest.
                    string pfb = it.m_dropPrefab != null ? Util.PrefabName(it.m_dropPrefab) : null;
                    GameObject go = pfb != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pfb) : null;
                    // Stapelware oder unberuehrte Ausruestung geht zurueck ins Lager.
                    if ((it.m_shared.m_maxStackSize > 1 || Untouched(it, go)) && go != null && AnnoWorld.Loaded)
                    {
                        // Stackable goods always return; single items return only when Untouched
                        // finds them identical to a fresh prefab.
                        Economy.AddAll(pfb, it.m_stack);
                        joined += it.m_stack;
                        if (it.m_shared.m_maxStackSize <= 1) Features.Use("store.gear_back");
                        inv.RemoveItem(it);
                        continue;                                     // Inventar glaettet die Luecke
                    }
                    stay.Add(it);
                }
            }
            finally { Flows.Ignore = false; }

            // Shrinks the grid back. Items left beyond the original size are handled next so they
            // do not sit outside the grid.
            fW.SetValue(inv, origW); fH.SetValue(inv, origH);
            if (fName != null && origName != null) fName.SetValue(inv, origName);
            foreach (ItemDrop.ItemData it in stay)
                if (it.m_gridPos.x >= origW || it.m_gridPos.y >= origH)      // ausserhalb der Original-Kiste
                {
                    Vector2i p;
                    // Moves the item to the first free cell inside the original area.
                    if (FreeSlot(inv, it, out p)) it.m_gridPos = p;          // sonst geht es im Spielstand verloren
                    else
                    {                                                         // voll: ins Spielerinventar, sonst auf den Boden
                        // With no free cell, the item goes to the player's inventory, or is
                        // dropped just in front of the player if that inventory is full.
                        inv.RemoveItem(it);
                        Player pl = Player.m_localPlayer;
                        if (pl == null || !pl.GetInventory().AddItem(it))
                        {
                            if (pl != null) ItemDrop.DropItem(it, it.m_stack, pl.transform.position + pl.transform.forward + Vector3.up, Quaternion.identity);
                        }
                    }
                }
            // Calls Changed through reflection with generated arguments, so the container
            // registers the change.
            if (mChanged != null) mChanged.Invoke(inv, ChangedArgs());               // ContainerChange -> Save
            Plugin.Log("[Lager] Kiste geschlossen: " + joined + " Waren zurueck ins Lager"
                       + (stay.Count > 0 ? ", " + stay.Count + " Ausruestung bleibt in der Kiste" : ""));
        }

        // Decken sich Qualitaet, Variante, Herkunft und Haltbarkeit mit dem Vorrats-Prefab,
        // war die Sache nie angeruehrt - dann wandert sie ins Lager.
        private static bool Untouched(ItemDrop.ItemData it, GameObject go)
        {
            ItemDrop id = go != null ? go.GetComponent<ItemDrop>() : null;
            if (id == null) return false;
            ItemDrop.ItemData p = id.m_itemData;
            // Any difference in quality, variant, crafter or custom data marks the item as
            // personal, and it stays in the chest.
            if (it.m_quality != p.m_quality || it.m_variant != p.m_variant) return false;
            if (it.m_crafterID != 0) return false;                           // Herstellername heisst besonders
            if (it.m_customData != null && it.m_customData.Count > 0) return false;
            // Durability must reach the lower of the prefab value and the item maximum, within
            // 0.01; prefab 100 and max 100 require at least 99.99.
            return !it.m_shared.m_useDurability || it.m_durability >= Mathf.Min(p.m_durability, it.GetMaxDurability()) - 0.01f;
        }

        // Changed-Signatur ist von Spielversion zu Spielversion verschieden: alle Parameter stumpf
        // auffuellen (erstes Flag true, sonst Standardwerte). Die Argumenteliste wird einmal
        // gebaut und gemerkt.
        private static object[] changedArgs;
        /// <summary>
        /// Builds the argument list once and caches it. For Changed(bool, int) without defaults,
        /// the result is {true, 0}: declared defaults are used first, then true only for a leading
        /// bool, then zero values or null.
        /// </summary>
        private static object[] ChangedArgs()
        {
            if (changedArgs != null) return changedArgs;
            System.Reflection.ParameterInfo[] ps = mChanged.GetParameters();
            changedArgs = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                changedArgs[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                                : ps[i].ParameterType == typeof(bool) ? (object)(i == 0)
                                : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType)
                                : null;
            return changedArgs;
        }

        // Freien Platz in der (urspruenglich kleinen) Kistenflaeche suchen - eigener Eintrag zaehlt nicht.
        private static bool FreeSlot(Inventory inv, ItemDrop.ItemData self, out Vector2i p)
        {
            // Scans row by row inside the original size and returns the first empty cell, or the
            // item's own cell; (-1,-1) means none was found.
            for (int y = 0; y < origH; y++)
                for (int x = 0; x < origW; x++)
                {
                    ItemDrop.ItemData d = inv.GetItemAt(x, y);
                    if (d == null || (object)d == (object)self) { p = new Vector2i(x, y); return true; }
                }
            p = new Vector2i(-1, -1);
            return false;
        }
    }
}
