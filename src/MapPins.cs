/*
 * Mirrors discovered sites, other players' settlements that have buildings, and open expeditions
 * as icon pins on the vanilla minimap, each keyed by a prefixed id so the sources never collide.
 * Tick rebuilds on a throttle: Upsert adds or moves a pin and marks its key seen, and keys not
 * seen in a pass are removed. Clicks go through ClickAt, which tries the scout hook first, then
 * the nearest settlement pin within the vanilla pin radius, which opens the menu via Open.
 * Otherwise it triggers the empty-map action unless a vanilla pin is near. Private minimap members
 * are reached by reflection, and each is checked for null before use.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Pins for the sites on the map - discovered only. A site is THE way to find
    // a settlement, and the pin turns the vanilla minimap into one: bearing
    // "319.2 m" by a site is a meaningless number ON the map, a pin with its
    // name and its standing a landmark. Rebuilt while the map exists, because a
    // new site is discovered in the middle of a walk too.
    public static class MapPins
    {
        /// <summary>
        /// Site stays -1 for anything that is not a site and Peer marks another player's
        /// settlement. Expedition entries have neither, so ClickAt never picks them.
        /// </summary>
        private class Entry
        {
            public Minimap.PinData Pin;
            public string Name;
            public int Site = -1;
            public long Colony;
            public bool Peer;
        }

        /// <summary>
        /// The keys are "s" plus the site id, "p" plus the colony and "e" plus the expedition id.
        /// </summary>
        private static readonly Dictionary<string, Entry> pins = new Dictionary<string, Entry>();
        /// <summary>
        /// Keys touched in the current pass; anything in pins that is missing here gets removed at
        /// the end of Tick.
        /// </summary>
        private static readonly HashSet<string> seen = new HashSet<string>();
        private static readonly FieldInfo fPins = AccessTools.Field(typeof(Minimap), "m_pins");
        private static readonly MethodInfo miScreenToWorld =
            AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
        // The vanilla hit radius of a click on a pin. Read once: it changes with
        // the resolution and is not something to chase every frame.
        private static readonly PropertyInfo piRadius =
            AccessTools.Property(typeof(Minimap), "PinInteractRadius");
        private static readonly PropertyInfo piPointer =
            AccessTools.Property(typeof(ZInput), "pointerPosition");
        private static float next;
        /// <summary>
        /// The minimap instance the stored pins belong to. When it changes, the entries are dropped
        /// without calling RemovePin on the new map.
        /// </summary>
        private static Minimap owner;

        public static int Count { get { return pins.Count; } }
        public static string Debug()
        {
            return "map pins " + pins.Count + ": "
                + string.Join(", ", System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Take(System.Linq.Enumerable.Select(
                    pins.Values, e => e.Name), 12)));
        }

        public static void Tick(bool on)
        {
            var mm = Minimap.instance;
            if (mm != owner) { pins.Clear(); owner = mm; }    // a fresh map
            if (mm == null) return;
            // When switched off, the pins are removed once and later calls do nothing further.
            if (!on) { if (pins.Count > 0) Clear(); return; }
            if (Time.unscaledTime < next) return;
            // The rebuild runs every 0.25 s on the large map and once a second otherwise.
            next = Time.unscaledTime + (mm.m_mode == Minimap.MapMode.Large ? 0.25f : 1f);
            seen.Clear();
            foreach (var s in Sites.All)
                if (s != null && s.Discovered)
                    Upsert(mm, "s" + s.Id, Sites.Pos(s), PinName(s), AnnoMode.SiteIcon(s),
                        new Entry { Site = s.Id });
            // The settlements of OTHER players as well: that is what the map is
            // for when one is passed (Peers.Refresh collects them from the
            // online peers). Only those with buildings - a foundation with
            // nothing on it is no place.
            foreach (var p in Peers.All.Values)
                if (p != null && p.Buildings > 0)
                    // "Northfall  (ally)" - the pin is then a place and a
                    // standing, the same code as the city banner, so a
                    // friend's names never look like an error.
                    Upsert(mm, "p" + p.Colony, p.Home,
                        L.T("{0}  ({1})", p.Name, Strip(Diplo.RelText(p.Colony))),
                        Icons.Piece("piece_banner05") ?? Icons.Item("ShieldWood"),
                        new Entry { Peer = true, Colony = p.Colony });
            // Open expeditions: the ARMY that is out (the home marches), and a
            // campaign's RAID. Placeless ones have nothing to mark.
            foreach (var e in Expeditions.All)
                if (e != null)
                {
                    // Kind 1 is treated as a raid, whose site (if found) supplies the icon, with a
                    // trophy icon as fallback. Every other kind gets the spear icon and the army
                    // label. Expedition positions have y = 0.
                    bool raid = e.Kind == Expeditions.Raid;
                    var s = raid ? Sites.Get(e.Site) : null;
                    Upsert(mm, "e" + e.Id, new Vector3(e.X, 0f, e.Z),
                        string.IsNullOrEmpty(e.Label)
                            ? (raid ? L.T("Raid", new object[] { }) : L.T("Your army", new object[] { })) : e.Label,
                        raid ? (s != null ? AnnoMode.SiteIcon(s) : Icons.Item("TrophyGreydwarf"))
                            : Icons.Item("SpearFlint"), new Entry());
                }
            // The keys are copied to a list first because entries are removed from pins inside the
            // loop.
            foreach (var k in System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(pins.Keys, k => !seen.Contains(k))))
            {
                Remove(mm, pins[k]);
                pins.Remove(k);
            }
        }

        private static void Upsert(Minimap mm, string key, Vector3 pos, string name, Sprite icon,
            Entry proto)
        {
            seen.Add(key);
            Entry ex;
            // Reading m_pins is what allows the pin to be checked for still being on the map,
            // below.
            var list = fPins != null ? fPins.GetValue(mm) as List<Minimap.PinData> : null;
            // Still in the map while the list is open, but no longer in the list:
            // another feature cleared it (Fog unhides every pin while the map is
            // open). Rebuild, or it never comes back.
            if (pins.TryGetValue(key, out ex) && ex.Pin != null && ex.Name == name
                && (list == null || list.Contains(ex.Pin)))
            {
                // Only the position moves here. A changed name fails the test above and gets a
                // fresh pin, because the label is given to AddPin.
                ex.Pin.m_pos = pos;
                return;
            }
            if (ex != null) Remove(mm, ex);
            var p = mm.AddPin(pos, Minimap.PinType.Icon3, name, false, false, 0L,
                default(Splatform.PlatformUserID));
            // A failed AddPin stores nothing, so the next pass finds no entry and tries again.
            if (p == null) return;
            if (icon != null)
            {
                p.m_icon = icon;
                if (p.m_iconElement != null) p.m_iconElement.sprite = icon;
            }
            // proto arrives from the caller carrying Site, Colony and Peer; only the pin and name
            // are filled in here.
            proto.Pin = p;
            proto.Name = name;
            pins[key] = proto;
        }

        private static void Remove(Minimap mm, Entry e)
        {
            // Failures are reported through Plugin.Quiet and swallowed, so one broken pin does not
            // stop Clear or the removal loop in Tick.
            try { if (e.Pin != null) mm.RemovePin(e.Pin); }
            catch (Exception ex) { Plugin.Quiet(ex, "MapPins.Remove"); }
        }

        public static void Clear()
        {
            var mm = Minimap.instance;
            if (mm != null) foreach (var e in pins.Values) Remove(mm, e);
            pins.Clear();
        }

        /// <summary>
        /// Sites of kind 1 or 4, and razed or defeated sites, get a status suffix such as "Name
        /// (status)". All others show the bare name.
        /// </summary>
        private static string PinName(SiteData s)
        {
            if (s.Kind != Sites.Clan && s.Kind != Sites.Dvergr
                && !s.Razed && !s.Defeated) return s.Name;
            return L.T("{0}  ({1})", s.Name, Sites.StatusName(s));
        }

        // The <color> of a term like "Met" / "Ally" is for like /diplo in chat -
        // it has no sense on a map pin.
        private static string Strip(string s)
        {
            // The non-greedy pattern removes each tag separately, keeping the text between tags;
            // null becomes an empty string.
            return Regex.Replace(s ?? "", "<.*?>", "");
        }

        // Where is the map pointer right now. False while the map is closed or
        // the underlying call is no longer reachable - the quiet path then keeps
        // working and nothing is broken.
        public static bool PointerWorld(Minimap mm, out Vector3 at)
        {
            // at is set first, so it holds Vector3.zero on every false return.
            at = Vector3.zero;
            if (mm == null || miScreenToWorld == null || piPointer == null) return false;
            try
            {
                at = (Vector3)miScreenToWorld.Invoke(
                    mm, new object[] { piPointer.GetValue(null, null) });
                return true;
            }
            catch (Exception ex) { Plugin.Quiet(ex, "MapPins.PointerWorld"); return false; }
        }

        // The map as a way of setting a waypoint: vanilla only knows its own pin
        // (shared between peers) and the fooder chests, and in Anno the place you
        // are told about is not a place to ASK about. The point ON a settlement
        // pin wins, with the same reach as a vanilla click - clicked twice in the
        // middle of two huge colonies it is always the nearer one.
        public static bool Click(Minimap mm)
        {
            // Converts the current pointer position through the reflected ScreenToWorldPoint; a
            // failing conversion logs and reports no click.
            if (miScreenToWorld == null || piPointer == null) return false;
            Vector3 at;
            try
            {
                at = (Vector3)miScreenToWorld.Invoke(
                    mm, new object[] { piPointer.GetValue(null, null) });
            }
            catch (Exception ex) { Plugin.Quiet(ex, "MapPins.Click"); return false; }
            return ClickAt(mm, at);
        }

        // Everything behind Click, without the map pointer: MapGo walks the same
        // two questions (what is here, what may be set here) towards a shore at
        // a remembered point. The closest hit among settlement pins,
        // then among the vanilla fooder pins; with no pin at all the point itself
        // asks - on sea or land. A vanilla pin at the same point has no reading
        // (it is no pin of ours), so it must never veto the settlement's menu:
        // the clash of two markers would leave nothing to do.
        public static bool ClickAt(Minimap mm, Vector3 at)
        {
            var app = AnnoMode.Instance;
            // The ANCIENT above one's WORK breaks a tie: at the spot of a dig the
            // two marks sit unsorted over one another, and the vanilla fooder
            // pins would otherwise win below every case.
            if (app != null && app.VMapScoutClick(at)) return true;
            // The same reach as a click on a vanilla pin, whatever the map is
            // zoomed to - a read pin is hit a lot better than the small trader.
            float radius = piRadius != null ? (float)piRadius.GetValue(mm, null) : 64f;
            // bd starts at the radius, so only pins strictly inside it count, and a strictly
            // closer pin replaces the best. With a radius of 64 and pins at 30 and 50, the one at
            // 30 wins.
            Entry best = null;
            float bd = radius;
            foreach (var e in pins.Values)
            {
                if (e.Pin == null) continue;
                // Expedition pins are shown but never open a menu.
                if (e.Site < 0 && !e.Peer) continue;
                float d = Utils.DistanceXZ(at, e.Pin.m_pos);
                if (d < bd) { bd = d; best = e; }
            }
            if (best != null) return Open(best.Site, best.Colony, best.Peer);
            // The empty-map action fires only when no vanilla pin lies within the radius. Either
            // way the method returns false.
            if (app != null && !PinNear(mm, at, radius))
                app.VMapClickEmpty(at);
            return false;
        }

        // A vanilla pin within reach: what a plain click then means is then to
        // vanilla, not to the menu.
        private static bool PinNear(Minimap mm, Vector3 at, float r)
        {
            // Every pin in the map's list is tested, ours included. This runs only after none of
            // our settlement pins matched.
            var list = fPins != null ? fPins.GetValue(mm) as List<Minimap.PinData> : null;
            if (list == null) return false;
            foreach (var p in list)
                if (p != null && Utils.DistanceXZ(at, p.m_pos) < r) return true;
            return false;
        }

        // The settlement menu over the map: what is within reach of an arrow
        // point (MapGo), and a click at the exact pin position (ClickAt).
        public static bool Open(int site, long colony, bool peer)
        {
            // Returns false only when there is no AnnoMode instance; otherwise it opens the menu
            // and records feature use.
            var app = AnnoMode.Instance;
            if (app == null) return false;
            app.OpenOnMap(site, colony, peer);
            Features.Use("viking.mappins");
            return true;
        }

        // For the support report: do the pointer and the map call line up.
        public static string Probe()
        {
            var mm = Minimap.instance;
            if (mm == null || miScreenToWorld == null) return "no map";
            // Maps the screen center through the same reflected call so the result can be compared
            // with the player position on the map.
            var center = (Vector3)miScreenToWorld.Invoke(
                mm, new object[] { new Vector3(Screen.width / 2f, Screen.height / 2f, 0f) });
            var p = Player.m_localPlayer != null
                ? Player.m_localPlayer.transform.position : Vector3.zero;
            return "screen center -> " + center.ToString("F0") + "  player "
                + p.ToString("F0") + "  radius " + (piRadius != null ? piRadius.GetValue(mm, null) : "?")
                + "  pointer type " + (piPointer != null ? piPointer.PropertyType.Name : "?");
        }

        public static string TestOpen()
        {
            // Takes the first settlement pin in dictionary enumeration order and opens its menu.
            var e = System.Linq.Enumerable.FirstOrDefault(pins.Values,
                x => x.Site >= 0 || x.Peer);
            if (e == null) return "no settlement pin";
            Open(e.Site, e.Colony, e.Peer);
            return "opened " + e.Name;
        }
    }
}
