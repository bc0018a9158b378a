// Stand-in for the host game: EnvMan, the weather and the time of day.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public long m_environmentPeriod;
    public long m_environmentDuration = 666L;
    public Heightmap.Biome m_currentBiome;
    public List<EnvSetup> GetAvailableEnvironments(Heightmap.Biome biome) => new List<EnvSetup>();
    public EnvSetup SelectWeightedEnvironment(List<EnvSetup> environments) => environments != null && environments.Count > 0 ? environments[0] : null;
    public static EnvMan instance;

    public Light m_dirLight;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public long m_dayLengthSec = 1200L;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public string m_forceEnv = "";
    public float m_transitionDuration = 2f;
    private EnvSetup m_currentEnv;

    public void Awake() => instance = this;
    public void FixedUpdate() { }

    public static bool IsDay() => !IsNight();
    /// <summary>
    /// Only debug time can make night here; the game reads the day fraction from the network clock,
    /// night being under 0.25 or over 0.75.
    /// </summary>
    public static bool IsNight() => instance != null && instance.m_debugTimeOfDay && (instance.m_debugTime < 0.25f || instance.m_debugTime > 0.75f);
    public static bool IsAfternoon() => instance != null && instance.m_debugTimeOfDay && instance.m_debugTime > 0.5f && instance.m_debugTime <= 0.75f;
    public static bool IsWet() => instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isWet;
    public static bool IsCold() => instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isCold;
    public static bool IsFreezing() => instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isFreezing;
    public bool CheckInteriorBuildingOverride() => false;

    public int GetDay() => GetDay(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0);
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    /// <summary>
    /// Fixed at 0.5 unless debug time is on; the game computes it from network time and day length.
    /// </summary>
    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : 0.5f;
    public bool IsTimeSkipping() => false;
    public Vector3 GetWindDir() => Vector3.forward;
    public float GetWindIntensity() => 0.5f;

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);
    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt) => m_currentEnv = env;
    public EnvSetup InterpolateEnvironment(EnvSetup a, EnvSetup b, float i) => i < 0.5f ? a : b;
}
