// Stand-in for the host game: EnvSetup, one kind of weather.
using System;
using UnityEngine;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isCold;
    public bool m_isColdAtNight;
    public bool m_alwaysDark;
    public Color m_ambColorNight = Color.white;
    public Color m_ambColorDay = Color.white;
    public Color m_fogColorNight = Color.white;
    public Color m_fogColorMorning = Color.white;
    public Color m_fogColorDay = Color.white;
    public Color m_fogColorEvening = Color.white;
    public Color m_fogColorSunNight = Color.white;
    public Color m_fogColorSunMorning = Color.white;
    public Color m_fogColorSunDay = Color.white;
    public Color m_fogColorSunEvening = Color.white;
    public float m_fogDensityNight = 0.01f;
    public float m_fogDensityMorning = 0.01f;
    public float m_fogDensityDay = 0.01f;
    public float m_fogDensityEvening = 0.01f;
    public Color m_sunColorNight = Color.white;
    public Color m_sunColorMorning = Color.white;
    public Color m_sunColorDay = Color.white;
    public Color m_sunColorEvening = Color.white;
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight;
    public float m_windMin;
    public float m_windMax = 1f;
    public float m_rainCloudAlpha;
    public AudioClip m_ambientLoop;
    public float m_ambientVol = 0.3f;
    public Color m_ambientOcclusionColor = Color.black;
    public float m_auroraIntensityNight;
    public float m_auroraIntensityMorning;
    public float m_auroraIntensityDay;
    public float m_auroraIntensityEvening;
    public string m_ambientList = "";
    public string m_musicMorning = "";
    public string m_musicEvening = "";
    public string m_musicDay = "";
    public string m_musicNight = "";
    public GameObject[] m_psystems = new GameObject[0];
    public bool m_psystemsOutsideOnly;
    public GameObject m_envObject;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}
