using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValheimAnno
{
    /// <summary>
    /// Tally of which features are used in a play session: every Use counts one for its id
    /// ("build.force", "prod.muehle", ...). A new session (a world loaded) logs the last
    /// session's tally and starts counting from zero.
    /// </summary>
    public static class Features
    {
        static readonly Dictionary<string, int> uses = new Dictionary<string, int>();

        /// <summary>Counts one use of the feature id; null (no feature) is ignored.</summary>
        public static void Use(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            uses.TryGetValue(id, out int n);
            uses[id] = n + 1;
        }

        public static void NewSession()
        {
            if (uses.Count > 0)
                Plugin.Log("[Features] last session: " + string.Join(", ",
                    uses.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Select(kv => kv.Key + " x" + kv.Value).ToArray()));
            uses.Clear();
        }

        /// <summary>
        /// The id of one production cycle: "prod." and the building type, plus the recipe's name
        /// when a recipe was chosen, all lower case ("prod.raeucherei.cooked_meat").
        /// </summary>
        public static string ProductionId(BType type, Recipe r)
        {
            string id = "prod." + type.ToString().ToLowerInvariant();
            return r == null || string.IsNullOrEmpty(r.Name) ? id : id + "." + Slug(r.Name);
        }

        static string Slug(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s.Trim().ToLowerInvariant())
                sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            return sb.ToString();
        }
    }
}
