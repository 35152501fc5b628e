using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    /// <summary>
    /// Goods in and out of the shared storage over the last five minutes of city time
    /// (AnnoWorld.Data.Clock), per good, in ten 30 s buckets. Economy reports every addition (In)
    /// and every spending (Out); moves that are not production or use set Ignore around their
    /// calls. MinutesLeft and Tip turn the window into a per-minute rate for the storage window.
    /// </summary>
    public static class Flows
    {
        /// <summary>While set, In and Out record nothing (stock moved, taken by the player, ...).</summary>
        public static bool Ignore;

        const float Bucket = 30f;
        const int Buckets = 10;

        class Rec
        {
            public readonly int[] In = new int[Buckets], Out = new int[Buckets];
            public readonly long[] Slot = new long[Buckets];
        }

        static readonly Dictionary<string, Rec> recs = new Dictionary<string, Rec>();
        static float since = float.NaN;

        static float Now => AnnoWorld.Data != null ? AnnoWorld.Data.Clock : 0f;

        public static void In(string item, int n) => Note(item, n, true);
        public static void Out(string item, int n) => Note(item, n, false);

        /// <summary>Forgets every record (a new world).</summary>
        public static void Reset() { recs.Clear(); since = float.NaN; }

        static void Note(string item, int n, bool into)
        {
            if (Ignore || n <= 0 || string.IsNullOrEmpty(item)) return;
            float now = Now;
            if (float.IsNaN(since)) since = now;
            if (!recs.TryGetValue(item, out Rec r)) recs[item] = r = new Rec();
            long s = (long)Mathf.Floor(now / Bucket);
            int i = (int)(((s % Buckets) + Buckets) % Buckets);
            if (r.Slot[i] != s) { r.Slot[i] = s; r.In[i] = 0; r.Out[i] = 0; }
            if (into) r.In[i] += n; else r.Out[i] += n;
        }

        /// <summary>Per-minute rates over the window; false when nothing moved in it.</summary>
        static bool Rates(string item, out float inPerMin, out float outPerMin)
        {
            inPerMin = outPerMin = 0f;
            if (item == null || !recs.TryGetValue(item, out Rec r)) return false;
            float now = Now;
            long s = (long)Mathf.Floor(now / Bucket);
            int sumIn = 0, sumOut = 0;
            for (int i = 0; i < Buckets; i++)
                if (r.Slot[i] <= s && r.Slot[i] > s - Buckets) { sumIn += r.In[i]; sumOut += r.Out[i]; }
            if (sumIn == 0 && sumOut == 0) return false;
            // The window is the nine full buckets before this one plus the part of this one gone
            // by, no longer than the time since the first record, and at least a minute.
            float span = (Buckets - 1) * Bucket + (now - s * Bucket);
            if (!float.IsNaN(since)) span = Mathf.Min(span, now - since);
            float minutes = Mathf.Max(60f, span) / 60f;
            inPerMin = sumIn / minutes;
            outPerMin = sumOut / minutes;
            return true;
        }

        /// <summary>
        /// Minutes until the stock of item is used up at the current net drain (out minus in per
        /// minute); below 0 when nothing drains it.
        /// </summary>
        public static float MinutesLeft(string item)
        {
            if (!Rates(item, out float i, out float o)) return -1f;
            float net = o - i;
            if (net <= 0.01f) return -1f;
            return Economy.Count(item) / net;
        }

        /// <summary>
        /// Tooltip lines for item (each starting with a new line): the rates in and out per minute
        /// and, when it drains, when it runs out. Empty when nothing moved in the window.
        /// </summary>
        public static string Tip(string item)
        {
            if (!Rates(item, out float i, out float o)) return "";
            string s = "\n<color=#b3b0a3>" + L.T("Last 5 min: +{0:0.#} in, -{1:0.#} out per minute", i, o) + "</color>";
            float m = MinutesLeft(item);
            if (m >= 0f)
                s += "\n" + (m < 10f ? "<color=#ff7a62>" : "<color=#b3b0a3>") + L.T("Runs out in about {0} min", Mathf.CeilToInt(m)) + "</color>";
            return s;
        }
    }
}
