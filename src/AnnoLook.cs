/*
 * Shrinks trees, rocks and bushes and scales grass down while the configured nature mode calls for
 * it, and thins some loose vegetation kinds. It also thins fog by view distance, adds a brighter
 * copy of the "Clear" environment, and hides the enemy HUD in the city view. AnnoScaler components
 * register themselves in a static set. Rebuild (after factors change) and Refresh (after the mode
 * changes) walk that set and then update the grass. AnnoLook keeps the grass and fog base values
 * it scales from, so repeated passes don't compound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace ValheimAnno;

// ---------------------------------------------------------------------------
// Scale of nature and grass around the city view, fog, and a brighter sky.
// ---------------------------------------------------------------------------

public class AnnoScaler : MonoBehaviour
{
    public const int Tree = 0, Rock = 1, Bush = 2;
    public int Kind;

    static readonly HashSet<AnnoScaler> all = new();

    // The shorter look follows the config: always, only in the city view, or off.
    static NatureScale Mode
        => Plugin.CityMod && (Plugin.SmallNature == null || Plugin.SmallNature.Value)
            ? (Plugin.NatureMode != null ? Plugin.NatureMode.Value : NatureScale.CityViewOnly)
            : NatureScale.Off;
    public static bool On => Mode != NatureScale.Off;

    public static bool WantSmall
    {
        get
        {
            var m = Mode;
            // In CityViewOnly, nature is small only while the city view is active and the editor
            // isn't showing real size.
            return m == NatureScale.Always || (m == NatureScale.CityViewOnly && AnnoMode.Active && !AnnoMode.EditorRealSize);
        }
    }

    public static void Attach(Component c, int kind)
    {
        if (!On || c == null) return;
        var go = c.gameObject;
        // but not pieces, even ones that share a class with nature
        if (go.GetComponent<Piece>() != null || go.GetComponent<ZNetView>() == null || go.GetComponent<AnnoScaler>() != null) return;
        if (kind == Bush)
        {
            var n = Util.PrefabName(go).ToLowerInvariant();
            // Bush-class objects whose name contains "rock" are scaled as rocks. Others are kept
            // only if named bush, shrub or stub.
            if (n.Contains("rock")) kind = Rock;
            else if (!(n.Contains("bush") || n.Contains("shrub") || n.Contains("stub"))) return;
        }
        go.AddComponent<AnnoScaler>().Kind = kind;
    }

    Vector3 baseScale;
    float baseH, rnd01;
    bool ready;
    float small = 1f;
    bool isSmall;
    void OnEnable() => all.Add(this);
    void OnDisable() => all.Remove(this);

    void Start()
    {
        try
        {
            // The original scale and height are captured once, so every later resize works from
            // them.
            baseScale = transform.localScale;
            baseH = Height();
            // The random value comes from the position, so the same tree gets the same size on
            // each load.
            rnd01 = Hash01(transform.position);
            small = Factor();
            ready = true;
            Apply(WantSmall);
        }
        catch (Exception e) { Plugin.Quiet(e, "AnnoLook.cs:54"); Destroy(this); }
    }

    /// <summary>
    /// Returns a scale multiplier between 0.12 and 1, so nature never grows. Example: a 10 m tree
    /// with a 4–6 m setting and rnd01 0.5 targets 5 m, which gives 0.5. Trees and rocks up to 0.5 m
    /// tall stay at 1.
    /// </summary>
    float Factor()
    {
        float f = 1f;
        if (Kind == Tree && baseH > 0.5f)
            f = Mathf.Lerp(Plugin.TreeHeightMin.Value, Plugin.TreeHeightMax.Value, rnd01) / baseH;
        else if (Kind == Rock && baseH > 0.5f)
        {
            float target = Mathf.Lerp(1.4f, 2.6f, rnd01);
            // Rocks already shorter than their 1.4–2.6 m target are left alone.
            f = baseH > target ? target / baseH : 1f;
        }
        else if (Kind == Bush) f = 0.6f;
        return Mathf.Clamp(f, 0.12f, 1f);
    }

    public static void Rebuild()
    {
        bool anno = WantSmall;
        foreach (var s in all.ToArray())
        {
            if (s == null || !s.ready) continue;
            s.small = s.Factor();
            s.isSmall = !anno; // Factor moved; let Apply resize instead of early-returning
            s.Apply(anno);
        }
        AnnoLook.ForceGrass();
    }

    void Apply(bool s)
    {
        // Nothing happens when the state is unchanged. The scale is set from baseScale, never
        // multiplied onto the current scale.
        if (!ready || s == isSmall) return;
        isSmall = s;
        transform.localScale = s ? baseScale * small : baseScale;
    }

    public static void Refresh()
    {
        bool anno = WantSmall;
        foreach (var s in all.ToArray()) if (s != null) s.Apply(anno);
        AnnoLook.RefreshGrass();
    }

    float Height()
    {
        // Particle renderers are excluded. With no renderers the height is 0, which leaves a tree
        // or rock at full size.
        float top = float.MinValue;
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer) continue;
            top = Mathf.Max(top, r.bounds.max.y);
        }
        return top != float.MinValue ? top - transform.position.y : 0f;
    }

    static float Hash01(Vector3 p)
    {
        int v = Mathf.RoundToInt(p.x * 7.13f) * 73856093 ^ Mathf.RoundToInt(p.z * 5.71f) * 19349663;
        // The low 16 bits map to a value from 0 to 1.
        return (v & 0xFFFF) / 65535f;
    }
}

public static class AnnoLook
{
    /// <summary>
    /// These are the clutter scale values before any shrinking, keyed by clutter entry.
    /// </summary>
    static readonly Dictionary<ClutterSystem.Clutter, Vector2> grassBase = new();
    static float grassApplied = -1;
    static bool grassShort;

    static int clutterDone;
    public static void Tick()
    {
        ShortGrass();
        if (!AnnoScaler.On) return;
        if (Flat.Active) TidyVegetation();
    }

    // Grass scaled down to match the small nature. The clutter settings are
    // scaled in place from their stored base values, then the clutter is rebuilt.
    static void ShortGrass()
    {
        var cs = ClutterSystem.instance;
        if (cs == null) return;
        // A new ClutterSystem instance means new clutter entries, so the base values are captured
        // again.
        if (cs.GetInstanceID() != clutterDone)
        {
            clutterDone = cs.GetInstanceID();
            grassBase.Clear();
            grassShort = false;
            foreach (var c in cs.m_clutter)
                if (c != null) grassBase[c] = new Vector2(c.m_scaleMin, c.m_scaleMax);
        }

        bool wantSmall = AnnoScaler.WantSmall;
        float want = wantSmall ? Mathf.Clamp(Plugin.GrassScale.Value, 0.1f, 1f) : 1f;
        // This runs only when the small state or the wanted factor changed. Example: a base range
        // of 0.8–1.2 with GrassScale 0.5 becomes 0.4–0.6.
        if (wantSmall == grassShort && Mathf.Approximately(want, grassApplied)) return;

        grassShort = wantSmall;
        grassApplied = want;
        foreach (var kv in grassBase)
        {
            if (kv.Key == null) continue;
            kv.Key.m_scaleMin = kv.Value.x * want;
            kv.Key.m_scaleMax = kv.Value.y * want;
        }
        // ClearAll throws away the existing clutter so it is rebuilt at the new scale.
        try { cs.ClearAll(); } catch (Exception e) { Plugin.Quiet(e, "AnnoLook.cs:161"); }
    }

    public static void RefreshGrass()
    {
        try { ShortGrass(); } catch (Exception e) { Plugin.Quiet(e, "AnnoLook.cs:164"); }
    }

    public static void ForceGrass()
    {
        // The state is set to the opposite of what is wanted and the applied factor to -1, so the
        // next ShortGrass pass always rescales.
        grassShort = !AnnoScaler.WantSmall;
        grassApplied = -1;
        RefreshGrass();
    }

    // Loose, not pickable: thins it out in new areas.
    static int vegDone;
    static void TidyVegetation()
    {
        var zs = ZoneSystem.instance;
        // This runs once per ZoneSystem instance. The multiplication is done in place, so running
        // again on the same instance would thin twice.
        if (zs == null || zs.GetInstanceID() == vegDone || zs.m_vegetation == null) return;
        vegDone = zs.GetInstanceID();
        int n = 0;
        foreach (var v in zs.m_vegetation)
        {
            if (v == null || v.m_prefab == null) continue;
            string p = v.m_prefab.name.ToLowerInvariant();
            // Pickables, mineables and berries are left at their normal density.
            if (p.Contains("pickable") || p.Contains("mine") || p.Contains("berry")) continue;
            if (p.Contains("rock") || p.Contains("stub") || p.Contains("log") ||
                p.Contains("bush") || p.Contains("shrub"))
            {
                // Multiplies the spawn counts by 0.3, for example a 10–20 range becomes 3–6.
                v.m_min *= 0.3f;
                v.m_max *= 0.3f;
                n++;
            }
        }
        Plugin.Log($"[Look] Thinned out {n} kinds of loose vegetation for new areas");
    }

    // Fog density, thinned in the city view depending on the view distance.
    const float LightBase = 0.6f;

    public static void Fog(bool anno, float dist, float blend = 1f)
    {
        if (!RenderSettings.fog) return;
        float cur = RenderSettings.fogDensity;
        // If the density differs from what was last written, the game set it, so that becomes the
        // new base.
        if (!Mathf.Approximately(cur, lastFog)) baseFog = cur; // game moved it; don't double-scale
        // The multiplier runs from 0.6 at 30 m or less down to 0.12 at 300 m, mixed toward 1 by
        // blend. Example: 165 m with blend 1 gives 0.36 before CrView.FogMul.
        float mul = anno && Plugin.AnnoLight.Value ? Mathf.Lerp(1f, Mathf.Lerp(LightBase, 0.12f, Mathf.InverseLerp(30f, 300f, dist)), Mathf.Clamp01(blend)) : 1f;
        mul *= CrView.FogMul;
        lastFog = baseFog * mul;
        RenderSettings.fogDensity = lastFog;
    }

    static float lastFog = -1;
    static float baseFog;

    public const string EnvName = "AnnoSunny";

    public static string EnsureEnv()
    {
        var em = EnvMan.instance;
        // Falls back to the game's "Clear" when brighter light is off or the environment manager
        // is missing.
        if (em == null || !Plugin.AnnoLight.Value) return "Clear";
        // The brighter copy is appended only once. Later calls find it by name.
        if (em.m_environments.Any(e => e != null && e.m_name == EnvName)) return EnvName;
        var src = em.m_environments.FirstOrDefault(e => e != null && e.m_name == "Clear");
        if (src == null) return "Clear";
        Plugin.Log($"[Look] Clear: fogDay={src.m_fogDensityDay} light={src.m_lightIntensityDay} sun={src.m_sunColorDay} amb={src.m_ambColorDay} fogCol={src.m_fogColorDay} clouds={src.m_cloudOpacityDay}");
        // fog density trimmed
        var env = src.Clone();
        env.m_name = EnvName;
        env.m_fogDensityDay = src.m_fogDensityDay * 0.3f;
        env.m_fogDensityMorning = src.m_fogDensityMorning * 0.35f;
        env.m_fogDensityEvening = src.m_fogDensityEvening * 0.35f;
        env.m_fogColorDay = new Color(0.68f, 0.81f, 0.94f);
        env.m_fogColorSunDay = new Color(0.96f, 0.9f, 0.76f);
        env.m_sunColorDay = new Color(1f, 0.95f, 0.84f);
        env.m_lightIntensityDay = src.m_lightIntensityDay * 1.15f;
        env.m_ambColorDay = Color.Lerp(src.m_ambColorDay, new Color(0.6f, 0.68f, 0.78f), 0.45f);
        env.m_cloudOpacityDay = src.m_cloudOpacityDay * 0.5f;
        em.AppendEnvironment(env);
        return EnvName;
    }

    public static void EnemyHud(bool anno)
    {
        try
        {
            var hud = global::EnemyHud.instance; // hidden while the city view is on
            // The HUD is switched only when its active state needs to change: it is hidden in the
            // city view and shown again outside it.
            if (hud != null && hud.m_hudRoot != null && hud.m_hudRoot.activeSelf == anno)
                hud.m_hudRoot.SetActive(!anno);
        }
        catch (Exception e) { Plugin.Quiet(e, "AnnoLook.cs:209"); }
    }
}
