/*
 * Chooses and suggests graphics presets. On the first in-game Tick, FirstStart rates the hardware
 * with HardwarePick and applies that preset once if the current preset is still 0. It records the
 * outcome in a saved setting, and its notice waits until town mode has been shown for two seconds.
 * Later Ticks call Sample, which turns each usable second in town mode into one frames-per-second
 * value, keeping up to 150 of them. Decide compares medians of those values with the thresholds
 * and calls Offer. Offer shows at most one notice per session and at most two per direction and
 * starting preset, counted in another saved setting. Accept switches only if the preset is
 * unchanged since the offer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.AI;
using BepInEx;
using HarmonyLib;

namespace ValheimAnno
{
    public class BallistaBolt : MonoBehaviour { }

    // Performance help: on the first start picks a preset for the machine; afterwards measures the frame rate while the
    // town is shown and offers a faster preset when it stays below thirty, or a nicer one when it stays above 75 after an
    // automatic pick. Apart from the first pick it changes nothing without being asked, and never touches own settings.
    public static class PerfAdvisor
    {
        /// <summary>
        /// Presets run from 0 (Best look) to 2 (Fastest); a faster offer raises the index and a
        /// nicer one lowers it. Keep caps the history at 150 one-second values. NeedSlow and
        /// NeedFast are how many seconds each median covers.
        /// </summary>
        public const int SlowFps = 30, FastFps = 75;
        private const int Keep = 150;
        private static int NeedSlow = 60, NeedFast = 120;
        // Debugging only: pretend other hardware, ignore the window focus.
        public static bool IgnoreFocus;
        public static string FakeGpu;
        public static int FakeVram, FakeRam, FakeThreads;

        /// <summary>
        /// Shortens the required history to 10 and 20 seconds, or restores 60 and 120.
        /// </summary>
        public static void Quick(bool on)
        {
            NeedSlow = on ? 10 : 60;
            NeedFast = on ? 20 : 120;
        }
        /// <summary>
        /// Any index outside 0 to 2 is shown as own settings; this includes the negative value that
        /// Decide treats as own settings.
        /// </summary>
        public static string PresetName(int i) { return i < 0 || i >= 3 ? L.T("own settings") : L.T(Names[i]); }
        private static readonly string[] Names = new[] { L.N("Best look"), L.N("Balanced"), L.N("Fastest") };
        private static readonly List<float> secs = new List<float>();
        private static float secMax;
        /// <summary>
        /// secStart is the start of the open one-second window and is negative while none is open.
        /// enteredT is when town mode last became active. ignoreUntil is the end of the pause after
        /// a preset switch.
        /// </summary>
        private static float secStart = -1f, enteredT = -100f, ignoreUntil;
        private static int secFrames;
        private static Vector3 secFocus;
        private static float lastValidT = -100f;
        public static string LastReason = "";
        /// <summary>
        /// wasActive detects the moment town mode becomes active. firstDone makes FirstStart run
        /// once per game process. askedThisSession allows only one offer per session.
        /// </summary>
        private static bool wasActive, firstDone, askedThisSession;
        /// <summary>
        /// When positive, this value replaces the frame rate measured for every second.
        /// </summary>
        public static float FakeFps;
        private static string pendingNote;

        public static void Tick(bool inGame)
        {
            if (!Plugin.CityMod || Plugin.MergeBuildings == null || Plugin.PerfTips == null) return;
            // Outside the game the edge detection and the open window are reset, so the next entry
            // starts a fresh warm-up.
            if (!inGame) { wasActive = false; secStart = -1f; return; }
            float rt = Time.unscaledTime;
            if (!firstDone)
            {
                firstDone = true;
                try { FirstStart(); } catch (Exception e) { Plugin.Quiet(e, "PerfAdvisor.First"); }
            }
            bool active = AnnoMode.Active;
            // Entering town mode restarts the clock for both the two-second note delay and the
            // twelve-second warm-up in Sample.
            if (active && !wasActive) { enteredT = rt; secStart = -1f; }
            wasActive = active;
            // Showing the note while the load screen is up defeats the point of it, so it waits until the game is running.
            if (active && pendingNote != null && rt - enteredT > 2f)
            {
                string txt = pendingNote;
                pendingNote = null;
                AnnoMode.Notify(txt, L.T("Settings"), () => { if (AnnoMode.Instance != null) AnnoMode.Instance.RemoteSettings(true); }, 25f);
            }
            Sample(active, rt);
        }

        // First time ever: choose a preset after the machine and set it, so the first impression is right. Only when
        // nothing is set by hand, recorded once, never repeated - afterwards it is the player's business.
        private static void FirstStart()
        {
            // The stored value is empty only until the first decision; after that it holds "kept
            // N", "auto N" or "tip N".
            if (!string.IsNullOrEmpty(Plugin.PerfFirstPick.Value)) return;
            string why;
            string gpu = FakeGpu ?? SystemInfo.graphicsDeviceName;
            int pick = FakeGpu != null ? HardwarePick(FakeGpu, FakeVram, FakeRam, FakeThreads, out why)
                : HardwarePick(SystemInfo.graphicsDeviceName, SystemInfo.graphicsMemorySize, SystemInfo.systemMemorySize, SystemInfo.processorCount, out why);
            int cur = RenderTweaks.Preset();
            Plugin.Log("[Leistung] Hardware: " + why + " -> " + Names[pick] + (cur != 0 ? " (not applied: settings already changed by hand, preset " + cur + ")" : ""));
            // Only preset 0 counts as untouched; any other current preset is kept and recorded as
            // kept.
            if (cur != 0) { Plugin.PerfFirstPick.Value = "kept " + cur; return; }
            Plugin.PerfFirstPick.Value = "auto " + pick;
            // Preset 0 is already in place, so nothing is applied and no note is shown, but "auto
            // 0" is still recorded.
            if (pick == 0) return;
            RenderTweaks.ApplyPreset(pick);
            Features.Use("perf.auto_preset");
            string name = (gpu ?? "").Trim();
            if (name.Length == 0) name = L.T("unknown graphics");
            // Onboard expects lower-case input.
            if (Onboard(name.ToLowerInvariant())) name += " " + L.T("(built in)");
            pendingNote = L.T("Performance: set to {0} for your PC ({1}). You can change it any time in Settings > Performance.", PresetName(pick), name);
        }

        // Built-in or GeForce MX graphics, under 3 GB video memory, under 7 GB RAM or two threads and less - fastest.
        // Under 5.8 GB video memory, under 11 GB RAM or four threads and less - balanced. Otherwise the best look.
        public static int HardwarePick(string gpu, int vramMb, int ramMb, int threads, out string why)
        {
            // Example: a card with 4096 MB, 16384 MB RAM and 8 threads isn't built in and passes
            // the fastest checks, but 4096 is under 5800, so the result is 1. With 8192 MB the
            // result would be 0.
            string g = (gpu ?? "").ToLowerInvariant();
            bool onboard = Onboard(g);
            bool mx = g.Contains("geforce mx") || g.Contains(" mx1") || g.Contains(" mx2") || g.Contains(" mx3") || g.Contains(" mx4") || g.Contains(" mx5");
            // Video memory of 1000 MB or more is shown in whole GB, so 12288 becomes 12 GB while
            // 512 stays 512 MB.
            why = (string.IsNullOrEmpty(gpu) ? "unknown graphics" : gpu.Trim()) + (onboard ? " (built in)" : "") + ", " + (vramMb >= 1000 ? (vramMb / 1024f).ToString("F0") + " GB" : vramMb + " MB") + " video memory, " + Mathf.RoundToInt(ramMb / 1024f) + " GB RAM, " + threads + " threads";
            if (onboard || mx || vramMb < 3000 || ramMb < 7000 || threads <= 2) return 2;
            if (vramMb < 5800 || ramMb < 11000 || threads <= 4) return 1;
            return 0;
        }

        private static bool Onboard(string g)
        {
            if (g.Length == 0) return false;
            if (g.Contains("intel") && !g.Contains("arc")) return true;
            if (g.Contains("amd custom gpu") || g.Contains("van gogh") || g.Contains("microsoft basic") || g.Contains("llvmpipe") || g.Contains("swiftshader")) return true;
            // Mobile chips ("Adreno", "Mali", "Apple M") count like the onboard chips.
            if (g.Contains("adreno") || g.Contains("mali") || g.Contains("apple m")) return true;
            if (g.Contains("radeon"))
            {
                // Discrete Radeon markers are checked first, so a name containing both " rx" and
                // "vega" counts as not built in.
                if (g.Contains(" rx") || g.Contains(" pro") || g.Contains(" vii") || g.Contains(" r9") || g.Contains(" r7") || g.Contains(" hd ")) return false;
                if (g.Contains("vega")) return true;                      // Vega chips are onboard
                if (g.Contains("radeon(tm) graphics") || g.Contains("radeon graphics")) return true;
                // The loop stops three characters short of the end so g[i + 3] stays inside the
                // string.
                for (int i = 0; i + 3 < g.Length; i++) if (char.IsDigit(g[i]) && char.IsDigit(g[i + 1]) && char.IsDigit(g[i + 2]) && g[i + 3] == 'm') return true; // "680M" and the like
            }
            return false;
        }

        // One second sums, but only while being watched, not mid-scroll, not somewhere else.
        private static void Sample(bool active, float now)
        {
            // Any unusable frame discards the open window, so a second interrupted by a menu or a
            // pause is never recorded.
            if (!active || !Usable()) { secStart = -1f; return; }
            // The first 12 seconds in town mode and the 10 seconds after an accepted switch are
            // skipped.
            if (now - enteredT < 12f || now < ignoreUntil) { secStart = -1f; return; }
            float dt = Time.unscaledDeltaTime;
            // The first usable call only opens a window; frames are counted from the next call on.
            if (secStart < 0f)
            {
                secStart = now;
                secFrames = 0;
                secMax = 0f;
                secFocus = AnnoMode.Focus;
                return;
            }
            secFrames++;
            if (dt > secMax) secMax = dt;
            float len = now - secStart;
            if (len < 1f) return;
            // The second is discarded if the camera focus moved more than 80 units during it, or
            // if any single frame took longer than 0.25 s.
            bool moved = (AnnoMode.Focus - secFocus).sqrMagnitude > 80f * 80f;
            if (secMax < 0.25f && !moved)
            {
                // Example: 50 frames in a 1.02-second window give about 49 FPS.
                float fps = FakeFps > 0f ? FakeFps : secFrames / len;
                secs.Add(fps);
                if (secs.Count > Keep) secs.RemoveAt(0);
                lastValidT = now;
                Decide();
            }
            // A new window opens at once, whether or not the last second counted.
            secStart = now;
            secFrames = 0;
            secMax = 0f;
            secFocus = AnnoMode.Focus;
        }

        private static bool Usable()
        {
            if (!Application.isFocused && !IgnoreFocus) return false;
            // An exception from either check is ignored and doesn't block measuring.
            try { if (Menu.IsVisible()) return false; } catch {}
            try { if (Game.IsPaused()) return false; } catch {}
            if (SocialVisit.Active) return false;
            return true;
        }

        // Median of the last seconds - one bad second does not count, a loading pause neither.
        public static float Median(int last)
        {
            // Uses the newest n values. Example: 20, 40, 30 sort to 20, 30, 40, giving 30; with
            // four values the middle two are averaged. An empty history gives 0.
            int n = Mathf.Min(last, secs.Count);
            if (n == 0) return 0f;
            List<float> part = secs.GetRange(secs.Count - n, n);
            part.Sort();
            return n % 2 == 1 ? part[n / 2] : 0.5f * (part[n / 2 - 1] + part[n / 2]);
        }
        public static int Seconds { get { return secs.Count; } }
        /// <summary>
        /// True when at least 20 seconds have been measured and the latest valid one was less than
        /// 120 seconds ago.
        /// </summary>
        public static bool Recent { get { return secs.Count >= 20 && Time.unscaledTime - lastValidT < 120f; } }

        // Own settings get no offers. A nicer preset is only offered while the current one is the automatic pick.
        private static void Decide()
        {
            if (askedThisSession || !Plugin.PerfTips.Value) return;
            int cur = RenderTweaks.Preset();
            // A negative preset index means own settings.
            if (cur < 0) { LastReason = "own settings"; return; }
            int cap = Application.targetFrameRate;
            // A frame cap set below 45 makes low rates expected, so no faster preset is offered
            // then.
            bool lowCap = cap > 0 && cap < 45;
            // Example: preset 1 with a 60-second median of 24 offers preset 2. Preset 2 is already
            // the fastest and never gets a faster offer.
            if (cur < 2 && !lowCap && secs.Count >= NeedSlow)
            {
                float fps = Median(NeedSlow);
                if (fps < SlowFps) { Offer(cur, cur + 1, fps); return; }
            }
            // A nicer offer needs the stored value to read "auto" plus the current index. Example:
            // "auto 2" and a 120-second median of 90 offer preset 1.
            bool first = (Plugin.PerfFirstPick.Value ?? "") == "auto " + cur;
            if (cur > 0 && first && secs.Count >= NeedFast)
            {
                float fps = Median(NeedFast);
                if (fps > FastFps) Offer(cur, cur - 1, fps);
            }
        }

        private static void Offer(int from, int to, float fps)
        {
            // Keys name the direction and the starting preset: 1 to 2 gives "down1" and 2 to 1
            // gives "up2".
            string key = (to > from ? "down" : "up") + from;
            int times = Asked(key);
            if (times >= 2) { LastReason = key + " asked twice already"; return; }
            // The session flag and the stored count are set before the player answers, so an
            // ignored notice still counts.
            askedThisSession = true;
            SetAsked(key, times + 1);
            int f = Mathf.RoundToInt(fps);
            string text = to > from
                ? L.T("Your town runs at about {0} FPS. The {1} preset gives more: {2}. Also in Settings > Performance.", f, PresetName(to), to == 1 ? L.T("shorter shadows, distant fires rest sooner, fewer strolling residents") : L.T("no building shadows, short shadows, no smoke"))
                : L.T("Your town runs smoothly at about {0} FPS – with {1} it looks nicer. Also in Settings > Performance.", f, PresetName(to));
            LastReason = "offered " + key + " at " + f + " fps";
            Plugin.Log("[Leistung] Vorschlag: " + PresetName(from) + " -> " + PresetName(to) + " bei " + f + " FPS (Mittel ueber " + (to > from ? NeedSlow : NeedFast) + " s)");
            AnnoMode.Notify(text, L.T("Switch"), () => Accept(from, to), 30f);
        }

        /// <summary>
        /// Runs from the notice's button. After a switch to a faster preset the stored value reads
        /// "tip N", which never matches "auto N" in Decide, so no nicer preset is offered
        /// afterwards.
        /// </summary>
        private static void Accept(int from, int to)
        {
            if (RenderTweaks.Preset() != from) return;   // changed inside the settings menu in the meantime - that one wins
            RenderTweaks.ApplyPreset(to);
            Features.Use("perf.auto_preset");
            // A move to a nicer preset counts as this machine's automatic pick now.
            if (to < from) Plugin.PerfFirstPick.Value = "auto " + to; else Plugin.PerfFirstPick.Value = "tip " + to;
            // Measurements taken under the old preset no longer apply, so the history restarts.
            secs.Clear();
            ignoreUntil = Time.unscaledTime + 10f;      // a preset change briefly makes frames slow too
            AnnoMode.Toast(L.T("Performance: {0}", PresetName(to)));
            Plugin.Log("[Leistung] Vorschlag angenommen: " + PresetName(to));
        }

        private static int Asked(string key)
        {
            // The setting holds comma-separated key:count pairs. Example: "down1:1,up2:2" gives 2
            // for up2; a malformed or unknown entry gives 0.
            foreach (string s in (Plugin.PerfAsked.Value ?? "").Split(','))
            {
                string[] kv = s.Split(':');
                if (kv.Length == 2 && kv[0] == key) { int v; if (int.TryParse(kv[1], out v)) return v; }
            }
            return 0;
        }
        private static void SetAsked(string key, int n)
        {
            List<string> keep = new List<string>();
            foreach (string s in (Plugin.PerfAsked.Value ?? "").Split(','))
                if (s.Length > 0 && !s.StartsWith(key + ":")) keep.Add(s);
            keep.Add(key + ":" + n);
            Plugin.PerfAsked.Value = string.Join(",", keep.ToArray());
        }

        // State summary for diagnostics.
        public static string Info()
        {
            string why;
            // Uses the real hardware and ignores FakeGpu and the other Fake values.
            int suggest = HardwarePick(SystemInfo.graphicsDeviceName, SystemInfo.graphicsMemorySize, SystemInfo.systemMemorySize, SystemInfo.processorCount, out why);
            return "hardware: " + why + " -> " + Names[suggest] +
                " | preset now " + RenderTweaks.Preset() + " | first " + Plugin.PerfFirstPick.Value + " | asked " + Plugin.PerfAsked.Value + " | tips " + Plugin.PerfTips.Value +
                " | measured " + secs.Count + " s, median 60 s " + Median(NeedSlow).ToString("F0") + " / 120 s " + Median(NeedFast).ToString("F0") +
                " | fake " + FakeFps + (FakeGpu != null ? " fakehw " + FakeGpu : "") + " quick " + (NeedSlow < 60) + " nofocus " + IgnoreFocus + " focused " + Application.isFocused +
                " | cap " + Application.targetFrameRate + " vsync " + QualitySettings.vSyncCount +
                " | session asked " + askedThisSession + " | " + LastReason;
        }

        // Start completely fresh (history and offers), for testing.
        public static void Reset(bool all)
        {
            secs.Clear();
            askedThisSession = false;
            LastReason = "";
            pendingNote = null;
            // With all set, the stored pick and offer counts are cleared and firstDone is reset,
            // so the next Tick runs FirstStart again.
            if (all)
            {
                Plugin.PerfFirstPick.Value = "";
                Plugin.PerfAsked.Value = "";
                firstDone = false;
            }
        }
        // Test only: run the first-use check right now instead of waiting for the next start.
        public static void FirstNow()
        {
            // This has an effect only while the stored pick is empty, for example after
            // Reset(true), because FirstStart returns early otherwise.
            firstDone = true;
            FirstStart();
            // Moving enteredT three seconds back lets the pending note show on the next Tick,
            // since the two-second delay has then passed.
            if (AnnoMode.Active) enteredT = Time.unscaledTime - 3f;
        }
    }
}
