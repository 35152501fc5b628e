/*
 * Holds fixed plot sizes per building type and collects answers to location requests.
 * LocQuery.Start sends one tagged DiscoverClosestLocation request per wanted location name.
 * OnResponse catches the replies carrying that tag and stores them in Found, and Settled tells the
 * caller when to stop waiting.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimAnno
{
    // Grundstücksgrößen je Gebäudetyp (Breite, Tiefe)
    public static class Plots
    {
        /// <summary>
        /// Width and depth per type. Types not listed have no plot size.
        /// </summary>
        static readonly Dictionary<BType, Vector2> size = new Dictionary<BType, Vector2>
        {
            { BType.Wohnhaus, new Vector2(10f, 10f) }, { BType.KarlHaus, new Vector2(12f, 14f) }, { BType.JarlHalle, new Vector2(16f, 20f) },
            { BType.Lager, new Vector2(12f, 12f) }, { BType.Holzfaeller, new Vector2(10f, 8f) }, { BType.Sammler, new Vector2(10f, 8f) },
            { BType.Jaeger, new Vector2(10f, 10f) }, { BType.Imkerei, new Vector2(10f, 8f) }, { BType.Raeucherei, new Vector2(10f, 8f) },
            { BType.Karottenhof, new Vector2(10f, 8f) }, { BType.Gerstenhof, new Vector2(10f, 8f) }, { BType.Waffenschmied, new Vector2(10f, 10f) },
            { BType.Kaserne, new Vector2(12f, 18f) }, { BType.Spaeherhuette, new Vector2(14f, 12f) }, { BType.Skaldenfeuer, new Vector2(12f, 14f) },
            { BType.Steinbruch, new Vector2(12f, 10f) }, { BType.Koehlerei, new Vector2(12f, 12f) }, { BType.Brauerei, new Vector2(12f, 12f) },
            { BType.Muehle, new Vector2(14f, 12f) }, { BType.Baeckerei, new Vector2(14f, 10f) }, { BType.Hafen, new Vector2(14f, 12f) },
            { BType.Wachturm, new Vector2(10f, 12f) }, { BType.Werft, new Vector2(16f, 14f) }, { BType.Fischer, new Vector2(12f, 10f) }
        };
        /// <summary>
        /// Returns false and a zero vector for types not in the table.
        /// </summary>
        public static bool Get(BType t, out Vector2 v) => size.TryGetValue(t, out v);
    }

    // Valheim-Orte beim Server erfragen: im MP liefert DiscoverClosestLocation
    // die Antwort über den Server; getaggte Antworten werden hier gesammelt.
    public static class LocQuery
    {
        /// <summary>
        /// Prefix put on every request tag. Replies whose tag starts with it are handled here, and
        /// the prefix is stripped off to get the location name.
        /// </summary>
        const string Tag = "annoq:";
        public static readonly List<KeyValuePair<string, Vector3>> Found = new List<KeyValuePair<string, Vector3>>();
        static float lastT = -1f;
        public static bool Started => startT >= 0f;
        static float startT = -1f;
        /// <summary>
        /// Requires more than 8 seconds since Start and more than 4 seconds without a new reply.
        /// For example, a last reply at 7 s means waiting until 11 s.
        /// </summary>
        public static bool Settled => Started && Time.time - startT > 8f && Time.time - lastT > 4f;
        /// <summary>
        /// Reset leaves lastT alone, since Start overwrites it.
        /// </summary>
        public static void Reset() { Found.Clear(); startT = -1f; }

        public static void Start(Vector3 near, System.Func<string, bool> wanted)
        {
            // The timestamps are set before the early return, so Started turns true even when no
            // request goes out, and Settled follows after 8 seconds.
            startT = lastT = Time.time;
            Found.Clear();
            var z = ZoneSystem.instance;
            if (z == null || Game.instance == null) return;
            var names = new List<string>();
            foreach (var l in z.m_locations)
            {
                if (l == null || !l.m_enable) continue;
                var nm = l.m_prefabName;
                // Each prefab name is requested once, even when several location entries share it.
                if (string.IsNullOrEmpty(nm) || !wanted(nm) || names.Contains(nm)) continue;
                names.Add(nm);
            }
            foreach (var nm in names)
                try { Game.instance.DiscoverClosestLocation(nm, near, Tag + nm, 0, false, true); }
                catch (System.Exception e) { Plugin.Warn("[MP] Ortsanfrage " + nm + ": " + e.Message); }
            Plugin.Log("[MP] Orte beim Server angefragt: " + names.Count + " Typen");
        }
        /// <summary>
        /// Shaped as a Harmony prefix: __args[1] is read as the tag and __args[3] as the position.
        /// Returning false skips the patched method for this class's own replies.
        /// </summary>
        public static bool OnResponse(object[] __args)
        {
            // Any exception, such as an argument of an unexpected type, lets the patched method
            // run normally.
            try
            {
                var t = __args[1] as string;
                if (t == null || !t.StartsWith(Tag)) return true;   // fremde Anfrage: Original weiterlaufen lassen
                // Each reply is appended, so repeated replies for one name give several entries.
                Found.Add(new KeyValuePair<string, Vector3>(t.Substring(Tag.Length), (Vector3)__args[3]));
                lastT = Time.time;
                return false;   // eigene Anfrage: Original überspringen
            }
            catch (System.Exception e) { Plugin.Quiet(e, "LocQuery.cs:46"); return true; }
        }
    }
}
