// Stand-in for the game (not the game): EnvMan (time of day, the list of weather setups and the fog of
// the current one) and EnvSetup.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isCold;
    public bool m_isColdAtNight;
    public Color m_ambColorNight = new Color(0.2f, 0.22f, 0.3f, 1f);
    public Color m_ambColorDay = new Color(0.5f, 0.5f, 0.5f, 1f);
    public Color m_fogColorNight = new Color(0.1f, 0.1f, 0.15f, 1f);
    public Color m_fogColorMorning = new Color(0.7f, 0.65f, 0.6f, 1f);
    public Color m_fogColorDay = new Color(0.7f, 0.75f, 0.8f, 1f);
    public Color m_fogColorEvening = new Color(0.7f, 0.6f, 0.55f, 1f);
    public Color m_fogColorSunNight = new Color(0.1f, 0.1f, 0.15f, 1f);
    public Color m_fogColorSunMorning = new Color(0.9f, 0.8f, 0.6f, 1f);
    public Color m_fogColorSunDay = new Color(0.9f, 0.9f, 0.85f, 1f);
    public Color m_fogColorSunEvening = new Color(0.9f, 0.7f, 0.5f, 1f);
    public float m_fogDensityNight = 0.01f;
    public float m_fogDensityMorning = 0.008f;
    public float m_fogDensityDay = 0.005f;
    public float m_fogDensityEvening = 0.008f;
    public Color m_sunColorNight = new Color(0.3f, 0.3f, 0.4f, 1f);
    public Color m_sunColorMorning = new Color(1f, 0.8f, 0.6f, 1f);
    public Color m_sunColorDay = new Color(1f, 0.97f, 0.9f, 1f);
    public Color m_sunColorEvening = new Color(1f, 0.7f, 0.5f, 1f);
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight;
    public float m_cloudOpacityDay = 0.3f;
    public float m_cloudOpacityNight = 0.3f;
    public float m_windMin;
    public float m_windMax = 1f;
    public GameObject[] m_psystems = new GameObject[0];

    public EnvSetup Clone()
    {
        var c = (EnvSetup)MemberwiseClone();
        c.m_psystems = (GameObject[])m_psystems.Clone();
        return c;
    }
}

public class EnvMan : MonoBehaviour
{
    public const float DayLengthSec = 1200f;

    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public long m_dayLengthSec = (long)DayLengthSec;

    bool m_debugTimeOfDay;
    float m_debugTime = 0.5f;
    string m_forceEnv = "";
    EnvSetup m_currentEnv;
    float m_smoothDayFraction;

    void Awake()
    {
        instance = this;
        if (m_environments.Count == 0)
        {
            m_environments.Add(new EnvSetup { m_name = "Clear", m_default = true });
            m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true, m_fogDensityDay = 0.02f, m_cloudOpacityDay = 0.9f });
            m_environments.Add(new EnvSetup { m_name = "Misty", m_fogDensityDay = 0.03f });
            m_environments.Add(new EnvSetup { m_name = "Snow", m_isFreezing = true, m_isCold = true });
            m_environments.Add(new EnvSetup { m_name = "Twilight_Snow", m_isFreezing = true, m_isCold = true });
        }
        m_currentEnv = m_environments[0];
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        m_smoothDayFraction = GetDayFraction();
        // Only fog density follows the time of day here, taken from the forced setup or else the
        // first one. The game's EnvMan also picks weather per biome, smooths the day fraction, and
        // drives light, sun, clouds, wind and particles. At a day fraction of 0.6, t is 2.4 and i
        // is 2, so the density lies 40% of the way from the day value to the evening value.
        m_currentEnv = GetEnv(m_forceEnv) ?? m_environments[0];
        // the environment's fog for the time of day (night, morning, day, evening), set each frame
        EnvSetup e = m_currentEnv;
        float[] fog = { e.m_fogDensityNight, e.m_fogDensityMorning, e.m_fogDensityDay, e.m_fogDensityEvening, e.m_fogDensityNight };
        float t = m_smoothDayFraction * 4f;
        int i = Mathf.Min((int)t, 3);
        RenderSettings.fog = true;
        RenderSettings.fogDensity = Mathf.Lerp(fog[i], fog[i + 1], t - i);
    }

    EnvSetup GetEnv(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (EnvSetup e in m_environments) if (e != null && e.m_name == name) return e;
        return null;
    }

    public void AppendEnvironment(EnvSetup env) { m_environments.Add(env); }
    public void SetForceEnvironment(string env) { m_forceEnv = env ?? ""; m_currentEnv = GetEnv(m_forceEnv) ?? m_environments[0]; }

    double WorldTime => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    /// <summary>0 = midnight, 0.5 = noon. The debug override (m_debugTimeOfDay/m_debugTime) wins.</summary>
    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return Mathf.Repeat(m_debugTime, 1f);
        return (float)(WorldTime % m_dayLengthSec / m_dayLengthSec);
    }

    public int GetDay() => (int)(WorldTime / m_dayLengthSec);

    public static bool IsWet() => instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isWet;
}
