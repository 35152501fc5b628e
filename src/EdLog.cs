/*
 * Writes an optional JSON-lines log of editor sessions into the BepInEx config folder. Every event
 * goes through Write, which opens a new timestamped file with a session header on first use and
 * closes it whenever the config switch is off, so the next event after re-enabling starts a fresh
 * file. Ev records plain events and Step records one edit with a weighted size. Tick is called
 * repeatedly and turns open/close flags, tool names and camera moves into events only when they
 * change. All state is static and shared by these calls.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace ValheimAnno
{
    // Editor replay log  -  one JSONL per session: mode changes, edit results with
    // their size, the camera and tool changes. Line-based and flushed every write.
    //
    // Format: {"t":"HH:mm:ss.fff","s":12.345,"e":"step","what":"Raise","size":180,...}
    // Every step event carries what + size + its seven counts; s = seconds since session start.
    // Gated by Config "Editor replay log"; the file survives after closing the editor,
    // "worldedit_close" separates sessions.
    public static class EdLog
    {
        /// <summary>
        /// Invariant culture keeps decimal points as dots, so numbers stay valid JSON under any
        /// system locale.
        /// </summary>
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        private static StreamWriter w;
        public static string FilePath;
        private static float startT;
        private static float camT;
        private static Vector3 lastCam;
        private static float lastDist, lastYaw;
        private static bool lastCreator, lastCity;
        private static string lastTool;

        public static bool On => Plugin.EdRecordLog != null && Plugin.EdRecordLog.Value;

        /// <summary>
        /// Wraps the text in double quotes after escaping backslashes and quotes; null becomes an
        /// empty string.
        /// </summary>
        private static string Q(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        private static void Write(string ev, string fields)
        {
            // Turning the switch off closes the file, so logging resumes later in a new file.
            if (!On) { Close(); return; }
            try
            {
                if (w == null)
                {
                    string dir = Path.Combine(BepInEx.Paths.ConfigPath, "WorldEdit", "editlog");
                    Directory.CreateDirectory(dir);
                    FilePath = Path.Combine(dir, "editlog_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jsonl");
                    // Append mode with AutoFlush sends each line to the file as soon as it is
                    // written.
                    w = new StreamWriter(FilePath, true) { AutoFlush = true };
                    startT = Time.unscaledTime;
                    string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
                    w.WriteLine("{\"t\":" + Q(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                        + ",\"s\":0,\"e\":\"session\",\"world\":" + Q(world) + ",\"version\":" + Q("1.9.21") + "}");
                }
                float s = Time.unscaledTime - startT;
                w.WriteLine("{\"t\":" + Q(DateTime.Now.ToString("HH:mm:ss.fff"))
                    + ",\"s\":" + s.ToString("0.000", CI)
                    + ",\"e\":" + Q(ev) + (string.IsNullOrEmpty(fields) ? "" : "," + fields) + "}");
            }
            catch (Exception ex) { Plugin.Quiet(ex, "EdLog"); }
        }

        public static void Close()
        {
            if (w == null) return;
            try { w.Dispose(); } catch { }
            w = null;
        }

        // mode / input / key events
        public static void Ev(string ev, string what = null)
        {
            if (!On) return;
            Write(ev, what != null ? "\"what\":" + Q(what) : null);
        }

        // one edit result - what changed and how big
        public static void Step(string what, int heights, int made, int gone, int water, int lines, int paint, int keys)
        {
            if (!On) return;
            // Example: 120 heights plus one object made and one gone give 120 + 20 + 20 = 160; a
            // single water edit alone weighs 400.
            int size = heights + made * 20 + gone * 20 + water * 400 + lines * 200 + paint * 300 + keys;
            Write("step", "\"what\":" + Q(what) + ",\"heights\":" + heights + ",\"made\":" + made + ",\"gone\":" + gone
                + ",\"water\":" + water + ",\"lines\":" + lines + ",\"paint\":" + paint + ",\"keys\":" + keys + ",\"size\":" + size);
        }

        // open/close + tool + camera - sampled, only on change
        public static void Tick(bool creator, bool city, string tool, Vector3 focus, float dist, float yaw)
        {
            if (!On) { Close(); return; }
            // The last flags start false, so the first Tick with creator true logs worldedit_open.
            if (creator != lastCreator) { lastCreator = creator; Write(creator ? "worldedit_open" : "worldedit_close", null); }
            if (city != lastCity) { lastCity = city; Write(city ? "cityview_open" : "cityview_close", null); }
            if (!creator && !city) return;
            if (creator && tool != lastTool) { lastTool = tool; Write("tool", "\"tool\":" + Q(tool)); }
            // Camera samples are taken at most once per second of unscaled time.
            if (Time.unscaledTime < camT) return;
            camT = Time.unscaledTime + 1f;
            Vector3 flat = focus - lastCam; flat.y = 0f;
            // Skipped unless the focus moved at least 3 m horizontally, the distance changed by at
            // least 8 percent, or the yaw turned at least 10 degrees; DeltaAngle handles the wrap,
            // so 355 to 5 counts as 10. The first sample always logs because lastDist starts at 0.
            if (flat.magnitude < 3f && Mathf.Abs(dist - lastDist) < lastDist * 0.08f && Mathf.Abs(Mathf.DeltaAngle(yaw, lastYaw)) < 10f) return;
            lastCam = focus; lastDist = dist; lastYaw = yaw;
            Write("cam", "\"x\":" + focus.x.ToString("0.0", CI) + ",\"y\":" + focus.y.ToString("0.0", CI) + ",\"z\":" + focus.z.ToString("0.0", CI)
                + ",\"dist\":" + dist.ToString("0.0", CI) + ",\"yaw\":" + yaw.ToString("0", CI));
        }
    }
}
