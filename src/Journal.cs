/*
 * Keeps an in-memory event journal that mirrors the loaded world's Log. Whenever a different world
 * object is loaded, the list is rebuilt from that world's text lines, and new entries are appended
 * with an optional map position and trimmed to the newest Keep.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAnno
{
    public static class Journal
    {
        public class Line
        {
            public string Text;
            public Vector3 Pos;
            public bool HasPos;
        }

        private static readonly List<Line> lines = new List<Line>();
        private static object seeded;

        public static List<Line> Lines { get { Ensure(); return lines; } }
        public const int Keep = 200;

        public static void Ensure()
        {
            var w = AnnoWorld.Loaded ? AnnoWorld.Data : null;
            // This compares references, so the lines are rebuilt only when another world object
            // (or none) is loaded, and appended entries survive between calls.
            if (w == seeded) return;
            seeded = w;
            lines.Clear();
            if (w == null) return;
            foreach (var t in AnnoWorld.Data.Log)
                lines.Add(new Journal.Line { Text = t });
        }

        public static void Add(string line, Vector3 pos, bool hasPos)
        {
            Ensure();
            if (seeded == null) return;
            lines.Add(new Journal.Line { Text = line, Pos = pos, HasPos = hasPos });
            while (lines.Count > Keep) lines.RemoveAt(0);
        }
    }
}
