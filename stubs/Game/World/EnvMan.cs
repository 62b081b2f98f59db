// Stand-in for the game (not the real game): the environment: time of day from the network clock, the current
// weather environment (by name, from a list the world's builder fills) and the wind.
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance
    {
        get { return s_instance; }
    }

    private static EnvMan s_instance;

    // One weather environment.
    public class EnvEntry
    {
        public string m_name;
        public bool m_isWet;
        public bool m_isFreezing;
        public bool m_isCold;
    }

    internal float m_dayLengthSec = 1800f;
    internal List<EnvEntry> m_environments = new List<EnvEntry>();
    internal EnvEntry m_currentEnv;
    internal Vector3 m_windDir = new Vector3(0f, 0f, 1f);
    internal float m_windIntensity = 0.5f;

    // The part of the day that counts as day: from sunrise to sunset, as fractions of the day.
    internal const float SunriseFraction = 0.25f;
    internal const float SunsetFraction = 0.75f;

    private void Awake()
    {
        s_instance = this;
        m_environments = new List<EnvEntry>();
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    // Seconds since the world began: the network clock, or the frame clock without one.
    private double WorldTime
    {
        get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; }
    }

    public int GetDay()
    {
        return (int)(WorldTime / m_dayLengthSec);
    }

    // 0 at midnight, 0.5 at noon.
    public float GetDayFraction()
    {
        double t = WorldTime / m_dayLengthSec;
        return (float)(t - System.Math.Floor(t));
    }

    // Moves the network clock to a given day and time of day.
    internal void SetTimeOfDay(int day, float fraction)
    {
        if (ZNet.instance != null) ZNet.instance.SetNetTime((day + (double)fraction) * m_dayLengthSec);
    }

    public static bool IsDay()
    {
        if (s_instance == null) return true;
        float f = s_instance.GetDayFraction();
        return f >= SunriseFraction && f < SunsetFraction;
    }

    public static bool IsNight()
    {
        return !IsDay();
    }

    public static bool IsWet()
    {
        return s_instance != null && s_instance.m_currentEnv != null && s_instance.m_currentEnv.m_isWet;
    }

    public EnvEntry GetCurrentEnvironment()
    {
        return m_currentEnv;
    }

    // Adds an environment (or replaces the one of that name).
    internal void AddEnvironment(EnvEntry env)
    {
        m_environments.RemoveAll(e => e.m_name == env.m_name);
        m_environments.Add(env);
    }

    // Switches to the environment of that name; false when there is none.
    internal bool SetEnvironment(string name)
    {
        EnvEntry env = m_environments.Find(e => e.m_name == name);
        if (env == null) return false;
        m_currentEnv = env;
        return true;
    }

    public Vector3 GetWindDir()
    {
        return m_windDir;
    }

    public float GetWindIntensity()
    {
        return m_windIntensity;
    }

    internal static void Reset()
    {
        s_instance = null;
    }
}
