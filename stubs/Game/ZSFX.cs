// Stand-in for the host game: ZSFX, a sound effect component (silent here).
using System.Collections.Generic;
using UnityEngine;

public class ZSFX : MonoBehaviour, IMonoUpdater
{
    public float m_basePitch = 1f;
    /// <summary>
    /// FadeOut does nothing in this stub; the game's ZSFX fades its playing sound out.
    /// </summary>
    public void FadeOut() { }
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minDelay;
    public float m_maxDelay;
    public bool m_playOnAwake = true;
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_vol = 1f;
    public float m_maxVol = 1f;
    private float m_volumeModifier = 1f;
    private float m_pitchModifier = 1f;

    public void Awake() => Instances.Add(this);
    public void OnDestroy() => Instances.Remove(this);
    public float GetVolumeModifier() => m_volumeModifier;
    public void SetVolumeModifier(float v) => m_volumeModifier = v;
    public void SetPitchModifier(float p) => m_pitchModifier = p;
}
