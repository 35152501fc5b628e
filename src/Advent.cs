/*
 * Runs a 24-door December calendar whose opened doors are kept as bits in the world save, and
 * shows the town decorations those doors switch on. Open sets a door's bit and then hands out
 * goods, starts or queues an event, or starts fireworks. Tick runs every frame: it calls Sync
 * first, which resets the save data when a new season begins, then advances fireworks, the finale
 * timer, snow and door trees. Every three seconds it also rebuilds the square decor, starts one
 * queued event, mirrors other colonies' decor and may show a reminder. All decor is placed locally
 * with colliders, rigidbodies and scripts disabled, and its root name starts with "advent_" so the
 * Blocked placement checks skip it. Other colonies' decor is rebuilt from a mask and a tree
 * position exchanged through WriteHello and ReadHello.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Julkalender: vierundzwanzig Tuerchen im Dezember. Geschenke, Ereignisse und
    // Deko fuer die eigene Stadt: ein Weihnachtsbaum auf dem Platz, kleine Baeume
    // an jeder Haustuer, Schnee, Muetzen, Fackeln, ein Feuer – und Feuerwerk.
    public static class Advent
    {
        /// <summary>
        /// Shortcut to the world save. It is only meaningful while AnnoWorld.Loaded is true, which
        /// is why nearly every member checks Loaded before touching D.
        /// </summary>
        private static WorldSave D { get { return AnnoWorld.Data; } }
        /// <summary>
        /// Every date check goes through this property, so setting FakeDate moves SeasonYear,
        /// Today, DaysUntil and the reminder day together.
        /// </summary>
        private static DateTime Now { get { return FakeDate ?? DateTime.Now; } }
        // Zum Testen: ersetzt das aktuelle Datum
        public static DateTime? FakeDate = null;

        /// <summary>
        /// One calendar entry. Gift is the key that Give passes to GiftFor and is only used by Gift
        /// and Finale doors; the other doors leave it null.
        /// </summary>
        public class Door
        {
            /// <summary>
            /// Day always equals the entry's index in All.
            /// </summary>
            public int Day;
            public Kind K;
            public string Title;
            public string Text;
            public string Icon;
            public string Gift;

            public Door(int d, Kind k, string icon, string title, string text, string gift = null)
            {
                Day = d;
                K = k;
                Icon = icon;
                Title = title;
                Text = text;
                Gift = gift;
            }
        }
        /// <summary>
        /// Open only acts directly on Gift, Finale, Festival, Merchant, Treasure, Knowledge,
        /// Fireworks and Snow. Tree, Wreaths, Hats, Presents, Lanterns and Bonfire take effect only
        /// because the decor code checks IsOpen on their fixed day numbers.
        /// </summary>
        public enum Kind { Gift, Tree, Wreaths, Snow, Hats, Presents, Festival, Lanterns,
            Fireworks, Merchant, Knowledge, Treasure, Bonfire, Finale }
        /// <summary>
        /// Doors 1 to 24 map to bits 1 to 24 of the int AdventDoors, and bit 0 is never used.
        /// TreeSpot also uses this constant as its count of 15° directions, since 24 × 15° covers a
        /// full circle.
        /// </summary>
        public const int Doors = 24;

        /// <summary>
        /// Indexed by day number, with slot 0 null so that All[d] is door d. The decor code refers
        /// to fixed days (1, 3, 5, 6, 8, 11, 12, 21, 24), so moving an entry to another day changes
        /// which decoration it switches on.
        /// </summary>
        public static readonly Door[] All = new Door[]
        {
            null,
            new Door(1,  Kind.Tree,      "piece_xmastree",
                L.N("Yule tree"),
                L.N("A Yule tree now stands on your town square. Your people like to meet there.")),
            new Door(2,  Kind.Gift,      "Wood",
                L.N("Building materials"),
                L.N("Wood and stone for the cold days."), "build"),
            new Door(3,  Kind.Wreaths,   "piece_xmastree",
                L.N("Little Yule trees"),
                L.N("Every house in your town gets a little Yule tree at its door.")),
            new Door(4,  Kind.Gift,      "CookedMeat",
                L.N("Yule feast"),
                L.N("Food and mead for your storage."), "feast"),
            new Door(5,  Kind.Snow,      "FreezeGland",
                L.N("Let it snow"),
                L.N("Snow falls over your town until January. You can switch it off and on here.")),
            new Door(6,  Kind.Hats,      "HelmetYule",
                L.N("Yule hats"),
                L.N("Saint Nicholas' Day: every settler wears a Yule hat until January.")),
            new Door(7,  Kind.Gift,      "Coins",
                L.N("A purse of coins"),
                L.N("Coins for your treasury."), "coins"),
            new Door(8,  Kind.Presents,  "piece_gift1",
                L.N("Presents"),
                L.N("Presents pile up under the Yule tree.")),
            new Door(9,  Kind.Gift,      "Bronze",
                L.N("From the forge"),
                L.N("Metal of your age."), "metal"),
            new Door(10, Kind.Festival,  "MeadHealthMinor",
                L.N("A festival on the house"),
                L.N("A harvest festival for free: taxes ×2 and faster growth.")),
            new Door(11, Kind.Lanterns,  "piece_groundtorch_wood",
                L.N("Torches"),
                L.N("Torches light up the square around the Yule tree.")),
            new Door(12, Kind.Fireworks, "FireworksRocket_Red",
                L.N("Fireworks"),
                L.N("Light up the sky over your town – as often as you like, best at night.")),
            new Door(13, Kind.Gift,      "DeerHide",
                L.N("Hides and leather"),
                L.N("Warm hides for the winter."), "hides"),
            new Door(14, Kind.Merchant,  "Coins",
                L.N("Yule trader"),
                L.N("A travelling merchant visits your warehouse.")),
            new Door(15, Kind.Gift,      "Resin",
                L.N("Firewood"),
                L.N("Wood and resin for the long nights."), "firewood"),
            new Door(16, Kind.Knowledge, "Feathers",
                L.N("Yule tales"),
                L.N("The elders tell old stories: knowledge for your research.")),
            new Door(17, Kind.Treasure,  "AmberPearl",
                L.N("Treasure map"),
                L.N("An old map shows a buried treasure near your town.")),
            new Door(18, Kind.Gift,      "Coins",
                L.N("Yule silver"),
                L.N("Coins for your treasury."), "coins"),
            new Door(19, Kind.Gift,      "Bronze",
                L.N("From the forge"),
                L.N("Metal of your age."), "metal"),
            new Door(20, Kind.Gift,      "Honey",
                L.N("Sweet things"),
                L.N("Food and mead for your storage."), "feast"),
            new Door(21, Kind.Bonfire,   "SurtlingCore",
                L.N("Midwinter fire"),
                L.N("The longest night: a big fire burns on your town square until January.")),
            new Door(22, Kind.Gift,      "Stone",
                L.N("Building materials"),
                L.N("Wood and stone for the cold days."), "build"),
            new Door(23, Kind.Festival,  "MeadHealthMinor",
                L.N("Feast before Yule"),
                L.N("Another harvest festival for free: taxes ×2 and faster growth.")),
            new Door(24, Kind.Finale,    "piece_gift3",
                L.N("Yule night"),
                L.N("Fireworks, your people gather at the Yule tree, a big present – and the Yule tree stays for good."), "finale"),
        };

        /// <summary>
        /// The season runs from the first of December to the sixth of January and is named after
        /// December's year. For example, day 4 of January in year Y+1 returns Y, so the save data
        /// of that season stays valid. Day 7 of January, or any other month, returns 0, meaning out
        /// of season.
        /// </summary>
        public static int SeasonYear
        {
            get
            {
                var n = Now;
                if (n.Month == 12) return n.Year;
                if (n.Month == 1 && n.Day <= 6) return n.Year - 1;
                return 0;
            }
        }
        /// <summary>
        /// Being in season also requires city mode, so with city mode off every door reads as
        /// closed.
        /// </summary>
        public static bool InSeason { get { return Plugin.CityMod && SeasonYear != 0; } }
        /// <summary>
        /// The highest door that may be opened so far. In December this is the day of the month
        /// capped at 24, so the 28th gives 24. All of January gives 24, but CanOpen also needs
        /// InSeason, which ends after the sixth. Any other month gives 0.
        /// </summary>
        public static int Today
        {
            get
            {
                var n = Now;
                if (n.Month == 12) return Mathf.Min(n.Day, Doors);
                if (n.Month == 1) return Doors;
                return 0;
            }
        }
        /// <summary>
        /// Time.time of the first Remind call. It stays -1 until Remind runs, and the reminder
        /// delay is counted from it.
        /// </summary>
        private static float loadedT = -1f;
        /// <summary>
        /// Countdown in seconds to the next slow refresh in Tick. Open sets it to 0 so a new
        /// decoration appears on the next frame instead of up to three seconds later.
        /// </summary>
        private static float checkT;
        /// <summary>
        /// Clears the doors, the gift records, the snow switch and the event queue when the season
        /// year differs from the saved one. The AdventTree* fields are kept, so the chosen tree
        /// spot and the finale's permanent tree carry over into the next year. Out of season (year
        /// 0) nothing is reset.
        /// </summary>
        private static void Sync()
        {
            if (!AnnoWorld.Loaded) return;
            int y = SeasonYear;
            if (y != 0 && D.AdventYear != y)
            {
                D.AdventYear = y;
                D.AdventDoors = 0; D.AdventGot.Clear();
                D.AdventNoSnow = false; D.AdventQueue.Clear();
            }
        }

        /// <summary>
        /// Tests bit d of AdventDoors; for example, door 5 tests mask 32. It also requires the
        /// saved year to equal the current season, so last year's bits read as closed even before
        /// Sync has cleared them.
        /// </summary>
        public static bool IsOpen(int d)
        {
            return AnnoWorld.Loaded && InSeason && D.AdventYear == SeasonYear
                && (D.AdventDoors & (1 << d)) != 0;
        }
        /// <summary>
        /// True only for a door that is in range, already due and not yet open.
        /// </summary>
        public static bool CanOpen(int d)
        {
            return AnnoWorld.Loaded && InSeason && d >= 1 && d <= Today && !IsOpen(d);
        }
        /// <summary>
        /// Counts the due doors that are still closed, for example doors 1 and 3 on the third day
        /// if only door 2 was opened. Sync runs first so a new season counts from zero rather than
        /// from last year's mask.
        /// </summary>
        public static int Ready
        {
            get
            {
                if (!InSeason || !AnnoWorld.Loaded) return 0;
                Sync();
                int n = 0;
                for (int d = 1; d <= Today; d++) if (!IsOpen(d)) n++;
                return n;
            }
        }
        /// <summary>
        /// Does not call Sync; IsOpen's year check already hides a stale mask.
        /// </summary>
        public static int OpenedCount
        {
            get
            {
                int n = 0;
                for (int d = 1; d <= Doors; d++) if (IsOpen(d)) n++;
                return n;
            }
        }
        /// <summary>
        /// Days left until door d, for example 4 for door 14 on the tenth. Past doors and any date
        /// outside December give 0.
        /// </summary>
        public static int DaysUntil(int d)
        {
            var n = Now;
            return n.Month == 12 ? Mathf.Max(0, d - n.Day) : 0;
        }

        // =====================================================================
        // Oeffnen
        // =====================================================================
        public static string Open(int d)
        {
            // Returns null both on success and when the door was already open; any other return
            // value is a message for the player. The checks run in order, so a door that is
            // already open returns null even before its day comes.
            if (!AnnoWorld.Loaded) return L.T("Load into a world first");
            Sync();
            if (!InSeason) return L.T("The advent calendar is only there in December");
            if (d < 1 || d > Doors) return "?";
            if (IsOpen(d)) return null;
            if (d > Today) return L.T("This door opens on December {0}", d);
            // Index 0 of All is null, but the range check above has already ruled out d = 0.
            var door = All[d];
            // The bit is set before any reward is handed out, and the save at the end persists
            // both the bit and the records written below.
            D.AdventDoors |= 1 << d;
            Features.Use("event.advent");

            string txt = null;
            switch (door.K)
            {
                case Kind.Gift:
                    // Give adds the goods and stores a "day|item:count" record that Got reads back
                    // later.
                    txt = Give(d, door.Gift);
                    break;
                case Kind.Finale:
                    // The finale hands out its gift, starts the gathering and 40 rockets, and sets
                    // AdventTreeForever. That flag keeps the tree on after the season ends and
                    // survives Sync.
                    txt = Give(d, door.Gift);
                    StartFinale();
                    D.AdventTreeForever = true;
                    break;
                case Kind.Festival: case Kind.Merchant: case Kind.Treasure:
                    // Only one event can run at a time. If one is running, or doors are already
                    // waiting, the door is appended to AdventQueue and TickQueue starts it later,
                    // so later doors never jump ahead of earlier queued ones.
                    if (Events.Active || D.AdventQueue.Count > 0)
                    {
                        D.AdventQueue.Add(d);
                        AnnoMode.Toast(L.T("{0} starts when the current event is over", L.T(door.Title)));
                    }
                    else StartEvent(door.K);
                    break;
                case Kind.Knowledge:
                    // The knowledge amount grows with the age: age 2 gives 30 + 30 = 60, which is
                    // recorded as "16|Knowledge:60" so Got can show it.
                    float k = 30f + 15f * Ages.Current;
                    Tech.AddKnowledge(k, L.T("Yule tales"));
                    D.AdventGot.Add(d + "|Knowledge:" + Mathf.RoundToInt(k));
                    break;
                case Kind.Fireworks: Fireworks(14); break;
                // Opening the snow door again turns snow back on if it had been switched off.
                case Kind.Snow: D.AdventNoSnow = false; break;
            }
            checkT = 0f;
            Plugin.Log("[Advent] Tuerchen " + d + " (" + door.K + ")" + (txt != null ? ": " + txt : ""));
            // A failed save is only logged, so the door still counts as open in memory for this
            // session.
            try { AnnoWorld.Save(); } catch (Exception ex) { Plugin.Quiet(ex, "Advent.Save"); }
            return null;
        }
        /// <summary>
        /// Parses the record for door d back into a dictionary; for example, "7|Coins:160" gives
        /// {Coins: 160}. The prefix includes the "|", so door 1 does not match "11|...". A door
        /// with no record gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, int> Got(int d)
        {
            var o = new Dictionary<string, int>();
            if (!AnnoWorld.Loaded) return o;
            var entry = D.AdventGot.FirstOrDefault(s => s.StartsWith(d + "|"));
            if (entry == null) return o;
            // Takes the text after the first "|". An empty list such as "3|" splits into one empty
            // part, which has no ":" and is skipped.
            foreach (var part in entry.Substring(entry.IndexOf('|') + 1).Split(','))
            {
                var pp = part.Split(':');
                int v;
                if (pp.Length == 2 && int.TryParse(pp[1], out v)) o[pp[0]] = v;
            }
            return o;
        }
        // Geschenk-Inhalt pro Tuer, waechst mit dem Zeitalter.
        public static Dictionary<string, int> GiftFor(string kind, int a)
        {
            // The parameter a is the age index. For example, "build" at age 2 gives Wood 160,
            // Stone 120, FineWood 40 and RoundLog 40. An unknown kind returns an empty dictionary,
            // so such a door gives nothing.
            var o = new Dictionary<string, int>();
            switch (kind)
            {
                case "build":
                    o["Wood"] = 80 + 40 * a;
                    o["Stone"] = 60 + 30 * a;
                    if (a >= 1) { o["FineWood"] = 20 + 10 * a; o["RoundLog"] = 20 + 10 * a; }
                    break;
                case "feast":
                    o["CookedMeat"] = 20 + 5 * a;
                    o["Honey"] = 10 + 5 * a;
                    o["MeadHealthMinor"] = 4 + 2 * a;
                    break;
                case "coins":
                    o["Coins"] = 100 + 60 * a;
                    break;
                case "metal":
                    // Copies the age's entries from the Metal table.
                    foreach (var m in Metal(a)) o[m.Key] = m.Value;
                    break;
                case "hides":
                    o["DeerHide"] = 20;
                    o["LeatherScraps"] = 30;
                    if (a >= 1) o["TrollHide"] = 6;
                    if (a >= 3) o["WolfPelt"] = 6;
                    if (a >= 4) o["LoxPelt"] = 4;
                    break;
                case "firewood":
                    o["Wood"] = 120 + 40 * a;
                    o["Resin"] = 20;
                    if (a >= 1) o["Coal"] = 30;
                    break;
                case "finale":
                    // At age 1 the finale gives 600 Coins, 10 mead and double the metal, that is
                    // Bronze 20, Copper 20 and Tin 10.
                    o["Coins"] = 400 + 200 * a;
                    o["MeadHealthMinor"] = 10;
                    foreach (var m in Metal(a)) o[m.Key] = m.Value * 2;
                    break;
            }
            return o;
        }
        /// <summary>
        /// Metal per age. Every age above 4 uses the default row.
        /// </summary>
        private static Dictionary<string, int> Metal(int a)
        {
            switch (a)
            {
                case 0: return new Dictionary<string, int> { {"Flint",40},{"Resin",30} };
                case 1: return new Dictionary<string, int> { {"Bronze",10},{"Copper",10},{"Tin",5} };
                case 2: return new Dictionary<string, int> { {"Iron",15},{"Bronze",10} };
                case 3: return new Dictionary<string, int> { {"Silver",12},{"Iron",10} };
                case 4: return new Dictionary<string, int> { {"BlackMetal",12},{"Silver",8} };
                default: return new Dictionary<string, int> { {"BlackMarble",30},{"BlackMetal",10} };
            }
        }
        /// <summary>
        /// Items that Economy does not know are neither added nor recorded. The returned text, such
        /// as "Wood:80, Stone:60", is only used for the log line in Open.
        /// </summary>
        private static string Give(int d, string kind)
        {
            var g = GiftFor(kind, Ages.Current);
            var parts = new List<string>();
            foreach (var kv in g)
            {
                if (!Economy.IsItem(kv.Key)) continue;
                Economy.AddAll(kv.Key, kv.Value);
                parts.Add(kv.Key + ":" + kv.Value);
            }
            // Removes any older record for this day first, so each day has at most one entry.
            D.AdventGot.RemoveAll(s => s.StartsWith(d + "|"));
            D.AdventGot.Add(d + "|" + string.Join(",", parts.ToArray()));
            return string.Join(", ", parts.ToArray());
        }
        /// <summary>
        /// Exceptions are logged and swallowed, so a failing event cannot stop Open or TickQueue.
        /// The door stays open and the event is not tried again.
        /// </summary>
        private static void StartEvent(Kind k)
        {
            try
            {
                if (k == Kind.Festival) FreeFestival();
                else if (k == Kind.Merchant) Events.Start("merchant");
                else if (k == Kind.Treasure) Events.Start("treasure");
            }
            catch (Exception ex) { Plugin.Quiet(ex, "Advent.Event"); }
        }
        // Wartende Ereignisse starten, sobald keines mehr laeuft.
        private static void TickQueue()
        {
            // Called every three seconds, it starts at most one queued door per call, oldest
            // first, and only while no event is running. Day numbers outside 1 to 24 are dropped.
            if (D.AdventQueue.Count == 0 || Events.Active) return;
            int d = D.AdventQueue[0];
            D.AdventQueue.RemoveAt(0);
            if (d >= 1 && d <= Doors && All[d] != null) StartEvent(All[d].K);
        }
        /// <summary>
        /// Starts the festival already accepted and with its end time set, so the player gets no
        /// question. It also adds 10 knowledge and clears the pending notes.
        /// </summary>
        private static void FreeFestival()
        {
            // Ein Erntefest ohne Nachfrage: es ist ja ein Geschenk.
            try
            {
                Events.Start("festival");
                D.EventAccepted = true;
                // The end time is counted on D.Clock, the same clock the event code compares
                // against.
                D.EventEnd = D.Clock + Tech.FestivalSeconds;
                Tech.AddKnowledge(10f, L.T("the harvest festival"));
                AnnoMode.ClearNotes();
                AnnoMode.Toast(L.T("Skål! The festival begins"));
            }
            catch (Exception ex) { Plugin.Quiet(ex, "Advent.Festival"); }
        }

        // =====================================================================
        // Tick
        // =====================================================================
        public static void Tick(float dt)
        {
            // Without city mode or a loaded world, all decor, peer decor, door trees and snow are
            // removed. The count check ensures the removal happens once and not on every frame.
            if (!Plugin.CityMod || !AnnoWorld.Loaded)
            {
                if (decor.Count > 0 || wreaths.Count > 0 || peerDecor.Count > 0
                    || (snow != null && snow.activeSelf) || (citySnow != null && citySnow.activeSelf)) ClearAll();
                return;
            }
            // Sync runs before anything else, so every IsOpen call below sees this season's data.
            Sync();
            // Fireworks, the finale timer, snow and door trees advance every frame. Door trees
            // handle one building per frame.
            TickFireworks(dt);
            TickFinale(dt);
            TickSnow();
            TickWreaths();
            // The heavier physics-based work runs on a three-second interval: Open sets checkT to
            // 0 and the next frame sets it to 3.
            checkT -= dt;
            if (checkT <= 0f)
            {
                checkT = 3f;
                RefreshDecor();
                TickQueue();
                // Failures while building other colonies' decor are logged so they cannot stop the
                // reminder that follows.
                try { RefreshPeers(); } catch (Exception ex) { Plugin.Quiet(ex, "Advent.Peers"); }
                Remind();
            }
        }
        /// <summary>
        /// DayOfYear of the last reminder. It is held only in memory, so after a restart the same
        /// day may remind again.
        /// </summary>
        private static int remindedDay;
        // Einmal am Tag eine Erinnerung, wenn noch Tuerchen zu oeffnen sind –
        // erst eine Weile nach dem Laden.
        private static void Remind()
        {
            // The first call stores the time, and the reminder waits 25 seconds after it. Because
            // Remind only runs every three seconds, the first reminder comes about 25 to 28
            // seconds after city mode starts with a world loaded.
            if (loadedT < 0f) loadedT = Time.time;
            if (Time.time - loadedT < 25f) return;
            int day = Now.DayOfYear;
            // At most one reminder per calendar day, and none when no door is waiting.
            if (remindedDay == day || Ready == 0) return;
            remindedDay = day;
            int n = Ready;
            // With one waiting door the message names Today, capped at 24. The button opens the
            // calendar through the current AnnoMode instance, if there is one.
            AnnoMode.Notify(n > 1
                ? L.T("Advent calendar: {0} doors are waiting for you (bottom left in the city view)", n)
                : L.T("Advent calendar: door {0} is waiting for you (bottom left in the city view)",
                    Mathf.Min(Today, Doors)),
                L.T("Open"), () => { var a = AnnoMode.Instance; if (a != null) a.OpenAdvent(true); });
        }

        // =====================================================================
        // Deko am Schutzschluessel
        // =====================================================================
        public static bool TreeOn { get { return (IsOpen(1) || (AnnoWorld.Loaded && D.AdventTreeForever)) && Plugin.CityMod; } }
        /// <summary>
        /// Door 6 turns on the hats; Hat reads this property.
        /// </summary>
        public static bool HatsOn { get { return IsOpen(6); } }
        /// <summary>
        /// Door 5 turns on the snow unless the player has switched it off.
        /// </summary>
        public static bool SnowOn { get { return IsOpen(5) && !D.AdventNoSnow; } }
        public static bool FireworksOn { get { return IsOpen(12) || IsOpen(Doors); } }

        /// <summary>
        /// Bits of the mask: 1 is the tree (door 1, or the permanent tree), 2 the presents (door
        /// 8), 4 the torches (door 11) and 8 the bonfire (door 21). For example, doors 1, 8 and 21
        /// open give 1|2|8 = 11. The same mask is sent to other players.
        /// </summary>
        private static int DecorMask()
        {
            int m = 0;
            if (TreeOn) m |= 1;
            if (IsOpen(8)) m |= 2;   // Geschenke
            if (IsOpen(11)) m |= 4;  // Fackeln
            if (IsOpen(21)) m |= 8;  // Feuer zur Sonnenwende
            return m;
        }
        /// <summary>
        /// The mask of the decor currently built. -1 means nothing is built, and because DecorMask
        /// is never negative it forces a rebuild.
        /// </summary>
        private static int builtMask = -1;
        /// <summary>
        /// The tree spot used for the last build. WalkToTree and the fireworks centre read it.
        /// </summary>
        private static Vector3 builtAt;
        /// <summary>
        /// The objects on the player's own square. Place adds to this list unless a caller passes
        /// its own list.
        /// </summary>
        private static readonly List<GameObject> decor = new List<GameObject>();

        /// <summary>
        /// Rebuilds only when the mask changes, a built object has been destroyed, or the tree spot
        /// has moved by 0.5 m or more. With no tree spot, or with the spot in an area that is not
        /// loaded, the mask becomes 0 and all decor is removed.
        /// </summary>
        private static void RefreshDecor()
        {
            int m = DecorMask();
            Vector3 look = Vector3.zero;
            if (m != 0 && !TreeSpot(out look)) m = 0;
            if (m != 0 && !AnnoWorld.Live(look)) m = 0;
            // Destroyed Unity objects compare equal to null, so a single missing piece triggers a
            // full rebuild.
            bool livebits = decor.Count == 0 || decor.All(g => g != null);
            if (m == builtMask && livebits && (m == 0 || FlatDist(look - builtAt) < 0.5f)) return;
            foreach (var g in decor) if (g != null) UnityEngine.Object.Destroy(g);
            decor.Clear();
            // builtMask and builtAt are stored before BuildDecor runs.
            builtMask = m; builtAt = look;
            if (m == 0) return;
            // The seed comes from the season year, so the random scatter of presents stays the
            // same in every rebuild of the season.
            try { BuildDecor(m, look, KeyPos(), AnnoWorld.Data.AdventYear * 31 + 7, decor); }
            catch (Exception ex) { Plugin.Warn("Advent: " + ex.Message); }
        }

        /// <summary>
        /// Position of the player's own key building, or AnnoWorld.Home if there is none.
        /// </summary>
        private static Vector3 KeyPos()
        {
            var key = Conquest.OwnKey();
            return key != null ? key.Pos : AnnoWorld.Home;
        }

        // ---- Julkalender bei den Mitspielern ---------------------------------
        // Jede Kolonie schmueckt ihren eigenen Platz. Was ein Mitspieler geoeffnet hat,
        // steht auch bei uns, sobald die Gegend geladen ist.
        public static void WriteHello(ZPackage p)
        {
            // Sends mask 0 and the origin when there is no world, when it is out of season without
            // the permanent tree, or when no tree spot has been chosen yet. Other players treat
            // mask 0 as nothing to show. All three values are always written so that ReadHello
            // stays aligned.
            int m = 0; float x = 0f, z = 0f;
            if (AnnoWorld.Loaded && InSeasonOrForever && D.AdventTreeSet)
            {
                m = DecorMask(); x = D.AdventTreeX; z = D.AdventTreeZ;
            }
            p.Write(m); p.Write(x); p.Write(z);
        }
        public static void ReadHello(Peers.Info i, ZPackage p)
        {
            // Reads the values in the same order WriteHello writes them: int, float, float.
            i.YuleMask = p.ReadInt();
            i.YuleX = p.ReadSingle();
            i.YuleZ = p.ReadSingle();
        }
        /// <summary>
        /// True out of season only when the finale has made the tree permanent.
        /// </summary>
        private static bool InSeasonOrForever { get { return InSeason || (AnnoWorld.Loaded && D.AdventTreeForever); } }

        /// <summary>
        /// Decor of other colonies, keyed by colony id.
        /// </summary>
        private static readonly Dictionary<long, PeerDecor> peerDecor = new Dictionary<long, PeerDecor>();
        private class PeerDecor
        {
            /// <summary>
            /// Mask and tree position that the objects were built for; they are compared to decide
            /// whether to rebuild.
            /// </summary>
            public int Mask; public Vector3 At;
            public readonly List<GameObject> Objs = new List<GameObject>();
        }
        /// <summary>
        /// The reference point is the city view focus if it is active, otherwise the local player,
        /// otherwise the camera.
        /// </summary>
        private static void RefreshPeers()
        {
            Vector3 cam = GameCamera.instance != null ? GameCamera.instance.transform.position : Vector3.zero;
            Vector3 at = AnnoMode.Active ? AnnoMode.Focus
                : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : cam;
            var seen = new HashSet<long>();
            foreach (var inf in Peers.All.Values)
            {
                // Skips offline peers, peers with nothing to show and the player's own colony.
                if (inf == null || !inf.Online || inf.YuleMask == 0 || inf.Colony == Col.Me) continue;
                var p = new Vector3(inf.YuleX, 0f, inf.YuleZ);
                // Colonies more than 260 m away on the ground plane, or whose tree lies in an area
                // that is not loaded, are not marked as seen, so the cleanup below removes their
                // decor.
                if (FlatDist(p - at) > 260f) continue; // weit weg: nichts im Bild
                if (!AnnoWorld.Live(p)) continue;      // nur dort, wo geladen ist
                seen.Add(inf.Colony);
                PeerDecor pd;
                // Keeps the existing objects when the mask and position (within 0.5 m) are
                // unchanged and none has been destroyed.
                if (peerDecor.TryGetValue(inf.Colony, out pd) && pd.Mask == inf.YuleMask
                    && FlatDist(pd.At - p) < 0.5f
                    && pd.Objs.All(g => g != null)) continue;
                if (pd == null) { pd = new PeerDecor(); peerDecor[inf.Colony] = pd; }
                foreach (var g in pd.Objs) if (g != null) UnityEngine.Object.Destroy(g);
                pd.Objs.Clear();
                // The position is stored at height 0. Comparisons use FlatDist, so the ground
                // height set next does not affect them.
                pd.Mask = inf.YuleMask; pd.At = p;
                p.y = Util.Ground(p);
                // The key position is the peer's Home, which orients the tree and torches. The
                // seed uses the colony id's low 15 bits times 31 plus 7, so each peer's layout is
                // stable across rebuilds.
                try { BuildDecor(inf.YuleMask, p, inf.Home, (int)(inf.Colony & 0x7FFF) * 31 + 7, pd.Objs); }
                catch (Exception ex) { Plugin.Quiet(ex, "Advent.Peer"); }
            }
            // The keys are copied into a list before removal so the dictionary is not changed
            // while it is being enumerated.
            foreach (var k in peerDecor.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                foreach (var g in peerDecor[k].Objs) if (g != null) UnityEngine.Object.Destroy(g);
                peerDecor.Remove(k);
            }
        }

        /// <summary>
        /// Counts only live objects, for the status line.
        /// </summary>
        public static int PeerDecorCount { get { return peerDecor.Values.Sum(p => p.Objs.Count(g => g != null)); } }
        /// <summary>
        /// The unit vector away points on the ground plane from the key to the tree, and the tree
        /// is turned to face back toward the key. If the tree stands on the key, forward is used
        /// instead. Only the presents draw random numbers, always three per present in a fixed
        /// order, so the same seed always gives the same layout.
        /// </summary>
        private static void BuildDecor(int m, Vector3 tree, Vector3 key, int seed, List<GameObject> into)
        {
            var rnd = new System.Random(seed); // stabil je Kolonie: der Baum steht immer gleich
            Vector3 away = tree - key; away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            away.Normalize();

            if ((m & 1) != 0)
                Place("piece_xmastree", tree, Quaternion.LookRotation(-away), TreeScale, into: into);

            if ((m & 2) != 0)
            {
                // Seven presents are set 360/7 ≈ 51.4° apart plus up to 25° of jitter, at 2.2 to
                // 3.3 m from the tree (GiftR plus up to 1.1 m), with a size of 0.85 to 1.2 times
                // GiftScale.
                string[] gifts = { "piece_gift1", "piece_gift2", "piece_gift3", "piece_gift1", "piece_gift3", "piece_gift2", "piece_gift1" };
                for (int i = 0; i < gifts.Length; i++)
                {
                    float ang = i * (360f / gifts.Length) + (float)rnd.NextDouble() * 25f;
                    float rr = GiftR + (float)rnd.NextDouble() * 1.1f;
                    var pos = tree + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * rr;
                    Place(gifts[i], pos, Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f),
                        GiftScale * (0.85f + (float)rnd.NextDouble() * 0.35f), into: into);
                }
            }
            if ((m & 4) != 0)
            {
                for (int i = 0; i < 6; i++)
                {
                    // Six torches at 30°, 90° and so on up to 330° from the away direction,
                    // LanternR from the tree, each facing the tree. Spots that are built over are
                    // left out, so fewer than six may appear.
                    var pos = tree + Quaternion.Euler(0f, 30f + i * 60f, 0f) * away * LanternR;
                    if (Blocked(pos, 0.6f)) continue;
                    Place("piece_groundtorch_wood", pos, Quaternion.LookRotation(tree - pos), LanternScale, fire: true, into: into);
                }
            }
            if ((m & 8) != 0)
            {
                Vector3 fp;
                // The bonfire is placed only if FireSpot finds flat, free ground.
                if (FireSpot(tree, away, out fp))
                    Place("bonfire", fp, Quaternion.identity, BonfireScale, fire: true, into: into);
            }
        }

        // Reine Deko: ohne Netz, ohne Kollision, ohne Logik.
        private static GameObject Place(string prefab, Vector3 p, Quaternion rot, float scale, bool fire = false, List<GameObject> into = null)
        {
            // An unknown prefab is logged and returns null; callers such as WreathOn check for
            // that.
            var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pf == null) { Plugin.Log("[Advent] kein Prefab " + prefab); return null; }
            // The objects sit on the ground: only the x and z of the given position are used.
            p.y = Util.Ground(p);
            // The reflected ZNetView flag is set to true only while the copy is created, and is
            // reset in finally even if Instantiate throws, so the spawned object gets no network
            // setup.
            if (fForce != null) fForce.SetValue(null, true);
            GameObject go;
            try { go = UnityEngine.Object.Instantiate(pf, p, rot); }
            finally { if (fForce != null) fForce.SetValue(null, false); }
            // Disabling the colliders keeps the decor from blocking players or raycasts.
            // Rigidbodies become kinematic so nothing falls over.
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) { rb.isKinematic = true; rb.detectCollisions = false; }
            // Every script is disabled except the light flicker and light LOD components, which
            // keep the fire light alive.
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (b is LightFlicker || b is LightLod) continue;
                // For torches and the bonfire, the burning visuals are switched on before the
                // script is disabled: the high-quality object on and the low one off, so the flame
                // shows without fuel.
                if (fire && b is Fireplace)
                {
                    // Feuer sichtbar schalten, auch ohne Brennstoff.
                    var f = (Fireplace)b;
                    try
                    {
                        if (f.m_enabledObject != null) f.m_enabledObject.SetActive(true);
                        if (f.m_enabledObjectHigh != null) f.m_enabledObjectHigh.SetActive(true);
                        if (f.m_enabledObjectLow != null) f.m_enabledObjectLow.SetActive(false);
                    }
                    catch (Exception ex) { Plugin.Quiet(ex, "Advent.Fire"); }
                }
                b.enabled = false;
            }
            // A uniform scale replaces the prefab's own scale.
            go.transform.localScale = Vector3.one * scale;
            // The "advent_" prefix is what Blocked and the wreath probe look for to ignore decor.
            // WreathOn renames to "advent_smalltree", which keeps the prefix.
            go.name = "advent_" + prefab;
            go.SetActive(true);
            (into ?? decor).Add(go);
            return go;
        }

        /// <summary>
        /// Removes every placed object: peer decor, the square's decor and door trees. Setting
        /// builtMask to -1 forces a fresh build later. Snow is only hidden, not destroyed.
        /// </summary>
        private static void ClearAll()
        {
            foreach (var pd in peerDecor.Values) foreach (var g in pd.Objs) if (g != null) UnityEngine.Object.Destroy(g);
            peerDecor.Clear();
            foreach (var g in decor) if (g != null) UnityEngine.Object.Destroy(g);
            decor.Clear();
            foreach (var g in wreaths.Values) if (g != null) UnityEngine.Object.Destroy(g);
            wreaths.Clear();
            wreathQueue.Clear();
            builtMask = -1;
            SnowStop();
        }

        // Wo steht der Weihnachtsbaum? Bevorzugt vor der Tuer der Burg, sonst auf
        // einem freien, ebenen Stueck in der Naehe. Der Platz wird gespeichert.
        public static bool TreeSpot(out Vector3 p)
        {
            // A saved spot is reused. While it is loaded it is checked again at most every 30
            // seconds.
            p = Vector3.zero;
            if (!AnnoWorld.Loaded) return false;
            var key = Conquest.OwnKey();
            var root = key != null ? key.Pos : AnnoWorld.Home;
            if (D.AdventTreeSet)
            {
                p = new Vector3(D.AdventTreeX, 0f, D.AdventTreeZ);
                p.y = Util.Ground(p);
                // Ist die Burg weit weggezogen, sucht der Baum einen neuen Platz.
                bool far = FlatDist(p - root) > 40f;
                // Within the 30-second pause, or when the spot is not loaded, the saved spot is
                // returned without any physics checks, since ground and pieces there cannot be
                // tested.
                if (!far && (Time.time < spotCheckT || !AnnoWorld.Live(p))) return true;
                spotCheckT = Time.time + 30f;
                // Gibt es inzwischen eine Tuer, zieht der Baum davor.
                Vector3 door;
                // A spot that was chosen on open ground moves in front of a door once the key
                // building has a door of its own group.
                if (!far && !D.AdventTreeDoor && key != null && AnnoWorld.Live(root) && FrontOfDoor(key, out door))
                {
                    D.AdventTreeX = door.x; D.AdventTreeZ = door.z;
                    D.AdventTreeDoor = true;
                    p = door; p.y = Util.Ground(p);
                    Plugin.Log("[Advent] Julbaum zieht vor die Tuer: " + p.ToString("F0"));
                    return true;
                }
                // A spot that is still free within 2 m is kept; a built-over one clears
                // AdventTreeSet and falls through to a new search.
                if (!far && !Blocked(p, 2f)) return true;
                D.AdventTreeSet = false; // zugebaut oder weggezogen: neu suchen
            }
            // A new search needs the key's area loaded, because it measures ground and colliders.
            if (!AnnoWorld.Live(root)) return false;

            // 1. Vor der Tuer der Burg, ebenes Stueck, nicht zugebaut.
            if (key != null && FrontOfDoor(key, out var front))
            {
                // A door spot is saved with AdventTreeDoor set, so later checks never try to move
                // it again.
                D.AdventTreeX = front.x; D.AdventTreeZ = front.z;
                D.AdventTreeSet = true; D.AdventTreeDoor = true; spotCheckT = Time.time + 30f;
                p = front; p.y = Util.Ground(p);
                Plugin.Log("[Advent] Julbaum vor der Tuer bei " + p.ToString("F0"));
                return true;
            }

            // 2. Keine Tuer gefunden: ein freies Feld rund um die Burg, bevorzugt in Blickrichtung.
            Vector3 away = key != null && key.Z != null ? key.Z.GetRotation() * Vector3.forward : Vector3.forward;
            // The key building's facing, flattened, is the preferred direction; forward is used if
            // there is no key or the result is near zero.
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            away.Normalize();
            // The search covers 6 rings (9, 11.5, 14, 16.5, 19 and 21.5 m) by 24 directions 15°
            // apart. The score is the distance, plus (1 − dot with away) × 5, minus 2 on a road,
            // plus 6 if crowded within 4 m and 3 more within 6 m. A free spot 9 m straight ahead
            // scores 9, the same spot behind scores 19, so even 14 m ahead wins over 9 m behind.
            float best = float.MaxValue; var bestP = Vector3.zero;
            for (float dist = 9f; dist <= 22f; dist += 2.5f)
                for (int i = 0; i < Doors; i++)
                {
                    var dir = Quaternion.Euler(0f, i * 15f, 0f) * Vector3.forward;
                    var q = root + dir * dist;
                    if (!Flatish(q, 2f) || Blocked(q, 2.2f)) continue;
                    float s = dist
                        + (1f - Vector3.Dot(dir, away)) * 5f
                        + (Roads.IsRoadCell(q) ? -2f : 0f)
                        + (Blocked(q, 4f) ? 6f : 0f)
                        + (Blocked(q, 6f) ? 3f : 0f);
                    if (s < best) { best = s; bestP = q; }
                }
            // If no candidate was flat and free, nothing is saved and there is no tree.
            if (best == float.MaxValue) return false;
            D.AdventTreeX = bestP.x; D.AdventTreeZ = bestP.z;
            // AdventTreeDoor is cleared so later checks try to move the tree in front of a door.
            D.AdventTreeSet = true; D.AdventTreeDoor = false; spotCheckT = Time.time + 30f;
            p = bestP; p.y = Util.Ground(p);
            Plugin.Log("[Advent] Julbaum bei " + p.ToString("F0"));
            return true;
        }
        // Bester freier Platz vor einer Tuer der Burg.
        private static bool FrontOfDoor(Ledger.Entry key, out Vector3 p)
        {
            // Gathers the distinct Door components within 22 m of the live key building whose ZDO
            // group equals the key's group, so only the castle's own doors count. Trigger
            // colliders are included in the sphere query, and at most 2048 hits are read.
            p = Vector3.zero;
            var root = key.Live;
            if (root == null) return false;
            Vector3 rp = root.transform.position;
            int n = Physics.OverlapSphereNonAlloc(rp, 22f, bigBuf,
                LayerMask.GetMask("piece", "piece_nonsolid", "Default"), QueryTriggerInteraction.Collide);
            var doors = new List<global::Door>();
            for (int i = 0; i < n; i++)
            {
                var d = bigBuf[i] != null ? bigBuf[i].GetComponentInParent<global::Door>() : null;
                if (d == null || doors.Contains(d)) continue;
                var z = d.GetComponent<ZNetView>();
                if (z == null || !z.IsValid() || z.GetZDO().GetInt(GroupHash, 0) != key.Group) continue;
                doors.Add(d);
            }
            float best = float.MaxValue;
            foreach (var d in doors)
            {
                Vector3 fwd = d.transform.forward; fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.01f) continue;
                fwd.Normalize();
                // The door's forward direction is flipped to point away from the key's centre, so
                // candidates lie outside the building.
                if (Vector3.Dot(fwd, d.transform.position - rp) < 0f) fwd = -fwd;
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                // With TreeDoorDist at 9 the distances are 6.5, 9, 11.5 and 14 m, with side
                // offsets of 0, ±3.5 and ±7 m, giving 20 candidates per door. The score is the
                // distance plus |offset| × 0.6, minus 1.5 on a road, plus crowding. A free spot at
                // 6.5 m and 3.5 m aside scores 8.6 and beats the centred spot at 9.
                foreach (float dist in new[] { TreeDoorDist - 2.5f, TreeDoorDist, TreeDoorDist + 2.5f, TreeDoorDist + 5f })
                    foreach (float off in new[] { 0f, 3.5f, -3.5f, 7f, -7f })
                    {
                        Vector3 q = d.transform.position + fwd * dist + side * off;
                        if (!Flatish(q, 2f) || Blocked(q, 2.2f)) continue;
                        float score = dist + Mathf.Abs(off) * 0.6f
                            + (Roads.IsRoadCell(q) ? -1.5f : 0f)
                            + (Blocked(q, 4f) ? 6f : 0f) + (Blocked(q, 6f) ? 3f : 0f);
                        if (score < best) { best = score; p = q; }
                    }
            }
            return best < float.MaxValue;
        }
        /// <summary>
        /// Tries 16 angles around away at BonfireDist and 4 m farther. The score favours small
        /// angles and short distances: angle 0 at 11 m scores 2.2, 45° at 11 m scores 4.45, and
        /// angle 0 at 15 m scores 3.0. Crowding within 4 m adds 6.
        /// </summary>
        private static bool FireSpot(Vector3 tree, Vector3 away, out Vector3 p)
        {
            p = Vector3.zero;
            float best = float.MaxValue;
            for (int i = 0; i < 16; i++)
            {
                // This yields the angles 0, −22.5, 22.5, −45, 45 and so on up to 157.5 and −180,
                // so the whole circle is covered, nearest first.
                float ang = ((i % 2 == 0 ? 1 : -1) * ((i + 1) / 2)) * 22.5f;
                foreach (float dist in new[] { BonfireDist, BonfireDist + 4f })
                {
                    var q = tree + Quaternion.Euler(0f, ang, 0f) * away * dist;
                    if (!Flatish(q, 1.5f) || Blocked(q, 2f)) continue;
                    float s = Mathf.Abs(ang) * 0.05f + dist * 0.2f + (Blocked(q, 4f) ? 6f : 0f);
                    if (s < best) { best = s; p = q; }
                }
            }
            return best < float.MaxValue;
        }
        /// <summary>
        /// Distance on the ground plane only; every placement comparison ignores height.
        /// </summary>
        private static float FlatDist(Vector3 v) { v.y = 0f; return v.magnitude; }

        // ---- Kleine Weihnachtsbaeume: jedes Haus bekommt einen neben seiner Tuer.
        //      Pro Tick wird ein Gebaeude aus der Warteschlange bearbeitet.
        private static readonly Dictionary<global::Door, GameObject> wreaths = new Dictionary<global::Door, GameObject>();
        /// <summary>
        /// Buildings waiting to be tried. One is taken per frame, and the same building may be
        /// queued more than once across scans.
        /// </summary>
        private static readonly Queue<Ledger.Entry> wreathQueue = new Queue<Ledger.Entry>();
        /// <summary>
        /// Uids of buildings that are finished, whether by a placed tree, by giving up after six
        /// tries, or by needing nothing. They are never queued again until the sets are cleared.
        /// </summary>
        private static readonly HashSet<ZDOID> wreathDone = new HashSet<ZDOID>();
        /// <summary>
        /// Number of attempts per building; the sixth failure gives up.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> wreathTries = new Dictionary<ZDOID, int>();
        /// <summary>
        /// ZDO key under which a door stores its building group. It is compared with Ledger entry
        /// groups to tie a door to its building.
        /// </summary>
        private static readonly int GroupHash = "anno_grp".GetStableHashCode();
        /// <summary>
        /// Tuning for door trees: scale, distance out from the door, sideways offset, free height
        /// needed, and how far the ground may lie below the door's height.
        /// </summary>
        public static float SmallTreeScale = 1.1f;
        public static float SmallTreeOut = 1.7f;    // Abstand vor der Tuer
        public static float SmallTreeSide = 1.5f;   // Abstand zur Seite
        public static float SmallTreeH = 2.3f;      // so hoch muss es frei sein
        public static float SmallTreeDrop = 3f;     // so weit darf der Boden unter die Tuer abfallen

        public static int WreathCount { get { return wreaths.Count; } }
        /// <summary>
        /// wreathT is the time of the next building scan; spotCheckT is the time of TreeSpot's next
        /// recheck.
        /// </summary>
        private static float wreathT = 0f, spotCheckT = 0f;
        /// <summary>
        /// Counts failed attempts, for the status line.
        /// </summary>
        public static int WreathMiss;

        private static void TickWreaths()
        {
            // With door 3 closed, all door trees are destroyed and every queue, set and counter is
            // emptied, so opening it later starts from scratch.
            if (!IsOpen(3)) { if (wreaths.Count > 0) { foreach (var g in wreaths.Values) if (g != null) UnityEngine.Object.Destroy(g); wreaths.Clear(); } wreathQueue.Clear(); wreathDone.Clear(); wreathTries.Clear(); return; }
            if (Time.time > wreathT)
            {
                // Every 20 seconds the code purges trees whose door has been destroyed, since a
                // destroyed Unity key compares equal to null, and queues unfinished buildings
                // within 160 m of the focus, the player or home.
                wreathT = Time.time + 20f;
                var at = Player.m_localPlayer != null ? (AnnoMode.Active ? AnnoMode.Focus : Player.m_localPlayer.transform.position) : AnnoWorld.Home;
                // Abgerissene Haeuser: ihr Baum verschwindet mit.
                foreach (var k in wreaths.Keys.Where(k => k == null).ToList()) { var g = wreaths[k]; if (g != null) UnityEngine.Object.Destroy(g); wreaths.Remove(k); }
                foreach (var e in Ledger.Buildings)
                {
                    if (e == null || e.Z == null || wreathDone.Contains(e.Uid)) continue;
                    if (FlatDist(e.Pos - at) > 160f) continue; // weit weg: spaeter
                    wreathQueue.Enqueue(e);
                }
            }
            // After the scan, one queued building is handled per frame, and its exceptions are
            // logged.
            if (wreathQueue.Count <= 0) return;
            var ent = wreathQueue.Dequeue();
            try { WreathsFor(ent); } catch (Exception ex) { Plugin.Quiet(ex, "Advent.Wreaths"); }
        }

        // Ein neues Gebaeude bekommt seinen Baum bald.
        public static void BuildingDone() { if (IsOpen(3) && wreathT > Time.time + 3f) wreathT = Time.time + 3f; }

        /// <summary>
        /// A dead or unloaded building returns without counting a try, so it comes back on a later
        /// scan. Other failures count up to six, and each retry waits for the next 20-second scan
        /// to queue it again.
        /// </summary>
        private static void WreathsFor(Ledger.Entry e)
        {
            if (e == null || !e.Alive) return;
            var root = e.Live;
            if (root == null) return; // nicht geladen: naechstes Gebaeude bitte
            int tries; wreathTries.TryGetValue(e.Uid, out tries); wreathTries[e.Uid] = ++tries;
            if (WreathsAt(e, root)) { wreathDone.Add(e.Uid); return; }
            if (tries >= 6) { wreathDone.Add(e.Uid); return; } // kein Platz gefunden: aufgeben
            WreathMiss++;
        }

        /// <summary>
        /// True means this building is finished: a tree was placed, one of its doors already has a
        /// tree, or more than 150 trees exist. Only one door per building gets a tree. False means
        /// try again later.
        /// </summary>
        private static bool WreathsAt(Ledger.Entry e, AnnoBuilding root)
        {
            if (blockMask == 0)
                blockMask = LayerMask.GetMask("piece", "piece_nonsolid", "static_solid", "Default_small", "vehicle", "Default");
            Vector3 center = root.transform.position;
            int n = Physics.OverlapSphereNonAlloc(center, 14f, bigBuf,
                LayerMask.GetMask("piece", "piece_nonsolid", "Default"), QueryTriggerInteraction.Collide);
            var doors = new HashSet<global::Door>();
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                var c = bigBuf[i];
                if (c == null) continue;
                var d = c.GetComponentInParent<global::Door>();
                if (d == null || !doors.Add(d)) continue;
                var nv = d.GetComponent<ZNetView>();
                // The door must belong to the building's own group; doors of neighbouring
                // buildings within 14 m are skipped.
                if (nv == null || !nv.IsValid() || nv.GetZDO().GetInt(GroupHash, 0) != e.Group) continue;
                any = true;
                if (wreaths.ContainsKey(d)) return true;
                var tree = WreathOn(d, center);
                if (tree != null) { wreaths[d] = tree; return true; }
                if (wreaths.Count > 150) return true;
            }
            // Ohne eigene Tuer sind nur Wohnhaeuser ein Fall fuer einen neuen Versuch.
            return !any && e.Def != null && e.Def.Type != BType.Wohnhaus && e.Def.Type != BType.KarlHaus;
        }

        /// <summary>
        /// Tries 12 candidates in a fixed order: 1.7, 2.5 and 3.3 m out, each at ±1.5 and ±2.3 m to
        /// the side. The first spot that passes is taken, without scoring, and gets a random
        /// rotation.
        /// </summary>
        private static GameObject WreathOn(global::Door door, Vector3 houseCenter)
        {
            Transform dt = door.transform;
            Vector3 outward = dt.forward; outward.y = 0f;
            if (outward.sqrMagnitude < 0.01f) return null;
            outward.Normalize();
            // The door's forward is flipped when it points into the house, using the house centre
            // as reference.
            if (Vector3.Dot(outward, dt.position - houseCenter) < 0f) outward = -outward;
            Vector3 side = Vector3.Cross(Vector3.up, outward);
            foreach (float outDist in new[] { SmallTreeOut, SmallTreeOut + 0.8f, SmallTreeOut + 1.6f })
                foreach (float sdist in new[] { SmallTreeSide, -SmallTreeSide, SmallTreeSide + 0.8f, -SmallTreeSide - 0.8f })
                {
                    Vector3 cand = dt.position + outward * outDist + side * sdist;
                    cand.y = Util.Ground(cand);
                    float dy = cand.y - dt.position.y;
                    // Rejects ground more than 1 m above the door or more than SmallTreeDrop below
                    // it. Ground below water plus 0.3 m, and any collider in a 0.45 m capsule up
                    // to SmallTreeH, are rejected next.
                    if (dy > 1.0f || dy < -SmallTreeDrop) continue;    // zu hoch oder zu tief
                    if (cand.y < AnnoWorld.Water + 0.3f) continue;     // nicht im Wasser
                    if (Blocked(cand, 0.45f, SmallTreeH)) continue;    // nicht in eine Wand
                    var go = Place("piece_xmastree", cand,
                        Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), SmallTreeScale);
                    if (go == null) return null;
                    // Place added the tree to decor. Removing it keeps RefreshDecor from
                    // destroying it on its next rebuild.
                    decor.Remove(go);
                    go.name = "advent_smalltree";
                    return go;
                }
            return null;
        }

        /// <summary>
        /// Removes all door trees and their bookkeeping. With wreathT at 0, the next frame rescans
        /// and queues again.
        /// </summary>
        public static void RedoWreaths()
        {
            foreach (var g in wreaths.Values) if (g != null) UnityEngine.Object.Destroy(g);
            wreaths.Clear();
            wreathQueue.Clear(); wreathDone.Clear(); wreathTries.Clear(); wreathT = 0f;
        }

        /// <summary>
        /// Forces a rebuild of the square's decor on the next Tick.
        /// </summary>
        public static void RedoDecor() { builtMask = -1; checkT = 0f; }

        // =====================================================================
        // Weihnachtsmuetzen: setzt den Helm ueber VisEquipment
        // =====================================================================
        private static readonly FieldInfo fHumHelmet = AccessTools.Field(typeof(Humanoid), "m_helmetItem");
        /// <summary>
        /// Hash of the hat's prefab name, in the same form as the helmet value in the ZDO.
        /// </summary>
        private static readonly int HatHash = "HelmetYule".GetStableHashCode();
        /// <summary>
        /// Only the owner of the character's network object changes the helmet. The value shown is
        /// the helmet hash currently shown. While hats are on the target is the hat. Otherwise only
        /// the code's own hat is taken off, by restoring the equipped helmet's prefab hash, or 0
        /// for none. Nothing is called when shown already equals the target.
        /// </summary>
        public static void Hat(Humanoid hum, ZNetView nv)
        {
            if (hum == null || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var ve = hum.GetComponent<VisEquipment>();
            if (ve == null) return;
            int shown = nv.GetZDO().GetInt(ZDOVars.s_helmetItem, 0);
            int target;
            if (HatsOn) target = HatHash;
            else
            {
                if (shown != HatHash) return; // nur unsere Muetze wieder abnehmen
                var helmet = fHumHelmet != null ? fHumHelmet.GetValue(hum) as ItemDrop.ItemData : null;
                target = helmet != null && helmet.m_dropPrefab != null ? helmet.m_dropPrefab.name.GetStableHashCode() : 0;
            }
            if (shown == target) return;
            try { ve.SetHelmetItem(target); } catch (Exception ex) { Plugin.Quiet(ex, "Advent.Hat"); }
        }

        // =====================================================================
        // Versammlung am Weihnachtsbaum
        // =====================================================================
        public static bool WalkToTree(Vector3 from, out Vector3 goal, out Vector3 look)
        {
            // Needs the player's own tree built (bit 1 of builtMask) and a start within 150 m of
            // it. Outside the finale only about 22% of calls send a settler; during the finale
            // every call does. The goal is a random point 3.2 to 5.5 m around the tree, facing it.
            goal = look = Vector3.zero;
            if ((builtMask & 1) == 0 || decor.Count == 0) return false;
            if (FlatDist(builtAt - from) > 150f) return false;
            if (!(finaleT > 0f) && !(UnityEngine.Random.value < 0.22f)) return false;
            look = builtAt;
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            goal = builtAt + dir * UnityEngine.Random.Range(3.2f, 5.5f);
            return true;
        }
        /// <summary>
        /// True while the finale's 240-second timer runs.
        /// </summary>
        public static bool Gathering { get { return finaleT > 0f; } }

        private static float finaleT;
        /// <summary>
        /// Sets the 240-second gathering and asks for 40 rockets.
        /// </summary>
        private static void StartFinale()
        {
            finaleT = 240f;
            Fireworks(40);
            AnnoMode.Toast(L.T("God Jul! Your people gather at the Yule tree"));
        }
        private static void TickFinale(float dt)
        {
            if (finaleT <= 0f) return;
            finaleT -= dt;
        }

        // =====================================================================
        // Feuerwerk
        // =====================================================================
        private static int rocketsLeft;
        /// <summary>
        /// Seconds until the next rocket; 0 fires on the next frame.
        /// </summary>
        private static float rocketT;
        /// <summary>
        /// An inactive holder kept across scene loads. Copies created under it stay inactive while
        /// they are adjusted.
        /// </summary>
        private static GameObject rocketHold;
        /// <summary>
        /// When set, rockets are dimmed to 20%. It applies to all remaining rockets, not only to
        /// those added by this call.
        /// </summary>
        private static bool rocketsSoft;
        private static readonly string[] Rockets = { "vfx_Firework_Rocket_Red", "vfx_Firework_Rocket_Blue", "vfx_Firework_Rocket_Green",
            "vfx_Firework_Rocket_Yellow", "vfx_Firework_Rocket_Purple", "vfx_Firework_Rocket_Cyan", "vfx_Firework_Rocket" };
        /// <summary>
        /// RocketSpread is the half-width of the square around the centre, RocketTown the chance to
        /// aim at a building within RocketTownR, and RocketLife the lifetime factor for particle
        /// systems that have sub-emitters.
        /// </summary>
        public static float RocketSpread = 26f;
        public static float RocketUp = 0f;
        public static float RocketLife = 0.7f;
        public static float RocketTown = 0.55f;
        public static float RocketTownR = 110f;

        public static void Fireworks(int n) { Fireworks(n, false); }
        public static void Fireworks(int n, bool soft)
        {
            // Takes the larger count instead of adding: asking for 14 while 30 remain keeps 30.
            // The first rocket fires on the next frame.
            rocketsLeft = Mathf.Max(rocketsLeft, n);
            rocketT = 0f;
            rocketsSoft = soft;
        }

        /// <summary>
        /// The copy is created under the inactive holder, so it is inactive while Dim changes its
        /// lights. Unparenting with the world position kept makes it active at the same spot.
        /// </summary>
        public static GameObject SpawnDim(GameObject pf, Vector3 p, float k)
        {
            if (rocketHold == null)
            {
                rocketHold = new GameObject("advent_rocket_hold");
                rocketHold.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(rocketHold);
            }
            var go = UnityEngine.Object.Instantiate(pf, p, Quaternion.identity, rocketHold.transform);
            Dim(go, k);
            go.transform.SetParent(null, true);
            return go;
        }
        /// <summary>
        /// Intensity is multiplied by k and range by the square root of k: k = 0.2 gives 20%
        /// intensity and about 45% range. Particle lights are changed only if that module is
        /// enabled.
        /// </summary>
        public static void Dim(GameObject g, float k)
        {
            if (g == null) return;
            foreach (var l in g.GetComponentsInChildren<Light>(true))
            {
                l.intensity *= k;
                l.range *= Mathf.Sqrt(k);
            }
            foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true))
            {
                var lights = ps.lights;
                if (lights.enabled)
                {
                    lights.intensityMultiplier *= k;
                    lights.rangeMultiplier *= Mathf.Sqrt(k);
                }
            }
        }

        /// <summary>
        /// Fires one rocket every 0.25 to 0.9 seconds. The centre is the built tree, or else the
        /// key position.
        /// </summary>
        private static void TickFireworks(float dt)
        {
            if (rocketsLeft <= 0) return;
            rocketT -= dt;
            if (rocketT > 0f) return;
            rocketT = UnityEngine.Random.Range(0.25f, 0.9f);
            rocketsLeft--;
            Vector3 center = (builtMask & 1) != 0 ? builtAt : KeyPos();
            // With a 55% chance a random building within 110 m of the centre is the target, offset
            // by up to ±6 m; otherwise a random point in the ±26 m square is used. The building
            // list is rebuilt for every rocket.
            List<Ledger.Entry> town = UnityEngine.Random.value < RocketTown
                ? Ledger.Buildings.Where(e => e != null && e.Z != null && FlatDist(e.Pos - center) < RocketTownR).ToList()
                : null;
            Vector3 at;
            if (town != null && town.Count > 0)
                at = town[UnityEngine.Random.Range(0, town.Count)].Pos
                    + new Vector3(UnityEngine.Random.Range(-6f, 6f), 0f, UnityEngine.Random.Range(-6f, 6f));
            else
                at = center + new Vector3(UnityEngine.Random.Range(-RocketSpread, RocketSpread), 0f,
                    UnityEngine.Random.Range(-RocketSpread, RocketSpread));
            at.y = Util.Ground(at) + RocketUp;
            var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Rockets[UnityEngine.Random.Range(0, Rockets.Length)]) : null;
            // A missing prefab still uses up one rocket from the count.
            if (pf == null) return;
            if (rocketHold == null)
            {
                rocketHold = new GameObject("advent_rocket_hold");
                rocketHold.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(rocketHold);
            }
            if (fForce != null) fForce.SetValue(null, true);
            GameObject go;
            try
            {
                go = UnityEngine.Object.Instantiate(pf, at,
                    Quaternion.Euler(UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-8f, 8f)),
                    rocketHold.transform);
                // Only systems with sub-emitters get a shorter start lifetime, 70% by default.
                if (RocketLife < 0.99f)
                    foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var se = ps.subEmitters;
                        if (se.enabled && se.subEmittersCount != 0)
                        {
                            var main = ps.main;
                            main.startLifetimeMultiplier *= RocketLife;
                        }
                    }
                if (rocketsSoft) Dim(go, 0.2f);
                go.transform.SetParent(null, true);
            }
            finally { if (fForce != null) fForce.SetValue(null, false); }
            // The rocket's own timed destruction is disabled; the Destroy call cleans it up after
            // 12 seconds instead.
            foreach (var td in go.GetComponentsInChildren<TimedDestruction>(true)) td.enabled = false;
            UnityEngine.Object.Destroy(go, 12f);
        }

        // =====================================================================
        // Schnee
        // =====================================================================
        private static GameObject snow;
        /// <summary>
        /// MakeSnow is attempted once. After a failure it is not tried again until the "redo" or
        /// "set" console commands clear this flag.
        /// </summary>
        private static bool snowTried;
        /// <summary>
        /// A separate particle box used in the city view, built from the world snow's material.
        /// </summary>
        private static GameObject citySnow;
        private static Texture2D flakeTex;
        /// <summary>
        /// Particle systems kept from the copied weather snow.
        /// </summary>
        private static readonly List<ParticleSystem> snowPs = new List<ParticleSystem>();
        /// <summary>
        /// SnowCityH is the city snow's height above the focus; the City* values are flake size,
        /// rate, fall speed and box width. SnowSource names the weather environment to copy.
        /// </summary>
        public static float SnowCityH = 24f;
        public static string SnowSource = "Snow";
        public static float CityFlake = 0.3f;
        public static float CityFlakeRate = 1500f;
        public static float CityFall = 2.4f;
        public static float CityArea = 150f;

        private static void TickSnow()
        {
            // Snow shows only while it is switched on and the view is near the town, and is hidden
            // otherwise.
            if (!SnowOn || !NearTown()) { SnowStop(); return; }
            if (snow == null && !snowTried)
            {
                snowTried = true;
                snow = MakeSnow();
            }
            if (snow == null) return;
            // In the city view only the box above the focus is shown; otherwise the world snow
            // follows the camera. Each object is toggled only when its state differs.
            bool city = AnnoMode.Active;
            if (snow.activeSelf == city) snow.SetActive(!city);
            if (citySnow != null && citySnow.activeSelf != city) citySnow.SetActive(city);
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (!city && cam != null) snow.transform.position = cam.position;
            if (city && citySnow != null) citySnow.transform.position = AnnoMode.Focus + Vector3.up * SnowCityH;
        }
        /// <summary>
        /// Only hides the snow; the objects are kept for reuse.
        /// </summary>
        private static void SnowStop()
        {
            if (snow != null && snow.activeSelf) snow.SetActive(false);
            if (citySnow != null && citySnow.activeSelf) citySnow.SetActive(false);
        }
        /// <summary>
        /// Builds a 32×32 white dot once. Alpha is (1 − r)², where r is the distance from the
        /// centre on a −1 to 1 scale. The middle pixel is near 0.94, halfway out gives 0.25, and
        /// the corners give 0.
        /// </summary>
        private static Texture2D FlakeTex()
        {
            if (flakeTex != null) return flakeTex;
            int size = 32;
            flakeTex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                    px[y * size + x] = new Color(1f, 1f, 1f, a * a);
                }
            flakeTex.SetPixels(px);
            flakeTex.Apply();
            return flakeTex;
        }
        // Schnee fuer die Stadtansicht: eine grosse Flaeche ueber dem Fokus.
        private static GameObject MakeCitySnow(Material mat)
        {
            // A world-space box of 150 × 150 m emitting 1500 flakes a second for 11 seconds each.
            // That would be 16500 flakes, so maxParticles caps it at 12000. The fall speed is 1.92
            // to 2.88 m/s, so flakes drop about 21 to 32 m, matching the 24 m height above the
            // focus.
            if (mat == null) return null;
            var go = new GameObject("advent_citysnow");
            UnityEngine.Object.DontDestroyOnLoad(go);
            // Kept inactive while it is set up. It is then briefly activated and played, and
            // deactivated again in a playing state, so it runs as soon as TickSnow shows it.
            go.SetActive(false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 5f;
            main.startLifetime = 11f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(CityFlake * 0.55f, CityFlake);
            main.startColor = new Color(1f, 1f, 1f, 0.8f);
            main.maxParticles = 12000;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0f;
            var emission = ps.emission;
            emission.rateOverTime = CityFlakeRate;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(CityArea, 1f, CityArea);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
            vel.y = new ParticleSystem.MinMaxCurve(-CityFall * 1.2f, -CityFall * 0.8f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.5f;
            noise.frequency = 0.25f;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.minParticleSize = 0f;
            // maxParticleSize is a fraction of the screen, so flakes stay small on screen however
            // close the camera is.
            rend.maxParticleSize = 0.02f;
            go.SetActive(true);
            ps.Play();
            go.SetActive(false);
            return go;
        }
        /// <summary>
        /// The range is the town radius plus 40 m, but at least 90 m. A radius of 30 gives 90 m,
        /// and 80 gives 120 m.
        /// </summary>
        private static bool NearTown()
        {
            Vector3 cam = GameCamera.instance != null ? GameCamera.instance.transform.position : Vector3.zero;
            Vector3 at = AnnoMode.Active ? AnnoMode.Focus
                : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : cam;
            Vector3 key = KeyPos();
            float range = Mathf.Max(90f, AnnoWorld.Data.TownRadius + 40f);
            return FlatDist(at - key) < range;
        }
        // Schnee aus der Wetterumgebung des Spiels, ohne Nebel und Rauch.
        private static GameObject MakeSnow()
        {
            var env = EnvMan.instance;
            if (env == null) return null;
            var setup = env.m_environments.FirstOrDefault(e => e != null && e.m_name == SnowSource);
            if (setup == null || setup.m_psystems == null || setup.m_psystems.Length == 0)
            {
                Plugin.Log("[Advent] kein Schnee in " + SnowSource);
                return null;
            }
            var root = new GameObject("advent_snow");
            UnityEngine.Object.DontDestroyOnLoad(root);
            snowPs.Clear();
            foreach (var src in setup.m_psystems)
            {
                if (src == null) continue;
                var copy = UnityEngine.Object.Instantiate(src, root.transform);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                copy.SetActive(true);
                foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    string nm = ps.name.ToLowerInvariant();
                    if (nm.Contains("fog") || nm.Contains("mist") || nm.Contains("smoke"))
                        ps.gameObject.SetActive(false);
                    else
                    {
                        ps.gameObject.SetActive(true);
                        snowPs.Add(ps);
                        ps.Play();
                    }
                }
            }
            var firstRend = snowPs.Count > 0 ? snowPs[0].GetComponent<ParticleSystemRenderer>() : null;
            Plugin.Log("[Advent] Schnee aus " + SnowSource + ": " + string.Join(", ", snowPs.Select(x => x.name).ToArray())
                + " shader " + (firstRend != null && firstRend.sharedMaterial != null ? firstRend.sharedMaterial.shader.name : "-"));
            // The city flakes reuse the material of the system named "snow", or else the first one
            // kept. The copy gets the round dot texture and a grey half-alpha tint when the shader
            // has a tint property.
            var flakes = snowPs.FirstOrDefault(x => x != null && x.name == "snow") ?? snowPs.FirstOrDefault();
            var rend = flakes != null ? flakes.GetComponent<ParticleSystemRenderer>() : null;
            try
            {
                Material mat = null;
                if (rend != null && rend.sharedMaterial != null)
                {
                    mat = new Material(rend.sharedMaterial);
                    mat.mainTexture = FlakeTex();
                    if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                }
                // A failure here only warns, and the world snow is still returned.
                citySnow = MakeCitySnow(mat);
            }
            catch (Exception ex) { Plugin.Warn("Advent Schnee: " + ex.Message); }
            root.SetActive(false);
            return root;
        }

        // =====================================================================
        // Hilfen fuer Platzsuche
        // =====================================================================
        private static readonly Collider[] buf = new Collider[64];
        /// <summary>
        /// Shared hit buffer for the door searches; hits beyond 2048 are not read. The 64-slot buf
        /// is used by Blocked.
        /// </summary>
        private static readonly Collider[] bigBuf = new Collider[2048];

        /// <summary>
        /// Placement tuning; the console "set" command can change these and triggers a rebuild.
        /// </summary>
        public static float TreeScale = 2.4f;
        public static float GiftScale = 1.6f;
        public static float GiftR = 2.2f;
        public static float LanternR = 6.5f;
        public static float LanternScale = 1.3f;
        public static float BonfireDist = 11f;
        public static float BonfireScale = 0.85f;
        public static float TreeDoorDist = 9f;
        /// <summary>
        /// Default height of the clearance capsule in Blocked.
        /// </summary>
        public static float BlockH = 6f;
        /// <summary>
        /// Layer mask built on first use, by Blocked or WreathsAt.
        /// </summary>
        private static int blockMask;

        private static bool Blocked(Vector3 p, float r) { return Blocked(p, r, BlockH); }
        /// <summary>
        /// Tests a capsule of radius r from 0.4 m above the ground up to max(0.5, h). Triggers,
        /// disabled colliders and anything under an "advent_" root are ignored. For example,
        /// Blocked(q, 2.2) checks a 2.2 m radius up to 6 m.
        /// </summary>
        private static bool Blocked(Vector3 p, float r, float h)
        {
            if (blockMask == 0)
                blockMask = LayerMask.GetMask("piece", "piece_nonsolid", "static_solid", "Default_small", "vehicle", "Default");
            p.y = Util.Ground(p);
            int n = Physics.OverlapCapsuleNonAlloc(p + Vector3.up * 0.4f,
                p + Vector3.up * Mathf.Max(0.5f, h), r, buf, blockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = buf[i];
                if (c == null || !c.enabled) continue;
                // Eigene Deko blockiert nie.
                if (c.transform.root.name.StartsWith("advent_")) continue;
                return true;
            }
            return false;
        }

        // Ebener Boden ueber dem Wasser?
        private static bool Flatish(Vector3 p, float r)
        {
            // Flat means the ground is at least 0.4 m above water, and the four points r metres
            // north, south, east and west differ from the centre height by no more than 0.9 m.
            float h = Util.Ground(p);
            if (h < AnnoWorld.Water + 0.4f) return false;
            foreach (var dir in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                if (Mathf.Abs(Util.Ground(p + dir * r) - h) > 0.9f) return false;
            return true;
        }

        /// <summary>
        /// The ZNetView field that Place and the rocket code set while instantiating.
        /// </summary>
        private static readonly System.Reflection.FieldInfo fForce = AccessTools.Field(typeof(ZNetView), "m_forceDisableInit");

        // =====================================================================
        // Konsole
        // =====================================================================
        public static string Debug(string[] a)
        {
            // Reads argument i as an invariant-culture float, or returns the default when it is
            // missing or not a number.
            float F(int i, float def)
            {
                float v;
                if (a.Length <= i || !float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return def;
                return v;
            }
            // a[1] selects the subcommand. Any subcommand that does not return on its own ends
            // with the Status line.
            string cmd = a.Length > 1 ? a[1] : "";
            switch (cmd)
            {
                case "day":
                    // Sets a fake December day, clamped to 1 to 31; 0 or no number returns to the
                    // real date.
                    int day = (int)F(2, 0f);
                    FakeDate = day > 0 ? new DateTime(2026, 12, Mathf.Clamp(day, 1, 31), 12, 0, 0) : (DateTime?)null;
                    break;
                case "jan":
                    // A day in January, 3 by default, which lies inside the season's January
                    // window.
                    FakeDate = new DateTime(2027, 1, (int)F(2, 3f), 12, 0, 0);
                    break;
                case "feb":
                    // A February date, which is out of season.
                    FakeDate = new DateTime(2027, 2, 1, 12, 0, 0);
                    break;
                case "real":
                    FakeDate = null;
                    break;
                case "open":
                    // A null result means the door was opened or was already open.
                    string res = Open((int)F(2, 1f));
                    if (res == null) res = "opened " + (int)F(2, 1f);
                    return res;
                case "openall":
                    for (int d = 1; d <= Today; d++)
                    {
                        // Skips the festival, merchant and treasure doors so that no events start.
                        if (d == 14 || d == 17 || d == 10 || d == 23) continue;
                        Open(d);
                    }
                    break;
                case "fw":
                    Fireworks((int)F(2, 12f));
                    break;
                case "redo":
                    RedoWreaths();
                    RedoDecor();
                    // The snow objects are destroyed and snowTried is cleared, so the next
                    // TickSnow builds them again.
                    if (snow != null) UnityEngine.Object.Destroy(snow);
                    if (citySnow != null) UnityEngine.Object.Destroy(citySnow);
                    citySnow = null; snow = null; snowTried = false;
                    break;
                case "snow":
                    // "off" switches snow off; any other argument, or none, switches it on.
                    if (AnnoWorld.Loaded) D.AdventNoSnow = a.Length > 2 && a[2] == "off";
                    break;
                case "blur":
                    Miniature.Enabled = a.Length > 2 && a[2] == "on";
                    break;
                case "reset":
                    // Clears every calendar value in the save, including the tree spot and the
                    // permanent tree, then removes all placed objects.
                    if (AnnoWorld.Loaded)
                    {
                        D.AdventDoors = 0;
                        D.AdventGot.Clear();
                        D.AdventQueue.Clear();
                        D.AdventTreeSet = false;
                        D.AdventTreeDoor = false;
                        D.AdventTreeForever = false;
                        D.AdventNoSnow = false;
                    }
                    ClearAll();
                    break;
                case "probe":
                    return Probe(a.Length > 2 ? a[2] : "");
                case "set":
                    string name = a.Length > 2 ? a[2] : "";
                    float val = F(3, 0f);
                    // Only public static fields of Advent can be set, and only float and string
                    // fields are changed. For example, "set GiftR 3" sets GiftR to 3 and rebuilds
                    // the decor.
                    var field = typeof(Advent).GetField(name, BindingFlags.Static | BindingFlags.Public);
                    if (field == null) return "no field " + name;
                    if (field.FieldType == typeof(float)) field.SetValue(null, val);
                    else if (field.FieldType == typeof(string)) field.SetValue(null, a[3]);
                    RedoWreaths();
                    RedoDecor();
                    // Changing City* fields or SnowSource also rebuilds the snow, since those
                    // values are only read when it is created.
                    if (name.StartsWith("City") || name == "SnowSource")
                    {
                        if (snow != null) UnityEngine.Object.Destroy(snow);
                        if (citySnow != null) UnityEngine.Object.Destroy(citySnow);
                        citySnow = null; snow = null; snowTried = false;
                    }
                    return name + " = " + field.GetValue(null);
            }
            return Status();
        }

        /// <summary>
        /// A one-line summary. The doors part is 24 characters: x is opened, o can be opened, and .
        /// is not yet due. It calls TreeSpot, which may choose and save a new spot.
        /// </summary>
        public static string Status()
        {
            if (!AnnoWorld.Loaded) return "advent: no world";
            Vector3 spot; bool has = TreeSpot(out spot);
            return "advent season=" + SeasonYear + " today=" + Today + " date=" + Now.ToString("yyyy-MM-dd")
                + " ready=" + Ready + " opened=" + OpenedCount
                + " doors=" + string.Join("", System.Linq.Enumerable.Range(1, Doors).Select(
                    d => IsOpen(d) ? "x" : CanOpen(d) ? "o" : ".").ToArray())
                + " tree=" + (has ? spot.ToString("F0") : "-") + " built=" + builtMask
                + " decor=" + decor.Count(g => g != null) + " peerDecor=" + PeerDecorCount
                + " wreaths=" + wreaths.Count + " queue=" + wreathQueue.Count+ " miss=" + WreathMiss
                + " snow=" + (snow != null && snow.activeSelf) + "/" + (citySnow != null && citySnow.activeSelf)
                + " hats=" + HatsOn + " (" + Settler.All.Count(x => x != null && x.GetComponent<ZNetView>() != null
                    && x.GetComponent<ZNetView>().IsValid()
                    && x.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_helmetItem, 0) == HatHash) + "/"
                + Settler.All.Count + ") wreath1=" + (wreaths.Values.FirstOrDefault(g => g != null)
                    is GameObject g0 && g0 != null ? g0.transform.position.ToString("F0") : "-")
                + " queue=" + string.Join(",", D.AdventQueue.Select(x => x.ToString()).ToArray())
                + " event=" + D.EventId + " rockets=" + rocketsLeft + " finale=" + finaleT.ToString("F0")
                + " atTree=" + Settler.All.Count(x => x != null && (builtMask & 1) != 0 && FlatDist(x.transform.position - builtAt) < 7f)
                + "/" + Settler.All.Count(x => x != null && x.Job == Job.Walker)
                + " forever=" + D.AdventTreeForever;
        }

        // Diagnose: env (Schnee-Umgebungen), door (Tueren in der Naehe), fx (Prefabs),
        // wreath (naechstes Gebaeude) und key (Burg).
        private static string Probe(string what)
        {
            // Collects text for the chosen diagnosis and returns the usage line for unknown input.
            var sb = new System.Text.StringBuilder();
            if (what == "env")
            {
                // Lists each environment whose name contains "snow", with its particle systems'
                // shapes, limits and simulation space.
                foreach (var e in EnvMan.instance.m_environments
                    .Where(en => en != null && en.m_name.ToLowerInvariant().Contains("snow")))
                    sb.Append(e.m_name + ": ps=" + string.Join("/", (e.m_psystems ?? new GameObject[0]).Where(
                            x => x != null).Select(x => x.name + "@" + (x.transform.parent != null ? x.transform.parent.name : "-")
                                + "[" + string.Join(",", x.GetComponentsInChildren<ParticleSystem>(true).Select(
                                    p => p.name + " sh=" + p.shape.shapeType + " sc=" + p.shape.scale.ToString("F0")
                                    + " r=" + p.shape.radius.ToString("F0")
                                    + " max=" + p.main.maxParticles
                                    + " sim="+ p.main.simulationSpace).ToArray()) + "]").ToArray())
                        + " freeze=" + e.m_isFreezing + " | ");
            }
            else if (what == "door")
            {
                var p = Player.m_localPlayer;
                // Lists all doors within 20 m of the focus or player, with their position, facing,
                // render bounds and group.
                int n = Physics.OverlapSphereNonAlloc(AnnoMode.Active ? AnnoMode.Focus
                    : p != null ? p.transform.position : Vector3.zero, 20f, bigBuf,
                    LayerMask.GetMask("piece", "piece_nonsolid", "Default"), QueryTriggerInteraction.Collide);
                var seen = new HashSet<global::Door>();
                for (int i = 0; i < n; i++)
                {
                    var d = bigBuf[i] != null ? bigBuf[i].GetComponentInParent<global::Door>() : null;
                    if (d == null || !seen.Add(d)) continue;
                    var nv = d.GetComponent<ZNetView>();
                    var rnd = d.GetComponentsInChildren<Renderer>();
                    Bounds b = rnd.Length > 0 ? rnd[0].bounds : new Bounds(d.transform.position, Vector3.zero);
                    foreach (var r in rnd) b.Encapsulate(r.bounds);
                    sb.Append(Util.PrefabName(d.gameObject) + " at " + d.transform.position.ToString("F1")
                        + " fwd " + d.transform.forward.ToString("F2") + " right " + d.transform.right.ToString("F2")
                        + " bounds " + b.center.ToString("F1") + " size " + b.size.ToString("F1")
                        + " grp " + (nv != null && nv.IsValid() ? nv.GetZDO().GetInt(GroupHash, 0) : -1) + " | ");
                }
            }
            else if (what == "fx")
            {
                // Lists components, particle counts and bounds of a few prefabs, with per-system
                // details for the rocket.
                foreach (var n in new[] { "vfx_Firework_Rocket_Red", "bonfire", "piece_xmascrown", "piece_xmastree", "piece_snowlantern" })
                {
                    var pf = ZNetScene.instance.GetPrefab(n);
                    if (pf == null) { sb.Append(n + ": none | "); continue; }
                    var rnd = pf.GetComponentsInChildren<Renderer>(true);
                    Bounds b = rnd.Length > 0 ? rnd[0].bounds : new Bounds();
                    foreach (var r in rnd) b.Encapsulate(r.bounds);
                    sb.Append(n + ": " + string.Join(",", pf.GetComponents<Component>().Select(c => c.GetType().Name).ToArray())
                        + " ps=" + pf.GetComponentsInChildren<ParticleSystem>(true).Length
                        + " bounds " + b.center.ToString("F2") + " size " + b.size.ToString("F2") + " | ");
                    if (n.StartsWith("vfx_Firework")) foreach (var ps in pf.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var m = ps.main; var se = ps.subEmitters;
                        sb.Append("  ps " + ps.name
                            + " speed " + m.startSpeedMultiplier.ToString("F1")
                            + " life " + m.startLifetimeMultiplier.ToString("F2")
                            + " grav " + m.gravityModifierMultiplier.ToString("F2")
                            + " sub " + (se.enabled ? se.subEmittersCount : 0)
                            + " scale " + m.scalingMode + " space " + m.simulationSpace
                            + " comps " + string.Join(",", ps.GetComponents<Component>().Select(c => c.GetType().Name).ToArray()) + " | ");
                    }
                }
            }
            else if (what == "wreath")
            {
                // For the nearest building, repeats WreathOn's first two side offsets at each
                // distance and reports why each spot fails: a height gap, water, or the root name
                // of the first blocker.
                var at = AnnoMode.Active ? AnnoMode.Focus
                    : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                var e = Ledger.Buildings.Where(x => x != null && x.Z != null)
                    .OrderBy(x => FlatDist(x.Pos - at)).FirstOrDefault();
                if (e == null) return "no building";
                int tr; wreathTries.TryGetValue(e.Uid, out tr);
                sb.Append(e.Def.Name + " at " + e.Pos.ToString("F0") + " live " + (e.Live != null)
                    + " done " + wreathDone.Contains(e.Uid) + " tries " + tr + " | ");
                if (e.Live == null) return sb.ToString();
                Vector3 c = e.Live.transform.position;
                int n = Physics.OverlapSphereNonAlloc(c, 14f, bigBuf,
                    LayerMask.GetMask("piece", "piece_nonsolid", "Default"), QueryTriggerInteraction.Collide);
                var seen = new HashSet<global::Door>();
                for (int i = 0; i < n; i++)
                {
                    var d = bigBuf[i] != null ? bigBuf[i].GetComponentInParent<global::Door>() : null;
                    if (d == null || !seen.Add(d)) continue;
                    var nv = d.GetComponent<ZNetView>();
                    int grp = nv != null && nv.IsValid() ? nv.GetZDO().GetInt(GroupHash, 0) : -1;
                    sb.Append("door " + d.name + " grp " + (grp == e.Group ? "ok" : grp.ToString())
                        + " has " + wreaths.ContainsKey(d) + ": ");
                    var dt = d.transform;
                    Vector3 outward = dt.forward; outward.y = 0f; outward.Normalize();
                    if (Vector3.Dot(outward, dt.position - c) < 0f) outward = -outward;
                    Vector3 side = Vector3.Cross(Vector3.up, outward);
                    foreach (float outDist in new[] { SmallTreeOut, SmallTreeOut + 0.8f, SmallTreeOut + 1.6f })
                        foreach (float sdist in new[] { SmallTreeSide, -SmallTreeSide })
                        {
                            Vector3 cand = dt.position + outward * outDist + side * sdist;
                            cand.y = Util.Ground(cand);
                            float dy = cand.y - dt.position.y;
                            string why = dy > 1f || dy < -SmallTreeDrop ? "dy" + dy.ToString("F1")
                                : cand.y < AnnoWorld.Water + 0.3f ? "water" : "";
                            if (why == "")
                            {
                                int bn = Physics.OverlapCapsuleNonAlloc(cand + Vector3.up * 0.4f,
                                    cand + Vector3.up * SmallTreeH, 0.45f, buf, blockMask, QueryTriggerInteraction.Ignore);
                                for (int j = 0; j < bn; j++)
                                    if (buf[j] != null && buf[j].enabled && !buf[j].transform.root.name.StartsWith("advent_")) { why = buf[j].transform.root.name; break; }
                                if (why == "") why = "free";
                            }
                            sb.Append(outDist.ToString("F1") + "/" + sdist.ToString("F1") + "=" + why + " ");
                        }
                    sb.Append("| ");
                }
            }
            else if (what == "key")
            {
                // Reports the key building and every door within 22 m of it with its group, as
                // FrontOfDoor sees them.
                var k = Conquest.OwnKey();
                if (k == null) return "no key";
                var r = k.Live;
                sb.Append("key " + k.Type + " at " + k.Pos.ToString("F0") + " grp " + k.Group
                    + " live " + (r != null) + " rot " + k.Z.GetRotation().eulerAngles.ToString("F0") + " | ");
                if (r != null)
                {
                    int n = Physics.OverlapSphereNonAlloc(r.transform.position, 22f, bigBuf,
                        LayerMask.GetMask("piece", "piece_nonsolid", "Default"), QueryTriggerInteraction.Collide);
                    var doors = new HashSet<global::Door>();
                    for (int i = 0; i < n; i++)
                    {
                        var d = bigBuf[i] != null ? bigBuf[i].GetComponentInParent<global::Door>() : null;
                        if (d == null || !doors.Add(d)) continue;
                        var nv = d.GetComponent<ZNetView>();
                        sb.Append("door " + d.transform.position.ToString("F0") + " grp "
                            + (nv != null && nv.IsValid() ? nv.GetZDO().GetInt(GroupHash, 0) : -1) + " | ");
                    }
                    sb.Append("hits " + n);
                }
            }
            else return "probe env|door|fx|key";
            return sb.ToString();
        }
    }
}
