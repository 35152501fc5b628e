using System.Collections.Generic;
using System.Linq;

namespace ValheimAnno
{
    // How long it takes raiders to arrive, and who joins them as the ages go on.
    public static class Raids
    {
        static readonly string[][] AgeExtra = new string[][]
        {
            new string[0],
            new string[] { "Greydwarf_Elite:1" },
            new string[] { "Draugr:2" },
            new string[] { "Wolf:2" },
            new string[] { "Goblin:2", "GoblinBrute:1" },
            new string[] { "Seeker:2" },
            new string[] { "Charred_Melee:2", "Charred_Archer:1" },
        };

        // The age raises who comes, not how hard they are each to kill.
        public static void AddAgeExtras(List<KV> enemies, bool clan)
        {
            if (clan) return;
            // Ages past the table use its last row, and clan raids get no extras.
            int a = UnityEngine.Mathf.Clamp(Ages.Current, 0, AgeExtra.Length - 1);
            foreach (var s in AgeExtra[a]) { var x = s.Split(':'); enemies.Add(new KV(x[0], int.Parse(x[1]))); }
        }
        public static int Count(ExpeditionData e) { return e.Enemies.Sum(kv => kv.V); }

        /// <summary>
        /// Age 3 gives a factor of 1.6.
        /// </summary>
        public static float AgeMult { get { return 1f + 0.2f * Ages.Current; } }

        public static string Compass(UnityEngine.Vector3 from, UnityEngine.Vector3 home)
        {
            var v = from - home;
            float a = UnityEngine.Mathf.Atan2(v.x, v.z) * UnityEngine.Mathf.Rad2Deg; if (a < 0) a += 360;
            string[] names = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            // Round to the nearest 45° sector; 350° rounds to 8 and the modulo wraps it back to
            // north.
            return names[UnityEngine.Mathf.RoundToInt(a / 45f) % 8];
        }

        // Seconds until they reach the settlement: the wait, the rest of the sea path at boat
        // speed, then the walk in from where they land.
        public static float SecondsLeft(ExpeditionData e)
        {
            var home = AnnoWorld.Home;
            var dock = new UnityEngine.Vector3(e.X, 0, e.Z) - home; dock.y = 0;
            // A path of four points or more is needed for the sea route; otherwise the straight
            // line from the dock is used.
            if (e.Sea == 2 && e.Path.Count >= 4)
            {
                var worlds = Ships.PathOf(e.Path);
                float total = Coast.Length(worlds);
                var last = worlds[worlds.Count - 1];
                var land = new UnityEngine.Vector3(last.x, 0, last.y) - home; land.y = 0;
                // Boats are taken to cover 9 units a second, so e.T is the sea time already spent;
                // the walk counts from 25 m out, at 2.8 per second.
                return UnityEngine.Mathf.Max(0, e.Wait) + UnityEngine.Mathf.Max(0, total - e.T * Expeditions.RaidShipSpeed) / Expeditions.RaidShipSpeed + UnityEngine.Mathf.Max(0, land.magnitude - 25f) / 2.8f;
            }
            return UnityEngine.Mathf.Max(0, e.Wait) + UnityEngine.Mathf.Max(0, dock.magnitude - 25f) / 2.8f;
        }
    }
}
