// Stand-in for the host game: AudioMan, the game's sound mixer and volumes.
using UnityEngine;
using UnityEngine.Audio;

public class AudioMan : MonoBehaviour
{
    public static AudioMan m_instance;
    public AudioMixerGroup m_guiMixer;
    public AudioMixerGroup m_ambientMixer;

    public static AudioMan instance => m_instance;
    public void Awake() => m_instance = this;
    public void Update() { }
    public static float GetSFXVolume() => 1f;
}
