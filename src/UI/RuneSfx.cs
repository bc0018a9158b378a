/*
 * Plays interface sounds from PCM resources. Each sound is loaded on its first request and at most
 * once, until Forget clears the state. Rune flips rotate over a fixed pool of sources on one
 * persistent object, while the burst and the notice each own a single source on an object of their
 * own. Every play first passes through Bind, which sets the volume from the game's effects slider
 * times a share for that event. Every play returns silently when the tree sounds setting is off or
 * its resource failed to load.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace PassiveTree.UI;

/// The clink of a rune turning, plus the portal burst and the notice sounds, read from
/// embedded PCM resources.
public static class RuneSfx
{
    /// Flips rotate over several sources so one flip does not cut off the last.
    const int Voices = 5;
    static AudioClip[] clips;
    static AudioSource[] voices;
    static int voice;
    /// <summary>
    /// Set on the first Load so that a failed load is not retried on every flip.
    /// </summary>
    static bool tried;

    static AudioClip burst;
    static AudioSource bursts;
    static bool burstTried;

    static AudioClip notice;
    static AudioSource notices;
    static bool noticeTried;

    static AudioClip blight;
    static bool blightTried;

    static void Load()
    {
        if (tried) return;
        tried = true;
        var list = new List<AudioClip>();
        for (var i = 1; i <= Voices; i++)
        {
            // Up to Voices numbered flip clips are read; any that fail are skipped, so there may
            // be fewer clips than sources.
            var clip = Read($"PassiveTree.rune-flip-{i}.pcm", "Path of Selnotix rune flip " + i);
            if (clip != null) list.Add(clip);
        }
        // With no clips the sources are never created, so Flip keeps returning early.
        if (list.Count == 0) { Plugin.Log?.LogWarning("Rune flip sound not loaded: heralds will be silent"); return; }
        clips = list.ToArray();
        var host = new GameObject("PT_RuneSfx");
        // DontDestroyOnLoad keeps the sources alive across scene changes.
        UnityEngine.Object.DontDestroyOnLoad(host);
        voices = new AudioSource[Voices];
        for (var i = 0; i < Voices; i++)
        {
            var s = host.AddComponent<AudioSource>();
            s.playOnAwake = false; s.loop = false;
            s.spatialBlend = 0f;
            s.volume = 0.26f;
            voices[i] = s;
        }
    }

    /// Plays on no mixer group, at the game's effects volume scaled by the event's share.
    static void Bind(AudioSource source, float loudness)
    {
        source.outputAudioMixerGroup = null;
        var slider = Mathf.Clamp01(AudioMan.GetSFXVolume());
        // The product is clamped, so a share above one only lifts quieter slider settings: slider
        // 0.5 with share 1.8 gives 0.9, while slider 0.8 gives 1.
        source.volume = Mathf.Clamp01(slider * loudness);
        Last = $"slider {slider:0.00}, share {loudness:0.00}, result {source.volume:0.00}";
    }

    /// The volume figures of the last sound played.
    public static string Last = "sound has not played yet";

    static AudioClip Read(string resource, string name)
    {
        // Any exception from reading is logged and turned into null, which every caller treats as
        // no sound.
        try { return Pcm.Clip(resource, name, 1f); }
        catch (Exception e) { Plugin.Log?.LogWarning("Rune flip sound not read: " + e.Message); return null; }
    }

    public static void Flip()
    {
        if (!Plugin.TreeSounds.Value) return;
        Load();
        if (clips == null || voices == null) return;
        // Voices are taken in turn.
        var source = voices[voice++ % voices.Length];
        if (source == null) return;
        Bind(source, 0.9f);
        // Pitch varies by up to 8 percent either way and a random clip is chosen, so repeated
        // flips do not sound identical.
        source.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
        source.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Length)]);
    }

    /// The portal burst.
    public static void Burst()
    {
        if (!Plugin.TreeSounds.Value) return;
        if (!burstTried)
        {
            burstTried = true;
            burst = Read("PassiveTree.portal-burst.pcm", "Path of Selnotix portal burst");
            if (burst != null)
            {
                var host = new GameObject("PT_PortalBurstSfx");
                UnityEngine.Object.DontDestroyOnLoad(host);
                bursts = host.AddComponent<AudioSource>();
                bursts.playOnAwake = false; bursts.loop = false;
                bursts.spatialBlend = 0f;
                bursts.volume = 0.65f;
            }
        }

        if (burst == null || bursts == null) return;
        Bind(bursts, 0.7f);
        // Stopping first cuts any burst still playing, so bursts never stack.
        bursts.Stop();
        bursts.PlayOneShot(burst);
    }

    /// The rune notice.
    public static void Notice()
    {
        if (!Plugin.TreeSounds.Value) return;
        if (!noticeTried)
        {
            noticeTried = true;
            notice = Read("PassiveTree.rune-notice.pcm", "Path of Selnotix rune notice");
            if (notice != null)
            {
                var host = new GameObject("PT_RuneNoticeSfx");
                UnityEngine.Object.DontDestroyOnLoad(host);
                notices = host.AddComponent<AudioSource>();
                notices.playOnAwake = false; notices.loop = false;
                notices.spatialBlend = 0f;
                notices.volume = 0.7f;
            }
        }
        if (notice == null || notices == null) return;
        Bind(notices, 1.8f);
        // As with the burst, a new notice cuts off the one before it.
        notices.Stop();
        notices.PlayOneShot(notice);
    }

    /// Blight's own notice; the plain one is the fallback when it is missing.
    public static void BlightNotice()
    {
        if (!Plugin.TreeSounds.Value) return;
        if (!blightTried)
        {
            blightTried = true;
            blight = Read("PassiveTree.blight-notice.pcm", "Path of Selnotix blight notice");
        }
        // When the blight clip is missing, the plain notice plays in its place.
        if (blight == null) { Notice(); return; }
        Notice();                       // sets up and binds the shared notice source
        if (notice == null && notices == null)
        {
            var host = new GameObject("PT_RuneNoticeSfx");
            UnityEngine.Object.DontDestroyOnLoad(host);
            notices = host.AddComponent<AudioSource>();
            notices.playOnAwake = false; notices.loop = false;
            notices.spatialBlend = 0f;
        }
        if (notices == null) return;
        Bind(notices, 1.8f);
        // Stopping here cuts the plain notice that Notice just started, so only the blight clip is
        // heard, at the volume Notice bound.
        notices.Stop();
        notices.PlayOneShot(blight);
    }

    /// Drops everything loaded so the next play loads it again.
    public static void Forget()
    {
        // Clearing the tried flags is what makes the next request read its resource again.
        if (voices != null && voices[0] != null) UnityEngine.Object.Destroy(voices[0].gameObject);
        if (bursts != null) UnityEngine.Object.Destroy(bursts.gameObject);
        if (notices != null) UnityEngine.Object.Destroy(notices.gameObject);
        tried = false; clips = null; voices = null; voice = 0;
        burstTried = false; burst = null; bursts = null;
        noticeTried = false; notice = null; notices = null;
        blightTried = false; blight = null;
    }
}
